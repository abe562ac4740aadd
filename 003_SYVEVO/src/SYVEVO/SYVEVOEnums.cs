namespace SYVEVO
{
    /// <summary>
    /// Device ids. Values are the suit SDK's device indices and are written into .mxbone files, so
    /// they must never change. 0 is kept for the ROOT line of those files. Body sensors and the
    /// body-only entries lie below LEFT_HAND; each hand's 15 finger joints are consecutive, three
    /// per finger (thumb, index, middle, ring, little). 32/33 are the glove hand slots.
    /// </summary>
    public enum eDeviceID
    {
        NONE = 0,
        None = NONE,
        CHEST = 1,
        LEFT_FOREARM = 2,
        LEFT_ARM = 3,
        RIGHT_FOREARM = 4,
        RIGHT_ARM = 5,
        HIP = 6,
        eBoneRoot = HIP,
        DEVICE_SYVEVO_HIP = HIP,
        LEFT_CALF = 7,
        LEFT_THIGH = 8,
        RIGHT_CALF = 9,
        RIGHT_THIGH = 10,
        HEAD = 11,
        LEFT_WRIST = 12,
        DT_LeftHand = LEFT_WRIST,
        DEVICE_SYVEVO_LEFTHAND = LEFT_WRIST,
        RIGHT_WRIST = 13,
        DT_RightHand = RIGHT_WRIST,
        LEFT_SHOULDER = 14,
        RIGHT_SHOULDER = 15,
        LEFT_FOOT = 16,
        DEVICE_SYVEVO_LEFTFOOT = LEFT_FOOT,
        RIGHT_FOOT = 17,
        DEVICE_SYVEVO_RIGHTFOOT = RIGHT_FOOT,
        LEFT_TOE = 18,
        RIGHT_TOE = 19,
        BACK_B = 21,
        LEFT_HAND = 32,

        LEFT_THUMB_0 = 34, LEFT_THUMB_1, LEFT_THUMB_2,
        LEFT_INDEX_0, LEFT_INDEX_1, LEFT_INDEX_2,
        LEFT_MIDDLE_0, LEFT_MIDDLE_1, LEFT_MIDDLE_2,
        LEFT_RING_0, LEFT_RING_1, LEFT_RING_2,
        LEFT_LITTLE_0, LEFT_LITTLE_1, LEFT_LITTLE_2,
        RIGHT_THUMB_0, RIGHT_THUMB_1, RIGHT_THUMB_2,
        RIGHT_INDEX_0, RIGHT_INDEX_1, RIGHT_INDEX_2,
        RIGHT_MIDDLE_0, RIGHT_MIDDLE_1, RIGHT_MIDDLE_2,
        RIGHT_RING_0, RIGHT_RING_1, RIGHT_RING_2,
        RIGHT_LITTLE_0, RIGHT_LITTLE_1, RIGHT_LITTLE_2,
        END,

        DT_LeftThumbFirst = LEFT_THUMB_0,
        DT_RightThumbFirst = RIGHT_THUMB_0,
        // Up-trace names: the distal joint of each finger (its two predecessors are the same finger).
        LEFT_LOWER_ARM3 = LEFT_THUMB_2,
        LEFT_FINGER = LEFT_INDEX_2,
        LEFT_THUMB = LEFT_MIDDLE_2,
        LEFT_THUMB1 = LEFT_RING_2,
        LEFT_THUMB2 = LEFT_LITTLE_2,
        RIGHT_LOWER_ARM3 = RIGHT_THUMB_2,
        RIGHT_FINGER = RIGHT_INDEX_2,
        RIGHT_THUMB = RIGHT_MIDDLE_2,
        RIGHT_THUMB1 = RIGHT_RING_2,
        RIGHT_THUMB2 = RIGHT_LITTLE_2,
    }

    /// <summary>Second naming of device ids used by the network helper.</summary>
    public enum eDeviceId
    {
        MCRoot = eDeviceID.HIP,
        LELeftUpArmPhalange = eDeviceID.LEFT_THUMB_0,
    }

    /// <summary>Device id constants of the first glove joints, typed as eDeviceID so they compare with it.</summary>
    public static class DEVICEID
    {
        public const eDeviceID MX_15_L = eDeviceID.LEFT_THUMB_0;
        public const eDeviceID MX_15_R = eDeviceID.RIGHT_THUMB_0;
    }

    public enum eDeviceType
    {
        IMU = 0,
    }

    /// <summary>Connection callback codes; CCC_* mirror the device status numbers they are compared with.</summary>
    public enum eConnectionCode
    {
        FOUND_DEVICE_ON_BOOT_MODE = -2,
        OK = 0,
        CCC_Success = OK,
        DISCONNECTED = 1,
        CCC_OperatingMode = 2,
        CCC_SetMotionRetargetInfo = 21,
        CCC_HWUpdateNeed = 30,
        CCC_SensorUpdateNeed = 31,
        DISCONNECTED_INTERNAL = 100,
    }

    /// <summary>Device status numbers returned by MxCGetDeviceStatus (0 = idle).</summary>
    public enum eMocapStatus
    {
        STATUS_INIT_OK = 1,
        STATUS_CONNECTED = 2,
        STATUS_CONNECTING = 3,
        STATUS_ALL_READY = 4,
        STATUS_DEVICE_CHECK_FAIL = 5,
        STATUS_NO_DEVICE = 6,
        STATUS_CALBRATING = 10,
        STATUS_CALBRATION_FINISH = 11,
        STATUS_CAPTURING_ONLY_RESET_POSE = 20,
        STATUS_CAPTURING_WITH_DATA = 21,
    }

    public enum eSyvevoCommunicationStatus
    {
        MANUS_STATUS = 2,
        LIVE_STATUS = 21,
    }

    public enum eMocapDataType
    {
        DATA_TYPE_BVH_ONLY = 0,
        SYVEVO_MOCAP_TYPE_RAWMOTION = 1,
        DATA_TYPE_RAW_ONLY = 1,
        SYVEVO_MOCAP_TYPE_RAWMOTION_V2 = 2,
        SYVEVO_MOCAP_TYPE_MOTION_FOR_GAIT = 3,
    }

    /// <summary>Acquisition rate: 100, 60 and 30 frames per second.</summary>
    public enum eMocapFPSType
    {
        High = 0,
        Medium = 1,
        Low = 2,
    }

    /// <summary>Linked suit halves; UPPER and LOWER are the bits of the native link-status byte.</summary>
    public enum eBodyLinkedType
    {
        SYVEVO_LINKED_NONE = 0,
        SYVEVO_LINKED_UPPER = 1,
        SYVEVO_LINKED_LOWER = 2,
        SYVEVO_LINKED_ALL = 3,
        SYVEVO_LINKED_FILE = 4,
    }

    /// <summary>Error types of the mocap error callback.</summary>
    public enum eCallbackType
    {
        GLOBAL_STATE_NONE = 0,
        CASE_MOCAP_FAILED = 1,
        CASE_SETUP_POSE_FAILED = 2,
        CASE_MOCAP_FAILED_HAND = 3,
    }

    /// <summary>Axis codes: 0..2 = +X,+Y,+Z, 3..5 = -X,-Y,-Z (SYVEVO right, up, forward).</summary>
    public enum eRootAxis
    {
        RIGHT_positive_X = 0,
        UP_positive_Y = 1,
        FORWARD_positive_Z = 2,
        RIGHT_nagative_X = 3,
        UP_negative_Y = 4,
        FORWARD_negative_Z = 5,
    }

    /// <summary>Indices into a float[7] bone motion row: rotation w-first at 0..3, position at 4..6.</summary>
    public enum SYVEVOAvatarMotion
    {
        BONE_ROTATION_X = 0,
        BONE_ROTATION_Y = 1,
        BONE_ROTATION_Z = 2,
        BONE_ROTATION_W = 3,
        BONE_POSITION_X = 4,
        BONE_POSITION_Y = 5,
        BONE_POSITION_Z = 6,
    }

    public enum SYVEVOBone
    {
        HIPBONE = eDeviceID.HIP,
    }
}
