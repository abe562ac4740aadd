// Stand-in for the Manus glove SDK's core types (Manus.CoreSDK): host description, skeleton enums and target data.
using System;

namespace Manus.CoreSDK
{
    [Serializable]
    public class ManusHost
    {
        public string hostName;
        public string ipAddress;
    }

    public enum SkeletonType { Invalid, Hand, Body, Both }

    public enum SkeletonTargetType { Invalid, UserData, UserIndexData, AnimationData, GloveData }

    public enum HandMotion { None, IMU, Tracker, Tracker_RotationOnly, Auto }

    public enum Side { Invalid, Left, Right, Center }

    // FingerThumb..FingerPinky must stay consecutive in this order (the callers add 0..4 to FingerThumb).
    public enum ChainType { Invalid, Arm, Leg, Neck, Spine, FingerThumb, FingerIndex, FingerMiddle, FingerRing, FingerPinky, Pelvis, Head, Shoulder, Hand, Foot, Toe }

    [Serializable]
    public class SkeletonTargetUserIndexData
    {
        public uint userIndex;
    }
}
