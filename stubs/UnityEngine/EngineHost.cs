// Stand-in for the engine (no part of the real engine is available here): the host's part. It
// registers the scenes as code that builds them, loads them, runs the frames (one fixed step of
// 0.02 s each), sends the messages, runs coroutines, and attaches and presses the keyboard.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static class EngineHost
    {
        public const float Step = 0.02f;
        internal const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        internal static int frame;
        internal static int activeScene = -1, pendingScene = -1;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Component> components = new List<Component>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> pendingDestroys = new List<Object>();
        internal static readonly List<(Object obj, double at)> timedDestroys = new List<(Object, double)>();
        static readonly Dictionary<int, Action> scenes = new Dictionary<int, Action>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static bool building;

        /// <summary>Seconds since the start, and whether a moment in them has come.</summary>
        internal static double Now => frame * (double)Step;
        internal static bool Due(double at) => Now >= at - 1e-6;

        public static void RegisterScene(int buildIndex, Action build) => scenes[buildIndex] = build;

        /// <summary>A fresh start: time from zero, the keyboard released, then the scene loaded.</summary>
        public static void Start(int buildIndex)
        {
            frame = 0;
            Keyboard.current = null;
            pendingScene = -1;
            Load(buildIndex);
        }

        public static void Run(float seconds)
        {
            for (int n = Mathf.RoundToInt(seconds / Step); n > 0; n--) Frame();
        }

        /// <summary>
        /// Each frame runs exactly one FixedUpdate, one physics step of Step seconds and one
        /// Update. In Unity, the number of fixed steps per frame varies with the frame's length.
        /// </summary>
        public static void Frame()
        {
            frame++;
            foreach (MonoBehaviour b in Live())
                if (!b.started) { b.started = true; Send(b, "Start"); }
            Call("FixedUpdate");
            Physics.Simulate(Step);
            Call("Update");
            foreach (Coroutine c in coroutines.ToList())
            {
                if (c.done) continue;
                if (Object.IsNull(c.owner) || !c.owner.gameObject.activeInHierarchy) { c.owner.StopCoroutine(c); continue; }
                bool ready = c.waitingFor != null ? c.waitingFor.done
                    : c.resumeAt > 0 ? Due(c.resumeAt)
                    : c.yieldedFrame < frame;
                if (ready) Resume(c);
            }
            Call("LateUpdate");
            DestroyPending();
            if (pendingScene >= 0)
            {
                int index = pendingScene;
                pendingScene = -1;
                Load(index);
            }
        }

        /// <summary>Every object of the old scene is destroyed, the builder runs, then Awake.</summary>
        static void Load(int buildIndex)
        {
            foreach (GameObject go in objects.ToList()) go.destroyed = true;
            foreach (Component c in components) c.destroyed = true;
            objects.Clear();
            components.Clear();
            colliders.Clear();
            behaviours.Clear();
            coroutines.Clear();
            pendingDestroys.Clear();
            timedDestroys.Clear();
            Physics.Clear();
            activeScene = buildIndex;
            building = true;
            try { scenes[buildIndex](); }
            finally { building = false; }
            Awake(components.OfType<MonoBehaviour>());
            DestroyPending();
        }

        /// <summary>Keeps a built object and its children out of the scene, as a prefab.</summary>
        public static GameObject Prefab(GameObject go)
        {
            go.inScene = false;
            objects.Remove(go);
            foreach (Transform child in go.transform.children) Prefab(child.gameObject);
            return go;
        }

        /// <summary>Sets a component's field by name, private serialized ones included, as a scene file would.</summary>
        public static void Set(object target, string field, object value) => FieldOf(target, field).SetValue(target, value);

        /// <summary>Reads a field by name, as the engine's inspector shows it.</summary>
        public static T Get<T>(object target, string field) => (T)FieldOf(target, field).GetValue(target);

        static FieldInfo FieldOf(object target, string field)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(field, Fields | BindingFlags.DeclaredOnly);
                if (f != null) return f;
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }

        public static void AttachKeyboard() => Keyboard.current = new Keyboard();

        /// <summary>Holds a key down from the next frame on.</summary>
        public static void Press(Key key)
        {
            KeyControl k = Keyboard.current[key];
            if (!k.pressed) k.downFrame = frame + 1;
            k.pressed = true;
        }

        public static void Release(Key key) => Keyboard.current[key].pressed = false;

        internal static void AddComponent(Component c)
        {
            components.Add(c);
            if (c is Collider collider) colliders.Add(collider);
            if (!(c is MonoBehaviour b)) return;
            var attribute = (DefaultExecutionOrder)Attribute.GetCustomAttribute(b.GetType(), typeof(DefaultExecutionOrder));
            b.executionOrder = attribute?.order ?? 0;
            int at = behaviours.FindLastIndex(o => o.executionOrder <= b.executionOrder);
            // Behaviours with equal execution order run in the order they were added, an order
            // Unity does not promise.
            behaviours.Insert(at + 1, b);
        }

        /// <summary>Awake, once, for the behaviours of an active object of the scene and its active children.</summary>
        internal static void AwakeTree(GameObject root) => Awake(root.GetComponentsInChildren<MonoBehaviour>(true));

        static void Awake(IEnumerable<MonoBehaviour> candidates)
        {
            // While a builder runs, Awake is held back and then run for the whole scene, like
            // objects from a scene file. In Unity, AddComponent on an active object calls Awake at
            // once.
            if (building) return;
            foreach (MonoBehaviour b in candidates.ToList())
                if (!b.awoken && !b.destroyed && b.gameObject.inScene && b.gameObject.activeInHierarchy) { b.awoken = true; Send(b, "Awake"); }
        }

        static List<MonoBehaviour> Live() => behaviours.Where(b => b.awoken && IsLive(b)).ToList();

        static bool IsLive(MonoBehaviour b) =>
            !b.destroyed && !b.pendingDestroy && !b.gameObject.pendingDestroy && b.enabled && b.gameObject.inScene && b.gameObject.activeInHierarchy;

        static void Call(string message)
        {
            foreach (MonoBehaviour b in Live()) if (b.started && IsLive(b)) Send(b, message);
        }

        internal static void SendMessage(GameObject go, string message, object argument)
        {
            foreach (MonoBehaviour b in go.components.OfType<MonoBehaviour>().ToList())
                if (b.awoken && IsLive(b)) Send(b, message, argument);
        }

        // Messages are found by name whatever their access.
        static void Send(MonoBehaviour b, string message, params object[] arguments)
        {
            var key = (b.GetType(), message);
            if (!methods.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = b.GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, Fields | BindingFlags.DeclaredOnly);
                methods[key] = m;
            }
            try { m?.Invoke(b, m.GetParameters().Length == 0 ? null : arguments); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        /// <summary>Runs a routine up to its next yield and records what it waits for.</summary>
        internal static void Resume(Coroutine c)
        {
            while (true)
            {
                c.waitingFor = null;
                c.resumeAt = 0;
                c.yieldedFrame = frame;
                if (c.done) return;
                if (!c.routine.MoveNext()) { End(c); return; }
                object y = c.routine.Current;
                if (y is WaitForSeconds w) c.resumeAt = Now + w.seconds;
                else if (y is Coroutine inner)
                {
                    if (inner.done) continue;
                    c.waitingFor = inner;
                }
                return;
            }
        }

        // A routine that ends hands on at once to the routines waiting for it.
        static void End(Coroutine c)
        {
            c.done = true;
            coroutines.Remove(c);
            foreach (Coroutine waiter in coroutines.Where(o => o.waitingFor == c).ToList()) Resume(waiter);
        }

        static void DestroyPending()
        {
            for (int i = timedDestroys.Count - 1; i >= 0; i--)
                if (Due(timedDestroys[i].at))
                {
                    Object.Destroy(timedDestroys[i].obj);
                    timedDestroys.RemoveAt(i);
                }
            while (pendingDestroys.Count > 0)
            {
                Object o = pendingDestroys[0];
                pendingDestroys.RemoveAt(0);
                if (o is GameObject go) DestroyTree(go);
                else if (o is Component c) DestroyComponent(c);
            }
        }

        static void DestroyTree(GameObject go)
        {
            foreach (Transform child in go.transform.children.ToList()) DestroyTree(child.gameObject);
            go.transform.SetParent(null, false);
            foreach (Component c in go.components.ToList()) DestroyComponent(c);
            go.destroyed = true;
            objects.Remove(go);
        }

        static void DestroyComponent(Component c)
        {
            c.destroyed = true;
            c.gameObject.components.Remove(c);
            components.Remove(c);
            if (c is Collider collider) colliders.Remove(collider);
            if (c is MonoBehaviour b) behaviours.Remove(b);
            coroutines.RemoveAll(r => r.owner == (object)c);
        }
    }
}
