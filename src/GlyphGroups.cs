using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MutagenicWilds
{
    // What sits where on the seal: size, aggression, life, area, mind, herd,
    // element, in that order. A mutation in none of these groups resolves to
    // "other", a row that is not known to "unmet".
    public static class GlyphGroups
    {
        // Order matters: each mutation resolves to the FIRST group listing
        // it, so nothing can land in two groups at once.
        static readonly string[][] Groups =
        {
            new[] { "aggression", "glass_cannon", "rabid", "relentless" },
            new[] { "life", "undying", "vampiric", "all_consuming" },
            new[] { "area", "radiating", "drenching", "volatile" },
            new[] { "mind", "moronic", "diplomat", "friendly", "mannequin" },
            new[] { "herd", "mother", "impregnator", "alpha", "shedding" },
            new[] { "element", "elemental" },
        };

        /// <summary>
        /// Rank reads positions from this array, so "other" and "unmet" must stay the last two.
        /// </summary>
        public static readonly string[] Order =
            { "size", "aggression", "life", "area", "mind", "herd", "element", "other", "unmet" };

        public const string Unmet = "unmet";

        /// <summary>One literal hex per coloured group; null for the rest.</summary>
        public static string ColourHex(string group)
        {
            switch (group)
            {
                case "aggression": return "#EC4E4A";
                case "life":       return "#60CD6C";
                case "area":       return "#54CCEC";
                case "mind":       return "#F4CC40";
                case "herd":       return "#F27CBE";
            }
            return null;
        }

        /// <summary>A word coloured letter by letter through the given stops, in
        /// order across its length. Any stop it cannot parse returns the text
        /// untouched, so a word still reads plainly rather than half coloured.</summary>
        public static string Gradient(string text, string[] stops)
        {
            if (string.IsNullOrEmpty(text) || stops == null || stops.Length == 0) return text;
            var rgb = new int[stops.Length][];
            for (int i = 0; i < stops.Length; i++)
            {
                string h = (stops[i] ?? "").TrimStart('#');
                int v;
                // Exactly six hex digits are required; three-digit and alpha forms are refused.
                if (h.Length != 6 || !int.TryParse(h, NumberStyles.HexNumber,
                                                   CultureInfo.InvariantCulture, out v)) return text;
                rgb[i] = new[] { (v >> 16) & 255, (v >> 8) & 255, v & 255 };
            }
            var sb = new StringBuilder();
            int n = text.Length;
            for (int i = 0; i < n; i++)
            {
                char ch = text[i];
                // Whitespace is copied uncoloured and does not shift the stops for the letters
                // around it.
                if (char.IsWhiteSpace(ch)) { sb.Append(ch); continue; }
                // Position runs from 0 at the first character to stops-1 at the last. Example: 5
                // letters and 5 stops put letter 2 on stop 2.
                double pos = n <= 1 ? 0.0 : (i / (double)(n - 1)) * (stops.Length - 1);
                int a = (int)pos; if (a > stops.Length - 1) a = stops.Length - 1;
                // At the last character b equals a, so the lookup never runs past the final stop.
                int b = a + 1; if (b > stops.Length - 1) b = stops.Length - 1;
                double f = pos - a;
                int r = (int)Math.Round(rgb[a][0] + (rgb[b][0] - rgb[a][0]) * f);
                int g = (int)Math.Round(rgb[a][1] + (rgb[b][1] - rgb[a][1]) * f);
                int bl = (int)Math.Round(rgb[a][2] + (rgb[b][2] - rgb[a][2]) * f);
                sb.Append("<color=#").Append(r.ToString("X2")).Append(g.ToString("X2"))
                  .Append(bl.ToString("X2")).Append('>').Append(ch).Append("</color>");
            }
            return sb.ToString();
        }

        /// <summary>The text in its group's colour; the elemental mutation takes
        /// the gradient, and groups without a colour leave the text plain.</summary>
        public static string Coloured(string id, string text)
        {
            // The elemental mutation is checked first, before any group colour.
            if (id == "elemental") return Gradient(text, ElementalStops);
            string c = ColourHex(Of(id));
            return c == null ? text : "<color=" + c + ">" + text + "</color>";
        }

        // The five colour stops the elemental gradient runs through.
        public static readonly string[] ElementalStops =
            { "#E6722A", "#FFF0A0", "#85BD4D", "#4DC7FF", "#A89EEB" };

        // Unknown ids resolve to "other".
        public static string Of(string id)
        {
            if (string.IsNullOrEmpty(id)) return "other";
            foreach (var g in Groups)
                if (Array.IndexOf(g, id, 1) >= 1) return g[0];
            // Size ids sit in no list here and are recognised only by MutationConfig.
            return MutationConfig.IsSize(id) ? "size" : "other";
        }

        /// <summary>Rank in Order; any group this build has never heard of
        /// sorts with "other".</summary>
        public static int Rank(string group)
        {
            int r = Array.IndexOf(Order, group);
            // Order.Length - 2 is the index of "other".
            return r >= 0 ? r : Order.Length - 2;
        }

        /// <summary>Tooltip heading key for a group.</summary>
        public static string HeaderKey(string group) { return "cmp_grp_" + group; }

        /// <summary>The group a row is listed under: "unmet" when the known
        /// test fails, otherwise its own group.</summary>
        public static string RowGroup(string id, bool known)
        {
            return known ? Of(id) : Unmet;
        }

        /// <summary>The order: by group rank, weight descending inside each,
        /// then known rows by label, ordinal case-insensitive.</summary>
        public static string[] Sort(IEnumerable<string> ids, Func<string, bool> known,
            Func<string, int> weight, Func<string, string> label)
        {
            // Unknown rows sort with an empty label, so they are ordered by weight only.
            return ids.OrderBy(i => Rank(RowGroup(i, known(i))))
                      .ThenByDescending(weight)
                      .ThenBy(i => known(i) ? label(i) : "", StringComparer.OrdinalIgnoreCase)
                      .ToArray();
        }
    }
}
