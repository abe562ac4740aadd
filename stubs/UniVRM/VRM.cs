// Stand-in for UniVRM's VRM 0.x importer (namespace VRM): builds the node hierarchy and humanoid map; no meshes, materials or textures.
using System;
using System.Threading.Tasks;
using UniGLTF;

namespace VRM
{
    public class VRMData
    {
        public GltfData Data { get; }

        public VRMData(GltfData data)
        {
            Data = data;
        }
    }

    public class VRMImporterContext : IDisposable
    {
        readonly VRMData data_;

        public VRMImporterContext(VRMData data)
        {
            data_ = data;
        }

        /// <summary>Builds the hierarchy (Animator with the humanoid map, RuntimeGltfInstance on the root) at once.</summary>
        public Task<RuntimeGltfInstance> LoadAsync(IAwaitCaller awaitCaller = null)
        {
            var root = data_.Data.GLTF.Build();
            return Task.FromResult(root.AddComponent<RuntimeGltfInstance>());
        }

        public void Dispose()
        {
        }
    }
}
