using System;

namespace MutagenicWilds
{
    public static class IconRules
    {
        /// <summary>Dark mode tint for one pixel: its luminance scaled by the
        /// tint channels (times 1.5), plus a light fill where the pixel is
        /// bright. All values are in [0..1], results capped at 1.</summary>
        public static void DarkTint(float lum, float tr, float tg, float tb,
            out float r, out float g, out float b)
        {
            float greyFill = Smooth(0.55f, 0.95f, lum) * 0.55f;
            // The fill adds more blue than red, so bright pixels lean cool; channels cap at 1.
            r = Math.Min(1f, lum * tr * 1.5f + greyFill * 0.74f);
            g = Math.Min(1f, lum * tg * 1.5f + greyFill * 0.78f);
            b = Math.Min(1f, lum * tb * 1.5f + greyFill * 0.86f);
        }

        // C1 smoothstep
        static float Smooth(float a, float b, float x)
        {
            // Requires a != b, otherwise this divides by zero.
            float u = Math.Max(0f, Math.Min(1f, (x - a) / (b - a)));
            return u * u * (3f - 2f * u);
        }
    }
}
