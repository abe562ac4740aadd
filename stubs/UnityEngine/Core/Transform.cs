// Stand-in for UnityEngine.Transform, RectTransform and RectTransformUtility (Unity engine core object model).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Position, rotation and scale in a parent/child hierarchy.</summary>
    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition = Vector3.zero;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;

        internal Transform() { }

        public Transform parent => m_parent;
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }

        public Vector3 position
        {
            get => LocalToWorld().T;
            set => m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        /// <summary>World scale: diagonal of rotation⁻¹ × world matrix (as Unity approximates it).</summary>
        public Vector3 lossyScale
        {
            get
            {
                var m = LocalToWorld();
                var r = Affine.FromRotation(rotation);
                return new Vector3(
                    r.M00 * m.M00 + r.M10 * m.M10 + r.M20 * m.M20,
                    r.M01 * m.M01 + r.M11 * m.M11 + r.M21 * m.M21,
                    r.M02 * m.M02 + r.M12 * m.M12 + r.M22 * m.M22);
            }
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value, Vector3.up);
        }

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        internal Affine LocalToWorld()
        {
            var local = Affine.TRS(m_localPosition, m_localRotation, m_localScale);
            return m_parent == null ? local : m_parent.LocalToWorld().Mul(local);
        }

        public Vector3 TransformPoint(Vector3 p) => LocalToWorld().Apply(p);
        public Vector3 InverseTransformPoint(Vector3 p) => LocalToWorld().Inverse().Apply(p);

        public void TransformPoints(Span<Vector3> points)
        {
            var m = LocalToWorld();
            for (int i = 0; i < points.Length; i++) points[i] = m.Apply(points[i]);
        }

        public void InverseTransformPoints(Span<Vector3> points)
        {
            var m = LocalToWorld().Inverse();
            for (int i = 0; i < points.Length; i++) points[i] = m.Apply(points[i]);
        }

        /// <summary>Local-space Euler increment: localRotation *= Euler(x, y, z).</summary>
        public void Rotate(float xAngle, float yAngle, float zAngle) =>
            m_localRotation = m_localRotation * Quaternion.Euler(xAngle, yAngle, zAngle);

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_parent) return;
            for (var a = p; a != null; a = a.m_parent)
                if (a == this) { Debug.LogError("SetParent: a transform can't be parented to its own child"); return; }
            var go = m_gameObject;
            bool activeBefore = go.activeInHierarchy;
            Vector3 pos = default, scale = default;
            Quaternion rot = default;
            if (worldPositionStays) { pos = position; rot = rotation; scale = lossyScale; }
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = p == null ? Vector3.one : p.lossyScale;
                m_localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (go.activeInHierarchy != activeBefore) Engine.Propagate(go);
        }

        static float Div(float a, float b) => b == 0f ? a : a / b;

        /// <summary>Child by name; '/' separates levels. Inactive children are found too.</summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (var c in t.m_children) if (c.m_gameObject.m_name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
    }

    /// <summary>UI transform: size and anchored position; anchoredPosition maps to localPosition x/y.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; } = new Vector2(0.5f, 0.5f);

        internal RectTransform() { }

        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        public Vector2 anchoredPosition
        {
            get => new Vector2(m_localPosition.x, m_localPosition.y);
            set => m_localPosition = new Vector3(value.x, value.y, m_localPosition.z);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>Overlay canvas (cam null): the screen point in the rect's local space.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            var p = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
            localPoint = new Vector2(p.x, p.y);
            return true;
        }
    }

    /// <summary>3x3 linear part plus translation, for hierarchy maths.</summary>
    internal struct Affine
    {
        public float M00, M01, M02, M10, M11, M12, M20, M21, M22;
        public Vector3 T;

        public static Affine FromRotation(Quaternion q)
        {
            float x = q.x, y = q.y, z = q.z, w = q.w;
            return new Affine
            {
                M00 = 1f - 2f * (y * y + z * z), M01 = 2f * (x * y - w * z), M02 = 2f * (x * z + w * y),
                M10 = 2f * (x * y + w * z), M11 = 1f - 2f * (x * x + z * z), M12 = 2f * (y * z - w * x),
                M20 = 2f * (x * z - w * y), M21 = 2f * (y * z + w * x), M22 = 1f - 2f * (x * x + y * y),
            };
        }

        public static Affine TRS(Vector3 t, Quaternion r, Vector3 s)
        {
            var m = FromRotation(r);
            m.M00 *= s.x; m.M10 *= s.x; m.M20 *= s.x;
            m.M01 *= s.y; m.M11 *= s.y; m.M21 *= s.y;
            m.M02 *= s.z; m.M12 *= s.z; m.M22 *= s.z;
            m.T = t;
            return m;
        }

        public Vector3 Linear(Vector3 v) => new Vector3(
            M00 * v.x + M01 * v.y + M02 * v.z,
            M10 * v.x + M11 * v.y + M12 * v.z,
            M20 * v.x + M21 * v.y + M22 * v.z);

        public Vector3 Apply(Vector3 p) { var v = Linear(p); return new Vector3(v.x + T.x, v.y + T.y, v.z + T.z); }

        public Affine Mul(Affine b) => new Affine
        {
            M00 = M00 * b.M00 + M01 * b.M10 + M02 * b.M20, M01 = M00 * b.M01 + M01 * b.M11 + M02 * b.M21, M02 = M00 * b.M02 + M01 * b.M12 + M02 * b.M22,
            M10 = M10 * b.M00 + M11 * b.M10 + M12 * b.M20, M11 = M10 * b.M01 + M11 * b.M11 + M12 * b.M21, M12 = M10 * b.M02 + M11 * b.M12 + M12 * b.M22,
            M20 = M20 * b.M00 + M21 * b.M10 + M22 * b.M20, M21 = M20 * b.M01 + M21 * b.M11 + M22 * b.M21, M22 = M20 * b.M02 + M21 * b.M12 + M22 * b.M22,
            T = Apply(b.T),
        };

        public Affine Inverse()
        {
            float c00 = M11 * M22 - M12 * M21, c01 = M02 * M21 - M01 * M22, c02 = M01 * M12 - M02 * M11;
            float c10 = M12 * M20 - M10 * M22, c11 = M00 * M22 - M02 * M20, c12 = M02 * M10 - M00 * M12;
            float c20 = M10 * M21 - M11 * M20, c21 = M01 * M20 - M00 * M21, c22 = M00 * M11 - M01 * M10;
            float det = M00 * c00 + M01 * c10 + M02 * c20;
            float k = det == 0f ? 0f : 1f / det;
            var r = new Affine
            {
                M00 = c00 * k, M01 = c01 * k, M02 = c02 * k,
                M10 = c10 * k, M11 = c11 * k, M12 = c12 * k,
                M20 = c20 * k, M21 = c21 * k, M22 = c22 * k,
            };
            var t = r.Linear(T);
            r.T = new Vector3(-t.x, -t.y, -t.z);
            return r;
        }
    }
}
