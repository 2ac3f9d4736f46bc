using System;

namespace MutagenicWilds
{
    /// <summary>
    /// Pure decisions behind the Epic Loot bridge, kept off the Unity types so the behaviours
    /// the configured multipliers promise are unit-testable on their own.
    /// </summary>
    public static class EpicLootRules
    {
        /// <summary>
        /// Whether an N-times Epic Loot roll happens at all. 1 is the baseline and always
        /// happens; 0 suppresses it outright, with no randomness consumed; a fraction gambles
        /// <paramref name="r"/> against it; an invalid number leaves the roll alone.
        /// </summary>
        public static bool Rolls(float mult, double r)
        {
            // NaN leaves the roll as it would be without a multiplier.
            if (float.IsNaN(mult)) return true;
            if (mult >= 1f) return true;
            if (mult <= 0f) return false;
            // Here mult is strictly between 0 and 1, so 0.3 rolls when r is below 0.3.
            return r < mult;
        }

        /// <summary>Rolls beyond the first pass a kill earns, for a multiplier capped at 20:
        /// 2.5 gives one guaranteed extra roll and a 50% chance of a second, so the configured
        /// value is the expected number of rolls.</summary>
        public static int ExtraRolls(float mult, double r)
        {
            // At or below 1, and for NaN, there are no extra rolls.
            if (float.IsNaN(mult) || mult <= 1f) return 0;
            // Capped at 20, so at most 19 extra rolls.
            var m = Math.Min(mult, 20f) - 1f;
            var whole = (int)Math.Floor(m);
            // 2.5 gives m = 1.5: one whole roll, plus one more when r is below 0.5.
            return whole + (r < m - whole ? 1 : 0);
        }
    }
}
