using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    /// <summary>
    /// The mutation glyphs as sprites, by key: each mutation's badge (CompendiumBook.GlyphKey),
    /// "ancient", "el_&lt;element&gt;", and element-tinted copies of the badges
    /// (GlyphTintRules.Key). All are cut from one sheet packed with AtlasPacker, built once.
    /// The glyph art is missing: every tile is a blank white placeholder.
    /// </summary>
    public static class GlyphArt
    {
        public const int Tile = 32, Gutter = 2;

        private static Texture2D _sheet;
        private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>(StringComparer.Ordinal);

        public static bool Built => _sheet != null;

        /// <summary>The glyph of a key, or null for a key without art.</summary>
        public static Sprite Get(string key)
        {
            if (key == null) return null;
            if (_sheet == null) Build();
            return Sprites.TryGetValue(key, out Sprite sp) ? sp : null;
        }

        /// <summary>Packs every glyph and its tinted copies into the sheet (once).</summary>
        public static void Build()
        {
            if (_sheet != null) return;
            var keys = new List<string>();
            var tiles = new List<byte[]>();
            foreach (string k in BaseKeys())
            {
                keys.Add(k);
                tiles.Add(Placeholder());
                // The element glyphs carry their own colour; only the badges get tinted copies.
                if (k.StartsWith("el_", StringComparison.Ordinal)) continue;
                foreach (string el in ElementalEffect.All)
                {
                    byte[] px = Placeholder();
                    GlyphTintRules.Tint(px, GlyphTintRules.ColourOf(el));
                    keys.Add(GlyphTintRules.Key(k, el));
                    tiles.Add(px);
                }
            }
            byte[] atlas = AtlasPacker.Pack(tiles, Tile, Gutter, out int side, out AtlasPacker.Cell[] cells);
            var px32 = new Color32[side * side];
            for (int i = 0; i < px32.Length; i++)
                px32[i] = new Color32(atlas[i * 4], atlas[i * 4 + 1], atlas[i * 4 + 2], atlas[i * 4 + 3]);
            var sheet = new Texture2D(side, side, TextureFormat.RGBA32, false)
            {
                name = "pm_glyph_sheet", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
            };
            sheet.SetPixels32(px32);
            sheet.Apply(false);
            Sprites.Clear();
            for (int i = 0; i < keys.Count; i++)
            {
                Sprite sp = Sprite.Create(sheet, new Rect(cells[i].x, cells[i].y, Tile, Tile), new Vector2(0.5f, 0.5f), 100f);
                sp.name = "pm_glyph_" + keys[i];
                Sprites[keys[i]] = sp;
            }
            _sheet = sheet;
        }

        // The badges of every mutation id the config knows (and loyal, which has no entry of its
        // own), then the element glyphs.
        private static IEnumerable<string> BaseKeys()
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var ids = new List<string>();
            if (Plugin.Cfg != null && Plugin.Cfg.mutations != null) ids.AddRange(Plugin.Cfg.mutations.Keys);
            ids.Add(CompendiumBook.Loyal);
            ids.Add(CompendiumBook.Ancient);
            foreach (string id in ids)
            {
                string k = CompendiumBook.GlyphKey(id);
                if (k != null && seen.Add(k)) yield return k;
            }
            foreach (string el in ElementalEffect.All) yield return "el_" + el;
        }

        private static byte[] Placeholder()
        {
            var px = new byte[Tile * Tile * 4];
            for (int i = 0; i < px.Length; i++) px[i] = 255;
            return px;
        }
    }

    /// <summary>The glyph sheet is built as the world opens, so the first HUD does not wait for it.</summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class GlyphSheetPatch
    {
        private static void Postfix()
        {
            if (GlyphArt.Built) return;
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                GlyphArt.Build();
                Plugin.WorldSetupMs = sw.ElapsedMilliseconds;
            }
            catch (Exception e) { Safe.Err("Glyph sheet", e); }
        }
    }
}
