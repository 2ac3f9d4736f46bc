// Stand-in for the BepInEx mod loader: see README.md. Setting values to and from their .cfg text, invariant culture.
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    internal static class TomlTypeConverter
    {
        /// <summary>
        /// Fewer types than BepInEx, which also converts the other integer widths, decimal, and
        /// Unity colours, vectors and quaternions.
        /// </summary>
        public static bool CanConvert(Type type) =>
            type == typeof(string) || type == typeof(bool) || type.IsEnum || type == typeof(KeyboardShortcut)
            || type == typeof(int) || type == typeof(long) || type == typeof(float) || type == typeof(double);

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value);
            if (valueType == typeof(bool)) return value.ToString().ToLowerInvariant();
            if (valueType == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (valueType.IsEnum) return value.ToString();
            if (CanConvert(valueType)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            throw new InvalidOperationException("Cannot convert from type " + valueType);
        }

        // bool.Parse is strict on purpose: "1" or "yes" do not parse (ConfigRules.TolerantBool
        // mends such text before it is bound).
        public static object ConvertToValue(string value, Type valueType)
        {
            // Every string is unescaped here, while BepInEx first leaves text that looks like an
            // unescaped Windows path as it stands.
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (CanConvert(valueType)) return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
            throw new InvalidOperationException("Cannot convert to type " + valueType);
        }

        // Each special character and the letter that stands for it after a backslash.
        const string Plain = "\0\a\b\t\n\v\f\r'\\\"";
        const string Coded = "0abtnvfr'\\\"";

        static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var sb = new StringBuilder(s.Length + 2);
            foreach (char c in s)
            {
                int k = Plain.IndexOf(c);
                if (k >= 0) sb.Append('\\').Append(Coded[k]); else sb.Append(c);
            }
            return sb.ToString();
        }

        static string Unescape(string s)
        {
            if (string.IsNullOrEmpty(s) || s.IndexOf('\\') < 0) return s ?? string.Empty;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                int k = Coded.IndexOf(n);
                if (k >= 0) sb.Append(Plain[k]); else sb.Append('\\').Append(n);
            }
            return sb.ToString();
        }
    }
}
