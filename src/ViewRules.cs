using System;

namespace MutagenicWilds
{
    // How far off where the player is looking counts as them being on one
    // mob, for the world's name tags and status glyphs. The hysteresis is
    // deliberate: a glyph that stopped the moment the view left the mob
    // would flicker on every swing of the camera.
    public static class ViewRules
    {
        public const float CentreOn = 11f;   // "centred" once this far off the middle of the view
        public const float CentreOff = 14f;  // and "centred" until it is further off than this
        public const float MinShow = 2.5f;

        public static float AngleDeg(float fx, float fy, float fz, float tx, float ty, float tz)
        {
            double flen = Math.Sqrt(fx * fx + fy * fy + fz * fz);
            double tlen = Math.Sqrt(tx * tx + ty * ty + tz * tz);
            // A zero-length or NaN vector counts as directly behind, which hides tags and glyphs.
            if (flen < 1e-6 || tlen < 1e-6 || double.IsNaN(flen + tlen)) return 180f;
            double c = (fx * tx + fy * ty + fz * tz) / (flen * tlen);
            // Rounding can push the cosine just past ±1, where Acos returns NaN.
            c = Math.Max(-1.0, Math.Min(1.0, c));
            return (float)(Math.Acos(c) * 180.0 / Math.PI);
        }

        // Fully on within 35 degrees, fading out linearly to nothing at 90.
        public static float AngleAlpha(float angleDeg)
        {
            if (float.IsNaN(angleDeg) || angleDeg >= 90f) return 0f;
            if (angleDeg <= 35f) return 1f;
            // At 62.5 degrees the tag is half visible.
            return 1f - (angleDeg - 35f) / 55f;
        }

        // How much faster a tag fades out: normal within 45 degrees, rising
        // to four times as fast at 90 and beyond.
        public static float FadeOutBoost(float angleDeg)
        {
            if (float.IsNaN(angleDeg) || angleDeg >= 90f) return 4f;
            if (angleDeg <= 45f) return 1f;
            return 1f + 3f * (angleDeg - 45f) / 45f;
        }

        // Whether the mob counts as centred, given whether it did before.
        public static bool Centred(float angleDeg, bool was)
        {
            // The band between 11 and 14 degrees keeps whatever state the mob already had.
            return angleDeg <= (was ? CentreOff : CentreOn);
        }
    }
}
