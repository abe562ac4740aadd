// Stand-in for UniGLTF (UniVRM's glTF layer): GLB/glTF parsing of the node hierarchy and the VRM humanoid map; no meshes, materials or textures.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using UnityEngine;

namespace UniGLTF
{
    /// <summary>Reads a .glb/.vrm file (binary glTF: header, then the JSON chunk).</summary>
    public class GlbFileParser
    {
        readonly string path_;

        public GlbFileParser(string path)
        {
            path_ = path;
        }

        public GltfData Parse()
        {
            // Only the header and the JSON chunk are read. The binary chunk is never read, so no
            // buffers, meshes, textures or animations come out, unlike UniGLTF, whose parsed data
            // also holds the binary chunk.
            var bytes = File.ReadAllBytes(path_);
            if (bytes.Length < 4 || BitConverter.ToUInt32(bytes, 0) != 0x46546C67) // "glTF"
                throw new InvalidDataException("not a GLB file: " + path_);
            if (bytes.Length < 20 || BitConverter.ToUInt32(bytes, 16) != 0x4E4F534A) // "JSON"
                throw new InvalidDataException("GLB without a JSON chunk: " + path_);
            int length = (int)BitConverter.ToUInt32(bytes, 12);
            if (20 + length > bytes.Length) throw new InvalidDataException("GLB JSON chunk too long: " + path_);
            string json = Encoding.UTF8.GetString(bytes, 20, length);
            using (var doc = JsonDocument.Parse(json))
            {
                return new GltfData(glTF.FromJson(doc.RootElement, path_));
            }
        }
    }

    /// <summary>A parsed file.</summary>
    public class GltfData : IDisposable
    {
        public glTF GLTF { get; }

        internal GltfData(glTF gltf)
        {
            GLTF = gltf;
        }

        /// <summary>
        /// This does nothing in this stub. UniGLTF's GltfData releases the native arrays it holds
        /// when disposed.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>The glTF document: here only its nodes, scene roots and VRM humanoid map.</summary>
    public class glTF
    {
        internal enum VrmKind { None, Vrm0, Vrm1 }

        internal class Node
        {
            public string Name;
            public int[] Children = new int[0];
            public float[] T, R, S, Matrix;
        }

        internal string SourcePath;
        internal List<Node> Nodes = new List<Node>();
        internal int[] SceneRoots;
        internal VrmKind Kind;
        internal Dictionary<HumanBodyBones, int> Humanoid = new Dictionary<HumanBodyBones, int>();

        internal static glTF FromJson(JsonElement root, string path)
        {
            var g = new glTF { SourcePath = path };
            if (root.TryGetProperty("nodes", out var nodes))
            {
                foreach (var n in nodes.EnumerateArray())
                {
                    var node = new Node
                    {
                        Name = n.TryGetProperty("name", out var name) ? name.GetString() : null,
                        T = Floats(n, "translation"),
                        R = Floats(n, "rotation"),
                        S = Floats(n, "scale"),
                        Matrix = Floats(n, "matrix"),
                    };
                    if (n.TryGetProperty("children", out var ch))
                    {
                        var list = new List<int>();
                        foreach (var c in ch.EnumerateArray()) list.Add(c.GetInt32());
                        node.Children = list.ToArray();
                    }
                    g.Nodes.Add(node);
                }
            }
            g.SceneRoots = SceneRootsOf(root, g.Nodes);
            if (root.TryGetProperty("extensions", out var ext))
            {
                if (ext.TryGetProperty("VRMC_vrm", out var vrm1))
                {
                    g.Kind = VrmKind.Vrm1;
                    if (vrm1.TryGetProperty("humanoid", out var h) && h.TryGetProperty("humanBones", out var bones))
                    {
                        foreach (var p in bones.EnumerateObject())
                        {
                            if (p.Value.TryGetProperty("node", out var node)) g.MapBone(VrmBone(p.Name, true), node.GetInt32());
                        }
                    }
                }
                else if (ext.TryGetProperty("VRM", out var vrm0))
                {
                    g.Kind = VrmKind.Vrm0;
                    if (vrm0.TryGetProperty("humanoid", out var h) && h.TryGetProperty("humanBones", out var bones))
                    {
                        foreach (var b in bones.EnumerateArray())
                        {
                            if (b.TryGetProperty("bone", out var bone) && b.TryGetProperty("node", out var node))
                                g.MapBone(VrmBone(bone.GetString(), false), node.GetInt32());
                        }
                    }
                }
            }
            return g;
        }

