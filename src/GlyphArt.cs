using UnityEngine;

namespace MutagenicWilds
{
    /// <summary>
    /// The mutation glyphs as sprites, by key. Declared here; the art comes with the glyphs, and
    /// until then every key has none (callers leave the slot blank).
    /// </summary>
    public static class GlyphArt
    {
        public static Sprite Get(string key)
        {
            return null;
        }
    }
}
