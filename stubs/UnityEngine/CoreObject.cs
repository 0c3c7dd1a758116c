// Stand-in for UnityEngine (core object model: Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject, Instantiate), written for this project.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's core object model. A GameObject keeps a component list whose first entry is
    /// its Transform, and lifecycle and hierarchy effects are handed to Engine. For Instantiate,
    /// Cloner rebuilds the whole hierarchy, then copies fields by reflection and remaps references
    /// that point inside the copied tree.
    /// </summary>
    public enum FindObjectsSortMode { None, InstanceID }
    /// <summary>
    /// Only Sphere and Cube exist here, with Unity's values. CreatePrimitive builds a cube for
    /// every value except Sphere.
    /// </summary>
    public enum PrimitiveType { Sphere = 0, Cube = 3 }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    public class Object
    {
        string objName = "";
        internal bool destroyed, dying;

        public virtual string name { get => objName; set => objName = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name + " (" + GetType().FullName + ")";

        internal Object ShallowCopy() => (Object)MemberwiseClone();

        public static void Destroy(Object obj, float t = 0f) => Engine.Destroy(obj, t);
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // This marks the root of the object's hierarchy. Unity differs: DontDestroyOnLoad
            // works only on root GameObjects and ignores a child with a warning.
            if (go != null) go.transform.root.gameObject.keepOnLoad = true;
        }

        /// <summary>
        /// sortMode is ignored here, so results are never sorted by instance ID, unlike Unity with
        /// FindObjectsSortMode.InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (var go in Engine.Objects())
            {
                if (go is T g) { found.Add(g); continue; }
                foreach (var c in go.components)
                    if (!c.destroyed && c is T t) found.Add(t);
            }
            return found.ToArray();
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            var all = FindObjectsByType<T>(FindObjectsSortMode.None);
            return all.Length > 0 ? all[0] : null;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, 0, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, 0, default, default);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object =>
            (T)Cloner.Instantiate(original, parent, instantiateInWorldSpace ? 1 : 0, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Instantiate(original, null, 2, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Cloner.Instantiate(original, parent, 2, position, rotation);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// This only constructs the object, unlike Unity, which also calls Awake and OnEnable on a
        /// new ScriptableObject.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keepOnLoad;
        bool active = true;
        public int layer;
        /// <summary>
        /// Any string is accepted here, unlike Unity, where assigning a tag not defined in the
        /// project throws a UnityException.
        /// </summary>
        public string tag = "Untagged";
        public Transform transform { get; internal set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, (Type[])null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0;
            Attach(rect ? new RectTransform() : new Transform());
            Engine.roots.Add(transform);
            if (components != null)
                foreach (var t in components)
                    if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        internal GameObject(string name, Transform t) { this.name = name; Attach(t); }

        void Attach(Transform t) { transform = t; t.go = this; components.Add(t); }

        public bool activeSelf { get => active; internal set => active = value; }
        public bool activeInHierarchy => active && (transform.parentT == null || transform.parentT.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value || destroyed) return;
            bool was = activeInHierarchy;
            active = value;
            if (activeInHierarchy != was) Engine.Refresh(this);
        }

        public bool CompareTag(string t) => tag == t;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
                return type == typeof(RectTransform) ? transform.ToRect() : transform;
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var need in rc.types)
                    if (need != null && GetComponent(need) == null) AddComponent(need);
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            if (activeInHierarchy) Engine.UpdateState(c, true);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (!c.destroyed && c is T t) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>()
        {
            var r = new List<T>();
            foreach (var c in components) if (!c.destroyed && c is T t) r.Add(t);
            return r.ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var r = new List<T>();
            Collect(transform, includeInactive, r);
            return r.ToArray();
        }
        static void Collect<T>(Transform t, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (var c in t.gameObject.components) if (!c.destroyed && c is T x) into.Add(x);
            foreach (var ch in t.children) Collect(ch, includeInactive, into);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parentT)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        static Mesh sphereMesh, cubeMesh;
        static Material defaultMaterial;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            bool sphere = type == PrimitiveType.Sphere;
            var go = new GameObject(sphere ? "Sphere" : "Cube");
            go.AddComponent<MeshFilter>().sharedMesh = sphere ? (sphereMesh ??= SphereMesh()) : (cubeMesh ??= CubeMesh());
            go.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial ??= new Material(Shader.Find("Standard")) { name = "Default-Material" };
            if (sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }

        static Mesh CubeMesh()
        {
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f);
            var m = new Mesh
            {
                name = "Cube",
                vertices = v,
                triangles = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 }
            };
            m.RecalculateBounds();
            return m;
        }

        static Mesh SphereMesh()
        {
            const int rings = 8, segs = 12;
            var v = new List<Vector3>();
            var tri = new List<int>();
            for (int r = 0; r <= rings; r++)
                for (int s = 0; s <= segs; s++)
                {
                    float th = Mathf.PI * r / rings, ph = 2f * Mathf.PI * s / segs;
                    v.Add(new Vector3(MathF.Sin(th) * MathF.Cos(ph), MathF.Cos(th), MathF.Sin(th) * MathF.Sin(ph)) * 0.5f);
                    if (r < rings && s < segs)
                    {
                        int a = r * (segs + 1) + s, b = a + segs + 1;
                        tri.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                    }
                }
            var m = new Mesh { name = "Sphere", vertices = v.ToArray(), triangles = tri.ToArray() };
            m.RecalculateBounds();
            return m;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string t) => go.tag == t;
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool on = true;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (go != null && !destroyed) Engine.UpdateState(this, go.activeInHierarchy);
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, live;
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        /// <summary>
        /// Only the Coroutine overload exists here, and it just marks the routine done. Unity can
        /// also stop a coroutine by IEnumerator or by method name, and has StopAllCoroutines.
        /// </summary>
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
    }

    // Copies objects the engine's way: a whole hierarchy, references inside it remapped into the copy.
    internal static class Cloner
    {
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> refCache = new Dictionary<Type, bool>();
        static readonly HashSet<Type> engineBases = new HashSet<Type>
        {
            typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour),
            typeof(Transform), typeof(ScriptableObject), typeof(GameObject)
        };

        internal static Object Instantiate(Object original, Transform parent, int mode, Vector3 pos, Quaternion rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (original is ScriptableObject so)
            {
                var copy = ScriptableObject.CreateInstance(so.GetType());
                map[so] = copy;
                CopyFields(so, copy, map);
                copy.name = so.name + "(Clone)";
                return copy;
            }
            var src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                var shallow = original.ShallowCopy();
                shallow.name = original.name + "(Clone)";
                return shallow;
            }
            var pairs = new List<(Component, Component)>();
            var go = CloneTree(src, map, pairs);
            foreach (var (s, d) in pairs) CopyFields(s, d, map);
            go.name = src.name + "(Clone)";
            var t = go.transform;
            t.parentT = parent;
            t.Siblings().Add(t);
            if (mode == 2) t.SetPositionAndRotation(pos, rot);
            else if (mode == 1 || parent == null) t.SetPositionAndRotation(src.transform.position, src.transform.rotation);
            Engine.Refresh(go);
            return (Object)map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var st = src.transform;
            var t = (Transform)Activator.CreateInstance(st.GetType(), true);
            var go = new GameObject(src.name, t) { layer = src.layer, tag = src.tag, activeSelf = src.activeSelf };
            t.localPosition = st.localPosition;
            t.localRotation = st.localRotation;
            t.localScale = st.localScale;
            map[src] = go;
            map[st] = t;
            pairs.Add((st, t));
            foreach (var c in src.components)
            {
                if (c == st || c.destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.go = go;
                go.components.Add(n);
                if (c is Behaviour b) ((Behaviour)n).on = b.on;
                map[c] = n;
                pairs.Add((c, n));
            }
            foreach (var ch in st.children)
            {
                var cg = CloneTree(ch.gameObject, map, pairs);
                cg.transform.parentT = t;
                t.children.Add(cg.transform);
            }
            return go;
        }

        static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var f)) return f;
            var list = new List<FieldInfo>();
            // Every instance field not marked NonSerialized is copied, private ones included, and
            // SerializeField is never checked. Unity's Instantiate carries over only public or
            // [SerializeField] fields.
            for (var t = type; t != null && t != typeof(object) && !engineBases.Contains(t); t = t.BaseType)
                foreach (var fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!fi.IsDefined(typeof(NonSerializedAttribute), false)) list.Add(fi);
            return fieldCache[type] = list.ToArray();
        }

        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            foreach (var f in Fields(src.GetType()))
            {
                var v = f.GetValue(src);
                if (!Keep(v)) f.SetValue(dst, Map(v, map));
            }
        }

        // Values that keep the copy's own constructor value.
        static bool Keep(object v) => v is Delegate || v is Coroutine || v is IEnumerator
            || (v is IEnumerable && !(v is Object) && !(v is string) && !(v is Array) && !IsList(v.GetType()));

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        static bool Plain(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal);

        static bool HasRefs(Type t)
        {
            if (refCache.TryGetValue(t, out var r)) return r;
            refCache[t] = false;
            foreach (var f in Fields(t))
                if (!Plain(f.FieldType) && (!f.FieldType.IsValueType || HasRefs(f.FieldType))) { r = true; break; }
            return refCache[t] = r;
        }

        static object Map(object v, Dictionary<object, object> map)
        {
            if (v is null) return null;
            if (map.TryGetValue(v, out var mapped)) return mapped;
            var t = v.GetType();
            if (v is Object || Plain(t) || Keep(v)) return v;
            if (v is Array a)
            {
                var c = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) c.SetValue(Map(a.GetValue(i), map), i);
                return c;
            }
            if (IsList(t))
            {
                var c = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v) c.Add(Map(e, map));
                return c;
            }
            if (t.IsValueType)
            {
                // v is already a boxed copy: only the references inside need mapping.
                if (HasRefs(t)) foreach (var f in Fields(t)) f.SetValue(v, Map(f.GetValue(v), map));
                return v;
            }
            if (!t.IsDefined(typeof(SerializableAttribute), false)) return v;
            var copy = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            map[v] = copy;
            CopyFields(v, copy, map);
            return copy;
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute { public readonly string header; public HeaderAttribute(string header) { this.header = header; } }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute { public readonly string tooltip; public TooltipAttribute(string tooltip) { this.tooltip = tooltip; } }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class SpaceAttribute : Attribute { public readonly float height; public SpaceAttribute(float height = 8f) { this.height = height; } }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute { public readonly float min, max; public RangeAttribute(float min, float max) { this.min = min; this.max = max; } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type[] types;
        public RequireComponent(Type requiredComponent, Type requiredComponent2 = null, Type requiredComponent3 = null) =>
            types = new[] { requiredComponent, requiredComponent2, requiredComponent3 };
    }
    [AttributeUsage(AttributeTargets.Class, Inherited = true)] public sealed class DisallowMultipleComponent : Attribute { }
}
