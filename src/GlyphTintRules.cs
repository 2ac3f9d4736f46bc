using System;

namespace MutagenicWilds
{
    /// <summary>
    /// Element colour on glyphs. The glyph artwork is bright white, so a
    /// colour is painted over its light pixels; dark and transparent pixels
    /// keep their own. Tinted copies are keyed by base key, marker and element.
    /// </summary>
    public static class GlyphTintRules
    {
        // A key part that never collides with a sprite name.
        public const string Marker = "_tint_";

        /// <summary>The colour of each damage element; null for the rest.</summary>
        public static byte[] ColourOf(string element)
        {
            switch (element)
            {
                // Each call returns a fresh array, so callers may change it without affecting
                // later calls.
                case "fire":      return new byte[] { 230, 112,  41 };
                case "frost":     return new byte[] {  77, 199, 255 };
                case "lightning": return new byte[] { 255, 238, 150 };
                case "poison":    return new byte[] { 133, 189,  77 };
                case "spirit":    return new byte[] { 168, 158, 235 };
            }
            return null;
        }

        /// <summary>A row wears its element's colour when the toggle is on, the
        /// element has a colour, the glyphs draw and there are rows.</summary>
        public static bool TintsRow(bool toggle, string element, bool glyphsShown, int rowCount)
        {
            return toggle && !string.IsNullOrEmpty(element)
                && ColourOf(element) != null && glyphsShown && rowCount > 0;
        }

        public static string Key(string baseKey, string element) { return baseKey + Marker + element; }

        public static bool Split(string key, out string baseKey, out string element)
        {
            baseKey = key; element = null;
            if (key == null) return false;
            int i = key.IndexOf(Marker, StringComparison.Ordinal);
            // Index 0 is refused as well, so a key must have a base before the marker.
            if (i <= 0) return false;
            baseKey = key.Substring(0, i);
            element = key.Substring(i + Marker.Length);
            return element.Length > 0;
        }

        /// <summary>
        /// Weighted luminance 0.3/0.59/0.11 scaled to 0..255.
        /// </summary>
        static int Lum(byte r, byte g, byte b) { return (int)(0.3f * r + 0.59f * g + 0.11f * b); }

        /// <summary>
        /// In place on an RGBA buffer: transparent and dark pixels keep their
        /// own colours; the light ones come out in <paramref name="col"/>,
        /// darker ones in its shades, with the midtone landing AT the colour.
        /// The midtone is measured from the glyph's own opaque pixels (half of
        /// them lie below it). Highlights above the midtone carry on toward
        /// white, so the glyph keeps its glint whatever the colour.
        /// </summary>
        public static void Tint(byte[] px, byte[] col)
        {
            if (px == null || col == null) return;
            var hist = new int[256];
            int cnt = 0;
            for (int i = 0; i + 3 < px.Length; i += 4)
            {
                // Only nearly opaque pixels of at least 40 luminance set the midtone, so soft
                // edges and shadows do not pull it down.
                if (px[i + 3] < 200) continue;
                int l = Lum(px[i], px[i + 1], px[i + 2]);
                if (l < 40) continue;
                hist[l]++; cnt++;
            }
            int mid = 128;
            if (cnt > 0)
            {
                int acc = 0;
                for (int l = 0; l < 256; l++)
                {
                    acc += hist[l];
                    // The midtone is at least 1, so the division below never divides by zero.
                    if (acc * 2 >= cnt) { mid = l > 0 ? l : 1; break; }
                }
            }
            for (int i = 0; i + 3 < px.Length; i += 4)
            {
                // Unlike the histogram pass, semi-transparent pixels are tinted, so edges match
                // the body.
                if (px[i + 3] == 0) continue;
                int l = Lum(px[i], px[i + 1], px[i + 2]);
                if (l < 40) continue;
                float f = l / (float)mid;
                for (int c = 0; c < 3; c++)
                {
                    float v = f <= 1f ? col[c] * f
                        : col[c] + (255f - col[c]) * Math.Min(1f, (f - 1f) * 1.2f);
                    px[i + c] = (byte)Math.Max(0, Math.Min(255, (int)v));
                }
            }
        }
    }
}
