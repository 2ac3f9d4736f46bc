using System;
using System.Collections.Generic;
using System.Linq;

namespace MutagenicWilds
{
    /// <summary>
    /// A mutated creature's record in its ZDO: whether it was rolled, the list of its mutation
    /// ids (comma separated), the name prefix it shows and whether it is Elder.
    /// </summary>
    public static class MutationStore
    {
        private const string KRolled = "pm_rolled";   // int (1 once rolled)
        private const string KList = "pm_mut";        // string, the mutations as a readable list
        private const string KPrefix = "pm_prefix";   // string
        private const string KElder = "pm_elder";     // int 0/1 (1 = Elder)

        // The settings view the cached names in Shown were built for.
        private static MutationConfig _shownFor;

        public static bool IsRolled(ZDO z) => z.GetInt(KRolled, 0) == 1;
        public static string GetPrefix(ZDO z) => z.GetString(KPrefix, "");

        /// <summary>
        /// The display prefix built from the current settings view with at most maxWords words,
        /// cached per mutation list. Falls back to the stored prefix.
        /// </summary>
        public static string DisplayPrefix(ZDO z, int maxWords = MutationNamer.MaxWords)
        {
            string shipped = z.GetString(KPrefix, "");
            // A creature without a stored prefix shows no prefix, and nothing is built or cached
            // for it.
            if (shipped.Length == 0) return shipped;
            try
            {
                MutationConfig view = NameBook.View(Plugin.Cfg);
                // With the full word count and no translated view, the stored prefix is shown.
                if (maxWords >= MutationNamer.MaxWords && (view == null || !view.Localised)) return shipped;
                if (view == null) view = Plugin.Cfg;
                // The cache is keyed by reference to the view object, so any new view object
                // empties it, even one with the same contents.
                if (!ReferenceEquals(view, _shownFor))
                {
                    Shown.Clear(); // new view: rebuild every name once
                    _shownFor = view;
                }
                string list = z.GetString(KList, "");
                string elem = z.GetString("pm_elem", "");
                bool elder = IsElder(z);
                // The key holds everything the name depends on: list, Elder, element, word count
                // and loyalty, so two creatures with equal values share one entry.
                string cacheKey = MutationNamer.ShownKey(list, elder, elem, maxWords, IsLoyal(z));
                if (Shown.TryGetValue(cacheKey, out string hit)) return hit;
                var ids = ViewIds(z);
                string shown = ids.Count == 0 ? shipped
                    : MutationNamer.BuildPrefix(view, ids, elder, elem, maxWords);
                if (shown == null || shown.Length == 0) shown = shipped;
                // Keep the cache small.
                if (Shown.Count > 512) Shown.Clear();
                Shown[cacheKey] = shown;
                return shown;
            }
            catch (Exception e)
            {
                Safe.Err("MutationStore.DisplayPrefix", e);
                return shipped;
            }
        }

        /// <summary>Whether the creature rolled Elder.</summary>
        public static bool IsElder(ZDO z) => z.GetInt(KElder, 0) == 1;

        /// <summary>The creature's mutation ids that are on in the settings, empty if none.</summary>
        public static List<string> GetIds(ZDO z)
        {
            string s = z.GetString(KList, "");
            var list = s.Length == 0 ? new List<string>() : s.Split(',').ToList();
            if (Plugin.Cfg != null && Plugin.Cfg.mutations != null)
                list.RemoveAll(i => !Plugin.Cfg.IsOn(i)); // mutations turned off in the settings are left out
            return list;
        }

        /// <summary>Loyal: the creature has a companion owner and the friendly mutation.</summary>
        public static bool IsLoyal(ZDO z) =>
            z != null && CompanionEffect.OwnerId(z) != 0L && MutationNamer.HasId(z.GetString(KList, ""), "friendly");

        /// <summary>The ids the creature shows: its own list, plus loyal while it is loyal.</summary>
        public static List<string> ViewIds(ZDO z)
        {
            List<string> ids = GetIds(z);
            if (IsLoyal(z)) ids.Add("loyal");
            return ids;
        }

        // Exodia: all five parts
        public static int Counted(ZDO z) => MutationConfig.ExodiaCountOfList(z.GetString(KList, ""));
        /// <summary>
        /// The Exodia check needs five counted parts; a list with fewer gives false.
        /// </summary>
        public static bool IsExodia(ZDO z) => Counted(z) >= MutationConfig.ExodiaSize;

