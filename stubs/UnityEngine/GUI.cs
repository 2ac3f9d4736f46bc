// Stand-in for the Unity engine (UnityEngine.dll and its modules): see README.md.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, MiddleLeft = 3, MiddleCenter, MiddleRight }
    public enum TextClipping { Clip = 1 }
    public enum EventType { Repaint = 7, Layout = 8 }
    public enum CursorLockMode { None, Locked }

    // No OS fonts are read: a named font holds Latin letters, one made from the OS holds all.
    public class Font : Object
    {
        bool _dynamic;
        public bool HasCharacter(char c) => _dynamic || c < 0x250;
        /// <summary>
        /// Always empty in this stub, since no OS fonts are read; Unity returns the names of the
        /// fonts installed on the machine.
        /// </summary>
        public static string[] GetOSInstalledFontNames() => new string[0];
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) =>
            new Font { name = fontnames != null && fontnames.Length > 0 ? fontnames[0] : "", _dynamic = true };
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent("");
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    // Sizes are plain estimates: half the font size a character, 1.2 font sizes a line.
    public class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState();
        public RectOffset border = new RectOffset(), margin = new RectOffset(), padding = new RectOffset();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true;
        public TextClipping clipping;
        public float fixedWidth;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping; fixedWidth = other.fixedWidth;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy();
            border = other.border.Copy(); margin = other.margin.Copy(); padding = other.padding.Copy();
        }

        public float lineHeight => (fontSize > 0 ? fontSize : 13) * 1.2f;
        float CharWidth => (fontSize > 0 ? fontSize : 13) * 0.5f;
        string Plain(string t) => t == null ? "" : richText ? Regex.Replace(t, "<[^>]*>", "") : t;

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Plain(content?.text).Split('\n');
            int longest = 0;
            foreach (var l in lines) longest = Math.Max(longest, l.Length);
            float w = fixedWidth > 0 ? fixedWidth : longest * CharWidth + padding.horizontal;
            return new Vector2(w, lines.Length * lineHeight + padding.vertical);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            int rows = 0;
            int perRow = Math.Max(1, (int)((width - padding.horizontal) / CharWidth));
            foreach (var l in Plain(content?.text).Split('\n'))
                rows += wordWrap ? Math.Max(1, (l.Length + perRow - 1) / perRow) : 1;
            return rows * lineHeight + padding.vertical;
        }
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle box = new GUIStyle { padding = new RectOffset(4, 4, 4, 4), margin = new RectOffset(4, 4, 4, 4) };
        public GUIStyle label = new GUIStyle { padding = new RectOffset(2, 2, 1, 2), margin = new RectOffset(4, 4, 2, 2), wordWrap = true };
        public GUIStyle button = new GUIStyle { padding = new RectOffset(6, 6, 3, 3), margin = new RectOffset(4, 4, 3, 3), alignment = TextAnchor.MiddleCenter };
        public GUIStyle textField = new GUIStyle { padding = new RectOffset(3, 3, 3, 3), margin = new RectOffset(4, 4, 2, 2) };
        public GUIStyle horizontalScrollbar = new GUIStyle();
        public GUIStyle verticalScrollbar = new GUIStyle { fixedWidth = 15 };
        public GUIStyle verticalScrollbarThumb = new GUIStyle { fixedWidth = 15 };
    }

    public sealed class GUILayoutOption
    {
        internal readonly int kind;   // 0 width, 1 height, 2 expand width
        internal readonly float value;
        internal GUILayoutOption(int kind, float value) { this.kind = kind; this.value = value; }
    }

    public sealed class Event
    {
        static Event _current = new Event { type = EventType.Repaint };
        // Outside a host-driven GUI pass the current event is a repaint; the host may set it.
        public static Event current { get => _current; set => _current = value ?? new Event { type = EventType.Repaint }; }
        public EventType type { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub; Unity reports the current size of the screen or game
        /// window.
        /// </summary>
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
    }

    // Draw calls draw nothing; controls return their input (buttons are never pressed).
    public static class GUI
    {
        static GUISkin _default;
        static GUISkin _skin;
        public static GUISkin skin { get => _skin ??= (_default ??= new GUISkin { name = "GameSkin" }); set => _skin = value; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;

        static readonly Dictionary<string, int> _controlIds = new Dictionary<string, int>();
        public static void FocusControl(string name)
        {
            if (string.IsNullOrEmpty(name)) { GUIUtility.keyboardControl = 0; return; }
            if (!_controlIds.TryGetValue(name, out int id)) _controlIds[name] = id = _controlIds.Count + 1;
            GUIUtility.keyboardControl = id;
        }

        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
    }

    // Layout places each control below or beside the last by its size (given or estimated), so
    // GetLastRect answers from that; nothing is drawn.
    public static class GUILayout
    {
        sealed class Group { public bool horizontal; public Vector2 cursor, size; }
        static readonly Stack<Group> _groups = new Stack<Group>();
        internal static Rect _last;

        static Group Top => _groups.Count > 0 ? _groups.Peek() : Push(false, Vector2.zero);
        static Group Push(bool horizontal, Vector2 origin)
        {
            var g = new Group { horizontal = horizontal, cursor = origin };
            _groups.Push(g);
            return g;
        }
        // A closed group takes its size in the one around it.
        static void End() => Place(_groups.Count > 0 ? _groups.Pop().size : Vector2.zero);
        // A given width or height replaces the estimated one.
        internal static Vector2 Sized(Vector2 s, GUILayoutOption[] options)
        {
            if (options != null)
                foreach (var o in options)
                {
                    // An ExpandWidth option (kind 2) is ignored here, so the control keeps its
                    // given or estimated width; in Unity it decides whether the control stretches
                    // to fill the group.
                    if (o.kind == 0) s.x = o.value;
                    else if (o.kind == 1) s.y = o.value;
                }
            return s;
        }
        internal static Rect Place(Vector2 size)
        {
            var g = Top;
            var r = new Rect(g.cursor.x, g.cursor.y, size.x, size.y);
            if (g.horizontal) { g.cursor.x += size.x; g.size.x += size.x; g.size.y = Math.Max(g.size.y, size.y); }
            else { g.cursor.y += size.y; g.size.y += size.y; g.size.x = Math.Max(g.size.x, size.x); }
            return _last = r;
        }
        static void Control(GUIContent content, GUIStyle style, GUILayoutOption[] options) => Place(Sized((style ?? GUIStyle.none).CalcSize(content ?? GUIContent.none), options));

        public static GUILayoutOption Width(float width) => new GUILayoutOption(0, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(1, height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(2, expand ? 1 : 0);

        public static void BeginArea(Rect screenRect, GUIStyle style) { _groups.Clear(); Push(false, new Vector2(screenRect.x, screenRect.y)); }
        public static void EndArea() => _groups.Clear();
        /// <summary>
        /// The style and options are ignored here, so the group gets no padding, margin or fixed
        /// size as it would in Unity.
        /// </summary>
        public static void BeginHorizontal(params GUILayoutOption[] options) => Push(true, Top.cursor);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => Push(true, Top.cursor);
        public static void EndHorizontal() => End();
        public static void BeginVertical(params GUILayoutOption[] options) => Push(false, Top.cursor);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => Push(false, Top.cursor);
        public static void EndVertical() => End();
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options)
        {
            // The scroll position comes back unchanged, and no scrollbars take room or clip the
            // content; in Unity the returned position follows the user's scrolling.
            Push(false, Top.cursor);
            return scrollPosition;
        }
        public static void EndScrollView() => End();

        public static void Space(float pixels) => Place(Top.horizontal ? new Vector2(pixels, 0f) : new Vector2(0f, pixels));
        /// <summary>
        /// Does nothing in this stub and takes no room; in Unity it grows to fill the space left in
        /// the group and pushes later controls aside.
        /// </summary>
        public static void FlexibleSpace() { }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Control(new GUIContent(text), style, options);
        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Control(content, style, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { Control(new GUIContent(text), style, options); return false; }
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) { Control(new GUIContent(text), style, options); return value; }
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            Control(new GUIContent(text), style, options);
            return text != null && maxLength > 0 && text.Length > maxLength ? text.Substring(0, maxLength) : text;
        }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetLastRect() => GUILayout._last;
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GUILayout.Place(GUILayout.Sized(new Vector2(width, height), options));
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}

namespace UnityEngine.UI
{
    // A text on a canvas: the text and the width it needs (7 a character, half the font size 14; tags left out).
    public class Text : Behaviour
    {
        public string text = "";
        public float preferredWidth => System.Text.RegularExpressions.Regex.Replace(text ?? "", "<[^>]*>", "").Length * 7f;
    }
}
