using System;
using System.Text.RegularExpressions;

namespace MutagenicWilds
{
    // Which version of the game this mod has been tested against, and how the
    // running game compares to it. Each part of a version is its own number, so
    // "1.0.20" and "1.0.21" compare part by part.
    public static class ReleaseRules
    {
        // The first run of digits with dots inside it: "v1.0.20-beta" reads as
        // 1, 0, 20.
        private static readonly Regex Dotted = new Regex(@"\d+(\.\d+)*", RegexOptions.Compiled);

        // The game this mod has been tested against. This is one of the places
        // to change when the game updates.
        public const string TestedGame = "1.0.20";

        // The version's numbers, or null if there is no number in the text at
        // all.
        public static int[] Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var m = Dotted.Match(text);
            if (!m.Success) return null;
            string[] part = m.Value.Split('.');
            var v = new int[part.Length];
            for (int i = 0; i < part.Length; i++)
            {
                // A part this fails on is too long for an int, so no version
                // is read from this text.
                if (!int.TryParse(part[i], out int n)) return null;
                v[i] = n;
            }
            return v;
        }

        public static GameStatus Compare(string current, string tested)
        {
            var a = Parse(current);
            var b = Parse(tested);
            // A missing or unreadable version on either side is never treated as equal or newer.
            if (a == null || b == null) return GameStatus.Unknown;
            // Missing trailing parts count as zero, so "1.0" equals "1.0.0" and "1.0" is older
            // than "1.0.1".
            int n = Math.Max(a.Length, b.Length);
            for (int i = 0; i < n; i++)
            {
                int x = i < a.Length ? a[i] : 0;
                int y = i < b.Length ? b[i] : 0;
                // Parts compare as numbers, so 1.0.9 is older than 1.0.20 even though "9" sorts
                // after "20" as text.
                if (x != y) return x > y ? GameStatus.Newer : GameStatus.Older;
            }
            return GameStatus.Same;
        }
    }
}