        /// <summary>Number of ids in the stored list, counted by its commas.</summary>
        public static int Count(ZDO z)
        {
            string s = z.GetString(KList, "");
            if (s.Length == 0) return 0;
            // Counts raw entries, switched-off ones included: "a,b,c" gives 3 and "a,,b" also
            // gives 3.
            int n = 1;
            for (int i = 0; i < s.Length; i++)
                if (s[i] == ',') n++;
            return n;
        }

        public static bool Has(ZDO z, string id)
        {
            string s = z.GetString(KList, "");
            int at = 0;
            // A plain IndexOf would match "fire" inside "firebrand"; a match counts only when it
            // has a comma or a string end on both sides.
            while ((at = s.IndexOf(id, at, StringComparison.Ordinal)) >= 0)
            {
                int end = at + id.Length;
                bool edgeBefore = at == 0 || s[at - 1] == ',';
                bool edgeAfter = end == s.Length || s[end] == ',';
                if (edgeBefore && edgeAfter) return true;
                // The search continues after the rejected match, so a later full entry with the
                // same id is still found.
                at = end;
            }
            return false;
        }

        /// <summary>One roll of the Elder chance for the given ids, with a fresh seed.</summary>
        public static bool RollElder(System.Collections.Generic.IList<string> ids)
        {
            // Each call seeds its own Random from a new Guid, so Elder rolls do not depend on each
            // other or on a shared sequence.
            return ElderRoll.Roll(Plugin.Cfg, ids, new Random(MutationRoller.MixSeed(System.Guid.NewGuid().GetHashCode())));
        }

        public static void Assign(ZDO z, System.Collections.Generic.IList<string> ids, bool? elder = null)
        {
            // A creature with nothing to record is only marked rolled, so it is not rolled again
            // and gains no empty list, prefix or Elder keys.
            if (ids.Count == 0 && z.GetString(KList, "").Length == 0 && z.GetString("pm_elem", "").Length == 0
                && elder != true)
            {
                z.Set(KRolled, 1);
                return;
            }
            // A given elder flag skips the roll, but Elder still needs Vampiric in the list:
            // elder=true without Vampiric stores 0.
            bool e = ids.Contains("vampiric") && (elder ?? RollElder(ids)); // Elder only for Vampiric
            z.Set(KRolled, 1);
            z.Set(KList, string.Join(",", ids.ToArray()));
            z.Set(KElder, e ? 1 : 0);
            z.Set(KPrefix, MutationNamer.BuildPrefix(Plugin.Cfg, IsLoyal(z) ? ids.Concat(new[] { "loyal" }).ToList() : ids.ToList(), e,
                z.GetString("pm_elem", "")));
            // A full Exodia gets its log id once.
            if (CompendiumBook.IsExodia(ids) && z.GetString("pm_xid", "").Length == 0)
                z.Set("pm_xid", ExodiaLog.NewId());
        }

        /// <summary>Rewrites the creature's name prefix from its current list.</summary>
        public static void Rename(ZDO z) =>
            z.Set(KPrefix, MutationNamer.BuildPrefix(Plugin.Cfg, ViewIds(z), IsElder(z), z.GetString("pm_elem", "")));

        /// <summary>Assigns the list with the stat modifiers derived from it.</summary>
        public static void AssignRolled(ZDO z, System.Collections.Generic.IList<string> ids, bool? elder = null)
        {
            // Modifiers come from the same ids as the list, and they are written before the list.
            Assign(z, ids, StatMods.FromIds(Plugin.Cfg, ids), elder);
        }

        /// <summary>
        /// Writes the modifiers with the list. Neutral modifiers are only written when there is
        /// a list or the stored modifiers are not neutral.
        /// </summary>
        public static void Assign(ZDO z, System.Collections.Generic.IList<string> ids, StatMult mult, bool? elder = null)
        {
            // A creature with no list and neutral modifiers gets no modifier data written, while
            // stored non-neutral modifiers are always overwritten.
            if (ids.Count != 0 || !StatMods.IsNeutral(mult) || !StatMods.IsNeutral(StatMods.Read(z)))
                StatMods.Write(z, mult);
            Assign(z, ids, elder);
        }

        /// <summary>Display prefixes cached per shown key; cleared when the settings view changes.</summary>
        private static readonly Dictionary<string, string> Shown = new Dictionary<string, string>();
    }
}
