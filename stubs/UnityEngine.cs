// Stand-in for the UnityEngine assembly: objects with a destroyed state, game objects and their
// components, transforms, time, the main-thread synchronization context and the frame loop that
// calls Awake, Update, LateUpdate and OnDestroy. Only what the plug-in and the example host use.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        // A destroyed object tests false and compares equal to null, as in the engine.
        public static implicit operator bool(Object value) => !ReferenceEquals(value, null) && !value.destroyed;
        public static bool operator ==(Object a, Object b) => !a || !b ? !a && !b : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object value ? this == value : other == null && !this;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>
        /// Destroys the object at once, within this call, whereas Unity delays the actual
        /// destruction until after the current Update loop; here the object tests false and its
        /// awake behaviours run OnDestroy before Destroy returns.
        /// </summary>
        public static void Destroy(Object value)
        {
            if (!value) return;
            if (value is GameObject root)
            {
                foreach (Transform child in root.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (Component component in root.components.ToArray()) Destroy(component);
                if (root.transform.parent != null) root.transform.parent.children.Remove(root.transform);
            }
            else if (value is Component component)
            {
                if (component is MonoBehaviour behaviour && behaviour.awake) Engine.Call(behaviour, "OnDestroy");
                component.gameObject.components.Remove(component);
                Engine.behaviours.Remove(component as MonoBehaviour);
            }
            value.destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform scan = transform; scan != null; scan = scan.parent)
                if (includeInactive || scan.gameObject.activeInHierarchy)
                {
                    T found = scan.gameObject.GetComponent<T>();
                    if (found != null) return found;
                }
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awake;
        internal readonly Dictionary<string, float> invokes = new();
        /// <summary>
        /// Times the call on unscaled time and keeps one pending call per method name, so a second
        /// Invoke of the same name replaces the first; Unity uses scaled time and schedules each
        /// Invoke separately.
        /// </summary>
        public void Invoke(string methodName, float time) => invokes[methodName] = Time.unscaledTime + time;
        public bool IsInvoking(string methodName) => invokes.ContainsKey(methodName);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private bool active;
        public Transform transform { get; }

        public GameObject(string name = "GameObject", bool active = true)
        {
            this.name = name;
            this.active = active;
            transform = new Transform { gameObject = this, name = name };
            components.Add(transform);
        }

        public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        // Behaviours added to an inactive object wake when it is first activated.
        public void SetActive(bool value)
        {
            active = value;
            if (activeInHierarchy) Engine.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            if (activeInHierarchy && component is MonoBehaviour behaviour) Engine.Wake(behaviour);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components) if (component is T found && component) return found;
            return default;
        }
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length == 0 ? default : found[0];
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }
        private static void Collect<T>(GameObject root, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !root.activeInHierarchy) return;
            foreach (Component component in root.components) if (component is T found && component) result.Add(found);
            foreach (Transform child in root.transform.children) Collect(child.gameObject, includeInactive, result);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        private Transform parentTransform;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Transform parent
        {
            get => parentTransform;
            set { parentTransform?.children.Remove(this); parentTransform = value; value?.children.Add(this); }
        }
        // Yaw only: the world here is flat.
        public Vector3 forward
        {
            get { double yaw = rotation.eulerAngles.y * Math.PI / 180; return new Vector3((float)Math.Sin(yaw), 0, (float)Math.Cos(yaw)); }
        }
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
    }

    public sealed class Sprite : Object { }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        /// <summary>
        /// Compares all three floats exactly, unlike Unity, where == also treats vectors that
        /// differ by a tiny amount as equal.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);
        public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);
        public bool Equals(Vector3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object other) => other is Vector3 value && Equals(value);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => FormattableString.Invariant($"({x:0.##}, {y:0.##}, {z:0.##})");
    }

    // Keeps the Euler angles themselves; yaw is folded into 0..360 as the engine reports it.
    public struct Quaternion
    {
        public Vector3 eulerAngles { get; private set; }
        public static Quaternion identity => default;
        /// <summary>
        /// Only yaw is folded; pitch and roll stay as given, while Unity reports every Euler angle
        /// in 0..360.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z) => new() { eulerAngles = new Vector3(x, ((y % 360) + 360) % 360, z) };
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    // The main thread's context: posted callbacks wait in a queue that the frame loop runs.
    public sealed class UnitySynchronizationContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new();
        public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
        /// <summary>
        /// Runs the callback at once on the calling thread, whereas Unity's context, when called
        /// off the main thread, queues the callback and blocks until the main thread has run it.
        /// </summary>
        public override void Send(SendOrPostCallback d, object state) => d(state);
        internal void Run() { while (queue.TryDequeue(out var item)) item.Item1(item.Item2); }

        public static UnitySynchronizationContext InitializeMainThread()
        {
            var context = new UnitySynchronizationContext();
            SetSynchronizationContext(context);
            Engine.context = context;
            return context;
        }
    }

    // The frame loop the engine would run: time, posted callbacks, Invoke timers, Update, LateUpdate.
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> behaviours = new();
        internal static UnitySynchronizationContext context;
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new();

        /// <summary>
        /// Never calls Start, OnEnable or OnDisable, which Unity does call.
        /// </summary>
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.frameCount++;
            context?.Run();
            MonoBehaviour[] live = behaviours.ToArray();
            foreach (MonoBehaviour behaviour in live) Timers(behaviour);
            foreach (MonoBehaviour behaviour in live) if (Live(behaviour)) Call(behaviour, "Update");
            foreach (MonoBehaviour behaviour in live) if (Live(behaviour)) Call(behaviour, "LateUpdate");
        }

        private static bool Live(MonoBehaviour behaviour) => behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy;

        private static void Timers(MonoBehaviour behaviour)
        {
            if (behaviour.invokes.Count == 0 || !Live(behaviour)) return;
            foreach (var pair in new List<KeyValuePair<string, float>>(behaviour.invokes))
                if (Time.unscaledTime >= pair.Value) { behaviour.invokes.Remove(pair.Key); Call(behaviour, pair.Key); }
        }

        internal static void Wake(GameObject root)
        {
            foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(false)) Wake(behaviour);
        }

        internal static void Wake(MonoBehaviour behaviour)
        {
            if (behaviour.awake) return;
            behaviour.awake = true;
            behaviours.Add(behaviour);
            Call(behaviour, "Awake");
        }

        // Messages are found by name on the type or its bases, whatever their visibility.
        internal static void Call(MonoBehaviour behaviour, string message)
        {
            Type type = behaviour.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type scan = type; scan != null && method == null; scan = scan.BaseType)
                    method = scan.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            try { method?.Invoke(behaviour, null); }
            catch (TargetInvocationException error) { Console.WriteLine("Exception in " + type.Name + "." + message + ": " + error.InnerException); }
        }
    }
}
