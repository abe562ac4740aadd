/*
 * Serializable per-bone record that holds a transform, a radius, bone and controller indices, a
 * float motion array, and default and last pose values with an update flag.
 */
using UnityEngine;

namespace SYVEVO
{
    [System.Serializable]
    public class cAvatarBone
    {
        public string boneName;
        public Transform trBone;
        public float fRadius;
        public int iBone;
        public int iControllerId;
        public float[] boneMotion;
        public Quaternion defaultQuaternion;
        public Vector3 defaultPosition = Vector3.zero;
        public Quaternion defaultQuaternionToBase;
        public Quaternion lastQuaternion;
        public Vector3 lastPosition = Vector3.zero;
        public bool bUpdate = false;
    }
}
