using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MutagenicWilds
{
    // How far away a spawned creature is put, decided without the game in it.
    public static class SpawnRules
    {
        public const float MaxAway = 60f;
        public const float MinAway = 1f;

        // "dist=8", "distance: 12.5m", "away=20" and the like.
        static readonly Regex Opt = new Regex(
            @"^(?:dist|distance|away)\s*[=:]\s*(\d+(?:\.\d+)?)\s*m?$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        // The distance an argument asks for, clamped to MinAway..MaxAway, or
        // false if the argument is not a distance.
        public static bool TryDistance(string arg, out float metres)
        {
            metres = 0f;
            if (string.IsNullOrEmpty(arg)) return false;
            // Trimmed first because the pattern is anchored at both ends.
            var m = Opt.Match(arg.Trim());
            float v;
            // Invariant culture so "12.5" reads the same on machines using a comma decimal.
            if (!m.Success || !float.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return false;
            // "dist=0" gives 1 and "dist=500" gives 60 rather than being rejected.
            metres = Math.Max(MinAway, Math.Min(MaxAway, v));
            return true;
        }
    }
}
