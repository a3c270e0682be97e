// Stand-in for Unity's IMGUI (GUI, GUIStyle): each OnGUI pass records what it drew (boxes, labels, buttons and whether
// each button was enabled); a button whose text the host clicked (EngineHost.Click) returns true once, in the next pass.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }

    public enum EventType { Repaint = 7 }

    /// <summary>The event an OnGUI pass handles: the host runs one Repaint pass per frame.</summary>
    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
    }

    public class GUIStyleState { public Color textColor { get; set; } = Color.white; }

    public class GUIStyle
    {
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; set; } = new();
    }

    /// <summary>One thing drawn by an OnGUI pass: Kind is "box", "label" or "button".</summary>
    public sealed class GuiItem
    {
        public string Kind, Text;
        public bool Enabled;
        public override string ToString() => Kind == "button" ? $"[button{(Enabled ? "" : ", disabled")}] {Text}" : $"[{Kind}] {Text}";
    }

    public static class GUI
    {
        internal static List<GuiItem> Pass = new();
        internal static string Clicked;

        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        static void Add(string kind, string text) => Pass.Add(new GuiItem { Kind = kind, Text = text ?? "", Enabled = enabled });

        public static void Box(Rect position, string text) => Add("box", text);
        public static void Label(Rect position, string text) => Add("label", text);
        public static void Label(Rect position, string text, GUIStyle style) => Add("label", text);
        public static bool Button(Rect position, string text)
        {
            Add("button", text);
            if (!enabled || Clicked == null || Clicked != text) return false;
            Clicked = null;
            return true;
        }
        public static void DrawTexture(Rect position, Texture image) { }
    }
}
