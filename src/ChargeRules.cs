/*
 * Rates a charged blast against a target's health and turns that rating and the elapsed charge
 * time into pulse brightness, beat counts and timings. The reach check widens the range by part of
 * the body radius.
 */
using System;

namespace MutagenicWilds
{
    public static class ChargeRules
    {
        public const float PulsePale = 0.65f;
        public const float PulseFade = 0.5f;

        /// <summary>
        /// Damage over health, capped at 4: 30 damage against 60 health gives 0.5.
        /// </summary>
        public static float Threat(float blastDamage, float health)
        {
            if (float.IsNaN(blastDamage) || blastDamage <= 0f) { return 0f; }
            if (float.IsNaN(health) || health <= 0.5f) { return 4f; }
            return Math.Min(4f, blastDamage / health);
        }

        /// <summary>
        /// Once lethal, it stays lethal until the threat drops below 0.9, so values near 1 do not
        /// flicker.
        /// </summary>
        public static bool Lethal(bool wasLethal, float threat)
        {
            return wasLethal ? threat >= 0.9f : threat >= 1f;
        }

        /// <summary>
        /// With elapsed 5, period 10 and threat 1, progress is 0.5 and 0.5^1.4 is about 0.379,
        /// giving 0.472.
        /// </summary>
        public static float Intensity(float elapsed, float period, float threat)
        {
            period = Math.Max(1f, period);
            float progress = Math.Max(0f, Math.Min(1f, elapsed / period));
            float weight = Math.Max(0f, Math.Min(1f, threat));
            float pulses = 0.15f + 0.85f * (float)Math.Pow(progress, 1.4) * (0.35f + PulsePale * weight);
            return Math.Max(0.15f, Math.Min(1f, pulses));
        }

        public static bool Charging(float elapsed, float period)
        {
            // The charge still counts for one unit past the period.
            return elapsed >= 0f && elapsed <= Math.Max(1f, period) + 1f;
        }

        public static int Beats(float period)
        {
            return Math.Max(1, (int)Math.Round(Math.Max(1f, float.IsNaN(period) ? 1f : period)));
        }

        public static int PulsesDue(float elapsed, float period)
        {
            period = Math.Max(1f, float.IsNaN(period) ? 1f : period);
            int beats = Beats(period);
            if (float.IsNaN(elapsed) || elapsed <= 0f) { return 0; }
            // The small epsilon keeps an exact beat boundary from rounding down; with period 3 and
            // elapsed 2 this gives 2.
            int due = (int)Math.Floor(elapsed / period * beats + 1e-4f);
            return Math.Max(0, Math.Min(beats - 1, due));
        }

        public static float PulseTime(int i, float period)
        {
            return Math.Max(1f, period) * i / Beats(period);
        }

        public static float PulseScale(int i, float period)
        {
            int beats = Beats(period);
            // Grows from 0.15 at i 0 to 0.65 at the last beat.
            return 0.15f + 0.5f * Math.Max(0, Math.Min(beats, i)) / beats;
        }

        public static bool InReach(float distance, float bodyRadius, float reach)
        {
            if (float.IsNaN(distance) || float.IsNaN(reach) || reach <= 0f) { return false; }
            // The body radius adds at most 1.5 and never more than the reach itself.
            float allowance = Math.Max(0f, Math.Min(Math.Min(1.5f, reach),
                float.IsNaN(bodyRadius) ? 0f : bodyRadius));
            return distance - allowance <= reach;
        }
    }
}
