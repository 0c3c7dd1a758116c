// Stand-in for UnityEngine (frame loop, messages, coroutines, destroy, Time, Resources, scenes), written for this project.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        internal static double now;
        public static float time => (float)now;
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal double until;
        internal Coroutine waitFor;
        internal int frame;
        internal bool done;
    }

    // Stub-only: the frame loop the host drives in place of the engine.
    public static class Engine
    {
        internal static readonly List<Transform> roots = new List<Transform>();
        internal static string sceneName = "";
        static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly List<(Object obj, double due)> delayed = new List<(Object, double)>();
        static readonly List<Object> deferred = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly Type[] collisionArgs = { typeof(Collision) };
        const double Eps = 1e-6;

        public static void Step(float dt = 1f / 60f)
        {
            Time.deltaTime = dt;
            // Each Step sets fixedDeltaTime to the frame's dt and runs FixedUpdate exactly once.
            // Unity instead keeps fixedDeltaTime as a setting, 0.02 by default, and runs
            // FixedUpdate zero or more times per frame to keep pace with it.
            Time.fixedDeltaTime = dt;
            Time.now += dt;
            Time.frameCount++;
            foreach (var mb in Behaviours())
                if (Runs(mb) && !mb.started) { mb.started = true; Send(mb, "Start"); }
            Phase("FixedUpdate");
            Phase("Update");
            foreach (var c in routines.ToArray()) Resume(c);
            routines.RemoveAll(c => c.done);
            Phase("LateUpdate");
            foreach (var d in delayed.FindAll(d => d.due <= Time.now + Eps)) deferred.Add(d.obj);
            delayed.RemoveAll(d => d.due <= Time.now + Eps);
            while (deferred.Count > 0)
            {
                var batch = deferred.ToArray();
                deferred.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
        }

        public static void Run(float seconds)
        {
            for (int i = 0, n = (int)Math.Round(seconds * 60.0); i < n; i++) Step();
        }

        public static void LoadScene(string name)
        {
            foreach (var r in roots.ToArray())
                if (!r.gameObject.keepOnLoad) DestroyNow(r.gameObject);
            sceneName = name;
        }

        public static void Collide(GameObject a, Collider other, Vector3 relativeVelocity)
        {
            if (a == null || !a.activeInHierarchy) return;
            var col = new Collision { collider = other, rigidbody = other != null ? other.attachedRigidbody : null, relativeVelocity = relativeVelocity };
            foreach (var c in a.components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.destroyed) continue;
                var m = Message(mb.GetType(), "OnCollisionEnter", collisionArgs);
                if (m != null) Invoke(mb, m, new object[] { col });
                else Send(mb, "OnCollisionEnter");
            }
        }

        internal static List<GameObject> Objects()
        {
            var list = new List<GameObject>();
            foreach (var r in roots.ToArray()) Collect(r, list);
            return list;
        }

        static void Collect(Transform t, List<GameObject> into)
        {
            if (!t.gameObject.activeSelf) return;
            into.Add(t.gameObject);
            foreach (var c in t.children) Collect(c, into);
        }

        static List<MonoBehaviour> Behaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in Objects())
                foreach (var c in go.components)
                    if (c is MonoBehaviour mb && !mb.destroyed) list.Add(mb);
            return list;
        }

        static bool Runs(MonoBehaviour mb) => !mb.destroyed && mb.on && mb.go.activeInHierarchy;

        static void Phase(string message)
        {
            foreach (var mb in Behaviours())
                if (mb.started && Runs(mb)) Send(mb, message);
        }

        static MethodInfo Message(Type type, string name, Type[] args)
        {
            var key = (type, args.Length == 0 ? name : name + "/1");
            if (messages.TryGetValue(key, out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args, null);
            return messages[key] = m;
        }

        static void Send(MonoBehaviour mb, string name)
        {
            var m = Message(mb.GetType(), name, Type.EmptyTypes);
            if (m != null) Invoke(mb, m, null);
        }

        // Called through the MethodInfo so Harmony patches apply; errors are printed and the loop goes on.
        static void Invoke(MonoBehaviour mb, MethodInfo m, object[] args)
        {
            try
            {
                // Here any message that returns IEnumerator is started as a coroutine, Awake and
                // Update included. Unity runs only some messages, such as Start and the collision
                // messages, as coroutines, and will not run Awake or Update that way.
                if (m.Invoke(mb, args) is IEnumerator e) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { LogException(e.InnerException ?? e); }
        }

        internal static void LogError(string message) => Console.Error.WriteLine("[Error] " + message);
        internal static void LogException(Exception e) => LogError(e.ToString());

        // Awake once when first active in the hierarchy; OnEnable/OnDisable as enabled && active changes.
        internal static void UpdateState(Component c, bool active)
        {
            if (!(c is MonoBehaviour mb) || mb.destroyed || mb.dying) return;
            if (active && !mb.awoken)
            {
                mb.awoken = true;
                Send(mb, "Awake");
                if (mb.destroyed) return;
                active = mb.go.activeInHierarchy;
            }
            if (!active) StopCoroutines(mb);
            bool live = active && mb.on;
            if (live == mb.live) return;
            mb.live = live;
            Send(mb, live ? "OnEnable" : "OnDisable");
        }

        internal static void Refresh(GameObject go)
        {
            if (go.destroyed) return;
            foreach (var c in go.components.ToArray()) UpdateState(c, go.activeInHierarchy);
            foreach (var t in go.transform.children.ToArray()) Refresh(t.gameObject);
        }

        internal static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.destroyed) return;
            if (t > 0f) delayed.Add((obj, Time.now + t));
            else deferred.Add(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed || obj.dying) return;
            switch (obj)
            {
                case Transform:
                    LogError("Can't destroy Transform component of '" + obj.name + "'. Destroy the GameObject instead.");
                    break;
                case GameObject go:
                    DestroyTree(go);
                    break;
                case Component c:
                    Kill(c);
                    c.go.components.Remove(c);
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        static void Kill(Component c)
        {
            c.dying = true;
            if (c is MonoBehaviour mb)
            {
                StopCoroutines(mb);
                if (mb.live) { mb.live = false; Send(mb, "OnDisable"); }
                if (mb.awoken) Send(mb, "OnDestroy");
            }
            if (c is Collider col) Collider.all.Remove(col);
            c.destroyed = true;
        }

        static void DestroyTree(GameObject go)
        {
            go.dying = true;
            foreach (var c in go.components.ToArray())
                if (!(c is Transform)) Kill(c);
            foreach (var ch in go.transform.children.ToArray()) DestroyTree(ch.gameObject);
            go.transform.Siblings().Remove(go.transform);
            go.transform.destroyed = true;
            go.destroyed = true;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour mb, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (mb.destroyed || mb.go == null || !mb.go.activeInHierarchy)
            {
                LogError("Coroutine couldn't be started because the game object '" + mb.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = mb };
            c.stack.Push(routine);
            routines.Add(c);
            Advance(c);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour mb)
        {
            foreach (var c in routines)
                if (ReferenceEquals(c.owner, mb)) c.done = true;
        }

        static void Resume(Coroutine c)
        {
            if (c.done) return;
            if (c.owner.destroyed || !c.owner.go.activeInHierarchy) { c.done = true; return; }
            if (c.frame >= Time.frameCount || Time.now + Eps < c.until || (c.waitFor != null && !c.waitFor.done)) return;
            Advance(c);
        }

        // Runs the routine to its next yield: null waits a frame, WaitForSeconds a time,
        // a nested IEnumerator runs in place, a Coroutine is waited for.
        static void Advance(Coroutine c)
        {
            c.frame = Time.frameCount;
            c.until = 0;
            c.waitFor = null;
            while (!c.done && c.stack.Count > 0)
            {
                var top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { LogException(e); c.done = true; return; }
                if (c.done) return;
                if (!more) { c.stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator inner: c.stack.Push(inner); continue;
                    case WaitForSeconds w: c.until = Time.now + w.seconds; return;
                    case Coroutine other: c.waitFor = other; return;
                    default: return;
                }
            }
            c.done = true;
        }
    }

    public static class Resources
    {
        static readonly List<(string path, Object asset)> assets = new List<(string, Object)>();

        // Stub-only: registers an asset under a resource path.
        public static void Add(string path, Object asset) => assets.Add((path, asset));

        public static T Load<T>(string path) where T : Object
        {
            foreach (var (p, a) in assets)
                if (string.Equals(p, path, StringComparison.OrdinalIgnoreCase) && a is T t && a != null) return t;
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var dir = path.Trim('/');
            var found = new List<T>();
            foreach (var (p, a) in assets)
                if ((dir.Length == 0 || string.Equals(p, dir, StringComparison.OrdinalIgnoreCase)
                     || p.StartsWith(dir + "/", StringComparison.OrdinalIgnoreCase)) && a is T t && a != null)
                    found.Add(t);
            return found.ToArray();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene { name = Engine.sceneName };
    }
}
