// Stand-in for UnityEngine (Transform and RectTransform hierarchy), written for this project.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 lp;
        Quaternion lr = Quaternion.identity;
        Vector3 ls = Vector3.one;

        // Bumped on every pose or parent change, so colliders know when to recompute their world shape.
        internal static int version;

        public Vector3 localPosition { get => lp; set { lp = value; version++; } }
        public Quaternion localRotation { get => lr; set { lr = value; version++; } }
        public Vector3 localScale { get => ls; set { ls = value; version++; } }

        public Vector3 position
        {
            get => parentT == null ? lp : parentT.TransformPoint(lp);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? lr : parentT.rotation * lr;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        /// <summary>
        /// Multiplies the scales axis by axis and ignores rotation, unlike Unity. A child turned
        /// 90° under a parent scaled (2,1,1) gets (2,1,1) here. Unity gives about (1,2,1) for that
        /// child. SetParent inherits this when it keeps world scale.
        /// </summary>
        public Vector3 lossyScale => parentT == null ? ls : Vector3.Scale(parentT.lossyScale, ls);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix =>
            parentT == null ? Matrix4x4.TRS(lp, lr, ls) : parentT.localToWorldMatrix * Matrix4x4.TRS(lp, lr, ls);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p)
        {
            p = lp + lr * Vector3.Scale(ls, p);
            return parentT == null ? p : parentT.TransformPoint(p);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentT != null) p = parentT.InverseTransformPoint(p);
            return Unscale(Quaternion.Inverse(lr) * (p - lp), ls);
        }
        public Vector3 TransformVector(Vector3 v)
        {
            v = lr * Vector3.Scale(ls, v);
            return parentT == null ? v : parentT.TransformVector(v);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        static Vector3 Unscale(Vector3 v, Vector3 s) => new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentT != null) t = t.parentT; return t; } }
        /// <summary>
        /// Walks a snapshot of the child list, so a child reparented inside a foreach is still
        /// visited; this differs from Unity, whose enumerator reads the live children by index and
        /// can skip one.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public bool IsChildOf(Transform p)
        {
            if (p is null) return false;
            for (var t = this; t != null; t = t.parentT) if (t == p) return true;
            return false;
        }

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        internal List<Transform> Siblings() => parentT != null ? parentT.children : Engine.roots;

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentT)) return;
            if (p != null && p.IsChildOf(this)) { Engine.LogError("Cannot make '" + name + "' a child of its own descendant."); return; }
            Vector3 wp = position, sc = lossyScale;
            Quaternion wr = rotation;
            bool was = gameObject.activeInHierarchy;
            Siblings().Remove(this);
            parentT = p;
            version++;
            Siblings().Add(this);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                localScale = p == null ? sc : Unscale(sc, p.lossyScale);
            }
            if (gameObject.activeInHierarchy != was) Engine.Refresh(gameObject);
        }

        public int GetSiblingIndex() => Siblings().IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            var s = Siblings();
            s.Remove(this);
            s.Insert(Mathf.Clamp(index, 0, s.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        // AddComponent<RectTransform>() on a plain Transform: the new one takes its place.
        internal RectTransform ToRect()
        {
            if (this is RectTransform r) return r;
            var rt = new RectTransform { go = go, parentT = parentT, lp = lp, lr = lr, ls = ls };
            var s = Siblings();
            s[s.IndexOf(this)] = rt;
            foreach (var c in children) { c.parentT = rt; rt.children.Add(c); }
            go.components[go.components.IndexOf(this)] = rt;
            go.transform = rt;
            destroyed = true;
            return rt;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// Stored on its own here and never moves localPosition or position, unlike Unity. In
        /// Unity, setting anchoredPosition shifts the transform's local position relative to its
        /// anchors.
        /// </summary>
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        public Rect rect
        {
            get
            {
                var ps = parentT is RectTransform pr ? pr.rect.size : Vector2.zero;
                var size = sizeDelta + Vector2.Scale(anchorMax - anchorMin, ps);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }
}
