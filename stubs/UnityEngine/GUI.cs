// Stand-in for the Unity engine's immediate-mode GUI (GUI, GUIStyle, GUISkin). Not a renderer:
// GUI.Label records its text and alpha, and DrawnLabels holds the labels of the last OnGUI pass.
using System.Collections.Generic;

namespace UnityEngine
{
    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            normal.textColor = other.normal.textColor;
        }

        public int fontSize { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        private static readonly List<(string text, float alpha)> _labels = new List<(string text, float alpha)>();

        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;

        /// <summary>What the last OnGUI pass drew: each label's text and its alpha on screen.</summary>
        public static IReadOnlyList<(string text, float alpha)> DrawnLabels => _labels;

        public static void Label(Rect position, string text, GUIStyle style) => _labels.Add((text, color.a * style.normal.textColor.a));

        internal static void BeginPass()
        {
            _labels.Clear();
            color = Color.white;
        }
    }
}
