namespace MutagenicWilds
{
    // How long frost slows a beast: full slow for the hold, then easing off
    // until the total has passed. Tunables, not vanilla constants.
    public static class FrostRules
    {
        public const float TotalSeconds = 5f;   // frost belongs until here
        public const float HoldSeconds = 2f;    // full slow before the thaw

        // Slow level over a beast's frost timer: 1 until the hold ends, then
        // falling linearly to 0 at the end.
        public static float SlowShare(float elapsed, float total, float hold)
        {
            // A non-positive total means no frost at all.
            if (total <= 0f) return 0f;
            if (hold < 0f) hold = 0f;
            // The hold is clamped into 0..total before use.
            if (hold > total) hold = total;
            if (elapsed <= hold) return 1f;
            if (elapsed >= total) return 0f;
            float tail = total - hold;
            // Example: total 5, hold 2, elapsed 3.5 gives 1.5/3 = 0.5.
            return tail <= 0f ? 0f : System.Math.Max(0f, System.Math.Min(1f, (total - elapsed) / tail));
        }

        // Did the blow land? Nothing to absorb → yes. Otherwise the hit landed if
        // the beast died, or its health fell, or any damage is still owed once
        // the absorb gave all it could back.
        public static bool Landed(bool guarded, float before, float after, bool died, float damageLeft)
        {
            // A kill always counts as landed, whatever the health numbers.
            if (!guarded || died) return true;
            // The small tolerance keeps float noise from reading as a health drop.
            if (after < before - 0.0001f) return true;
            // rounding dust in the leftover is still nothing
            return damageLeft > 0.01f;
        }
    }
}
