// Stand-in for Unity's immediate-mode GUI (one Repaint pass a frame): GUILayout records each OnGUI pass's controls; EngineLoop.Click/Type/Slide act in the next pass.
using System.Collections.Generic;
using System.Globalization;
namespace UnityEngine
{
    public class GUIStyle
    {
        public int fontSize;
    }
    public class GUISkin { public GUIStyle label = new GUIStyle(), button = new GUIStyle(), box = new GUIStyle(); }
    public sealed class GUILayoutOption { }
    public enum EventType { Repaint = 7 }
    public sealed class Event { public static Event current { get; } = new Event(); public EventType type => EventType.Repaint; }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
        public static bool enabled = true;
    }

    public static class GUILayout
    {
        internal static List<string> last = new List<string>();
        internal static readonly List<string> clicks = new List<string>();
        internal static readonly Dictionary<int, string> typed = new Dictionary<int, string>();
        internal static readonly Dictionary<int, float> slid = new Dictionary<int, float>();
        static List<string> controls = new List<string>();
        static int fields, sliders;
        internal static void Begin() { controls = new List<string>(); fields = sliders = 0; }
        internal static void End() { last = controls; clicks.Clear(); typed.Clear(); slid.Clear(); }
        internal static void Reset() { Begin(); End(); GUI.skin = new GUISkin(); GUI.enabled = true; }
        static bool Hit(string text) => GUI.enabled && clicks.Remove(text);
        public static void Label(string text, params object[] options) => controls.Add("label " + text);
        public static bool Button(string text, params object[] options) { controls.Add("button " + text); return Hit(text); }
        public static bool Toggle(bool value, string text, params object[] options)
        {
            if (Hit(text)) value = !value;
            controls.Add("toggle [" + (value ? "x" : " ") + "] " + text);
            return value;
        }
        public static string TextField(string text, params object[] options)
        {
            int n = ++fields;
            if (GUI.enabled && typed.TryGetValue(n, out var t)) text = t;
            controls.Add("textfield " + n + ": " + text);
            return text;
        }
        public static float HorizontalSlider(float value, float min, float max, params object[] options)
        {
            int n = ++sliders;
            if (GUI.enabled && slid.TryGetValue(n, out var v)) value = Mathf.Clamp(v, min, max);
            controls.Add(string.Format(CultureInfo.InvariantCulture, "slider {0}: {1:0.0##} ({2}..{3})", n, value, min, max));
            return value;
        }
        /// <summary>
        /// Areas and horizontal or vertical groups do nothing here, so controls get no position,
        /// unlike Unity's layout, which places them within these groups.
        /// </summary>
        public static void BeginArea(Rect screenRect, params object[] options) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params object[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params object[] options) { }
        public static void EndVertical() { }
        /// <summary>
        /// Returns the position unchanged, so nothing ever scrolls, unlike Unity, which returns the
        /// position moved by user scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params object[] options) => scrollPosition;
        public static void EndScrollView() { }
        /// <summary>
        /// Ignores the height and returns a blank option, unlike Unity, where the option fixes the
        /// control's height.
        /// </summary>
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
    }
}
