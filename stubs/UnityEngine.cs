// Stand-in for the Unity engine (UnityEngine): a plain, in-process replacement that lets the
// plug-in's code run outside the game. Objects, components and a transform hierarchy are kept
// in memory; time, input and random numbers are driven by the host. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        internal static readonly List<Object> s_live = new List<Object>();
        private readonly int _id = ++s_nextId;
        private string _name = "";
        internal bool m_destroyed;

        public Object() { s_live.Add(this); }

        public virtual string name { get => _name; set => _name = value ?? ""; }

        public int GetInstanceID() => _id;

        internal static void Send(object target, string method)
        {
            for (Type t = target.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                m.Invoke(target, null);
                return;
            }
        }

        /// <summary>
        /// Destruction happens at once here: the object compares equal to null and leaves the live
        /// list on return. Unity waits until the end of the current frame and sends OnDisable
        /// before OnDestroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToArray()) Destroy(child.gameObject);
                foreach (Component c in go.m_components.ToArray()) Destroy(c);
                if (go.transform.m_parent != null) go.transform.m_parent.m_children.Remove(go.transform);
            }
            else if (obj is Component comp)
            {
                if (comp is MonoBehaviour && comp.m_awoken) Send(comp, "OnDestroy");
                comp.m_gameObject?.m_components.Remove(comp);
            }
            obj.m_destroyed = true;
            s_live.Remove(obj);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go) return (T)(Object)go.Clone();
            if (original is Component c) return (T)(Object)c.gameObject.Clone().GetComponent(c.GetType());
            // A plain object is copied member by member and keeps its name unchanged, while Unity
            // adds "(Clone)" to the name of every copy.
            T copy = (T)original.MemberwiseClone();
            copy.m_destroyed = false;
            s_live.Add(copy);
            return copy;
        }

        /// <summary>
        /// The rotation argument is ignored; only the position is applied to the copy's transform.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original);
            GameObject go = copy as GameObject ?? (copy as Component)?.gameObject;
            if (go != null) go.transform.position = position;
            return copy;
        }

        internal Object CloneRaw() { Object o = (Object)MemberwiseClone(); o.m_destroyed = false; s_live.Add(o); return o; }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static bool operator ==(Object x, Object y) => IsNull(x) ? IsNull(y) : !IsNull(y) && ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !IsNull(exists);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => _id;
        public override string ToString() => name;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            AddComponent(typeof(Transform));
            foreach (Type t in components ?? Type.EmptyTypes) AddComponent(t);
        }

        public Transform transform { get; private set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.m_parent == null || transform.m_parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Activation only sends Awake to components that have not yet been woken. This stub never
        /// sends OnEnable or Start, which Unity sends on activation and before the first Update.
        /// </summary>
        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            if (activeInHierarchy) WakeAll();
            else foreach (Behaviour b in GetComponentsInChildren<Behaviour>(true)) if (b.m_awoken) Send(b, "OnDisable");
        }

        internal void WakeAll()
        {
            foreach (Component c in m_components.ToArray()) c.Wake();
            foreach (Transform child in transform.m_children.ToArray()) if (child.gameObject.activeInHierarchy) child.gameObject.WakeAll();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            if (c is Transform t)
            {
                Transform old = transform;
                if (old != null)
                {
                    t.m_parent = old.m_parent;
                    t.m_children.AddRange(old.m_children);
                    foreach (Transform child in t.m_children) child.m_parent = t;
                    if (t.m_parent != null) t.m_parent.m_children[t.m_parent.m_children.IndexOf(old)] = t;
                    t.position = old.position;
                    t.localScale = old.localScale;
                    m_components.Remove(old);
                    s_live.Remove(old);
                }
                transform = t;
                m_components.Insert(0, t);
                return t;
            }
            m_components.Add(c);
            if (activeInHierarchy) c.Wake();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.m_components.OfType<T>());
            foreach (Transform child in go.transform.m_children) Collect(child.gameObject, includeInactive, found);
        }

        /// <summary>
        /// Component copies are shallow, so references between components still point into the
        /// original hierarchy, while Unity remaps them to the matching objects in the copy.
        /// </summary>
        internal GameObject Clone()
        {
            GameObject copy = new GameObject(name + "(Clone)");
            copy.SetActive(false);
            foreach (Component c in m_components)
            {
                if (c is Transform) { copy.transform.position = transform.position; copy.transform.localScale = transform.localScale; continue; }
                Component cc = (Component)c.CloneRaw();
                cc.m_gameObject = copy;
                cc.m_awoken = false;
                copy.m_components.Add(cc);
            }
            foreach (Transform child in transform.m_children) child.gameObject.Clone().transform.SetParent(copy.transform, false);
            copy.SetActive(_active);
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken;

        internal void Wake()
        {
            if (m_awoken || m_destroyed) return;
            m_awoken = true;
            if (this is MonoBehaviour) Send(this, "Awake");
        }

        public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.m_parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Collider : Component { }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 position { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        /// <summary>Rotation is not modelled: the host sets the facing directly.</summary>
        public Vector3 forward { get; set; } = new Vector3(0f, 0f, 1f);
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public Transform parent => m_parent;

        /// <summary>
        /// worldPositionStays is ignored. Positions are stored as plain world values, so moving a
        /// parent does not move its children, unlike Unity's parent-relative transforms.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (gameObject.activeInHierarchy) gameObject.WakeAll();
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        /// <summary>
        /// Unity puts the rect's origin at minus pivot times size and takes the size of stretched
        /// anchors from the parent. Here the origin is always zero and the size is always
        /// sizeDelta.
        /// </summary>
        public Rect rect => new Rect(0f, 0f, sizeDelta.x, sizeDelta.y);
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
    }

    public class Shader : Object { }

    public class Material : Object
    {
        public Shader shader { get; set; }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] _pixels;
        private bool _readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (!_readable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            _pixels[y * width + x] = color;
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) _readable = false; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// The rect, pivot and pixelsPerUnit arguments are dropped; only the texture is kept.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite { texture = texture };
        }
    }

    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> _assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public bool isStreamedSceneAssetBundle => false;
        public string[] GetAllAssetNames() => _assets.Keys.ToArray();
        public T[] LoadAllAssets<T>() where T : Object => _assets.Values.OfType<T>().ToArray();
        public T LoadAsset<T>(string name) where T : Object => _assets.TryGetValue(name, out Object o) ? o as T : null;

        /// <summary>The engine's bundle format is not read here: a stream gives an empty bundle.</summary>
        public static AssetBundle LoadFromStream(Stream stream) => stream == null ? null : new AssetBundle();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_live.OfType<T>().ToArray();
    }

    public static class Physics
    {
        /// <summary>
        /// Only each collider's transform position is tested against the radius, not its shape or
        /// bounds as Unity does.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius) =>
            Object.s_live.OfType<Collider>()
                .Where(c => c.gameObject != null && c.gameObject.activeInHierarchy && Vector3.SqrMagnitude(c.transform.position - position) <= radius * radius)
                .ToArray();
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine("[Debug] " + message);
        public static void LogWarning(object message) => System.Console.WriteLine("[Debug Warning] " + message);
        public static void LogError(object message) => System.Console.WriteLine("[Debug Error] " + message);
    }

    /// <summary>Moved forward by the host, one frame at a time.</summary>
    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float deltaTime { get; private set; }

        /// <summary>One frame of the engine's loop: time moves by dt, then live active behaviours get Update.</summary>
        public static void Step(float dt)
        {
            // No time scale is modelled, so time and unscaledTime always advance by the same dt.
            deltaTime = dt;
            time += dt;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            foreach (MonoBehaviour b in Object.s_live.OfType<MonoBehaviour>().ToArray())
                if (b.m_awoken && b.enabled && b.gameObject != null && b.gameObject.activeInHierarchy) Object.Send(b, "Update");
        }
    }

    public enum KeyCode { None = 0, LeftShift = 304, RightShift = 303, LeftControl = 306, RightControl = 305 }

    /// <summary>Keys are held and released by the host.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => Held.Contains(key);
    }

    /// <summary>A real generator that the host can seed.</summary>
    public static class Random
    {
        /// <summary>
        /// The fixed seed of 0 makes every run repeat, while Unity seeds its generator differently
        /// at each start.
        /// </summary>
        private static System.Random s_random = new System.Random(0);
        public static void InitState(int seed) => s_random = new System.Random(seed);
        /// <summary>
        /// NextDouble never returns 1, while Unity's Random.value can return 1 because its range
        /// includes both ends.
        /// </summary>
        public static float value => (float)s_random.NextDouble();

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 v = new Vector3(value * 2f - 1f, value * 2f - 1f, value * 2f - 1f);
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
        public static float Ceil(float f) => (float)Math.Ceiling(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
    }

    public struct Vector2
    {
        public float x;
        public float y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public override string ToString() => "(" + x + ", " + y + ")";
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this * (1f / m) : zero; } }
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float SqrMagnitude(Vector3 v) => v.sqrMagnitude;

        public static Vector3 Slerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            float ma = a.magnitude, mb = b.magnitude;
            if (ma < 1e-5f || mb < 1e-5f) return a + (b - a) * t;
            Vector3 na = a * (1f / ma), nb = b * (1f / mb);
            float angle = (float)Math.Acos(Mathf.Clamp(Dot(na, nb), -1f, 1f));
            float length = ma + (mb - ma) * t;
            if (angle < 1e-4f) return (na + (nb - na) * t).normalized * length;
            float s = (float)Math.Sin(angle);
            Vector3 dir = na * ((float)Math.Sin((1f - t) * angle) / s) + nb * ((float)Math.Sin(t * angle) / s);
            return dir * length;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    public struct Quaternion
    {
        public float w;
        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Only named by a using directive of the plug-in; scenes are not modelled.</summary>
    public static class SceneManager { }
}
