/*
 * Builds the text and lists of the mutation compendium from a resolved MutationConfig. It chooses
 * which enabled ids become rows, partners and pair cells, and turns each mutation's configured
 * effect values into localized description lines. It also formats clock and codex-entry text,
 * decides which pairs get a note, and enumerates every pairwise exact-compatible combination
 * through one recursive walk that both counting and listing use. Apart from the read-only
 * NotedPairs table it keeps no state, so callers may call its members in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MutagenicWilds
{
    /// <summary>
    /// Pure model of the mutation compendium, with no Unity or BepInEx dependency. Mutation
    /// entries quote the resolved MutationConfig values.
    /// </summary>
    public static class CompendiumRules
    {
        // ---- the axes -------------------------------------------------------

        /// <summary>Every enabled mutation except the unique ones (immortal, mimic, golden).</summary>
        public static string[] RegularIds(MutationConfig cfg)
            => cfg.OrderedIds.Where(i => i != "immortal" && i != "mimic" && i != "golden" && cfg.IsOn(i)).ToArray();

        /// <summary>The regular mutations without the size ones.</summary>
        public static string[] ComboIds(MutationConfig cfg)
            => RegularIds(cfg).Where(i => !MutationConfig.IsSize(i)).ToArray();

        /// <summary>Every other non-size regular mutation; a size id has no partners.</summary>
        public static string[] PartnersOf(MutationConfig cfg, string id)
        {
            // A size id gets no partner cells at all, so its row is empty rather than a list of
            // impossible pairs.
            if (MutationConfig.IsSize(id)) return new string[0];
            // Partners follow the RegularIds order, so uniques and disabled ids never appear, and
            // neither do the id itself or any size id.
            return RegularIds(cfg).Where(o => o != id && !MutationConfig.IsSize(o)).ToArray();
        }

        /// <summary>Pair rows: every combination id except elemental.</summary>
        public static string[] PairIds(MutationConfig cfg)
            => ComboIds(cfg).Where(i => i != "elemental").ToArray();

        /// <summary>A pair row's partners: every pair id but itself.</summary>
        public static string[] PairPartners(MutationConfig cfg, string id)
            => PairIds(cfg).Where(o => o != id).ToArray();

        /// <summary>Elemental's own row: one cell per partner.
        /// Empty when elemental is disabled in config. Size never partners.</summary>
        public static string[] ElementalPartners(MutationConfig cfg)
            => !cfg.IsOn("elemental")
                ? new string[0]
                : RegularIds(cfg).Where(o => o != "elemental" && !MutationConfig.IsSize(o)).ToArray();

        /// <summary>The cells of elemental's row against one partner, one pair name per elemental effect.</summary>
        public static string[] ElementalCells(MutationConfig cfg, string other)
        {
            // No enable or validity check is made here; the caller chooses which partners get this
            // row.
            var cells = new List<string>();
            // Cells follow the order of ElementalEffect.All, giving one name per effect, so every
            // partner's cells line up column for column.
            foreach (var e in ElementalEffect.All)
            {
                cells.Add(cfg.PairFor("elemental", other, e).name);
            }
            return cells.ToArray();
        }

        /// <summary>A unique's proper name.</summary>
        public static string UniqueLabel(MutationConfig cfg, string id)
        {
            // Loyal gets its title from NameBook. Any other id uses its configured label, and an
            // id with no config entry shows as the raw id.
            if (id == "loyal") return NameBook.LoyalTitle(cfg);
            return cfg.mutations.TryGetValue(id, out var d) ? d.label : id;
        }

        /// <summary>Display text bounded to an explicit glyph budget and made unmistakably incomplete.</summary>
        public static string ShortName(string name, int max)
        {
            // Null and empty both yield an empty string, so callers never receive null.
            if (string.IsNullOrEmpty(name)) return "";
            // A budget below 4 can't hold a glyph plus the three dots, so the name is returned
            // uncut.
            if (max < 4 || name.Length <= max) return name;
            // With "Vampiric" and max 6, Substring(0, 3) gives "Vam", and the result is "Vam...",
            // exactly 6 glyphs. If the cut ends in a space, TrimEnd makes the result shorter than
            // max.
            return name.Substring(0, max - 3).TrimEnd() + "...";
        }

        /// <summary>
        /// A unique find takes precedence and is named by its title. Otherwise the find is named
        /// from its id set.
        /// </summary>
        public static string FindName(MutationConfig cfg, CompendiumFind f)
            => f.unique != null ? UniqueLabel(cfg, f.unique) : NameOf(cfg, f.ids);

        // ---- the numbers, read from the same resolved config the code uses ------

        private static string N(MutationConfig cfg, string id, string key, float fallback)
            => cfg.EffectFloat(id, key, fallback).ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// The value is a fraction shown as a percentage: 0.75 reads "75%" and 0.015 reads "1.5%".
        /// </summary>
        private static string Pct(MutationConfig cfg, string id, string key, float fallback)
            => (cfg.EffectFloat(id, key, fallback) * 100f).ToString("0.##", CultureInfo.InvariantCulture) + "%";

        /// <summary>
        /// The value is a multiplier shown as a change from 1.
        /// </summary>
        private static string Mod(MutationConfig cfg, string id, string key, float fallback)
        {
            // A multiplier of 1.5 gives +50 and 0.6 gives -40. Rounding to "0.##" hides the float
            // noise, so the text is "+50%" or "-40%". A multiplier of exactly 1 reads "+0%".
            var v = (cfg.EffectFloat(id, key, fallback) - 1f) * 100f;
            return (v >= 0 ? "+" : "-") + Math.Abs(v).ToString("0.##", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Durations of 120 s and up read in minutes, so 150 s gives "2.5" through adv_min. Shorter
        /// ones stay in seconds, so 90 s gives "90" through adv_sec.
        /// </summary>
        private static string Secs(MutationConfig cfg, float s)
            => s >= 120f ? Loc.T("adv_min", (s / 60f).ToString("0.#", CultureInfo.InvariantCulture))
                         : Loc.T("adv_sec", s.ToString("0.#", CultureInfo.InvariantCulture));

        /// <summary>The size column's note, or "" when no mutation id is a size one.</summary>
        public static string SizeNote(MutationConfig cfg, bool advanced)
        {
            // The note depends only on whether any configured id is a size one, so it also shows
            // when every size mutation is disabled.
            try
            {
                return cfg.OrderedIds.Any(MutationConfig.IsSize) ? Loc.T("cmp_size_note") : "";
            }
            catch (System.Exception ex)
            {
                // A failure is logged and an empty note is returned, so the compendium still
                // renders without the size note.
                Safe.Err("Compendium size note", ex);
                return "";
            }
        }

        // ---- descriptions ----------------------------------------------------

        /// <summary>One candid line per mutation, then (Advanced) its live numbers.</summary>
        public static string Describe(MutationConfig cfg, string id, bool advanced)
        {
            // The plain line is always the first part, and for an unknown id it is empty.
            var plain = Plain(id);
            if (!advanced) return plain;

            // Advanced also names the drop share wherever it differs from the neutral 1.
            var numbers = Advanced(cfg, id);
            // The loot clause is appended with the same separator the advanced strings use. Its
            // trailing period is dropped only when it follows other numbers.
            var loot = LootNote(cfg, id);
            if (loot.Length > 0) numbers = numbers.Length == 0 ? loot : numbers + "  ·  " + loot.TrimEnd('.');

            // Each "  ·  " separator becomes a new line prefixed with "›". For example, "a  ·  b"
            // becomes plain, then "› a", then "› b". With no numbers, only the plain line is
            // returned.
            return numbers.Length == 0 ? plain : plain + "\n› " + numbers.Replace("  ·  ", "\n› ");
        }

        /// <summary>A clause for the drop share, or "" when it is the neutral 1.</summary>
        private static string LootNote(MutationConfig cfg, string id)
        {
            // An id with no config entry has no loot clause.
            if (!cfg.mutations.ContainsKey(id)) return "";
            // The share is computed for this mutation alone, as a one-element set.
            var m = cfg.LootMultiplier(new[] { id });
            // The tolerance keeps float noise near 1 from producing a note. A multiplier of 1.5
            // reads "150".
            return Math.Abs(m - 1f) < 0.0005f ? ""
                                              : Loc.T("cmp_loot", (m * 100f).ToString("0.##", CultureInfo.InvariantCulture));
        }

        private static string Plain(string id)
        {
            // Every case resolves a desc_ key through Loc. Immortal uses the "desc_ancient" key,
            // and any other id gets an empty line.
            switch (id)
            {
                case "giant": return Loc.T("desc_giant");
                case "tiny": return Loc.T("desc_tiny");
                case "small": return Loc.T("desc_small");
                case "large": return Loc.T("desc_large");
                case "relentless": return Loc.T("desc_relentless");
                case "vampiric": return Loc.T("desc_vampiric");
                case "undying": return Loc.T("desc_undying");
                case "moronic": return Loc.T("desc_moronic");
                case "all_consuming": return Loc.T("desc_all_consuming");
                case "impregnator": return Loc.T("desc_impregnator");
                case "glass_cannon": return Loc.T("desc_glass_cannon");
                case "mannequin": return Loc.T("desc_mannequin");
                case "friendly": return Loc.T("desc_friendly");
                case "rabid": return Loc.T("desc_rabid");
                case "mimic": return Loc.T("desc_mimic");
                case "golden": return Loc.T("desc_golden");
                case "shedding": return Loc.T("desc_shedding");
                case "alpha": return Loc.T("desc_alpha");
                case "drenching": return Loc.T("desc_drenching");
                case "volatile": return Loc.T("desc_volatile");
                case "radiating": return Loc.T("desc_radiating");
                case "elemental": return Loc.T("desc_elemental");
                case "mother": return Loc.T("desc_mother");
                case "diplomat": return Loc.T("desc_diplomat");
                case "immortal": return Loc.T("desc_ancient");
                case "loyal": return Loc.T("desc_loyal");
                default: return "";
            }
        }

        /// <summary>
        /// Each advanced template is looked up under an "adv_" prefix, with the formatted numbers
        /// as its arguments.
        /// </summary>
        private static string A(string key, params string[] args) => Loc.T("adv_" + key, args);

        private static string Advanced(MutationConfig cfg, string id)
        {
            switch (id)
            {
                // All four size ids share one template and differ only in their fallbacks.
                case "giant": case "small": case "large": case "tiny":
                    // The fallback for scale, health and damage is giant 1.5, large 1.25, small
                    // 0.8, or tiny 0.6 (tiny is whatever remains).
                    var c = id == "giant" ? 1.5f : id == "large" ? 1.25f : id == "small" ? 0.8f : 0.6f;
                    // The speed fallback moves the opposite way: giant 0.6, large 0.8, small 1.1,
                    // tiny 1.25. Bigger creatures read slower and smaller ones faster.
                    var m = id == "giant" ? 0.6f : id == "large" ? 0.8f : id == "small" ? 1.1f : 1.25f;
                    return A("size", Mod(cfg, id, "scale", c), Mod(cfg, id, "health", c),
                        Mod(cfg, id, "damage", c), Mod(cfg, id, "moveSpeed", m), Mod(cfg, id, "attackSpeed", m));
                case "relentless":
                    return A("relentless", Mod(cfg, id, "moveSpeed", 1.15f));
                case "vampiric":
                    return A("vampiric", Pct(cfg, id, "lifesteal", 0.75f),
                        Pct(cfg, id, "elderLifesteal", 1f), Pct(cfg, id, "ancientLifesteal", 1.5f),
                        Pct(cfg, id, "daylightBurnPctMaxHpPerSec", 0.01f), Pct(cfg, id, "elderChance", 0.5f));
                case "undying":
                    return A("undying", Pct(cfg, id, "oozerHpPctOfBase", 0.5f), Pct(cfg, id, "regenPctPerSec", 0.05f), N(cfg, id, "regenDelaySec", 4f));
                case "moronic":
                    return A("moronic", N(cfg, id, "searchRadius", 40f));
                case "all_consuming":
                    return A("all_consuming", N(cfg, id, "maxConsumed", 3f), Pct(cfg, id, "gainHpRatio", 0.5f), Pct(cfg, id, "gainDamageRatio", 0.5f), Pct(cfg, id, "mealCap", 1f), N(cfg, id, "preyRadius", 35f), N(cfg, id, "maxPursuitDistance", 70f), N(cfg, id, "digestSeconds", 45f));
                case "impregnator":
                    return A("impregnator", N(cfg, id, "maxStacks", 5f), N(cfg, id, "gestationSec", 50f),
                        Pct(cfg, id, "friendlyOffspringChance", 0.1f), N(cfg, id, "frenzyGestationSec", 10f), N(cfg, id, "frenzyMaxStacks", 10f));
                case "glass_cannon":
                    // spareFullHealth counts as on above 0.5. The extra clause then goes in with a
                    // leading space, and otherwise the argument is empty.
                    return A("glass_cannon", N(cfg, id, "health", 1f),
                        cfg.EffectFloat(id, "spareFullHealth", 1f) > 0.5f ? " " + A("glass_cannon_spare") : "",
                        Pct(cfg, id, "blowMeadows", 0.5f), Pct(cfg, id, "blowBlackForest", 0.75f));
                case "mannequin":
                    return A("mannequin", N(cfg, id, "comfort", 1f), N(cfg, id, "comfortRadius", 10f));
                case "alpha":
                    // The wild-loot bonus starts with the "  ·  " separator, so Describe puts it
                    // on its own "›" line.
                    var bonus = cfg.mutations[id].wildLootOnly ? "  ·  " + A("alpha_wild") : "";
                    return A("alpha", N(cfg, id, "herdMax", 3f), N(cfg, id, "herdRadius", 25f), N(cfg, id, "rallySeconds", 12f), Pct(cfg, id, "rallyBiteBonus", 0.5f), N(cfg, id, "callCooldown", 20f), bonus);
                case "friendly":
                    return A("friendly");
                case "rabid":
                    return A("rabid", N(cfg, id, "chaseRadius", 30f),
                        N(cfg, id, "biteMin", 3f), N(cfg, id, "biteMax", 40f),
                        N(cfg, id, "attackIntervalSec", 1.5f), N(cfg, id, "windupSeconds", 0.45f),
                        N(cfg, id, "chargeSeconds", 8f), N(cfg, id, "loseSeconds", 4f));
                case "mimic":
                    return A("mimic");
                case "golden":
                    return A("golden", Pct(cfg, id, "fleeSpeed", 1.08f), N(cfg, id, "vanishSeconds", 120f),
                        N(cfg, id, "coinsMeadows", 200f), N(cfg, id, "coinsMistlands", 1200f),
                        N(cfg, id, "gemMin", 1f), N(cfg, id, "gemMax", 2f),
                        N(cfg, id, "spotDistance", 30f), N(cfg, id, "spotConeDegrees", 45f),
                        N(cfg, id, "vanishDistance", 80f));
                case "shedding":
                    return A("shedding", N(cfg, id, "intervalSec", 300f));
                case "volatile":
                    // The radius shown is blastRadius times vfxScale. With the fallbacks, 4.2 ×
                    // 0.5 gives "2.1".
                    var r = (cfg.EffectFloat(id, "blastRadius", 4.2f) * cfg.EffectFloat(id, "vfxScale", 0.5f))
                        .ToString("0.#", CultureInfo.InvariantCulture);
                    // A positive maxHealthShare uses the capped template, which needs the share as
                    // a fourth number. Zero or less falls back to the template without it.
                    return cfg.EffectFloat(id, "maxHealthShare", 0.5f) > 0f
                        ? A("volatile", N(cfg, id, "periodSec", 5f), Pct(cfg, id, "damageRatio", 0.5f),
                            r, Pct(cfg, id, "maxHealthShare", 0.5f))
                        : A("volatile_nocap", N(cfg, id, "periodSec", 5f), Pct(cfg, id, "damageRatio", 0.5f), r);
                case "radiating":
                    return A("radiating", N(cfg, id, "auraRadius", 3.7f), N(cfg, id, "tickSeconds", 2f),
                        ((int)System.Math.Round(100f * cfg.EffectFloat(id, "edgeDamage", 0.3f))).ToString());
                case "elemental":
                    return A("elemental", N(cfg, id, "debuffSeconds", 5f), Pct(cfg, id, "healShare", 0.5f));
                case "drenching":
                    return A("drenching", N(cfg, id, "auraRadius", 3.2f),
                        N(cfg, id, "poisonDamage", 10f), N(cfg, "elemental", "burnDamage", 5f));
                case "mother":
                    return A("mother", N(cfg, id, "calves", 1f), Pct(cfg, id, "twinChance", 0.1f),
                        N(cfg, id, "pregnancyCheckSec", 60f), Pct(cfg, id, "pregnancyChance", 0.2f),
                        N(cfg, id, "calfIntervalSec", 30f), N(cfg, id, "maxCalves", 5f));
                case "diplomat":
                    return A("diplomat", N(cfg, id, "noticeRadius", 25f), N(cfg, id, "giveUpDistance", 60f));
                case "immortal":
                    // Immortal uses the "adv_ancient" template and borrows the ancient lifesteal
                    // from vampiric's entry.
                    return A("ancient", Mod(cfg, id, "scale", 1.25f), Mod(cfg, id, "health", 5f),
                        Mod(cfg, id, "damage", 3f), Mod(cfg, id, "moveSpeed", 1.1f),
                        Pct(cfg, "vampiric", "ancientLifesteal", 1.5f),
                        (cfg.spawnChance.immortalChance * 100f).ToString("0.###", CultureInfo.InvariantCulture),
                        string.IsNullOrEmpty(cfg.spawnChance.immortalAfterKey) ? "" : " " + A("ancient_after"));
                case "loyal":
                    // Loyal has no effect block of its own. Its numbers come from the impregnator
                    // and rabid entries and from the loyalBreeding timings.
                    return A("loyal", Pct(cfg, "impregnator", "loyalOffspringChance", 0.05f),
                        N(cfg, "rabid", "companionGiveUpDistance", 60f), N(cfg, "rabid", "companionStayDefendRange", 12f),
                        Secs(cfg, cfg.loyalBreeding.gestationSeconds), Secs(cfg, cfg.loyalBreeding.cooldownSeconds));
            }
            // Ids with no case here yield "", so Describe shows only their plain line.
            return "";
        }

        // ---- the clock ---------------------------------------------------------

        public static string ClockText(long seconds, int day, long dayLengthSec)
        {
            // A day length of zero or less falls back to 1800 s, which also keeps the modulo below
            // from dividing by zero.
            if (dayLengthSec <= 0) dayLengthSec = 1800;
            // Only the part of the current day is kept. With 2250 s and a 1800 s day, 450 s
            // remain.
            var within = seconds % dayLengthSec;
            // The position in the day is scaled to 1440 minutes: 450 / 1800 × 1440 gives 360,
            // which formats as "06:00".
            var minutes = (int)((double)within / dayLengthSec * 24 * 60);
            return Loc.T("cmp_day", day.ToString(), (minutes / 60).ToString("00") + ":" + (minutes % 60).ToString("00"));
        }

        // ---- exodia finds -------------------------------------------------------

        /// <summary>A codex entry's mutations as words: the regular labels first, then the unique titles.</summary>
        public static string ExodiaMutations(MutationConfig cfg, ExodiaRecord e)
        {
            // A record with null ids is treated as having no mutations.
            var ids = e.ids ?? new string[0];
            // Regular mutations come first, in whatever order CompendiumBook.Regular yields, each
            // as its label or as the raw id when it isn't configured.
            var names = CompendiumBook.Regular(ids).Select(
                i => cfg.mutations.TryGetValue(i, out var d) ? d.label : i).ToList();
            // Loyal is recognised from the whole id set, not from one id.
            if (MutationNamer.IsLoyal(ids)) names.Add(NameBook.LoyalTitle(cfg));
            // The uniques are then appended in a fixed order: immortal, mimic, golden.
            if (ids.Contains("immortal")) names.Add(UniqueLabel(cfg, "immortal"));
            if (ids.Contains("mimic")) names.Add(UniqueLabel(cfg, "mimic"));
            if (ids.Contains("golden")) names.Add(UniqueLabel(cfg, "golden"));
            return string.Join(", ", names);
        }

        /// <summary>The codex entry's detail: what it carried, when it was found and when it was slain.</summary>
        public static string ExodiaDetail(MutationConfig cfg, ExodiaRecord e, Func<long, string> clock)
        {
            // A slain time of 0 or less means not yet slain. The caller's clock formats both
            // timestamps.
            var slain = e.slain > 0 ? Loc.T("cmp_slain_on", clock(e.slain)) : Loc.T("cmp_not_slain");
            return Loc.T("cmp_carried", ExodiaMutations(cfg, e)) + "\n" +
                   Loc.T("cmp_discovered", clock(e.found)) + "\n" + slain;
        }

        /// <summary>True when every pair of the ids is exactly possible.</summary>
        public static bool Compatible(MutationConfig cfg, IList<string> ids)
        {
            // Each unordered pair is checked once, and the check stops at the first impossible
            // pair. Zero or one id is trivially compatible.
            for (var a = 0; a < ids.Count; a++)
                for (var b = a + 1; b < ids.Count; b++)
                    if (!cfg.ExactPairPossible(ids[a], ids[b])) return false;
            return true;
        }

        /// <summary>The identity string built by MutationNamer from the ids in ordinal order.</summary>
        public static string NameOf(MutationConfig cfg, IList<string> ids)
            => MutationNamer.BuildPrefix(cfg, ids.OrderBy(x => x, StringComparer.Ordinal).ToList(), false);

        // ---- pairs ---------------------------------------------------------------

        /// <summary>The locale key of a pair's note.</summary>
        public static string NoteKey(string pairKey) => "note_pair_" + pairKey.Replace("+", "__");

        /// <summary>
        /// Returns null, not an empty string, when no note applies.
        /// </summary>
        public static string PairNote(MutationConfig cfg, string a, string b)
        {
            // A null config, a disabled side or an impossible pair all give no note.
            if (cfg == null || !cfg.IsOn(a) || !cfg.IsOn(b) || !cfg.ExactPairPossible(a, b)) return null;
            var key = MutationConfig.PairKey(a, b);
            // Only keys listed in NotedPairs have a localized note.
            if (Array.IndexOf(NotedPairs, key) < 0) return null;
            // The locale key replaces each "+" with "__".
            return Loc.T(NoteKey(key));
        }

        /// <summary>One pair row per partner of the subject; only the valid rows are named.</summary>
        public static List<PairRow> PairsFor(MutationConfig cfg, string id)
        {
            // A size id has no partners, so it yields an empty list.
            var rows = new List<PairRow>();
            foreach (var o in PartnersOf(cfg, id))
            {
                // Invalid rows are kept so the grid stays complete, but their name and isTitle are
                // left unset.
                var row = new PairRow { other = o, key = MutationConfig.PairKey(id, o), valid = cfg.ExactPairPossible(id, o) };
                if (row.valid)
                {
                    // An elemental pair names one outcome per elemental effect.
                    var elemental = id == "elemental" ? o : o == "elemental" ? id : null;
                    // If elemental is on either side and elemental pair names are configured, the
                    // row shows one outcome per effect. Otherwise it falls through to the ordinary
                    // pair name.
                    if (elemental != null && cfg.elementalPairs != null && cfg.elementalPairs.Count > 0)
                    {
                        var vals = new List<string>();
                        bool anyTitle = false;
                        foreach (var e in ElementalEffect.All)
                        {
                            var p = cfg.PairFor(id, o, e);
                            vals.Add(p.name);
                            // The row is flagged as a title if any single effect's outcome is one.
                            anyTitle |= p.isTitle;
                        }
                        // The names join in ElementalEffect.All order, for example "x / y" for two
                        // effects.
                        row.name = string.Join(" / ", vals.ToArray());
                        row.isTitle = anyTitle;
                    }
                    else
                    {
                        // NameOf sorts the pair, so the name doesn't depend on which side is the
                        // subject.
                        row.name = NameOf(cfg, new[] { id, o });
                        row.isTitle = cfg.Pair(id, o).isTitle;
                    }
                }
                rows.Add(row);
            }
            return rows;
        }

        // ---- all possible combinations ------------------------------------------

        /// <summary>How many distinct exact-compatible sets of n mutations exist.
        /// Counting and enumeration share one path, so they agree by construction.</summary>
        public static int CountPossible(MutationConfig cfg, int n)
        {
            // Sets below two mutations, or larger than the enabled combination ids, count as 0
            // without a walk.
            var ids = ComboIds(cfg);
            if (n < 2 || n > ids.Length) return 0;
            var count = 0;
            // The count uses the same walk that listing uses, incrementing once per visited set.
            ForEachSet(cfg, n, set => count++);
            return count;
        }

        /// <summary>Every distinct exact-compatible set of n mutations, each exactly once.</summary>
        public static void ForEachSet(MutationConfig cfg, int n, Action<string[]> visit)
        {
            // A fresh ComboIds list is taken here, so disabled, size and unique ids never enter a
            // set.
            var ids = ComboIds(cfg);
            if (n < 1 || n > ids.Length) return;
            // One pick buffer of length n is reused across the whole walk. Each visit still
            // receives a newly built array.
            Walk(cfg, ids, new int[n], 0, 0, visit);
        }

        private static void Walk(MutationConfig cfg, string[] ids, int[] pick, int depth, int from, Action<string[]> visit)
        {
            // Once n indices are picked, they map to ids in ComboIds order, so each set comes out
            // in a stable order.
            if (depth == pick.Length) { visit(pick.Select(i => ids[i]).ToArray()); return; }
            // Starting at from, which is the previous pick plus one, keeps the indices strictly
            // increasing. Each set is therefore produced once and never permuted.
            for (int i = from; i < ids.Length; i++)
            {
                var ok = true;
                // Each candidate is tested against every id already picked, so only
                // pairwise-compatible sets are extended. For ids [a, b, c] and n = 2, with a and c
                // impossible together, the visits are {a, b} and {b, c}.
                for (int d = 0; d < depth && ok; d++) if (!cfg.ExactPairPossible(ids[pick[d]], ids[i])) ok = false;
                if (!ok) continue;
                // This slot is overwritten by later iterations, so it needs no clearing after the
                // recursion returns.
                pick[depth] = i;
                Walk(cfg, ids, pick, depth + 1, i + 1, visit);
            }
        }

        /// <summary>The found combinations of n known mutations with their names, sorted by name
        /// and then by their ids.</summary>
        public static List<KeyValuePair<string, string[]>> FoundNamed(MutationConfig cfg, CompendiumBook book, int n)
            => book.CombosFound(n).Where(s => s.All(cfg.mutations.ContainsKey))
                .Select(s => new KeyValuePair<string, string[]>(NameOf(cfg, s), s))
                .OrderBy(kv => kv.Key, StringComparer.Ordinal).ThenBy(kv => string.Join("+", kv.Value), StringComparer.Ordinal)
                .ToList();

        /// <summary>One combination as its parts, always all of them, in one fixed order;
        /// parts not yet found read as "???".</summary>
        public static string Parts(MutationConfig cfg, CompendiumBook book, IList<string> ids)
            => string.Join(" · ", ids.OrderBy(x => x, StringComparer.Ordinal)
                .Select(i => book.HasMutation(i) && cfg.mutations.ContainsKey(i) ? cfg.mutations[i].label : "???")
                .ToArray());

        /// <summary>The pair keys that carry a note.</summary>
        public static readonly string[] NotedPairs =
        {
            "undying+volatile", "radiating+undying", "drenching+undying", "glass_cannon+undying",
            "undying+vampiric", "friendly+volatile", "friendly+radiating", "mannequin+volatile",
            "mannequin+radiating", "drenching+friendly", "radiating+vampiric", "vampiric+volatile",
            "impregnator+moronic", "moronic+volatile", "moronic+radiating", "glass_cannon+radiating",
            "moronic+vampiric", "drenching+elemental", "elemental+radiating", "elemental+volatile",
            "elemental+glass_cannon"
        };
    }
}
