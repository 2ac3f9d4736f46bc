using System;
using System.Collections.Generic;
using System.Linq;

namespace MutagenicWilds
{
    /// <summary>
    /// Draws rolls for spawns and offspring. The random calls come in a fixed order, so a seeded
    /// generator gives the same result every time.
    /// </summary>
    public static class MutationRoller
    {
        /// <summary>Whether a named boss key is present. Null means nothing is
        /// progression gated.</summary>
        public static System.Func<string, bool>? GlobalKey;

        /// <summary>Scrambles a seed so that nearby inputs give unrelated outputs.</summary>
        public static int MixSeed(int x)
        {
            unchecked
            {
                // Two xor-shift and multiply rounds; unchecked lets the products wrap instead of
                // throwing.
                x = (x ^ (int)((uint)x >> 16)) * unchecked((int)0x85ebca6b);
                x = (x ^ (int)((uint)x >> 13)) * unchecked((int)0xc2b2ae35);
                return x ^ (int)((uint)x >> 16);
            }
        }

        /// <summary>The chance at the source biome, before the per-spawn multipliers.</summary>
        public static float ChanceAt(MutationConfig cfg, string? biome)
            => biome != null && cfg.spawnChance.biomeChance.TryGetValue(biome, out float b)
                ? b : cfg.spawnChance.defaultChance;

        /// <summary>As <see cref="ChanceAt"/>, for the optional extra roll, whose own chance can be
        /// set per biome.</summary>
        public static float ExtraChanceAt(MutationConfig cfg, string? biome)
        {
            ExtraCfg extra = cfg.spawnChance.extraMutation;
            return biome != null && extra.biomeChance.TryGetValue(biome, out float b)
                ? b : extra.chance;
        }

        /// <summary>The chance a spawn actually uses, after the base multipliers and the
        /// higher event-spawn rate.</summary>
        public static float EffectiveChance(MutationConfig cfg, string? biome,
            bool eventOrSummoned)
        {
            float c = ChanceAt(cfg, biome) * cfg.spawnChance.chanceMultiplier;
            if (eventOrSummoned) c *= cfg.spawnChance.eventChanceMultiplier;
            // Clamped to 0..1, so multipliers can never push the roll past certainty or below
            // zero.
            return c < 0f ? 0f : c > 1f ? 1f : c;
        }

        /// <summary>Whether the first-kill gate has been passed — always true when none is
        /// configured, and true without the hook.</summary>
        public static bool ImmortalUnlocked(MutationConfig cfg)
        {
            string key = cfg.spawnChance.immortalAfterKey;
            // A blank or whitespace-only key means no gate.
            if (string.IsNullOrEmpty(key) || key.Trim().Length == 0) return true;
            // Without the key hook, immortal is treated as unlocked.
            return GlobalKey == null || GlobalKey(key.Trim());
        }

        /// <summary>How many of the configured progression keys are present. -1 when
        /// progression is not consulted or no keys are set, so the cap then acts on the
        /// biome alone.</summary>
        public static int ProgressCount(CapCfg cap)
        {
            if (GlobalKey == null || cap.bossKeys == null) return -1;
            int n = 0;
            // Each distinct trimmed key is counted once, so repeats in the config do not add extra
            // room.
            var seen = new HashSet<string>();
            foreach (string raw in cap.bossKeys)
            {
                string key = raw?.Trim() ?? "";
                if (key.Length == 0 || !seen.Add(key)) continue;
                if (GlobalKey(key)) n++;
            }
            return n;
        }

        /// <summary>How many mutations a spawn in this biome can carry in total, counting
        /// the base roll as the first of them.</summary>
        public static int BiomeMax(MutationConfig cfg, string? biome)
        {
            int max = int.MaxValue;
            CapCfg cap = cfg.spawnChance.mutationCap;
            if (cap != null && cap.byBiome)
            {
                // A biome not listed falls back to maxElsewhere.
                max = biome != null && cap.maxByBiome != null
                    && cap.maxByBiome.TryGetValue(biome, out int m)
                    ? m : cap.maxElsewhere;
            }
            if (cap != null && cap.followProgress)
            {
                int have = ProgressCount(cap);
                if (have >= 0 && cap.bossKeys != null && cap.bossKeys.Count > 0)
                    max = System.Math.Min(max, 1 + have);
            }
            // Any configured cap is raised to at least 1, so the base roll is always possible;
            // with no cap, the extra-roll total applies.
            if (max != int.MaxValue) return max < 1 ? 1 : max;
            return cfg.spawnChance.extraMutation.maxTotal;
        }

