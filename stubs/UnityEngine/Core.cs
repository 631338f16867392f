// Stand-in for the engine's core types (UnityEngine.CoreModule): time, objects, components and
// the small maths the plugin uses. The host program steps Time and calls each MonoBehaviour's Update.
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>Seconds since start, stepped by the host once a frame.</summary>
        public static float unscaledTime { get; set; }
    }

    public class Object
    {
        public string name { get; set; } = "";

        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Only a component is removed, and at once. A GameObject passed here stays in the list
        /// that FindObjectsOfType and Behaviours read, while Unity destroys GameObjects too and
        /// does it after the current frame's updates.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is Component c) c.gameObject?.Remove(c);
        }

        /// <summary>Every component of type T on a live GameObject.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
            => GameObject.All.SelectMany(g => g.Components).OfType<T>().ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is true for any component that sits on a GameObject, because nothing here disables
        /// a behaviour or deactivates an object. Unity also requires the component to be enabled
        /// and its hierarchy active.
        /// </summary>
        public bool isActiveAndEnabled => gameObject != null;
    }

    public class MonoBehaviour : Behaviour
    {
        private MethodInfo _update;
        private bool _procurado;

        /// <summary>Host side: calls the private Update the engine calls each frame.</summary>
        public void RunUpdate()
        {
            if (!_procurado)
            {
                _procurado = true;
                _update = GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            }
            _update?.Invoke(this, null);
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> Components = new();

        public GameObject(string name) { this.name = name; All.Add(this); }

        public T AddComponent<T>() where T : Component, new()
        {
            // Unity would call Awake and OnEnable here, and Start before the first Update. This
            // stub calls none of them, only Update, through RunUpdate.
            var c = new T { gameObject = this };
            Components.Add(c);
            return c;
        }

        internal void Remove(Component c) => Components.Remove(c);

        /// <summary>Host side: each MonoBehaviour on a live GameObject, in the order they were added.</summary>
        public static IEnumerable<MonoBehaviour> Behaviours() => All.ToList().SelectMany(g => g.Components.ToList()).OfType<MonoBehaviour>();
    }

    public static class Mathf
    {
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) { t = Mathf.Clamp01(t); return new(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t); }
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
        public override string ToString() => FormattableString.Invariant($"({x:0.##}, {y:0.##})");
    }

    public struct Vector3
    {
        public float x, y;
        /// <summary>
        /// The z argument is dropped, because this Vector3 has no z field, unlike Unity's.
        /// </summary>
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1, 1);
        public static Color black => new(0, 0, 0, 1);
        public static Color gray => new(0.5f, 0.5f, 0.5f, 1);
        public static Color clear => new(0, 0, 0, 0);
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object o) => o is Color c && c == this;
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        public static implicit operator Color32(Color c)
        {
            static byte B(float v) => (byte)Math.Round(Mathf.Clamp01(v) * 255f);
            return new(B(c.r), B(c.g), B(c.b), B(c.a));
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin { get => x; set { width += x - value; x = value; } }
        public float yMin { get => y; set { height += y - value; y = value; } }
        public float xMax { get => x + width; set => width = value - x; }
        public float yMax { get => y + height; set => height = value - y; }
        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
    }

    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter, MiddleRight }
}
