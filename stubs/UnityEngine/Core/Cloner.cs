// Stand-in for Unity's serializer as seen by scripts: serialized-field defaults and Object.Instantiate (Unity engine core).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>Fills null serialized fields the way Unity's serializer leaves them.</summary>
    internal static class Serialization
    {
        const BindingFlags Flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        internal static bool IsEngineBase(Type t) =>
            t == typeof(object) || t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour)
            || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject) || t == typeof(Transform);

        /// <summary>Instance fields declared below the engine base classes, most derived first.</summary>
        internal static FieldInfo[] Fields(Type type)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(type, out var fields)) return fields;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && !IsEngineBase(t); t = t.BaseType) list.AddRange(t.GetFields(Flags));
                return fieldCache[type] = list.ToArray();
            }
        }

        static bool IsSerialized(FieldInfo f) =>
            !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && (f.IsPublic || f.IsDefined(typeof(SerializeField), true));

        internal static bool IsSerializableClass(Type t) =>
            t.IsClass && !t.IsAbstract && !t.IsArray && t.IsDefined(typeof(SerializableAttribute), false)
            && !typeof(Object).IsAssignableFrom(t) && !typeof(Delegate).IsAssignableFrom(t)
            && !(t.Namespace ?? "").StartsWith("System") && t.GetConstructor(Flags & ~BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) != null;

        internal static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        internal static void ApplyDefaults(object target) => ApplyDefaults(target, 0);

        static void ApplyDefaults(object target, int depth)
        {
            if (depth > 7) return;
            foreach (var f in Fields(target.GetType()))
            {
                if (!IsSerialized(f)) continue;
                var t = f.FieldType;
                var value = f.GetValue(target);
                if (value == null)
                {
                    if (t == typeof(string)) value = "";
                    else if (t.IsArray && t.GetArrayRank() == 1) value = Array.CreateInstance(t.GetElementType(), 0);
                    else if (IsList(t)) value = Activator.CreateInstance(t);
                    else if (typeof(UnityEventBase).IsAssignableFrom(t) && !t.IsAbstract) value = Activator.CreateInstance(t, true);
                    else if (IsSerializableClass(t)) value = Activator.CreateInstance(t, true);
                    else continue;
                    f.SetValue(target, value);
                }
                if (IsSerializableClass(value.GetType())) ApplyDefaults(value, depth + 1);
            }
        }
    }

    /// <summary>Object.Instantiate: deep copy of a GameObject tree, or a shallow copy of other objects.</summary>
    internal sealed class Cloner
    {
        static readonly object Keep = new object();
        readonly Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        readonly List<(Component src, Component copy)> pairs = new List<(Component, Component)>();

        internal static Object Instantiate(Object original, Transform parent)
        {
            if (!Object.IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcRoot = original as GameObject ?? (original as Component)?.m_gameObject;
            if (srcRoot == null)
            {
                var copy = original.CloneShallow();
                if (copy is ScriptableObject) Serialization.ApplyDefaults(copy);
                return copy;
            }
            var cloner = new Cloner();
            cloner.CloneTree(srcRoot, parent);
            return (Object)cloner.map[original];
        }

        GameObject CloneTree(GameObject srcRoot, Transform parent)
        {
            var root = Build(srcRoot, null);
            root.m_name = srcRoot.m_name + "(Clone)";
            var rt = root.transform;
            if (parent != null)
            {
                rt.m_parent = parent;
                parent.m_children.Add(rt);
            }
            else
            {
                rt.m_localPosition = srcRoot.transform.position;
                rt.m_localRotation = srcRoot.transform.rotation;
            }
            foreach (var (src, copy) in pairs) CopyFields(src, copy);
            foreach (var (_, copy) in pairs)
            {
                if (!(copy is Transform)) Serialization.ApplyDefaults(copy);
                Engine.Track(copy);
            }
            if (root.activeInHierarchy) Engine.Propagate(root);
            return root;
        }

        GameObject Build(GameObject src, Transform parent)
        {
            var go = new GameObject(src.m_name, src.transform is RectTransform) { m_activeSelf = src.m_activeSelf, layer = src.layer };
            Engine.Register(go);
            map[src] = go;
            var st = src.transform;
            var t = go.transform;
            t.m_localPosition = st.m_localPosition;
            t.m_localRotation = st.m_localRotation;
            t.m_localScale = st.m_localScale;
            map[st] = t;
            pairs.Add((st, t));
            if (parent != null) { t.m_parent = parent; parent.m_children.Add(t); }
            for (int i = 1; i < src.m_components.Count; i++)
            {
                var sc = src.m_components[i];
                Component c;
                try { c = (Component)Activator.CreateInstance(sc.GetType(), true); }
                catch (MissingMethodException) { c = (Component)RuntimeHelpers.GetUninitializedObject(sc.GetType()); }
                c.m_gameObject = go;
                if (c is Behaviour b) b.m_enabled = ((Behaviour)sc).m_enabled;
                go.m_components.Add(c);
                map[sc] = c;
                pairs.Add((sc, c));
            }
            foreach (var child in st.m_children) Build(child.m_gameObject, t);
            return go;
        }

        /// <summary>Copy of a field value; <see cref="Keep"/> means "leave the new object's own value".</summary>
        object Copy(object v, bool isField)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            var t = v.GetType();
            if (v is string || t.IsPrimitive || t.IsEnum || t.IsPointer) return v;
            if (t.IsValueType) return IsPlain(t) ? v : CopyFields(v, RuntimeHelpers.GetUninitializedObject(t));
            // This gives a new empty event, so serialized persistent listeners are not carried
            // over. Unity's Instantiate copies them, with their targets remapped into the clone.
            if (v is UnityEventBase) return Activator.CreateInstance(t, true);
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Array a && t.GetArrayRank() == 1)
            {
                var arr = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = arr;
                for (int i = 0; i < a.Length; i++) arr.SetValue(Copy(a.GetValue(i), false), i);
                return arr;
            }
            if (Serialization.IsList(t))
            {
                var src = (IList)v;
                var list = (IList)Activator.CreateInstance(t, src.Count);
                map[v] = list;
                foreach (var e in src) list.Add(Copy(e, false));
                return list;
            }
            if (Serialization.IsSerializableClass(t))
            {
                var obj = Activator.CreateInstance(t, true);
                map[v] = obj;
                return CopyFields(v, obj);
            }
            return isField ? Keep : v;
        }

        object CopyFields(object src, object dst)
        {
            // Every instance field below the engine base classes is copied, including private ones
            // without SerializeField and [NonSerialized] ones. Unity's Instantiate copies only
            // serialized fields and leaves the rest at the values the new object's constructor
            // gives.
            foreach (var f in Serialization.Fields(src.GetType()))
            {
                var v = Copy(f.GetValue(src), true);
                if (v != Keep) f.SetValue(dst, v);
            }
            return dst;
        }

        static readonly Dictionary<Type, bool> plain = new Dictionary<Type, bool>();

        /// <summary>A struct with no reference-type fields (copied by value as is).</summary>
        static bool IsPlain(Type t)
        {
            lock (plain)
            {
                if (plain.TryGetValue(t, out var p)) return p;
                plain[t] = true; // provisional, for self-referencing layouts
                p = true;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var ft = f.FieldType;
                    if (!(ft.IsPrimitive || ft.IsEnum || ft.IsPointer || (ft.IsValueType && IsPlain(ft)))) { p = false; break; }
                }
                return plain[t] = p;
            }
        }
    }
}
