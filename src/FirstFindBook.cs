using System;
using System.Collections.Generic;
using System.Globalization;

namespace MutagenicWilds
{
    /// <summary>One first find: the token, the player who made it, and when.</summary>
    public sealed class FirstFind
    {
        public string token;
        public string name;
        public long seconds;
    }

    /// <summary>The memory of who met each type first. A claim once made is
    /// never changed.</summary>
    public sealed class FirstFindBook
    {
        /// <summary>
        /// Parse checks only this prefix without the trailing version number, so a later version
        /// header still reads.
        /// </summary>
        public const string Header = "#mutagenicwilds-firstfinds 1";
        public const int MaxName = 40;

        /// <summary>
        /// Ordinal keys: tokens differing only in case are separate entries.
        /// </summary>
        private readonly Dictionary<string, FirstFind> _finds
            = new Dictionary<string, FirstFind>(StringComparer.Ordinal);

        public int Count { get { return _finds.Count; } }

        public bool Has(string token) { return token != null && _finds.ContainsKey(token); }

        public FirstFind Get(string token)
        {
            FirstFind f;
            return token != null && _finds.TryGetValue(token, out f) ? f : null;
        }

        public IEnumerable<FirstFind> All { get { return _finds.Values; } }

        public void Clear() { _finds.Clear(); }

        /// <summary>Record a first — the first claim only. Returns false when
        /// the token already has one.</summary>
        public bool Claim(string token, string name, long seconds)
        {
            if (string.IsNullOrEmpty(token) || _finds.ContainsKey(token)) return false;
            // The name is cleaned before storing and negative times are stored as zero.
            _finds[token] = new FirstFind { token = token, name = CleanName(name),
                                            seconds = Math.Max(0L, seconds) };
            return true;
        }

        /// <summary>Controls become spaces, ends are trimmed, and the cap is
        /// applied once, at entry — so what the table shows is what was kept.</summary>
        public static string CleanName(string name)
        {
            // A null or empty name is stored as an empty string, never null.
            if (string.IsNullOrEmpty(name)) return "";
            var b = new System.Text.StringBuilder(name.Length);
            foreach (char ch in name) b.Append(char.IsControl(ch) ? ' ' : ch);
            string s = b.ToString().Trim();
            // The cut is by UTF-16 units, so it can split a surrogate pair.
            return s.Length <= MaxName ? s : s.Substring(0, MaxName);
        }

        /// <summary>Lines of token TAB name TAB seconds, sorted by token so the
        /// same table always writes the same bytes.</summary>
        public string Serialize()
        {
            var keys = new List<string>(_finds.Keys);
            // Ordinal sort makes the output independent of culture and of insertion order.
            keys.Sort(StringComparer.Ordinal);
            var sb = new System.Text.StringBuilder();
            sb.Append(Header).Append('\n');
            foreach (string k in keys)
            {
                var f = _finds[k];
                sb.Append(f.token).Append('\t').Append(f.name).Append('\t')
                  .Append(f.seconds.ToString(CultureInfo.InvariantCulture)).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>Inverse of Serialize; <paramref name="bad"/> counts lines the
        /// parser could not read. Not this format at all → null.</summary>
        public static FirstFindBook Parse(string text, out int bad)
        {
            bad = 0;
            var book = new FirstFindBook();
            if (string.IsNullOrEmpty(text)) return book;
            // Stripping carriage returns lets CRLF files parse like LF ones.
            string[] lines = text.Replace("\r", "").Split('\n');
            if (lines.Length == 0 || !lines[0].StartsWith("#mutagenicwilds-firstfinds",
                    StringComparison.Ordinal)) return null;
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                // Blank lines and comment lines are skipped without counting as bad.
                if (line.Length == 0 || line[0] == '#') continue;
                var f = line.Split('\t');
                long t;
                // A name holding a tab adds fields, so the line fails the three-field check and
                // counts as bad.
                if (f.Length != 3 || !LooksLikeToken(f[0])
                    || !long.TryParse(f[2], NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out t)) { bad++; continue; }
                // A repeated token keeps its first line; the later duplicate is dropped silently
                // and not counted as bad.
                book.Claim(f[0], f[1], t);
            }
            return book;
        }

        /// <summary>The three token forms only: m, c or u, then ':', then
        /// lowercase letters, underscores and '+'.</summary>
        public static bool LooksLikeToken(string t)
        {
            // The 200-character cap bounds the tokens the book will accept.
            if (t == null || t.Length < 3 || t.Length > 200 || t[1] != ':'
                || (t[0] != 'm' && t[0] != 'c' && t[0] != 'u')) return false;
            for (int i = 2; i < t.Length; i++)
            {
                char ch = t[i];
                if ((ch < 'a' || ch > 'z') && ch != '_' && ch != '+') return false;
            }
            return true;
        }
    }
}
