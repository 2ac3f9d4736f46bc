// Stand-in for the loot plug-in that src/EpicLootCompat.cs finds by its GUID: see README.md.
// Its own death hooks ask CanCharacterDropLoot and roll once per kill: at the corpse when it
// spawns its loot, or at the death itself when instant drops are on. A roll drops one item.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EpicLoot
{
    [BepInPlugin(Guid, "Epic Loot", "0.10.7")]
    public class EpicLootPlugin : BaseUnityPlugin
    {
        public const string Guid = "randyknapp.mods.epicloot";

        private void Awake() { new Harmony(Guid).PatchAll(typeof(EpicLootPlugin).Assembly); }
    }

    public static class EpicLootDropsHelper
    {
        // The item one roll drops (in place of the magic item the plug-in would make).
        public const string LootItem = "Coins";

        public static bool InstantDropsEnabled { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanCharacterDropLoot(Character character)
        {
            return character != null && !character.IsPlayer() && !character.IsTamed();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnCharacterDeath(CharacterDrop characterDrop)
        {
            Character c = characterDrop != null ? characterDrop.GetComponent<Character>() : null;
            if (CanCharacterDropLoot(c)) OnCharacterDeath(Utils.GetPrefabName(c.gameObject), c.GetLevel(), c.GetCenterPoint());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnCharacterDeath(string characterName, int level, Vector3 dropPoint)
        {
            GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(LootItem) : null;
            if (item != null) Object.Instantiate(item, dropPoint, Quaternion.identity);
        }
    }

    // A corpse whose character may drop loot rolls once when it spawns its loot.
    [HarmonyPatch]
    internal static class CorpseLoot
    {
        private static readonly HashSet<Ragdoll> Owed = new HashSet<Ragdoll>();

        [HarmonyPatch(typeof(Ragdoll), "Setup"), HarmonyPostfix]
        private static void Setup(Ragdoll __instance, Character character)
        {
            if (!EpicLootDropsHelper.InstantDropsEnabled && EpicLootDropsHelper.CanCharacterDropLoot(character)) Owed.Add(__instance);
        }

        [HarmonyPatch(typeof(Ragdoll), "SpawnLoot"), HarmonyPostfix]
        private static void SpawnLoot(Ragdoll __instance, Vector3 center)
        {
            if (!Owed.Remove(__instance)) return;
            ZDO zdo = __instance.GetComponent<ZNetView>().GetZDO();
            EpicLootDropsHelper.OnCharacterDeath(zdo.GetString("characterName", ""), zdo.GetInt("level", 1), center + Vector3.up * 0.75f);
        }

        [HarmonyPatch(typeof(CharacterDrop), "OnDeath"), HarmonyPostfix]
        private static void OnDeath(CharacterDrop __instance)
        {
            if (EpicLootDropsHelper.InstantDropsEnabled) EpicLootDropsHelper.OnCharacterDeath(__instance);
        }
    }
}