        public static int MaxFor(MutationConfig cfg, string? biome)
            => System.Math.Min(cfg.spawnChance.extraMutation.maxTotal, BiomeMax(cfg, biome));

        public static List<string> Roll(MutationConfig cfg, MobTraits traits,
            string? biome, Random rng, bool eventOrSummoned = false)
        {
            var ids = new List<string>();
            // Immortal decides first. The random draw is taken whether or not the gate
            // is open, so unlocking a boss key does not change what else rolls.
            bool immortalRoll = cfg.IsOn("immortal")
                && rng.NextDouble() < cfg.spawnChance.immortalChance
                    * (eventOrSummoned ? cfg.spawnChance.eventChanceMultiplier : 1f);
            bool immortal = immortalRoll && ImmortalUnlocked(cfg);
            if (immortal) ids.Add("immortal");

            // Golden never rolls on event or summoned spawns.
            bool golden = !eventOrSummoned
                && cfg.IsOn("golden") && rng.NextDouble() < cfg.spawnChance.goldenChance;

            // On a failed base roll or a full cap, golden is still added; it is the only thing
            // such a spawn can carry besides immortal.
            if (rng.NextDouble() >= EffectiveChance(cfg, biome, eventOrSummoned))
            {
                if (golden) ids.Add("golden");
                return ids;
            }
            if (AtLimit(cfg, biome, ids))
            {
                if (golden) ids.Add("golden");
                return ids;
            }
            // An immortal spawn still rolls the rest, but not as its first mutation.
            string? first = PickWeighted(cfg, traits, ids, null, !immortal, rng, biome: biome);
            if (first == null)
            {
                if (golden) ids.Add("golden");
                return ids;
            }
            ids.Add(first);
            // A size drawn as the first mutation already fills the size slot, so a second size is
            // not rolled.
            if (!MutationConfig.IsSize(first)) AddSize(cfg, traits, ids, rng, biome);
            Extend(cfg, traits, ids, biome, null, rng,
                eventOrSummoned ? cfg.spawnChance.eventExtraMultiplier : 1f);
            // Golden is added after the roll, so it never takes room from the cap.
            if (golden) ids.Add("golden");
            return ids;
        }

        /// <summary>An offspring keeps the parent's mutations that pass down and fit
        /// its biome, may roll more, and is never a mimic.</summary>
        public static List<string> RollOffspring(MutationConfig cfg, MobTraits traits,
            IList<string> parent, string? biome, Random rng)
        {
            List<string> blocked = cfg.offspring.excludeFromBonusRoll;
            var normalized = parent.ToList();
            // The parent's list is normalised before filtering, so older ids are judged by their
            // current names.
            cfg.AncientToVampiric(normalized);
            parent = normalized;
            var ids = parent.Where(id => !blocked.Contains(id) && cfg.PassesDown(id)
                && !cfg.BlockedInBiome(id, biome, parent)).ToList();
            // An offspring that inherits nothing gets no bonus rolls.
            if (ids.Count == 0) return ids;
            if (cfg.offspring.bonusMutationRoll)
                Extend(cfg, traits, ids, biome, blocked, rng);
            // Removed after the bonus roll too, so mimic can never come through either path.
            ids.Remove("mimic");
            return ids;
        }

