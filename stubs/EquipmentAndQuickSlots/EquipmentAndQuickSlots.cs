// Stand-in for the quick-slot plug-in that src/EaqsCompat.cs finds by its GUID: see README.md.
// Other plug-ins add slots of their own; an item goes to the first switched-on slot that takes it.
using System;
using System.Collections.Generic;
using BepInEx;

namespace EquipmentAndQuickSlots
{
    [BepInPlugin("randyknapp.mods.equipmentandquickslots", "Equipment and Quick Slots", "3.0.0")]
    public class EquipmentSlotsPlugin : BaseUnityPlugin
    {
        // A started game has no slots from the last one.
        private void Awake() { API.Slots.Clear(); }
    }

    public static class API
    {
        public const int MaxCustomSlots = 3;

        internal static readonly List<(string id, Func<ItemDrop.ItemData, bool> accepts, Func<bool> enabled)> Slots =
            new List<(string, Func<ItemDrop.ItemData, bool>, Func<bool>)>();

        // False when the id is taken or every custom slot is in use.
        public static bool AddSlot(string id, string owner, string label, Func<ItemDrop.ItemData, bool> isSlotItem, Func<bool> isEnabled)
        {
            if (Slots.Count >= MaxCustomSlots || Slots.Exists(s => s.id == id)) return false;
            Slots.Add((id, isSlotItem, isEnabled));
            return true;
        }

        // The id of the slot an item goes to, or null when no switched-on slot takes it.
        public static string GetSlotFor(ItemDrop.ItemData item)
        {
            foreach (var s in Slots)
                if (s.enabled() && s.accepts(item)) return s.id;
            return null;
        }
    }
}
