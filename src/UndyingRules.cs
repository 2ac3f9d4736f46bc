using System;

namespace MutagenicWilds
{
    public static class UndyingRules
    {
        // How far the oozer may be drawn down or blown up against the body it
        // came out of.
        public const float MinScale = 0.2f;
        public const float MaxScale = 3f;

        // The size the oozer stands at, from the body it came out of and its
        // own capsule: the smaller of the radius ratio and the ratio of the
        // larger of height and width, scaled by `fit` (at most 1), and
        // clamped to MinScale..MaxScale. Invalid input gives 1.
        public static float OozerScale(
            float origRadius, float origHeight, float ozRadius, float ozHeight, float fit)
        {
            if (Bad(origRadius) || Bad(origHeight) || Bad(ozRadius) || Bad(ozHeight))
                return 1f;
            if (float.IsNaN(fit) || fit <= 0f) return 1f;
            float f = Math.Min(1f, fit);
            // The height or the width, whichever is larger, so a wide, flat body is matched by
            // width.
            float ask = Math.Max(origHeight, 2f * origRadius);
            float have = Math.Max(ozHeight, 2f * ozRadius);
            // The smaller ratio keeps the oozer within both the body's radius and its size.
            float raw = f * Math.Min(origRadius / ozRadius, ask / have);
            return Math.Max(MinScale, Math.Min(MaxScale, raw));
        }

        static bool Bad(float v) { return float.IsNaN(v) || float.IsInfinity(v) || v <= 0.001f; }

        // The oozer's max health: `share` of `baseHp`, but never under `minHp`.
        public static float OozerMax(float baseHp, float share, float minHp)
        {
            if (float.IsNaN(baseHp) || baseHp < 0f) baseHp = 0f;
            if (float.IsNaN(share) || share < 0f) share = 0f;
            // A max health under 1 is not allowed, whatever the config says.
            if (float.IsNaN(minHp) || minHp < 1f) minHp = 1f;
            return Math.Max(minHp, baseHp * share);
        }

        // The starting health: the oozer's share of the max, but never the
        // whole of it.
        public static float OozerStart(float max, float share)
        {
            if (float.IsNaN(share)) share = 0.4f;
            // The share is capped at 95% and at least 1 health.
            float v = Math.Max(1f, max * Math.Min(0.95f, Math.Max(0f, share)));
            // When the 1-health floor reaches the max, as with a max of 1, it starts at half
            // instead, so it is never full.
            return v >= max - 0.01f ? max * 0.5f : v;
        }

        // Whether a freshly revived oozer is still protected.
        public static bool InGrace(long bornTicks, long nowTicks, float graceSeconds)
        {
            // A missing birth time, zero grace, or a clock behind the birth time all count as not
            // protected.
            if (bornTicks <= 0 || graceSeconds <= 0f || nowTicks < bornTicks) return false;
            return nowTicks - bornTicks < (long)(graceSeconds * (double)TimeSpan.TicksPerSecond);
        }

        // Same formula, but `baseHp` is scaled first (`hpMult`, supplied by the
        // caller from the creature's final calculated HP)
        public static float OozerMaxScaled(float baseHp, float hpMult, float share, float minHp)
        {
            // The multiplier only raises health: a multiplier under 1 is treated as 1.
            if (float.IsNaN(hpMult) || float.IsInfinity(hpMult) || hpMult < 1f) hpMult = 1f;
            if (float.IsNaN(baseHp) || float.IsInfinity(baseHp) || baseHp < 0f) baseHp = 0f;
            return OozerMax(baseHp * hpMult, share, minHp);
        }

        // Whether an oozer is still alive and not older than `maxAgeSec`.
        public static bool StillNeedsKilling(bool dead, float health, float ageSec, float maxAgeSec)
        {
            return !dead && health > 0f && ageSec <= maxAgeSec;
        }
    }
}
