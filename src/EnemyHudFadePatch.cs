/*
 * After EnemyHud.UpdateHuds runs, fades creature health bars that are covered on screen by nearer
 * bars. The postfix reads the private hud map by reflection and gets a world-space rectangle for
 * each bar from its health fill, its name text and any glyph rows. Bosses, players, mounts and
 * bars that can't be measured go back to full alpha. The rest are sorted nearest-first and tested
 * against nearer bars and the hovered creature's bar. Fade state is kept in weak tables keyed by
 * each bar's GameObject, and a CanvasGroup is added only the first time a bar must go below full
 * alpha.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MutagenicWilds
{
    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    internal static class EnemyHudFadePatch
    {
        /// <summary>
        /// If the field can't be found this is null, and the postfix returns at once without
        /// touching any bar.
        /// </summary>
        private static readonly FieldInfo FHuds = AccessTools.Field(typeof(EnemyHud), "m_huds");
        /// <summary>
        /// Weak keys let an entry go away together with its bar object, so nothing has to remove
        /// entries when a creature is gone.
        /// </summary>
        private static readonly ConditionalWeakTable<GameObject, State> States =
            new ConditionalWeakTable<GameObject, State>();
        /// <summary>
        /// Each one-element array holds the widest fill width seen for that bar; the array lets
        /// Measure raise the value in place.
        /// </summary>
        private static readonly ConditionalWeakTable<GameObject, float[]> Widths =
            new ConditionalWeakTable<GameObject, float[]>();
        /// <summary>
        /// Scratch buffer for GetWorldCorners, reused by every call; index 0 is bottom-left and
        /// index 2 is top-right.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        private static readonly List<Item> Items = new List<Item>();
        /// <summary>
        /// Sorted distances passed to LayoutRules.CoverCount; grown when needed and never shrunk.
        /// </summary>
        private static float[] Dists = new float[64];
        /// <summary>
        /// Caches the preferredWidth lookup per text type, including null for types without a float
        /// property, so reflection runs once per type.
        /// </summary>
        private static readonly Dictionary<Type, PropertyInfo> PreferredWidths =
            new Dictionary<Type, PropertyInfo>();
        private static bool _warned;

        private sealed class State
        {
            public CanvasGroup group;
            /// <summary>
            /// Last frame's verdict; it chooses which threshold applies next frame.
            /// </summary>
            public bool covered;
            /// <summary>
            /// Eased alpha that moves toward the target; it starts at fully visible.
            /// </summary>
            public float alpha = 1f;
        }

        private struct Item
        {
            public Character c;
            public GameObject gui;
            public float dist;
            public Rect rect;
        }

        private static void Postfix(EnemyHud __instance)
        {
            try
            {
                var huds = FHuds != null ? FHuds.GetValue(__instance) as IDictionary : null;
                if (huds == null || huds.Count == 0) return;

                // Missing config entries fall back to overlap fading on and a faded alpha of 0.35.
                bool overlap = Plugin.FadeOverlap == null || Plugin.FadeOverlap.Value;
                float target = Plugin.FadeAlpha != null ? Plugin.FadeAlpha.Value : 0.35f;

                Items.Clear();
                Player local = Player.m_localPlayer;
                // The hovered creature's bar is never faded for being covered, because worst stays
                // 0 for it.
                Character aimed = local != null ? local.GetHoverCreature() : null;
                Vector3 camPos = Camera.main != null
                    ? Camera.main.transform.position
                    : local != null ? local.transform.position : Vector3.zero;

                foreach (DictionaryEntry hudEntry in huds)
                {
                    var c = hudEntry.Key as Character;
                    object hud = hudEntry.Value;
                    var gui = EnemyHudBarPatch.FieldOf(hud, "m_gui") as GameObject;
                    if (c == null || gui == null || !gui.activeInHierarchy) continue;

                    // Excluded bars are snapped to full with rate 1; a bar that has no state yet
                    // is left untouched by Apply.
                    if (!overlap || c.IsBoss() || c is Player || IsMount(hud)
                        || !Measure(hud, gui, out Rect rect))
                        Apply(gui, 1f, 1f);
                    else
                        Items.Add(new Item { c = c, gui = gui,
                            dist = Vector3.Distance(camPos, c.transform.position), rect = rect });
                }
                // With fading off, every bar was already restored in the loop above.
                if (!overlap) return;

                // Nearest first, so index s is the bar's rank by distance and items 0 to s-1 are
                // nearer or equally near.
                Items.Sort((x, y) => x.dist.CompareTo(y.dist));
                if (Dists.Length < Items.Count) Dists = new float[Items.Count + 16];
                for (int i = 0; i < Items.Count; i++) Dists[i] = Items[i].dist;
                // Position of the hovered creature in the sorted list, or -1 when its bar was
                // excluded or not measured.
                int aim = -1;
                for (int i = 0; i < Items.Count; i++)
                    if (Items[i].c == aimed) { aim = i; break; }
                for (int s = 0; s < Items.Count; s++)
                {
                    Item it = Items[s];
                    State st = Get(it.gui);
                    // A bar already covered uses FadeOff and an uncovered one uses FadeOn, so the
                    // test for uncovering can differ from the test for becoming covered.
                    float threshold = st != null && st.covered ? LayoutRules.FadeOff : LayoutRules.FadeOn;
                    float worst = 0f;
                    float wanted = 1f;
                    if (it.c != aimed)
                    {
                        int ahead = LayoutRules.CoverCount(Dists, it.dist, 0.5f);
                        // Clamped to s, so only bars earlier in the sorted list count as cover.
                        if (ahead > s) ahead = s;
                        for (int j = 0; j < ahead; j++)
                            worst = Mathf.Max(worst, Overlap(it.rect, Items[j].rect));
                        // The hovered bar counts as cover even when it is farther away, unless it
                        // already lies in the range checked above.
                        if (aim >= ahead && aim != s)
                            worst = Mathf.Max(worst, Overlap(it.rect, Items[aim].rect));
                        // When a farther hovered bar overlaps this one enough, this bar fades to
                        // HoverCoverAlpha so the hovered bar shows through.
                        if (aim > s && Overlap(it.rect, Items[aim].rect) >= threshold)
                            wanted = LayoutRules.HoverCoverAlpha(target);
                    }
                    // Requiring worst > 0 stops a zero threshold from marking a bar with no
                    // overlap as covered.
                    bool covered = worst >= threshold && worst > 0f;
                    // Covered bars are capped at the configured alpha, while a lower hover alpha
                    // is kept.
                    if (covered && wanted > target) wanted = target;
                    if (st != null) st.covered = covered;
                    else if (covered) { st = Make(it.gui); st.covered = true; }
                    // Eases at 5 alpha per second in unscaled time; going from 1 to 0.35 takes
                    // about 0.13 s.
                    Apply(it.gui, wanted, Time.unscaledDeltaTime * 5f);
                }
            }
            catch (Exception e)
            {
                // Only the first failure is logged, so a fault that repeats every frame doesn't
                // flood the log.
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("Health bar fading failed: " + e.Message);
                }
            }
        }

        private static bool IsMount(object hud)
        {
            object m = EnemyHudBarPatch.FieldOf(hud, "m_isMount");
            // A missing field or a non-bool value counts as not a mount.
            return m is bool && (bool)m;
        }

        private static State Get(GameObject gui)
        {
            State st;
            return States.TryGetValue(gui, out st) ? st : null;
        }

        private static State Make(GameObject gui)
        {
            // An existing CanvasGroup is reused, and one is added only when none is present.
            var st = new State { group = gui.GetComponent<CanvasGroup>()
                ?? gui.AddComponent<CanvasGroup>() };
            // A faded bar must not catch input or raycasts.
            st.group.interactable = false;
            st.group.blocksRaycasts = false;
            // Must never disable the GameObject; a group's alpha leaves the object
            // active.  The collection is weak, so no per-entity cleanup exists.
            States.Add(gui, st);
            return st;
        }

        private static void Apply(GameObject gui, float target, float rate)
        {
            State st = Get(gui);
            if (st == null)
            {
                // A bar that was never faded needs nothing restored, so no component is added to
                // it.
                if (target >= 1f) return;
                st = Make(gui);
            }
            // The group can be destroyed while the weak entry remains; Unity's null check then
            // skips it.
            if (st.group == null) return;
            // A rate of 1 or more snaps straight to the target instead of easing.
            st.alpha = rate >= 1f ? target : Mathf.MoveTowards(st.alpha, target, rate);
            if (!Mathf.Approximately(st.group.alpha, st.alpha)) st.group.alpha = st.alpha;
        }

        private static PropertyInfo PreferredWidth(Type t)
        {
            PropertyInfo p;
            if (!PreferredWidths.TryGetValue(t, out p))
            {
                p = t.GetProperty("preferredWidth");
                // A preferredWidth of any type other than float is treated as absent.
                if (p != null && p.PropertyType != typeof(float)) p = null;
                PreferredWidths[t] = p;
            }
            return p;
        }

        private static bool Measure(object hud, GameObject gui, out Rect rect)
        {
            rect = default(Rect);
            var healthSlow = EnemyHudBarPatch.FieldOf(hud, "m_healthSlow") as Component;
            var fillRect = healthSlow != null ? healthSlow.transform as RectTransform : null;
            // Without a health fill the bar counts as unmeasurable, and the caller keeps it at
            // full alpha.
            if (fillRect == null) return false;
            fillRect.GetWorldCorners(Corners);
            float minX = Corners[0].x, minY = Corners[0].y, maxX = Corners[2].x, maxY = Corners[2].y;

            // Keep the widest width seen, so the rect does not shrink as the bar empties.
            float[] ever;
            if (!Widths.TryGetValue(gui, out ever)) { ever = new float[1]; Widths.Add(gui, ever); }
            // For example, if the fill was once 2 units wide and is now 0.6, ever stays 2 and maxX
            // becomes minX + 2.
            ever[0] = Mathf.Max(ever[0], maxX - minX);
            maxX = Mathf.Max(maxX, minX + ever[0]);

            var nameText = EnemyHudBarPatch.FieldOf(hud, "m_name") as Component;
            var nameRect = nameText != null ? nameText.transform as RectTransform : null;
            if (nameRect != null)
            {
                nameRect.GetWorldCorners(Corners);
                float nx0 = Corners[0].x;
                float nx1 = Corners[2].x;
                // Narrow the name to the width its text needs, centred on its rect.
                PropertyInfo pw = PreferredWidth(nameText.GetType());
                if (pw != null)
                {
                    // preferredWidth is in local units, so it is scaled by lossyScale.x into world
                    // units.
                    float wanted = (float)pw.GetValue(nameText, null) * nameRect.lossyScale.x;
                    // Capped at 1.3 times the bar width; with a 2-unit bar the name counts as at
                    // most 2.6 wide.
                    wanted = Mathf.Min(wanted, (maxX - minX) * 1.3f);
                    float centre = (nx0 + nx1) * 0.5f;
                    // The name rect is only ever narrowed, never widened, and widths of 1 or less
                    // are ignored.
                    if (wanted > 1f && wanted < nx1 - nx0)
                    {
                        nx0 = centre - wanted * 0.5f;
                        nx1 = centre + wanted * 0.5f;
                    }
                }
                // The bar and the name are joined into one bounding rectangle.
                minX = Mathf.Min(minX, nx0);
                minY = Mathf.Min(minY, Corners[0].y);
                maxX = Mathf.Max(maxX, nx1);
                maxY = Mathf.Max(maxY, Corners[2].y);
            }

            // Extra glyph rows sit below the bar and may widen it.
            var bar = gui.GetComponent<GlyphBar>();
            if (bar != null)
            {
                Vector2 band = bar.RowExtent;
                if (band.y > 0f)
                {
                    // RowExtent is scaled by the fill rect's scale, lowers the bottom edge and may
                    // push the right edge out from minX.
                    minY -= band.y * fillRect.lossyScale.y;
                    maxX = Mathf.Max(maxX, minX + band.x * fillRect.lossyScale.x);
                }
            }
            rect = Rect.MinMaxRect(minX, minY, maxX, maxY);
            // A degenerate rectangle counts as a failed measure.
            return rect.width > 0.01f && rect.height > 0.01f;
        }

        private static float Overlap(Rect a, Rect b)
        {
            // Width and height of the intersection; either is zero or less when the rectangles
            // don't meet.
            float w = Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin);
            float h = Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin);
            if (w <= 0f || h <= 0f) return 0f;
            // Intersection over the smaller area, so 1 means the smaller rect lies wholly inside;
            // two 2×1 rects offset by 1 in x give 1/2 = 0.5, and the 0.0001 floor prevents
            // division by zero.
            return (w * h) / Mathf.Max(0.0001f,
                Mathf.Min(a.width * a.height, b.width * b.height));
        }
    }
}
