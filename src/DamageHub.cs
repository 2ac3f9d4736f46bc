/*
 * Wraps Character.RPC_Damage with a Harmony prefix, postfix and finalizer that drive the mod's
 * combat effects. The prefix acts only on the owner of a living victim. It records health and
 * guard state in a HitState, may nullify or rewrite the hit, scales the attacker's outgoing damage
 * and stages per-hit elemental globals on ElementalEffect. The postfix reads that HitState after
 * the game has applied the hit, settles the elemental carry-overs and then dispatches on-hit,
 * lifesteal and death effects. The finalizer runs last and puts back the globals saved before the
 * hit.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class DamageHub
    {
        // Nested effects can run RPC_Damage and its finalizer inside the outer hit:
        // the prefix saves the outer hit's per-hit globals and the finalizer restores
        // them, so a nested resolution cannot blank the outer carry-overs.
        private static void Prefix(Character __instance, HitData hit, out HitState __state)
        {
            // The outer values are saved before anything else, so the finalizer can restore them
            // even when PrefixInner throws partway.
            __state = default(HitState);
            SaveOuter(ref __state);
            try { PrefixInner(__instance, hit, ref __state); }
            catch (Exception e) { Safe.Err("RPC_Damage prefix", e); __state = default(HitState); SaveOuter(ref __state); }
            // This runs in its own try, after PrefixInner whatever path it took, including early
            // returns and failures.
            try { ElementalResist.PreHit(__instance, hit, ref __state); }
            catch (Exception e) { Safe.Err("RPC_Damage elemental resistance", e); }
        }

        private static void SaveOuter(ref HitState st)
        {
            st.outerFrostHit = ElementalEffect.FrostHit;
            st.outerShockPending = ElementalEffect.ShockPending;
            st.outerDotVictim = ElementalEffect.DotVictim;
            st.outerDotLanded = ElementalEffect.DotLanded;
            st.outerDotFit = ElementalEffect.DotFit;
            st.outerSaved = true;
        }

        /// <summary>Deny a hit entirely: no damage, no knockback, no stagger; with
        /// <paramref name="dropStatus"/> the attack's status effect is dropped too.</summary>
        private static void Nullify(HitData hit, bool dropStatus)
        {
            // A default DamageTypes zeroes every damage type at once.
            hit.m_damage = default(HitData.DamageTypes);
            hit.m_pushForce = 0f;
            hit.m_staggerMultiplier = 0f;
            if (dropStatus) hit.m_statusEffectHash = 0;
        }

        private static void PrefixInner(Character __instance, HitData hit, ref HitState __state)
        {
            if (__instance == null || hit == null) return;
            // Non-owners and dead victims leave before at 0, which makes the postfix stop at its
            // health guard.
            if (!__instance.IsOwner() || __instance.IsDead()) return;
            __state.before = __instance.GetHealth();
            // && binds tighter than ||, so dodge invincibility counts as guarded even for
            // unblockable hits.
            __state.guarded = hit.m_blockable && __instance.IsBlocking()
                || __instance.IsDodgeInvincible();

            // Glass Cannon: hits it ignores land as nothing.
            if (GlassCannonEffect.Ignores(__instance, hit)) { Nullify(hit, false); return; }

            // Undying: inside its grace nothing touches the creature.
            var nv0 = __instance.GetComponent<ZNetView>();
            // An early return here leaves attacker null in the state, so the postfix skips every
            // attacker-side effect.
            if (nv0 != null && nv0.IsValid() && UndyingEffect.InGrace(nv0.GetZDO())) { Nullify(hit, true); return; }
            Character att = hit.GetAttacker();
            if (att == null) return;
            MobEntry attEntry = null;
            ZNetView attNv = null;
            if (!att.IsPlayer())
            {
                MobRegistry.TryGet(att, out attEntry);
                // Registered mobs reuse their cached view; other non-player attackers fall back to
                // the component.
                attNv = attEntry != null ? attEntry.nv : att.GetComponent<ZNetView>();
                // Scaling happens before the self-hit check, so a creature hurting itself is still
                // scaled.
                StatMods.ScaleOutgoing(att, attNv, hit);
            }
            if (att == __instance) return;
            // A companion fighting the game's way never hurts the player's side.
            if (attEntry != null && attEntry.VanillaCombat && CompanionEffect.OnPlayerSide(__instance))
            { Nullify(hit, false); return; }
            // Moronic: every hit deals exactly 1 point, with no stagger, knockback or
            // status effect attached. Hits of tool tier 779 stay as they are.
            if (attEntry != null && attEntry.Has(Mut.Moronic) && !attEntry.VanillaCombat && hit.m_toolTier != GlassCannonEffect.EffectMarker)
            {
                // All damage types are replaced by a single point of generic damage. The slap flag
                // later stops Volatile (except on death) and the Warden announcement.
                hit.m_damage = new HitData.DamageTypes { m_damage = 1f };
                hit.m_pushForce = 0f;
                hit.m_staggerMultiplier = 0f;
                hit.m_statusEffectHash = 0;
                __state.slap = true;
            }
            // Player attackers stop at the next line with attacker set but no entry, which is
            // enough for the postfix's player-side announcements.
            __state.attacker = att;
            __state.attackerEntry = attEntry;
            __state.attackerNv = attNv;
            if (attEntry == null) return;
            if (attEntry.Has(Mut.Elemental))
            {
                ElementalEffect.Convert(hit, attEntry.nv.GetZDO(), att);
                // Set only for a frost-element attacker whose converted hit still carries more
                // than 0.01 frost.
                ElementalEffect.FrostHit = hit.m_damage.m_frost > 0.01f && ElementalEffect.Of(attEntry.nv.GetZDO()) == "frost";
                string k = ElementalEffect.Of(attEntry.nv.GetZDO());
                ElementalEffect.DotVictim = __instance;
                ElementalEffect.DotLanded = 0f;
                // DotFit code: fire gives 1, poison gives 2 and any other element gives 0.
                ElementalEffect.DotFit = k == "fire" ? 1 : (k == "poison" ? 2 : 0);
                __state.kind = k;
                SEMan sm = __instance.GetSEMan();
                // These status flags are taken before the game applies the hit.
                __state.hadGameFrost = ElementalEffect.HasGameFrost(sm);
                __state.hadBurn = ElementalEffect.HasBurning(sm);
                // Chill is staged only for frost or spirit attackers whose hit carries more than
                // 0.01 of that type. The postfix applies it when the hit is judged not landed.
                if ((k == "frost" && hit.m_damage.m_frost > 0.01f) || (k == "spirit" && hit.m_damage.m_spirit > 0.01f)) __state.chill = k;
            }
            if (attEntry.Has(Mut.GlassCannon)) GlassCannonEffect.Boost(__instance, hit);
            if (attEntry.Has(Mut.AllConsuming)) __state.eat = AllConsumingEffect.PreHit(__instance, hit, attEntry);
        }

        /// <summary>
        /// Harmony runs finalizers after the postfix, so the postfix still sees this hit's globals
        /// before they are restored here.
        /// </summary>
        private static void Finalizer(Character __instance, HitState __state)
        {
            // A nested effect may have left its own values in the globals: put the
            // saved outer values back in every case.
            if (__state.outerSaved) { ElementalEffect.FrostHit = __state.outerFrostHit; ElementalEffect.ShockPending = __state.outerShockPending; ElementalEffect.DotVictim = __state.outerDotVictim; ElementalEffect.DotFit = __state.outerDotFit; ElementalEffect.DotLanded = __state.outerDotLanded; }
            else { ElementalEffect.FrostHit = false; ElementalEffect.ShockPending = 0f; ElementalEffect.DotVictim = null; ElementalEffect.DotFit = 0; ElementalEffect.DotLanded = 0f; }
            // For a frost hit this runs even when RPC_Damage itself threw.
            try { if (__state.kind == "frost" && __instance != null) PmFrost.DropGameFrost(__instance.GetSEMan()); }
            catch (Exception e) { Safe.Err("RPC_Damage frost clean-up", e); }
        }

        private static void Postfix(Character __instance, HitData hit, HitState __state)
        {
            try { PostfixInner(__instance, hit, __state); }
            catch (Exception e) { Safe.Err("RPC_Damage postfix", e); }
        }

        private static void PostfixInner(Character __instance, HitData hit, HitState __state)
        {
            if (__instance == null || hit == null) return;
            // This runs ahead of the health guard, because the boost was already applied in the
            // prefix.
            if (__state.eat.boosted) AllConsumingEffect.PostHit(__instance, __state.attackerEntry, __state.eat);
            if (__state.before <= 0f) return;
            var nv = __instance.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            // Settle the elemental carry-overs of this hit: chill, pending shock and
            // damage over time.
            bool landed = !FrostRules.Landed(__state.guarded, __state.before, __instance.GetHealth(), Vital.Dead(__instance),
                hit.GetTotalDamage() + ElementalEffect.DotLanded);
            if (__state.guarded && __state.chill != null) ElementalEffect.NoteGuardedChill(__instance, __state, hit, landed);
            // A landed hit cancels any pending shock.
            if (landed) ElementalEffect.ShockPending = 0f;
            ElementalEffect.Settle(__instance, __state, landed);
            if (__state.chill != null && !landed)
                ElementalEffect.Chill(__instance, __state.chill);
            // Leftover pending shock becomes a shock damage-over-time and is cleared so it cannot
            // carry into another hit.
            if (ElementalEffect.ShockPending > 0f) { ShockDot.Add(__instance, ElementalEffect.ShockPending); ElementalEffect.ShockPending = 0f; }

            // A lethal hit the creature does not survive counts as its death here.
            bool mercyDeath = Vital.Dead(__instance) && !Vital.SurvivesLethal(__instance);
            float cur = __instance.GetHealth();
            // Example: before 100 and current 100 while alive returns here; current 60 continues,
            // and so does a lethal hit whatever the numbers.
            if (!mercyDeath && cur >= __state.before) return; // healing or full block
            MobEntry v;
            if (MobRegistry.TryGet(__instance, out v))
            {
                if (v.Has(Mut.Mimic) && MimicEffect.Hidden(nv.GetZDO())) MimicEffect.Open(nv.GetZDO().m_uid);
                // Damage is clamped at zero health: before 40 and current -5 count as 40.
                if (v.Has(Mut.Volatile) && (!__state.slap || mercyDeath)) VolatileEffect.OnHit(v, __state.before - (cur > 0f ? cur : 0f), mercyDeath, hit);
            }
            Character a = __state.attacker;
            if (a != null)
            {
                MobEntry ae = __state.attackerEntry;
                if (ae != null && (ae.Has(Mut.Vampiric) || ae.Has(Mut.Immortal)))
                {
                    float gain = __state.before - (cur > 0f ? cur : 0f);
                    // Hits of tool tier 779 heal through the effect path.
                    if (hit.m_toolTier == GlassCannonEffect.EffectMarker) VampiricEffect.EffectLifesteal(a, __state.attackerNv, gain);
                    else VampiricEffect.Lifesteal(a, gain, ae);
                    // Drain fires only when some health was actually taken.
                    if (gain > 0f) AmbientNet.Drain(__instance, a);
                }
                // Element effects on landing are skipped when the hit kills.
                if (ae != null && ae.Has(Mut.Elemental) && !mercyDeath) ElementalEffect.OnLanded(__instance, ae.nv.GetZDO(), hit);
                if (v != null && v.IsCompanion && !a.IsPlayer()) CompanionEffect.Provoke(a, __instance, true);
                if (v != null && v.Has(Mut.Alpha)) AlphaEffect.Rally(__instance, a, mercyDeath);
                Pregnancy.OnHit(__instance, nv, a, __state.attackerNv, mercyDeath, hit);
                if (!__state.slap) WardenEffect.Announce(__instance, hit.m_attacker, a);
                if (a.IsPlayer()) CompanionEffect.Announce(a, hit.m_attacker, __instance, nv.GetZDO().m_uid);
            }
            ZDO z = nv.GetZDO();
            if (mercyDeath) SplitBook.OnDeath(__instance, nv);
            // Oozers are kept out of the kill log and the kill event and take the oozer path below
            // instead; RaiseKilled itself stays silent for victims without mutations.
            if (mercyDeath && !UndyingEffect.IsOozer(z)) { ExodiaLog.OnSlain(z); API.RaiseKilled(__instance, a); }
            if (UndyingEffect.IsOozer(z)) UndyingEffect.OnOozerHit(__instance, z, hit, mercyDeath);
        }
    }
}
