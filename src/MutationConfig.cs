using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace MutagenicWilds
{
    public class MutationConfig
    {
        [JsonIgnore] public bool Localised;
        [JsonIgnore] public string[] OrderedIds;
        [JsonIgnore] public Dictionary<string, PairDef> PairDefs;
        [JsonIgnore] public HashSet<string> InvalidPairSet;
        [JsonIgnore] public string Hash;
        [JsonIgnore] public string RawText;

        public const string Rabid = "rabid";
        public const string Friendly = "friendly";
        public const string Immortal = "immortal";
        public const int ExodiaSize = 5;

        public EligibilityCfg eligibility = new EligibilityCfg();
        public MobOverrides mobOverrides = new MobOverrides();
        public SpawnChanceCfg spawnChance = new SpawnChanceCfg();
        public LootCfg loot = new LootCfg();
        public OffspringCfg offspring = new OffspringCfg();
        public AllblackCfg allblack = new AllblackCfg();
        public LoyalBreedingCfg loyalBreeding = new LoyalBreedingCfg();
        public AgeGroupCfg ageGroups = new AgeGroupCfg();
        public List<string> invalidPairs = new List<string>();
        public FirstFindsCfg firstFinds = new FirstFindsCfg();
        public Dictionary<string, Dictionary<string, object[]>> elementalPairs
            = new Dictionary<string, Dictionary<string, object[]>>();
        public Dictionary<string, MutationDef> mutations;
        public Dictionary<string, object[]> pairs;

        public static MutationConfig FromText(string text)
        {
            // Deserializing yields null for input such as an empty document or the JSON literal
            // null; that is reported here instead of failing later inside Build.
            var cfg = JsonConvert.DeserializeObject<MutationConfig>(text);
            if (cfg == null) throw new Exception("config: empty");
            cfg.RawText = text;
            // The hash covers the exact input text, so two files that differ only in whitespace
            // hash differently.
            cfg.Hash    = Sha(text);
            cfg.Build();
            return cfg;
        }

        private static string Sha(string s)
        {
            using (var h = SHA256.Create())
                return BitConverter.ToString(h.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s))).Replace("-", "");
        }

        /// <summary>
        /// The ordinal comparison makes the key independent of argument order:
        /// PairKey("tiny","bold") and PairKey("bold","tiny") both give "bold+tiny".
        /// </summary>
        public static string PairKey(string a, string b)
            => string.CompareOrdinal(a, b) <= 0 ? a + "+" + b : b + "+" + a;

        public MutationConfig Rebuild()
        {
            Build();
            // After an in-memory edit the text and hash are regenerated from the serialized
            // object, so they no longer match any file on disk byte for byte.
            RawText = JsonConvert.SerializeObject(this);
            Hash    = Sha(RawText);
            return this;
        }

        private void Build()
        {
            // A config with no mutations or no pairs table is rejected outright; the other
            // sections are filled with defaults.
            if (mutations == null || mutations.Count == 0) throw new Exception("config: no mutations defined");
            if (pairs == null) throw new Exception("config: no pairs defined");
            if (mobOverrides == null) mobOverrides = new MobOverrides();
            if (firstFinds == null) firstFinds = new FirstFindsCfg();
            if (spawnChance.biomeChance == null) spawnChance.biomeChance = new Dictionary<string, float>();
            if (spawnChance.extraMutation == null) spawnChance.extraMutation = new ExtraCfg();
            if (spawnChance.extraMutation.biomeChance == null)
                spawnChance.extraMutation.biomeChance = new Dictionary<string, float>();
            mobOverrides.Build();
            // The ordinal sort fixes the order in which pairs are visited, so the invalid-pair set
            // and the missing-pair list do not depend on dictionary order.
            OrderedIds = mutations.Keys.OrderBy(k => k, System.StringComparer.Ordinal).ToArray();

            InvalidPairSet = new HashSet<string>(invalidPairs ?? new List<string>());
            // immortal never pairs with vampiric, glass_cannon or undying
            if (mutations.ContainsKey(Immortal))
                foreach (var other in new[] { "vampiric", "glass_cannon", "undying" })
                    if (mutations.ContainsKey(other)) InvalidPairSet.Add(PairKey(Immortal, other));
            // a passive line can never meet a hostile one, and a passive line
            // also refuses the mutation it is blocked by.
            for (int r = 0; r < OrderedIds.Length; r++)
                for (int q = r + 1; q < OrderedIds.Length; q++)
                    if (CreatureRulesOut(OrderedIds[r], OrderedIds[q]))
                        InvalidPairSet.Add(PairKey(OrderedIds[r], OrderedIds[q]));

            PairDefs = new Dictionary<string, PairDef>();
            foreach (var kv in pairs)
            {
                // ["Name", "S"|"T", priority]
                var v = kv.Value;
                // Each pairs row must hold at least three entries: a name string, "T" for a title
                // (anything else means not a title), and a priority that Convert.ToInt32 accepts;
                // a shorter or mistyped row throws here.
                PairDefs[kv.Key] = new PairDef
                {
                    key = kv.Key, name = (string)v[0], isTitle = (string)v[1] == "T",
                    priority = Convert.ToInt32(v[2]),
                };
            }

            // the config must name every pair it can produce
            var missing = new List<string>();
            // Only unordered pairs with i < j are checked, so each pair is tested once and no
            // mutation is paired with itself.
            for (int i = 0; i < OrderedIds.Length; i++)
                for (int j = i + 1; j < OrderedIds.Length; j++)
                {
                    string a = OrderedIds[i], b = OrderedIds[j];
                    // Immortal, mimic, golden, the size mutations and elemental are left out of
                    // the check; every other possible pair needs a configured name.
                    if (a == Immortal || b == Immortal || a == "mimic" || b == "mimic"
                        || a == "golden" || b == "golden"
                        || IsSize(a) || IsSize(b) || a == "elemental" || b == "elemental")
                        continue;
                    var key = PairKey(a, b);
                    // Pairs that can never be rolled together need no name, so a missing name for
                    // them is not an error.
                    if (!ExactPairPossible(a, b)) continue;
                    if (!PairDefs.ContainsKey(key)) missing.Add(key);
                }
            // Every missing key is collected before throwing, so one load reports all of them
            // together.
            if (missing.Count > 0)
                throw new Exception("config: missing pair names: " + string.Join(", ", missing.ToArray()));
        }

        public bool BlockedInBiome(string id, string biome, IEnumerable<string> owned = null)
        {
            var sc = spawnChance;
            if (sc == null || sc.mobKillerMutations == null
                || !sc.mobKillerMutations.Contains(id)) return false;
            bool allow;
            // A biome with no entry of its own, or a null biome, falls back to
            // mobKillersAllowedElsewhere.
            if (biome == null || sc.mobKillersAllowed == null
                || !sc.mobKillersAllowed.TryGetValue(biome, out allow))
                allow = sc.mobKillersAllowedElsewhere;
            if (allow) return false;
            // Even where mob killers are blocked, owning mannequin or friendly lifts the block.
            if (owned != null)
                foreach (string o in owned)
                    if (o == "mannequin" || o == Friendly) return false;
            return true;
        }

        public bool IsOn(string id)
            => mutations != null && mutations.TryGetValue(id, out MutationDef d) && d.enabled;

        // golden and loyal ride free: they never count toward the slot cap.
        public static bool IsFree(string id) { return id == "golden" || id == "loyal"; }
        public static int CapCount(IEnumerable<string> ids)
        {
            int n = 0;
            foreach (string id in ids) if (!IsFree(id)) n++;
            return n;
        }
        // mimic and golden are never inherited; immortal only passes to the
        // young under the passOnAncientVampire setting.
        public bool PassesDown(string id)
        {
            if (id != null)
            {
                if (id == "mimic" || id == "golden") return false;
                if (id == Immortal && !offspring.passOnAncientVampire) return false;
            }
            return true;
        }

        // Unless passOnAncientVampire is set, immortal is dropped from the
        // list; vampiric takes its place when it is on, not yet owned and
        // pairs with every remaining mutation.
        public bool AncientToVampiric(List<string> ids)
        {
            int a = ids.IndexOf(Immortal);
            if (a < 0 || offspring.passOnAncientVampire) return false;
            ids.RemoveAt(a);
            if (!IsOn("vampiric") || ids.Contains("vampiric")
                || ids.Any(o => IsInvalidPair("vampiric", o))) return false;
            // Immortal is removed before the vampiric checks, so an immortal entry cannot block
            // its own replacement.
            ids.Insert(a, "vampiric");   // in place of immortal, not in front:
                                         // keep the order the mutations were
                                         // rolled in
            return true;
        }

        // distinct non-free mutations; friendly and rabid together count once.
        public static int ExodiaCount(IEnumerable<string> ids)
        {
            if (ids == null) return 0;
            var owned = new HashSet<string>(StringComparer.Ordinal);
            foreach (string x in ids)
                if (!string.IsNullOrEmpty(x) && !IsFree(x)) owned.Add(x);
            int n = owned.Count;
            // Owning both friendly and rabid counts as one: {friendly, rabid, bold} gives 2.
            if (owned.Contains(Friendly) && owned.Contains(Rabid)) n--;
            return n;
        }
        // the same count for a comma-separated id list; golden never counts.
        public static int ExodiaCountOfList(string csv)
        {
            if (string.IsNullOrEmpty(csv)) return 0;
            int n = 0;
            bool f = false, r = false;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            int start = 0;
            // The loop runs one step past the end so the last segment is closed without a trailing
            // comma. Empty segments from ",," are skipped.
            for (int i = 0; i <= csv.Length; i++)
            {
                if (i < csv.Length && csv[i] != ',') continue;
                int len = i - start;
                if (len > 0)
                {
                    // Free ids and repeats are excluded, as in ExodiaCount.
                    string seg = csv.Substring(start, len);
                    if (seen.Add(seg) && !IsFree(seg)) n++;
                    if (len == 8 && string.CompareOrdinal(csv, start, Friendly, 0, 8) == 0) f = true;
                    else if (len == 5 && string.CompareOrdinal(csv, start, Rabid, 0, 5) == 0) r = true;
                }
                start = i + 1;
            }
            return (f && r) ? n - 1 : n;
        }
        public static bool IsExodia(IEnumerable<string> ids) => ExodiaCount(ids) >= ExodiaSize;

        public static bool IsSize(string id) => id == "giant" || id == "tiny" || id == "small" || id == "large";

        public bool IsInvalidPair(string a, string b) => InvalidPairSet.Contains(PairKey(a, b));

        // ---- creature roll rules ----

        private bool PassiveOnly(string id)
            => id != Rabid && mutations.TryGetValue(id, out MutationDef d) && d.requiresBase == "passive";
        private bool HostileOnly(string id)
            => mutations.TryGetValue(id, out MutationDef d) && d.requiresBase == "hostile";
        private string BlockedBy(string id)
            => mutations.TryGetValue(id, out MutationDef d) ? d.passiveBlockedBy : null;

        /// <summary>True when the two mutations refuse each other: a passive
        /// line can never meet a hostile one, and a passive line refuses the
        /// mutation it is blocked by.</summary>
        public bool CreatureRulesOut(string a, string b)
        {
            if ((PassiveOnly(a) && HostileOnly(b)) || (PassiveOnly(b) && HostileOnly(a))) return true;
            if ((PassiveOnly(a) && BlockedBy(a) == b) || (PassiveOnly(b) && BlockedBy(b) == a)) return true;
            return false;
        }

        /// <summary>False for a mutation paired with itself, an invalid pair,
        /// or a rabid pairing with a hostile-only mutation or one that blocks
        /// or is blocked by rabid.</summary>
        public bool ExactPairPossible(string a, string b)
        {
            if (a == b || IsInvalidPair(a, b)) return false;
            // Only a pair that contains rabid gets the extra checks; for any other pair, other
            // stays null.
            string other = a == Rabid ? b : b == Rabid ? a : null;
            if (other != null
                && (HostileOnly(other) || BlockedBy(other) == Rabid || BlockedBy(Rabid) == other))
                return false;
            return true;
        }

        /// <summary>Pair name + title flag for a mutation pair. With an
        /// element, a pair with elemental uses the configured element row for
        /// the other mutation, else the element word joined with that
        /// mutation's adjective; otherwise the plain pair.</summary>
        public PairDef PairFor(string a, string b, string element)
        {
            if (!string.IsNullOrEmpty(element) && elementalPairs != null)
            {
                bool aE = a == "elemental", bE = b == "elemental";
                if (aE || bE)
                {
                    string giver = aE ? b : a;
                    // A configured element row wins; without one, the name is built below from the
                    // element word and the adjective.
                    if (elementalPairs.TryGetValue(element, out var m)
                        && m != null && m.TryGetValue(giver, out object[] row))
                        return new PairDef { key = PairKey(a, b), name = (string)row[0],
                                             isTitle = (string)row[1] == "T", priority = Convert.ToInt32(row[2]) };
                }
            }
            if (!string.IsNullOrEmpty(element)
                && ((a == "elemental") || (b == "elemental"))
                && mutations.ContainsKey(a) && mutations.ContainsKey(b))
            {
                return new PairDef { key = PairKey(a, b),
                    name = NameBook.Join(this, NameBook.ElementWord(this, element),
                                         mutations[a == "elemental" ? b : a].adjective),
                    isTitle = false, priority = 0 };
            }
            return Pair(a, b);
        }

        /// <summary>The configured pair, or else the two adjectives joined.</summary>
        public PairDef Pair(string a, string b)
        {
            string k = PairKey(a, b);
            if (PairDefs.TryGetValue(k, out PairDef d))
                return d;
            // With no configured name, both ids must exist in mutations or the lookup throws.
            return new PairDef { key = k, name = NameBook.Join(this, mutations[a].adjective, mutations[b].adjective),
                                 isTitle = false, priority = 0 };
        }

        // ---- typed effect access ----

        // Effect values are parsed with ConfigRules.ParseFloat and memoised
        // per value; an unparsable value falls back.
        public float EffectFloat(string id, string key, float fallback)
        {
            if (!mutations.TryGetValue(id, out MutationDef d) || d.effects == null
                || !d.effects.TryGetValue(key, out object v) || v == null) return fallback;
            // The memo is keyed on the raw value by reference, so replacing an effect's value
            // forces a fresh parse.
            if (!d.parsed.TryGetValue(key, out var memo) || memo.Key != v)
                d.parsed[key] = memo = new KeyValuePair<object, float>(v, ConfigRules.ParseFloat(v));
            // A NaN result is treated as unparsable and gives the fallback.
            return float.IsNaN(memo.Value) ? fallback : memo.Value;
        }

        public string EffectString(string id, string key, string fallback)
        {
            if (!mutations.TryGetValue(id, out MutationDef d) || d.effects == null
                || !d.effects.TryGetValue(key, out object v) || v == null) return fallback;
            return v.ToString();
        }

        public int EffectInt(string id, string key, int fallback)
            => (int)Math.Round(EffectFloat(id, key, fallback));

        // Every owned mutation folds its multiplier into ONE sum; a kept mob
        // skips the wildLootOnly mutations. all_consuming adds lootPerMeal per
        // meal eaten. The sum is clamped at zero and scaled by
        // passiveVariantMultiplier when any owned mutation is a passive variant.
        public float LootMultiplier(IList<string> ids) => LootMultiplier(ids, false);
        public float LootMultiplier(IList<string> ids, bool kept) => LootMultiplier(ids, kept, 0);
        public float LootMultiplier(IList<string> ids, bool kept, int meals)
        {
            float m = 1f;
            if (ids == null) return m;
            if (meals > 0 && ids != null && ids.Contains("all_consuming") && IsOn("all_consuming"))
                m += Math.Max(0f, EffectFloat("all_consuming", "lootPerMeal", 0.30f)) * meals;
            bool p = false;
            foreach (string id in ids)
                if (mutations.TryGetValue(id, out MutationDef d))
                {
                    // Multipliers add and are not multiplied: two mutations at 1.5 give 1 + 0.5 +
                    // 0.5 = 2.0, not 2.25.
                    if (!kept || !d.wildLootOnly) m += d.lootMultiplier - 1f;
                    if (d.passiveVariant) p = true;
                }
            // The sum is clamped at zero before passiveVariantMultiplier is applied, so the result
            // is never negative unless that multiplier is.
            if (m < 0f) m = 0f;
            return p ? m * loot.passiveVariantMultiplier : m;
        }
    }
}
