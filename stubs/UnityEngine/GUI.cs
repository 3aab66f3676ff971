// A plain stand-in for the Unity engine: the immediate-mode GUI. Controls react to the current Event; each Repaint
// records what it draws (kind, rect on the canvas, text) and that record is "the screen".
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIContent
    {
        public string text = "", tooltip = "";
        public static readonly GUIContent none = new GUIContent("");
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
    }

    public class GUIStyleState { public Color textColor = Color.black; public Texture2D background; }

    public class GUIStyle
    {
        public int fontSize; public FontStyle fontStyle; public TextAnchor alignment; public bool wordWrap; public TextClipping clipping;
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset();
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public static readonly GUIStyle none = new GUIStyle();
        public GUIStyle() { }
        /// <summary>A deep copy: the states and offsets are new objects.</summary>
        public GUIStyle(GUIStyle o)
        {
            fontSize = o.fontSize; fontStyle = o.fontStyle; alignment = o.alignment; wordWrap = o.wordWrap; clipping = o.clipping;
            padding = Copy(o.padding); margin = Copy(o.margin); border = Copy(o.border);
            normal = Copy(o.normal); hover = Copy(o.hover); active = Copy(o.active); focused = Copy(o.focused);
        }
        static RectOffset Copy(RectOffset r) => new RectOffset(r.left, r.right, r.top, r.bottom);
        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { textColor = s.textColor, background = s.background };
        // Plain font metric: a glyph is .55 of the point size wide, a line 1.3 of it high (size 0 = the default 13).
        float Size => fontSize > 0 ? fontSize : 13;
        /// <summary>Widest line and line count of the text, plus padding (no wrapping).</summary>
        public Vector2 CalcSize(GUIContent c)
        {
            var lines = (c?.text ?? "").Split('\n');
            return new Vector2(lines.Max(l => l.Length) * .55f * Size + padding.horizontal, lines.Length * 1.3f * Size + padding.vertical);
        }
        /// <summary>Height of the text in a given width: words wrap to whole lines when wordWrap is on.</summary>
        public float CalcHeight(GUIContent c, float width)
        {
            int max = Math.Max(1, (int)((width - padding.horizontal) / (.55f * Size))), n = 0;
            foreach (var para in (c?.text ?? "").Split('\n'))
            {
                n++; if (!wordWrap) continue; int len = 0;
                foreach (var w in para.Split(' '))
                {
                    if (len > 0 && len + 1 + w.Length > max) { n++; len = 0; }
                    len += (len > 0 ? 1 : 0) + w.Length;
                    while (len > max) { n++; len -= max; }
                }
            }
            return n * 1.3f * Size + padding.vertical;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { wordWrap = true, normal = { textColor = new Color(.9f, .9f, .9f) } },
            box = new GUIStyle { wordWrap = true, alignment = TextAnchor.UpperCenter, padding = new RectOffset(4, 4, 4, 4), normal = { textColor = new Color(.8f, .8f, .8f) } },
            button = new GUIStyle { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3), normal = { textColor = new Color(.9f, .9f, .9f) } },
            toggle = new GUIStyle { padding = new RectOffset(15, 0, 3, 0), normal = { textColor = new Color(.9f, .9f, .9f) } };
    }

    public static class GUI
    {
        /// <summary>One drawn item of a Repaint: kind, rect on the canvas, text (or tooltip), disabled or not.</summary>
        public class Item
        {
            public string kind, text; public Rect rect; public bool disabled;
            public override string ToString() => $"{kind} [{rect.x:0},{rect.y:0},{rect.width:0},{rect.height:0}] \"{text.Replace("\n", "\\n")}\"" + (disabled ? " (disabled)" : "");
        }
        struct Clip { public Vector2 origin; public Rect rect; public bool inner; }
        static readonly List<Clip> clips = new List<Clip> { new Clip { rect = new Rect(0, 0, 1920, 1080) } };
        static List<Item> drawing = new List<Item>(), screen = new List<Item>();
        static int ids, hot, focus;

        public static GUISkin skin = new GUISkin();
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static Color color = Color.white, backgroundColor = Color.white;
        public static bool enabled = true, changed;
        public static string tooltip = "";

        /// <summary>The last Repaint's record, one line an item.</summary>
        public static string ScreenRecordText() => string.Join("\n", screen);
        /// <summary>The last Repaint's record as items (for the host's `press`).</summary>
        public static IReadOnlyList<Item> ScreenRecord => screen;

        /// <summary>Resets the per-pass state before OnGUI runs for one event (Unity does this on every OnGUI call).</summary>
        internal static void BeginPass()
        {
            clips.Clear(); clips.Add(new Clip { rect = new Rect(0, 0, Screen.width, Screen.height) });
            matrix = Matrix4x4.identity; color = backgroundColor = Color.white; enabled = true; changed = false; tooltip = "";
            ids = 0;
            if (Event.current.type == EventType.Repaint) drawing = new List<Item>();
        }
        /// <summary>Ends the Repaint pass: what it recorded becomes the screen.</summary>
        internal static void EndRepaint() { screen = drawing; drawing = new List<Item>(); }
        /// <summary>After an event's pass: a mouse press no control used takes keyboard focus away; a release ends any hot control.</summary>
        internal static void EndEvent(EventType type, bool used) { if (type == EventType.MouseDown && !used) focus = 0; if (type == EventType.MouseUp) hot = 0; }

        static Clip Top => clips[clips.Count - 1];
        /// <summary>A local rect on the canvas: group/scroll offsets, then GUI.matrix (bounding box when rotated).</summary>
        static Rect ToScreen(Rect r)
        {
            var o = Top.origin; float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            foreach (var p in new[] { new Vector2(r.x, r.y), new Vector2(r.xMax, r.y), new Vector2(r.x, r.yMax), new Vector2(r.xMax, r.yMax) })
            {
                float x = p.x + o.x, y = p.y + o.y, sx = matrix.m00 * x + matrix.m01 * y + matrix.m03, sy = matrix.m10 * x + matrix.m11 * y + matrix.m13;
                x0 = Math.Min(x0, sx); y0 = Math.Min(y0, sy); x1 = Math.Max(x1, sx); y1 = Math.Max(y1, sy);
            }
            return Rect.MinMaxRect(x0, y0, x1, y1);
        }
        /// <summary>A canvas point in the current local space; outside a group's or scroll view's clip it lies far away, so hidden controls get no clicks.</summary>
        internal static Vector2 ToLocal(Vector2 s)
        {
            var c = Top; if (c.inner && !c.rect.Contains(s)) return new Vector2(-10000, -10000);
            float det = matrix.m00 * matrix.m11 - matrix.m01 * matrix.m10, dx = s.x - matrix.m03, dy = s.y - matrix.m13;
            return new Vector2((matrix.m11 * dx - matrix.m01 * dy) / det - c.origin.x, (matrix.m00 * dy - matrix.m10 * dx) / det - c.origin.y);
        }
        static Rect Intersect(Rect a, Rect b) => Rect.MinMaxRect(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Min(a.xMax, b.xMax), Math.Min(a.yMax, b.yMax));

        /// <summary>Records an item in a Repaint when any of it is inside the current clip.</summary>
        static void Draw(string kind, Rect r, string text)
        {
            if (Event.current.type != EventType.Repaint) return;
            var s = Intersect(ToScreen(r), Top.rect); if (s.width <= 0 || s.height <= 0) return;
            drawing.Add(new Item { kind = kind, rect = s, text = text ?? "", disabled = !enabled });
        }
        static string Text(GUIContent c) => c.text != "" ? c.text : c.tooltip;
        static void Tip(Rect r, GUIContent c) { if (c.tooltip != "" && r.Contains(Event.current.mousePosition)) tooltip = c.tooltip; }
        static int Id() => ++ids;

        /// <summary>A left press on the control makes it hot; true when the release lands on it again.</summary>
        static bool Click(Rect r, int id)
        {
            var e = Event.current; bool over = r.Contains(e.mousePosition);
            if (e.type == EventType.MouseDown && e.button == 0 && over && enabled) { hot = id; e.Use(); }
            else if (e.type == EventType.MouseUp && hot == id) { hot = 0; e.Use(); return over; }
            return false;
        }

        public static void Label(Rect r, string text, GUIStyle style = null) => Label(r, new GUIContent(text), style);
        public static void Label(Rect r, GUIContent c, GUIStyle style = null) { Tip(r, c); Draw("label", r, Text(c)); }
        public static void Box(Rect r, string text, GUIStyle style = null) => Box(r, new GUIContent(text), style);
        public static void Box(Rect r, GUIContent c, GUIStyle style = null) { Tip(r, c); Draw("box", r, Text(c)); }
        public static bool Button(Rect r, string text, GUIStyle style = null) => Button(r, new GUIContent(text), style);
        public static bool Button(Rect r, GUIContent c, GUIStyle style = null)
        {
            int id = Id(); Tip(r, c); Draw("button", r, Text(c));
            if (!Click(r, id)) return false; changed = true; return true;
        }
        public static bool Toggle(Rect r, bool value, string text, GUIStyle style = null)
        {
            int id = Id(); Draw("toggle", r, text + (value ? " [on]" : " [off]"));
            if (!Click(r, id)) return value; changed = true; return !value;
        }
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode = ScaleMode.StretchToFill, bool alphaBlend = true) { if (image != null) Draw("texture", r, image.name); }
        public static void DrawTextureWithTexCoords(Rect r, Texture image, Rect texCoords, bool alphaBlend = true) { if (image != null) Draw("texture", r, image.name); }

        public static string TextField(Rect r, string text, int maxLength = -1) => Edit("textfield", r, text, maxLength, false, text);
        public static string TextField(Rect r, string text, GUIStyle style) => TextField(r, text);
        public static string PasswordField(Rect r, string password, char mask, int maxLength = -1) => Edit("password", r, password, maxLength, false, new string(mask, (password ?? "").Length));
        public static string TextArea(Rect r, string text, int maxLength = -1) => Edit("textarea", r, text, maxLength, true, text);
        /// <summary>A text control: a click focuses it; typed characters append and Backspace deletes while it has focus; the result is cut to maxLength.</summary>
        static string Edit(string kind, Rect r, string text, int maxLength, bool multiline, string shown)
        {
            int id = Id(); var e = Event.current; text = text ?? "";
            Draw(kind, r, shown);
            if (e.type == EventType.MouseDown && enabled && r.Contains(e.mousePosition)) { focus = id; e.Use(); }
            else if (e.type == EventType.KeyDown && focus == id && enabled)
            {
                string was = text;
                if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); }
                else if (e.character == '\n' ? multiline : e.character >= ' ') text += e.character;
                if (text != was) changed = true; e.Use();
            }
            return maxLength >= 0 && text.Length > maxLength ? text.Substring(0, maxLength) : text;
        }

        public static float HorizontalSlider(Rect r, float value, float left, float right) => Slide(r, value, left, right, true);
        /// <summary>A press on the slider makes it hot and sets the value under the pointer; dragging moves it until release.</summary>
        static float Slide(Rect r, float value, float a, float b, bool horizontal)
        {
            int id = Id(); var e = Event.current; var m = e.mousePosition;
            Draw("slider", r, value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            if (e.type == EventType.MouseDown && e.button == 0 && enabled && r.Contains(m)) hot = id;
            else if (e.type == EventType.MouseUp && hot == id) { hot = 0; e.Use(); return value; }
            if (hot != id || (e.type != EventType.MouseDown && e.type != EventType.MouseDrag)) return value;
            e.Use(); changed = true;
            float t = horizontal ? (m.x - r.x) / r.width : (m.y - r.y) / r.height;
            return a + (b - a) * Mathf.Clamp01(t);
        }

        /// <summary>Shows `viewRect` inside `position`; the wheel over it scrolls 20 units a step, clamped to the content.</summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect viewRect, bool alwaysShowHorizontal = false, bool alwaysShowVertical = false)
        {
            Id(); var e = Event.current;
            Vector2 max = new Vector2(Math.Max(0, viewRect.width - position.width), Math.Max(0, viewRect.height - position.height));
            if (e.type == EventType.ScrollWheel && position.Contains(e.mousePosition) && (max.x > 0 || max.y > 0)) { scroll += e.delta * 20; e.Use(); }
            scroll = new Vector2(Mathf.Clamp(scroll.x, 0, max.x), Mathf.Clamp(scroll.y, 0, max.y));
            Push(position, new Vector2(position.x - scroll.x - viewRect.x, position.y - scroll.y - viewRect.y));
            return scroll;
        }
        public static void EndScrollView() => Pop();
        public static void BeginGroup(Rect position) => Push(position, position.position);
        public static void EndGroup() => Pop();
        static void Push(Rect clip, Vector2 offset) => clips.Add(new Clip { origin = Top.origin + offset, rect = Intersect(ToScreen(clip), Top.rect), inner = true });
        static void Pop() { if (clips.Count > 1) clips.RemoveAt(clips.Count - 1); }
    }
}