        void MapBone(HumanBodyBones? bone, int node)
        {
            if (bone.HasValue && node >= 0 && node < Nodes.Count) Humanoid[bone.Value] = node;
        }

        /// <summary>
        /// VRM bone names are Unity's in camelCase, except that VRM 1.0 names the thumb
        /// metacarpal/proximal/distal where Unity (and VRM 0.x) say proximal/intermediate/distal.
        /// </summary>
        static HumanBodyBones? VrmBone(string name, bool vrm1)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (vrm1 && name.EndsWith("ThumbMetacarpal")) name = name.Replace("ThumbMetacarpal", "ThumbProximal");
            else if (vrm1 && name.EndsWith("ThumbProximal")) name = name.Replace("ThumbProximal", "ThumbIntermediate");
            HumanBodyBones bone;
            if (Enum.TryParse(name, true, out bone) && bone != HumanBodyBones.LastBone && Enum.IsDefined(typeof(HumanBodyBones), bone)
                && !char.IsDigit(name[0])) return bone;
            return null;
        }

        static int[] SceneRootsOf(JsonElement root, List<Node> nodes)
        {
            if (root.TryGetProperty("scenes", out var scenes) && scenes.GetArrayLength() > 0)
            {
                int index = root.TryGetProperty("scene", out var s) ? s.GetInt32() : 0;
                var list = new List<int>();
                if (scenes[index].TryGetProperty("nodes", out var sn))
                {
                    foreach (var n in sn.EnumerateArray()) list.Add(n.GetInt32());
                }
                return list.ToArray();
            }
            var isChild = new bool[nodes.Count];
            foreach (var n in nodes)
            {
                foreach (var c in n.Children) if (c >= 0 && c < nodes.Count) isChild[c] = true;
            }
            var roots = new List<int>();
            for (int i = 0; i < nodes.Count; i++) if (!isChild[i]) roots.Add(i);
            return roots.ToArray();
        }

        static float[] Floats(JsonElement e, string name)
        {
            if (!e.TryGetProperty(name, out var a)) return null;
            var list = new List<float>();
            foreach (var v in a.EnumerateArray()) list.Add(v.GetSingle());
            return list.ToArray();
        }

        /// <summary>
        /// Builds the node hierarchy under a new root named after the file, converting glTF's
        /// right-handed axes to Unity's left-handed ones so the avatar faces +Z: VRM 1.0 and plain
        /// glTF face +Z and flip X; VRM 0.x models face -Z and flip Z (turned to face +Z, as the
        /// VRM 1.0 loader's migration does). The root gets an Animator holding the humanoid map.
        /// </summary>
        internal GameObject Build()
        {
            var root = new GameObject(Path.GetFileNameWithoutExtension(SourcePath));
            var transforms = new Transform[Nodes.Count];
            foreach (var index in SceneRoots) BuildNode(index, root.transform, transforms, 0);
            var animator = root.AddComponent<Animator>();
            foreach (var pair in Humanoid)
            {
                if (transforms[pair.Value] != null) animator.SetBoneTransform(pair.Key, transforms[pair.Value]);
            }
            return root;
        }

