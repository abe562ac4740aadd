// Stand-in for Unity's script attributes, AOT.MonoPInvokeCallbackAttribute, Unity.VisualScripting.ComponentHolderProtocol
// and namespaces the project imports without using anything from them (Unity engine core).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute { }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        public readonly string header;
        public HeaderAttribute(string header) { this.header = header; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public readonly float min, max;
        public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
    }

    /// <summary>AddComponent adds the required (non-abstract) types first when missing.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }
}

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type) { }
    }
}

namespace Unity.VisualScripting
{
    public static class ComponentHolderProtocol
    {
        /// <summary>GameObject: its component; Component: a sibling; anything else: default.</summary>
        public static T GetComponent<T>(this UnityEngine.Object uo) =>
            uo is UnityEngine.GameObject go ? go.GetComponent<T>() : uo is UnityEngine.Component c ? c.GetComponent<T>() : default;
    }
}

// Imported by the project with nothing used from them; an internal marker type makes each namespace exist
// for other assemblies without adding a public name (UnityEngine.PlayerLoop must stay empty).
namespace UnityEngine.SceneManagement
{
    internal static class NamespaceMarker { }
}

namespace UnityEngine.PlayerLoop
{
    internal static class NamespaceMarker { }
}
