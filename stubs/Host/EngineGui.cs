// Stand-in for the game engine's immediate-mode GUI, written from what src/ calls. Each OnGUI pass records
// what was drawn (StubHost.Gui), so the host example can print the panel and click its buttons.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8, Used = 12 }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class GUIContent
    {
        public string text;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public RectOffset padding = new RectOffset();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }

        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };

        /// <summary>A rough height: characters are taken as half the font size wide, lines as 1.2 times its height.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            int size = fontSize > 0 ? fontSize : 13;
            float usable = Math.Max(1f, width - padding.horizontal);
            int perLine = Math.Max(1, (int)(usable / (size * 0.5f)));
            int lines = 0;
            foreach (string line in (content?.text ?? "").Split('\n'))
                lines += wordWrap ? Math.Max(1, (line.Length + perLine - 1) / perLine) : 1;
            return lines * size * 1.2f + padding.vertical;
        }
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle(), label = new GUIStyle(), button = new GUIStyle(), textField = new GUIStyle(), textArea = new GUIStyle();
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static int depth { get; set; }

        public static void Label(Rect position, string text) => StubHost.Gui.Record("Label", text, position);
        /// <summary>
        /// The style argument is ignored, so every label is recorded the same way, whereas Unity
        /// draws the text with that style's font, colours and alignment.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, text);

        public static void Box(Rect position, string text) => StubHost.Gui.Record("Box", text, position);
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, text);

        public static bool Button(Rect position, string text)
        {
            StubHost.Gui.Record("Button", text, position);
            // True only when GuiRecord text was queued by Gui.Click before this pass, and each
            // queued click is used up by the first button with that text; Unity returns true when
            // the user clicks the button on screen.
            return StubHost.Gui.TakeClick(text);
        }
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, text);

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => Field("TextField", position, text, maxLength, null);
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style) => Field("PasswordField", position, password, maxLength, maskChar);
        public static string TextArea(Rect position, string text, int maxLength, GUIStyle style) => Field("TextArea", position, text, maxLength, null);

        private static string Field(string kind, Rect position, string text, int maxLength, char? mask)
        {
            string value = StubHost.Gui.TakeField(text ?? "");
            if (maxLength >= 0 && value.Length > maxLength) value = value.Substring(0, maxLength);
            StubHost.Gui.Record(kind, mask.HasValue ? new string(mask.Value, value.Length) : value, position);
            return value;
        }

        /// <summary>
        /// Draws and records nothing, unlike Unity, which paints the texture into the rectangle.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }

        public static void BeginGroup(Rect position) => StubHost.Gui.Record("Group", "", position);
        public static void EndGroup() { }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            StubHost.Gui.Record("ScrollView", "", position);
            // The position comes back unchanged and no scroll bars are recorded, whereas Unity
            // returns the position as moved by wheel, drag or scroll-bar input.
            return scrollPosition;
        }
        public static void EndScrollView() { }

        public static void SetNextControlName(string name) => StubHost.Gui.nextControlName = name;
        /// <summary>
        /// Only stores the name, and nothing here reads it back. Unity moves keyboard focus to the
        /// control with that name.
        /// </summary>
        public static void FocusControl(string name) => StubHost.Gui.focused = name ?? "";
    }
}

namespace StubHost
{
    /// <summary>One control drawn in an OnGUI pass.</summary>
    public sealed class GuiRecord
    {
        /// <summary>Label, Button, TextField, PasswordField (text masked), TextArea, Box, Group or ScrollView.</summary>
        public string Kind;
        public string Text;
        public UnityEngine.Rect Rect;
        /// <summary>The name set by GUI.SetNextControlName for this control, if any.</summary>
        public string ControlName;
        public override string ToString() => Kind + ": " + Text;
    }

    /// <summary>The records of the last OnGUI pass, and clicks and field texts queued for the next one.</summary>
    public static class Gui
    {
        private static List<GuiRecord> current = new List<GuiRecord>();
        private static List<GuiRecord> last = new List<GuiRecord>();
        private static readonly List<string> clicks = new List<string>(), pendingClicks = new List<string>();
        private static readonly Dictionary<int, string> fields = new Dictionary<int, string>(), pendingFields = new Dictionary<int, string>();
        private static int fieldIndex;
        internal static string nextControlName, focused = "";

        /// <summary>What the last OnGUI pass drew, in draw order.</summary>
        public static IReadOnlyList<GuiRecord> Records => last;

        /// <summary>Makes the GUI.Button with this text return true once on the next pass. Returns whether the last pass drew such a button.</summary>
        public static bool Click(string text)
        {
            pendingClicks.Add(text);
            return last.Any(r => r.Kind == "Button" && r.Text == text);
        }

        /// <summary>Makes the n-th text field (TextField/PasswordField/TextArea, 0-based in draw order) return this text once on the next pass.</summary>
        public static void SetField(int n, string text) => pendingFields[n] = text;

        public static void Reset()
        {
            current = new List<GuiRecord>(); last = new List<GuiRecord>();
            clicks.Clear(); pendingClicks.Clear(); fields.Clear(); pendingFields.Clear();
            nextControlName = null; focused = "";
            UnityEngine.GUI.matrix = UnityEngine.Matrix4x4.identity; UnityEngine.GUI.depth = 0;
            UnityEngine.Event.current = null;
        }

        internal static void BeginPass()
        {
            current = new List<GuiRecord>();
            clicks.Clear(); clicks.AddRange(pendingClicks); pendingClicks.Clear();
            fields.Clear(); foreach (var f in pendingFields) fields[f.Key] = f.Value; pendingFields.Clear();
            fieldIndex = 0;
            UnityEngine.GUI.matrix = UnityEngine.Matrix4x4.identity; UnityEngine.GUI.depth = 0;
            // Every pass here is one Repaint event, whereas Unity calls OnGUI several times a
            // frame, with Layout, Repaint and each input event, so code that branches on
            // Event.current.type only ever sees Repaint.
            UnityEngine.Event.current = new UnityEngine.Event { type = UnityEngine.EventType.Repaint };
        }

        internal static void EndPass()
        {
            last = current;
            clicks.Clear(); fields.Clear();
        }

        internal static void Record(string kind, string text, UnityEngine.Rect rect)
        {
            current.Add(new GuiRecord { Kind = kind, Text = text ?? "", Rect = rect, ControlName = nextControlName });
            nextControlName = null;
        }

        internal static bool TakeClick(string text) => clicks.Remove(text);

        internal static string TakeField(string text)
        {
            int index = fieldIndex++;
            if (!fields.TryGetValue(index, out string queued)) return text;
            fields.Remove(index);
            return queued;
        }
    }
}
