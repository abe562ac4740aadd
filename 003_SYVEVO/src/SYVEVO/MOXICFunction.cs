/*
 * Gathers what a Unity caller needs to drive the native MOXISDK motion-capture library: two lookup
 * tables tying eDeviceID values to Unity's HumanBodyBones, a few constants, and P/Invoke entry
 * points into that library. MxDeviceSequences holds 45 ids: 15 body devices, then 30 finger
 * joints. Position 0 is HIP, which matches the note on MxCAttachControllerToJoint that iDevice
 * starts at 0 for the hip. Nearly every native call takes a leading uint id, the same type that
 * MxCStartMocap returns. The callback parameters are delegate types that the native side invokes.
 * The class holds no instance state, so the only shared state is the static tables and whatever
 * the native library keeps for each id.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace SYVEVO {
	/// <summary>
	/// Both tables are static readonly fields built once, when the type initializes. Readonly fixes
	/// only the reference, so an Add or Remove on either collection is seen by every caller. The
	/// collection initializer calls Add, so a repeated HumanBodyBones key would throw while the
	/// type initializes. Bones missing from the dictionary, such as Neck or Jaw, throw
	/// KeyNotFoundException through the indexer; TryGetValue avoids that.
	/// </summary>
	public static class MOXICFunction {
		/// <summary>
	/// Maximum number of IMU. 
	/// May be used for count number of all valid IMUs
	/// </summary>
	public const int MxMaxIMUDevices = 17;
	/// <summary>
	/// Invalid device id
	/// </summary>
	public const int MxFailedID = 0;

    /// <summary>
    /// Device sequence as in SYVEVO character data acquisition callback.
    /// </summary>
    public static readonly List<eDeviceID> MxDeviceSequences = new List<eDeviceID>
    {
        eDeviceID.HIP, eDeviceID.CHEST, eDeviceID.HEAD, 	
		eDeviceID.LEFT_ARM, eDeviceID.LEFT_FOREARM, eDeviceID.LEFT_WRIST,
        eDeviceID.RIGHT_ARM, eDeviceID.RIGHT_FOREARM, eDeviceID.RIGHT_WRIST,
        eDeviceID.LEFT_THIGH, eDeviceID.LEFT_CALF, eDeviceID.LEFT_FOOT,
        eDeviceID.RIGHT_THIGH, eDeviceID.RIGHT_CALF, eDeviceID.RIGHT_FOOT,
		eDeviceID.LEFT_THUMB_0, eDeviceID.LEFT_THUMB_1, eDeviceID.LEFT_THUMB_2,
		eDeviceID.LEFT_INDEX_0, eDeviceID.LEFT_INDEX_1, eDeviceID.LEFT_INDEX_2,
		eDeviceID.LEFT_MIDDLE_0, eDeviceID.LEFT_MIDDLE_1, eDeviceID.LEFT_MIDDLE_2, 
		eDeviceID.LEFT_RING_0, eDeviceID.LEFT_RING_1, eDeviceID.LEFT_RING_2, 
		eDeviceID.LEFT_LITTLE_0, eDeviceID.LEFT_LITTLE_1, eDeviceID.LEFT_LITTLE_2, 
		eDeviceID.RIGHT_THUMB_0, eDeviceID.RIGHT_THUMB_1, eDeviceID.RIGHT_THUMB_2,
		eDeviceID.RIGHT_INDEX_0, eDeviceID.RIGHT_INDEX_1, eDeviceID.RIGHT_INDEX_2,
		eDeviceID.RIGHT_MIDDLE_0, eDeviceID.RIGHT_MIDDLE_1, eDeviceID.RIGHT_MIDDLE_2, 
		eDeviceID.RIGHT_RING_0, eDeviceID.RIGHT_RING_1, eDeviceID.RIGHT_RING_2, 
		eDeviceID.RIGHT_LITTLE_0, eDeviceID.RIGHT_LITTLE_1, eDeviceID.RIGHT_LITTLE_2, 
    };

    /// <summary>
    /// Dictionary that maps device id on humanoid bones.
    /// </summary>
    public static readonly Dictionary<HumanBodyBones, eDeviceID> HUMAN_BONE_TO_SYVEVO_DEVICE
                                                    = new Dictionary<HumanBodyBones, eDeviceID>
{
    { HumanBodyBones.Spine, eDeviceID.CHEST },
    { HumanBodyBones.LeftShoulder, eDeviceID.LEFT_SHOULDER },
    { HumanBodyBones.LeftUpperArm, eDeviceID.LEFT_ARM },
    { HumanBodyBones.LeftLowerArm, eDeviceID.LEFT_FOREARM },
    { HumanBodyBones.LeftHand, eDeviceID.LEFT_WRIST },
    { HumanBodyBones.RightShoulder, eDeviceID.RIGHT_SHOULDER },
    { HumanBodyBones.RightUpperArm, eDeviceID.RIGHT_ARM },
    { HumanBodyBones.RightLowerArm, eDeviceID.RIGHT_FOREARM },
    { HumanBodyBones.RightHand, eDeviceID.RIGHT_WRIST },
    { HumanBodyBones.Hips, eDeviceID.HIP },
    { HumanBodyBones.LeftUpperLeg, eDeviceID.LEFT_THIGH },
    { HumanBodyBones.LeftLowerLeg, eDeviceID.LEFT_CALF },
    { HumanBodyBones.LeftFoot, eDeviceID.LEFT_FOOT },
    { HumanBodyBones.LeftToes, eDeviceID.LEFT_TOE },
    { HumanBodyBones.RightUpperLeg, eDeviceID.RIGHT_THIGH },
    { HumanBodyBones.RightLowerLeg, eDeviceID.RIGHT_CALF },
    { HumanBodyBones.RightFoot, eDeviceID.RIGHT_FOOT },
    { HumanBodyBones.RightToes, eDeviceID.RIGHT_TOE },
    { HumanBodyBones.Head, eDeviceID.HEAD },
    { HumanBodyBones.LeftThumbProximal, eDeviceID.LEFT_THUMB_0 },
    { HumanBodyBones.LeftThumbIntermediate, eDeviceID.LEFT_THUMB_1 },
    { HumanBodyBones.LeftThumbDistal, eDeviceID.LEFT_THUMB_2 },
    { HumanBodyBones.LeftIndexProximal, eDeviceID.LEFT_INDEX_0 },
    { HumanBodyBones.LeftIndexIntermediate, eDeviceID.LEFT_INDEX_1 },
    { HumanBodyBones.LeftIndexDistal, eDeviceID.LEFT_INDEX_2 },
    { HumanBodyBones.LeftMiddleProximal, eDeviceID.LEFT_MIDDLE_0 },
    { HumanBodyBones.LeftMiddleIntermediate, eDeviceID.LEFT_MIDDLE_1 },
    { HumanBodyBones.LeftMiddleDistal, eDeviceID.LEFT_MIDDLE_2 },
    { HumanBodyBones.LeftRingProximal, eDeviceID.LEFT_RING_0 },
    { HumanBodyBones.LeftRingIntermediate, eDeviceID.LEFT_RING_1 },
    { HumanBodyBones.LeftRingDistal, eDeviceID.LEFT_RING_2 },
    { HumanBodyBones.LeftLittleProximal, eDeviceID.LEFT_LITTLE_0 },
    { HumanBodyBones.LeftLittleIntermediate, eDeviceID.LEFT_LITTLE_1 },
    { HumanBodyBones.LeftLittleDistal, eDeviceID.LEFT_LITTLE_2 },
    { HumanBodyBones.RightThumbProximal, eDeviceID.RIGHT_THUMB_0 },
    { HumanBodyBones.RightThumbIntermediate, eDeviceID.RIGHT_THUMB_1 },
    { HumanBodyBones.RightThumbDistal, eDeviceID.RIGHT_THUMB_2 },
    { HumanBodyBones.RightIndexProximal, eDeviceID.RIGHT_INDEX_0 },
    { HumanBodyBones.RightIndexIntermediate, eDeviceID.RIGHT_INDEX_1 },
    { HumanBodyBones.RightIndexDistal, eDeviceID.RIGHT_INDEX_2 },
    { HumanBodyBones.RightMiddleProximal, eDeviceID.RIGHT_MIDDLE_0 },
    { HumanBodyBones.RightMiddleIntermediate, eDeviceID.RIGHT_MIDDLE_1 },
    { HumanBodyBones.RightMiddleDistal, eDeviceID.RIGHT_MIDDLE_2 },
    { HumanBodyBones.RightRingProximal, eDeviceID.RIGHT_RING_0 },
    { HumanBodyBones.RightRingIntermediate, eDeviceID.RIGHT_RING_1 },
    { HumanBodyBones.RightRingDistal, eDeviceID.RIGHT_RING_2 },
    { HumanBodyBones.RightLittleProximal, eDeviceID.RIGHT_LITTLE_0 },
    { HumanBodyBones.RightLittleIntermediate, eDeviceID.RIGHT_LITTLE_1 },
    { HumanBodyBones.RightLittleDistal, eDeviceID.RIGHT_LITTLE_2 }
};

		/// <summary>
		/// The name is a const so it can appear in every DllImport attribute. Changing it retargets
		/// all entry points at once. The runtime adds the platform's library prefix and extension
		/// when it looks for the file.
		/// </summary>
		private const string PLUGINNAME = "MOXISDK";

		/// <summary>
		/// No declaration in this class sets CallingConvention or CharSet, so every one uses the
		/// platform default calling convention and ANSI strings. Every bool also crosses the
		/// boundary as a 4-byte int.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern uint MxCSetupNetworkConfig(int iTcpPort);

        /// <summary>
        /// The default sensorType of 0 is compiled into each call site, so changing it takes effect
        /// only when callers are recompiled. Native code always receives two ints.
        /// </summary>
        [DllImport(PLUGINNAME)]
        public static extern uint MxCStartMocap(int iChannel, int sensorType = 0);

        /// <summary>
        /// Takes the same uint type that MxCStartMocap returns, as do the later per-id calls.
        /// </summary>
        [DllImport(PLUGINNAME)]
		public static extern void MxCFinishMocap(uint id);

		/// <summary>
		/// The marshaler builds a native function pointer that stays valid only while the delegate
		/// object is alive. A lambda or method group passed inline can be garbage-collected, and a
		/// later callback would then jump into freed code. Keep the delegate in a field for as long
		/// as native code may call it. This applies to every callback parameter below.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCBindMocapErrorCallback(uint id, SYVEVOErrorCallback cb);

		/// <summary>
		/// The native 4-byte result becomes true for any nonzero value.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern bool MxCConnect(uint id, SYVEVOConnectionCallback cb);

		/// <summary>
		/// cFile is copied into a null-terminated ANSI buffer for the duration of the call.
		/// Characters outside the current code page may not survive the conversion.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern bool MxCConnectFile(uint id, string cFile, SYVEVOConnectionCallback cb);

		/// <summary>
		/// Takes only the id.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCDisconnect(uint id);

		/// <summary>
		/// nSkeleton is passed as a plain int.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCBeginSkeleton(uint id, int nSkeleton);

		/// <summary>
		/// quaternion but comma NOT dot
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern int MxCAddBoneJoint(uint id, string boneName, string parentName, float[] quatUnity, float[] posUnity);
		
		/// <summary>
		/// add bone joint but with Unity quaternion and convert Unity to raw quaternion as in MxCAddBoneJoint
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern int MxCAddUnityBoneJoint(uint id, string boneName, string parentName, float[] quatUnity, float[] posUnity);
		
		/// <summary>
		/// Same parameter list as MxCAddUnityBoneJoint, plus iFacingAxis. No array length is
		/// passed, so each float[] must already be as long as the native side reads.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern int MxCAddUnrealBoneJoint(uint id, string boneName, string parentName, float[] quatUnity, float[] posUnity, int iFacingAxis);

        /// <summary>
        /// bind device to specified joint, iDevice starts from 0 which is hip
        /// </summary>
        [DllImport(PLUGINNAME)]
		public static extern void MxCAttachControllerToJoint(uint id, int iDevice, int iJoint);

        /// <summary>
        /// set for IK shared joint character, iJoint starts with 0
        /// </summary>
        [DllImport(PLUGINNAME)]
		public static extern void MxCAddJointRadius(uint id, int iJoint, float jointR);

		/// <summary>
		/// Takes only the id and returns nothing, so it reports no success or failure.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCEndSkeleton(uint id);

		/// <summary>
		/// The returned bool and the callback are separate channels; the delegate must stay
		/// referenced beyond this call.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern bool MxCCheckDevice(uint id, SYVEVOCheckDeviceCallback cb);

		/// <summary>
		/// Same pattern as MxCCheckDevice: a bool result plus a callback delegate kept alive by the
		/// caller.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern bool MxCDoCalibration(uint id, SYVEVOCalibrationCallback cb);

        /// <summary>
		/// this is for step by step calibration mode
		/// </summary>
        [DllImport(PLUGINNAME)]
		public static extern bool MxCStopCalibration(uint id, SYVEVOStopMocapDataCallback cb);

        /// <summary>
        /// setup character pose to standard A-pose before arm constraint calibration, wait this callback returned
        /// </summary>
        [DllImport(PLUGINNAME)]
        public static extern bool MxCSetupNaturalPose(uint id, SYVEVOStartMocapDataCallback cb);

        /// <summary>
        /// Uses the same delegate type as MxCStopCalibration, so one handler method can serve both.
        /// </summary>
        [DllImport(PLUGINNAME)]
		public static extern bool MxCStopCapture(uint id, SYVEVOStopMocapDataCallback cb);

		/// <summary>
		/// Returns a bool and takes a callback, like the other device-control calls.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern bool MxCRecoverDevice(uint id, SYVEVORecoverDeviceCallback cb);

		/// <summary>
		/// call this just before MxCStartCapture(),
		/// beGait: process leg compenstaion for left leg and right leg
		/// gaitLatency value changes 1-30
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern bool MxCSetCaptureDataFormat(uint id, int dataFormat,
			bool beGait = false, int gaitLatency = 0, int updateTimeMode = 0);

		/// <summary>
		/// beExtrapolate is marshaled as a 4-byte int.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern bool MxCAcquireDeviceData(uint id, bool beExtrapolate);

		/// <summary>
		/// float[] is blittable, so the array is pinned and passed as a pointer to element 0. Any
		/// values the native side writes land directly in the caller's array.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCApplyDeviceData(uint id, int iDevice, 
													float[] quat, float[] pos);
		
		/// <summary>
		/// transform to Unity coordinate system from raw coordinate system of Syvevo
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCApplyUnityDeviceData(uint id, int iDevice, 
													float[] quat, float[] pos = null);
		
		/// <summary>
		/// Differs from MxCApplyDeviceData only by the trailing iFacingAxis int.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCApplyUnrealDeviceData(uint id, int iDevice, 
													float[] quat, float[] pos, int iFacingAxis);

		/// <summary>
		/// bMute and quat travel together, so a quat array is supplied even when only unmuting.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCMuteDevice(uint id, int iDevice, bool bMute,
												float[] quat);

		/// <summary>
		/// Six bools, each sent as a 4-byte int. beG defaults to false at the call site.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern bool MxCGenerateMotionFromMocapData(uint id,
					 					bool beBasePos, bool beBaseDir, 
					  					bool beToeIK, bool beMultiContact,
					  					bool beDevicePos, bool beG = false);

		/// <summary>
		/// data has no accompanying length, so the caller sizes it. bWorld selects between two
		/// result frames through one flag.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCGetBoneJointMotionData(uint id, int boneId,
													float[] data, bool bWorld);
		
		/// <summary>
		/// transform from raw Syvevo coordinate to Unity world coordinate
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCGetUnityBoneJointMotionData(uint id, int boneId,
													float[] data);

		/// <summary>
		/// The Unreal variant adds iFacingAxis and drops the bWorld flag.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCGetUnrealBoneJointMotionData(uint id, int boneId,
													float[] data, int iFacingAxis);


		/// <summary>
		/// initialHeight is a single float tied to one device index.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCSetLocator(uint id, int iDevice,
												float initialHeight);

		/// <summary>
		/// Both arrays are pinned for the call. The bool result tells whether locator data was
		/// produced.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern bool MxCGetLocatorMotionData(uint id,
						float[] wxyz, float[] position, bool bWorld);
		
		/// <summary>
		/// Same shape as MxCGetLocatorMotionData.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern bool MxCGetUnityLocatorMotionData(uint id,
						float[] wxyz, float[] position, bool bWorld);
		
		/// <summary>
		/// Same as MxCGetUnityLocatorMotionData, plus iFacingAxis.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern bool MxCGetUnrealLocatorMotionData(uint id,
						float[] wxyz, float[] position, bool bWorld, int iFacingAxis);

		/// <summary>
		/// quat and pos go in as pinned pointers; nothing is returned.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCSetBaseInitialMotionData(uint id,
												float[] quat, float[] pos);

		/// <summary>
		/// Unity-coordinate counterpart of MxCSetBaseInitialMotionData.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCSetUnityBaseInitialMotionData(uint id,
											float[] quat, float[] pos);
		
		/// <summary>
		/// Adds iFacingAxis to the base initial setter.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCSetUnrealBaseInitialMotionData(uint id,
											float[] quat, float[] pos, int iFacingAxis);
		
		/// <summary>
		/// reset base or root or both to default value
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCResetCharacterPosition(uint id,
													bool beBase, bool beRoot);

		/// <summary>
		/// Three output-style arrays in one call. bConverted defaults to true at the call site.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCGetDeviceRawData(uint id, int iDevice,
							float[] quat, float[] raw, float[] pos,
							bool bConverted = true);

		/// <summary>
		/// Returns a plain int status per id, with no device index.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern int MxCGetDeviceStatus(uint id);

		/// <summary>
		/// Per-device query; a nonzero native result maps to true.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern bool MxCIsDeviceCalibration(uint id, int iDevice);

		/// <summary>
		/// Same shape as MxCIsDeviceCalibration.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern bool MxCIsDeviceConnected(uint id, int iDevice);

		/// <summary>
		/// Takes no id, so the debug callback is registered once for the library, not per capture.
		/// Keep the delegate referenced for the whole session.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCBindDebugLogCallback(MxDebugCallback cb);

		/// <summary>
		/// Also takes no id. The path is passed as an ANSI string.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCSetAppDataPath(string path);

		/// <summary>
		/// fps and fWorldScale are floats, and fileFormat is an int code.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern bool MxCStartRecordMotionData(uint id, string cFile,
										float fps, int fileFormat, float fWorldScale);

		/// <summary>
		/// Takes only the id and returns a bool.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern bool MxCFinishRecordMotionData(uint id);

		/// <summary>
		/// Two delegates are bound in one call, and each must stay referenced independently.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCBindSensorDataCallbacks(uint id, 
						SYVEVOSensorRawDataCallback sensorRawCB, SYVEVOSensorSyncDataCallback sensorSyncCB);

		/// <summary>
		/// bSyncData is the only option besides the file name and fps.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern bool MxCStartRecordSensorData(uint id, string cFile, float fps,
															bool bSyncData);
		/// <summary>
		/// Returns nothing, unlike MxCFinishRecordMotionData, which returns a bool.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCFinishRecordSensorData(uint id);

		/// <summary>
		/// Takes no id. Both arrays are pinned and receive values from the native side, so allocate
		/// them before the call.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCQueryFirmwareUpdateStatus(int[] updateStatus, float[] updateProgress);

		/// <summary>
		/// Takes no id and two ANSI strings. bBlock is one of three options besides the path.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern bool MxCUpdateDeviceFirmware(string filepath, string filename, 
						bool bBlock, int devicePart, int firmwareType);

		/// <summary>
		/// The marshaler hands native code a buffer of the StringBuilder's Capacity plus a
		/// terminator, then copies back up to the first null. Set Capacity before calling; the
		/// default capacity is small.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern bool MxCGetTransponderVersion(uint id, System.Text.StringBuilder version);
		/// <summary>
		/// Same StringBuilder buffer rule as MxCGetTransponderVersion.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern bool MxCGetHubVersion(uint id, System.Text.StringBuilder version);
		/// <summary>
		/// Same StringBuilder buffer rule as MxCGetTransponderVersion.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern bool MxCGetMOTiVersion(uint id, System.Text.StringBuilder version);

		/// <summary>
		/// Takes no id. type is an int selector and both quaternions are float arrays.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern float MxCGetQuaternionAngle(int type, float[] q0, float[] q1);

		/// <summary>
		/// One-quaternion variant of MxCGetQuaternionAngle.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern float MxCGetQuaternionAngleWithGravity(int type, float[] q0);

		/////////////////////////////////////////////////////////////////	

        /// <summary>
        ///  this is for multi-user mode only
        /// </summary>
        [DllImport(PLUGINNAME)]
		public static extern void MxCAssignChannelID(uint id, int iChannel);

		/// <summary>
		/// quat and pos are pinned and filled in place.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCGetBaseMotionData(uint id,
												float[] quat, float[] pos);

		/// <summary>
		/// Unity-coordinate counterpart of MxCGetBaseMotionData.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCGetUnityBaseMotionData(uint id,
												float[] quat, float[] pos);
		
		/// <summary>
		/// Adds iFacingAxis to the base getter.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCGetUnrealBaseMotionData(uint id,
												float[] quat, float[] pos, int iFacingAxis);

		/// <summary>
		/// this is for multi-user mode only
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern int MxCGetConnectionChannel(uint id);
        
		/// <summary>
		/// current capture mode: 0 - full body, 1 - upper, 2 finger
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern int MxCGetCaptureDataFormat(uint id);
        
        /// <summary>
        /// change to parameter setting mode, if already in setting mode, the return will be false.
        /// Always call this function before setting Wi-Fi name
        /// If in setting mode after 10 seconds, will setup failed
        /// </summary>
        [DllImport(PLUGINNAME)]
		public static extern bool MxCSwitchTransponderSettingMode(uint id);

		/// <summary>
		/// The byte return is unsigned, so values range from 0 to 255.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern byte MxCGetTransponderBattery(uint id);

		/// <summary>
		/// Per-device battery reading, with the same byte range.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern byte MxCGetMOTiBattery(uint id, int iDevice);
		/// <summary>
		/// beUse and beAuto are two separate flags in one call.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern bool MxCUseChair(uint id, bool beUse, bool beAuto);
		/// <summary>
		/// Single on/off flag with a bool result.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern bool MxCUseFootConstraint(uint id, bool beUse);

		/// <summary>
		/// Returns a uint, the same type as the ids.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern uint MxCQueryRobotInterface(uint id);
		/// <summary>
		/// Also returns a uint. fps is a float.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern uint MxCRbSetup(uint id, float fps);
		/// <summary>
		/// axisID is an int code per joint.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCRbSetRollerAxis(uint id, int iJoint, int axisID);
		/// <summary>
		/// Sets one float angle per joint.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCRbSetResetAngle(uint id, int iJoint, float angle);
		/// <summary>
		/// Three floats per joint, in minR, maxR, speedLimitRPS order.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCRbSetJointRotationLimits(uint id, int iJoint,
							float minR, float maxR, float speedLimitRPS);
		/// <summary>
		/// Joint index only.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCRbAddElbowHinge(uint id, int iJoint);
		/// <summary>
		/// Joint index only.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCRbAddWristBallSocket(uint id, int iJoint);
		/// <summary>
		/// Joint index only.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCRbAddShoulderBallSocket(uint id, int iJoint);
		/// <summary>
		/// Joint index only.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCRbAddThumbLinks(uint id, int iJoint);
		/// <summary>
		/// Joint index only.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCRbAddFingerLinks(uint id, int iJoint);
		/// <summary>
		/// for leg joints rotation
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCRbAddWaistBallSocket(uint id, int iJoint);
		/// <summary>
		/// Takes only the id and returns nothing.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCRbCalculateRobotLimbAngles(uint id);
		/// <summary>
		/// Returns a float per joint index.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern float MxCRbGetJointRotationAngle(uint id, int iJoint);

		/// <summary>
		/// 0 - 100
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCSetSpineMotionWeight(uint id, float weight);

		/// <summary>
		/// nGet is the only count passed. Native code has no other way to learn the lengths of
		/// jList, rate or h, so size them accordingly. The int return is separate from nGet.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern int MxCGetContactJoints(uint id, int[] jList,
										float[] rate, int nGet, float[] h); //h - height

		/// <summary>
		/// Same shape as MxCGetBoneJointMotionData.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCGetBoneJointInitialData(uint id, int boneId,
													float[] data,bool bWorld);
		
		/// <summary>
		/// Takes only the id.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern bool MxCGetLastOnFloorStatus(uint id);

		/// <summary>
		/// Returns a plain float.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern float MxCGetChairHeight(uint id);

        /// <summary>
        /// get joint radius with action ID, return -1 if failed
        /// </summary>
        [DllImport(PLUGINNAME)]
		public static extern float MxCGetJointRadius(uint id, int iBoneID);
		
		/// <summary>
		/// Returns an int per id.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern int MxCGetFrameNumber(uint id);
		/// <summary>
		/// Returns an int per id.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern int MxCGetFrameCounter(uint id);
		/// <summary>
		/// Returns a length for one frame, which can size the byte[] and dataLen passed to
		/// MxCGetFrameBytes.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern int MxCGetFrameBytesLength(uint id, int iFrame);
		/// <summary>
		/// dataLen is the only length given to native code, so it should not exceed data.Length.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern bool MxCGetFrameBytes(uint id, int iFrame, byte[] data, int dataLen);
		/// <summary>
		/// Takes a frame index and returns no status.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCGotoFrame(uint id, int iFrame);
		
		/// <summary>
		/// time is an out parameter: native code writes through a double pointer, and the value
		/// read afterwards is whatever it stored.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern bool MxCGetDeviceFrameRawData(uint id,
					int iFrame, int iDevice, float[] quat, float[] raw , out double time);

		/// <summary>
		/// Opens an export with a file name and fps.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern bool MxCStartExportSensorData(uint id, string cFile, float fps);
		
		/// <summary>
		/// timeCode is a double; data carries no length.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern bool MxCExportSensorData(uint id, double timeCode, float[] data);

		/// <summary>
		/// Returns a bool per id.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern bool MxCFinishExportSensorData(uint id);
		/// <summary>
		/// pos and velocity are both pinned and filled in place.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCGetGravityCenterData(uint id, float[] pos, float[] velocity);
		/// <summary>
		/// Returns a float.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern float MxCGetHipAccelerationZeroLevel(uint id);
		/// <summary>
		/// Returns a float.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern float MxCGetFootAccelerationZeroLevel(uint id);
		/// <summary>
		/// Per-device int result.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern int MxCGetGait(uint id, int iDevice);

		/// <summary>
		/// iS and iE are two ints sent with buf; buf carries no length of its own.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern int MxCGetDebugData(uint id, float[] buf, int iS, int iE);

		/// <summary>
		/// Takes only the id.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern bool MxCFetchSensorDataFromFile(uint id);

		/// <summary>
		/// network checking timing, in seconds
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCConfigureNetworkChecker(uint id, bool bEnableCheck, 
			float checkInterval, float retryInterval, int retryCount);

		/// <summary>
		/// bOn is sent as a 4-byte int.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern bool MxCTwiddleFloorContact(uint id, bool bOn);

		/// <summary>
		/// iBone is a single joint index.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxCFreezeAncesterMotion(uint id, int iBone);

        /// <summary>
        /// robot only
        /// </summary>
        [DllImport(PLUGINNAME)]
		public static extern void MxCRbTwiddleConstraints(uint id, bool bRotation, bool bCollision);

	}
}
