/*
 * Converts values between Unity's conventions and SYVEVO's: unit rotation axes become axis
 * indices, quaternions and positions are written with swizzled and sign-flipped components into
 * caller-supplied float arrays, humanoid bones and device IDs map to each other in both
 * directions, and firmware-update status codes and frame-rate types become messages and frame
 * rates. Each method is static and independent, so no call order is required. The only shared
 * state is two tables filled at type initialization and only read afterwards. The conversion
 * methods write into arrays the caller owns, so the caller must size and reuse those arrays.
 */
using UnityEngine;

namespace SYVEVO
{
    // This class contains helper functions for parsing data received from SYVEVO into
    // something that Unity can use since they have different formats
    public static class SYVEVOUtilities
    {

        /// <summary>
        /// Order matters here: indexes 0 to 3 are progress stages returned as they are, and indexes
        /// 4 to 9 are error texts that FWUStatusCodeToString selects by hard-coded index. Inserting
        /// or reordering entries would silently change which message each status code produces.
        /// </summary>
        private static readonly string[] FirmwareUpdateMessage = new string[]
        {
            "Finding device",
            "Checking device",
            "Updating",
            "Update finished",
            "Firmware file error",
            "Device not found, please check the device connection and retry",
            "Failed to send start packet, please re-plugin the device and retry",
            "Updating packet failed, please check the device connection and retry",
            "Failed to send end packet",
            "Firmware not matched device"
        };

        /// <summary>
        /// GetMocapFPS indexes this table directly, so any eMocapFPSType value without an entry
        /// makes that call throw KeyNotFoundException instead of returning a default.
        /// </summary>
        private static System.Collections.Generic.Dictionary<eMocapFPSType, float> motionCaptureFrameRate = new System.Collections.Generic.Dictionary<eMocapFPSType, float>()
        {
            {eMocapFPSType.High, 100.0f},
            {eMocapFPSType.Medium, 60.0f},
            {eMocapFPSType.Low, 30.0f},
        };
        /// <summary>
        /// Maps a URDF unit axis to a SYVEVO axis index. A component of exactly +1 gives the positive
        /// axis and one of -1 gives the negative axis; URDF X is SYVEVO forward, Y is right with its
        /// sign flipped, and Z is up.
        /// </summary>
        public static int URDFRotationAxisToSYVEVO(Vector3 rotationAxis)
        {
            // Stays -1 when no component matches either test, for example a diagonal axis like
            // (0.7, 0.7, 0), so callers must treat -1 as "no axis".
            int oAxis = -1;

            // rotation axis is given as xyz vector, convert this to an axis
            var xStep = System.MathF.Abs(rotationAxis[0] - 1);
            // Each step is the distance of a component from +1, so a step of 0 means the component
            // is +1 and a step near 2 means it is near -1.
            var yStep = System.MathF.Abs(rotationAxis[1] - 1);
            var zStep = System.MathF.Abs(rotationAxis[2] - 1);


            // Mathf.Epsilon is the smallest positive float, so the positive case needs a component
            // of exactly 1. The negative case uses the looser 1.99 threshold, which accepts any
            // component of -0.99 or below. For (0, 0, -0.995), zStep is 1.995, so the result is
            // UP_negative_Y. X is tested first, so (1, 1, 0) resolves to forward.
            if (xStep < Mathf.Epsilon)
            {
                oAxis = (int)eRootAxis.FORWARD_positive_Z;
            }
            else if (xStep > 1.99f)
            {
                oAxis = (int)eRootAxis.FORWARD_negative_Z;
            }
            else if (yStep < Mathf.Epsilon)
            {
                // For (0, 1, 0), xStep is 1 and fails both X tests, then yStep is 0 and selects
                // RIGHT_nagative_X, which is the sign flip between URDF Y and this right axis.
                oAxis = (int)eRootAxis.RIGHT_nagative_X;
            }
            else if (yStep > 1.99f)
            {
                oAxis = (int)eRootAxis.RIGHT_positive_X;
            }
            else if (zStep < Mathf.Epsilon)
            {
                oAxis = (int)eRootAxis.UP_positive_Y;
            }
            else if (zStep > 1.99f)
            {
                oAxis = (int)eRootAxis.UP_negative_Y;
            }
            return oAxis;
        }

