/*
 * Merges two parents' mutation ids into an offspring set and decides whether the offspring is
 * elder, alongside the gates for feeding and breeding a companion. Combine runs in a fixed order:
 * merge, vampiric conversion, inheritance filter, friendly first, conflict filter, cap trim, elder
 * decision. CombineLoyal strips friendly and rabid, calls Combine with two slots reserved, then
 * appends friendly.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MutagenicWilds
{
    public static class BreedingRules
    {
        public const string Friendly = "friendly", Rabid = "rabid";

        public class Result
        {
            public bool elder;
            public List<string> ids = new List<string>();
        }

        /// <summary>
        /// A limit of zero or below disables the crowding check.
        /// </summary>
        public static bool Crowded(int nearby, int limit)
        {
            return limit > 0 && nearby >= limit;
        }

        public static bool FeedAllowed(bool senderOwnsPlayer, bool playerOwnsCompanion,
            bool young, bool inMood, float cooldownLeft, bool crowded, float distance, float maxDistance)
        {
            return senderOwnsPlayer && playerOwnsCompanion && !young && !inMood
                && cooldownLeft <= 0f && !crowded && distance <= maxDistance;
        }

        public static bool BredAllowed(bool senderOwnsMother, bool sameKind, bool sameOwner,
            bool partnerInMood, float distance, float maxDistance)
        {
            return senderOwnsMother && sameKind && sameOwner && partnerInMood && distance <= maxDistance;
        }

        /// <summary>
        /// Never below 1, so a maxTotal of 1 or less still allows one bred id.
        /// </summary>
        public static int MaxBred(MutationConfig cfg)
        {
            return Math.Max(1, cfg.spawnChance.extraMutation.maxTotal - 1);
        }

        public static Result Combine(MutationConfig cfg, IList<string> mother, bool motherElder,
            IList<string> partner, bool partnerElder, Random rng, int reserved = 0)
        {
            mother = mother ?? new List<string>();
            partner = partner ?? new List<string>();
            if (mother.Count == 0 && partner.Count == 0) { return null; }

            var merged = new List<string>();
            // Mother's ids come first, and only the first copy of each id is kept, so order
            // follows the mother.
            foreach (string id in mother.Concat(partner))
            {
                if (!merged.Contains(id)) { merged.Add(id); }
            }
            bool vampConsumed = cfg.AncientToVampiric(merged);
            merged.RemoveAll(id => !cfg.PassesDown(id));
            // Moving friendly to the front makes it win the conflict filter, where earlier ids
            // beat later ones.
            if (merged.Remove(Friendly)) { merged.Insert(0, Friendly); }
            var kept = new List<string>();
            foreach (string id in merged)
            {
                if (!kept.Any(o => cfg.IsInvalidPair(o, id))) { kept.Add(id); }
            }
            // With maxTotal 4 and reserved 2, MaxBred gives 3, so max is 1.
            int max = Math.Max(0, MaxBred(cfg) - reserved);
            while (MutationConfig.CapCount(kept) > max)
            {
                // Only ids that IsFree rejects are removed at random until CapCount fits.
                List<string> removable = kept.Where(i => !MutationConfig.IsFree(i)).ToList();
                kept.Remove(removable[rng.Next(removable.Count)]);
            }

            // The ElderRoll.Roll calls draw from rng only when the short-circuit reaches them.
            bool elder = kept.Contains("vampiric")
                && (cfg.offspring.passOnElder
                    ? (motherElder && mother.Contains("vampiric"))
                        || (partnerElder && partner.Contains("vampiric"))
                        || (vampConsumed && ElderRoll.Roll(cfg, kept, rng))
                    : ElderRoll.Roll(cfg, kept, rng));
            return new Result { ids = kept, elder = elder };
        }

        public static Result CombineLoyal(MutationConfig cfg, IList<string> mother,
            bool motherElder, IList<string> partner, bool partnerElder, Random rng)
        {
            var motherMutations = (mother ?? new List<string>())
                .Where(id => id != Friendly && id != Rabid).ToList();
            var partnerMutations = (partner ?? new List<string>())
                .Where(id => id != Friendly && id != Rabid).ToList();
            var result = Combine(cfg, motherMutations, motherElder, partnerMutations, partnerElder, rng, 2)
                ?? new Result();
            result.ids.Add(Friendly);
            return result;
        }
    }
}