        /// <summary>An offspring of a hostile creature may turn out friendly. The chance
        /// comes from the impregnator effect and differs when the father was a player.
        /// Room is made by dropping what clashes with friendly and, past the cap, random
        /// mutations that count against it.</summary>
        public static void AddCompanionBonus(MutationConfig cfg,
            MobTraits traits, List<string> ids, Random rng, bool fromPlayer)
        {
            if (!traits.Hostile || ids.Contains("friendly")) return;
            if (!cfg.IsOn("friendly")) return;
            float chance = fromPlayer
                ? cfg.EffectFloat("impregnator", "loyalOffspringChance", 0.05f)
                : cfg.EffectFloat("impregnator", "friendlyOffspringChance", 0.1f);
            if (rng.NextDouble() >= chance) return;
            int cap = cfg.spawnChance.extraMutation.maxTotal;
            // Anything that cannot be held alongside friendly is dropped before friendly is added.
            ids.RemoveAll(id => cfg.IsInvalidPair("friendly", id));
            // Random non-free mutations are dropped until friendly fits under the cap; if only
            // free ones are left, friendly is added even past it.
            while (MutationConfig.CapCount(ids) + 1 > cap && ids.Count > 0)
            {
                var removable = ids.Where(i => !MutationConfig.IsFree(i)).ToList();
                if (removable.Count == 0) break;
                ids.Remove(removable[rng.Next(removable.Count)]);
            }
            ids.Add("friendly");
        }

        /// <summary>Optional rolls, up to the cap, skipping anything the creature
        /// cannot have.</summary>
        public static void Extend(MutationConfig cfg, MobTraits traits,
            List<string> current, string? biome, ICollection<string>? blocked, Random rng,
            float chanceMultiplier = 1f)
        {
            double chance = ExtraChanceAt(cfg, biome) * chanceMultiplier;
            // The cap is checked before each draw, and one failed draw ends the chain, so N extras
            // have probability chance^N.
            while (!AtLimit(cfg, biome, current) && rng.NextDouble() < chance)
            {
                string? id = PickWeighted(cfg, traits, current, blocked, false, rng, biome: biome);
                if (id == null) break;
                current.Add(id);
            }
        }

        /// <summary>How many of the ids count against the biome cap: neither free
        /// mutations nor sizes do.</summary>
        public static int RealCount(IEnumerable<string> ids)
        {
            int n = 0;
            foreach (string id in ids)
                if (!MutationConfig.IsFree(id) && !MutationConfig.IsSize(id)) n++;
            return n;
        }

        public static bool AtLimit(MutationConfig cfg, string? biome,
            IList<string> ids)
            => MutationConfig.CapCount(ids) >= cfg.spawnChance.extraMutation.maxTotal
                || RealCount(ids) >= BiomeMax(cfg, biome);

        /// <summary>Drops everything but sizes, keeping one at most.</summary>
        public static void KeepSizesOnly(List<string>? ids)
        {
            if (ids == null) return;
            ids.RemoveAll(i => !MutationConfig.IsSize(i));
            // A spawn never carries more than one size.
            while (ids.Count > 1) ids.RemoveAt(ids.Count - 1);
        }

        /// <summary>A size is its own roll, on top of the rest.</summary>
        public static void AddSize(MutationConfig cfg, MobTraits traits,
            List<string> ids, Random rng, string? biome = null)
        {
            if (cfg.spawnChance.sizeChance <= 0f
                || rng.NextDouble() >= cfg.spawnChance.sizeChance) return;
            string? id = PickWeighted(cfg, traits, ids, null, false, rng, onlySizes: true,
                biome: biome);
            if (id == null) return;
            // The draw is taken before the cap is checked, so a full list still uses the same
            // random numbers.
            if (MutationConfig.CapCount(ids) >= cfg.spawnChance.extraMutation.maxTotal) return;
            ids.Add(id);
        }

        /// <summary>
        /// A passive mutation only exists with the one it needs. If a spawn ends up holding
        /// one without the other, the one that is there goes, until nothing else does.
        /// </summary>
        public static bool RepairPassive(MutationConfig cfg, MobTraits traits,
            List<string> ids)
        {
            if (!traits.Passive || ids == null || ids.Count == 0) return false;
            bool changed = false;
            // Removing one mutation can leave another without its need, so passes repeat until one
            // removes nothing.
            for (bool again = true; again; )
            {
                again = false;
                foreach (string id in ids.ToList())
                {
                    if (cfg.mutations.TryGetValue(id, out MutationDef def) && LacksNeeded(def, traits, ids))
                    { ids.Remove(id); changed = again = true; }
                }
            }
            return changed;
        }