        /// <summary>
        /// Negates the angle, so 30 becomes -30 and 0 stays 0. It is meant to go with an axis index
        /// from the functions above when handing an angle to SYVEVO.
        /// </summary>
        public static float UnityRotationAngleToSYVEVO(float angle)
        {
            return -angle;
        }

        /// <summary>
        /// Uses the same step tests as URDFRotationAxisToSYVEVO but with a direct mapping: Unity X
        /// to right, Y to up and Z to forward, keeping the sign. The attribute only produces a
        /// compiler warning, so existing callers still build.
        /// </summary>
        [System.Obsolete("URDFTrasform is not using this function anymore", false)]
        public static int UnityRotationAxisToSYVEVO(Vector3 rotationAxis)
        {
            int oAxis = -1;

            // rotation axis is given as xyz vector, convert this to an axis
            var xStep = System.MathF.Abs(rotationAxis[0] - 1);
            var yStep = System.MathF.Abs(rotationAxis[1] - 1);
            var zStep = System.MathF.Abs(rotationAxis[2] - 1);


            // As in the URDF variant, a positive axis must be exactly 1 while the negative side
            // accepts components of -0.99 or below, and -1 comes back when nothing matches.
            if (xStep < Mathf.Epsilon)
            {
                oAxis = (int)eRootAxis.RIGHT_positive_X;
            }
            else if (xStep > 1.99f)
            {
                oAxis = (int)eRootAxis.RIGHT_nagative_X;
            }
            else if (yStep < Mathf.Epsilon)
            {
                oAxis = (int)eRootAxis.UP_positive_Y;
            }
            else if (yStep > 1.99f)
            {
                oAxis = (int)eRootAxis.UP_negative_Y;
            }
            else if (zStep < Mathf.Epsilon)
            {
                oAxis = (int)eRootAxis.FORWARD_positive_Z;
            }
            else if (zStep > 1.99f)
            {
                oAxis = (int)eRootAxis.FORWARD_negative_Z;
            }
            return oAxis;
        }

        // Move a quaternion from unity space into syvevo space, note unity and mxo have a different up axis!
        public static void UnityRotationToSYVEVO(Quaternion q, float[] oRot)
        {
            // W beginning of quaternion and different swizzle order
            // SYVEVO wants y flipped I think because of handedness
            oRot[0] = q.w;
            // oRot must hold at least 4 elements and is written as w, x, z, -y. For the identity
            // quaternion (x, y, z, w) = (0, 0, 0, 1), the result is [1, 0, 0, -0].
            oRot[1] = q.x;
            oRot[2] = q.z;
            oRot[3] = -q.y;
        }

        // Move a position from unity space into syvevo space, note unity and mxo have a different up axis and axes directions!
        public static void UnityPositionToSYVEVO(Vector3 pos, float[] oPos)
        {
            // flips all axes to fit into unity
            oPos[0] = -pos.x;
            // oPos must hold at least 3 elements. The Unity position (1, 2, 3) becomes [-1, -3,
            // 2]: Unity up (y) lands in the third slot, and the other two axes are swapped and
            // negated.
            oPos[1] = -pos.z;
            oPos[2] = pos.y;
        }

        // Move a position from unity space into a generic robot space , where unity +z is robot +x
        public static void UnityPositionToRobot(Vector3 pos, float[] oPos)
        {
            // oPos must hold at least 3 elements. The Unity position (1, 2, 3) becomes [3, -1, 2],
            // so Unity +x ends up as robot -y while up stays in the third slot.
            oPos[0] = pos.z;
            oPos[1] = -pos.x;
            oPos[2] = pos.y;
        }

