// Stand-in for the Unity engine (UnityEngine): objects, components and the frame loop in one
// process, without rendering; only the members that the plugin, the game stand-in and the host use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        /// <summary>A live copy in the scene, with its children; the Awake of its components runs.</summary>
        public static GameObject Instantiate(GameObject original) => original.Copy(original.name + "(Clone)", true);

        /// <summary>
        /// Runs at once, OnDestroy included; Unity's Destroy only marks the object and destroys it
        /// later in the frame.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);

        public static void DestroyImmediate(Object o)
        {
            if (!o) return;
            if (o is GameObject go)
            {
                go.transform.SetParent(null, true);
                Engine.roots.Remove(go);
                foreach (Transform child in go.transform.children.ToArray()) DestroyImmediate(child.gameObject);
                foreach (Component c in go.components.ToArray()) DestroyImmediate(c);
            }
            else if (o is Component c)
            {
                Engine.Call(c, "OnDestroy");
                c.gameObject.components.Remove(c);
                Engine.behaviours.Remove(c as MonoBehaviour);
                Engine.invokes.RemoveAll(i => i.target == c);
            }
            o.destroyed = true;
        }

        /// <summary>The live components of type T in active objects of the scene.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            Engine.roots.ToArray().SelectMany(r => r.Tree()).Where(g => g.activeSelf).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool live;

        public GameObject(string name) : this(name, true) { }

        /// <summary>An object that is not live is a prefab: its components do not wake.</summary>
        internal GameObject(string name, bool live)
        {
            this.name = name;
            this.live = live;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            if (live) Engine.roots.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        /// <summary>
        /// Only sets the flag; Unity also calls OnEnable or OnDisable on the object's behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched too; Unity's GetComponentInParent without arguments
            // skips them.
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T c) return c;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Tree().Where(g => includeInactive || g.activeSelf).SelectMany(g => g.components.OfType<T>()).ToArray();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            if (live) Engine.Awake(c);
            return c;
        }

        internal IEnumerable<GameObject> Tree() => new[] { this }.Concat(transform.children.SelectMany(t => t.gameObject.Tree()));

        internal GameObject Copy(string copyName, bool makeLive)
        {
            var copy = new GameObject(copyName, false) { activeSelf = activeSelf };
            copy.transform.position = transform.position;
            copy.transform.localScale = transform.localScale;
            foreach (Component c in components.Skip(1))
            {
                var clone = (Component)c.Clone();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            foreach (Transform child in transform.children)
                child.gameObject.Copy(child.gameObject.name, false).transform.SetParent(copy.transform, false);
            if (!makeLive) return copy;
            Engine.roots.Add(copy);
            foreach (GameObject g in copy.Tree().ToArray())
            {
                g.live = true;
                foreach (Component c in g.components.ToArray()) Engine.Awake(c);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        /// <summary>
        /// A shallow MemberwiseClone, so reference fields still point at the original's objects;
        /// Unity's Instantiate points references within the copied hierarchy at the copies.
        /// </summary>
        internal object Clone() => MemberwiseClone();
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            Engine.invokes.Add(new Engine.Invoke { target = this, method = methodName, next = Time.time + time, rate = repeatRate });

        public void CancelInvoke() => Engine.invokes.RemoveAll(i => i.target == this);
    }

    public sealed class Transform : Component
    {
        public Vector3 position;
        public Vector3 localScale = Vector3.one;
        internal Transform parent;
        internal readonly List<Transform> children = new();

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// worldPositionStays is ignored and position never changes with the parent; Unity keeps
        /// the local position when it is false.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            // An unparented object is not put back among the roots; in Unity it becomes a root
            // object again.
            if (parent == null) return;
            parent.children.Add(this);
            Engine.roots.Remove(gameObject);
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 one => new(1, 1, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public override string ToString() => FormattableString.Invariant($"({x:0.00}, {y:0.00}, {z:0.00})");
    }

    public struct Quaternion
    {
        public static Quaternion identity => default;
    }

    public static class Mathf
    {
        /// <summary>
        /// Math.Clamp throws when min exceeds max; Unity's Mathf.Clamp does not.
        /// </summary>
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static int Min(int a, int b) => Math.Min(a, b);
    }

    /// <summary>Game time runs at 10 frames a second.</summary>
    public static class Time
    {
        public static float time => Engine.Frames / 10f;
        public static float unscaledTime => time;
        public static int frameCount => Engine.Frames;
    }

    public enum KeyCode { None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, LeftShift, RightShift }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Sprite : Object { }

    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new();
        public AssetBundle(params Object[] objects) { foreach (Object o in objects) assets[o.name] = o; }
        public T LoadAsset<T>(string assetName) where T : Object => assets.TryGetValue(assetName, out Object o) ? o as T : null;
    }

    /// <summary>The engine loop: each call of Frame runs one frame of the live scene.</summary>
    public static class Engine
    {
        internal sealed class Invoke { public MonoBehaviour target; public string method; public float next, rate; }

        internal static readonly List<GameObject> roots = new();
        internal static readonly List<MonoBehaviour> behaviours = new();
        internal static readonly List<Invoke> invokes = new();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new();

        public static int Frames { get; private set; }

        /// <summary>Advances the clock, runs Start (once) and Update of live behaviours, then the due InvokeRepeating calls.</summary>
        public static void Frame()
        {
            Frames++;
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (!b || !b.gameObject.activeSelf) continue;
                if (!b.started) { b.started = true; Call(b, "Start"); }
                if (b) Call(b, "Update");
            }
            foreach (Invoke i in invokes.ToArray())
                if (i.target && i.next <= Time.time) { i.next += i.rate; Call(i.target, i.method); }
        }

        public static void Run(double seconds)
        {
            for (int i = 0; i < Math.Round(seconds * 10); i++) Frame();
        }

        internal static void Awake(Component c)
        {
            if (c is MonoBehaviour b) behaviours.Add(b);
            Call(c, "Awake");
        }

        internal static void Call(object target, string method)
        {
            Type type = target.GetType();
            if (!methods.TryGetValue((type, method), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                methods[(type, method)] = m;
            }
            try { m?.Invoke(target, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Error  : Unity Log] " + e.InnerException); }
        }
    }
}
