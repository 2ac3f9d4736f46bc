/*
 * Moves the health-bar anchor of resized non-player characters. It postfixes Character.GetTopPoint
 * and shifts the result along the visual's up axis by BarRules.TopCorrection of the collider
 * height and the MutagenHost size factor. The collider and visual fields are read through Harmony
 * field references that are resolved once. If either reference cannot be resolved, Prepare returns
 * false and the patch is not applied.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    [HarmonyPatch(typeof(Character), "GetTopPoint")]
    internal static class BarHeightPatch
    {
        private static readonly AccessTools.FieldRef<Character, CapsuleCollider> Col = Ref<CapsuleCollider>("m_collider");
        private static readonly AccessTools.FieldRef<Character, GameObject> Vis = Ref<GameObject>("m_visual");
        private static bool _warned;
        private static AccessTools.FieldRef<Character, T> Ref<T>(string f)
        {
            try { return AccessTools.FieldRefAccess<Character, T>(f); }
            catch (Exception) { return null; }
        }
        private static bool Prepare() { return Col != null && Vis != null; }
        private static void Postfix(Character __instance, ref Vector3 __result)
        {
            try
            {
                if (__instance == null || __instance is Player) return;
                CapsuleCollider cc = Col(__instance);
                GameObject vis = Vis(__instance);
                if (cc == null || vis == null) return;
                var mh = __instance.GetComponent<MutagenHost>();
                if (mh == null) return;
                float s = mh.SizeFactor();
                // Factors within 2% of 1 count as normal size and leave the game's result
                // unchanged.
                if (s > 0.98f && s < 1.02f) return;
                __result += vis.transform.up * BarRules.TopCorrection(cc.height, s);
            }
            catch (Exception e)
            {
                // Only the first failure is logged, so an error that repeats on every call reaches
                // the log once.
                if (!_warned) { _warned = true; Plugin.Log.LogWarning("Health bar height fix could not be applied: " + e.Message); }
            }
        }
    }
}