        /// <summary>
        /// The same rule from the other side: a passive mutation that lacks the one it
        /// needs gets it added, when that one is enabled.
        /// </summary>
        public static List<string> AddNeeded(MutationConfig cfg,
            MobTraits traits, List<string>? ids)
        {
            var added = new List<string>();
            if (cfg == null || cfg.mutations == null || ids == null
                || !traits.Passive || ids.Contains("friendly")) return added;
            foreach (string id in ids.ToList())
            {
                if (!cfg.mutations.TryGetValue(id, out MutationDef def)) continue;
                bool unlessArmed = def.passiveNeedsUnlessArmed && traits.Armed;
                if (!unlessArmed && !string.IsNullOrEmpty(def.passiveNeeds)
                    && !ids.Contains(def.passiveNeeds))
                {
                    string needs = def.passiveNeeds;
                    // A requirement that is disabled is not added, so the dependent mutation stays
                    // unmet.
                    if (cfg.IsOn(needs) && !ids.Contains(needs)
                        && !added.Contains(needs))
                    { ids.Add(needs); added.Add(needs); }
                }
            }
            return added;
        }

        /// <summary>Whether a passive creature lacks the mutation this one needs. An armed
        /// creature is exempt where the mutation says so.</summary>
        private static bool LacksNeeded(MutationDef def, MobTraits t, IList<string> owned)
            => t.Passive && !string.IsNullOrEmpty(def.passiveNeeds)
                && !(def.passiveNeedsUnlessArmed && t.Armed)
                && !owned.Contains(def.passiveNeeds);

        // An empty or unknown requirement applies anywhere; the others need the
        // matching trait.
        private static bool BaseOk(string requires, MobTraits t)
            => requires switch
            {
                "" => true,
                "passive" => t.Passive,
                "hostile" => t.Hostile,
                "melee" => t.Melee,
                "elemental" => t.Elemental,
                _ => true,
            };

        private static string? PickWeighted(MutationConfig cfg,
            MobTraits traits, IList<string> owned, ICollection<string>? blocked,
            bool asFirst, Random rng, bool onlySizes = false, string? biome = null)
        {
            var names = new List<string>();
            var weights = new List<int>();
            int total = 0;

            // Ordered ids keep the weight walk in a fixed order, so the same seed picks the same
            // id.
            foreach (string id in cfg.OrderedIds)
            {
                MutationDef def = cfg.mutations[id];
                if (def.weight <= 0 || !def.enabled || owned.Contains(id)) continue;
                bool size = MutationConfig.IsSize(id);
                // Size-only picks see only sizes; other picks see sizes only when they are the
                // first mutation.
                if (onlySizes ? !size : (size && !asFirst)) continue;
                if (blocked != null && blocked.Contains(id)) continue;
                if (cfg.BlockedInBiome(id, biome, owned)) continue;
                if (def.firstOnly && !asFirst) continue;
                if (!BaseOk(def.requiresBase, traits) || LacksNeeded(def, traits, owned)) continue;
                if (traits.Passive && !string.IsNullOrEmpty(def.passiveBlockedBy) && owned.Contains(def.passiveBlockedBy)) continue;
                // This is the reverse check: an owned mutation that is blocked by this candidate
                // keeps the candidate out.
                if (traits.Passive && owned.Any(o => cfg.mutations.TryGetValue(o, out var od) && od.passiveBlockedBy == id)) continue;
                if (owned.Any(o => cfg.IsInvalidPair(o, id))) continue;
                names.Add(id); weights.Add(def.weight); total += def.weight;
            }
            if (names.Count == 0) return null;
            // Weights 3 and 1 with a draw of 0.8 give pick 3.2: 3.2-3 = 0.2 is not negative, 0.2-1
            // is, so the second is chosen.
            double pick = rng.NextDouble() * total;
            for (int i = 0; i < names.Count; i++)
            {
                pick -= weights[i];
                if (pick < 0) return names[i];
            }
            // Reached only when rounding leaves the running total at zero or above; the last
            // candidate is used then.
            return names[names.Count - 1];
        }
    }
}
