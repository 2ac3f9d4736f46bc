using System;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    /// <summary>Equipment and Quick Slots: when an installed version offers a slot
    /// API, the Compendium gets a quick slot of its own; otherwise nothing
    /// changes.</summary>
    internal static class EaqsCompat
    {
        public const string Guid = "randyknapp.mods.equipmentandquickslots";
        /// <summary>The Compendium's slot id at Equipment and Quick Slots.</summary>
        public const string SlotId = "MutagenicWildsCompendium";

        private static bool _done;

        public static bool Installed
        {
            get
            {
                // Any failure of the loader query reads as not installed.
                try { return Chainloader.PluginInfos != null && Chainloader.PluginInfos.ContainsKey(Guid); }
                catch (Exception) { return false; }
            }
        }

        /// <summary>Ask Equipment and Quick Slots (once) for the Compendium's own
        /// quick slot. The callbacks are plain delegates and read the mod's
        /// settings on every call.</summary>
        public static void Register()
        {
            // Set before the work, so a failed attempt is not retried either.
            if (_done) return;
            _done = true;
            try
            {
                if (!Installed) return;
                // The slot API is found by reflection, with plain delegates, so no
                // reference into its assembly is formed.
                Type api = Type.GetType("EquipmentAndQuickSlots.API, EquipmentAndQuickSlots");
                // The exact five-parameter signature is required; an older version without it
                // yields null.
                MethodInfo add = api == null ? null : api.GetMethod("AddSlot", BindingFlags.Public | BindingFlags.Static, null,
                    new Type[] { typeof(string), typeof(string), typeof(string), typeof(Func<ItemDrop.ItemData, bool>), typeof(Func<bool>) }, null);
                if (add == null)
                {
                    Plugin.Log.LogWarning("Equipment and Quick Slots is installed, but this version has no slot API (3.0 or newer has it): the Compendium gets no slot of its own. Everything else works as usual.");
                    return;
                }
                Func<ItemDrop.ItemData, bool> classify = delegate (ItemDrop.ItemData it) { return CompendiumItem.IsCompendium(it); };
                // Without the setting the slot counts as on; the value is read on every call, so a
                // change applies at once.
                Func<bool> enabled = delegate { return Plugin.CompendiumSlot == null || Plugin.CompendiumSlot.Value; };
                bool took = (bool)add.Invoke(null, new object[] { SlotId, "wellalia.mutagenicwilds", Loc.Token("slot_compendium"), classify, enabled });
                Plugin.Log.LogInfo(took
                    ? "Compatibility: Equipment and Quick Slots found; the Mutation Compendium has a slot of its own (hotkey " + Hotkey() + ")."
                    : "Compatibility: Equipment and Quick Slots found, but it refused the Compendium's slot (all its custom slots are in use, or the id is taken).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Equipment and Quick Slots: the Compendium's slot could not be added (" + e.Message + "). Everything else works as usual.");
            }
        }

        private static string Hotkey()
        {
            // K is the fallback if the setting is missing or cannot be read.
            try { return Plugin.CompendiumKey == null ? "K" : Plugin.CompendiumKey.Value.ToString(); }
            catch (Exception) { return "K"; }
        }
    }

    /// <summary>The mod's own hotkey for the Compendium when the book is carried:
    /// it opens the window, and the same key closes it again.</summary>
    internal static class CompendiumHotkey
    {
        public static void Tick()
        {
            try
            {
                Player pl = Player.m_localPlayer;
                if (pl == null || Plugin.CompendiumKey == null) return;
                KeyboardShortcut s = Plugin.CompendiumKey.Value;
                if (s.MainKey == KeyCode.None || !s.IsDown()) return;
                // The same key closes the window, unless text is being typed into it.
                if (CompendiumWindow.IsOpen) { if (!CompendiumWindow.Typing) CompendiumWindow.Close(); return; }
                // While typing in chat, the console or a text field the key is just a letter.
                if (Typing()) return;
                if (!CompendiumItem.HasBook(pl)) return; // no book, no window
                if (Menu.IsVisible()) return;
                // Map, shop and radial menu take the key first, so the book does not open over
                // them.
                if ((Minimap.instance != null && Minimap.IsOpen()) || StoreGui.IsVisible() || (Hud.instance != null && Hud.InRadial())) return;
                // Opening the mod's own window: the game's inventory, if it is up, goes.
                if (InventoryGui.instance != null && InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                CompendiumWindow.Open();
            }
            catch (Exception e) { Safe.Err("Compendium hotkey", e); }
        }

        private static bool Typing()
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (Console.IsVisible() || TextInput.IsVisible()) return true;
            if (Minimap.instance != null && Minimap.InTextInput()) return true;
            return false;
        }
    }
}
