using System;

namespace MutagenicWilds
{
    /// <summary>
    /// Level of detail for a living beast's effects by distance.
    /// </summary>
    public static class LodRules
    {
        public const float FullM = 25f;
        public const float HalfM = 45f;
        public const float FarM = 70f;
        public const float LightM = 35f;

        /// <summary>Share at a distance: full up to 25 m, half at 45, a quarter
        /// at 70, none beyond. NaN reads as full.</summary>
        public static float Share(float distance)
        {
            if (float.IsNaN(distance) || distance <= FullM) return 1f;
            // Linear from 1 at 25 m to 0.5 at 45 m; 35 m gives 0.75.
            if (distance <= HalfM) return 1f - 0.5f * (distance - FullM) / (HalfM - FullM);
            if (distance <= FarM) return 0.5f - 0.25f * (distance - HalfM) / (FarM - HalfM);
            // The share drops straight from 0.25 to 0 past 70 m.
            return 0f;
        }

        /// <summary>No light on a beast past 35 m; nearby beasts keep theirs.</summary>
        public static bool LightsOn(float distance)
        {
            return float.IsNaN(distance) || distance <= LightM;
        }

        /// <summary>Only push an update when the share actually changed.</summary>
        public static bool Changed(float was, float now)
        {
            // Changes under 0.05 are ignored to avoid needless updates.
            return Math.Abs(was - now) >= 0.05f;
        }
    }
}