        // Move a quaternion from unity right handed space into a robot space, prob does not work
        public static void UnityRotationToRobot(Quaternion q, float[] oRot)
        {
            // The output is laid out as w, x, y, z and oRot needs at least 4 elements. The swizzle
            // here is not the one used by UnityRotationToSYVEVO.
            oRot[0] = q.w;
            // For (x, y, z, w) = (0.1, 0.2, 0.3, 0.9), the output is [0.9, -0.3, 0.1, -0.2], which
            // is the same axis order as UnityPositionToRobot with w placed first.
            oRot[1] = -q.z;
            oRot[2] = q.x;
            oRot[3] = -q.y;
        }

        // map mx bone names to unity
        public static HumanBodyBones MxDeviceBoneToHumanBodyBone(eDeviceID dID)
        {
            // LastBone is returned for any device ID without a case, such as NONE, so callers
            // should check for it before indexing an Animator bone with the result.
            HumanBodyBones hBone = HumanBodyBones.LastBone;
            // This switch and the one in HumanBodyBoneToMxDeviceBone are exact mirrors, so a
            // device ID converted to a bone and back returns itself. Editing a case in one without
            // the other breaks that round trip.
            switch (dID)
            {
                case eDeviceID.CHEST: hBone = HumanBodyBones.Spine; break;
                case eDeviceID.LEFT_SHOULDER: hBone = HumanBodyBones.LeftShoulder; break;
                case eDeviceID.LEFT_ARM: hBone = HumanBodyBones.LeftUpperArm; break;
                case eDeviceID.LEFT_FOREARM: hBone = HumanBodyBones.LeftLowerArm; break;
                case eDeviceID.LEFT_WRIST: hBone = HumanBodyBones.LeftHand; break;
                case eDeviceID.RIGHT_SHOULDER: hBone = HumanBodyBones.RightShoulder; break;
                case eDeviceID.RIGHT_ARM: hBone = HumanBodyBones.RightUpperArm; break;
                case eDeviceID.RIGHT_FOREARM: hBone = HumanBodyBones.RightLowerArm; break;
                case eDeviceID.RIGHT_WRIST: hBone = HumanBodyBones.RightHand; break;
                case eDeviceID.HIP: hBone = HumanBodyBones.Hips; break;
                case eDeviceID.LEFT_THIGH: hBone = HumanBodyBones.LeftUpperLeg; break;
                case eDeviceID.LEFT_CALF: hBone = HumanBodyBones.LeftLowerLeg; break;
                case eDeviceID.LEFT_FOOT: hBone = HumanBodyBones.LeftFoot; break;
                case eDeviceID.LEFT_TOE: hBone = HumanBodyBones.LeftToes; break;
                case eDeviceID.RIGHT_THIGH: hBone = HumanBodyBones.RightUpperLeg; break;
                case eDeviceID.RIGHT_CALF: hBone = HumanBodyBones.RightLowerLeg; break;
                case eDeviceID.RIGHT_FOOT: hBone = HumanBodyBones.RightFoot; break;
                case eDeviceID.RIGHT_TOE: hBone = HumanBodyBones.RightToes; break;
                case eDeviceID.HEAD: hBone = HumanBodyBones.Head; break;
                case eDeviceID.LEFT_THUMB_0: hBone = HumanBodyBones.LeftThumbProximal; break;
                case eDeviceID.LEFT_THUMB_1: hBone = HumanBodyBones.LeftThumbIntermediate; break;
                case eDeviceID.LEFT_THUMB_2: hBone = HumanBodyBones.LeftThumbDistal; break;
                case eDeviceID.LEFT_INDEX_0: hBone = HumanBodyBones.LeftIndexProximal; break;
                case eDeviceID.LEFT_INDEX_1: hBone = HumanBodyBones.LeftIndexIntermediate; break;
                case eDeviceID.LEFT_INDEX_2: hBone = HumanBodyBones.LeftIndexDistal; break;
                case eDeviceID.LEFT_MIDDLE_0: hBone = HumanBodyBones.LeftMiddleProximal; break;
                case eDeviceID.LEFT_MIDDLE_1: hBone = HumanBodyBones.LeftMiddleIntermediate; break;
                case eDeviceID.LEFT_MIDDLE_2: hBone = HumanBodyBones.LeftMiddleDistal; break;
                case eDeviceID.LEFT_RING_0: hBone = HumanBodyBones.LeftRingProximal; break;
                case eDeviceID.LEFT_RING_1: hBone = HumanBodyBones.LeftRingIntermediate; break;
                case eDeviceID.LEFT_RING_2: hBone = HumanBodyBones.LeftRingDistal; break;
                case eDeviceID.LEFT_LITTLE_0: hBone = HumanBodyBones.LeftLittleProximal; break;
                case eDeviceID.LEFT_LITTLE_1: hBone = HumanBodyBones.LeftLittleIntermediate; break;
                case eDeviceID.LEFT_LITTLE_2: hBone = HumanBodyBones.LeftLittleDistal; break;
                case eDeviceID.RIGHT_THUMB_0: hBone = HumanBodyBones.RightThumbProximal; break;
                case eDeviceID.RIGHT_THUMB_1: hBone = HumanBodyBones.RightThumbIntermediate; break;
                case eDeviceID.RIGHT_THUMB_2: hBone = HumanBodyBones.RightThumbDistal; break;
                case eDeviceID.RIGHT_INDEX_0: hBone = HumanBodyBones.RightIndexProximal; break;
                case eDeviceID.RIGHT_INDEX_1: hBone = HumanBodyBones.RightIndexIntermediate; break;
                case eDeviceID.RIGHT_INDEX_2: hBone = HumanBodyBones.RightIndexDistal; break;
                case eDeviceID.RIGHT_MIDDLE_0: hBone = HumanBodyBones.RightMiddleProximal; break;
                case eDeviceID.RIGHT_MIDDLE_1: hBone = HumanBodyBones.RightMiddleIntermediate; break;
                case eDeviceID.RIGHT_MIDDLE_2: hBone = HumanBodyBones.RightMiddleDistal; break;
                case eDeviceID.RIGHT_RING_0: hBone = HumanBodyBones.RightRingProximal; break;
                case eDeviceID.RIGHT_RING_1: hBone = HumanBodyBones.RightRingIntermediate; break;
                case eDeviceID.RIGHT_RING_2: hBone = HumanBodyBones.RightRingDistal; break;
                case eDeviceID.RIGHT_LITTLE_0: hBone = HumanBodyBones.RightLittleProximal; break;
                case eDeviceID.RIGHT_LITTLE_1: hBone = HumanBodyBones.RightLittleIntermediate; break;
                case eDeviceID.RIGHT_LITTLE_2: hBone = HumanBodyBones.RightLittleDistal; break;
            }
            return hBone;
        }

