namespace MutagenicWilds
{
    /// <summary>
    /// How often a tick-damage effect is flashed on screen for who suffers it.
    /// </summary>
    public static class FlashRules
    {
        /// <summary>At most one per gap. <c>last</c> is negative when nothing has
        /// flashed yet.</summary>
        public static bool Allow(float now, float last, float gap)
        {
            // The gap is inclusive: a flash exactly one gap after the last is allowed.
            return last < 0f || (now - last) >= gap;
        }

        /// <summary>Gap and overlay opacity when the player has reduced the
        /// damage-feedback intensity.</summary>
        public const float ReducedGap = 1.5f;
        public const float ReducedAlpha = 0.6f;
    }
}
