/*
 * Stand-in for the Unity engine's immediate-mode GUI: GUI, its styles and skin, and Event. A
 * button answers a press and release inside its rect, a slider follows a press or drag inside its
 * rect, and on the repaint pass every control is recorded so the host can print what was drawn.
 */
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, MouseDrag, Repaint, Used }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleLeft, MiddleCenter, MiddleRight, LowerRight }
    public enum ScaleMode { StretchToFill }

    public sealed class Event
    {
        public static Event current { get; internal set; }

        public EventType type { get; internal set; }
        public int button { get; internal set; }
        public Vector2 mousePosition { get; internal set; }

        public void Use() => type = EventType.Used;
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            richText = other.richText;
            padding = other.padding;
            margin = other.margin;
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            hover = new GUIStyleState { background = other.hover.background, textColor = other.hover.textColor };
            active = new GUIStyleState { background = other.active.background, textColor = other.active.textColor };
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; }
        public RectOffset padding { get; set; }
        public RectOffset margin { get; set; }
        public GUIStyleState normal { get; private set; } = new GUIStyleState();
        public GUIStyleState hover { get; private set; } = new GUIStyleState();
        public GUIStyleState active { get; private set; } = new GUIStyleState();
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle();
    }

    public static class GUI
    {
        private static Rect? _hotButton;
        private static Rect? _hotSlider;

        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        /// <summary>
        /// Stored but never read here; Unity uses depth to order the OnGUI calls of different
        /// scripts.
        /// </summary>
        public static int depth { get; set; }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Record("Label", position, Plain(text, style));
        }

        public static void DrawTexture(Rect position, Texture image) => Record("Texture", position, image?.name);

        /// <summary>
        /// scaleMode and alphaBlend are ignored and the texture is only recorded by name; Unity
        /// draws it fitted by scaleMode.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(position, image);

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Record("Button", position, Plain(text, style));
            Event e = Event.current;
            if (e.type == EventType.MouseDown && e.button == 0 && position.Contains(e.mousePosition))
            {
                _hotButton = position;
                e.Use();
            }
            else if (e.type == EventType.MouseUp && _hotButton.Equals(position))
            {
                _hotButton = null;
                e.Use();
                return position.Contains(e.mousePosition);
            }
            return false;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            Event e = Event.current;
            bool press = e.type == EventType.MouseDown && e.button == 0 && position.Contains(e.mousePosition);
            if (press) _hotSlider = position;
            // A drag moves the value here only while the pointer stays inside the rect; Unity's
            // slider keeps following a drag that leaves it.
            if (press || (e.type == EventType.MouseDrag && _hotSlider.Equals(position) && position.Contains(e.mousePosition)))
            {
                float t = Mathf.Clamp01((e.mousePosition.x - position.x) / position.width);
                value = leftValue + (rightValue - leftValue) * t;
                e.Use();
            }
            else if (e.type == EventType.MouseUp && _hotSlider.Equals(position))
            {
                _hotSlider = null;
                e.Use();
            }
            Record("Slider", position, value.ToString("0.##"));
            return value;
        }

        private static string Plain(string text, GUIStyle style)
        {
            // Only b, i and color tags are removed, since nothing is rendered; Unity draws them as
            // styled text.
            return style.richText ? Regex.Replace(text, "</?(b|i|color)(=[^>]*)?>", "") : text;
        }

        private static void Record(string kind, Rect position, string text)
        {
            if (Event.current.type == EventType.Repaint) EngineLoop.Drawn.Add($"{kind} {position} {text}");
        }
    }
}
