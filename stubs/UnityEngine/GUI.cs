// Stand-in for Unity's immediate-mode GUI: the screen's size, and windows whose function runs at once and whose
// labels are recorded row by row (a horizontal group is one row), so a run can read what a plug-in's OnGUI drew in
// the frame. The record is cleared at the start of each frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }

    public sealed class GUIStyleState
    {
        public Texture2D background;
    }

    public sealed class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), onNormal = new GUIStyleState(), hover = new GUIStyleState(), onHover = new GUIStyleState(),
            active = new GUIStyleState(), onActive = new GUIStyleState(), focused = new GUIStyleState(), onFocused = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { }
    }

    public sealed class GUISkin
    {
        public GUIStyle window = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        internal readonly float width;
        internal GUILayoutOption(float width) { this.width = width; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        /// <summary>A window drawn in this frame: its title and its rows of labels.</summary>
        public sealed class WindowRecord
        {
            public string title;
            public Rect rect;
            public readonly List<List<string>> rows = new List<List<string>>();
        }

        public static readonly GUISkin skin = new GUISkin();
        /// <summary>The windows drawn in this frame, by id.</summary>
        public static readonly Dictionary<int, WindowRecord> windows = new Dictionary<int, WindowRecord>();
        internal static WindowRecord current;
        internal static bool horizontal;

        internal static void NewFrame() { windows.Clear(); }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            current = windows[id] = new WindowRecord { title = text, rect = clientRect };
            try { func(id); }
            finally { current = null; horizontal = false; }
            return clientRect;
        }

        public static void DragWindow(Rect position) { }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(width); }

        public static void Label(string text, params GUILayoutOption[] options)
        {
            var window = GUI.current;
            if (window == null) return;
            if (!GUI.horizontal || window.rows.Count == 0) window.rows.Add(new List<string>());
            window.rows[window.rows.Count - 1].Add(text);
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
            GUI.current?.rows.Add(new List<string>());
            GUI.horizontal = true;
        }

        public static void EndHorizontal() { GUI.horizontal = false; }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }
    }
}
