// Stand-in for TriLib's GameObject and Camera extensions (bounds and camera framing computed from transforms).
using UnityEngine;

namespace TriLibCore.Extensions
{
    public static class GameObjectExtensions
    {
        /// <summary>World-space box around the positions of the object and all its descendants (no meshes are loaded).</summary>
        public static Bounds CalculateBounds(this GameObject gameObject)
        {
            var transforms = gameObject.GetComponentsInChildren<Transform>(true);
            var bounds = new Bounds(gameObject.transform.position, Vector3.zero);
            foreach (var t in transforms)
            {
                bounds.Encapsulate(t.position);
            }
            return bounds;
        }
    }

    public static class CameraExtensions
    {
        /// <summary>
        /// Keeps the camera's rotation and moves it back along its view direction so it looks at the
        /// object's bounds centre from distance × the bounds' half-diagonal.
        /// </summary>
        public static void FitToBounds(this Camera camera, GameObject gameObject, float distance)
        {
            var bounds = gameObject.CalculateBounds();
            var radius = Mathf.Max(bounds.extents.magnitude, 0.01f);
            camera.transform.position = bounds.center - camera.transform.forward * (radius * distance);
        }
    }
}
