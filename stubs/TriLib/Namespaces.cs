// Stand-in for TriLib's smaller namespaces: General (AnimationType), Mappers (HumanoidAvatarMapper), and namespaces the project imports but does not use.
using UnityEngine;

namespace TriLibCore.General
{
    public enum AnimationType
    {
        None,
        Legacy,
        Generic,
        Humanoid
    }
}

namespace TriLibCore.Mappers
{
    /// <summary>Maps a loaded skeleton to a humanoid avatar; the stand-in maps by bone name itself.</summary>
    public class HumanoidAvatarMapper : ScriptableObject
    {
    }
}

// An internal placeholder makes each namespace exist in the assembly.
namespace TriLibCore.Interfaces { internal static class NamespacePlaceholder { } }
namespace TriLibCore.Samples { internal static class NamespacePlaceholder { } }
namespace TriLibCore.Samples.Tutorials { internal static class NamespacePlaceholder { } }
namespace TriLibCore.Textures { internal static class NamespacePlaceholder { } }
