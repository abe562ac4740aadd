// Stand-in for UniVRM10 (the VRM 1.0 runtime loader): builds a model's node hierarchy and humanoid map; no meshes, materials, expressions or spring bones.
using System.Threading;
using System.Threading.Tasks;
using UniGLTF;
using UnityEngine;

namespace UniVRM10
{
    public enum ControlRigGenerationOption
    {
        None,
        Generate
    }

    /// <summary>Called once the file's meta is read: thumbnail, VRM 1.0 meta, VRM 0.x meta (all null here).</summary>
    public delegate void VrmMetaInformationCallback(Texture2D thumbnail, object vrm10Meta, object vrm0Meta);

    /// <summary>The component on a loaded VRM's root.</summary>
    public class Vrm10Instance : MonoBehaviour
    {
        public enum UpdateTypes
        {
            None,
            Update,
            LateUpdate
        }

        public UpdateTypes UpdateType = UpdateTypes.LateUpdate;
    }

    public static class Vrm10
    {
        /// <summary>
        /// Reads the file on a worker thread, then (back on the caller's synchronization context, the
        /// Unity main thread) builds the hierarchy with an Animator, a RuntimeGltfInstance and a
        /// Vrm10Instance on the root. Gives null for a file without a VRM extension, or a VRM 0.x
        /// file when canLoadVrm0X is false.
        /// </summary>
        public static async Task<Vrm10Instance> LoadPathAsync(string path, bool canLoadVrm0X = true,
            ControlRigGenerationOption controlRigGenerationOption = ControlRigGenerationOption.Generate, bool showMeshes = true,
            IAwaitCaller awaitCaller = null, VrmMetaInformationCallback vrmMetaInformationCallback = null,
            CancellationToken ct = default, bool loadAnimation = false)
        {
            var data = await Task.Run(() => new GlbFileParser(path).Parse(), ct);
            using (data)
            {
                var gltf = data.GLTF;
                if (gltf.Kind == glTF.VrmKind.None || (gltf.Kind == glTF.VrmKind.Vrm0 && !canLoadVrm0X))
                {
                    Debug.LogWarning("Vrm10.LoadPathAsync: not a loadable VRM: " + path);
                    return null;
                }
                vrmMetaInformationCallback?.Invoke(null, null, null);
                ct.ThrowIfCancellationRequested();
                var root = gltf.Build();
                root.AddComponent<RuntimeGltfInstance>();
                return root.AddComponent<Vrm10Instance>();
            }
        }
    }
}
