// Stand-in for TriLib's AssetLoader, AssetLoaderOptions, AssetLoaderContext and IContextualizedError (no model format is read).
using System;
using System.Collections.Generic;
using System.IO;
using TriLibCore.General;
using TriLibCore.Mappers;
using UnityEngine;

namespace TriLibCore
{
    public class AssetLoaderOptions : ScriptableObject
    {
        public bool EnforceTPose = true;
        public AnimationType AnimationType = AnimationType.Generic;
        public HumanoidAvatarMapper HumanoidAvatarMapper;
    }

    public class AssetLoaderContext
    {
        public GameObject RootGameObject;
        public Dictionary<string, Material> LoadedMaterials = new Dictionary<string, Material>();
        public string BasePath;
        public string Filename;
    }

    /// <summary>A loading error with the context it happened in.</summary>
    public interface IContextualizedError
    {
    }

    internal class ContextualizedError : Exception, IContextualizedError
    {
        public ContextualizedError(string message, Exception inner) : base(message, inner)
        {
        }

        public override string ToString() { return "TriLib error: " + Message + (InnerException != null ? " (" + InnerException.Message + ")" : ""); }
    }

    /// <summary>
    /// Plain stand-in: no package reads FBX, so loading a file gives a root GameObject named after
    /// the file holding an Animator with a minimal T-pose humanoid skeleton (child transforms named
    /// after HumanBodyBones). Callbacks run on the main thread in a later frame: onProgress(0),
    /// onLoad, onProgress(1), onMaterialsLoad; a missing file goes to onError only.
    /// </summary>
    public static class AssetLoader
    {
        public static AssetLoaderOptions CreateDefaultLoaderOptions()
        {
            return ScriptableObject.CreateInstance<AssetLoaderOptions>();
        }

        /// <summary>
        /// The assetLoaderOptions argument is never read in this stub, so the enforce-T-pose
        /// setting, animation type and humanoid avatar mapper have no effect on the loaded result,
        /// unlike TriLib, which applies these options during the import.
        /// </summary>
        public static AssetLoaderContext LoadModelFromFile(string path, Action<AssetLoaderContext> onLoad = null, Action<AssetLoaderContext> onMaterialsLoad = null,
            Action<AssetLoaderContext, float> onProgress = null, Action<IContextualizedError> onError = null, GameObject wrapperGameObject = null,
            AssetLoaderOptions assetLoaderOptions = null)
        {
            var context = new AssetLoaderContext { Filename = path, BasePath = Path.GetDirectoryName(path) ?? "" };
            Host.Post(() =>
            {
                if (!File.Exists(path))
                {
                    var error = new ContextualizedError("file not found: " + path, new FileNotFoundException("file not found", path));
                    if (onError != null) onError(error); else Debug.LogError(error);
                    return;
                }
                onProgress?.Invoke(context, 0f);
                var root = new GameObject(Path.GetFileNameWithoutExtension(path));
                if (wrapperGameObject != null) root.transform.SetParent(wrapperGameObject.transform, false);
                HumanoidSkeleton.Build(root);
                context.RootGameObject = root;
                onLoad?.Invoke(context);
                onProgress?.Invoke(context, 1f);
                onMaterialsLoad?.Invoke(context);
            });
            return context;
        }
    }