        // map unity bone names to mx
        public static eDeviceID HumanBodyBoneToMxDeviceBone(HumanBodyBones b)
        {
            // NONE is the result for any humanoid bone without a device, for example Neck,
            // UpperChest, the eyes or the jaw. This lets callers skip bones that no sensor drives.
            eDeviceID dID = eDeviceID.NONE;
            switch (b)
            {
                case HumanBodyBones.Spine: dID = eDeviceID.CHEST; break;
                case HumanBodyBones.LeftShoulder: dID = eDeviceID.LEFT_SHOULDER; break;
                case HumanBodyBones.LeftUpperArm: dID = eDeviceID.LEFT_ARM; break;
                case HumanBodyBones.LeftLowerArm: dID = eDeviceID.LEFT_FOREARM; break;
                case HumanBodyBones.LeftHand: dID = eDeviceID.LEFT_WRIST; break;
                case HumanBodyBones.RightShoulder: dID = eDeviceID.RIGHT_SHOULDER; break;
                case HumanBodyBones.RightUpperArm: dID = eDeviceID.RIGHT_ARM; break;
                case HumanBodyBones.RightLowerArm: dID = eDeviceID.RIGHT_FOREARM; break;
                case HumanBodyBones.RightHand: dID = eDeviceID.RIGHT_WRIST; break;
                case HumanBodyBones.Hips: dID = eDeviceID.HIP; break;
                case HumanBodyBones.LeftUpperLeg: dID = eDeviceID.LEFT_THIGH; break;
                case HumanBodyBones.LeftLowerLeg: dID = eDeviceID.LEFT_CALF; break;
                case HumanBodyBones.LeftFoot: dID = eDeviceID.LEFT_FOOT; break;
                case HumanBodyBones.LeftToes: dID = eDeviceID.LEFT_TOE; break;
                case HumanBodyBones.RightUpperLeg: dID = eDeviceID.RIGHT_THIGH; break;
                case HumanBodyBones.RightLowerLeg: dID = eDeviceID.RIGHT_CALF; break;
                case HumanBodyBones.RightFoot: dID = eDeviceID.RIGHT_FOOT; break;
                case HumanBodyBones.RightToes: dID = eDeviceID.RIGHT_TOE; break;
                case HumanBodyBones.Head: dID = eDeviceID.HEAD; break;
                case HumanBodyBones.LeftThumbProximal: dID = eDeviceID.LEFT_THUMB_0; break;
                case HumanBodyBones.LeftThumbIntermediate: dID = eDeviceID.LEFT_THUMB_1; break;
                case HumanBodyBones.LeftThumbDistal: dID = eDeviceID.LEFT_THUMB_2; break;
                case HumanBodyBones.LeftIndexProximal: dID = eDeviceID.LEFT_INDEX_0; break;
                case HumanBodyBones.LeftIndexIntermediate: dID = eDeviceID.LEFT_INDEX_1; break;
                case HumanBodyBones.LeftIndexDistal: dID = eDeviceID.LEFT_INDEX_2; break;
                case HumanBodyBones.LeftMiddleProximal: dID = eDeviceID.LEFT_MIDDLE_0; break;
                case HumanBodyBones.LeftMiddleIntermediate: dID = eDeviceID.LEFT_MIDDLE_1; break;
                case HumanBodyBones.LeftMiddleDistal: dID = eDeviceID.LEFT_MIDDLE_2; break;
                case HumanBodyBones.LeftRingProximal: dID = eDeviceID.LEFT_RING_0; break;
                case HumanBodyBones.LeftRingIntermediate: dID = eDeviceID.LEFT_RING_1; break;
                case HumanBodyBones.LeftRingDistal: dID = eDeviceID.LEFT_RING_2; break;
                case HumanBodyBones.LeftLittleProximal: dID = eDeviceID.LEFT_LITTLE_0; break;
                case HumanBodyBones.LeftLittleIntermediate: dID = eDeviceID.LEFT_LITTLE_1; break;
                case HumanBodyBones.LeftLittleDistal: dID = eDeviceID.LEFT_LITTLE_2; break;
                case HumanBodyBones.RightThumbProximal: dID = eDeviceID.RIGHT_THUMB_0; break;
                case HumanBodyBones.RightThumbIntermediate: dID = eDeviceID.RIGHT_THUMB_1; break;
                case HumanBodyBones.RightThumbDistal: dID = eDeviceID.RIGHT_THUMB_2; break;
                case HumanBodyBones.RightIndexProximal: dID = eDeviceID.RIGHT_INDEX_0; break;
                case HumanBodyBones.RightIndexIntermediate: dID = eDeviceID.RIGHT_INDEX_1; break;
                case HumanBodyBones.RightIndexDistal: dID = eDeviceID.RIGHT_INDEX_2; break;
                case HumanBodyBones.RightMiddleProximal: dID = eDeviceID.RIGHT_MIDDLE_0; break;
                case HumanBodyBones.RightMiddleIntermediate: dID = eDeviceID.RIGHT_MIDDLE_1; break;
                case HumanBodyBones.RightMiddleDistal: dID = eDeviceID.RIGHT_MIDDLE_2; break;
                case HumanBodyBones.RightRingProximal: dID = eDeviceID.RIGHT_RING_0; break;
                case HumanBodyBones.RightRingIntermediate: dID = eDeviceID.RIGHT_RING_1; break;
                case HumanBodyBones.RightRingDistal: dID = eDeviceID.RIGHT_RING_2; break;
                case HumanBodyBones.RightLittleProximal: dID = eDeviceID.RIGHT_LITTLE_0; break;
                case HumanBodyBones.RightLittleIntermediate: dID = eDeviceID.RIGHT_LITTLE_1; break;
                case HumanBodyBones.RightLittleDistal: dID = eDeviceID.RIGHT_LITTLE_2; break;
            }
            return dID;
        }

