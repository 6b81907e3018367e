// Stand-in for the Unity engine (UnityEngine): the objects, components, values and frame loop that
// the plug-in uses. It renders nothing; EngineHost is where the host plays the engine's part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>
        /// Removes the object's behaviours from the frame loop at once, running their OnDestroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                // Unity defers an object's destruction until after the current frame's Update
                // loop; this stub removes the components and children at once.
                foreach (Component component in gameObject.m_components.ToArray()) Destroy(component);
                foreach (Transform child in gameObject.transform.m_children.ToArray()) Destroy(child.gameObject);
            }
            else if (obj is Component component)
            {
                component.gameObject.m_components.Remove(component);
                if (component is MonoBehaviour behaviour && MonoBehaviour.s_live.Remove(behaviour)) behaviour.Send("OnDestroy");
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        /// <summary>
        /// A RectTransform among the components takes the place of the plain Transform.
        /// </summary>
        public GameObject(string name = "GameObject", params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type type in components.Where(t => t != typeof(RectTransform))) AddComponent(type);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here, while Unity sends OnEnable or OnDisable to the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => m_active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Creates the component and runs its Awake, as the engine does.
        /// </summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (component is MonoBehaviour behaviour)
            {
                MonoBehaviour.s_live.Add(behaviour);
                // Only Awake is sent here. Unity also sends OnEnable at this point and Start
                // before the behaviour's first Update, and this stub never calls either.
                behaviour.Send("Awake");
            }
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            m_components.Add(component);
        }

        public T GetComponent<T>() where T : class => m_components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() where T : class => GetComponentsInChildren<T>().FirstOrDefault();

        /// <summary>
        /// This object's and its children's components, depth first, passing over inactive objects.
        /// </summary>
        public T[] GetComponentsInChildren<T>() where T : class
        {
            if (!m_active) return Array.Empty<T>();
            return m_components.OfType<T>().Concat(transform.m_children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;

        public Transform parent
        {
            get => m_parent;
            set
            {
                m_parent?.m_children.Remove(this);
                m_parent = value;
                m_parent?.m_children.Add(this);
            }
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta;
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain field in the stub; in Unity, enabled is a property, and changing it
        /// sends OnEnable or OnDisable.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Every behaviour added and not destroyed, in the order the engine runs them.
        /// </summary>
        internal static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            EngineHost.Resume(this, routine);
            return new Coroutine();
        }

        /// <summary>
        /// Calls the engine message of that name (Awake, Update, OnGUI, OnDestroy), private ones too.
        /// </summary>
        internal void Send(string message)
        {
            MethodInfo method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            if (method != null) ((Action)Delegate.CreateDelegate(typeof(Action), this, method))();
        }
    }

    public class ScriptableObject : Object
    {
    }

    public class Coroutine
    {
    }

    public class WaitForSeconds
    {
        internal readonly float m_seconds;

        public WaitForSeconds(float seconds)
        {
            m_seconds = seconds;
        }
    }

    /// <summary>
    /// The engine's part, driven by the host: a frame advances Time.time, runs Update of each active
    /// behaviour, then OnGUI for each queued mouse event and for the repaint, then resumes the
    /// coroutines whose wait has passed. Keys pressed count for the next frame only.
    /// </summary>
    public static class EngineHost
    {
        private static readonly List<(MonoBehaviour owner, IEnumerator routine, float wakeAt)> s_waiting = new List<(MonoBehaviour, IEnumerator, float)>();
        private static readonly List<Event> s_mouseEvents = new List<Event>();
        private static Vector2 s_mousePosition;

        public static void PressKey(KeyCode key) => Input.s_keysDown.Add(key);

        public static void QueueMouse(EventType type, Vector2 position) => s_mouseEvents.Add(new Event { type = type, mousePosition = position });

        public static void Frame(float deltaTime = 0.1f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (MonoBehaviour behaviour in Running()) behaviour.Send("Update");

            foreach (Event mouseEvent in s_mouseEvents)
            {
                s_mousePosition = mouseEvent.mousePosition;
                SendOnGUI(mouseEvent);
            }
            s_mouseEvents.Clear();
            GUI.drawn.Clear();
            // Unity also sends a Layout event to OnGUI before each input and repaint event; this
            // stub sends none.
            SendOnGUI(new Event { type = EventType.Repaint, mousePosition = s_mousePosition });

            foreach (var waiting in s_waiting.Where(w => Time.time >= w.wakeAt).ToArray())
            {
                s_waiting.Remove(waiting);
                // Only a destroyed owner stops its coroutine here. In Unity, deactivating the
                // owner's GameObject stops the coroutine as well, while this stub keeps resuming
                // it.
                if (MonoBehaviour.s_live.Contains(waiting.owner)) Resume(waiting.owner, waiting.routine);
            }
            Input.s_keysDown.Clear();
        }

        private static void SendOnGUI(Event guiEvent)
        {
            Event.current = guiEvent;
            foreach (MonoBehaviour behaviour in Running()) behaviour.Send("OnGUI");
        }

        private static List<MonoBehaviour> Running() => MonoBehaviour.s_live.Where(b => b.enabled && b.gameObject.activeInHierarchy).ToList();

        internal static void Resume(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine.MoveNext())
            {
                float wait = routine.Current is WaitForSeconds seconds ? seconds.m_seconds : 0f;
                s_waiting.Add((owner, routine, Time.time + wait));
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_keysDown = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => s_keysDown.Contains(key);
    }

    public enum KeyCode
    {
        Escape,
        F8,
        F9
    }

    public static class Screen
    {
        /// <summary>
        /// Unity's Screen.width and height are read-only and report the real window size; this stub
        /// starts at 1920 by 1080 and lets the host set them.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Cursor
    {
        public static bool visible { get; set; }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);

        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    }

    public struct Vector4
    {
        public float x;
        public float y;
        public float z;
        public float w;
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
        public static Color green => new Color(0f, 1f, 0f);
        public static Color yellow => new Color(1f, 0.92f, 0.016f);
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public bool Contains(Vector2 point) => point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
    }

    public class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private readonly Color[] m_pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => m_pixels[y * width + x] = color;

        /// <summary>
        /// The body is empty here; Unity's Apply uploads the pixels that were set to the graphics
        /// card.
        /// </summary>
        public void Apply()
        {
        }
    }

    public class Sprite : Object
    {
        internal Sprite(Texture2D texture)
        {
            this.texture = texture;
            textureRect = new Rect(0f, 0f, texture.width, texture.height);
        }

        public Texture2D texture { get; }
        public Rect textureRect { get; }
        public Vector4 border { get; }
    }

    public class Font : Object
    {
    }

    public enum FontStyle
    {
        Normal,
        Bold
    }

    public enum TextAnchor
    {
        UpperLeft,
        MiddleLeft,
        MiddleCenter
    }

    public enum TextClipping
    {
        Overflow,
        Clip
    }

    public enum HorizontalWrapMode
    {
        Wrap
    }

    /// <summary>
    /// Text size without a font renderer: a character is taken as half the font size wide and a
    /// line as 1.2 times it high; rich-text tags take no room.
    /// </summary>
    internal static class TextMetrics
    {
        private static string[] Lines(string text) => Regex.Replace(text ?? "", "<.*?>", "").Split('\n');

        public static float Width(string text, int fontSize) => Lines(text).Max(l => l.Length) * fontSize * 0.5f;

        public static float Height(string text, int fontSize, float width, bool wrap)
        {
            int lines = Lines(text).Sum(l => wrap ? Math.Max(1, (int)Math.Ceiling(l.Length * fontSize * 0.5f / width)) : 1);
            return lines * fontSize * 1.2f;
        }
    }
}
