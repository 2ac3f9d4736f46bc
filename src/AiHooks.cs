using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace MutagenicWilds
{
    // ---- FindEnemy postfix: narrow an ALREADY-FOUND target ----
    // Acquisition stays vanilla.
    [HarmonyPatch]
    static class FindEnemyPatch
    {
        /// <summary>
        /// Mobs carrying none of these flags keep the vanilla result unchanged.
        /// </summary>
        const Mut Touched = Mut.Relentless | Mut.Moronic | Mut.AllConsuming
                          | Mut.Friendly | Mut.Warden | Mut.Golden;

        static MethodBase TargetMethod() { return PatchUtil.FirstMethod(typeof(BaseAI), "FindEnemy"); }
        static bool Prepare() { return TargetMethod() != null; }

        static void Postfix(BaseAI __instance, ref Character __result)
        {
            try { Run(__instance, ref __result); }
            catch (Exception e) { Safe.Err("FindEnemy", e); }
        }

        static void Run(BaseAI __instance, ref Character __result)
        {
            // mannequin "Ignore Me!": an ignored mob is never a found target
            if (__result != null && MobRegistry.ByChar.Count > 0
                && !__result.IsPlayer() && MannequinEffect.Ignored(__result)) __result = null;

            if (MobRegistry.ByAI.Count == 0
                || !MobRegistry.ByAI.TryGetValue(__instance, out MobEntry e)) return;
            if (e.VanillaCombat) return;   // bosses, critters, tame mobs
            if (e.Timid) { __result = null; return; }   // timid = never attacks anything
            if ((e.flags & Touched) == 0) return;

            // Friendly and golden mobs never keep a target, whatever else they own.
            if (e.Has(Mut.Friendly) || e.Has(Mut.Golden)) { __result = null; return; }

            Character t = __result;
            // exactly one priority wins (elseif chain)
            if (e.Has(Mut.Moronic)) t = MoronicEffect.Pick(e);
            else if (e.Has(Mut.Warden)) t = WardenEffect.Pick(e);
            else if (e.Has(Mut.AllConsuming)) t = AllConsumingEffect.PickPrey(e, t);

            // Relentless runs after the priority chain and can override its choice.
            if (e.Has(Mut.Relentless)) t = RelentlessEffect.Apply(e, t);
            __result = t;
        }
    }

    // ---- IsEnemy postfix: the single source of truth for "hostile?" ----
    [HarmonyPatch]
    static class IsEnemyPatch
    {
        // the 2-parameter static overload is the canonical check.
        static MethodBase TargetMethod()
            => PatchUtil.Overload(typeof(BaseAI), "IsEnemy", 2, true);
        static bool Prepare() { return TargetMethod() != null; }

        static void Postfix(Character __0, Character __1, ref bool __result)
        {
            // With no registered mobs, the vanilla answer stands and no work is done.
            if (MobRegistry.ByChar.Count == 0) return;
            try { Run(__0, __1, ref __result); }
            catch (Exception e) { Safe.Err("IsEnemy", e); }
        }

        static void Run(Character __0, Character __1, ref bool __result)
            {
            Character a = __0, b = __1;
            if (a == null || b == null) return;

            // re-entrancy guard: a companion answering as if tamed must not
            // recurse into our force-true branch below
            if (CompanionEffect.AsTamed > 0) return;

            // mannequin "Ignore Me!": no mob fights an ignored mob, nor does
            // an ignored mob fight anything
            if (__result && !a.IsPlayer()
                && (MannequinEffect.Ignored(b) || MannequinEffect.Ignored(a))) { __result = false; return; }

            // mobs shown with a green bar on this player's HUD are no enemies
            MobEntry v;
            // This only applies while the HUD is drawing, when InHud is above zero.
            if (__result && NameColor.InHud > 0 && a.IsPlayer()
                && MobRegistry.ByChar.TryGetValue(b, out v)
                && CompanionRules.GreenBar(true, true,
                    v.Has(Mut.Friendly) || v.Has(Mut.Mannequin), v.IsCompanion)) { __result = false; return; }

            // a companion's targeting is standalone: it answers only from its
            // own hostility roster.
            MobEntry self;
            if (MobRegistry.ByChar.TryGetValue(a, out self))
            {
                if (self.IsCompanion)
                {
                    // A companion's answer replaces the vanilla one completely, in either
                    // direction.
                    __result = CompanionEffect.IsHostileTo(self, b);
                    return;
                }
                if (!self.NoTargeting)
                {
                    if (self.Has(Mut.Moronic))
                    { __result = MoronicEffect.Targets.Fights(a, b) && !b.IsPlayer() && !b.IsDead(); return; }
                    if (self.Has(Mut.Warden))
                    { __result = WardenEffect.Targets.Fights(a, b) && !Vital.Dead(b); return; }
                }
            }

            // anything on the companions' SIDE leaves a friendly or mannequin
            // mob alone.
            MobEntry friend;
            if (__result && !a.IsPlayer() && CompanionEffect.OnPlayerSide(a)
                && MobRegistry.ByChar.TryGetValue(b, out friend) && !friend.IsCompanion
                && (friend.Has(Mut.Friendly) || friend.Has(Mut.Mannequin)))
            { __result = false; return; }

            // While the kin-slayer item is wielded, the player's victims count as enemies even
            // when vanilla says otherwise.
            if (a.IsPlayer() && KinSlayerItem.Wields(a) && KinSlayerItem.Kills(b, a)) { __result = true; return; }

            // a player is never an enemy of a companion
            bool bComp = MobRegistry.ByChar.TryGetValue(b, out MobEntry bE);
            if (bComp && a.IsPlayer() && bE.IsCompanion)
            { __result = false; return; }

            // This runs after the player check, so a player is never forced into a fight with a
            // companion.
            if (!__result && bComp && bE.IsCompanion && CompanionEffect.WantsToFight(a, b))
            { __result = true; return; }

            // a wild monster off the player's side answers a companion as if
            // it were tamed, through the vanilla check
            if (!__result && bComp && bE.IsCompanion && !a.IsPlayer() && !a.IsTamed()
                && !Vital.Dead(a) && !Vital.Dead(b) && !CompanionEffect.OnPlayerSide(a)
                && (self == null || !self.Has(Mut.Friendly))
                && a.GetBaseAI() is MonsterAI)
            {
                // The counter makes the nested IsEnemy call return at the guard, so the vanilla
                // answer is used without recursion.
                CompanionEffect.AsTamed++;
                try { __result = BaseAI.IsEnemy(a, b); }
                finally { CompanionEffect.AsTamed--; }
                if (__result) return;
            }

            // Semantic hostility stands when the raw result is false:
            // AllConsuming pairs.
            if (__result || AllConsumingEffect.Targets.Count == 0 || b.IsDead()) return;
            if (AllConsumingEffect.Targets.Fights(a, b)) __result = true;
        }
    }

    // ---- MonsterAI.UpdateTarget ----
    // friendly/golden mobs skip it; moronic/warden mobs and companions may
    // drop a building target afterwards.
    [HarmonyPatch]
    static class UpdateTargetPatch
    {
        static MethodBase TargetMethod()
            => AccessTools.DeclaredMethod(typeof(MonsterAI), "UpdateTarget");
        static bool Prepare() { return TargetMethod() != null; }

        static bool Prefix(object __instance)
        {
            // Returning false skips the vanilla UpdateTarget entirely for friendly and golden
            // mobs.
            return (MobRegistry.TargetingFlagsOf(__instance)
                    & (Mut.Friendly | Mut.Golden)) == 0;
        }

        static void Postfix(object __instance)
        {
            if (CompanionRules.DropsBuildingTarget(
                    (MobRegistry.FlagsOf(__instance) & (Mut.Moronic | Mut.Warden)) != 0,
                    MobRegistry.IsCompanionAI(__instance)))
                AiAccess.ClearStatic(__instance);
        }
    }

    [HarmonyPatch]
    static class OnDamagedPatch
    {
        static MethodBase TargetMethod()
            => AccessTools.DeclaredMethod(typeof(MonsterAI), "OnDamaged");
        static bool Prepare() { return TargetMethod() != null; }

        // moronic, friendly, warden and golden mobs are not roused by a hit,
        // nor is any mob hit by a moronic one.
        static bool Prefix(object __instance, Character attacker)
        {
            // Returning false skips vanilla OnDamaged, so these mobs do not react to the hit.
            if ((MobRegistry.TargetingFlagsOf(__instance)
                 & (Mut.Moronic | Mut.Friendly | Mut.Warden | Mut.Golden)) != 0) return false;
            return !(attacker != null && MobRegistry.TryGet(attacker, out MobEntry e)
                     && e.Has(Mut.Moronic) && !e.VanillaCombat);
        }
    }
}
