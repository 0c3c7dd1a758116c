// Stand-in for UnityEngine (physics: colliders, rigidbody, layer masks and scene queries; no simulation), written for this project.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        static readonly string[] names = new string[32];
        static LayerMask()
        {
            string[] table = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "Player",
                "PlayerOnlyCollision", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "Enemy",
                "RoomVolume", "Triggers", "CollisionCheck", "PlayerVisuals", "StaticGrabObject" };
            table.CopyTo(names, 0);
        }
        public int value { get; set; }
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) m |= 1 << l;
            }
            return m;
        }
    }

    public class PhysicsMaterial : Object
    {
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();
        public Collider() { all.Add(this); }

        public bool enabled = true;
        public bool isTrigger;
        public PhysicsMaterial sharedMaterial;
        PhysicsMaterial own;
        public PhysicsMaterial material
        {
            get
            {
                if (own == null || !ReferenceEquals(own, sharedMaterial))
                    sharedMaterial = own = sharedMaterial != null ? Instantiate(sharedMaterial) : new PhysicsMaterial();
                return own;
            }
            set => sharedMaterial = value;
        }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        // World shape cache, valid while no transform changed (Transform.version) and the shape fields are the same.
        [NonSerialized] internal int syncedAt = -1;
        [NonSerialized] internal Bounds aabb;
        internal virtual void Sync() { }
        public Bounds bounds { get { Sync(); return aabb; } }

        /// <summary>
        /// A collider type that does not override these three methods never hits a ray or overlaps
        /// a query in this stub.
        /// </summary>
        internal virtual bool Ray(Vector3 o, Vector3 d, out float dist, out Vector3 normal) { dist = 0f; normal = default; return false; }
        internal virtual bool Sphere(Vector3 c, float r) => false;
        internal virtual bool Box(Vector3 c, Vector3[] axes, float[] half) => false;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        [NonSerialized] Vector3 wc, atCenter, atSize;
        [NonSerialized] readonly Vector3[] a = new Vector3[3];
        [NonSerialized] readonly float[] h = new float[3];

        internal override void Sync()
        {
            if (syncedAt == Transform.version && atCenter.Equals(center) && atSize.Equals(size)) return;
            syncedAt = Transform.version;
            atCenter = center;
            atSize = size;
            var t = transform;
            var r = t.rotation;
            var s = Vector3.Scale(size * 0.5f, t.lossyScale);
            wc = t.TransformPoint(center);
            a[0] = r * Vector3.right;
            a[1] = r * Vector3.up;
            a[2] = r * Vector3.forward;
            h[0] = MathF.Abs(s.x);
            h[1] = MathF.Abs(s.y);
            h[2] = MathF.Abs(s.z);
            aabb = new Bounds(wc, Physics.Extents(a, h) * 2f);
        }

        internal override bool Ray(Vector3 o, Vector3 d, out float dist, out Vector3 normal)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            normal = default;
            dist = 0f;
            var rel = o - wc;
            for (int i = 0; i < 3; i++)
            {
                float oi = Vector3.Dot(rel, a[i]), di = Vector3.Dot(d, a[i]);
                if (MathF.Abs(di) < 1e-8f)
                {
                    if (MathF.Abs(oi) > h[i]) return false;
                    continue;
                }
                float t1 = (-h[i] - oi) / di, t2 = (h[i] - oi) / di;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tmin) { tmin = t1; normal = di > 0f ? -a[i] : a[i]; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            // A ray starting inside the box does not hit it, as in the engine.
            if (tmin < 0f) return false;
            dist = tmin;
            return true;
        }

        internal override bool Sphere(Vector3 p, float r)
        {
            var rel = p - wc;
            var closest = wc;
            for (int i = 0; i < 3; i++) closest += a[i] * Mathf.Clamp(Vector3.Dot(rel, a[i]), -h[i], h[i]);
            return (closest - p).sqrMagnitude <= r * r;
        }

        // Oriented boxes overlap unless one of the 15 separating axes splits them.
        internal override bool Box(Vector3 cb, Vector3[] b, float[] hb)
        {
            var d = cb - wc;
            bool Separated(Vector3 L)
            {
                if (L.sqrMagnitude < 1e-10f) return false;
                float ra = 0f, rb = 0f;
                for (int i = 0; i < 3; i++)
                {
                    ra += MathF.Abs(Vector3.Dot(a[i], L)) * h[i];
                    rb += MathF.Abs(Vector3.Dot(b[i], L)) * hb[i];
                }
                return MathF.Abs(Vector3.Dot(d, L)) > ra + rb;
            }
            for (int i = 0; i < 3; i++)
                if (Separated(a[i]) || Separated(b[i])) return false;
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    if (Separated(Vector3.Cross(a[i], b[j]))) return false;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        [NonSerialized] Vector3 wc, atCenter;
        [NonSerialized] float wr, atRadius;

        internal override void Sync()
        {
            if (syncedAt == Transform.version && atCenter.Equals(center) && atRadius == radius) return;
            syncedAt = Transform.version;
            atCenter = center;
            atRadius = radius;
            var s = transform.lossyScale;
            wc = transform.TransformPoint(center);
            wr = radius * MathF.Max(MathF.Abs(s.x), MathF.Max(MathF.Abs(s.y), MathF.Abs(s.z)));
            aabb = new Bounds(wc, Vector3.one * (2f * wr));
        }

        internal override bool Ray(Vector3 o, Vector3 d, out float dist, out Vector3 normal)
        {
            var oc = o - wc;
            float b = Vector3.Dot(oc, d), cc = oc.sqrMagnitude - wr * wr, disc = b * b - cc;
            dist = -b - MathF.Sqrt(MathF.Max(disc, 0f));
            normal = (o + d * dist - wc).normalized;
            return cc > 0f && disc >= 0f && dist >= 0f;
        }

        internal override bool Sphere(Vector3 p, float r) => (p - wc).sqrMagnitude <= (r + wr) * (r + wr);

        internal override bool Box(Vector3 c, Vector3[] axes, float[] half)
        {
            var rel = wc - c;
            var closest = c;
            for (int i = 0; i < 3; i++) closest += axes[i] * Mathf.Clamp(Vector3.Dot(rel, axes[i]), -half[i], half[i]);
            return (closest - wc).sqrMagnitude <= wr * wr;
        }
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public bool isKinematic;
        public Vector3 velocity;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void AddForce(Vector3 force)
        {
            // In this stub the velocity changes at once by force times fixedDeltaTime over mass,
            // and nothing ever moves the body. Unity instead applies the force during the next
            // physics step.
            if (!isKinematic) velocity += force * (Time.fixedDeltaTime / Mathf.Max(mass, 1e-7f));
        }
    }

    /// <summary>
    /// This stub only stores the connected body and never holds the two bodies together, unlike
    /// Unity's fixed joint.
    /// </summary>
    public class FixedJoint : Component
    {
        public Rigidbody connectedBody;
    }

    public class Collision
    {
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody { get; internal set; }
        public Vector3 relativeVelocity { get; internal set; }
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        /// <summary>
        /// This is empty here. Colliders re-sync their world shape lazily from Transform.version on
        /// the next query, so there is nothing to push.
        /// </summary>
        public static void SyncTransforms() { }

        internal static Vector3 Extents(Vector3[] a, float[] h)
        {
            var e = new Vector3();
            for (int i = 0; i < 3; i++) e += new Vector3(MathF.Abs(a[i].x), MathF.Abs(a[i].y), MathF.Abs(a[i].z)) * h[i];
            return e;
        }

        // Colliders a query may touch, world shapes synced; near is a cheap bounds pre-test.
        static List<Collider> Candidates(int mask, QueryTriggerInteraction q, Func<Bounds, bool> near)
        {
            var list = new List<Collider>();
            foreach (var c in Collider.all)
            {
                // UseGlobal acts like Collide in this stub, so triggers are hit unless Ignore is
                // passed. Unity resolves UseGlobal from Physics.queriesHitTriggers, which this
                // stub does not have.
                if (c.destroyed || !c.enabled || (c.isTrigger && q == QueryTriggerInteraction.Ignore)) continue;
                if ((mask & (1 << c.go.layer)) == 0 || !c.go.activeInHierarchy) continue;
                c.Sync();
                if (near(c.aabb)) list.Add(c);
            }
            return list;
        }

        static bool RayNear(Bounds b, Vector3 o, Vector3 d, float maxDistance)
        {
            Vector3 lo = b.min, hi = b.max;
            float tmin = 0f, tmax = maxDistance;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z;
                float l = i == 0 ? lo.x : i == 1 ? lo.y : lo.z, hh = i == 0 ? hi.x : i == 1 ? hi.y : hi.z;
                if (MathF.Abs(di) < 1e-8f) { if (oi < l || oi > hh) return false; continue; }
                float t1 = (l - oi) / di, t2 = (hh - oi) / di;
                if (t1 > t2) (t1, t2) = (t2, t1);
                tmin = MathF.Max(tmin, t1);
                tmax = MathF.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            return true;
        }

        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            var d = direction.normalized;
            if (d.sqrMagnitude < 0.5f) return hits;
            foreach (var c in Candidates(mask, q, b => RayNear(b, origin, d, maxDistance)))
                if (c.Ray(origin, d, out float dist, out var n) && dist <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + d * dist, normal = n, distance = dist, collider = c });
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool any = false;
            foreach (var h in Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
                if (!any || h.distance < hitInfo.distance) { hitInfo = h; any = true; }
            return any;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            var near = new Bounds(position, Vector3.one * (2f * radius));
            foreach (var c in Candidates(layerMask, queryTriggerInteraction, near.Intersects))
                if (c.Sphere(position, radius)) found.Add(c);
            return found.ToArray();
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents) => CheckBox(center, halfExtents, Quaternion.identity);
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var axes = new[] { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward };
            var half = new[] { MathF.Abs(halfExtents.x), MathF.Abs(halfExtents.y), MathF.Abs(halfExtents.z) };
            var near = new Bounds(center, Extents(axes, half) * 2f);
            foreach (var c in Candidates(layermask, queryTriggerInteraction, near.Intersects))
                if (c.Box(center, axes, half)) return true;
            return false;
        }
    }
}
