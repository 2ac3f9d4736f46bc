/*
 * After ObjectDB wakes, each item module's Ensure is called on the new database, in this fixed
 * order.
 */
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    static class ItemsObjectDBAwakePatch
    {
        static void Postfix(ObjectDB __instance)
        {
            PmFrost.Ensure(__instance);
            PregnancyItems.Ensure(__instance);
            AllblackItems.Ensure(__instance);
            KinSlayerItem.Ensure(__instance);
            CompendiumItem.Ensure(__instance);
        }
    }
}
