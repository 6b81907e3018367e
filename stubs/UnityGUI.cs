// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, Event) and its UI, event-system and
// UnityEvent types. Nothing is rendered: what a repaint draws is kept in GUI.drawn for the host.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        /// <summary>
        /// What the last repaint drew, in order: the rect, the text (null for a texture) and GUI.color.
        /// </summary>
        public static readonly List<(Rect rect, string text, Color color)> drawn = new List<(Rect, string, Color)>();

        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;

        /// <summary>
        /// The style argument is ignored here, whereas Unity's GUI.Label lays out and draws the
        /// text with it.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Draw(position, text);

        /// <summary>
        /// True, and the event used, when a mouse press lands inside the button.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Draw(position, text);
            Event e = Event.current;
            // A press counts on MouseDown itself here, whereas Unity's GUI.Button returns true
            // only on the MouseUp that ends a press begun on the button.
            if (e.type != EventType.MouseDown || !position.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }

        public static void DrawTexture(Rect position, Texture image) => Draw(position, null);

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => Draw(position, null);

        private static void Draw(Rect position, string text)
        {
            if (Event.current.type == EventType.Repaint) drawn.Add((position, text, color));
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize;
        public FontStyle fontStyle;
        public bool richText;
        public Font font;
        public bool wordWrap;
        public TextClipping clipping;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState active = new GUIStyleState();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            richText = other.richText;
            font = other.font;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
        }

        public float CalcHeight(GUIContent content, float width) => TextMetrics.Height(content.text, fontSize, width, wordWrap);
    }

    public class GUIStyleState
    {
        public Color textColor;
        public Texture2D background;

        internal GUIStyleState Copy() => (GUIStyleState)MemberwiseClone();
    }

    public class GUIContent
    {
        public string text;

        public GUIContent(string text)
        {
            this.text = text;
        }
    }

    public class Event
    {
        public static Event current { get; internal set; } = new Event { type = EventType.Repaint };

        public EventType type;
        public Vector2 mousePosition;

        public void Use() => type = EventType.Used;
    }

    public enum EventType
    {
        MouseDown,
        MouseDrag,
        MouseUp,
        Repaint,
        Used
    }
}

namespace UnityEngine.UI
{
    public class Text : Behaviour
    {
        public string text;
        public Color color;
        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment;
        public bool supportRichText;
        public HorizontalWrapMode horizontalOverflow;
        public bool raycastTarget = true;

        public float preferredWidth => TextMetrics.Width(text, fontSize);
    }

    public class Button : Behaviour
    {
        public UnityEngine.Events.UnityEvent onClick = new UnityEngine.Events.UnityEvent();
    }

    public class Dropdown : Behaviour
    {
        private int m_value;

        public List<string> options { get; } = new List<string>();
        public UnityEngine.Events.UnityEvent<int> onValueChanged = new UnityEngine.Events.UnityEvent<int>();

        /// <summary>
        /// Setting a new value raises onValueChanged.
        /// </summary>
        public int value
        {
            get => m_value;
            set
            {
                // Unity's Dropdown clamps a new value to the option list and ignores sets while
                // the list is empty, but this stub stores and raises any value.
                if (m_value == value) return;
                m_value = value;
                onValueChanged.Invoke(value);
            }
        }

        public void ClearOptions() => options.Clear();

        public void AddOptions(List<string> options) => this.options.AddRange(options);
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
    }

    public enum EventTriggerType
    {
        PointerEnter,
        PointerExit
    }

    public class EventTrigger : Behaviour
    {
        public List<Entry> triggers = new List<Entry>();

        public class Entry
        {
            public EventTriggerType eventID;
            public UnityEngine.Events.UnityEvent<BaseEventData> callback = new UnityEngine.Events.UnityEvent<BaseEventData>();
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly UnityEvent<object> m_event = new UnityEvent<object>();

        public void AddListener(UnityAction call) => m_event.AddListener(_ => call());

        public void Invoke() => m_event.Invoke(null);
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> m_calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => m_calls.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in m_calls.ToArray()) call(arg0);
        }
    }
}
