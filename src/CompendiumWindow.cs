/*
 * Draws a scaled in-game book of what the local player has discovered, from one persistent
 * MonoBehaviour that the static Open creates on first use and only hides on close. Update handles
 * closing, text-input blocking and gamepad input. OnGUI applies queued clicks at the start of each
 * layout pass, refreshes counts and caches keyed by configuration hash, book revision, sort,
 * advanced view and language, then Draw dispatches to one of four page drawers. Every pad-aware
 * control records a key and a row in _gridNext during layout; after the layout pass that list
 * becomes _grid, which PadUpdate navigates by the focused key on the following frames.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace MutagenicWilds
{
    /// <summary>
    /// The Compendium: everything you've ever seen or done, collected.
    ///
    /// Tabs for discovered mutations, discovered pairs, the elemental variants (only while any
    /// are possible) and the larger combinations, with the Exodia pieces as their own size. It
    /// reads the **local** compendium only.
    ///
    /// The gamepad is supported: every button notes a key and a row each layout pass, the
    /// d-pad moves focus between them, A presses, LT/RT switch page, B closes, the right stick
    /// scrolls. Focus is carried as a **key**, never a control id.
    /// </summary>
    public class CompendiumWindow : MonoBehaviour
    {
        /// <summary>
        /// The single window instance, created lazily by Open; the static accessors go through it,
        /// and nothing shown here destroys it.
        /// </summary>
        private static CompendiumWindow _inst;

        /// <summary>
        /// Cleared by Close, by the X button, by Escape or the gamepad back buttons, and by Update
        /// when the player is missing, dead or the configuration is absent.
        /// </summary>
        private bool _open;
        /// <summary>
        /// Frame stamp from Open; Update ignores close keys on this frame.
        /// </summary>
        private int _openedFrame;
        private Page _page = Page.Mutations;
        /// <summary>
        /// Id of the mutation chosen on the pairs page. DrawPairs replaces it with the first listed
        /// id when it is null or no longer in the list.
        /// </summary>
        private string _pick;
        /// <summary>
        /// Scroll position of the page's main content. Reset on open, on page, pick, size, sort and
        /// query changes.
        /// </summary>
        private Vector2 _scroll;
        /// <summary>
        /// Scroll position of the pairs page's selection list. Moved by ApplyPending when PadNote
        /// asks to keep the pad focus in view.
        /// </summary>
        private Vector2 _scrollSel;
        /// <summary>
        /// The compendium read at open time. OnGUI draws nothing while it is null, and EnsureCaches
        /// compares it by reference to decide on a rebuild.
        /// </summary>
        private CompendiumBook _book;

        /// <summary>
        /// False before the first Open, because no instance exists yet.
        /// </summary>
        public static bool IsOpen { get { return _inst != null && _inst._open; } }

        // ---- open / close ----

        public static void Open()
        {
            // The window object is built only once per process; later opens reuse it together with
            // its caches and static styles.
            if (_inst == null)
            {
                GameObject go = new GameObject("MutagenicWilds_Compendium");
                // Keeps the window alive across scene loads, so it is never rebuilt on a world
                // change.
                DontDestroyOnLoad(go);
                _inst = go.AddComponent<CompendiumWindow>();
            }
            _inst._open = true;
            // Update compares against this stamp so that the key that opened the book cannot also
            // close it on the same frame.
            _inst._openedFrame = Time.frameCount;
            // The book is fetched again on every open, so a different local player or reloaded
            // data is picked up.
            _inst._book = CompendiumStore.Get(Player.m_localPlayer);
            _inst._scroll = _inst._scrollSel = Vector2.zero;
            // Dropping the cache keys forces the next OnGUI to recount everything for this book.
            // Queued clicks from a previous session are discarded at the same time.
            _inst.ResetCaches();
        }

        public static void Close()
        {
            // Only hides the window; its instance, caches and pad grid stay for the next Open.
            if (_inst != null) _inst._open = false;
        }

        /// <summary>True while the book is open and a GUI control holds keyboard focus.</summary>
        public static bool Typing { get { return IsOpen && GUIUtility.keyboardControl != 0; } }

        /// <summary>
        /// Frees and shows the cursor while the book is open (called every LateUpdate).
        /// </summary>
        public static void ShowCursor()
        {
            // The game's own cursor wrapper comes first and any error from it is reported but not
            // rethrown. Unity's cursor is then set directly in either case.
            try { ZCursor.LockState = CursorLockMode.None; ZCursor.Show(); }
            catch (Exception ex) { Safe.Err(ex); }
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        // ---- the sort button ----
        // One button that opens a small choice of how to order a list: the mutation list and
        // the pair selection list both use it.
        private bool _sortOpen;

        // ---- the sort (0..4, 0 = the glyph-group order, the default) ----
        // 0: by glyph group;
        // 1: common mutations at the top;
        // 2: rare mutations at the top;
        // 3: known ones alphabetically ( A -> Z );
        // 4: known ones alphabetically ( Z -> A ).
        private static readonly string[] SortKeys = { "cmp_sort_glyph", "cmp_sort_common", "cmp_sort_rare", "cmp_sort_az", "cmp_sort_za" };
        /// <summary>
        /// Discovered combinations per size, indexed by the size itself (2 to 5). Slots 0 and 1 are
        /// never filled.
        /// </summary>
        private readonly int[] _comboCount = new int[6];
        /// <summary>
        /// Height of the row that holds the sort button; the pairs page also uses it for its column
        /// heading.
        /// </summary>
        private const float SortH = 32f;
        private const float SortOpenH = 0f;
        /// <summary>
        /// Index into SortKeys. It changes only through _pendSort in ApplyPending, and EnsureCaches
        /// re-sorts when it differs from _kSort.
        /// </summary>
        private int _sort = 0;

        /// <summary>
        /// The index must be 0 to SortKeys.Length - 1; there is no range check.
        /// </summary>
        private static string SortName(int i)
        {
            return Loc.T(SortKeys[i]);
        }

        // ---- per-size counters ----

        private string _countsFor;
        /// <summary>
        /// Possible combinations of sizes 2 to 5, recounted by RefreshCounts only when the
        /// configuration hash changes.
        /// </summary>
        private int _possible2, _possible3, _possible4, _possible5;

        /// <summary>
        /// Per-mutation pair counts, filled by EnsureCaches with an entry for every id in _regular.
        /// DrawMutations and DrawPairs index these directly, so they depend on a rebuild having run
        /// first.
        /// </summary>
        private readonly Dictionary<string, int> _pairsFound = new Dictionary<string, int>();
        private readonly Dictionary<string, int> _pairsPossible = new Dictionary<string, int>();

        // ---- caches: the mutations are read once, not per frame ----

        private CompendiumBook _kBook;
        /// <summary>
        /// Cache keys for EnsureCaches: the book by reference, the configuration hash, the book
        /// revision, the advanced flag, the sort and the language revision. A value of -1 forces a
        /// rebuild on the next draw.
        /// </summary>
        private string _kHash;
        private bool _kAdv;
        private int _kRev = -1;
        private int _kSort = -1;
        private int _kLoc = -1;
        /// <summary>
        /// The sorted mutation ids, the subset with pairs, and the elemental partners. They start
        /// empty and are rebuilt together in EnsureCaches.
        /// </summary>
        private string[] _regular = new string[0];
        private string[] _pairIds = new string[0];
        private string[] _elemRows = new string[0];
        /// <summary>
        /// Discovered mutations among _regular, and the sum of discovered size-3 and size-4
        /// combinations. Exodia records are counted separately.
        /// </summary>
        private int _foundMutations, _bigger;
        /// <summary>
        /// Pair totals exclude the elemental mutation, whose variants are counted in _elemF and
        /// _elemP instead. A nonzero _elemP is what shows the Elemental tab.
        /// </summary>
        private int _pairsF, _pairsP, _elemF, _elemP;
        /// <summary>
        /// Cleared on each cache rebuild, so descriptions follow a changed language or advanced
        /// view.
        /// </summary>
        private readonly Dictionary<string, string> _descCache = new Dictionary<string, string>();
        private List<ExodiaRecord> _exodia = new List<ExodiaRecord>();
        private int _exodiaSlain;
        /// <summary>
        /// Index range of the combination rows actually drawn. It is set only on layout passes, so
        /// repaint draws the same rows.
        /// </summary>
        private int _comboFirst, _comboLast;

        // ---- the look ----

        private static readonly Color Gold = new Color(0.96f, 0.8f, 0.42f);
        /// <summary>
        /// The palette used by the textures and text styles. Outline also marks the outermost and
        /// inner frame rings in Frame.
        /// </summary>
        private static readonly Color Muted = new Color(0.66f, 0.6f, 0.52f);
        private static readonly Color Text = new Color(0.93f, 0.89f, 0.8f);
        private static readonly Color Bronze = new Color(0.62f, 0.46f, 0.22f);
        private static readonly Color BronzeDim = new Color(0.36f, 0.27f, 0.15f);
        private static readonly Color Outline = new Color(0.04f, 0.03f, 0.02f);

        /// <summary>
        /// Their order here sets both the listing order on the mutations page and the order of
        /// names in TitleNote.
        /// </summary>
        private static readonly string[] Uniques = { "immortal", "loyal", "mimic", "golden" };
        /// <summary>
        /// One colour per element, matched by index to the first five entries of
        /// ElementalEffect.All.
        /// </summary>
        private static readonly string[] ElemHex = { "#E6722A", "#4DC7FF", "#FFFBF0", "#85BD4D", "#A89EEB" };

        /// <summary>
        /// Static and shared by every instance. BuildStyles fills them once per process; a non-null
        /// _panel means they are all built.
        /// </summary>
        private static GUIStyle _subWrap, _cell, _cellMuted, _cellHead;
        private static GUIStyle _panel, _title, _sub, _tab, _tabOn, _row, _rowUnique;
        private static GUIStyle _name, _nameMuted, _nameUnique, _desc, _note, _small;
        private static GUIStyle _close, _pick1, _pick1On, _toggle, _heading, _line, _gem;
        private static GUIStyle _search, _legendSub;
        private static Texture2D _texPanel, _texRow, _texRowU, _texOn, _texOff, _texHover;
        private static Texture2D _texLine, _texGem, _texDim, _texBar, _texThumb;
        private static GUISkin _skin;
        private static Font _fTitle, _fBody, _fBold;
        /// <summary>
        /// _osLooked makes the system-font lookup run at most once, even when it found nothing and
        /// _osFont stays null.
        /// </summary>
        private static Font _osFont;
        private static bool _osLooked;
        private static bool _fontNoted;
        /// <summary>
        /// The Loc.Revision whose fonts are applied; -1 makes the first EnsureFonts call do the
        /// work.
        /// </summary>
        private static int _fontsFor = -1;
        /// <summary>
        /// Each style's font and font style as they were before any system font was put in,
        /// captured on first visit so a later language can restore them.
        /// </summary>
        private static readonly Dictionary<GUIStyle, Font> _origFont = new Dictionary<GUIStyle, Font>();
        private static readonly Dictionary<GUIStyle, FontStyle> _origStyle = new Dictionary<GUIStyle, FontStyle>();

        /// <summary>
        /// Point filtering and clamping keep the hard pixel edges of these small tiles when the GUI
        /// stretches them. HideAndDontSave keeps them out of the scene and out of scene unloads.
        /// </summary>
        private static Texture2D Make(int w, int h)
        {
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Point;
            return tex;
        }

        /// <summary>
        /// A 1x1 texture that GUI drawing stretches into a flat fill.
        /// </summary>
        private static Texture2D Solid(Color c)
        {
            Texture2D tex = Make(1, 1);
            tex.SetPixel(0, 0, c);
            tex.Apply();
            return tex;
        }

        // A framed tile: dark outline, an edge band, a second outline, then a vertical gradient;
        // optionally a small gold stud near each corner.
        private static Texture2D Frame(int size, Color top, Color bottom, Color edge, int edgeW, bool corners)
        {
            // dist is the pixel's distance to the nearest edge. With size 16 and edgeW 1: dist 0
            // is outline, dist 1 edge colour, dist 2 outline again, and everything inside is the
            // gradient.
            Texture2D tex = Make(size, size);
            Color[] px = new Color[size * size];
            // The stud centre sits four pixels inside the edge band; for the 32-pixel panel with
            // edgeW 2 that is pixel 6 from each side.
            int studAt = edgeW + 4;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    int dist = Mathf.Min(Mathf.Min(x, y), Mathf.Min(size - 1 - x, size - 1 - y));
                    Color c;
                    if (dist == 0) c = Outline;
                    else if (dist <= edgeW) c = edge;
                    else if (dist == edgeW + 1) c = Outline;
                    else c = Color.Lerp(bottom, top, (float)y / (size - 1));
                    if (corners)
                    {
                        // Mirroring x and y puts one stud in each corner. The Manhattan radius of
                        // 2 makes each stud a 13-pixel diamond overwriting whatever colour was
                        // chosen above.
                        int cx = Mathf.Min(x, size - 1 - x);
                        int cy = Mathf.Min(y, size - 1 - y);
                        if (Mathf.Abs(cx - studAt) + Mathf.Abs(cy - studAt) <= 2) c = Gold;
                    }
                    px[y * size + x] = c;
                }
            }
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }

        private static Texture2D Diamond(int size)
        {
            Texture2D tex = Make(size, size);
            Color[] px = new Color[size * size];
            // For size 13, half is 6. Pixels whose Manhattan distance from the centre is 5 or 6
            // form the bronze rim, closer ones are gold, and those beyond 6 are fully transparent.
            float half = (size - 1) / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Mathf.Abs(x - half) + Mathf.Abs(y - half);
                    px[y * size + x] = dist <= half ? (dist >= half - 1.5f ? Bronze : Gold) : new Color(0f, 0f, 0f, 0f);
                }
            }
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }

        // An exact name match wins; otherwise the first font whose name contains the part.
        private static Font FindFont(string part)
        {
            // Searches every loaded Font object, so only fonts already in memory are found. Any
            // exception during the search yields null, and callers chain fallbacks with ??.
            try
            {
                Font partial = null;
                foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
                {
                    if (f == null || f.name == null) continue;
                    // An exact case-insensitive name match returns at once; otherwise the first
                    // partial match in enumeration order is kept.
                    if (string.Equals(f.name, part, StringComparison.OrdinalIgnoreCase)) return f;
                    if (partial == null && f.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0) partial = f;
                }
                return partial;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// A found font is used with FontStyle.Normal because the bold and title fonts carry their
        /// own weight. Only without a font does the fallback style, such as Bold, apply to the
        /// skin's default font.
        /// </summary>
        private static void Face(GUIStyle s, Font f, FontStyle fallback)
        {
            if (f != null)
            {
                s.font = f;
                s.fontStyle = FontStyle.Normal;
                return;
            }
            s.fontStyle = fallback;
        }

        private static IEnumerable<GUIStyle> AllStyles()
        {
            // Only static GUIStyle fields are visited, so instance styles such as _noteWrap and
            // _noteLine are never re-fonted here. A field still null at the time is skipped.
            foreach (FieldInfo field in typeof(CompendiumWindow).GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static))
            {
                if (field.FieldType != typeof(GUIStyle)) continue;
                GUIStyle s = field.GetValue(null) as GUIStyle;
                if (s != null) yield return s;
            }
        }

        // Does the font miss any non-ASCII letter the current language uses? The book's own
        // symbols (· » ▲ ▼) are not counted.
        private static bool LacksLetters(Font font)
        {
            // A missing font counts as not lacking anything, so no system font is sought when the
            // game's body font was never found.
            if (font == null) return false;
            HashSet<char> seen = new HashSet<char>();
            foreach (KeyValuePair<string, string> entry in Loc.All)
            {
                // Every localized entry is formatted with eight sample arguments, and its key
                // passed back through Loc.T, so the checked text is what the book actually shows.
                string text = Loc.T(entry.Key, "1", "2", "3", "4", "5", "6", "7", "8");
                for (int i = 0; i < text.Length; i++)
                {
                    char ch = text[i];
                    // seen.Add makes each non-ASCII character cost at most one HasCharacter call
                    // across all entries. The first character the font cannot draw ends the scan
                    // with true.
                    if (ch >= 128 && ch != '·' && ch != '»' && ch != '▲' && ch != '▼'
                        && seen.Add(ch) && !font.HasCharacter(ch)) return true;
                }
            }
            return false;
        }

        private static Font OsFont()
        {
            // Cached after the first call, whether or not a font was created.
            if (_osLooked) return _osFont;
            _osLooked = true;
            try
            {
                string[] wanted =
                {
                    "Noto Sans CJK SC", "Noto Sans CJK JP", "Noto Sans CJK KR", "Microsoft YaHei UI", "Microsoft YaHei",
                    "Yu Gothic UI", "Malgun Gothic", "PingFang SC", "Hiragino Sans", "Noto Sans", "Segoe UI",
                    "Arial Unicode MS", "DejaVu Sans", "Arial"
                };
                // Only installed families are kept, in the preference order of the wanted list.
                // Passing all of them to CreateDynamicFontFromOSFont lets later ones fill glyphs
                // the first lacks.
                HashSet<string> installed = new HashSet<string>(Font.GetOSInstalledFontNames(), StringComparer.OrdinalIgnoreCase);
                List<string> names = new List<string>();
                foreach (string name in wanted)
                    if (installed.Contains(name)) names.Add(name);
                // With none of the families installed, _osFont stays null and every style keeps
                // its original font.
                if (names.Count > 0) _osFont = Font.CreateDynamicFontFromOSFont(names.ToArray(), 16);
            }
            catch (Exception ex) { Safe.Err("Compendium OS font", ex); }
            return _osFont;
        }

        // Once per language: if the game's body font cannot draw this language, every style
        // switches to an installed system font (bold where it was bold); otherwise the originals
        // come back.
        private static void EnsureFonts()
        {
            // Runs once per language revision; OnGUI calls it every frame, so the work is skipped
            // until the language changes.
            if (_fontsFor == Loc.Revision) return;
            _fontsFor = Loc.Revision;
            try
            {
                // A system font is sought only when the game's body font misses a letter of the
                // current language.
                Font os = LacksLetters(_fBody) ? OsFont() : null;
                foreach (GUIStyle s in AllStyles())
                {
                    // The first visit to a style records its original font and style. A style
                    // created later, such as _legendSub, is captured when it is first visited.
                    if (!_origFont.ContainsKey(s))
                    {
                        _origFont[s] = s.font;
                        _origStyle[s] = s.fontStyle;
                    }
                    if (os != null)
                    {
                        Font orig = _origFont[s];
                        // Face gave bold-font and title-font styles FontStyle.Normal, so their
                        // original font is also checked. That way the system font is drawn bold
                        // where the game font was bold.
                        bool bold = _origStyle[s] == FontStyle.Bold || (orig != null && (orig == _fBold || orig == _fTitle));
                        s.font = os;
                        s.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
                    }
                    else
                    {
                        // With a capable game font, every visited style goes back to its captured
                        // originals, undoing a switch made for an earlier language.
                        s.font = _origFont[s];
                        s.fontStyle = _origStyle[s];
                    }
                }
                // The note is logged once per process, not once per language change.
                if (os != null && !_fontNoted)
                {
                    _fontNoted = true;
                    Plugin.Log.LogInfo("Compendium: the game's font lacks some letters of this language; using the computer's own fonts for the book");
                }
            }
            catch (Exception ex) { Safe.Err("Compendium fonts", ex); }
        }

        private static void BuildStyles()
        {
            // GUI.skin is only usable inside OnGUI, so this must be called from there; OnGUI does
            // so before anything is drawn.
            if (_panel != null) return;

            // Each font falls back to a looser name match, and the bold font falls back to the
            // body font. A font that is still null makes Face use a FontStyle on the skin's
            // default font instead.
            _fTitle = FindFont("Norsebold") ?? FindFont("Norse");
            _fBody = FindFont("AveriaSerifLibre-Regular") ?? FindFont("AveriaSerifLibre") ?? FindFont("Averia");
            _fBold = FindFont("AveriaSerifLibre-Bold") ?? _fBody;

            // The panel tile is 32 pixels with a two-pixel edge and corner studs. Rows, tabs and
            // buttons use 16-pixel tiles with a one-pixel edge; the focused, hovered and pressed
            // states differ only in colours.
            _texPanel = Frame(32, new Color(0.15f, 0.11f, 0.08f, 0.98f), new Color(0.08f, 0.06f, 0.045f, 0.98f), Bronze, 2, true);
            _texRow = Frame(16, new Color(0.2f, 0.15f, 0.11f, 0.97f), new Color(0.13f, 0.1f, 0.075f, 0.97f), BronzeDim, 1, false);
            _texRowU = Frame(16, new Color(0.28f, 0.17f, 0.11f, 0.98f), new Color(0.17f, 0.1f, 0.07f, 0.98f), Bronze, 1, false);
            _texOff = Frame(16, new Color(0.25f, 0.19f, 0.13f, 1f), new Color(0.16f, 0.12f, 0.085f, 1f), BronzeDim, 1, false);
            _texHover = Frame(16, new Color(0.36f, 0.26f, 0.16f, 1f), new Color(0.24f, 0.17f, 0.1f, 1f), Bronze, 1, false);
            _texOn = Frame(16, new Color(0.5f, 0.16f, 0.15f, 1f), new Color(0.32f, 0.09f, 0.09f, 1f), Gold, 1, false);
            _texLine = Solid(Bronze);
            _texGem = Diamond(13);
            _texDim = Solid(new Color(0f, 0f, 0f, 0.6f));
            _texBar = Frame(8, new Color(0.07f, 0.05f, 0.04f, 1f), new Color(0.07f, 0.05f, 0.04f, 1f), BronzeDim, 1, false);
            _texThumb = Frame(8, new Color(0.7f, 0.52f, 0.26f, 1f), new Color(0.45f, 0.32f, 0.16f, 1f), Outline, 1, false);

            // A 14-pixel border keeps each corner, studs included since they reach at most pixel
            // 8, unstretched while the middle of the tile is scaled.
            _panel = new GUIStyle(GUI.skin.box) { padding = new RectOffset(22, 22, 18, 18), border = new RectOffset(14, 14, 14, 14) };
            _panel.normal.background = _texPanel;

            _title = new GUIStyle(GUI.skin.label) { fontSize = 30, alignment = TextAnchor.MiddleLeft };
            Face(_title, _fTitle, FontStyle.Bold);
            _title.normal.textColor = Gold;

            _sub = new GUIStyle(GUI.skin.label) { fontSize = 14, alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip };
            _subWrap = new GUIStyle(_sub) { wordWrap = true, alignment = TextAnchor.UpperLeft };
            Face(_sub, _fBody, FontStyle.Normal);
            Face(_subWrap, _fBody, FontStyle.Normal);
            _sub.normal.textColor = Muted;
            _subWrap.normal.textColor = Muted;

            // A 6-pixel border on the 16-pixel tile keeps its outline, edge and inner outline
            // crisp while the button stretches.
            _tab = new GUIStyle(GUI.skin.button)
            {
                fontSize = 17, alignment = TextAnchor.MiddleCenter,
                margin = new RectOffset(0, 6, 0, 0), border = new RectOffset(6, 6, 6, 6)
            };
            Face(_tab, _fTitle, FontStyle.Bold);
            _tab.normal.background = _texOff;
            _tab.hover.background = _texHover;
            _tab.active.background = _texOn;
            _tab.normal.textColor = Text;
            _tab.hover.textColor = Gold;
            _tab.active.textColor = Gold;
            // The selected tab shows the pressed background in its normal and hover states, so it
            // stays lit without being held.
            _tabOn = new GUIStyle(_tab);
            _tabOn.normal.background = _texOn;
            _tabOn.hover.background = _texOn;
            _tabOn.normal.textColor = Gold;
            _tabOn.hover.textColor = Gold;

            _row = new GUIStyle(GUI.skin.box)
            {
                padding = new RectOffset(14, 14, 8, 9), margin = new RectOffset(0, 4, 0, 6), border = new RectOffset(6, 6, 6, 6)
            };
            _row.normal.background = _texRow;
            _rowUnique = new GUIStyle(_row);
            _rowUnique.normal.background = _texRowU;

            _name = new GUIStyle(GUI.skin.label) { fontSize = 20, richText = true, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            Face(_name, _fBold, FontStyle.Bold);
            _name.normal.textColor = Text;
            _nameMuted = new GUIStyle(_name);
            _nameMuted.normal.textColor = Muted;
            _nameUnique = new GUIStyle(_name);
            _nameUnique.normal.textColor = Gold;

            _desc = new GUIStyle(GUI.skin.label) { fontSize = 16, wordWrap = true, richText = true, alignment = TextAnchor.UpperLeft };
            Face(_desc, _fBody, FontStyle.Normal);
            _desc.normal.textColor = Text;

            _note = new GUIStyle(GUI.skin.label) { fontSize = 16, richText = true, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            Face(_note, _fBody, FontStyle.Normal);
            _note.normal.textColor = Muted;

            _small = new GUIStyle(GUI.skin.label) { fontSize = 14, richText = true, alignment = TextAnchor.MiddleRight, wordWrap = false };
            Face(_small, _fBody, FontStyle.Normal);
            _small.normal.textColor = Muted;

            _cell = new GUIStyle(GUI.skin.label) { fontSize = 17, alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip };
            Face(_cell, _fBold, FontStyle.Bold);
            _cell.normal.textColor = Gold;
            _cellMuted = new GUIStyle(_cell);
            _cellMuted.normal.textColor = Muted;
            // Rich text is turned on so the element names can carry their colour tags.
            _cellHead = new GUIStyle(_cell) { richText = true };
            // Built lazily by ElementLegend on first use.
            _legendSub = null;

            _heading = new GUIStyle(GUI.skin.label) { fontSize = 18, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            Face(_heading, _fBold, FontStyle.Bold);
            _heading.normal.textColor = Gold;

            _close = new GUIStyle(_tab) { fontSize = 18, margin = new RectOffset(0, 0, 0, 0) };

            _pick1 = new GUIStyle(GUI.skin.button)
            {
                fontSize = 17, alignment = TextAnchor.MiddleLeft, richText = true,
                padding = new RectOffset(12, 8, 4, 4), margin = new RectOffset(0, 6, 0, 4), border = new RectOffset(6, 6, 6, 6)
            };
            Face(_pick1, _fBold, FontStyle.Bold);
            _pick1.normal.background = _texOff;
            _pick1.hover.background = _texHover;
            _pick1.active.background = _texOn;
            _pick1.normal.textColor = Text;
            _pick1.hover.textColor = Gold;
            _pick1.active.textColor = Gold;
            _pick1On = new GUIStyle(_pick1);
            _pick1On.normal.background = _texOn;
            _pick1On.hover.background = _texOn;
            _pick1On.normal.textColor = Gold;
            _pick1On.hover.textColor = Gold;

            _search = new GUIStyle(GUI.skin.textField)
            {
                fontSize = 16, alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(8, 8, 4, 4), margin = new RectOffset(0, 6, 0, 0)
            };
            _search.normal.textColor = Text;
            _search.focused.textColor = Gold;
            _search.hover.textColor = Text;

            // Toggles use the on-states when their value is true; these make the advanced toggle
            // look like a selected tab.
            _toggle = new GUIStyle(_tab) { fontSize = 15, margin = new RectOffset(0, 0, 0, 0) };
            _toggle.onNormal.background = _texOn;
            _toggle.onHover.background = _texOn;
            _toggle.onActive.background = _texOn;
            _toggle.onNormal.textColor = Gold;
            _toggle.onHover.textColor = Gold;
            _toggle.onActive.textColor = Gold;

            // Bare styles whose only job is to paint the divider line and gem backgrounds.
            _line = new GUIStyle { margin = new RectOffset(0, 0, 5, 0), padding = new RectOffset(0, 0, 0, 0) };
            _line.normal.background = _texLine;
            _gem = new GUIStyle { margin = new RectOffset(8, 8, 0, 0), padding = new RectOffset(0, 0, 0, 0) };
            _gem.normal.background = _texGem;

            // A copy of the current skin with bronze scrollbars. OnGUI installs it only while
            // drawing and restores the previous skin in a finally block.
            _skin = Instantiate(GUI.skin);
            _skin.hideFlags = HideFlags.HideAndDontSave;
            _skin.verticalScrollbar.normal.background = _texBar;
            _skin.verticalScrollbar.border = new RectOffset(2, 2, 2, 2);
            _skin.verticalScrollbar.fixedWidth = 14f;
            _skin.verticalScrollbarThumb.normal.background = _texThumb;
            _skin.verticalScrollbarThumb.hover.background = _texThumb;
            _skin.verticalScrollbarThumb.active.background = _texThumb;
            _skin.verticalScrollbarThumb.border = new RectOffset(3, 3, 3, 3);
            _skin.verticalScrollbarThumb.fixedWidth = 14f;
        }

        // A mutation's name in its glyph group's colour; one without a group colour reads in tier 1.
        private static string MutName(string id, string label)
        {
            // The elemental mutation always goes through GlyphGroups.Coloured, even when its group
            // has no colour of its own.
            if (id != "elemental" && GlyphGroups.ColourHex(GlyphGroups.Of(id)) == null) return Tier(1, label);
            return GlyphGroups.Coloured(id, label);
        }

        private static string Tier(int n, string text)
        {
            // Without a colour for the tier, the text is returned unchanged.
            string hex = NameColor.ColourFor(n);
            return hex != null ? "<color=" + hex + ">" + text + "</color>" : text;
        }

        /// <summary>
        /// False whenever the configuration entry does not exist.
        /// </summary>
        private bool Advanced { get { return Plugin.CompendiumAdvanced != null && Plugin.CompendiumAdvanced.Value; } }

        private static string Clock(long seconds)
        {
            // Without the environment manager the day cannot be worked out, so a localized
            // placeholder is shown instead.
            EnvMan env = EnvMan.instance;
            if (env == null) return Loc.T("cmp_day_unknown");
            return CompendiumRules.ClockText(seconds, env.GetDay(seconds), env.m_dayLengthSec);
        }

        // ---- the gamepad ----

        private struct PadItem
        {
            /// <summary>
            /// key identifies one pad-aware control across frames. row groups controls for up and
            /// down moves: 0 is the header, 1 the tabs, 2 the search, 3 the sort and size buttons,
            /// 4 to 8 the stacked sorts, and 10 upwards the pair selection list.
            /// </summary>
            public string key;
            public int row;
        }

        /// <summary>
        /// _grid is the list navigated between draws. _gridNext collects the current layout pass
        /// and replaces _grid when that pass ends.
        /// </summary>
        private readonly List<PadItem> _grid = new List<PadItem>();
        private readonly List<PadItem> _gridNext = new List<PadItem>();
        private bool _padOn;
        /// <summary>
        /// Set by a gamepad A press. The first focused PadBtn, PadToggle or search field in the
        /// next layout pass consumes it, and OnGUI clears any unconsumed press after that pass.
        /// </summary>
        private bool _padConfirm;
        private string _focus;
        /// <summary>
        /// Target scroll offset for the selection list, requested during repaint and applied in the
        /// next ApplyPending, clamped at 0.
        /// </summary>
        private float? _pendSelY;
        /// <summary>
        /// Viewport height of the selection list, set by DrawPairs. PadNote uses it to decide
        /// whether the focused entry is out of view.
        /// </summary>
        private float _selViewH = 200f;
        private static Texture2D _texFocus;

        private static bool Down(string button)
        {
            // Any exception from the game's input layer counts as not pressed.
            try { return ZInput.GetButtonDown(button); }
            catch (Exception) { return false; }
        }

        private static bool PadActive()
        {
            try { return ZInput.IsGamepadActive(); }
            catch (Exception) { return false; }
        }

        // Records the last drawn control under its key (layout pass) and frames it when focused
        // (repaint pass); a focused entry of the selection list is scrolled into view.
        private void PadNote(string key, int row)
        {
            // Must be called right after drawing its control, because the repaint branch frames
            // whatever GUILayoutUtility.GetLastRect returns.
            EventType type = Event.current.type;
            if (type == EventType.Layout)
            {
                _gridNext.Add(new PadItem { key = key, row = row });
                return;
            }
            if (type == EventType.Repaint && _padOn && key == _focus)
            {
                Rect r = GUILayoutUtility.GetLastRect();
                DrawFocus(r);
                if (key.StartsWith("pick:", StringComparison.Ordinal))
                {
                    // An entry above the view is scrolled to sit 4 pixels below its top. With a
                    // view height of 300, a scroll of 0 and an entry spanning 320 to 354, the
                    // second branch asks for 354 - 300 + 4 = 58.
                    if (r.y < _scrollSel.y) { _pendSelY = r.y - 4f; return; }
                    if (r.yMax > _scrollSel.y + _selViewH) _pendSelY = r.yMax - _selViewH + 4f;
                }
            }
        }

        private void DrawFocus(Rect r)
        {
            if (_texFocus == null)
            {
                _texFocus = new Texture2D(1, 1);
                _texFocus.SetPixel(0, 0, new Color(1f, 0.82f, 0.3f, 1f));
                _texFocus.Apply();
                _texFocus.hideFlags = HideFlags.HideAndDontSave;
            }
            // Four 2-pixel bars drawn just outside the control's rectangle, so the frame never
            // covers the control's own pixels.
            GUI.DrawTexture(new Rect(r.x - 2, r.y - 2, r.width + 4, 2), _texFocus);
            GUI.DrawTexture(new Rect(r.x - 2, r.yMax, r.width + 4, 2), _texFocus);
            GUI.DrawTexture(new Rect(r.x - 2, r.y, 2, r.height), _texFocus);
            GUI.DrawTexture(new Rect(r.xMax, r.y, 2, r.height), _texFocus);
        }

        private bool PadBtn(string key, int row, string label, GUIStyle style, params GUILayoutOption[] options)
        {
            // A mouse click and a gamepad confirm both count as a press. The pad flag is consumed
            // so that only one control acts on it.
            bool pressed = GUILayout.Button(label, style, options);
            PadNote(key, row);
            if (!pressed && _padConfirm && _focus == key)
            {
                pressed = true;
                _padConfirm = false;
            }
            return pressed;
        }

        private bool PadToggle(string key, int row, bool value, string label, GUIStyle style, params GUILayoutOption[] options)
        {
            bool result = GUILayout.Toggle(value, label, style, options);
            PadNote(key, row);
            // A gamepad confirm flips the value only when the mouse did not already change it this
            // pass.
            if (result == value && _padConfirm && _focus == key)
            {
                result = !value;
                _padConfirm = false;
            }
            return result;
        }

        private int GridIndex(string key)
        {
            // A linear search is used; a null or absent key gives -1, which makes PadUpdate choose
            // a fallback focus.
            if (key == null) return -1;
            for (int i = 0; i < _grid.Count; i++)
                if (_grid[i].key == key) return i;
            return -1;
        }

        private string FallbackFocus()
        {
            // When the sort list closes, a focused sort option falls back to the sort button.
            // Otherwise focus goes to the current page's tab, then to the first recorded control,
            // or to null when nothing was recorded.
            if (_focus != null && _focus.StartsWith("sort:", StringComparison.Ordinal) && GridIndex("sort") >= 0) return "sort";
            string tab = "tab:" + _page.ToString();
            if (GridIndex(tab) >= 0) return tab;
            return _grid.Count > 0 ? _grid[0].key : null;
        }

        // Left/right stay within the row; up/down go to the nearest row that way, keeping the
        // column where it exists and otherwise landing on that row's last item.
        private void PadMove(int idx, int dx, int dy)
        {
            // The grid is in draw order, so a row's items are contiguous and left and right simply
            // step to the neighbouring index. Moving past a row's end does not wrap.
            int row = _grid[idx].row;
            if (dx != 0)
            {
                int next = idx + dx;
                if (next >= 0 && next < _grid.Count && _grid[next].row == row) _focus = _grid[next].key;
                return;
            }
            // The column is the count of same-row items before this one. From the third tab
            // (column 2), moving up to row 0, which holds only the toggle and the X, lands on the
            // X as that row's last item.
            int column = 0;
            for (int i = idx - 1; i >= 0 && _grid[i].row == row; i--) column++;
            // The target is the nearest row number in the chosen direction, so gaps such as a
            // missing search row or filtered pick rows are skipped. No such row means no move.
            int target = dy > 0 ? int.MaxValue : int.MinValue;
            foreach (PadItem item in _grid)
            {
                if (dy > 0 && item.row > row && item.row < target) target = item.row;
                if (dy < 0 && item.row < row && item.row > target) target = item.row;
            }
            if (target == int.MaxValue || target == int.MinValue) return;
            int seen = 0;
            string lastKey = null;
            foreach (PadItem item in _grid)
            {
                if (item.row != target) continue;
                lastKey = item.key;
                if (seen == column) { _focus = item.key; return; }
                seen++;
            }
            if (lastKey != null) _focus = lastKey;
        }

        private void PadStepPage(int dir)
        {
            // The order matches the tab bar, including the rule that Elemental appears only while
            // _elemP is above zero.
            List<Page> pages = new List<Page> { Page.Mutations, Page.Pairs };
            if (_elemP > 0) pages.Add(Page.Elemental);
            pages.Add(Page.Combos);
            int at = pages.IndexOf(_page);
            // A current page missing from the list, such as Elemental after it was hidden, is
            // treated as the first page.
            if (at < 0) at = 0;
            // Adding Count before the modulo keeps the index non-negative: with four pages,
            // stepping back from Mutations gives (0 - 1 + 4) % 4 = 3, which is Combos.
            Page next = pages[(at + dir + pages.Count) % pages.Count];
            _pendPage = next;
            _focus = "tab:" + next.ToString();
        }

        private void PadUpdate()
        {
            // The pad flag is refreshed every frame, so focus frames and the hint disappear as
            // soon as the gamepad stops being the active device.
            _padOn = PadActive();
            if (!_padOn || _grid.Count == 0) return;
            int idx = GridIndex(_focus);
            if (idx < 0)
            {
                _focus = FallbackFocus();
                idx = GridIndex(_focus);
                if (idx < 0) return;
            }
            bool up = Down("JoyDPadUp") || Down("JoyLStickUp");
            bool down = Down("JoyDPadDown") || Down("JoyLStickDown");
            bool left = Down("JoyDPadLeft") || Down("JoyLStickLeft");
            bool right = Down("JoyDPadRight") || Down("JoyLStickRight");
            // Only one direction is taken per frame, checked in the order up, down, left, right.
            if (up) PadMove(idx, 0, -1);
            else if (down) PadMove(idx, 0, 1);
            else if (left) PadMove(idx, -1, 0);
            else if (right) PadMove(idx, 1, 0);

            if (Down("JoyButtonA")) _padConfirm = true;
            if (Down("JoyTabLeft")) PadStepPage(-1);
            else if (Down("JoyTabRight")) PadStepPage(1);

            // A 0.25 dead zone ignores stick drift. Unscaled time keeps the speed at 900 units per
            // second even while game time is scaled, and only the lower bound of 0 is clamped
            // here.
            float stick = 0f;
            try { stick = ZInput.GetJoyRightStickY(); }
            catch (Exception) { }
            if (Mathf.Abs(stick) > 0.25f)
                _scroll.y = Mathf.Max(0f, _scroll.y + stick * 900f * Time.unscaledDeltaTime);
        }

        private void Update()
        {
            if (!_open) return;
            Player player = Player.m_localPlayer;
            // The book closes itself instead of drawing for a missing or dead player or an
            // unloaded configuration.
            if (player == null || player.IsDead() || Plugin.Cfg == null)
            {
                _open = false;
                return;
            }
            // While the game's text input is open, and shortly after it closes, neither close keys
            // nor pad input reach the book.
            if (TextBusy()) return;
            // not on the frame that opened the book, so the opening key press does not close it
            if (Time.frameCount > _openedFrame && (Input.GetKeyDown(KeyCode.Escape) || GamepadBack()))
                _open = false;
            if (_open) PadUpdate();
        }

        private static bool GamepadBack()
        {
            // The B and menu buttons close the book only while the gamepad is the active device;
            // any input error counts as not pressed.
            try { return ZInput.IsGamepadActive() && (ZInput.GetButtonDown("JoyButtonB") || ZInput.GetButtonDown("JoyMenu")); }
            catch { return false; }
        }

        private void LateUpdate()
        {
            // Re-applied every frame because other code may lock or hide the cursor again during
            // Update.
            if (_open) ShowCursor();
        }

        private void RefreshCounts(MutationConfig cfg)
        {
            // The four counts depend only on the configuration, so they are recomputed only when
            // its hash changes.
            if (_countsFor == cfg.Hash) return;
            _countsFor = cfg.Hash;
            _possible2 = CompendiumRules.CountPossible(cfg, 2);
            _possible3 = CompendiumRules.CountPossible(cfg, 3);
            _possible4 = CompendiumRules.CountPossible(cfg, 4);
            _possible5 = CompendiumRules.CountPossible(cfg, 5);
        }

        private void ResetCaches()
        {
            // Nulls and -1 values mismatch any real key, so the next OnGUI rebuilds every cache;
            // queued clicks are dropped as well.
            _kBook = null;
            _kHash = null;
            _kRev = _kLoc = -1;
            _countsFor = null;
            _rows = null;
            _rowsFor = null;
            _found = null;
            _foundFor = -1;
            _pendPage = null;
            _pendPick = null;
            _pendSize = 0;
            _pendAdv = null;
            _pendSort = -1;
            _kSort = -1;
            _pendOpen = null;
            _sortOpen = false;
            _comboFirst = _comboLast = 0;     // the next draw recounts
        }

        // Changes a click asks for - the page, the selected mutation, the size, the sort and
        // the advanced view - are applied at the start of the next layout pass, so layout and
        // repaint of one frame always draw the same controls.
        private Page? _pendPage;
        /// <summary>
        /// Each of these is applied and cleared in ApplyPending. A null, 0 or -1 value means
        /// nothing is queued.
        /// </summary>
        private string _pendPick;
        private int _pendSize;
        private bool? _pendAdv;
        private bool? _pendOpen;

        private void ApplyPending()
        {
            // A page change also closes the sort list and returns the content to the top.
            if (_pendPage.HasValue) { _page = _pendPage.Value; _sortOpen = false; _pendPage = null; _scroll = Vector2.zero; }
            if (_pendPick != null) { _pick = _pendPick; _pendPick = null; _scroll = Vector2.zero; }
            if (_pendSize != 0) { _size = _pendSize; _pendSize = 0; _scroll = Vector2.zero; }
            // The open state is applied before the sort, so choosing a sort closes the list even
            // when a toggle was queued in the same pass.
            if (_pendOpen.HasValue) { _sortOpen = _pendOpen.Value; _pendOpen = null; }
            if (_pendSort >= 0) { _sort = _pendSort; _pendSort = -1; _sortOpen = false; _scroll = _scrollSel = Vector2.zero; }
            if (_pendSelY.HasValue) { _scrollSel.y = Mathf.Max(0f, _pendSelY.Value); _pendSelY = null; }
            if (_pendAdv.HasValue)
            {
                // The advanced choice is written to the configuration entry itself; EnsureCaches
                // then sees the flag change and rebuilds the descriptions.
                if (Plugin.CompendiumAdvanced != null) Plugin.CompendiumAdvanced.Value = _pendAdv.Value;
                _pendAdv = null;
            }
        }

        private void EnsureCaches(MutationConfig cfg)
        {
            bool adv = Advanced;
            // Returns early when all six keys match, so a steady frame costs only these
            // comparisons.
            if (ReferenceEquals(_kBook, _book) && _kHash == cfg.Hash && _kRev == _book.Revision
                && _kAdv == adv && _kSort == _sort && _kLoc == Loc.Revision) return;
            _kBook = _book; _kHash = cfg.Hash; _kRev = _book.Revision; _kAdv = adv; _kSort = _sort; _kLoc = Loc.Revision;

            // The ids are sorted before anything else, so _pairIds and every list drawn from them
            // keep the chosen order.
            _regular = Sorted(cfg, CompendiumRules.RegularIds(cfg));
            _foundMutations = _regular.Count(_book.HasMutation);

            _pairsFound.Clear();
            _pairsPossible.Clear();
            _descCache.Clear();
            _sizeNote = null;
            HashSet<string> pairSet = new HashSet<string>(CompendiumRules.PairIds(cfg));
            _pairIds = _regular.Where(pairSet.Contains).ToArray();

            // The elemental row and the per-mutation pair counts, in one pass: only pairs that
            // are exactly possible are counted.
            _elemRows = CompendiumRules.ElementalPartners(cfg);
            // Only partners for which ExactPairPossible holds count, both as possible and as
            // found. Ids with no partners still get a 0 of 0 entry.
            _elemP = _elemF = _pairsP = _pairsF = 0;
            foreach (string id in _regular)
            {
                int f = 0, p = 0;
                foreach (string other in id == "elemental" ? _elemRows
                    : pairSet.Contains(id) ? CompendiumRules.PairPartners(cfg, id) : new string[0])
                {
                    if (!cfg.ExactPairPossible(id, other)) continue;
                    p++;
                    if (_book.HasKey(MutationConfig.PairKey(id, other))) f++;
                }
                _pairsFound[id] = f;
                _pairsPossible[id] = p;
                if (id == "elemental") { _elemF = f; _elemP = p; }
                else { _pairsF += f; _pairsP += p; }     // each pair is seen from both ends
            }
            // Every non-elemental pair was counted once from each end, so halving gives distinct
            // pairs. Mutations a and b each counting their shared pair give a total of 2, which
            // becomes 1.
            _pairsF /= 2;
            _pairsP /= 2;

            // Sizes 2 to 5 are counted, but only 3 and 4 feed _bigger; size 5 is shown through the
            // Exodia records.
            for (int size = 2; size <= 5; size++)
                _comboCount[size] = _book.CombosOfSize(size);
            _bigger = _comboCount[3] + _comboCount[4];
            _exodia = _book.Exodias();
            _exodiaSlain = _exodia.Count(e => e.slain > 0);
            // The pair rows and the combination roster are dropped so they are rebuilt from the
            // new book state.
            _rows = null;
            _found = null;
        }

        // ---- sorting ----

        private string[] Sorted(MutationConfig cfg, string[] ids)
        {
            // Sort 1 reaches the default branch: the most common, highest-weight mutations come
            // first, with ties ordered by label.
            Func<string, int> weight = id => cfg.mutations[id].weight;
            Func<string, string> lab = id => cfg.mutations[id].label;
            switch (_sort)
            {
                case 0: return GlyphGroups.Sort(ids, _book.HasMutation, weight, lab);
                // Sort 2 reverses the weights so the rarest come first.
                case 2: return ids.OrderBy(weight).ThenBy(lab, StringComparer.OrdinalIgnoreCase).ToArray();
                // Known mutations come first, in label order. Unknown ones all share an empty
                // label key, so they stay below, ordered by weight from common to rare, and do not
                // reveal their names.
                case 3: return ids.OrderBy(i => _book.HasMutation(i) ? 0 : 1).ThenBy(i => _book.HasMutation(i) ? lab(i) : "", StringComparer.OrdinalIgnoreCase)
                                  .ThenByDescending(weight).ToArray();
                // The same as sort 3 except that known labels run from Z to A. Unknown ones stay
                // at the bottom in weight order.
                case 4: return ids.OrderBy(i => _book.HasMutation(i) ? 0 : 1).ThenByDescending(i => _book.HasMutation(i) ? lab(i) : "", StringComparer.OrdinalIgnoreCase)
                                  .ThenByDescending(weight).ToArray();
                default: return ids.OrderByDescending(weight).ThenBy(lab, StringComparer.OrdinalIgnoreCase).ToArray();
            }
        }

        // Under the glyph-group sort (sort 0) and only there: a header wherever the row's group
        // changes, after a small gap.
        private void GroupHead(ref string last, string id, bool known, float width, MutationConfig cfg = null)
        {
            // In any other sort, groups would be interleaved, so no headers are drawn.
            if (_sort != 0) return;
            string glyph = GlyphGroups.RowGroup(id, known);
            if (glyph == last) return;
            // Only the first header has no gap above it, because last starts null.
            GUILayout.Space(last == null ? 0 : 4);
            last = glyph;
            GUILayout.Label(Loc.T(GlyphGroups.HeaderKey(glyph)), _heading,
                GUILayout.Width(width), GUILayout.Height(28));
            // the size group carries a note on what the size mutations mean
            if (glyph == "size" && cfg != null) SizeNote(cfg, width);
        }

        // The size note, cached until the configuration or the advanced view changes.
        private string _sizeNote;
        private bool _sizeNoteAdv;
        // wrapped styles, built once rather than per call
        private GUIStyle _noteWrap, _noteLine;

        private void SizeNote(MutationConfig cfg, float width)
        {
            bool adv = Advanced;
            // The note is rebuilt when EnsureCaches has cleared it or when the advanced view
            // changed; an empty note draws nothing.
            if (_sizeNote == null || _sizeNoteAdv != adv) { _sizeNote = CompendiumRules.SizeNote(cfg, adv); _sizeNoteAdv = adv; }
            if (_sizeNote.Length == 0) return;
            if (_noteWrap == null)
            {
                _noteWrap = new GUIStyle(_desc) { fontSize = 15 };
                _noteWrap.normal.textColor = Muted;
            }
            // The height is measured at the same width the label is given, so wrapped lines are
            // not clipped.
            float h = _noteWrap.CalcHeight(new GUIContent(_sizeNote), width - 8);
            GUILayout.Label(_sizeNote, _noteWrap, GUILayout.Width(width - 8), GUILayout.Height(h + 2));
            GUILayout.Space(4);
        }

        // The button that opens and closes the list of sorts.
        private void SortButton(float width)
        {
            // The arrow shows whether the list is open. Clicking queues the opposite state for the
            // next layout pass.
            if (PadBtn("sort", 3, Loc.T("cmp_sort", SortName(_sort)) + (_sortOpen ? "  ▲" : "  ▼"),
                _pick1, GUILayout.Width(width), GUILayout.Height(30)))
                _pendOpen = !_sortOpen;
        }

        // The sorts side by side, beside the sort button (the mutations page).
        private void SortOptionsRow(float room)
        {
            // Five buttons share the room less four 4-pixel gaps, clamped to 60 to 170 pixels
            // each. With 686 pixels of room each button is (686 - 16) / 5 = 134 pixels.
            float w = Mathf.Max(60, Mathf.Min(170, (room - 4 * (SortKeys.Length - 1)) / SortKeys.Length));
            for (int i = 0; i < SortKeys.Length; i++)
                if (PadBtn("sort:" + i.ToString(), 3, SortName(i), i == _sort ? _pick1On : _pick1,
                        GUILayout.Width(w), GUILayout.Height(30)))
                    _pendSort = i;
        }

        // The sorts stacked, in place of the selection list (the pairs page).
        private void SortList(float width)
        {
            // Each option sits on its own pad row, 4 to 8, so up and down step through them one at
            // a time.
            for (int i = 0; i < SortKeys.Length; i++)
                if (PadBtn("sort:" + i.ToString(), 4 + i, SortName(i), i == _sort ? _pick1On : _pick1, GUILayout.Width(width), GUILayout.Height(34)))
                    _pendSort = i;
        }

        // ---- the first-roll odds ----
        //
        // A mutation's weight over the enabled mutations' total weight. A size mutation also
        // appears through the size roll: the chance that the first roll was not a size, times
        // the size chance, times this size's share of the enabled size weight.
        private string SpawnPct(MutationConfig cfg, string id)
        {
            // The total covers only enabled mutations with positive weight. A zero total or a zero
            // own weight yields the localized never-rolled text.
            int total = 0;
            foreach (string other in cfg.OrderedIds)
            {
                MutationDef o = cfg.mutations[other];
                if (o.enabled && o.weight > 0) total += o.weight;
            }
            if (total <= 0 || cfg.mutations[id].weight <= 0) return Loc.T("cmp_never_rolled");

            // The own weight is used whether or not the mutation is enabled.
            double frac = cfg.mutations[id].weight * 1.0 / total;
            string word = Loc.T("cmp_of_first_rolls");
            if (MutationConfig.IsSize(id))
            {
                int sizeTotal = 0;
                foreach (string other in cfg.OrderedIds)
                {
                    MutationDef o = cfg.mutations[other];
                    if (o.enabled && o.weight > 0 && MutationConfig.IsSize(other))
                        sizeTotal += o.weight;
                }
                // With a total of 100, this size at weight 10, enabled sizes summing to 30 and a
                // size chance of 0.2: 0.1 + (1 - 0.3) * 0.2 * 10 / 30 = 0.1467, which shows as
                // 14.7%.
                frac += (1.0 - sizeTotal * 1.0 / total) * cfg.spawnChance.sizeChance
                    * cfg.mutations[id].weight / sizeTotal;
                word = Loc.T("cmp_of_mutated");
            }
            return (frac * 100).ToString("0.#", CultureInfo.InvariantCulture) + "% " + word;
        }

        // A row's description, memoised per mutation; cleared whenever the caches rebuild.
        private string DescOf(MutationConfig cfg, string id)
        {
            // Descriptions depend on the advanced view, which is one of the cache keys, so a
            // toggle clears the memo.
            if (!_descCache.TryGetValue(id, out string d))
                _descCache[id] = d = CompendiumRules.Describe(cfg, id, Advanced);
            return d;
        }

        // ---- drawing ----

        // How many combinations of a size are possible under the current configuration.
        private int Possible(int n)
        {
            // Any size other than 2, 3 or 4 returns the size-5 count.
            return n == 4 ? _possible4 : n == 3 ? _possible3 : n == 2 ? _possible2 : _possible5;
        }

        private void OnGUI()
        {
            if (!_open) return;

            // While the game's text input is up, the book draws nothing.
            if (TextInputOpen()) return;

            // NameBook.View supplies the configuration used for all drawing; with it or the book
            // missing, nothing is drawn.
            MutationConfig cfg = NameBook.View(Plugin.Cfg);
            if (cfg == null || _book == null) return;

            // Styles come first, since fonts and every drawer below depend on them.
            BuildStyles();
            EnsureFonts();
            // Queued changes are applied only at the start of a layout pass, so the layout and
            // repaint passes that follow draw the same set of controls.
            if (Event.current.type == EventType.Layout)
                ApplyPending();
            RefreshCounts(cfg);
            EnsureCaches(cfg);

            // A fixed *virtual* canvas scaled to whatever the screen is.
            float virtW = 1000, virtH = 720;
            // The content is designed for a 1000 by 720 canvas and scaled by the GUI matrix. The
            // scale takes the screen size, the game's UI scale and the book's own text-scale
            // setting.
            float scale = LayoutRules.CompendiumScale(Screen.width, Screen.height, GameGuiScale(),
                Plugin.CompendiumTextScale != null ? Plugin.CompendiumTextScale.Value : 1f);
            Matrix4x4 prevMatrix = GUI.matrix;
            GUISkin prevSkin = GUI.skin;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));

            // cw and ch are the screen size in canvas units. The panel keeps a 20-unit margin on
            // each side and is centred: at 1920 by 1080 with a scale of 1.5, cw is 1280, ch is
            // 720, the panel is 1000 by 680 and sits at (140, 20).
            float cw = Screen.width / scale, ch = Screen.height / scale;
            float w = Mathf.Min(virtW, cw - 40);
            float h = Mathf.Min(virtH, ch - 40);
            Rect rect = new Rect((cw - w) / 2, (ch - h) / 2, w, h);
            // The finally blocks restore the matrix and skin, and close the area, even when a
            // drawer throws, so the game's own GUI is not left scaled.
            try
            {
                GUI.DrawTexture(new Rect(0, 0, cw, ch), _texDim);
                if (_skin != null) GUI.skin = _skin;
                GUILayout.BeginArea(rect, _panel);
                try
                {
                    // The inner size removes the panel style's padding of 22 pixels horizontally
                    // and 18 vertically.
                    Draw(cfg, w - 22 * 2, h - 18 * 2);
                }
                finally
                {
                    GUILayout.EndArea();
                }

                // The gamepad grid noted during this layout pass becomes the one navigated.
                if (Event.current.type == EventType.Layout)
                {
                    // The pad grid recorded in this layout pass becomes the navigated one, and an
                    // A press no control consumed is dropped rather than kept for a later frame.
                    _padConfirm = false;
                    _grid.Clear();
                    _grid.AddRange(_gridNext);
                    _gridNext.Clear();
                }
                if (_padOn && _skin != null)
                {
                    // The hint is drawn just below the panel and only while the gamepad is active;
                    // a different hint appears while the search field has focus.
                    GUI.Label(new Rect(rect.x, rect.yMax + 2, rect.width, 22),
                        Loc.T(_focus == "search" ? "cmp_pad_hint_search" : "cmp_pad_hint"), _small);
                }

            }
            finally
            {
                GUI.skin = prevSkin;
                GUI.matrix = prevMatrix;
            }
        }

        // The "UI scale" the player set in the game's options, read from its PlayerPrefs.
        private static float GameGuiScale()
        {
            // Without a stored value, or if reading it fails, the game scale counts as 1.
            try { return PlayerPrefs.HasKey("GuiScale") ? PlayerPrefs.GetFloat("GuiScale", 1) : 1; }
            catch (Exception) { return 1; }
        }

        private void Divider()
        {
            // A 13-pixel row: two stretching 2-pixel lines with the 13-pixel diamond between them.
            GUILayout.BeginHorizontal(GUILayout.Height(13));
            GUILayout.Box(GUIContent.none, _line, GUILayout.ExpandWidth(true), GUILayout.Height(2));
            GUILayout.Box(GUIContent.none, _gem, GUILayout.Width(13), GUILayout.Height(13));
            GUILayout.Box(GUIContent.none, _line, GUILayout.ExpandWidth(true), GUILayout.Height(2));
            GUILayout.EndHorizontal();
        }

        // The vertical scrollbar is always shown, not only when the content overflows.
        private Vector2 Scroll(Vector2 pos, float width, float height)
        {
            // Horizontal scrolling is never forced. Every caller must close the view with
            // GUILayout.EndScrollView.
            return GUILayout.BeginScrollView(pos, false, true,
                GUI.skin.horizontalScrollbar, GUI.skin.verticalScrollbar,
                GUILayout.Width(width), GUILayout.Height(height));
        }

        // ---- the tabs ----

        private void Draw(MutationConfig cfg, float innerW, float innerH)
        {
            string[] regular = _regular;
            int foundMutations = _foundMutations;
            // Each discovered unique adds one, so the count runs from 0 to 4.
            int uniquesFound = (_book.HasUnique("immortal") ? 1 : 0) + (_book.HasUnique("loyal") ? 1 : 0)
                + (_book.HasUnique("mimic") ? 1 : 0) + (_book.HasUnique("golden") ? 1 : 0);
            int bigger = _bigger;

            string advancedLabel = Loc.T("cmp_advanced");
            // The toggle is sized to its localized label plus 30 pixels, kept between 210 and 340.
            float togW = Mathf.Clamp(_toggle.CalcSize(new GUIContent(advancedLabel)).x + 30, 210, 340);
            GUILayout.BeginHorizontal(GUILayout.Height(40));
            GUILayout.Label(Loc.T("item_compendium"), _title, GUILayout.Height(40));
            GUILayout.FlexibleSpace();
            // The toggle only queues the change; ApplyPending writes it to the configuration on
            // the next layout pass.
            bool adv = PadToggle("adv", 0, Advanced, advancedLabel, _toggle, GUILayout.Width(togW), GUILayout.Height(34));
            if (adv != Advanced && Plugin.CompendiumAdvanced != null) _pendAdv = adv;
            GUILayout.Space(10);
            // The X closes at once rather than through a pending field, because a closed book
            // draws nothing more.
            if (PadBtn("x", 0, "X", _close, GUILayout.Width(36), GUILayout.Height(34))) _open = false;
            GUILayout.EndHorizontal();

            // the head summary wraps; its height is measured at the width it draws
            string sum = Loc.T("cmp_summary", foundMutations.ToString(), regular.Length.ToString(),
                _pairsF.ToString(), _pairsP.ToString(), _elemF.ToString(), _elemP.ToString(),
                bigger.ToString(), _exodia.Count.ToString())
                + (uniquesFound > 0 ? Loc.T("cmp_summary_unique", uniquesFound.ToString()) : "");
            // The summary is at least 22 pixels high. The measured height feeds the page height
            // computed below.
            float subH = Mathf.Max(22, _subWrap.CalcHeight(new GUIContent(sum), innerW) + 2);
            GUILayout.Label(sum, _subWrap, GUILayout.Width(innerW), GUILayout.Height(subH));
            GUILayout.Space(2);
            Divider();
            GUILayout.Space(6);

            List<string> tabLabels = new List<string>
            {
                Loc.T("cmp_tab_mutations", foundMutations.ToString(), regular.Length.ToString()),
                Loc.T("cmp_tab_pairs", _pairsF.ToString(), _pairsP.ToString()),
            };
            // The elemental tab is hidden when no elemental pair is possible.
            if (_elemP > 0)
                tabLabels.Add(Loc.T("cmp_tab_elemental", _elemF.ToString(), _elemP.ToString()));
            // Labels are built in tab order, so ti below walks the same list, skipping Elemental
            // under the same condition.
            tabLabels.Add(Loc.T("cmp_tab_combos", bigger.ToString(), _exodia.Count.ToString()));
            float[] needW = new float[tabLabels.Count];
            for (int t = 0; t < needW.Length; t++) needW[t] = _tab.CalcSize(new GUIContent(tabLabels[t])).x;
            // LayoutRules.FitWidths turns each label's needed width into tab widths that fit the
            // inner width.
            float[] tabW = LayoutRules.FitWidths(needW, 30, 110, innerW, 6);
            int ti = 0;
            GUILayout.BeginHorizontal(GUILayout.Height(36));
            if (PadBtn("tab:Mutations", 1, tabLabels[ti], _page == Page.Mutations ? _tabOn : _tab,
                GUILayout.Width(tabW[ti]), GUILayout.Height(34))) _pendPage = Page.Mutations;
            ti++;
            if (PadBtn("tab:Pairs", 1, tabLabels[ti], _page == Page.Pairs ? _tabOn : _tab,
                GUILayout.Width(tabW[ti]), GUILayout.Height(34))) _pendPage = Page.Pairs;
            ti++;
            if (_elemP > 0)
            {
                if (PadBtn("tab:Elemental", 1, tabLabels[ti], _page == Page.Elemental ? _tabOn : _tab,
                GUILayout.Width(tabW[ti]), GUILayout.Height(34))) _pendPage = Page.Elemental;
                ti++;
            }
            if (PadBtn("tab:Combos", 1, tabLabels[ti], _page == Page.Combos ? _tabOn : _tab,
                GUILayout.Width(tabW[ti]), GUILayout.Height(34))) _pendPage = Page.Combos;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Space(6);

            // the search box, on every page but the Exodia list
            bool searchShown = _page != Page.Combos || _size != 5;
            // Hidden only on the Combos page while the Exodia size is chosen.
            if (searchShown)
            {
                string sLook = Loc.T("cmp_search");
                float lookW = Mathf.Max(54, _small.CalcSize(new GUIContent(sLook)).x + 8);
                GUILayout.BeginHorizontal(GUILayout.Height(36));
                GUILayout.Label(sLook, _small, GUILayout.Width(lookW), GUILayout.Height(34));
                // The field is limited to 40 characters, the same limit SetQuery and the game's
                // text input use.
                string q = GUILayout.TextField(_query ?? "", 40, _search,
                    GUILayout.Width(Mathf.Clamp(innerW - lookW - 50, 110, 360)), GUILayout.Height(34));
                if (q != _query) SetQuery(q);
                // Recorded right after the text field, so the pad focus frame surrounds the field
                // itself.
                PadNote("search", 2);
                // Confirming on the search field opens the game's text input, since a gamepad
                // cannot type into an IMGUI field.
                if (_padConfirm && _focus == "search") { _padConfirm = false; OpenTextInput(); }
                // The clear button exists only while there is a query, and clearing also drops
                // keyboard focus from the field.
                if (_query.Length > 0 && PadBtn("clear", 2, "x", _close, GUILayout.Width(30), GUILayout.Height(34)))
                { SetQuery(""); GUI.FocusControl(null); }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.Space(6);
            }

            GUILayout.Space(2);

            // The page gets what remains after the parts above: 40 header, the summary, 2, the 13
            // divider, 6, 36 tabs, 6, 42 for the search row when shown, 2 and 14 spare. With
            // innerH 644 and a 22-pixel summary that is 644 - 183 = 461.
            float pageH = innerH - (40f + subH + 2 + 13 + 6 + 36 + 6 + (searchShown ? 42 : 0) + 2 + 14);
            switch (_page)
            {
                case Page.Mutations:
                    DrawMutations(cfg, regular, innerW, pageH);
                    break;
                case Page.Pairs:
                    DrawPairs(cfg, _pairIds, innerW, pageH);
                    break;
                case Page.Elemental:
                    DrawElemental(cfg, innerW, pageH);
                    break;
                case Page.Combos:
                    DrawCombos(cfg, innerW, pageH);
                    break;
            }
        }

        // ---- search ----
        private string _query = "", _rowsFor;
        /// <summary>
        /// Caches for the pairs and combinations pages: pair rows for _rowsFor, the roster for
        /// _foundFor, and the filtered roster keyed by size, query and source list. _size is the
        /// chosen combination size and starts at 3.
        /// </summary>
        private List<PairRow> _rows;
        private List<KeyValuePair<string, string[]>> _found;
        private List<KeyValuePair<string, string[]>> _view;
        private List<KeyValuePair<string, string[]>> _viewSrc;
        private string _viewKey;
        private int _foundFor = -1, _pendSort = -1, _size = 3;

        private void SetQuery(string q)
        {
            // A null becomes empty and anything past 40 characters is cut. An unchanged query
            // leaves the scroll positions alone.
            q = q ?? "";
            if (q.Length > 40) q = q.Substring(0, 40);
            if (q == _query) return;
            _query = q;
            _scroll = _scrollSel = Vector2.zero;
        }

        private static bool TextInputOpen()
        {
            // An error from the game's text input counts as closed.
            try { return TextInput.IsVisible(); }
            catch (Exception) { return false; }
        }

        private sealed class SearchReceiver : TextReceiver
        {
            /// <summary>
            /// Bridges the game's text input to the search: it reads the current query and writes
            /// trimmed text back through SetQuery.
            /// </summary>
            private readonly CompendiumWindow _w;
            public SearchReceiver(CompendiumWindow w) { _w = w; }
            public string GetText() { return _w._query; }
            public void SetText(string text) { _w.SetQuery(text == null ? "" : text.Trim()); }
        }

        private SearchReceiver _receiver;
        private bool _textWasOpen;          // edge detector: true→false = the text input just closed
        /// <summary>
        /// Unscaled time until which TextBusy keeps reporting busy after the text input closes.
        /// </summary>
        private float _textBlockUntil;

        // The game's own text input, for typing the search on a gamepad.
        private void OpenTextInput()
        {
            // One receiver is created and reused. A missing text input instance does nothing, and
            // other failures are reported rather than thrown.
            try
            {
                TextInput ti = TextInput.instance;
                if (ti == null) return;
                if (_receiver == null) _receiver = new SearchReceiver(this);
                ti.RequestText(_receiver, Loc.Token("cmp_search"), 40);
            }
            catch (Exception ex) { Safe.Err("Compendium text input", ex); }
        }

        // True while the text input is open and for a short moment after it closes, so the
        // keys that closed it do not also reach the book.
        private bool TextBusy()
        {
            // While the input is open, and on the frame it is first seen closed, the deadline
            // moves to 0.3 seconds ahead. Calling this every frame from Update keeps the edge
            // detection correct.
            bool open = TextInputOpen();
            if (open || _textWasOpen) _textBlockUntil = Time.unscaledTime + 0.3f;
            _textWasOpen = open;
            return open || Time.unscaledTime < _textBlockUntil;
        }

        private bool Hit(string text)
        {
            // An empty query matches everything; with a query, null text never matches. The match
            // is a case-insensitive substring test.
            return string.IsNullOrEmpty(_query) || (text != null
                && text.IndexOf(_query, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private bool Searching { get { return !string.IsNullOrEmpty(_query); } }

        private void NoMatch(float rowW)
        {
            string t = Loc.T("cmp_nothing_found");
            // The height is measured at the row width so a long localized message wraps instead of
            // being clipped.
            GUILayout.Label(t, _desc, GUILayout.Width(rowW), GUILayout.Height(_desc.CalcHeight(new GUIContent(t), rowW) + 4));
        }

        // A card: the name line (left = optional glyph + name, right = counter/source), then the
        // wrapped description and anything extra.
        // fixedH gives every card the same height.
        private void Row(string left, GUIStyle leftStyle, string right, string desc, GUIStyle box,
            float rowW, float fixedH = 0, bool glyphSlot = false, string glyph = null, Action extra = null, float extraH = 0)
        {
            // The description is 30 pixels narrower than the row to allow for the row style's
            // 14-pixel side padding.
            float textW = rowW - 30;
            if (fixedH > 0) GUILayout.BeginVertical(box, GUILayout.Width(rowW), GUILayout.Height(fixedH));
            else GUILayout.BeginVertical(box, GUILayout.Width(rowW));
            GUILayout.BeginHorizontal(GUILayout.Height(30));
            if (glyphSlot) GlyphBox(glyph);
            GUILayout.Label(left, leftStyle, GUILayout.Height(30));
            GUILayout.FlexibleSpace();
            // The right-hand text gets a fixed 300-pixel column after the flexible space, so it
            // sits at the row's right edge.
            if (!string.IsNullOrEmpty(right))
                GUILayout.Label(right, _small, GUILayout.Width(300), GUILayout.Height(30));
            GUILayout.EndHorizontal();
            if (!string.IsNullOrEmpty(desc))
                GUILayout.Label(desc, _desc, GUILayout.Width(textW),
                    GUILayout.Height(_desc.CalcHeight(new GUIContent(desc), textW) + 2));
            if (extra != null) extra();
            GUILayout.EndVertical();
        }

        // Reserves the 26px slot and paints the glyph; a null key leaves the slot blank.
        private void GlyphBox(string key)
        {
            // The slot is reserved on every event so layout and repaint agree. The glyph is
            // painted only on repaint, and a null key leaves the slot blank.
            Rect slot = GUILayoutUtility.GetRect(26, 26, GUILayout.Width(26), GUILayout.Height(26));
            if (key == null || Event.current.type != EventType.Repaint) return;
            DrawGlyph(new Rect(slot.x, slot.y + 2, 26, 26), key);
        }

        // The glyph, cut out of its sprite's texture by the sprite's own rect.
        private static void DrawGlyph(Rect to, string key)
        {
            try
            {
                Sprite sp = GlyphArt.Get(key);
                if (sp == null || sp.texture == null) return;
                Texture2D tex = sp.texture;
                Rect r = sp.textureRect;
                // The sprite's pixel rect divided by the texture size gives normalised
                // coordinates, so a sprite packed into a shared texture draws only its own region.
                GUI.DrawTextureWithTexCoords(to, tex,
                    new Rect(r.x / tex.width, r.y / tex.height, r.width / tex.width, r.height / tex.height));
            }
            catch (Exception ex) { Safe.Err("Compendium glyph", ex); }
        }

        // The five elements under the elemental row: each one's glyph, name and counter word.
        private void ElementLegend(MutationConfig cfg, float width)
        {
            // Five equal cells share the width; each cell is reserved on every pass, while its
            // contents are drawn only on repaint.
            float cellW = width / 5f;
            GUILayout.BeginHorizontal(GUILayout.Width(width), GUILayout.Height(38));
            for (int i = 0; i < 5; i++)
            {
                string key = ElementalEffect.All[i];
                Rect cell = GUILayoutUtility.GetRect(cellW, 38, GUILayout.Width(cellW), GUILayout.Height(38));
                if (Event.current.type == EventType.Repaint)
                {
                    DrawGlyph(new Rect(cell.x, cell.y + 2, 20, 20), "el_" + key);
                    GUI.Label(new Rect(cell.x + 20 + 4, cell.y, cell.width - 20 - 6, 20),
                        "<color=" + ElemHex[i] + ">" + NameBook.ElementWord(cfg, key) + "</color>", _cellHead);
                    GUI.Label(new Rect(cell.x + 20 + 4, cell.y + 18, cell.width - 20 - 6, 18),
                        Loc.T("cmp_counter_" + key), _legendSub ?? (_legendSub = new GUIStyle(_small)
                        { alignment = TextAnchor.MiddleLeft, fontSize = 13 }));
                }
            }
            GUILayout.EndHorizontal();
        }

        // ---- Mutations: the discovered ones ----

        private void DrawMutations(MutationConfig cfg, string[] regular, float innerW, float height)
        {
            // The element legend callback is created once per draw and shared by every elemental
            // row that needs it.
            Action elemLegend = null;
            float rowW = innerW - 30;
            GUILayout.BeginHorizontal(GUILayout.Height(SortH));
            SortButton(230);
            GUILayout.Space(10);
            // The open sort list takes the space beside the sort button; otherwise an explanatory
            // label fills it.
            if (_sortOpen) SortOptionsRow(innerW - 230 - 10 - 30);
            else GUILayout.Label(Loc.T("cmp_numbered"), _sub, GUILayout.Width(innerW - 270), GUILayout.Height(30));
            GUILayout.EndHorizontal();
            _scroll = Scroll(_scroll, innerW, height - 34);

            int shown = 0;
            string last = null;      // the group the list is in
            foreach (string id in regular)
            {
                bool found = _book.HasMutation(id);
                // Only discovered mutations can match, by label or description, so a search never
                // reveals an unknown one.
                if (Searching && !(found && (Hit(cfg.mutations[id].label) || Hit(DescOf(cfg, id))))) continue;    // ???s are not searchable
                shown++;
                GroupHead(ref last, id, found, rowW, cfg);
                // The number is the position in the sorted list, so the same mutation gets a
                // different number under a different sort.
                string number = "#" + (Array.IndexOf(_regular, id) + 1).ToString("00") + "  "
                    + (found ? MutName(id, cfg.mutations[id].label) : "???");
                string right = "";
                if (found)
                {
                    // The counter appears only when some pair is possible. The advanced view puts
                    // the first-roll odds in front of it, separated by a dot.
                    if (_pairsPossible[id] > 0)
                        right = Loc.T(id == "elemental" ? "cmp_variants_found" : "cmp_pairs_found",
                            _pairsFound[id].ToString(), _pairsPossible[id].ToString());
                    if (Advanced) right = SpawnPct(cfg, id) + (right.Length > 0 ? "  ·  " + right : "");
                }
                // Unknown mutations show ??? with no glyph and a not-met text. Known ones get
                // their description plus the first-find line for token "m:" and the id.
                Row(number, found ? _name : _nameMuted, right,
                    found ? WithFirst(DescOf(cfg, id), "m:" + id) : Loc.T("cmp_not_met"), _row, rowW, glyphSlot: true,
                    glyph: found ? CompendiumBook.GlyphKey(id) : null,
                    extra: found && id == "elemental" ? elemLegend ?? (elemLegend = () => { ElementLegend(cfg, rowW - 30); }) : null);
            }

            // Uniques - after the regular ones, and only once discovered.
            bool uniqueHeadShown = false;
            foreach (string u in Uniques)
            {
                if (!_book.HasUnique(u)) continue;
                // A unique matches by its label or description. The heading appears once, before
                // the first unique that is both discovered and matching.
                if (Searching && !(Hit(CompendiumRules.UniqueLabel(cfg, u)) || Hit(DescOf(cfg, u)))) continue;
                shown++;
                if (!uniqueHeadShown)
                {
                    uniqueHeadShown = true;
                    GUILayout.Space(6);
                    GUILayout.Label(Loc.T("cmp_unique_head"), _heading, GUILayout.Height(28));
                }
                Row(CompendiumRules.UniqueLabel(cfg, u), _nameUnique, Loc.T("cmp_unique_tag"),
                    WithFirst(DescOf(cfg, u), "u:" + u), _rowUnique, rowW, glyphSlot: true,
                    glyph: CompendiumBook.GlyphKey(u));
            }
            // The no-match message counts regular and unique rows together.
            if (Searching && shown == 0) NoMatch(rowW);

            GUILayout.EndScrollView();
        }

        // ---- Pairs: which mutations have been seen together ----
        //
        // A selection list on the left, the chosen mutation's partners on the right.

        private void DrawPairs(MutationConfig cfg, string[] regular, float innerW, float height)
        {
            // With no pairable mutation the page shows a single message and nothing else.
            if (regular.Length == 0)
            {
                GUILayout.Label(Loc.T("cmp_all_off"), _desc);
                return;
            }
            if (_pick == null || !regular.Contains(_pick)) _pick = regular[0];

            // The selection column is 250 pixels wide; the partner column gets the rest minus a
            // 14-pixel gap, and its rows a further 30 less for the scrollbar.
            float listW = 250;
            float colW = innerW - listW - 14;
            float rowW = colW - 30;

            GUILayout.BeginHorizontal(GUILayout.Height(height));
            GUILayout.BeginVertical(GUILayout.Width(listW));
            SortButton(224);
            GUILayout.Space(4);
            _selViewH = height - 38;
            // The stacked sorts replace the selection list. Its scroll view is begun and ended
            // only when the list is shown, so the Begin and End calls stay paired.
            if (_sortOpen) SortList(224);
            else _scrollSel = Scroll(_scrollSel, listW, _selViewH);
            string last = null;
            for (int i = 0; !_sortOpen && i < regular.Length; i++)
            {
                string id = regular[i];
                bool found = _book.HasMutation(id);
                // The picked mutation stays listed even when it does not match, so the current
                // selection never vanishes from the list.
                if (Searching && !(found && Hit(cfg.mutations[id].label)) && _pick != id) continue;
                GroupHead(ref last, id, found, 224);
                string label = "#" + (Array.IndexOf(_regular, id) + 1).ToString("00") + "  "
                    + (found ? GlyphGroups.Coloured(id, cfg.mutations[id].label) : "???");
                // Discovered entries carry a small found-over-possible badge, such as 3/7, after
                // their name.
                if (found) label += "   <size=13><color=#9E9484>" + _pairsFound[id].ToString() + "/" + _pairsPossible[id].ToString() + "</color></size>";
                // The pad row uses the index in the full list, so filtered-out entries leave gaps
                // that PadMove skips over.
                if (PadBtn("pick:" + id, 10 + i, label, _pick == id ? _pick1On : _pick1,
                    GUILayout.Width(224), GUILayout.Height(34))) _pendPick = id;
            }
            if (!_sortOpen) GUILayout.EndScrollView();
            GUILayout.EndVertical();

            GUILayout.BeginVertical(GUILayout.Width(colW));

            if (_rows == null || _rowsFor != _pick)
            {
                // The partner rows are rebuilt only when the pick changes or a cache reset nulls
                // them. Elemental and size partners are left out.
                _rows = CompendiumRules.PairsFor(cfg, _pick).Where(r => r.other != "elemental" && !MutationConfig.IsSize(r.other)).ToList();
                _rowsFor = _pick;
            }

            bool pickKnown = _book.HasMutation(_pick);
            GUILayout.Label(Loc.T("cmp_with", pickKnown ? MutName(_pick, cfg.mutations[_pick].label) : "???"), _name,
                GUILayout.Height(SortH));
            _scroll = Scroll(_scroll, colW, height - 36);

            int shown = 0;
            foreach (PairRow row in _rows)
            {
                bool known = _book.HasMutation(row.other);
                // A pair counts as seen only when it is possible and its key is in the book.
                bool seen = row.valid && _book.HasKey(row.key);
                // A row matches through the partner's label when the partner is known, or through
                // the pair's name when it has been seen.
                if (Searching && !(known && Hit(cfg.mutations[row.other].label)) && !(seen && Hit(row.name))) continue;
                shown++;

                GUILayout.BeginHorizontal(_row, GUILayout.Width(rowW), GUILayout.Height(34));
                GUILayout.Label((known ? GlyphGroups.Coloured(row.other, cfg.mutations[row.other].label) : "???") + "   »",
                    known ? _name : _nameMuted, GUILayout.Width(230), GUILayout.Height(30));
                // Pairs that can never occur say so, seen ones show the pair name in tier-2
                // colour, and unseen ones stay ???.
                if (!row.valid) GUILayout.Label(Loc.T("cmp_never_share"), _note, GUILayout.Height(30));
                else if (seen) GUILayout.Label(Tier(2, row.name), _name, GUILayout.Height(30));
                else GUILayout.Label("???", _nameMuted, GUILayout.Height(30));
                GUILayout.FlexibleSpace();
                if (seen && Advanced) GUILayout.Label(Loc.T(row.isTitle ? "cmp_a_title" : "cmp_a_modifier"), _small, GUILayout.Width(90), GUILayout.Height(30));
                GUILayout.EndHorizontal();
                // Seen pairs get two indented notes: the configuration's note on the pair and who
                // first found it, under token "c:" plus the pair key.
                if (seen) { NoteLine(CompendiumRules.PairNote(cfg, _pick, row.other), rowW); NoteLine(FirstLine("c:" + row.key), rowW); }
            }

            if (Searching && shown == 0) NoMatch(rowW);
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }

        /// Who first found a token and when; shortForm is the compact sentence of the combination rows.
        private static string FirstLine(string token, bool shortForm = false)
        {
            // Returns null when the token has no first-find record; an empty finder name shows a
            // localized placeholder instead.
            FirstFind f = FirstFinds.Of(token);
            if (f == null) return null;
            string who = string.IsNullOrEmpty(f.name) ? Loc.T("ff_someone") : f.name;
            return Loc.T(shortForm ? "ff_by_short" : "ff_by", who, Clock(f.seconds));
        }

        /// A row's description followed by its own first-find line, where there is one.
        private static string WithFirst(string desc, string token)
        {
            string f = FirstLine(token);
            // The first-find line goes on a new line, marked with ›, below the description.
            return f != null ? desc + "\n› " + f : desc;
        }

        /// A wrapped continuation line under a row, indented past the row's name.
        private void NoteLine(string note, float rowW, float indent = 240)
        {
            // A null or empty note draws nothing, so callers can pass FirstLine results straight
            // in.
            if (string.IsNullOrEmpty(note)) return;
            string line = "› " + note;
            // The default indent of 240 sits the note past the 230-pixel partner name. The text
            // never gets less than 120 pixels.
            float w = Mathf.Max(120, rowW - indent - 20);
            // Built on first use from the note style, with wrapping and top alignment added.
            if (_noteLine == null) _noteLine = new GUIStyle(_note) { wordWrap = true, alignment = TextAnchor.UpperLeft };
            float h = _noteLine.CalcHeight(new GUIContent(line), w);
            GUILayout.BeginHorizontal(GUILayout.Width(rowW));
            GUILayout.Space(indent);
            GUILayout.Label(line, _noteLine, GUILayout.Width(w), GUILayout.Height(h + 2));
            GUILayout.EndHorizontal();
        }

        // ---- Elemental: the elemental partners across the five effects ----

        private void DrawElemental(MutationConfig cfg, float innerW, float height)
        {
            // The intro box is 22 pixels taller than its measured text to allow for the box
            // style's vertical padding.
            float rowW = innerW - 30;
            string sE = Loc.T("cmp_elem_text");
            float textH = _desc.CalcHeight(new GUIContent(sE), rowW - 30);
            GUILayout.BeginVertical(_rowUnique, GUILayout.Width(rowW), GUILayout.Height(textH + 22));
            GUILayout.Label(sE, _desc, GUILayout.Width(rowW - 30), GUILayout.Height(textH + 2));
            GUILayout.EndVertical();
            GUILayout.Space(2);

            // the column heads, each with its element's own glyph
            float firstW = 190;
            // The 190-pixel name column and 34 pixels of padding come off first, and five equal
            // element columns share the rest. A 926-pixel row gives cells of 140.4 pixels.
            float cellW = (rowW - firstW - 34) / 5;
            GUILayout.BeginHorizontal(GUILayout.Width(rowW), GUILayout.Height(28));
            GUILayout.Space(14);
            GUILayout.Label(Loc.T("cmp_elem_with"), _heading, GUILayout.Width(firstW), GUILayout.Height(28));
            for (int i = 0; i < 5; i++)
            {
                Rect cell = GUILayoutUtility.GetRect(cellW, 28, GUILayout.Width(cellW), GUILayout.Height(28));
                GUI.Label(new Rect(cell.x + 18, cell.y, cell.width - 18, cell.height),
                    "<color=" + ElemHex[i] + ">" + NameBook.ElementWord(cfg, ElementalEffect.All[i]) + "</color>", _cellHead);
                // The element names are drawn on every pass, but the glyphs only on repaint.
                if (Event.current.type == EventType.Repaint)
                    DrawGlyph(new Rect(cell.x + 2, cell.y + 5, 18, 18), "el_" + ElementalEffect.All[i]);
            }
            GUILayout.EndHorizontal();
            // The scroll view gets the page height minus the intro box, the spacing and the
            // heading row drawn above.
            float labelsH = textH + 22 + 2 + 28 + 8;      // the heights drawn above
            _scroll = Scroll(_scroll, innerW, height - labelsH);

            int shown = 0;
            foreach (string other in _elemRows)
            {
                bool known = _book.HasMutation(other);
                bool can = cfg.ExactPairPossible("elemental", other);
                bool seen = can && _book.HasKey(MutationConfig.PairKey("elemental", other));
                // The cells are computed only for seen rows. The search test below evaluates cells
                // only when seen is true, so the null is never touched.
                string[] cells = seen ? CompendiumRules.ElementalCells(cfg, other) : null;
                if (Searching && !(known && Hit(cfg.mutations[other].label)) && !(seen && cells.Any(Hit))) continue;
                shown++;
                GUILayout.BeginHorizontal(_row, GUILayout.Width(rowW), GUILayout.Height(34));
                GUILayout.Label(known ? GlyphGroups.Coloured(other, cfg.mutations[other].label) : "???", known ? _name : _nameMuted,
                    GUILayout.Width(firstW - 14), GUILayout.Height(30));
                // An impossible pairing shows one note in place of the five cells; a possible but
                // unseen one shows five ???.
                if (!can)
                    GUILayout.Label(Loc.T("cmp_never_share"), _note, GUILayout.Height(30));
                else for (int i = 0; i < 5; i++)
                        GUILayout.Label(seen ? cells[i] : "???", seen ? _cell : _cellMuted, GUILayout.Width(cellW), GUILayout.Height(30));
                GUILayout.EndHorizontal();
                // Notes under elemental rows are indented by the name column's width instead of
                // the default.
                if (seen) { NoteLine(CompendiumRules.PairNote(cfg, "elemental", other), rowW, firstW); NoteLine(FirstLine("c:" + MutationConfig.PairKey("elemental", other)), rowW, firstW); }
            }

            if (Searching && shown == 0) NoMatch(rowW);
            GUILayout.EndScrollView();
        }

        // The note naming the unique titles the player has found, shown above the combinations.
        private string TitleNote(MutationConfig cfg)
        {
            // The titles follow the order of Uniques. With none discovered, nothing is shown above
            // the combinations.
            List<string> have = Uniques.Where(_book.HasUnique).Select(u => CompendiumRules.UniqueLabel(cfg, u)).ToList();
            if (have.Count == 0) return null;
            // The titles are joined with the localized "and", and the first title is passed as an
            // extra argument for the one-title text.
            return Loc.T(have.Count > 1 ? "cmp_titles_many" : "cmp_titles_one",
                string.Join(Loc.T("cmp_and"), have.ToArray()), have[0]);
        }

        // ---- Exodia (size 5 of the combinations page) ----

        private void DrawExodia(MutationConfig cfg, float innerW, float height)
        {
            float rowW = innerW - 30;
            string sXod = Loc.T("cmp_exodia_text");
            // The description height is measured 30 pixels narrower to allow for the box padding,
            // plus 4 spare; the box adds 64 for the 44-pixel heading and padding.
            float textH = _desc.CalcHeight(new GUIContent(sXod), rowW - 30) + 4;
            GUILayout.BeginVertical(_rowUnique, GUILayout.Width(rowW), GUILayout.Height(textH + 64));
            GUILayout.Label(Loc.T("cmp_exodia_head"), _title, GUILayout.Height(44));
            GUILayout.Label(sXod, _desc, GUILayout.Width(rowW - 30), GUILayout.Height(textH));
            GUILayout.EndVertical();
            GUILayout.Space(2);
            // The heading shows met, slain and at-large counts, the last being the difference of
            // the first two.
            GUILayout.Label(Loc.T("cmp_exodia_counts", _exodia.Count.ToString(), _exodiaSlain.ToString(), (_exodia.Count - _exodiaSlain).ToString()),
                _heading, GUILayout.Height(28));
            // The scroll height removes the header box, its spacing, the counts row and 8 spare
            // pixels.
            _scroll = Scroll(_scroll, innerW, height - (textH + 64) - 2 - 28 - 8);

            if (_exodia.Count == 0)
            {
                string sNo = Loc.T("cmp_none_met");
                GUILayout.Label(sNo, _desc, GUILayout.Width(rowW), GUILayout.Height(_desc.CalcHeight(new GUIContent(sNo), rowW) + 4));
            }
            for (int i = 0; i < _exodia.Count; i++)
            {
                ExodiaRecord e = _exodia[i];
                // A record without a creature name shows just its number.
                string worn = string.IsNullOrEmpty(e.mob) ? "" : "  " + e.mob;
                string fate = (e.slain > 0 ? "<color=#E0A060>" + Loc.T("cmp_slain") + "</color>"
                                           : "<color=#DB6A5C>" + Loc.T("cmp_at_large") + "</color>");
                // Records are numbered from 01 in list order. ExodiaDetail is given Clock so its
                // times read like the rest of the book.
                Row(Loc.T("cmp_exodia_n", (i + 1).ToString("00")) + worn, _nameUnique, fate,
                    CompendiumRules.ExodiaDetail(cfg, e, Clock), _row, rowW);
            }
            GUILayout.EndScrollView();
        }

        // ---- Combinations: the discovered ones, per size ----

        private void DrawCombos(MutationConfig cfg, float innerW, float height)
        {
            float rowW = innerW - 30;
            GUILayout.BeginHorizontal(GUILayout.Height(34));
            // One button each for sizes 3, 4 and 5, all on pad row 3; size 5 shows the number of
            // Exodia records instead of found and possible.
            for (int s = 3; s <= 5; s++)
            {
                string label = s == 5 ? Loc.T("cmp_size_exodia", _exodia.Count.ToString())
                    : Loc.T("cmp_size_n", s.ToString(), _comboCount[s].ToString(), Possible(s).ToString());
                if (PadBtn("size:" + s.ToString(), 3, label, _size == s ? _tabOn : _tab,
                    GUILayout.Width(210), GUILayout.Height(30))) _pendSize = s;
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(6);

            // The Exodia view takes the rest of the page, less the 34-pixel button row and 6-pixel
            // gap.
            if (_size == 5) { DrawExodia(cfg, innerW, height - 40); return; }

            string titleNote = TitleNote(cfg);
            if (titleNote != null)
            {
                float noteH = _subWrap.CalcHeight(new GUIContent(titleNote), innerW) + 4;
                GUILayout.Label(titleNote, _subWrap, GUILayout.Width(innerW), GUILayout.Height(noteH));
                // The title note's height comes off the page so the scroll view still fits the
                // panel.
                height -= noteH + 2;
            }

            // the roster is built once per size, not once per frame; EnsureCaches clears it
            if (_found == null || _foundFor != _size)
            {
                _found = CompendiumRules.FoundNamed(cfg, _book, _size);
                _foundFor = _size;
            }
            int possible = Possible(_size);
            // Never negative, even if more combinations are known than the configuration allows.
            int locked = Math.Max(0, possible - _found.Count);
            if (Searching)
            {
                // the filtered view is rebuilt only when the size, the query or the roster changes
                string vk = _size + "|" + _query;
                // The filter also reruns when the roster list itself was replaced, which reference
                // equality detects.
                if (_view == null || _viewKey != vk || !ReferenceEquals(_viewSrc, _found))
                {
                    // A combination matches by its name or by the text of its parts.
                    _view = _found.Where(f => Hit(f.Key) || Hit(CompendiumRules.Parts(cfg, _book, f.Value))).ToList();
                    _viewKey = vk; _viewSrc = _found;
                }
                locked = 0;          // "n more" is a whole-list fact, not a search result
            }
            List<KeyValuePair<string, string[]>> view = Searching ? _view : _found;
            _scroll = Scroll(_scroll, innerW, height - 40);
            // With a search, an empty result shows the no-match text; without one, an empty roster
            // shows a per-size nothing-yet message.
            if (Searching && view.Count == 0) NoMatch(rowW);
            else if (_found.Count == 0)
            {
                string sZero = Loc.T("cmp_nothing_yet", _size.ToString());
                GUILayout.Label(sZero, _desc, GUILayout.Width(rowW), GUILayout.Height(_desc.CalcHeight(new GUIContent(sZero), rowW) + 4));
            }

            // only the rows in view are drawn; spaces stand in for the rest
            int count = view.Count;
            // Each row is 70 pixels plus the row style's 6-pixel bottom margin, so 76. At a scroll
            // of 800 with 400 pixels of view, rows 9 up to 18 are drawn: 800 / 76 = 10, less 1,
            // then 9 + 5 + 4.
            if (Event.current.type == EventType.Layout)
            {
                _comboFirst = Mathf.Clamp((int)(_scroll.y / 76f) - 1, 0, count);
                _comboLast = Math.Min(count, _comboFirst + (int)((height - 40) / 76f) + 4);
            }
            // Clamped again because the list may be shorter by repaint time than it was in the
            // layout that set the range.
            int comboFirst = Mathf.Clamp(_comboFirst, 0, count);
            int comboLast = Mathf.Clamp(_comboLast, comboFirst, count);
            // The spaces before and after stand in for the rows not drawn, so the scroll view
            // keeps the full content height.
            GUILayout.Space(comboFirst * 76f);
            for (int i = comboFirst; i < comboLast; i++)
                Row(Tier(_size, view[i].Key), _name, FirstLine("c:" + string.Join("+", view[i].Value), true) ?? "",
                    CompendiumRules.Parts(cfg, _book, view[i].Value), _row, rowW, fixedH: 70);
            GUILayout.Space((count - comboLast) * 76f);

            // only three locked rows are drawn; the rest is a number
            for (int i = 0; i < Math.Min(locked, 3); i++)
                Row("???", _nameMuted, "", Loc.T("cmp_not_met"), _row, rowW, fixedH: 0);
            // Up to three locked placeholders are drawn; beyond that only the remaining count
            // appears.
            if (locked > 3)
                GUILayout.Label(Loc.T("cmp_more_combos", (locked - 3).ToString(), _size.ToString()), _sub, GUILayout.Height(26));

            GUILayout.EndScrollView();
        }

        private enum Page
        {
            /// <summary>
            /// The member names also build the pad keys: Draw writes "tab:Mutations" and the others
            /// literally, while FallbackFocus and PadStepPage build them from ToString, so renaming
            /// a member needs both kept in step.
            /// </summary>
            Mutations,
            Pairs,
            Elemental,
            Combos,
        }
    }
}
