/*
 * Two data holders that pair a Transform with device identifiers; the serializable one adds an
 * enable flag, a bone name and a stored rotation.
 */
using UnityEngine;

namespace SYVEVO
{
    public class cInputBone
    {
        public Transform trBone;
        public eDeviceID dId;
        public eDeviceType tId;
    }

    [System.Serializable]
    public class cDeviceBone
    {
        public eDeviceID dId;
        public bool enable;
        public Transform bone;
        public string boneName;
        public Quaternion defulatRot;
    }
}
