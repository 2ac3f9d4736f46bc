using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    /// <summary>
    /// Elemental — the creature carries a chosen element. A strike of that element loses its
    /// damage and matching status effect, and part of the damage heals the creature instead.
    /// In return the creature is made weak to another element.
    /// </summary>
    public static class ElementalResist
    {
        static int _logged;

        /// <summary>A creature with no chosen element has no weakness.</summary>
        public static string DefaultWeakTo(string kind)
        {
            // Lightning and frost share a weakness, as do fire and poison, so the pairing is not
            // symmetric. Spirit is weak to lightning, and an unknown kind yields an empty string,
            // which Weaken treats as no change.
            switch (kind)
            {
                case "fire":      return "frost";
                case "frost":     return "fire";
                case "lightning": return "frost";
                case "poison":    return "fire";
                case "spirit":    return "lightning";
                default:          return "";
            }
        }

        /// <summary>Which element this one is weak to. A creature with no element chosen has none.</summary>
        public static string WeakTo(string kind) => DefaultWeakTo(kind);

        /// <summary>How much of the absorbed damage turns into healing — half of it, by default.</summary>
        public static float HealShare => Mathf.Clamp01(Plugin.Cfg.EffectFloat("elemental", "healShare", 0.5f));

        static readonly int LightningHash = "Lightning".GetStableHashCode();
        static readonly int BurningHash   = "Burning".GetStableHashCode();
        static readonly int FrostHash     = "Frost".GetStableHashCode();
        static readonly int PoisonHash    = "Poison".GetStableHashCode();

        /// <summary>
        /// Spirit is the fallback, so any kind outside the four named elements reads and writes the
        /// spirit damage; callers pass only kinds that map here.
        /// </summary>
        static ref float Part(ref HitData.DamageTypes d, string kind)
        {
            switch (kind)
            {
                case "fire":      return ref d.m_fire;
                case "frost":     return ref d.m_frost;
                case "lightning": return ref d.m_lightning;
                case "poison":    return ref d.m_poison;
                default:          return ref d.m_spirit;
            }
        }

        /// <summary>
        /// Before the blow lands: the damage of the creature's own element is removed from the
        /// hit, along with the matching status effect, and a share of it heals the creature.
        /// </summary>
        public static void PreHit(Character victim, HitData hit, ref HitState state)
        {
            if (victim == null || hit == null || state.before <= 0f) return;
            if (state.guarded)
            {
                return;
            }

            if (!MobRegistry.TryGet(victim, out var e)) return;
            if (!e.Has(Mut.Elemental) || e.nv == null || !e.nv.IsValid()) return;

            string kind = ElementalEffect.Of(e.nv.GetZDO());
            if (kind.Length == 0) return;

            float share = HealShare;
            // The value is read before it is zeroed, so the heal below can use the damage that was
            // removed.
            float was = Part(ref hit.m_damage, kind);
            Part(ref hit.m_damage, kind) = 0f;

            // The status effect named on the hit is the whole package: the chill, the burn,
            // the shock, the poison. Shrugging off the frost means the frost never arrived.
            if (kind == "frost") ElementalEffect.FrostHit = false;

            // A zero hash means the hit carries no status effect. Only the status matching the
            // creature's own element is cleared; a fire creature still takes poison.
            int status = hit.m_statusEffectHash;
            if (status != 0 && (
                    (kind == "fire"      && status == BurningHash)   ||
                    (kind == "frost"     && status == FrostHash)     ||
                    (kind == "lightning" && status == LightningHash) ||
                    (kind == "poison"    && status == PoisonHash)))
            {
                hit.m_statusEffectHash = 0;
            }

            // The chill of this element goes with its damage.
            if (state.chill == kind) state.chill = null;

            // The 0.01 floor skips tiny heals. A frost creature hit for 20 frost at the default
            // share of 0.5 heals 10, and a dead creature is never healed.
            if (was > 0.01f && share > 0f && !victim.IsDead())
            {
                victim.Heal(was * share, true);
                // Only the first six heals are logged for the whole process, which keeps the log
                // from flooding during long fights.
                if (_logged++ < 6)
                    Plugin.Log.LogInfo($"Elemental: {kind} {was:0.0} on a {kind} Elemental {Utils.GetPrefabName(victim.gameObject)} healed it {(was * share):0.0}");
            }
        }

        /// <summary>
        /// Which modifiers a weakness replaces: everything from very resistant to slightly weak.
        /// Immunity, ignoring, and a weakness already there are left alone.
        /// </summary>
        static bool Improves(HitData.DamageModifier m) =>
            m == HitData.DamageModifier.Normal || m == HitData.DamageModifier.Resistant ||
            m == HitData.DamageModifier.VeryResistant || m == HitData.DamageModifier.SlightlyResistant ||
            m == HitData.DamageModifier.SlightlyWeak;

        /// <summary>
        /// An unknown or empty kind matches no case and leaves the modifiers as they are.
        /// </summary>
        public static void Weaken(ref HitData.DamageModifiers m, string kind)
        {
            switch (kind)
            {
                case "fire":      if (Improves(m.m_fire))      m.m_fire      = HitData.DamageModifier.Weak; break;
                case "frost":     if (Improves(m.m_frost))     m.m_frost     = HitData.DamageModifier.Weak; break;
                case "lightning": if (Improves(m.m_lightning)) m.m_lightning = HitData.DamageModifier.Weak; break;
                case "poison":    if (Improves(m.m_poison))    m.m_poison    = HitData.DamageModifier.Weak; break;
                case "spirit":    if (Improves(m.m_spirit))    m.m_spirit    = HitData.DamageModifier.Weak; break;
            }
        }
    }

    /// <summary>
    /// Puts a mutated creature's weaknesses into the damage modifiers the game reads: the
    /// element opposite an Elemental's own, and spirit for an Undying one.
    /// </summary>
    [HarmonyPatch(typeof(Character), "GetDamageModifiers")]
    static class ElementalWeaknessPatch
    {
        /// <summary>
        /// The postfix runs on every read and edits only the returned copy, so the stored modifiers
        /// are never changed and nothing builds up across calls.
        /// </summary>
        static void Postfix(Character __instance, ref HitData.DamageModifiers __result)
        {
            try
            {
                if (Plugin.Cfg == null || __instance == null || __instance.IsPlayer()) return;
                if (!MobRegistry.TryGet(__instance, out var e)) return;

                // Applied where the game reads the modifiers, each time it asks for them.
                if (e.Has(Mut.Elemental) && e.nv != null && e.nv.IsValid())
                {
                    string kind = ElementalEffect.Of(e.nv.GetZDO());
                    if (kind.Length > 0)
                        ElementalResist.Weaken(ref __result, ElementalResist.WeakTo(kind));
                }

                // Undying is checked apart from Elemental, so a creature with both can be weak to
                // two elements.
                if (e.Has(Mut.Undying))
                    ElementalResist.Weaken(ref __result, "spirit");
            }
            catch (Exception ex) { Safe.Err("Elemental weakness", ex); }
        }
    }
}
