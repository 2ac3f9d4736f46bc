using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MutagenicWilds
{
    /// <summary>
    /// The rows of glyphs under a mutated creature's health bar, on its enemy-HUD object. They show
    /// while the creature is looked at (ViewRules), linger for the "Glyph linger seconds" after the
    /// view leaves it, and ease in and out (LayoutRules). RowExtent is their width (x) and height
    /// (y) below the bar in the bar's own units, zero while there are none (EnemyHudFadePatch
    /// widens the bar's measured rect by it).
    /// </summary>
    public class GlyphBar : MonoBehaviour
    {
        public const float Size = 16f, Gap = 2f;
        public const int PerRow = 6;

        public Vector2 RowExtent { get; internal set; }
        /// <summary>How visible the rows are now, 0 to 1.</summary>
        public float Alpha { get; private set; }
        public bool Centred { get; private set; }

        private static readonly Vector3[] Corners = new Vector3[4];

        private string _sig;
        private RectTransform _bar;
        private string _elem = "";
        private readonly List<List<string>> _rows = new List<List<string>>();
        private float _lastCentred = float.MinValue;

        internal IList<List<string>> Rows => _rows;

        /// <summary>One step, from the HUD update: the rows follow the creature's ids, the alpha
        /// the player's view. The bar is the health bar the rows go under.</summary>
        internal void Step(Character c, RectTransform bar, float dt)
        {
            _bar = bar;
            ZNetView nv = c != null ? c.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid()) return;
            ZDO z = nv.GetZDO();
            string elem = ElementalEffect.Of(z);
            string sig = z.GetString("pm_mut", "") + "|" + elem + "|" + MutationStore.IsLoyal(z);
            if (sig != _sig)
            {
                _sig = sig;
                _elem = elem;
                Layout(MutationStore.ViewIds(z), elem);
            }

            Camera cam = Camera.main;
            float angle = 180f;
            if (cam != null)
            {
                Vector3 f = cam.transform.forward, t = c.GetTopPoint() - cam.transform.position;
                angle = ViewRules.AngleDeg(f.x, f.y, f.z, t.x, t.y, t.z);
            }
            Centred = ViewRules.Centred(angle, Centred);
            float now = Time.time;
            if (Centred) _lastCentred = now;
            // A setting below the least show time still keeps the glyphs that long.
            float linger = Math.Max(ViewRules.MinShow, Plugin.GlyphLinger != null ? Plugin.GlyphLinger.Value : 6f);
            bool on = _rows.Count > 0 && now - _lastCentred <= linger;
            float target = on ? ViewRules.AngleAlpha(angle) : 0f;
            float rate = target > Alpha ? LayoutRules.GlyphFadeIn : LayoutRules.GlyphFadeOut * ViewRules.FadeOutBoost(angle);
            Alpha = Mathf.MoveTowards(Alpha, target, rate * dt);
        }

        // The glyph keys in group order (ids of one group keep their stored order), PerRow to a
        // row; the element's own glyph ends the list.
        private void Layout(List<string> ids, string elem)
        {
            _rows.Clear();
            List<string> keys = ids.Where(id => CompendiumBook.GlyphKey(id) != null)
                .OrderBy(id => GlyphGroups.Rank(GlyphGroups.Of(id)))
                .Select(CompendiumBook.GlyphKey).ToList();
            if (elem.Length > 0) keys.Add("el_" + elem);
            for (int i = 0; i < keys.Count; i += PerRow)
                _rows.Add(keys.GetRange(i, Math.Min(PerRow, keys.Count - i)));
            float w = 0f;
            foreach (var row in _rows) w = Math.Max(w, row.Count * (Size + Gap) - Gap);
            RowExtent = _rows.Count == 0 ? Vector2.zero : new Vector2(w, _rows.Count * (Size + Gap) + Gap);
        }

        /// <summary>The key drawn for a glyph: its element-tinted copy while the rows wear the
        /// element's colour.</summary>
        internal string KeyFor(string key)
        {
            if (key.StartsWith("el_", StringComparison.Ordinal)) return key;
            // No setting turns the element's colour off: the toggle is always on.
            return GlyphTintRules.TintsRow(true, _elem, Alpha > 0f, _rows.Count) ? GlyphTintRules.Key(key, _elem) : key;
        }

        private void OnGUI()
        {
            if (Alpha <= 0f || _rows.Count == 0 || _bar == null || Event.current.type != EventType.Repaint) return;
            try
            {
                // The bar is placed in screen pixels (y up); the rows start under it at its left
                // edge, where EnemyHudFadePatch measures them from. A faded bar fades its glyphs
                // with it.
                var group = GetComponent<CanvasGroup>();
                float a = Alpha * (group != null ? group.alpha : 1f);
                if (a <= 0f) return;
                float k = _bar.lossyScale.x;
                _bar.GetWorldCorners(Corners);
                float top = Screen.height - Corners[0].y;
                Color was = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, a);
                for (int r = 0; r < _rows.Count; r++)
                {
                    List<string> row = _rows[r];
                    float x = Corners[0].x;
                    float y = top + (Gap + r * (Size + Gap)) * k;
                    foreach (string key in row)
                    {
                        Sprite sp = GlyphArt.Get(KeyFor(key));
                        if (sp != null && sp.texture != null)
                        {
                            Texture2D tex = sp.texture;
                            Rect tr = sp.textureRect;
                            GUI.DrawTextureWithTexCoords(new Rect(x, y, Size * k, Size * k), tex,
                                new Rect(tr.x / tex.width, tr.y / tex.height, tr.width / tex.width, tr.height / tex.height));
                        }
                        x += (Size + Gap) * k;
                    }
                }
                GUI.color = was;
            }
            catch (Exception e) { Safe.Err("Glyph rows", e); }
        }
    }
}
