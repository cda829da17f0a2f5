// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement), which cannot run here.
// Only the members the plugin and the example call. There is no frame loop, renderer or hierarchy:
// whoever drives the frames sets Input and Time and sends the messages; GUI records each label's text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public class Object { }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        // no hierarchy here, so the only parent is the component's own GameObject
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        public Vector3 position;
        public Vector3 forward = new Vector3(0, 0, 1);
    }

    public class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();
        public Transform transform { get; }

        /// <summary>
        /// The name is dropped here, whereas a Unity GameObject keeps it as its name.
        /// </summary>
        public GameObject(string name) => transform = AddComponent<Transform>();

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        // calls the method of that name on every component that has one
        public void SendMessage(string methodName, params object[] args)
        {
            // A component without the method is skipped silently here; Unity's SendMessage by
            // default logs an error when nothing receives it.
            foreach (var c in components.ToArray()) Call(c, methodName, args);
        }

        static void Call(Component c, string name, params object[] args)
            => c.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, args);
    }

    public class Camera : Behaviour
    {
        public static Camera main;
        /// <summary>
        /// The first camera created becomes main here; Unity's Camera.main is the first enabled
        /// camera tagged MainCamera.
        /// </summary>
        void Awake() => main ??= this;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
        public override string ToString() => Vector3.Format(x, y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        /// <summary>
        /// Any index other than 0 or 1 gives z here, whereas Unity throws for an index outside 0 to
        /// 2.
        /// </summary>
        public float this[int i] => i == 0 ? x : i == 1 ? y : z;
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1e-5f ? this * (1 / magnitude) : default;
        public void Normalize() => this = normalized;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static float Angle(Vector3 from, Vector3 to)
        {
            float m = from.magnitude * to.magnitude;
            if (m < 1e-15f) return 0;
            float cos = (from.x * to.x + from.y * to.y + from.z * to.z) / m;
            return (float)(Math.Acos(Math.Clamp(cos, -1f, 1f)) * 180 / Math.PI);
        }

        public override string ToString() => Format(x, y, z);
        // adding 0 turns -0 into 0
        internal static string Format(params float[] v)
            => "(" + string.Join(", ", v.Select(f => (f + 0f).ToString("0.##", CultureInfo.InvariantCulture))) + ")";
    }

    // Unity's names and numbers for the keys used
    public enum KeyCode
    {
        Return = 13, Escape = 27,
        Alpha1 = 49, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, D = 100, S = 115, W = 119,
        KeypadEnter = 271, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        Mouse0 = 323, Mouse1 = 324,
    }

    public static class Input
    {
        // the keys that go down this frame and are held during it
        public static readonly HashSet<KeyCode> keys = new HashSet<KeyCode>();
        /// <summary>
        /// Here a key counts as going down in every frame it is held. Unity's GetKeyDown is true
        /// only in the frame the key goes down.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => keys.Contains(key);
        public static bool GetKey(KeyCode key) => keys.Contains(key);
    }

    public static class Time
    {
        public static float time, unscaledTime;
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
        public static int Min(int a, int b) => Math.Min(a, b);
    }

    // an axis-aligned box of the given size around its transform's position
    public class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();
        public Vector3 size;
        void Awake() => all.Add(this);
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
    }

    public static class Physics
    {
        // every box the ray crosses within maxDistance
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Collider.all)
            {
                Vector3 lo = c.transform.position - c.size * 0.5f, hi = lo + c.size;
                float near = 0, far = maxDistance;
                for (int i = 0; i < 3 && near <= far; i++)
                {
                    if (Math.Abs(direction[i]) < 1e-8f)
                    {
                        if (origin[i] < lo[i] || origin[i] > hi[i]) far = -1;
                        continue;
                    }
                    float t1 = (lo[i] - origin[i]) / direction[i], t2 = (hi[i] - origin[i]) / direction[i];
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                }
                // A box that contains the origin is hit at distance 0 here; Unity's raycasts miss
                // colliders they start inside.
                if (near <= far) hits.Add(new RaycastHit { collider = c, distance = near });
            }
            return hits.ToArray();
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) => this.text = text;
    }

    public class GUIStyle
    {
        public int fontSize = 13;
        public bool richText;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; richText = other.richText; }
        // no fonts here: a character is half the font size wide
        public Vector2 CalcSize(GUIContent content) => new Vector2(content.text.Length * fontSize / 2f, fontSize * 1.2f);
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
        public static Color color = new Color(1, 1, 1, 1);
        // the text of each label drawn, rich-text tags rendered away; a shadow drawn just before the
        // same text counts once
        public static readonly List<string> labels = new List<string>();

        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (style.richText) text = Regex.Replace(text, "<[^>]*>", "");
            if (labels.Count == 0 || labels[labels.Count - 1] != text) labels.Add(text);
        }

        public static void Box(Rect position, string text) { }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        /// <summary>
        /// The event fires at once here and no scene is loaded. Unity finishes loading in a later
        /// frame and only then raises sceneLoaded.
        /// </summary>
        public static void LoadScene(string sceneName) => sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
    }
}
