using System;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    // Pure decisions for selecting moving weapon surfaces. No Unity engine calls here.
    public static class WeaponFxRules
    {
        /// <summary>
        /// 0.35 also serves as the thickness cap ratio in Box, so changing it changes both the
        /// burst gap and the weapon box proportions.
        /// </summary>
        public const float BurstGapMin = 0.35f;
        public const float BurstGapMax = 0.55f;
        public const float LostGrace = 0.8f;
        public const float BurstLife = 1.2f;

        // Find soon when a target only just vanished; poll briskly while nothing has been found yet.
        public static float FindDelay(bool stale, bool empty)
        {
            // A stale target is searched again after 0.1 s; otherwise it is 1 s while nothing is
            // found and 6 s once something is.
            if (stale) return 0.1f;
            return empty ? 1f : 6f;
        }

        // A burst must outlive the longest gap between bursts.
        public static bool Covers(float gapMax, float life)
        {
            // Strictly greater, so a life equal to the gap leaves a gap in the effect; 1.2 > 0.55
            // holds for the constants here.
            return life > gapMax;
        }

        // Index of the longest axis; ties favour x, then y.
        public static int LongAxis(float x, float y, float z)
        {
            x = Clean(x); y = Clean(y); z = Clean(z);
            // Each comparison is strict toward x, so x wins all ties; y beats z when they are
            // equal.
            if (y > x && y >= z) return 1;
            if (z > x && z > y) return 2;
            return 0;
        }

        // Length follows the chosen axis. Thickness is the other two axes averaged,
        // then clamped to a 35%-of-length cap and an absolute floor.
        public static void Box(float a, float b, float c, out float length, out float thickness)
        {
            a = Clean(a); b = Clean(b); c = Clean(c);
            int axis = LongAxis(a, b, c);
            float l;
            if (axis == 1) l = b;
            else if (axis == 2) l = c;
            else l = a;
            // The length floor of 0.1 keeps a degenerate box from having zero length.
            length = Math.Max(0.1f, l);
            // For example, Box(2, 0.4, 0.2) picks x, so the length is 2, the others average 0.3,
            // the cap is 0.7 and the thickness is 0.3.
            float others = 0.5f * ((a + b + c) - l);
            thickness = Math.Max(0.03f, Math.Min(BurstGapMin * length, others));
        }

        public static float SizeScale(float length)
        {
            // The scale grows with the square root of the length, clamped to 0.6..2.2; a length of
            // 1 gives 0.9 and a length of 4 gives 1.8.
            return Math.Max(0.6f, Math.Min(2.2f, 0.9f * (float)Math.Sqrt(Math.Max(0.1f, Clean(length)))));
        }

        public static float Rate(float perMetre, float length, float share, float min, float max)
        {
            share = Clean(share);
            // A zero, negative or invalid share turns emission off completely instead of clamping
            // it up to min.
            if (share <= 0f) return 0f;
            float r = Clean(perMetre) * Math.Max(0.1f, Clean(length)) * Math.Min(1f, share);
            return Math.Max(min, Math.Min(max, r));
        }

        private static float Clean(float v)
        {
            // NaN, infinities and negatives all become 0, so every later Math.Max floor applies.
            return float.IsNaN(v) || float.IsInfinity(v) || v < 0f ? 0f : v;
        }
    }
}
