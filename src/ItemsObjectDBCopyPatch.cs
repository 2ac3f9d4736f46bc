/*
 * Keeps the mod's items present in both the item database and the network scene. After
 * ObjectDB.CopyOtherDB, the same Ensure calls run as on Awake. If a scene exists, the four modules
 * other than PmFrost also register their prefabs in it. ZNetScene.Awake registers them before the
 * scene sets itself up and registers the compendium once more afterward.
 */
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    static class ItemsObjectDBCopyPatch
    {
        static void Postfix(ObjectDB __instance)
        {
            PmFrost.Ensure(__instance);
            PregnancyItems.Ensure(__instance);
            AllblackItems.Ensure(__instance);
            KinSlayerItem.Ensure(__instance);
            CompendiumItem.Ensure(__instance);
            // With no scene yet, nothing is registered here; the ZNetScene Awake patch below does
            // it when the scene appears.
            if (ZNetScene.instance != null)
            {
                PregnancyItems.RegisterPrefabs(ZNetScene.instance);
                AllblackItems.RegisterPrefabs(ZNetScene.instance);
                KinSlayerItem.RegisterPrefabs(ZNetScene.instance);
                CompendiumItem.RegisterPrefabs(ZNetScene.instance);
            }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    static class ItemsZNetSceneAwakePatch
    {
        static void Prefix(ZNetScene __instance)
        {
            PregnancyItems.RegisterPrefabs(__instance);
            AllblackItems.RegisterPrefabs(__instance);
            KinSlayerItem.RegisterPrefabs(__instance);
            CompendiumItem.RegisterPrefabs(__instance);
        }

        // The scene's name lookup is filled in Awake itself, so the book's old name (mw_book) can only be added after it.
        static void Postfix(ZNetScene __instance) => CompendiumItem.RegisterPrefabs(__instance);
    }
}
