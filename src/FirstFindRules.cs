using System;
using System.Collections.Generic;

namespace MutagenicWilds
{
    public static class FirstFindRules
    {
        /// <summary>Is this token for a thing in THIS roster — the only tokens
        /// the claims path may create a FirstFind for.</summary>
        public static bool Valid(MutationConfig cfg, string token)
        {
            if (cfg == null || !FirstFindBook.LooksLikeToken(token)) return false;
            string id = token.Substring(2);
            switch (token[0])
            {
                case 'm':
                    return Array.IndexOf(CompendiumRules.RegularIds(cfg), id) >= 0;
                case 'c':
                    string[] parts = id.Split('+');
                    // A combination has two to five parts.
                    if (parts.Length < 2 || parts.Length > 5) return false;
                    var regs = CompendiumRules.RegularIds(cfg);
                    int sizes = 0;
                    for (int i = 0; i < parts.Length; i++)
                    {
                        if (Array.IndexOf(regs, parts[i]) < 0) return false;
                        // Parts must be in strictly ascending ordinal order, so each set has
                        // exactly one spelling and one claim.
                        if (i > 0 && string.CompareOrdinal(parts[i - 1], parts[i]) >= 0)
                            return false;                         // sorted, no repeat
                        if (MutationConfig.IsSize(parts[i])) sizes++;
                    }
                    // Size mutations never appear in a combination token, matching what TokensFor
                    // builds.
                    return sizes == 0 && CompendiumRules.Compatible(cfg, parts);
                case 'u':
                    return id == "immortal" || id == "loyal" || id == "mimic"
                        || id == "golden";
            }
            return false;
        }

        /// <summary>The tokens a beast earned — its universal flavours, its
        /// named mutations, and the combination of its non-size mutations.
        /// Order is fixed (universal, individual, combination).</summary>
        public static List<string> TokensFor(IList<string> ids)
        {
            var o = new List<string>();
            if (ids == null || ids.Count == 0) return o;
            if (ids.Contains("immortal")) o.Add("u:immortal");
            // Loyal is decided by the namer, not by an id in the list.
            if (MutationNamer.IsLoyal(ids)) o.Add("u:loyal");
            if (ids.Contains("mimic")) o.Add("u:mimic");
            if (ids.Contains("golden")) o.Add("u:golden");
            var regs = CompendiumBook.Regular(ids);
            foreach (string m in regs) o.Add("m:" + m);
            var parts = new List<string>();
            foreach (string m in regs) if (!MutationConfig.IsSize(m)) parts.Add(m);
            // A single non-size mutation makes no combination token.
            if (parts.Count >= 2)
            {
                // Same ordinal order as Valid demands, so generated tokens pass it.
                parts.Sort(StringComparer.Ordinal);
                o.Add("c:" + string.Join("+", parts.ToArray()));
            }
            return o;
        }

        /// <summary>Whether a world toast is owed for a token just claimed.
        /// Mutations-too is a second switch on single mutations only.</summary>
        public static bool Announce(string token, bool enabled, bool mutationsToo)
        {
            if (!enabled || !FirstFindBook.LooksLikeToken(token)) return false;
            // Universal and combination tokens announce whenever enabled; single mutations need
            // the second switch too.
            return token[0] == 'm' ? mutationsToo : true;
        }

        /// <summary>Rate limiter for first-find writes and toasts: at most
        /// <paramref name="perWindow"/> per <paramref name="window"/> seconds.
        /// Returns how many of <paramref name="count"/> may go now.</summary>
        public static int Allow(ref double windowStart, ref int used, double now,
                                int count, int perWindow = 60, double window = 10.0)
        {
            if (count <= 0) return 0;
            // A clock that went backwards also starts a fresh window, so the count cannot stay
            // stuck.
            if (now - windowStart >= window || now < windowStart)
            { windowStart = now; used = 0; }
            // Example: 60 per window with 55 used and 10 asked lets 5 go.
            int n = Math.Min(Math.Max(0, perWindow - used), count);
            used += n; return n;
        }
    }
}
