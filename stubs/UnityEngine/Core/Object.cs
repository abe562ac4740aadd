// Stand-in for UnityEngine.Object and ScriptableObject (Unity engine core object model).
using System;

namespace UnityEngine
{
    /// <summary>Base of everything the engine owns; compares equal to null once destroyed.</summary>
    public class Object
    {
        internal string m_name = "";
        internal bool m_destroyed;      // gone: == null from now on
        internal bool m_pendingDestroy; // Destroy called, takes effect at frame end
        internal bool m_dying;          // being destroyed right now (OnDisable/OnDestroy running)
        internal bool m_awoken;         // Awake has run (components, scriptable objects)

        public string name
        {
            get { return this is Component c ? (c.m_gameObject != null ? c.m_gameObject.m_name : m_name) : m_name; }
            set { if (this is Component c && c.m_gameObject != null) c.m_gameObject.m_name = value; else m_name = value; }
        }

        internal static bool IsAlive(Object o) => (object)o != null && !o.m_destroyed;

        public static implicit operator bool(Object o) => IsAlive(o);

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null, bNull = (object)b == null;
            if (aNull && bNull) return true;
            if (bNull) return !IsAlive(a);
            if (aNull) return !IsAlive(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>Copy of a non-GameObject asset (Material, Texture2D, Mesh, ScriptableObject): shallow.</summary>
        internal virtual Object CloneShallow()
        {
            var c = (Object)MemberwiseClone();
            c.m_destroyed = c.m_pendingDestroy = c.m_dying = false;
            c.m_name = m_name + "(Clone)";
            return c;
        }

        public static Object Instantiate(Object original) => Cloner.Instantiate(original, null);
        public static Object Instantiate(Object original, Transform parent) => Cloner.Instantiate(original, parent);
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent);

        /// <summary>Destroys at the end of the current frame (with OnDisable/OnDestroy).</summary>
        public static void Destroy(Object obj) => Engine.Destroy(obj);
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
    }

    /// <summary>Data asset; CreateInstance fills serialized defaults and runs Awake/OnEnable.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Serialization.ApplyDefaults(so);
            so.m_awoken = true;
            Engine.SendMessage(so, "Awake");
            Engine.SendMessage(so, "OnEnable");
            return so;
        }
    }
}