        void BuildNode(int index, Transform parent, Transform[] transforms, int depth)
        {
            if (index < 0 || index >= Nodes.Count || transforms[index] != null || depth > 512) return;
            var node = Nodes[index];
            var go = new GameObject(string.IsNullOrEmpty(node.Name) ? "node_" + index : node.Name);
            var t = go.transform;
            transforms[index] = t;
            t.SetParent(parent, false);
            Vector3 position = Vector3.zero, scale = Vector3.one;
            Quaternion rotation = Quaternion.identity;
            if (node.Matrix != null && node.Matrix.Length == 16)
            {
                Decompose(node.Matrix, out position, out rotation, out scale);
            }
            else
            {
                if (node.T != null && node.T.Length == 3) position = new Vector3(node.T[0], node.T[1], node.T[2]);
                if (node.R != null && node.R.Length == 4) rotation = new Quaternion(node.R[0], node.R[1], node.R[2], node.R[3]);
                if (node.S != null && node.S.Length == 3) scale = new Vector3(node.S[0], node.S[1], node.S[2]);
            }
            if (Kind == VrmKind.Vrm0)
            {
                t.localPosition = new Vector3(position.x, position.y, -position.z);
                t.localRotation = new Quaternion(-rotation.x, -rotation.y, rotation.z, rotation.w);
            }
            else
            {
                t.localPosition = new Vector3(-position.x, position.y, position.z);
                t.localRotation = new Quaternion(rotation.x, -rotation.y, -rotation.z, rotation.w);
            }
            t.localScale = scale;
            foreach (var child in node.Children) BuildNode(child, t, transforms, depth + 1);
        }

        /// <summary>Splits a column-major TRS matrix (glTF axes) into translation, rotation and scale.</summary>
        static void Decompose(float[] m, out Vector3 position, out Quaternion rotation, out Vector3 scale)
        {
            position = new Vector3(m[12], m[13], m[14]);
            var c0 = new Vector3(m[0], m[1], m[2]);
            var c1 = new Vector3(m[4], m[5], m[6]);
            var c2 = new Vector3(m[8], m[9], m[10]);
            scale = new Vector3(c0.magnitude, c1.magnitude, c2.magnitude);
            if (Vector3.Dot(Vector3.Cross(c0, c1), c2) < 0) scale.x = -scale.x;
            rotation = scale.y > 0 && scale.z > 0 ? Quaternion.LookRotation(c2 / scale.z, c1 / scale.y) : Quaternion.identity;
        }
    }

    /// <summary>The component on a loaded model's root (no meshes here, so its mesh switches do nothing).</summary>
    public class RuntimeGltfInstance : MonoBehaviour
    {
        /// <summary>
        /// This is empty in this stub because there are no renderers. In UniGLTF it turns on
        /// updateWhenOffscreen for the model's skinned mesh renderers.
        /// </summary>
        public void EnableUpdateWhenOffscreen()
        {
        }

        /// <summary>
        /// This is empty in this stub. In UniGLTF it enables the model's renderers, which a load
        /// with showMeshes false leaves hidden.
        /// </summary>
        public void ShowMeshes()
        {
        }
    }

    /// <summary>Paces a loader's work over frames; the stand-in's loaders need no pacing.</summary>
    public interface IAwaitCaller
    {
    }

    public class RuntimeOnlyAwaitCaller : IAwaitCaller
    {
        /// <summary>
        /// The timeout is ignored in this stub. UniGLTF's RuntimeOnlyAwaitCaller waits for the next
        /// frame once a loading step has run longer than this.
        /// </summary>
        public RuntimeOnlyAwaitCaller(float timeoutInSeconds = 1f / 30f)
        {
        }
    }

    /// <summary>Timings of the loading steps.</summary>
    public class ImporterContextSpeedLog
    {
        public struct KeyElapsed
        {
            public string Key;
            public TimeSpan Elapsed;

            public KeyElapsed(string key, TimeSpan elapsed)
            {
                Key = key;
                Elapsed = elapsed;
            }
        }

        public class MeasureScope : IDisposable
        {
            Action onDispose_;

            public MeasureScope(Action onDispose)
            {
                onDispose_ = onDispose;
            }

            public void Dispose()
            {
                onDispose_?.Invoke();
                onDispose_ = null;
            }
        }
    }
}

// Namespaces the project imports but takes nothing from; an internal placeholder makes each exist in the assembly.
namespace UniGLTF.Utils { internal static class NamespacePlaceholder { } }
namespace UniGLTF.Extensions.VRMC_vrm { internal static class NamespacePlaceholder { } }
