using System;
using BepInEx.Configuration;
using UnityEngine;

namespace MutagenicWilds
{
    // Colours creature names by their mutation count.
    public static class NameColor
    {
        public static readonly string[] Defaults =
            { "#5CE65C", "#FFE04D", "#4DB8FF", "#C26BFF", "#FF5555" };

        /// <summary>
        /// Above zero while a HUD name is being built, which is the only time names are coloured.
        /// </summary>
        public static int InHud;

        private static bool IsHex(string c)
        {
            if (c.Length != 7 || c[0] != '#') return false;
            for (int i = 1; i < 7; i++) if (!Uri.IsHexDigit(c[i])) return false;
            return true;
        }

        public static string ColourFor(int mutations)
        {
            if (mutations <= 0) return null;
            // Five or more mutations share the last colour.
            int tier = Math.Min(mutations, 5);
            // Config may load after static init, so read live like the feature configs.
            ConfigEntry<string> entry = Plugin.TierColours != null && Plugin.TierColours.Length >= tier
                ? Plugin.TierColours[tier - 1] : null;
            string c = ((entry != null ? entry.Value : null) ?? "").Trim();
            // Bare hex is accepted without the leading '#'.
            if (c.Length == 6 && !c.StartsWith("#", StringComparison.Ordinal)) c = "#" + c;
            // Invalid config values fall back to the tier's default colour.
            return IsHex(c) ? c : Defaults[tier - 1];
        }

        public static string Wrap(string name, int mutations)
        {
            // Colouring can be switched off in the config.
            if (Plugin.ColourNames != null && !Plugin.ColourNames.Value) return name;
            string c = ColourFor(mutations);
            return c != null ? "<color=" + c + ">" + name + "</color>" : name;
        }
    }
}
