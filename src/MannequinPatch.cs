/*
 * Adds to the game's rest comfort level, and lets a bed be used despite nearby enemies, whenever a
 * living creature with the Mannequin mutation stands near the player. Each Harmony patch resolves
 * its target at runtime and is skipped by Prepare when the target is not found. Both patches scan
 * MobRegistry.ByChar the same way and share the comfortRadius setting.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    // A living Mannequin close to a sheltered player adds to the comfort level of rest.
    [HarmonyPatch]
    internal static class MannequinComfortPatch
    {
        private static MethodBase TargetMethod() =>
            PatchUtil.Overload(typeof(SE_Rested), "CalculateComfortLevel", 2, true);

        /// <summary>
        /// Harmony calls Prepare first, and returning false when the target is missing skips this
        /// patch instead of failing to apply it.
        /// </summary>
        private static bool Prepare() => TargetMethod() != null;

        private static void Postfix(bool __0, Vector3 __1, ref int __result)
        {
            try
            {
                // No bonus is added unless the patched method's first argument is true.
                if (!__0) return;
                MutationConfig cfg = Plugin.Cfg;
                // The setting is rounded to a whole level: 1.4 gives 1, while 0.4 gives 0 and ends
                // the patch on the next line.
                int bonus = Mathf.RoundToInt(cfg.EffectFloat("mannequin", "comfort", 1f));
                if (bonus <= 0) return;
                float radius = cfg.EffectFloat("mannequin", "comfortRadius", 10f);

                foreach (KeyValuePair<Character, MobEntry> kv in MobRegistry.ByChar)
                {
                    MobEntry e = kv.Value;
                    if (e == null || !e.Has(Mut.Mannequin)) continue;
                    if (kv.Key == null || Vital.Dead(kv.Key)) continue;
                    // Squared distances avoid a square root. With the default radius 10, a
                    // Mannequin 9 units away (81) counts and one 11 units away (121) does not.
                    if ((kv.Key.transform.position - __1).sqrMagnitude > radius * radius) continue;
                    __result += bonus;      // one Mannequin is enough, more do not stack
                    break;
                }
            }
            catch (Exception) { }           // on failure the game's own comfort level stands
        }
    }

    // A Mannequin nearby lets a player sleep even with enemies around. On by default.
    [HarmonyPatch]
    internal static class MannequinSleepPatch
    {
        private static MethodBase TargetMethod() =>
            AccessTools.DeclaredMethod(typeof(Bed), "CheckEnemies");

        private static bool Prepare() => TargetMethod() != null;

        private static bool Prefix(Player __0, ref bool __result)
        {
            try
            {
                Player player = __0;
                MutationConfig cfg = Plugin.Cfg;
                if (player == null || cfg == null) return true;
                // A setting below 0.5 turns the feature off and lets the game's own enemy check
                // run.
                if (cfg.EffectFloat("mannequin", "allowSleep", 1f) < 0.5f)
                    return true;

                float radius = cfg.EffectFloat("mannequin", "comfortRadius", 10f);
                Vector3 pos = player.transform.position;
                foreach (KeyValuePair<Character, MobEntry> kv in MobRegistry.ByChar)
                {
                    MobEntry e = kv.Value;
                    if (e == null || !e.Has(Mut.Mannequin)) continue;
                    if (kv.Key == null || Vital.Dead(kv.Key)) continue;
                    if ((kv.Key.transform.position - pos).sqrMagnitude > radius * radius) continue;
                    __result = true;        // no enemy here, the bed is usable
                    // Returning false skips the game's CheckEnemies, so the caller sees the true
                    // result set above. With no Mannequin in range, the original check runs.
                    return false;
                }
            }
            catch (Exception) { }
            return true;
        }
    }
}
