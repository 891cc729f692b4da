// Stand-in for the Unity engine (UnityEngine): objects, the GameObject/Transform hierarchy, MonoBehaviour
// lifecycle under a small engine loop (Engine.Step is the stand-in's own), Time, Debug and Application.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public int GetInstanceID() => id;
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) { bool x = a, y = b; return x || y ? ReferenceEquals(a, b) : true; }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && !this;
        public override int GetHashCode() => id;
        public override string ToString() => name;
        internal virtual void DestroyNow() { destroyed = true; }
        public static void Destroy(Object o) { if (o) Engine.pendingDestroy.Add(o); }
        /// <summary>
        /// This stub does nothing, whereas Unity moves the object into its DontDestroyOnLoad scene
        /// so that loading another scene leaves it alive.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var c = (T)Engine.Clone(original, null); var t = (c as GameObject)?.transform ?? (c as Component)?.transform;
            if (t) { t.position = position; t.rotation = rotation; }
            return c;
        }
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.Roots().SelectMany(g => g.GetComponentsInChildren<T>()).ToArray();
    }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelf = true, inWorld = true;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name; var t = new Transform(); t.gameObject = this; components.Add(t); Engine.world.Add(this);
            foreach (var type in types) AddComponent(type);
        }
        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public bool activeInHierarchy => !destroyed && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool Live => activeInHierarchy && transform.root.gameObject.inWorld;
        public Scene scene => new Scene(transform.root.gameObject.inWorld && !destroyed);
        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            var before = GetComponentsInChildren<MonoBehaviour>(true).Where(b => b.isActiveAndEnabled).ToList();
            activeSelf = value;
            if (value) Engine.Activate(this); else foreach (var b in before) Engine.Disable(b);
        }
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true); c.gameObject = this; components.Add(c);
            if (c is MonoBehaviour b) Engine.Wake(b);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component GetComponent(Type t) => components.FirstOrDefault(c => c && t.IsInstanceOfType(c));
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T[] GetComponents<T>() => components.Where(c => c && c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>(); Collect(transform, includeInactive, result); return result.ToArray();
        }
        static void Collect<T>(Transform t, bool inactive, List<T> into)
        {
            if (!t || !inactive && !t.gameObject.activeInHierarchy) return;
            into.AddRange(t.gameObject.GetComponents<T>());
            foreach (var c in t.children.ToArray()) Collect(c, inactive, into);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            // The includeInactive argument is ignored, so a match on an inactive parent is
            // returned too, whereas Unity skips inactive GameObjects unless includeInactive is
            // true.
            for (var t = transform; t; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null && (Component)(object)c) return c; }
            return default;
        }
        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var c in transform.children.ToArray()) c.gameObject.DestroyNow();
            foreach (var c in components.Skip(1).ToArray()) c.DestroyNow();
            transform.SetParent(null, false); transform.destroyed = true; base.DestroyNow(); Engine.world.Remove(this);
        }
    }

    public struct Scene
    {
        readonly bool valid;
        internal Scene(bool valid) { this.valid = valid; }
        public bool IsValid() => valid;
    }

    public partial class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject ? gameObject.name : ""; set { if (gameObject) gameObject.name = value; } }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type t) => gameObject.GetComponent(t);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        internal override void DestroyNow()
        {
            if (destroyed) return;
            // Destroying a Transform here destroys its whole GameObject, whereas Unity refuses to
            // destroy a Transform component and logs an error instead.
            if (this is Transform) { gameObject.DestroyNow(); return; }
            if (this is MonoBehaviour b) Engine.Kill(b);
            base.DestroyNow(); gameObject?.components.Remove(this);
        }
    }

    public partial class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return; on = value;
                if (this is MonoBehaviour b && gameObject.Live) { if (value) Engine.Enable(b); else Engine.Disable(b); }
            }
        }
        public bool isActiveAndEnabled => on && gameObject && gameObject.activeInHierarchy;
        internal void SetEnabledSilently(bool value) => on = value;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, onEnabled;
    }

    /// <summary>The stand-in's coroutine: a routine stepped once a frame; a yielded IEnumerator runs to its end first.</summary>
    public sealed class Coroutine
    {
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        public Coroutine(IEnumerator r) { stack.Push(r); }
        /// <summary>Runs to the next plain yield; false once the routine has ended.</summary>
        public bool Step()
        {
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                if (top.Current is IEnumerator inner) { stack.Push(inner); continue; }
                // Any yielded value that is not an IEnumerator pauses for exactly one step,
                // whatever it is, whereas Unity gives yield instructions such as WaitForSeconds
                // their own timing.
                return true;
            }
            return false;
        }
    }

    public sealed partial class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentT;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root => parentT ? parentT.root : this;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this) return;
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            bool wasLive = gameObject.Live;
            parentT?.children.Remove(this); parentT = p; p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; localScale = p ? Div(scale, p.lossyScale) : scale; }
            if (!wasLive && gameObject.Live) Engine.Activate(gameObject);
        }
        static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);
        public Matrix4x4 localToWorldMatrix => parentT ? parentT.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale) : Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => parentT ? parentT.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentT ? parentT.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentT ? parentT.rotation * localRotation : localRotation;
            set => localRotation = parentT ? Quaternion.Inverse(parentT.rotation) * value : value;
        }
        public Vector3 lossyScale => parentT ? Vector3.Scale(parentT.lossyScale, localScale) : localScale;
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);
        public void Rotate(Vector3 eulers, Space space) { var q = Quaternion.Euler(eulers); if (space == Space.Self) localRotation = localRotation * q; else rotation = q * rotation; }
        public void Rotate(Vector3 axis, float angle) => localRotation = localRotation * Quaternion.AngleAxis(angle, axis);
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/')) { t = t.children.FirstOrDefault(c => c.name == part); if (!t) return null; }
            return t;
        }
        public Transform FindChild(string name) => Find(name);
        public bool IsChildOf(Transform p) { for (var t = this; t; t = t.parentT) if (t == p) return true; return false; }
    }

    public enum Space { World, Self }

    public static class Time
    {
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float fixedDeltaTime { get; internal set; } = 1f / 60f;
        public static float time { get; internal set; }
        /// <summary>
        /// Unscaled time is the same clock as time here, whereas Unity's unscaledTime ignores
        /// Time.timeScale and so differs from time whenever timeScale is not 1.
        /// </summary>
        public static float unscaledTime => time;
        public static float realtimeSinceStartup => (float)Engine.clock.Elapsed.TotalSeconds + Engine.skipped;
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        /// <summary>
        /// Warnings and errors go to the console exactly like Log, whereas Unity keeps each
        /// message's log type so it is shown and filtered as a warning or an error.
        /// </summary>
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine(message);
    }

    public static class Application
    {
        /// <summary>
        /// Always false in this stub, whereas Unity reports true when the player runs in batch
        /// mode, started with the -batchmode command-line option.
        /// </summary>
        public static bool isBatchMode => false;
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public readonly int order; public DefaultExecutionOrder(int order) { this.order = order; } }

    /// <summary>The stand-in's engine loop: lifecycle messages, frames, deferred destruction and cloning.</summary>
    public static class Engine
    {
        internal static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        internal static float skipped;
        internal static readonly List<GameObject> world = new List<GameObject>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static IEnumerable<GameObject> Roots() => world.Where(g => g && !g.transform.parent && g.inWorld).ToList();

        /// <summary>Marks a root as a prefab held by the game: out of the world, so no messages run on it.</summary>
        public static void MakePrefab(GameObject g) => g.inWorld = false;

        /// <summary>Moves real time on, as if seconds had passed (deadlines read realtimeSinceStartup).</summary>
        public static void Skip(float seconds) => skipped += seconds;

        public static void Send(Component c, string message)
        {
            var type = c.GetType();
            if (!messages.TryGetValue((type, message), out var m))
            {
                for (var t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = m;
            }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogError("Exception in " + type.Name + "." + message + ": " + e.InnerException); }
        }

        internal static void Wake(MonoBehaviour b)
        {
            if (b.awoken || !b.gameObject.Live) return;
            b.awoken = true; live.Add(b); Send(b, "Awake");
            if (b && b.enabled && b.gameObject.activeInHierarchy) Enable(b);
        }
        internal static void Enable(MonoBehaviour b) { if (b.onEnabled) return; b.onEnabled = true; Send(b, "OnEnable"); }
        internal static void Disable(MonoBehaviour b) { if (!b.onEnabled) return; b.onEnabled = false; Send(b, "OnDisable"); }
        internal static void Kill(MonoBehaviour b)
        {
            Disable(b);
            if (b.awoken) { Send(b, "OnDestroy"); live.Remove(b); }
        }
        internal static void Activate(GameObject g)
        {
            if (!g.Live) return;
            foreach (var b in g.GetComponentsInChildren<MonoBehaviour>(false)) { if (!b.awoken) Wake(b); else if (b.enabled) Enable(b); }
        }

        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        static int Order(MonoBehaviour b)
        {
            var t = b.GetType();
            if (!orders.TryGetValue(t, out var o)) orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            return o;
        }

        /// <summary>Plays one frame of dt seconds: Start, FixedUpdate, Update, LateUpdate, then destruction.</summary>
        public static void Step(float dt = 1f / 60f)
        {
            // Each Step runs FixedUpdate exactly once, with fixedDeltaTime set to dt, whereas
            // Unity keeps its own fixed timestep and may run FixedUpdate zero or several times in
            // one frame.
            Time.deltaTime = dt; Time.fixedDeltaTime = dt; Time.time += dt; Time.frameCount++;
            var list = live.Where(b => b && b.isActiveAndEnabled).OrderBy(Order).ToList();
            foreach (var b in list) if (!b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
            foreach (var b in list) if (b.isActiveAndEnabled) Send(b, "FixedUpdate");
            foreach (var b in list) if (b.isActiveAndEnabled) Send(b, "Update");
            // Animators (not MonoBehaviours) advance after Update, before LateUpdate, as the engine orders them.
            foreach (var a in world.Where(g => g.Live).SelectMany(g => g.GetComponents<Animator>()).ToList()) if (a.isActiveAndEnabled) a.Update(dt);
            foreach (var b in list) if (b.isActiveAndEnabled) Send(b, "LateUpdate");
            Flush();
        }

        /// <summary>Destroys what Destroy deferred to the end of the frame.</summary>
        public static void Flush()
        {
            while (pendingDestroy.Count > 0) { var o = pendingDestroy[0]; pendingDestroy.RemoveAt(0); o.DestroyNow(); }
        }

        /// <summary>Runs a routine as a coroutine to its end, one step a frame.</summary>
        public static void Run(IEnumerator routine, int maxFrames = 100000)
        {
            var c = new Coroutine(routine);
            for (int i = 0; i < maxFrames && c.Step(); i++) Step();
        }

        internal static Object Clone(Object original, Transform parent)
        {
            var source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) return CloneAsset(original);
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(source, map);
            foreach (var pair in map.ToList()) if (pair.Key is Component c && !(c is Transform)) CopyFields(c, (Component)pair.Value, map);
            copy.name = source.name + "(Clone)";
            copy.inWorld = true; copy.transform.SetParent(parent, false);
            if (!parent) { copy.transform.localPosition = source.transform.position; copy.transform.localRotation = source.transform.rotation; }
            foreach (var b in copy.GetComponentsInChildren<MonoBehaviour>(true)) Wake(b);
            return original is GameObject ? copy : map[original];
        }

        static GameObject CloneTree(GameObject g, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(g.name) { activeSelf = g.activeSelf, layer = g.layer, inWorld = false };
            map[g] = copy; map[g.transform] = copy.transform;
            copy.transform.localPosition = g.transform.localPosition; copy.transform.localRotation = g.transform.localRotation; copy.transform.localScale = g.transform.localScale;
            foreach (var c in g.components.Skip(1))
            {
                var n = (Component)Activator.CreateInstance(c.GetType(), true); n.gameObject = copy; copy.components.Add(n); map[c] = n;
                if (c is Behaviour b) ((Behaviour)n).SetEnabledSilently(b.enabled);
            }
            foreach (var child in g.transform.children) CloneTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField)) || t.Assembly == typeof(Engine).Assembly)) continue;
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            if (v is Array a && a.GetType().GetElementType() is Type e)
            {
                var copy = Array.CreateInstance(e, a.Length);
                for (int i = 0; i < a.Length; i++) copy.SetValue(Remap(a.GetValue(i), map), i);
                return copy;
            }
            // Any generic collection, a Dictionary included, is copied into a new instance here
            // without remapping its elements, so a list of the source's own objects still points
            // at the source. Unity's Instantiate instead redirects references inside serialized
            // lists to the copies and does not serialize dictionaries, so those are left at their
            // initial values.
            if (v is ICollection && v.GetType().IsGenericType) return Activator.CreateInstance(v.GetType(), v);
            if (v != null && v.GetType().IsValueType && !v.GetType().IsPrimitive && !v.GetType().IsEnum && v.GetType().Namespace != "UnityEngine")
            {
                var boxed = v; foreach (var f in v.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) f.SetValue(boxed, Remap(f.GetValue(boxed), map));
                return boxed;
            }
            return v;
        }

        static Object CloneAsset(Object original)
        {
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            if (original is Mesh m) ((Mesh)(object)copy).CopyFrom(m);
            else if (original is Material mat) ((Material)(object)copy).CopyFrom(mat);
            else CopyFields(original, copy, new Dictionary<Object, Object>());
            copy.name = original.name + "(Clone)"; return copy;
        }
    }
}
