using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MutagenicWilds
{
    // Which translations from a language file are taken over the English text,
    // and which are rejected.
    public static class TranslationRules
    {
        /// <summary>
        /// Matches "$1" or "$name"; "$" followed by anything else is not a placeholder.
        /// </summary>
        static readonly Regex Placeholder = new Regex(@"\$(?:\d+|[A-Za-z_][A-Za-z0-9_]*)", RegexOptions.Compiled);
        /// <summary>
        /// Only tag openings are matched, so "&lt;b" and "&lt;/b" count as separate tags and
        /// attributes are ignored.
        /// </summary>
        static readonly Regex Tag = new Regex(@"</?[A-Za-z]+", RegexOptions.Compiled);

        // What is wrong with one translation against its own English text, or
        // null if nothing is: a placeholder the English text uses that the
        // translation drops, a placeholder it adds that nothing fills in, or
        // rich-text tags that differ in count.
        public static string Check(string english, string translated)
        {
            if (string.IsNullOrWhiteSpace(translated)) return "it is empty";
            // Checked in both directions: a dropped placeholder loses a value, and an added one
            // shows up unfilled.
            foreach (Match m in Placeholder.Matches(english))
                if (translated.IndexOf(m.Value, StringComparison.Ordinal) < 0) return "it lacks " + m.Value;
            foreach (Match m in Placeholder.Matches(translated))
                if (english.IndexOf(m.Value, StringComparison.Ordinal) < 0)
                    return "it has " + m.Value + ", which the English text does not (nothing would fill it in)";
            var tags = Count(english);
            var other = Count(translated);
            foreach (var kv in tags)
            {
                int have;
                other.TryGetValue(kv.Key, out have);
                // A tag missing from the translation reads as zero, so its count differs.
                if (have != kv.Value) return "its " + kv.Key + ">-tags differ from the English text";
            }
            foreach (var kv in other) if (!tags.ContainsKey(kv.Key)) return "it has a " + kv.Key + ">-tag the English text does not";
            return null;
        }

        static Dictionary<string, int> Count(string s)
        {
            var r = new Dictionary<string, int>();
            foreach (Match m in Tag.Matches(s))
            {
                int n; r.TryGetValue(m.Value, out n); r[m.Value] = n + 1;
            }
            return r;
        }

        // The translations that are taken. Keys starting with '_' and empty
        // values are skipped; unknown keys and translations that fail Check
        // are reported in `problems` and left out.
        public static Dictionary<string, string> Accept(
            IDictionary<string, string> english, IDictionary<string, string> translated,
            List<string> problems)
        {
            var r = new Dictionary<string, string>();
            if (translated == null) return r;
            foreach (var kv in translated)
            {
                // Keys starting with '_' are left for notes in the file and never reach the check.
                if (string.IsNullOrEmpty(kv.Key) || kv.Key[0] == '_') continue;
                string en;
                if (!english.TryGetValue(kv.Key, out en))
                {
                    if (problems != null) problems.Add("'" + kv.Key + "' is not a text of this mod (a typo, or from another version)");
                    continue;
                }
                // An empty value counts as untranslated and falls back to English without a
                // problem line.
                if (string.IsNullOrEmpty(kv.Value)) continue;
                string bad = Check(en, kv.Value);
                if (bad != null)
                {
                    if (problems != null) problems.Add("'" + kv.Key + "' is ignored: " + bad);
                    continue;
                }
                r[kv.Key] = kv.Value;
            }
            return r;
        }

        // The English text of each key the translation did not give, for
        // writing a language file out to start from.
        public static SortedDictionary<string, string> Missing(
            IDictionary<string, string> english, IDictionary<string, string> accepted)
        {
            // Ordinal sorting gives the same key order on every machine.
            var r = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (var kv in english) if (accepted == null || !accepted.ContainsKey(kv.Key)) r[kv.Key] = kv.Value;
            return r;
        }
    }
}
