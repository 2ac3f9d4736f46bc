using System;
using System.Collections.Generic;
using System.Linq;

namespace MutagenicWilds
{
    // A creature's breeding food: its own list, or else that of another species
    // sharing its biome.
    public class FoodCandidate
    {
        public string name;
        public int biomes;
        public bool procreates;
        public List<string> foods = new List<string>();
    }

    public static class BreedFoodRules
    {
        // a creature's own list wins; failing that the first sharer in the biome, preferring
        // a breeding species, name-ordered for determinism; failing that 'fallback'.
        public static List<string> Pick(string self, int selfBiomes,
            IList<FoodCandidate> candidates, string fallback)
        {
            // Only a non-empty list counts as the creature's own; an empty one falls through to
            // the sharers.
            FoodCandidate own = candidates.FirstOrDefault(c => c.name == self && c.foods.Count > 0);
            // The candidate's list itself is returned, not a copy, so a caller that changes it
            // changes the candidate.
            if (own != null) { return own.foods; }
            // With no biome bits set, no sharer can match, so the fallback is used directly.
            if (selfBiomes != 0)
            {
                FoodCandidate sharer = candidates
                    .Where(c => c.name != self && c.foods.Count > 0 && (c.biomes & selfBiomes) != 0)
                    .OrderByDescending(c => c.procreates).ThenBy(c => c.name, StringComparer.Ordinal)
                    .FirstOrDefault();
                if (sharer != null) { return sharer.foods; }
            }
            // A null fallback yields a one-item list holding null.
            return new List<string> { fallback };
        }
    }
}
