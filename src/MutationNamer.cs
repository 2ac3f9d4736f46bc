using System.Collections.Generic;
using System.Linq;

namespace MutagenicWilds
{
    /// <summary>Builds a creature's name prefix out of its mutations.</summary>
    public static class MutationNamer
    {
        /// <summary>How the loyal state is kept in the saved list.</summary>
        public const string LoyalMark = "loyal";

        /// <summary>The fewest words a prefix is given room for.</summary>
        public const int CoreWords = 2;

        /// <summary>The most words a whole name, creature included, is meant to take.</summary>
        public const int TotalWords = 4;

        /// <summary>How many words come before the creature at most.</summary>
        public const int MaxWords = 3;

        /// <summary>Whether the saved list names a mutation, on its own rather
        /// than as part of a longer name ("rabid" is not in "arabid").</summary>
        public static bool HasId(string? list, string id)
        {
            if (string.IsNullOrEmpty(list) || string.IsNullOrEmpty(id)) return false;
            int at = 0;
            while (true)
            {
                int match = list.IndexOf(id, at, System.StringComparison.Ordinal);
                if (match < 0) return false;
                int end = match + id.Length;
                // Only a match bounded by the list's start or end or by a comma counts, so "rabid"
                // inside "arabid" is passed over.
                if ((match == 0 || list[match - 1] == ',')
                    && (end == list.Length || list[end] == ','))
                    return true;
                // The search resumes one character past the last hit, not past its end, so a valid
                // match overlapping a rejected one is still found.
                at = match + 1;
            }
        }

        /// <summary>Loyal either by its mark in the list or by carrying both
        /// friendly and rabid.</summary>
        public static bool IsLoyal(IList<string>? ids)
            => ids != null && (ids.Contains(LoyalMark) || (ids.Contains("friendly") && ids.Contains("rabid")));

        /// <summary>A key for the shown name, made of everything it depends on:
        /// the saved list, elder, the element, the word cap and loyalty.</summary>
        public static string ShownKey(string storedList, bool elder, string element,
            int maxWords, bool loyal)
            => storedList + "|" + (elder ? 1 : 0) + "|" + element + "|" + maxWords + "|"
                + (loyal ? "L" : "");

        /// <summary>How many words the prefix may use before a creature name of
        /// the given length: what is left of the total, at least two and at
        /// most three.</summary>
        public static int BudgetFor(int creatureWords)
            => System.Math.Max(CoreWords, System.Math.Min(MaxWords,
                TotalWords - System.Math.Max(1, creatureWords)));

        /// <summary>The whole prefix for mutations, in roll order. The
        /// creature name goes after this.</summary>
        /// <param name="maxWords">How many words this name may use at most.</param>
        public static string BuildPrefix(MutationConfig cfg,
            IList<string>? ids, bool elder = false, string? element = null,
            int maxWords = MaxWords)
        {
            if (ids == null || ids.Count == 0) return "";
            // A cap below two is raised to two, so a prefix always has room for at least a core
            // pair.
            if (maxWords < CoreWords) maxWords = CoreWords;
            bool immortal = ids.Contains("immortal") && cfg.IsOn("immortal");
            bool loyal = IsLoyal(ids);
            bool mimic = ids.Contains("mimic") && cfg.IsOn("mimic");
            bool golden = ids.Contains("golden") && cfg.IsOn("golden");
            bool exodia = MutationConfig.IsExodia(ids);

            // Titles, the loyal mark and, for a loyal creature, the friendly and rabid pair it
            // stands for are shown as titles, not as core words.
            var words = ids.Where(i => i != "immortal" && i != "mimic" && i != "golden" && i != LoyalMark
                && (!loyal || (i != "friendly" && i != "rabid"))).ToList();
            bool sized = words.Any(MutationConfig.IsSize);
            // Sorting ordinally makes the core independent of roll order, so the same set always
            // gives the same name.
            List<string> kinds = words.Where(i => !MutationConfig.IsSize(i)).OrderBy(x => x, System.StringComparer.Ordinal).ToList();

            string core = exodia ? NameBook.Exodia(cfg) : Core(cfg, kinds, element, maxWords);
            // With no other core word, the ordinally first size becomes the core, so a lone size
            // still has a name.
            if (core.Length == 0 && sized)
                core = cfg.mutations[words.Where(MutationConfig.IsSize).OrderBy(x => x, System.StringComparer.Ordinal).First()].label;

            int width = Words(core);
            // The titles take the room that is left, in this order: immortal,
            // loyal, golden, elder, mimic.
            bool doImmortal = false, tookLoyal = false, doGolden = false, doElder = false, doMimic = false;
            // Titles are admitted one word at a time against the cap; a title that does not fit is
            // dropped while later ones may still fit.
            if (immortal) doImmortal = Fits(ref width, 1, maxWords);
            // Loyal is only tried when immortal did not take the title slot, since both are
            // rendered as the same kind of title.
            if (loyal && !doImmortal) tookLoyal = Fits(ref width, 1, maxWords);
            if (golden) doGolden = Fits(ref width, 1, maxWords);
            // Elder needs something to qualify and is skipped for an immortal, so an empty or
            // immortal core never reads "Elder".
            if (elder && !doImmortal && (core.Length > 0 || sized))
                doElder = Fits(ref width, 1, maxWords);
            // Mimic yields to Exodia and to loyal, so it is never shown next to them.
            if (mimic && !exodia && !tookLoyal) doMimic = Fits(ref width, 1, maxWords);

            // Golden on an empty core stands alone as its label; otherwise its adjective goes in
            // front of the core.
            if (doGolden)
                core = core.Length == 0 ? cfg.mutations["golden"].label : NameBook.Join(cfg, cfg.mutations["golden"].adjective, core);
            if (doElder)
                core = NameBook.Elder(cfg, core);
            // Immortal and loyal are exclusive here, matching the admission order above; mimic is
            // appended last as a second title.
            if (doImmortal)
                core = NameBook.Title(cfg, core, cfg.mutations["immortal"].label);
            else if (tookLoyal)
                core = NameBook.Title(cfg, core, NameBook.LoyalTitle(cfg));
            if (doMimic)
                core = NameBook.Title(cfg, core, cfg.mutations["mimic"].label);
            return core;
        }

