using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    /// <summary>
    /// Elemental — the one mutation about what a thing hurts with.
    ///
    /// The universal effect for Frost, Fire, Lightning, DoT (poison) and
    /// Spirit. They sit together because they are one question asked of a
    /// creature: how does this end up dealing damage.
    ///  - Fire holds back part of the physical damage and burns with the rest
    ///  - Frost converts physical to frost and slows
    ///  - Poison adds a poison DoT
    ///  - Lightning splits the hit into a shock
    ///  - Spirit converts physical to spirit
    /// </summary>
    public static class ElementalEffect
    {
        public const string Id = "elemental";
        public const string KElem = "pm_elem";

        // The tool tier a wisp's own strike carries.
        const int ElementToolTier = 779;

        /// All five, in a fixed order so a save's reading and a roll agree.
        public static readonly string[] All = new[] { "fire", "frost", "lightning", "poison", "spirit" };

        static readonly int BurningHash    = "Burning".GetStableHashCode();
        static readonly int FreezingHash   = "Freezing".GetStableHashCode();
        static readonly int FrostHash      = "Frost".GetStableHashCode();
        static readonly int PoisonHash     = "Poison".GetStableHashCode();
        static readonly int SmokedHash     = "Smoked".GetStableHashCode();

        public static bool FrostHit;

        // The landing of a DoT, read back by the damage capture patch.
        public static float     ShockPending;
        public static Character DotVictim;
        public static float     DotLanded;
        public static int       DotFit;

        public static string Of(ZDO z) => z.GetString(KElem, "");

        public static string Word(ZDO z) => WordOf(Of(z));

        public static string WordOf(string kind)
        {
            switch (kind)
            {
                case "fire":      return "Fiery";
                case "frost":     return "Frozen";
                case "lightning": return "Electric";
                case "poison":    return "Venomous";
                case "spirit":    return "Spectral";
                default:          return "";
            }
        }

        // ------------------------------------------------------------ Colours

        /// The colour of an element. One source for the coats. Lightning is
        /// a pale white, not yellow.
        public static Color ColourOf(string kind)
        {
            switch (kind)
            {
                case "fire":      return new Color(0.90f, 0.44f, 0.16f, 1f);
                case "frost":     return new Color(0.30f, 0.78f, 1.00f, 1f);
                case "lightning": return new Color(1.00f, 0.985f, 0.94f, 1f);
                case "poison":    return new Color(0.52f, 0.74f, 0.30f, 1f);
                case "spirit":    return new Color(0.66f, 0.62f, 0.92f, 1f);
                default:          return Color.white;
            }
        }

        /// The elements a creature can take: every one but its base element.
        /// A fire wisp is not offered fire.
        public static List<string> Choices(string baseElement)
        {
            var list = new List<string>();
            foreach (var k in All) if (k != baseElement) list.Add(k);
            return list;
        }

        // ------------------------------------------------------------ Inherit

        /// A child carrying the mutation takes the given element, unless it
        /// already has one.
        public static void Inherit(ZDO child, IList<string> ids, string element)
        {
            if (child == null || string.IsNullOrEmpty(element)) return;
            if (ids == null || !ids.Contains(Id)) return;
            // An element already set is kept, so a template's choice wins over the inherited one.
            if (Of(child).Length > 0) return; // set by the template already

            child.Set(KElem, element);
            MutationStore.Rename(child);
        }

        /// At the roll: a creature carrying the mutation and no element yet
        /// gets a random one other than its base element.
        public static void PickAtRoll(ZDO z, Character c, IList<string> ids)
        {
            if (z == null || c == null) return;
            if (ids == null || !ids.Contains(Id)) return;
            if (Of(z).Length > 0) return;

            var choices = Choices(Plugin.Cfg.mobOverrides.BaseElementOf(MobRegistryName(c)));
            // Choices never comes back empty, since at most one of the five elements is excluded.
            z.Set(KElem, choices[UnityEngine.Random.Range(0, choices.Count)]);
        }

        // ------------------------------------------------------------- Colour

        /// Owner side: a creature without an element gets one other than its
        /// base element. Peer side: find the mob on THIS screen and light it.
        public static void OwnerTick(MobEntry e)
        {
            var z = e.nv.GetZDO();
            if (Of(z).Length > 0) return;
            var choices = Choices(Plugin.Cfg.mobOverrides.BaseElementOf(MobRegistryName(e.c)));
            z.Set(KElem, choices[UnityEngine.Random.Range(0, choices.Count)]);
            MutationStore.Rename(z);
        }

        public static void PeerTick(MobEntry e)
        {
            Look(e.c, Of(e.nv.GetZDO()), e.Has(Mut.Golden));
        }

        /// Colour a creature with the element's colour.
        /// <param name="kind">The element id ("fire"/"frost") to colour by.</param>
        /// <param name="golden">Colour it gold instead of the element's colour.</param>
        public static void Look(Character c, string kind, bool golden)
        {
            if (c == null || string.IsNullOrEmpty(kind)) return;

            // Already coloured: a second coat would stack.
            if (c.GetComponent<ElementalMark>() != null) return;

            var surtling = MobRegistryName(c).StartsWith("Surtling");

            // Attached even when nothing is drawn yet, so a creature whose
            // renderers appear later is caught by it in ElementalMark.Update.
            var mark = c.gameObject.AddComponent<ElementalMark>();
            mark.col     = golden ? GoldenEffect.Gold : ColourOf(kind);
            mark.fire    = kind == "fire";
            mark.vivid   = golden;
            if (surtling) SurtlingLook.Apply(c.gameObject, kind);
            // A poison Surtling's flame is tinted blue.
            if (kind == "poison" && surtling)
                mark.flameTint = new Color(0.30f, 0.78f, 1f);

            // The body and weapon effects are drawn only where there is a
            // screen, and never on Surtlings, whose look is their own.
            bool dedicated = ZNet.instance != null && ZNet.instance.IsDedicated();
            // A dedicated server has no screen, so only the mark is added there, with no drawn
            // effects.
            if (!surtling && !dedicated)
            {
                if (!FireBody.HasLook(c))
                {
                    if (kind == "fire") c.gameObject.AddComponent<FireBody>().kind = kind;

                    // Lightning is the whole body as the element with the
                    // weapon arc, and no separate weapon effect.
                    if (kind == "lightning")
                    {
                        var lb = c.gameObject.AddComponent<FireBody>();
                        lb.kind   = kind;
                        lb.weapon = true;
                    }

                    // Every other element: the weapon effect.
                    else if (c.GetComponent<WeaponFx>() == null)
                        c.gameObject.AddComponent<WeaponFx>().kind = kind;
                }
            }
        }

        /// The creature's own prefab name (registry key), or empty.
        static string MobRegistryName(Character c)
        {
            return Utils.GetPrefabName(c.gameObject);
        }

        // ------------------------------------------------------------- Damage

        /// Is the creature burning, smoked or warmed by a campfire?
        public static bool Heated(SEMan se)
        {
            return se != null && (se.HaveStatusEffect(BurningHash)
                               || se.HaveStatusEffect(StatusHold.Smoked)
                               || se.HaveStatusEffect(StatusHold.CampFire));
        }

        /// Clears the cold out of a creature right away.
        internal static void DropColdNow(SEMan se)
        {
            DropCold(se);
        }

        internal static bool HasFrost(SEMan se)
        {
            return se != null && (se.HaveStatusEffect(PmFrost.Hash)
                               || se.HaveStatusEffect(FrostHash));
        }

        internal static void DropFrostNow(SEMan se)
        {
            if (se == null) return;
            se.RemoveStatusEffect(PmFrost.Hash, true);
            se.RemoveStatusEffect(FrostHash, true);
        }

        internal static bool HasElementalCold(SEMan se)
        {
            return se != null && (se.HaveStatusEffect(PmFrost.Hash)
                               || se.HaveStatusEffect(FrostHash)
                               || StatusHold.Holding(se, StatusHold.Cold));
        }

        static void DropCold(SEMan se)
        {
            if (se == null) return;
            // Keeps cold off for a moment after it is dropped.
            StatusHold.Warm(se, DebuffSeconds + 0.5f);
            // The hold is released before the removals. Otherwise StatusHoldPatch would refuse to
            // take Cold off while it is still held.
            StatusHold.Release(se, StatusHold.Cold);
            se.RemoveStatusEffect(PmFrost.Hash, true);
            se.RemoveStatusEffect(FrostHash, true);
            se.RemoveStatusEffect(ColdHash, true);
            se.RemoveStatusEffect(FreezingHash, true);
        }

        /// Frost: slow the creature with this mod's own Frost status.
        /// <param name="seconds">How long to hold the slow (0 = the
        /// configured default).</param>
        public static string ApplyFrost(SEMan se, float seconds = 0f)
        {
            // Warmth cancels the frost.
            if (FireWarmth.CancelsWith(se)) return "warmed";

            if (Heated(se)) return "heated";

            // 0 disables the slow.
            float configured = Plugin.Cfg.EffectFloat(Id, "freezeSeconds", 5f);
            // The config value, not the argument, decides whether the slow is on. A positive
            // seconds argument cannot turn it back on.
            if (configured <= 0f) return "off";

            float secs = seconds > 0f ? seconds : configured;

            // Refresh rather than stack — a second frost hit continues the
            // slow instead of laying a duplicate.
            var own = se.AddStatusEffect(PmFrost.Hash, true) ?? se.GetStatusEffect(PmFrost.Hash);
            // A null here means the Frost status is not registered with the game. The warning is
            // limited to the first five per session.
            if (own == null)
            {
                if (_frostWarn++ < 5)
                    Plugin.Log.LogWarning("Elemental: this mod's Frost status is not in the game's " +
                                          "status list, so no slow was applied");
                return "missing";
            }
            // Setting the ttl and resetting the timer refreshes the slow from now, rather than
            // adding to it.
            own.m_ttl = secs;
            own.ResetTime();
            return "applied";
        }

        static int _guardWarn;

        /// Logs the first few guarded chill hits per session: the health
        /// before and after, the damage left on the hit, and whether it was
        /// avoided.
        internal static void NoteGuardedChill(Character victim, HitState st, HitData hit, bool avoided)
        {
            if (_guardWarn++ >= 12) return;
            Plugin.Log.LogInfo("Elemental: guarded " + st.chill + " hit on " + (victim != null ? victim.name : "?") +
                               ": health " + st.before.ToString("0.0") + " -> " + (victim != null ? victim.GetHealth() : 0f).ToString("0.0") +
                               ", damage left on the hit " + hit.GetTotalDamage().ToString("0.0") +
                               " => " + (avoided ? "avoided, no debuff" : "landed, debuff applied"));
        }

        static int _frostWarn;   // rate-limits the "status missing" warning

        /// The chill's DEBUFF (no damage), applied once a hit has settled on
        /// its victim.
        public static void Chill(Character victim, string kind)
        {
            var se = victim != null ? victim.GetSEMan() : null;
            if (se == null) return;

            if (kind == "frost")
            {
                // The game's own Frost gives way to the mutant's slow.
                PmFrost.DropGameFrost(se);
                ApplyFrost(se);
            }
            else if (kind == "spirit")
                ApplyCold(se);
        }

        /// How long an element's status lasts, from the config, held between
        /// 0.5 and 5 seconds.
        public static float DebuffSeconds
        {
            get
            {
                // A config value outside the range is clamped, so 0 or negative gives 0.5 s and 30
                // gives 5 s.
                return Mathf.Clamp(Plugin.Cfg.EffectFloat(Id, "debuffSeconds", 5f), 0.5f, 5f);
            }
        }

        // ------------------------------------------------------------- Landing

        /// The game's own Frost.
        internal static bool HasGameFrost(SEMan se)
        {
            return se != null && se.HaveStatusEffect(FrostHash);
        }

        /// The game's own Burning.
        internal static bool HasBurning(SEMan se)
        {
            return se != null && se.HaveStatusEffect(BurningHash);
        }

        /// Decides what survives a hit that carried an element:
        ///  - frost: the game's own Frost is dropped, and removed unless it
        ///    was there before this hit.
        ///  - fire, avoided: a burn this hit started is removed.
        ///  - fire, landed: a burning creature loses its cold.
        public static void Settle(Character victim, HitState st, bool avoided)
        {
            if (string.IsNullOrEmpty(st.kind) || victim == null) return;
            var se = victim.GetSEMan();
            if (se == null) return;

            var kind = st.kind;
            if (kind == "frost")
            {
                PmFrost.DropGameFrost(se);
                // A game Frost that was present before the hit is left on the creature. Only one
                // this hit brought is removed.
                if (st.hadGameFrost) return;   // it was there before this hit
                se.RemoveStatusEffect(FrostHash, true);
            }
            else if (kind == "fire")
            {
                if (avoided)
                {
                    // Dodged means no burning.
                    if (!st.hadBurn && HasBurning(se)) se.RemoveStatusEffect(BurningHash, true);
                    return;
                }
                // A landed burn always clears the creature's cold and starts its warmth window.
                if (HasBurning(se))
                    DropCold(se);
            }
        }

        /// Fire damage over time through the game's Smoked status, spread
        /// over the element's duration.
        public static void ApplySteam(SEMan se, float damage)
        {
            if (damage <= 0f) return;

            DropCold(se);

            var smoke = (se.AddStatusEffect(SmokedHash, true)
                      ?? se.GetStatusEffect(SmokedHash)) as SE_Smoke;
            if (smoke == null)
            {
                if (_steamWarn++ < 3)
                    Plugin.Log.LogWarning("Elemental: the game's Smoked status could not be added");
                return;
            }
            float life = DebuffSeconds;
            smoke.m_damage = new HitData.DamageTypes
            {
                m_fire = damage * Mathf.Max(0.1f, smoke.m_damageInterval) / life,
            };
            smoke.m_ttl    = life;
            smoke.ResetTime();

            // The asserter's ledger, not the StatusEffect reference: the game
            // clears its status dictionary wholesale on entering a new area,
            // and a held reference then speaks to a status that is no longer
            // on the creature.
            StatusHold.Hold(se, StatusHold.Smoked, life);
        }

        static int _steamWarn;

        /// The campfire status, held for the element's duration.
        public static void ApplyHeat(SEMan se)
        {
            DropCold(se);
            var fire = (se.AddStatusEffect(StatusHold.CampFire, true)
                     ?? se.GetStatusEffect(StatusHold.CampFire));
            if (fire == null) return;
            fire.m_ttl = DebuffSeconds;
            fire.ResetTime();
            StatusHold.Hold(se, StatusHold.CampFire, DebuffSeconds);
        }

        public static void ApplyBurning(SEMan se, float damage)
        {
            if (damage <= 0f) return;

            DropCold(se);
            var s = (se.AddStatusEffect(BurningHash, true)
                 ?? se.GetStatusEffect(BurningHash)) as SE_Burning;
            if (s != null)
            {
                s.m_ttl = DebuffSeconds;
                s.AddFireDamage(damage);
            }
            // The burn is capped even when the cast to SE_Burning failed, so a Burning already
            // present is still held to the duration.
            Cap(se, BurningHash, DebuffSeconds);
        }

        /// The cold a landed spirit hit leaves: the game's own Cold only —
        /// never our Frost, which is the frost element's alone.
        public static void ApplyCold(SEMan se)
        {
            // This flag lets ElementalNoColdPatch pass this Cold even while the creature is warm.
            // The finally block resets it, so a throw cannot leave every later cold let through.
            StatusHold.OwnCold = true;
            StatusEffect s;
            try
            {
                s = se.AddStatusEffect(ColdHash, true)
                 ?? se.GetStatusEffect(ColdHash);
            }
            finally { StatusHold.OwnCold = false; }
            if (s == null) return;
            s.m_ttl = DebuffSeconds;
            s.ResetTime();
            StatusHold.Hold(se, StatusHold.Cold, DebuffSeconds);
        }

        /// Makes the creature wet for the element's duration.
        public static void ApplyWet(SEMan se)
        {
            var s = se.AddStatusEffect(WetHash, true) ?? se.GetStatusEffect(WetHash);
            if (s == null) return;
            s.m_ttl = DebuffSeconds;
            s.ResetTime();
        }

        /// Bring an effect's time left down to `secs` if it is longer,
        /// restarting it from there.
        public static void Cap(SEMan se, int hash, float secs)
        {
            var s = se.GetStatusEffect(hash);
            if (s == null) return;
            // Cap only ever shortens an effect. One that is already shorter keeps its own
            // remaining time.
            if (s.GetRemaningTime() <= secs) return;
            s.m_ttl = secs;
            s.ResetTime();
        }

        /// An element's aura: the status it fits is capped at the element's
        /// duration; spirit leaves the cold.
        public static void AuraDebuff(SEMan se, string kind)
        {
            float cap = DebuffSeconds;
            switch (kind)
            {
                case "fire":     Cap(se, BurningHash, cap);      break;
                case "poison":   Cap(se, PoisonHash, cap);       break;
                case "frost":    Cap(se, PmFrost.Hash, cap);      break;  // our own frost status
                case "spirit":   ApplyCold(se);                  break;
            }
        }

        public static void ApplyPoison(SEMan se, float damage)
        {
            if (damage <= 0f) return;
            var s = (se.AddStatusEffect(PoisonHash, true)
                 ?? se.GetStatusEffect(PoisonHash)) as SE_Poison;
            if (s != null)
            {
                int fit = DotFit;
                // Bit 2 marks the poison as this mod's, so ElementalPoisonPatch re-derives its
                // ticks. The earlier value is put back afterwards so an outer caller's bits
                // survive.
                DotFit |= 2;
                try { s.AddDamage(damage); }
                finally { DotFit = fit; }
            }
        }

        /// On landing, a wisp's own strike brings the attacker's element's
        /// aura debuff.
        public static void OnLanded(Character victim, ZDO attacker, HitData hit = null)
        {
            string kind = Of(attacker);
            var se = victim.GetSEMan();
            if (se == null) return;

            // Only a wisp's own strike, marked by its tool tier, brings the aura debuff. Other
            // hits landing do nothing here.
            if (hit != null && hit.m_toolTier == ElementToolTier)
                AuraDebuff(se, kind);
        }

        /// Convert one hit's damage by the attacker's element:
        ///  - poison on a hit that already carries poison rides the game's DoT;
        ///  - lightning, except a wisp's own strike, is split into a shock;
        ///  - a hit that carries an element has it moved onto the attacker's;
        ///  - a physical hit is converted, fire keeping part of it physical.
        /// A hit with almost no damage is left whole.
        public static void Convert(HitData hit, ZDO attacker, Character attackerChar = null)
        {
            string kind = Of(attacker);
            if (kind.Length == 0) return;

            var dmg = hit.m_damage;

            // A hit that already carries poison keeps its damage as it is. Only the status hash is
            // set, so the game's own poison DoT carries the effect.
            if (kind == "poison" && dmg.m_poison > 0.01f)
            {
                hit.m_statusEffectHash = PoisonHash;   // ride the game's DoT hash
                return;
            }

            // A wisp's strike is recognised by its marker tool tier, and it must also have an
            // attacker Character. A plain lightning hit with that tier but no attacker is still
            // split.
            bool wisp = attackerChar != null && hit.m_toolTier == ElementToolTier;
            if (kind == "lightning" && !wisp)
            {
                var d = FireRules.ShockSplit(new FireRules.Dmg
                {
                    blunt = dmg.m_blunt, slash = dmg.m_slash, pierce = dmg.m_pierce,
                    fire = dmg.m_fire, frost = dmg.m_frost,
                    lightning = dmg.m_lightning, spirit = dmg.m_spirit,
                }, Plugin.Cfg.EffectFloat(Id, "shockDamage", 5f));
                dmg.m_blunt = d.blunt; dmg.m_slash = d.slash; dmg.m_pierce = d.pierce;
                dmg.m_fire = d.fire; dmg.m_frost = d.frost;
                dmg.m_lightning = d.lightning; dmg.m_spirit = d.spirit;
                // The split hit carries no status effect, so the shock adds no game debuff.
                hit.m_statusEffectHash = 0;
                hit.m_damage = dmg;
                return;
            }

            // A hit that already carries an element has that whole share
            // moved onto the attacker's element.
            var elem = dmg.m_fire + dmg.m_frost + dmg.m_lightning + dmg.m_spirit;
            if (elem > 0.01f)
            {
                // Whatever elemental damage the hit had is pooled into elem. Physical damage stays
                // untouched in this branch.
                dmg.m_fire = dmg.m_frost = dmg.m_lightning = dmg.m_spirit = 0f;
            }
            else
            {
                elem = dmg.m_blunt + dmg.m_slash + dmg.m_pierce;
                // A hit with almost no damage at all is left as it is.
                if (elem <= 0.01f) return;

                // Fire: part of the hit stays physical and the burn share
                // travels as fire. Other kinds convert whole.
                if (kind == "fire")
                {
                    var share = FireRules.BurnShare(elem,
                        Plugin.Cfg.EffectFloat(Id, "burnDamage", 5f));
                    // k is the share of physical damage that is kept. For example, 20 physical
                    // with a 5 burn share gives k = 0.75, so 15 stays physical and 5 becomes fire.
                    float k = 1f - share / elem;
                    dmg.m_blunt *= k; dmg.m_slash *= k; dmg.m_pierce *= k;
                    dmg.m_fire = share;
                    hit.m_statusEffectHash = BurningHash;
                    if (hit.m_variant < 0) hit.m_variant = 0;  // fire reaching hit SFX
                    hit.m_damage = dmg;
                    return;
                }

                dmg.m_blunt = dmg.m_slash = dmg.m_pierce = 0f;
            }

            switch (kind)
            {
                case "fire":
                    dmg.m_fire = elem;
                    hit.m_statusEffectHash = BurningHash;   // fire reaching hit SFX
                    if (hit.m_variant < 0) hit.m_variant = 0;
                    break;
                case "frost":
                    dmg.m_frost = elem;
                    hit.m_statusEffectHash = 0;
                    break;
                case "lightning":
                    // A wisp's own lightning strike takes its amount from ShockDot rather than
                    // from the converted damage.
                    dmg.m_lightning = wisp ? ShockDot.Amount(attackerChar) : elem;
                    hit.m_statusEffectHash = 0;
                    break;
                case "poison":
                    // Poison is added to any poison the hit already has. The other elements
                    // overwrite their slot.
                    dmg.m_poison   += elem;
                    hit.m_statusEffectHash = PoisonHash;
                    break;
                default:
                    dmg.m_spirit  = elem;
                    hit.m_statusEffectHash = 0;
                    break;
            }
            hit.m_damage = dmg;
        }
        static readonly int ColdHash = "Cold".GetStableHashCode();
        static readonly int WetHash  = "Wet".GetStableHashCode();   // ApplyWet: apart from PmFrost's own "Frost" status
    }

    /// A ledger of statuses held on a creature until a time, and a
    /// per-creature warmth window during which cold is kept off.
    public static class StatusHold
    {
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<SEMan, Dictionary<int, float>> Map
            = new System.Runtime.CompilerServices.ConditionalWeakTable<SEMan, Dictionary<int, float>>();
        public static readonly int Cold     = "Cold".GetStableHashCode();
        public static readonly int Smoked   = "Smoked".GetStableHashCode();
        public static readonly int CampFire = "CampFire".GetStableHashCode();
        public static bool OwnCold;

        // Per-creature warmth window. A single static float would let one
        // fire warm every creature in the game.
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<SEMan, object> WarmTable
            = new System.Runtime.CompilerServices.ConditionalWeakTable<SEMan, object>();
        public static void Hold(SEMan se, int hash, float secs)
        {
            // Each creature's SEMan gets its own ledger of status hashes mapped to the game time
            // they are held until. The weak table lets a ledger go once its SEMan is collected.
            Dictionary<int, float> ledger;
            if (!Map.TryGetValue(se, out ledger))
            {
                ledger = new Dictionary<int, float>();
                Map.Add(se, ledger);
            }
            // A second Hold on the same hash replaces the end time rather than extending it.
            // Holding Cold for 5 s at time 100 means until 105, even if an earlier hold ran to
            // 110.
            ledger[hash] = Time.time + secs;
        }

        public static void Release(SEMan se, int hash)
        {
            Dictionary<int, float> ledger;
            if (Map.TryGetValue(se, out ledger)) ledger.Remove(hash);
        }

        public static void Warm(SEMan se, float secs)
        {
            if (se == null) return;
            // The table cannot overwrite an existing key, so the old window is removed first. A
            // later Warm always replaces the earlier end time, even a longer one.
            WarmTable.Remove(se);
            WarmTable.Add(se, Time.time + secs);
        }

        public static bool IsWarm(SEMan se)
        {
            object until;
            return se != null && WarmTable.TryGetValue(se, out until)
                && Time.time < (float)until;
        }

        public static bool Holding(SEMan se, int hash)
        {
            // Only Cold, Smoked and CampFire can be held. Any other hash is never held, so the
            // removal patch lets it go through.
            if (hash != Cold && hash != Smoked && hash != CampFire) return false;
            Dictionary<int, float> ledger;
            float until;
            if (!Map.TryGetValue(se, out ledger) || !ledger.TryGetValue(hash, out until))
                return false;
            // An expired entry is removed when it is read, so the ledger cleans itself up as it is
            // queried.
            if (Time.time >= until) { ledger.Remove(hash); return false; }
            return true;
        }
    }

    /// A fire elemental is not afraid of fire.
    [HarmonyPatch(typeof(BaseAI), "AvoidFire")]
    static class FireElementalUnafraid
    {
        static bool Prefix(BaseAI __instance, ref bool __result)
        {
            try
            {
                var em = __instance.GetComponent<ElementalMark>();
                if (em == null || !em.fire) return true;
                // A creature marked as fire never avoids fire, because the game's check is skipped
                // entirely.
                __result = false;
                return false;
            }
            catch (Exception ex) { Safe.Err("Fire avoidance", ex); return true; }
        }
    }

    /// A held status is not taken off a creature until its time is up.
    [HarmonyPatch(typeof(SEMan), "RemoveStatusEffect",
                  new[] { typeof(int), typeof(bool) })]
    static class StatusHoldPatch
    {
        static bool Prefix(SEMan __instance, int nameHash, ref bool __result)
        {
            try
            {
                if (!StatusHold.Holding(__instance, nameHash)) return true;
                // The status is reported as not removed and the game's removal is skipped. Any
                // exception falls back to the game's own removal.
                __result = false;
                return false;
            }
            catch (Exception ex) { Safe.Err("Status hold", ex); return true; }
        }
    }

    /// Reads back the elemental damage of a DoT's landing on its victim.
    /// Lightning is taken off the hit and left pending for the shock.
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    static class ElementalDotPatch
    {
        static void Prefix(Character __instance, HitData hit)
        {
            if (ElementalEffect.DotVictim == null) return;
            try
            {
                if (__instance != ElementalEffect.DotVictim || hit == null) return;
                // The victim is cleared on the first matching hit, so only one landing is read
                // back per DoT.
                ElementalEffect.DotVictim = null;
                var m = hit.m_damage;
                ElementalEffect.DotLanded = m.m_fire + m.m_poison + m.m_spirit + m.m_lightning;
                if (m.m_lightning > 0f)
                {
                    ElementalEffect.ShockPending = m.m_lightning;
                    m.m_lightning = 0f;
                    hit.m_damage = m;
                }
            }
            catch (Exception ex) { Safe.Err("Elemental DoT capture", ex); }
        }
    }

    /// The game's Burning runs for the element's own duration while an
    /// element's burn is being added.
    [HarmonyPatch(typeof(SE_Burning), "AddFireDamage",
                  new[] { typeof(float) })]
    static class ElementalBurnPatch
    {
        static void Prefix(SE_Burning __instance)
        {
            // Bit 1 marks a burn as this mod's. This prefix only acts when a caller has set that
            // bit.
            if ((ElementalEffect.DotFit & 1) == 0) return;
            try { __instance.m_ttl = ElementalEffect.DebuffSeconds; }
            catch (Exception ex) { Safe.Err("Elemental burn length", ex); }
        }
    }
    /// Poison's own averaging: its damage lives per tick (m_damagePerHit),
    /// set by AddDamage as left-over / (ttl / interval). While an element's
    /// poison is being added, the ticks are re-derived over the element's
    /// own duration.
    [HarmonyPatch(typeof(SE_Poison), "AddDamage")]
    static class ElementalPoisonPatch
    {
        static readonly AccessTools.FieldRef<SE_Poison, float> Left
            = AccessTools.FieldRefAccess<SE_Poison, float>("m_damageLeft");
        static readonly AccessTools.FieldRef<SE_Poison, float> PerHit
            = AccessTools.FieldRefAccess<SE_Poison, float>("m_damagePerHit");

        static void Prefix(SE_Poison __instance, out float __state)
        {
            __state = -1f;
            if ((ElementalEffect.DotFit & 2) == 0) return;
            try { __state = Left(__instance); }
            catch (Exception ex) { Safe.Err("Elemental poison read", ex); }
        }

        static void Postfix(SE_Poison __instance, float damage, float __state)
        {
            // The re-derivation only happens when AddDamage took the new damage. A damage below
            // the damage already left means the game kept the old poison, and -1 means the read
            // failed.
            if ((ElementalEffect.DotFit & 2) == 0 || __state < 0f || damage < __state) return;
            try
            {
                __instance.m_ttl = ElementalEffect.DebuffSeconds;
                // The tick count is ttl over interval, rounded down and at least 1, with the
                // interval floored at 0.1 s. For example, 5 s over a 1 s interval gives 5 ticks,
                // so 20 damage left is 4 per tick.
                int ticks = Mathf.Max(1, (int)(__instance.m_ttl
                    / Mathf.Max(0.1f, __instance.m_damageInterval)));
                PerHit(__instance) = Left(__instance) / ticks;
            }
            catch (Exception ex) { Safe.Err("Elemental poison length", ex); }
        }
    }

    /// While a creature is warm, Cold and Freezing are not added to it,
    /// except the cold this mod applies itself.
    [HarmonyPatch(typeof(SEMan), "AddStatusEffect",
                  new[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
    static class ElementalNoColdPatch
    {
        static readonly int Cold     = "Cold".GetStableHashCode();
        static readonly int Freezing = "Freezing".GetStableHashCode();

        static bool Prefix(SEMan __instance, int nameHash, ref StatusEffect __result)
        {
            if (nameHash != Cold && nameHash != Freezing) return true;
            try
            {
                // The mod's own Cold always passes. Game Cold and Freezing are refused only during
                // the warmth window.
                if (StatusHold.OwnCold || !StatusHold.IsWarm(__instance)) return true;
                __result = null;
                return false;
            }
            catch (Exception ex) { Safe.Err("Elemental no-cold", ex); return true; }
        }
    }
}