        /// <summary>
        /// Codes 0 to 3 return the bare stage text. Negative codes pick an error text with ",
        /// Code:" and the number appended, where -3 to -5 share one text and -7 and -8 share
        /// another. For example, -4 gives FirmwareUpdateMessage[6] followed by ", Code:-4".
        /// </summary>
        public static string FWUStatusCodeToString(int statusCode)
        {
            if(statusCode >= 0 && statusCode <= 3)
                return FirmwareUpdateMessage[statusCode];

            switch (statusCode)
            {
                case -1:
                    return FirmwareUpdateMessage[4] + ", Code:" + statusCode.ToString();
                case -2:
                    return FirmwareUpdateMessage[5] + ", Code:" + statusCode.ToString();
                case -3:
                case -4:
                case -5:
                    return FirmwareUpdateMessage[6] + ", Code:" + statusCode.ToString();
                case -6:
                    return FirmwareUpdateMessage[7] + ", Code:" + statusCode.ToString();
                case -7:
                case -8:
                    return FirmwareUpdateMessage[8] + ", Code:" + statusCode.ToString();
                case -9:
                    return FirmwareUpdateMessage[9] + ", Code:" + statusCode.ToString();
            }

            // Any code not handled above ends up here, meaning positive values above 3 or values
            // below -9. Each of them gets the index 4 error text plus its number, so an unknown
            // code never throws.
            return FirmwareUpdateMessage[4] + ", Code:" + statusCode.ToString();
        }

        public static string ParseFirmwareUpdateStatusToString(int statusCode, float progressRatio)
        {
            string result = "";

            // The initial empty string is always replaced here, so the result always starts with
            // the status text.
            result = FWUStatusCodeToString(statusCode);

            // Clamping keeps the shown percentage between 0 and 100, so a ratio of 1.2 displays as
            // 100.0 percent and -0.1 as 0.0 percent.
            if (progressRatio < 0.0f) { progressRatio = 0.0f; }
            if (progressRatio > 1.0f) { progressRatio = 1.0f; }

            // When the status code is not an error, append progress
            if (statusCode >= 0)
            {
                // The P1 format multiplies by 100 and shows one decimal under the current culture,
                // so status 2 with ratio 0.4567 reads as "Updating, 45.7" with the culture's
                // percent sign. The test is on the sign of the code only, so a positive unknown
                // code such as 5 gets the error text, its code and a percentage.
                result += string.Format(", {0:P1}", progressRatio);
            }

            return result;
        }

        /// <summary>
        /// Medium gives 60, High 100 and Low 30. A type missing from the table throws instead of
        /// returning a fallback rate.
        /// </summary>
        public static float GetMocapFPS(eMocapFPSType type) => motionCaptureFrameRate[type];

    }
}