        private static bool Fits(ref int words, int add, int max)
        {
            // A word that would pass the cap is refused without changing the count, so later,
            // shorter titles are still checked against the true width.
            if (words + add > max) return false;
            words += add;
            return true;
        }

        /// <summary>The number of words a name takes up: one more than the
        /// number of spaces in it.</summary>
        public static int Words(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            int n = 1;
            for (int i = 0; i < s.Length; i++) if (s[i] == ' ') n++;
            return n;
        }

        /// <summary>The name for the mutations that are not sizes: a single
        /// label, one pair, or the best of three or four.</summary>
        private static string Core(MutationConfig cfg, List<string> s, string? element,
            int room)
            => s.Count switch {
                0 => "",
                1 => Label(cfg, s[0], element),
                2 => cfg.PairFor(s[0], s[1], element).name,
                3 => Three(cfg, s, element, room),
                _ => Four(cfg, s, element, room),
            };

        private static bool Better(PairDef a, PairDef b)
        {
            // A title pair beats any non-title, then higher priority wins, then the ordinally
            // smaller key, so ties resolve the same way every time.
            if (a.isTitle != b.isTitle) return a.isTitle;
            if (a.priority != b.priority) return a.priority > b.priority;
            return string.CompareOrdinal(a.key, b.key) < 0;
        }

        /// <summary>What a mutation is called on the creature itself. An
        /// element uses the word for that creature's own element.</summary>
        private static string Label(MutationConfig cfg, string id, string? element)
            => id == "elemental" && !string.IsNullOrEmpty(element)
                ? NameBook.ElementWord(cfg, element!) : cfg.mutations[id].label;

        /// <summary>What a mutation is called before another one. An
        /// element uses its own word.</summary>
        private static string Adjective(MutationConfig cfg, string id, string? element)
            => id == "elemental" && !string.IsNullOrEmpty(element)
                ? NameBook.ElementWord(cfg, element!) : cfg.mutations[id].adjective;

        /// <summary>The best pair of the three, with the adjective of the one
        /// left out in front of it when there is room.</summary>
        private static string Three(MutationConfig cfg, List<string> s, string? element,
            int room)
        {
            PairDef best = null!;
            int at = -1;
            for (int i = 0; i < 3; i++)
            {
                var rest = new List<string>();
                for (int j = 0; j < 3; j++) if (j != i) rest.Add(s[j]);
                PairDef p = cfg.PairFor(rest[0], rest[1], element);
                // Each pass leaves out one of the three; the best pair is kept along with which
                // one was left out.
                if (best == null || Better(p, best)) { best = p; at = i; }
            }
            string adj = Adjective(cfg, s[at], element);
            // The adjective of the left-out mutation is added only if both fit in the room;
            // otherwise the pair stands alone.
            return Words(adj) + Words(best.name) <= room
                ? NameBook.Join(cfg, adj, best.name) : best.name;
        }

        /// <summary>Keeps the best two.</summary>
        private static string Four(MutationConfig cfg, List<string> s, string? element,
            int room)
        {
            // These are the three ways to split four items into two pairs.
            int[][] splits = { new[] { 0, 1, 2, 3 }, new[] { 0, 2, 1, 3 }, new[] { 0, 3, 1, 2 } };
            long bestKey = long.MinValue;
            PairDef? bestFirst = null; PairDef? bestSecond = null;
            foreach (int[] sp in splits)
            {
                PairDef p1 = cfg.PairFor(s[sp[0]], s[sp[1]], element);
                PairDef p2 = cfg.PairFor(s[sp[2]], s[sp[3]], element);
                PairDef first  = Better(p1, p2) ? p1 : p2,
                        second = ReferenceEquals(first, p1) ? p2 : p1;
                // Ranks a split by its stronger pair, title first, then by the weaker pair's
                // priority. A title 5 over a 3 gives 1000000 + 5000 + 3 = 1005003. This assumes
                // priorities stay below 1000.
                long key = (first.isTitle ? 1000000L : 0L) + first.priority * 1000L + second.priority;
                // Only a strictly greater key replaces the best, so the earliest split wins a tie.
                if (key > bestKey) { bestFirst = first; bestSecond = second; bestKey = key; }
            }
            if (bestFirst == null) return "";
            // The weaker pair goes in front, the best one next to the creature.
            string best = NameBook.Join(cfg, bestSecond!.name, bestFirst.name);
            if (Words(best) <= room) return best;
            // When both do not fit, the best pair stays alone.
            return bestFirst.name;
        }
    }
}
