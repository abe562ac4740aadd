// Stand-in for UnityEngine.GameObject (Unity engine core object model).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A node of the scene: a Transform plus components, with activation.</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;

        public GameObject(string name) : this(name, false) { Engine.Register(this); }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        // Bare object for the cloner: Transform (or RectTransform) only, not yet registered.
        internal GameObject(string name, bool rect)
        {
            m_name = name ?? "";
            var t = rect ? new RectTransform() : new Transform();
            t.m_gameObject = this;
            m_components.Add(t);
        }

        public Transform transform => m_components.Count > 0 ? (Transform)m_components[0] : null;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored here, while Unity only accepts layers 0 to 31 and logs an error
        /// otherwise.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (var t = transform; t != null; t = t.m_parent)
                    if (!t.m_gameObject.m_activeSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool before = activeInHierarchy;
            m_activeSelf = value;
            if (activeInHierarchy != before) Engine.Propagate(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type) => Engine.AddComponent(this, type);

        public T GetComponent<T>()
        {
            foreach (var c in m_components) if (c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in m_components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in m_components) if (c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        /// <summary>Self first, then depth-first pre-order over children.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.m_components) if (c is T t) list.Add(t);
            foreach (var child in go.transform.m_children) Collect(child.m_gameObject, includeInactive, list);
        }
    }
}
