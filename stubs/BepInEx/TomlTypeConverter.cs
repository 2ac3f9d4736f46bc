// Stand-in for the BepInEx mod loader: see README.md. Setting values to and from their .cfg text, invariant culture.
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    internal static class TomlTypeConverter
    {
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
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (CanConvert(valueType)) return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
            throw new InvalidOperationException("Cannot convert to type " + valueType);
        }

        static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var sb = new StringBuilder(s.Length + 2);
            foreach (char c in s)
                switch (c)
                {
                    case '\0': sb.Append(@"\0"); break;
                    case '\a': sb.Append(@"\a"); break;
                    case '\b': sb.Append(@"\b"); break;
                    case '\t': sb.Append(@"\t"); break;
                    case '\n': sb.Append(@"\n"); break;
                    case '\v': sb.Append(@"\v"); break;
                    case '\f': sb.Append(@"\f"); break;
                    case '\r': sb.Append(@"\r"); break;
                    case '\'': sb.Append(@"\'"); break;
                    case '\\': sb.Append(@"\\"); break;
                    case '"': sb.Append("\\\""); break;
                    default: sb.Append(c); break;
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
                switch (n)
                {
                    case '0': sb.Append('\0'); break;
                    case 'a': sb.Append('\a'); break;
                    case 'b': sb.Append('\b'); break;
                    case 't': sb.Append('\t'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'v': sb.Append('\v'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'r': sb.Append('\r'); break;
                    case '\'': case '\\': case '"': sb.Append(n); break;
                    default: sb.Append('\\').Append(n); break;
                }
            }
            return sb.ToString();
        }
    }
}
