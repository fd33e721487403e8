// Stand-in for Unity (IMGUI): GUI and GUILayout record what each OnGUI pass draws; GUIHost reads and drives it.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GUIContent
    {
        public string text, tooltip;
        public GUIContent(string text, string tooltip = "") { this.text = text; this.tooltip = tooltip; }
        public static GUIContent none => new GUIContent("");
    }

    public sealed class GUILayoutOption { }

    /// <summary>One thing an OnGUI pass drew: Label, Box, Button, TextField, Toggle, Window.</summary>
    public readonly struct GUIItem
    {
        public readonly string Kind, Text;
        public GUIItem(string kind, string text) { Kind = kind; Text = text; }
        public override string ToString() => Kind + ": " + Text;
    }

    /// <summary>Host controls for IMGUI.</summary>
    public static class GUIHost
    {
        private static List<GUIItem> _current = new List<GUIItem>();
        private static readonly List<string> _clicks = new List<string>(), _clicking = new List<string>();
        private static readonly Dictionary<int, string> _typed = new Dictionary<int, string>(), _typing = new Dictionary<int, string>();
        private static int _fieldIndex;
        private static string _hover;

        public static List<GUIItem> Drawn { get; private set; } = new List<GUIItem>();
        public static void Click(string buttonText) => _clicks.Add(buttonText);
        public static void Type(int fieldIndex, string text) => _typed[fieldIndex] = text;
        public static void Hover(string label) => _hover = label;

        internal static void BeginPass()
        {
            _current = new List<GUIItem>();
            _clicking.Clear(); _clicking.AddRange(_clicks); _clicks.Clear();
            _typing.Clear(); foreach (var t in _typed) _typing[t.Key] = t.Value; _typed.Clear();
            _fieldIndex = 0;
            GUI.tooltip = "";
        }
        internal static void EndPass() => Drawn = _current;
        internal static void Reset() { _current = new List<GUIItem>(); Drawn = new List<GUIItem>(); _clicks.Clear(); _typed.Clear(); _hover = null; GUI.tooltip = ""; }

        internal static void Record(string kind, GUIContent content)
        {
            _current.Add(new GUIItem(kind, content.text));
            if (_hover != null && content.text == _hover && !string.IsNullOrEmpty(content.tooltip)) GUI.tooltip = content.tooltip;
        }
        internal static bool Clicked(string text) => _clicking.Remove(text);
        internal static string Field(string text)
        {
            int i = _fieldIndex++;
            if (!_typing.TryGetValue(i, out string typed)) return text;
            _typing.Remove(i);
            return typed;
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static string tooltip { get; set; } = "";

        /// <summary>
        /// The position rectangle is ignored and nothing is laid out, whereas Unity draws the label
        /// inside it.
        /// </summary>
        public static void Label(Rect position, string text) => GUIHost.Record("Label", new GUIContent(text));
        public static void Box(Rect position, GUIContent content) => GUIHost.Record("Box", content);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            GUIHost.Record("Window", new GUIContent(text));
            func(id);
            return clientRect;
        }
        /// <summary>
        /// Empty in this stub, so windows never move, unlike Unity, where this lets the user drag
        /// the window.
        /// </summary>
        public static void DragWindow() { }
    }

    public static class GUILayout
    {
        /// <summary>
        /// The width is ignored and an empty option is returned, unlike Unity, whose option carries
        /// the fixed width into layout.
        /// </summary>
        public static GUILayoutOption Width(float w) => new GUILayoutOption();
        public static GUILayoutOption Height(float h) => new GUILayoutOption();

        public static void Label(string text, params GUILayoutOption[] options) => GUIHost.Record("Label", new GUIContent(text));
        public static void Label(GUIContent content, params GUILayoutOption[] options) => GUIHost.Record("Label", content);
        public static bool Button(string text, params GUILayoutOption[] options) { GUIHost.Record("Button", new GUIContent(text)); return GUIHost.Clicked(text); }
        public static string TextField(string text, params GUILayoutOption[] options)
        {
            text = GUIHost.Field(text);
            GUIHost.Record("TextField", new GUIContent(text));
            return text;
        }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            GUIHost.Record("Toggle", new GUIContent(text));
            return GUIHost.Clicked(text) ? !value : value;
        }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        /// <summary>
        /// The position is returned unchanged, so it never scrolls, unlike Unity, which returns the
        /// position after user scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
    }
}
