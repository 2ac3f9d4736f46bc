using System;

namespace MutagenicWilds
{
    // Pure layout arithmetic.
    public static class LayoutRules
    {
        // Floor of the screen-height factor, and the layout width one unit of scale needs.
        public const float MinScale = 0.9f;
        public const float MinLayoutWidth = 840f;

        // At most this many names cover one character.
        public const int CoverCap = 12;

        // Hysteresis thresholds for covering the seal.
        public const float FadeOn = 0.03f;
        public const float FadeOff = 0.015f;

        // A name is eased toward its target at these rates per second.
        public const float GlyphFadeIn = 6f;
        public const float GlyphFadeOut = 0.6f;

        /// <summary>The scale the list works at: screen height over 1080p, GUI
        /// scale and the custom scale all count, capped by the screen width over
        /// the layout width, never below 0.75; a zero or negative screen reads
        /// as 1.</summary>
        public static float CompendiumScale(float screenW, float screenH, float guiScale, float userScale)
        {
            if (screenH <= 0f || screenW <= 0f) return 1f;
            // The screen factor is clamped to 0.9..2.5, GUI scale to 0.8..1.5, user scale to
            // 0.75..1.5; non-positive scales count as 1.
            float f = Clamp(screenH / 1080f, MinScale, 2.5f)
                * Clamp(guiScale <= 0f ? 1f : guiScale, 0.8f, 1.5f)
                * Clamp(userScale <= 0f ? 1f : userScale, 0.75f, 1.5f);
            // Example: width 1680 allows a scale of at most 2.
            float maxByWidth = Math.Max(screenW / MinLayoutWidth, 0.75f);
            return Clamp(Math.Min(f, maxByWidth), 0.75f, 3f);
        }

        /// <summary>
        /// Fit of chips into a room: each chip is its text plus
        /// <paramref name="pad"/>, at least <paramref name="min"/> wide. When
        /// they and their gaps do not fit, every chip shrinks pro rata.
        /// </summary>
        public static float[] FitWidths(float[] textWidths, float pad, float min, float room, float gap)
        {
            var w = new float[textWidths.Length];
            float total = 0f;
            for (int i = 0; i < w.Length; i++)
            {
                w[i] = Math.Max(min, textWidths[i] + pad);
                total += w[i];
            }
            float need = gap * Math.Max(0, w.Length - 1);
            // A zero total returns unscaled to avoid dividing by zero.
            if (total + need <= room || total <= 0f) return w;
            // Gaps keep full width; only the chips shrink, possibly below min.
            float k = Math.Max(0f, room - need) / total;
            for (int i = 0; i < w.Length; i++) w[i] = w[i] * k;
            return w;
        }

        /// <summary>
        /// The cover while the pointer is over a card: about a third of the dim
        /// the player chose, but never below this floor, so the seal can never vanish.
        /// </summary>
        public static float HoverCoverAlpha(float dim)
        {
            // Example: dim 0.6 gives 0.21; dim 0.1 gives 0.035, raised to 0.05.
            return Math.Max(0.05f, Math.Min(1f, dim) * 0.35f);
        }

        /// <summary>
        /// How many names cover one character: only the nearest
        /// <see cref="CoverCap"/>, and only those nearer than
        /// <paramref name="dist"/> by more than <paramref name="margin"/>.
        /// <paramref name="sortedDist"/> must be ascending.
        /// </summary>
        public static int CoverCount(float[] sortedDist, float dist, float margin)
        {
            if (sortedDist == null) return 0;
            int n = 0;
            while (n < sortedDist.Length && n < CoverCap && sortedDist[n] < dist - margin) n++;
            return n;
        }

        private static float Clamp(float v, float lo, float hi) { return v < lo ? lo : (v > hi ? hi : v); }
    }
}