    /// <summary>The minimal humanoid: a T-pose facing +Z (left side at -X), about 1.7 m tall.</summary>
    internal static class HumanoidSkeleton
    {
        static readonly (HumanBodyBones bone, HumanBodyBones parent, float x, float y, float z)[] Body =
        {
            (HumanBodyBones.Hips, HumanBodyBones.LastBone, 0f, 0.95f, 0f),
            (HumanBodyBones.Spine, HumanBodyBones.Hips, 0f, 0.1f, 0f),
            (HumanBodyBones.Chest, HumanBodyBones.Spine, 0f, 0.12f, 0f),
            (HumanBodyBones.UpperChest, HumanBodyBones.Chest, 0f, 0.12f, 0f),
            (HumanBodyBones.Neck, HumanBodyBones.UpperChest, 0f, 0.14f, 0f),
            (HumanBodyBones.Head, HumanBodyBones.Neck, 0f, 0.1f, 0f),
            (HumanBodyBones.LeftUpperLeg, HumanBodyBones.Hips, -0.09f, -0.05f, 0f),
            (HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftUpperLeg, 0f, -0.4f, 0f),
            (HumanBodyBones.LeftFoot, HumanBodyBones.LeftLowerLeg, 0f, -0.42f, 0f),
            (HumanBodyBones.LeftToes, HumanBodyBones.LeftFoot, 0f, -0.06f, 0.12f),
            (HumanBodyBones.LeftShoulder, HumanBodyBones.UpperChest, -0.03f, 0.1f, 0f),
            (HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftShoulder, -0.1f, 0f, 0f),
            (HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftUpperArm, -0.27f, 0f, 0f),
            (HumanBodyBones.LeftHand, HumanBodyBones.LeftLowerArm, -0.25f, 0f, 0f),
        };

        // Finger base offsets from the hand (left side), thumb to little finger.
        static readonly float[,] FingerBase = { { -0.03f, -0.01f, 0.03f }, { -0.09f, 0f, 0.03f }, { -0.09f, 0f, 0.01f }, { -0.09f, 0f, -0.01f }, { -0.08f, 0f, -0.03f } };

        public static void Build(GameObject root)
        {
            var bones = new Dictionary<HumanBodyBones, Transform>();
            foreach (var b in Body)
            {
                Add(root, bones, b.bone, b.parent, b.x, b.y, b.z, false);
                if (b.bone.ToString().StartsWith("Left"))
                {
                    Add(root, bones, Mirror(b.bone), Mirror(b.parent), b.x, b.y, b.z, true);
                }
            }
            for (int finger = 0; finger < 5; finger++)
            {
                for (int joint = 0; joint < 3; joint++)
                {
                    var bone = HumanBodyBones.LeftThumbProximal + finger * 3 + joint;
                    var parent = joint == 0 ? HumanBodyBones.LeftHand : bone - 1;
                    float x = joint == 0 ? FingerBase[finger, 0] : -0.03f, y = joint == 0 ? FingerBase[finger, 1] : 0f, z = joint == 0 ? FingerBase[finger, 2] : 0f;
                    Add(root, bones, bone, parent, x, y, z, false);
                    Add(root, bones, Mirror(bone), Mirror(parent), x, y, z, true);
                }
            }
            var animator = root.AddComponent<Animator>();
            foreach (var pair in bones) animator.SetBoneTransform(pair.Key, pair.Value);
        }

        static void Add(GameObject root, Dictionary<HumanBodyBones, Transform> bones, HumanBodyBones bone, HumanBodyBones parent, float x, float y, float z, bool mirror)
        {
            var go = new GameObject(bone.ToString());
            go.transform.SetParent(parent == HumanBodyBones.LastBone ? root.transform : bones[parent], false);
            go.transform.localPosition = new Vector3(mirror ? -x : x, y, z);
            bones[bone] = go.transform;
        }

        static HumanBodyBones Mirror(HumanBodyBones bone)
        {
            var name = bone.ToString();
            return name.StartsWith("Left") ? (HumanBodyBones)Enum.Parse(typeof(HumanBodyBones), "Right" + name.Substring(4)) : bone;
        }
    }

    /// <summary>Base of components that pick and load files; the derived loader decides when to destroy it.</summary>
    public abstract class IOAssetLoader : MonoBehaviour
    {
        public bool AutoDestroy;
        protected Action<IContextualizedError> OnError;
        protected bool HaltTask;

        public void DestroyMe()
        {
            Destroy(gameObject);
        }
    }
}
