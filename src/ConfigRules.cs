using System;
using System.Globalization;

namespace MutagenicWilds
{
    public static class ConfigRules
    {
        /// <summary>Reads 1 or 0 (also 1.0, 1.00, 0.0, 0.00) as "true" or "false"; any other
        /// text is returned unchanged.</summary>
        public static string TolerantBool(string value)
        {
            if (value == null) return null;
            var t = value.Trim();
            // Only these exact spellings count; text such as "1.000" or "2" is left as it was.
            if (t == "1" || t == "1.0" || t == "1.00") return "true";
            if (t == "0" || t == "0.0" || t == "0.00") return "false";
            // The untrimmed original is returned, not the trimmed text.
            return value;
        }

        /// <summary>Any number the loose TOML gets (0, 0.5, 2) as a float, NaN when it
        /// isn't one.</summary>
        public static float ParseFloat(object v)
        {
            if (v == null) return float.NaN;
            // Invariant culture makes "0.5" read the same in every locale; text that is not a
            // number gives NaN.
            try { return Convert.ToSingle(v, CultureInfo.InvariantCulture); }
            catch (Exception) { return float.NaN; }
        }
    }
}
