/*
 * Binds one native mocap session to one avatar, from the bone mapping to the pose on screen. Init
 * and BuildMxBoneList turn mxDeviceBones (device to Transform) into mxBonesData, a parents-first
 * joint list. StartMocapDevice opens the session and hands that list to the SDK through
 * SetupAvatarBones. Each frame UpdateMocapData fills every bone's seven-float boneMotion row, and
 * UpdateBones writes those rows onto the transforms. FinishSession closes everything and clears
 * the flags that both threads read, mainly mxSkeletonReady and mxHasMotion. StartMocapDevice,
 * FinishSession, UpdateMocapDataStep and MFC_GotoFrame all hold SYVEVOManager's lock object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Events;

namespace SYVEVO
{
    /// <summary>
    /// Owns one suit session (one native mocap id) and the avatar it drives: the device-to-bone
    /// mapping, the skeleton handed to the SDK, connection / calibration / capture requests, file
    /// playback, and the per-frame motion. SimulateFetchNetworkData and UpdateMocapData run on the
    /// manager's acquisition thread and touch no Unity API; UpdateController and UpdateBones run on
    /// the main thread. Quaternions exchanged with the SDK are w, x, y, z in Unity axes; a joint's
    /// motion row is rotation (w, x, y, z) then position (x, y, z), local to its parent joint (the
    /// root's to mxAvatarBase), the same frame its rest pose was given in.
    /// </summary>
    public class SYVEVOController : MonoBehaviour
    {
        /// <summary>Dropdown index = value, so no aliases.</summary>
        public enum eGlovesControllType
        {
            NO_GLOVES = 0,
            VMC = 1,
            MANUS = 2,
            MANUS_HAND = 3,
        }

        /// <summary>URDF joint data: rest angle, rotation axis, and limit (min, max, speed).</summary>
        [Serializable]
        public class cRobotJointData
        {
            public float initialRotation;
            public Vector3 rotationAxis;
            public Vector3 rotationLimit;
        }

        /// <summary>
        /// Radius given to bones that BuildMxBoneList lists for the first time. Bones already
        /// listed keep their own radius across rebuilds, and SetupAvatarBones sends it for each
        /// joint through MxCAddJointRadius.
        /// </summary>
        public const float DEFAULT_BONE_RADIUS = 0.05f;
        /// <summary>
        /// Starting capacity of the StringBuilder that ReadVersion passes to the native version
        /// readers.
        /// </summary>
        const int VERSION_CAPACITY = 256;

        /// <summary>
        /// Its Animator supplies the humanoid bones for AutoMappingAvatar. ReleaseAvatar destroys
        /// it only when it sits outside this controller's own hierarchy.
        /// </summary>
        public Animator mxTargetAvatar;
        /// <summary>
        /// Frame for the root joint's rest pose and motion. BuildMxBoneList and SetupAvatarBones
        /// fill it from the avatar's own transform when it is empty.
        /// </summary>
        public Transform mxAvatarBase;
        /// <summary>
        /// Skeleton root. When it is empty, BuildMxBoneList uses the bone mapped to the HIP device.
        /// </summary>
        public Transform rootBone;
        /// <summary>
        /// Device-to-bone mapping that BuildMxBoneList reads. Entries with enable cleared are left
        /// out of the skeleton.
        /// </summary>
        public List<cDeviceBone> mxDeviceBones = new List<cDeviceBone>();
        /// <summary>
        /// Replaced as a whole list by BuildMxBoneList, never edited in place. For that reason
        /// UpdateMocapData reads the reference once per frame.
        /// </summary>
        public List<cAvatarBone> mxBonesData = new List<cAvatarBone>();

        /// <summary>-1 file playback, 0 USB, 1..255 WIFI; below -1 means no channel yet.</summary>
        public int mxChannel = -2;
        public bool mxBeUseGloves = false;
        public eGlovesControllType mxGlovesType = eGlovesControllType.NO_GLOVES;
        public int mxGlovesPort = 39540;
        public int mxGlovesID = 0;
        /// <summary>
        /// Passed to MxCGenerateMotionFromMocapData on every frame. In UpdateBones it decides
        /// whether the root follows the motion position or stays at its rest local position.
        /// </summary>
        public bool mxBeMove = true;

        // Hand axes in avatar-base space (saved in the bone file).
        public Vector3 LeftFingerDiection = -Vector3.right;
        /// <summary>
        /// These defaults stay until AutoCheckHandDirection finds the mapped wrist and finger
        /// bones. The thumb value is also the fallback when the measured thumb runs along the
        /// finger axis.
        /// </summary>
        public Vector3 LeftThumbDiection = Vector3.forward;
        public Vector3 RightFingerDiection = Vector3.right;
        public Vector3 RightThumbDiection = Vector3.forward;

        /// <summary>
        /// mxBeforeUpdate and mxAfterUpdateBones fire on every UpdateBones call, even when no pose
        /// is applied. mxBeforeSetupAvatar fires at the start of each SetupAvatarBones, even when
        /// that call then fails.
        /// </summary>
        public UnityEvent mxBeforeUpdate = new UnityEvent();
        public UnityEvent mxAfterUpdateBones = new UnityEvent();
        public UnityEvent mxBeforeSetupAvatar = new UnityEvent();
        public UnityEvent mxResetAvatarEvent = new UnityEvent();

        /// <summary>
        /// 0 means no native session. Almost every method checks it before calling the SDK, and
        /// FinishSession is the only place in this class that zeroes it.
        /// </summary>
        protected uint mxSyvevoId = 0;

        /// <summary>
        /// Set only by an OK connection response. Disconnect, failure codes and FinishSession clear
        /// it.
        /// </summary>
        bool mxConnected = false;
        bool mxWaitingStop = false;
        /// <summary>
        /// Gates frame fetching for file playback. ConnectFile and MFC_Play set it; MFC_Pause,
        /// MFC_Reset, Disconnect and failure responses clear it.
        /// </summary>
        bool mxPlaying = false;
        /// <summary>
        /// True only after a complete SetupAvatarBones. BuildMxBoneList clears it, so
        /// UpdateController sends the rebuilt skeleton again.
        /// </summary>
        bool mxSkeletonReady = false;
        /// <summary>
        /// Set once a frame has been read since the skeleton was sent or the pose was reset.
        /// UpdateBones touches no bone until then.
        /// </summary>
        bool mxHasMotion = false;
        bool mxFootConstraint = false;
        /// <summary>
        /// Sent to the SDK immediately when a session exists, and passed again into every
        /// MxCGenerateMotionFromMocapData call.
        /// </summary>
        bool mxDynamicTerrain = true;
        /// <summary>
        /// Link byte from the last calibration response. GetCurrentLinkedBody reads only its two
        /// low bits.
        /// </summary>
        byte mxLinkStatus = 0;
        /// <summary>
        /// Device status seen by the previous UpdateController call. Comparing it with the new
        /// status detects the moment capture ends.
        /// </summary>
        int mxLastStatus = 0;

        /// <summary>
        /// True while the SDK has an export file open. UpdateExport opens and closes it frame by
        /// frame, and FinishSession closes it before the session ends.
        /// </summary>
        bool mxExporting = false;
        /// <summary>
        /// Named anew by each StartMocapDevice. No export can start before that.
        /// </summary>
        string mxExportFile;
        float mxExportFps = 100.0f;
        /// <summary>
        /// Timestamps exported frames in seconds from the moment the export started.
        /// </summary>
        readonly System.Diagnostics.Stopwatch mxExportClock = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Holds seven floats per bone. It is reallocated only when the bone count changes.
        /// </summary>
        float[] mxExportBuffer = new float[0];

        /// <summary>
        /// Keyed by Transform rather than by list entry, so disabled bones stay disabled across
        /// BuildMxBoneList rebuilds.
        /// </summary>
        readonly HashSet<Transform> mxDisabledBones = new HashSet<Transform>();
        // Transform of each bone's parent joint (null = mxAvatarBase), aligned with mxBonesData.
        Transform[] mxJointParents = new Transform[0];
        SYVEVORobotControl mxRobotControl;
        /// <summary>
        /// 0 when robot calculation is off or its setup failed. UpdateMocapData skips the limb
        /// angles then.
        /// </summary>
        uint mxRobotId = 0;

        // Delegates handed to native code, kept alive as long as this controller.
        SYVEVOErrorCallback mxErrorCB;
        /// <summary>
        /// Each request stores its delegate here before passing it to native code.
        /// StopMagCalibration and StopCapture share mxStopCB.
        /// </summary>
        SYVEVOConnectionCallback mxConnectCB;
        SYVEVOCalibrationCallback mxCalibrationCB;
        SYVEVOStopMocapDataCallback mxStopCB;
        SYVEVOStartMocapDataCallback mxStartCB;

        #region Lifecycle

        /// <summary>
        /// Prepares the mapping and the bone data from the current avatar. Opens no native session.
        /// </summary>
        public void Init()
        {
            // A default mapping is created only when there is none, so an existing mapping
            // survives. The bone list is rebuilt every time.
            if (mxDeviceBones == null || mxDeviceBones.Count == 0)
            {
                InitializeDeviceBones();
            }
            BuildMxBoneList();
        }

        public void ReleaseController()
        {
            // Unlike StopMocapDevice, this leaves the avatar in its last applied pose.
            FinishSession();
        }

        /// <summary>Destroys an avatar that lives outside this controller's own hierarchy and drops the bone data.</summary>
        public void ReleaseAvatar()
        {
            // IsUnder includes the transform itself, so an avatar that is this object or one of
            // its children is kept.
            if (mxTargetAvatar != null && !IsUnder(mxTargetAvatar.transform, transform))
            {
                Destroy(mxTargetAvatar.gameObject);
            }
            mxTargetAvatar = null;
            mxAvatarBase = null;
            rootBone = null;
            // The bone list is emptied and every device is unmapped. The device entries and their
            // enable flags stay.
            mxBonesData = new List<cAvatarBone>();
            ClearDeviceMapping();
        }

        /// <summary>Main thread, once per frame: re-sends a rebuilt skeleton and resets the pose when capture ends.</summary>
        public void UpdateController()
        {
            if (mxSyvevoId == 0)
            {
                return;
            }

            // Sends the skeleton again after BuildMxBoneList cleared mxSkeletonReady. If
            // SetupAvatarBones fails, the flag stays false and the next frame tries again.
            if (!mxSkeletonReady && mxTargetAvatar != null && mxBonesData != null && mxBonesData.Count > 0)
            {
                SetupAvatarBones();
            }

            int status = MOXICFunction.MxCGetDeviceStatus(mxSyvevoId);
            // Live channels only. For example, when the status was at least
            // STATUS_CAPTURING_ONLY_RESET_POSE last frame and is below it now, the avatar returns
            // to its rest pose once.
            if (mxChannel >= 0 && mxLastStatus >= (int)eMocapStatus.STATUS_CAPTURING_ONLY_RESET_POSE
                && status < (int)eMocapStatus.STATUS_CAPTURING_ONLY_RESET_POSE)
            {
                ResetAvatarPose();
            }
            mxLastStatus = status;
        }

        #endregion

        #region Acquisition thread

        /// <summary>Acquisition thread, every 10 ms: feeds the next recorded frame while a file plays.</summary>
        public void SimulateFetchNetworkData()
        {
            // Only the file channel, connected and not paused, pulls recorded frames. Pausing
            // therefore freezes the data fed to UpdateMocapData.
            if (mxSyvevoId == 0 || mxChannel != -1 || !mxConnected || !mxPlaying)
            {
                return;
            }

            MOXICFunction.MxCFetchSensorDataFromFile(mxSyvevoId);
        }

        /// <summary>Acquisition thread: computes this frame's motion and reads every joint into boneMotion.</summary>
        public void UpdateMocapData(bool bExporting)
        {
            // The id and the list are read once, so this frame works with one consistent pair even
            // if BuildMxBoneList or FinishSession changes the fields meanwhile.
            uint id = mxSyvevoId;
            List<cAvatarBone> bones = mxBonesData;
            if (id == 0 || !mxSkeletonReady || bones == null)
            {
                return;
            }

            // Passing false here closes any open export on the first frame in which data stops
            // flowing.
            if (!IsDataFlowing(MOXICFunction.MxCGetDeviceStatus(id)))
            {
                UpdateExport(id, false, bones);
                return;
            }

            // If acquisition fails, the previous boneMotion rows and mxHasMotion stay as they
            // were.
            if (!MOXICFunction.MxCAcquireDeviceData(id, true))
            {
                return;
            }
            MOXICFunction.MxCGenerateMotionFromMocapData(id, mxBeMove, true, false, mxDynamicTerrain, false);

            for (int i = 0; i < bones.Count; i++)
            {
                cAvatarBone b = bones[i];
                // iBone is the joint index SetupAvatarBones got from the SDK. The call fills the
                // bone's seven-float row.
                MOXICFunction.MxCGetUnityBoneJointMotionData(id, b.iBone, b.boneMotion);
            }

            if (mxRobotId != 0)
            {
                MOXICFunction.MxCRbCalculateRobotLimbAngles(mxRobotId);
            }

            // Lets UpdateBones start applying rows to the avatar.
            mxHasMotion = true;
            UpdateExport(id, bExporting, bones);
        }

        /// <summary>One synchronous UpdateMocapData step (e.g. after MFC_GotoFrame while paused).</summary>
        public void UpdateMocapDataStep(bool bExporting)
        {
            // Holds the same lock object as StartMocapDevice, FinishSession and MFC_GotoFrame, so
            // this step never runs in the middle of one of them.
            lock (SYVEVOManager.GetLockThreadObject())
            {
                UpdateMocapData(bExporting);
            }
        }

        bool IsDataFlowing(int status)
        {
            // A file counts as flowing from STATUS_CONNECTED upward, with no capture step. Live
            // channels must reach at least STATUS_CAPTURING_ONLY_RESET_POSE.
            if (mxChannel == -1)
            {
                return mxConnected && status >= (int)eMocapStatus.STATUS_CONNECTED;
            }
            return status >= (int)eMocapStatus.STATUS_CAPTURING_ONLY_RESET_POSE;
        }

        void UpdateExport(uint id, bool bExporting, List<cAvatarBone> bones)
        {
            if (!bExporting)
            {
                if (mxExporting)
                {
                    MOXICFunction.MxCFinishExportSensorData(id);
                    mxExporting = false;
                }
                return;
            }

            // The export opens on the first frame that asks for it. If MxCStartExportSensorData
            // fails, mxExporting stays false and the next exporting frame tries again, restarting
            // the clock.
            if (!mxExporting && !string.IsNullOrEmpty(mxExportFile))
            {
                mxExporting = MOXICFunction.MxCStartExportSensorData(id, mxExportFile, mxExportFps);
                mxExportClock.Restart();
            }
            if (!mxExporting)
            {
                return;
            }

            // For example, 20 bones give a 140-float buffer. Row i takes floats i*7 to i*7+6,
            // rotation w, x, y, z then position.
            if (mxExportBuffer.Length != bones.Count * 7)
            {
                mxExportBuffer = new float[bones.Count * 7];
            }
            for (int i = 0; i < bones.Count; i++)
            {
                Array.Copy(bones[i].boneMotion, 0, mxExportBuffer, i * 7, 7);
            }
            MOXICFunction.MxCExportSensorData(id, mxExportClock.Elapsed.TotalSeconds, mxExportBuffer);
        }

        #endregion

        #region Main-thread pose

        /// <summary>
        /// Applies the latest joint motion to the avatar, parents first: each updated bone's
        /// rotation relative to its parent joint, and the root position when mxBeMove is set.
        /// Raises mxBeforeUpdate first and mxAfterUpdateBones last.
        /// </summary>
        public virtual void UpdateBones()
        {
            mxBeforeUpdate.Invoke();

            // Nothing is applied until a session exists, the skeleton was sent and at least one
            // frame was read. The two events still fire.
            if (mxSyvevoId != 0 && mxHasMotion && mxSkeletonReady && mxAvatarBase != null && mxBonesData != null)
            {
                for (int i = 0; i < mxBonesData.Count; i++)
                {
                    cAvatarBone b = mxBonesData[i];
                    if (!b.bUpdate || b.trBone == null || b.boneMotion == null)
                    {
                        continue;
                    }

                    float[] m = b.boneMotion;
                    // The SDK row starts with w, while Unity's constructor takes x, y, z, w, so
                    // m[0] goes last.
                    Quaternion q = new Quaternion(m[1], m[2], m[3], m[0]);
                    // An all-zero row is not a valid rotation, so the bone keeps its current pose.
                    if (q.x == 0 && q.y == 0 && q.z == 0 && q.w == 0)
                    {
                        continue;
                    }
                    // Because mxBonesData is ordered parents first, the parent joint already
                    // carries this frame's rotation. Bones without a listed parent use
                    // mxAvatarBase.
                    Transform parentTr = i < mxJointParents.Length && mxJointParents[i] != null ? mxJointParents[i] : mxAvatarBase;
                    b.trBone.rotation = parentTr.rotation * q;

                    // Only element 0, the skeleton root, takes a position. Every other bone
                    // changes rotation only.
                    if (i == 0)
                    {
                        if (mxBeMove)
                        {
                            b.trBone.position = mxAvatarBase.TransformPoint(new Vector3(m[4], m[5], m[6]));
                        }
                        else
                        {
                            b.trBone.localPosition = b.defaultPosition;
                        }
                    }
                    // Stored in local space, after the world rotation was set.
                    b.lastQuaternion = b.trBone.localRotation;
                    b.lastPosition = b.trBone.localPosition;
                }
            }

            mxAfterUpdateBones.Invoke();
        }

        /// <summary>Puts every bone back to its rest pose and resets the character position in the SDK.</summary>
        public virtual void ResetAvatarPose()
        {
            // Clearing this makes UpdateBones leave the rest pose alone until the acquisition
            // thread reads a new frame.
            mxHasMotion = false;
            if (mxBonesData != null)
            {
                foreach (cAvatarBone b in mxBonesData)
                {
                    if (b.trBone == null)
                    {
                        continue;
                    }
                    b.trBone.localRotation = b.defaultQuaternion;
                    b.trBone.localPosition = b.defaultPosition;
                }
            }

            if (mxSyvevoId != 0)
            {
                MOXICFunction.MxCResetCharacterPosition(mxSyvevoId, true, true);
            }

            mxResetAvatarEvent.Invoke();
        }

        /// <summary>Rows are defined by the derived controller.</summary>
        public virtual List<float[]> GetMotionData(bool isRootToHip = false)
        {
            // The base class returns null, so callers must handle a missing result.
            return null;
        }

        #endregion

        #region Session

        /// <summary>
        /// Opens the native session on mxChannel and hands it the skeleton. Returns the mocap id, or
        /// 0 when no session could be opened or the skeleton mapping is missing.
        /// </summary>
        public uint StartMocapDevice()
        {
            // Calling this again while a session exists returns the same id without reopening
            // anything.
            if (mxSyvevoId != 0)
            {
                return mxSyvevoId;
            }
            // Values below -1 mean no channel has been chosen yet.
            if (mxChannel < -1)
            {
                return 0;
            }

            lock (SYVEVOManager.GetLockThreadObject())
            {
                mxSyvevoId = MOXICFunction.MxCStartMocap(mxChannel);
                if (mxSyvevoId == 0)
                {
                    return 0;
                }

                // The delegate is kept in a field before binding, so it stays reachable while
                // native code may call it.
                mxErrorCB = SYVEVOManager.SYVEVOErrorResponse;
                MOXICFunction.MxCBindMocapErrorCallback(mxSyvevoId, mxErrorCB);

                // If the skeleton cannot be sent, the new session is closed again and 0 is
                // returned.
                if (!SetupAvatarBones())
                {
                    FinishSession();
                    return 0;
                }

                SYVEVOManager mgr = SYVEVOManager.Instance();
                mxExportFps = mgr != null ? SYVEVOUtilities.GetMocapFPS(mgr.frameRateType) : 100.0f;
                // For example, channel 3 gives a name starting SYVEVO_Export_ch3_ followed by the
                // local date and time, inside the persistent data folder.
                mxExportFile = Path.Combine(Application.persistentDataPath,
                    string.Format("SYVEVO_Export_ch{0}_{1:yyyyMMdd_HHmmss}.csv", mxChannel, DateTime.Now));

                // This overrides any value an earlier UseFootConstraint call stored.
                UseFootConstraint(mgr != null ? mgr.bEnableFootConstraint : SYVEVOConfig.bEnableFootConstraint);
                UseDynamicTerrain(SYVEVOConfig.bEnableFloorContact);
                SYVEVOConfig.SetupPlayersDisableBones(this);
                // Seeds the status so the first UpdateController call compares against the
                // session's real state.
                mxLastStatus = MOXICFunction.MxCGetDeviceStatus(mxSyvevoId);
                return mxSyvevoId;
            }
        }

        /// <summary>Stops and closes the native session; the avatar returns to its rest pose.</summary>
        public bool StopMocapDevice()
        {
            if (mxSyvevoId == 0)
            {
                return true;
            }

            FinishSession();
            // FinishSession has already zeroed the id, so ResetAvatarPose resets only the
            // transforms and skips MxCResetCharacterPosition.
            ResetAvatarPose();
            return true;
        }

        void FinishSession()
        {
            lock (SYVEVOManager.GetLockThreadObject())
            {
                if (mxSyvevoId != 0)
                {
                    uint id = mxSyvevoId;
                    // The export file is closed before the disconnect and the finish calls.
                    if (mxExporting)
                    {
                        MOXICFunction.MxCFinishExportSensorData(id);
                        mxExporting = false;
                    }
                    // A file session is disconnected even when no connection response has marked
                    // it connected.
                    if (mxConnected || mxChannel == -1)
                    {
                        MOXICFunction.MxCDisconnect(id);
                    }
                    MOXICFunction.MxCFinishMocap(id);

                    // Controllers of the derived MOXIPController type also give their sender back
                    // to MOXIPManager.
                    MOXIPController pCtrl = this as MOXIPController;
                    if (pCtrl != null && MOXIPManager.instance != null)
                    {
                        MOXIPManager.instance.ReleaseSender(pCtrl);
                    }
                }

                // All flags are reset even when no session was open, leaving the controller in its
                // initial state.
                mxSyvevoId = 0;
                mxRobotId = 0;
                mxConnected = false;
                mxPlaying = false;
                mxWaitingStop = false;
                mxSkeletonReady = false;
                mxHasMotion = false;
                mxLinkStatus = 0;
                mxLastStatus = 0;
            }
        }

        /// <summary>
        /// Sends the skeleton (mxBonesData order, parents first) to the SDK: joints with their rest
        /// pose relative to the parent joint (the root relative to mxAvatarBase), device attachments
        /// and radii. Raises mxBeforeSetupAvatar first.
        /// </summary>
        public virtual bool SetupAvatarBones()
        {
            mxBeforeSetupAvatar.Invoke();
            // Cleared first, so any early return leaves the skeleton marked unsent and
            // UpdateController tries again.
            mxSkeletonReady = false;

            if (mxSyvevoId == 0 || mxTargetAvatar == null)
            {
                return false;
            }
            if (mxBonesData == null || mxBonesData.Count == 0)
            {
                BuildMxBoneList();
            }
            // Still empty means no root and no mapped bone was found.
            if (mxBonesData.Count == 0)
            {
                return false;
            }
            if (mxAvatarBase == null)
            {
                mxAvatarBase = mxTargetAvatar.transform;
            }

            // The skeleton is described in its rest pose.
            foreach (cAvatarBone b in mxBonesData)
            {
                // Puts every bone back to its rest pose before measuring, so the SDK receives the
                // rest pose and not the current motion.
                b.trBone.localRotation = b.defaultQuaternion;
                b.trBone.localPosition = b.defaultPosition;
            }

            uint id = mxSyvevoId;
            float[] quat = new float[4];
            float[] pos = new float[3];
            mxJointParents = new Transform[mxBonesData.Count];
            // Every joint is added between this call and MxCEndSkeleton. Attachments and radii
            // follow in a second pass.
            MOXICFunction.MxCBeginSkeleton(id, mxBonesData.Count);
            for (int i = 0; i < mxBonesData.Count; i++)
            {
                cAvatarBone b = mxBonesData[i];
                // The parent is the nearest ancestor that is itself in the list, not necessarily
                // the transform's direct parent.
                cAvatarBone parent = FindParentBone(mxBonesData, i);
                mxJointParents[i] = parent != null ? parent.trBone : null;
                Transform parentTr = parent != null ? parent.trBone : mxAvatarBase;
                // Relative to the parent joint, so the rotation of any unlisted transform in
                // between is folded in. For example, a hand whose direct parent is unlisted and
                // whose grandparent is listed gets its rotation relative to the grandparent.
                Quaternion q = Quaternion.Inverse(parentTr.rotation) * b.trBone.rotation;
                Vector3 p = parentTr.InverseTransformPoint(b.trBone.position);
                quat[0] = q.w; quat[1] = q.x; quat[2] = q.y; quat[3] = q.z;
                pos[0] = p.x; pos[1] = p.y; pos[2] = p.z;

                // The root joint is passed an empty parent name.
                int iJoint = MOXICFunction.MxCAddUnityBoneJoint(id, b.boneName, parent != null ? parent.boneName : "", quat, pos);
                // A negative joint index from the SDK falls back to the list index.
                b.iBone = iJoint >= 0 ? iJoint : i;
                b.defaultQuaternionToBase = Quaternion.Inverse(mxAvatarBase.rotation) * b.trBone.rotation;
                b.lastQuaternion = b.defaultQuaternion;
                b.lastPosition = b.defaultPosition;
                if (b.boneMotion == null || b.boneMotion.Length < 7)
                {
                    b.boneMotion = new float[7];
                }
            }
            // Runs only after all joints exist, because attachments and radii refer to SDK joint
            // indices. Only positive device ids are attached; -1 marks an unmapped bone.
            foreach (cAvatarBone b in mxBonesData)
            {
                if (b.iControllerId > 0)
                {
                    MOXICFunction.MxCAttachControllerToJoint(id, b.iControllerId, b.iBone);
                }
                MOXICFunction.MxCAddJointRadius(id, b.iBone, b.fRadius);
            }
            MOXICFunction.MxCEndSkeleton(id);

            // The robot setup reads the iBone values assigned above, so it must come after the
            // skeleton.
            SetupRobot();
            mxHasMotion = false;
            mxSkeletonReady = true;
            return true;
        }

        /// <summary>
        /// Searches only entries before index. The parents-first order guarantees that a listed
        /// ancestor sits there.
        /// </summary>
        static cAvatarBone FindParentBone(List<cAvatarBone> bones, int index)
        {
            for (Transform t = bones[index].trBone.parent; t != null; t = t.parent)
            {
                for (int j = 0; j < index; j++)
                {
                    if (bones[j].trBone == t)
                    {
                        return bones[j];
                    }
                }
            }
            return null;
        }

        /// <summary>Robot joints (only when the manager enables robot calculation and the chest is mapped).</summary>
        void SetupRobot()
        {
            // Cleared on every skeleton send, so a robot from an earlier skeleton is never reused.
            mxRobotControl = null;
            mxRobotId = 0;
            SYVEVOManager mgr = SYVEVOManager.Instance();
            cDeviceBone chest = FindDeviceBone(eDeviceID.CHEST);
            if (mgr == null || !mgr.bEnableRobotCalculation || chest == null || chest.bone == null)
            {
                return;
            }

            mxRobotControl = new SYVEVORobotControl();
            mxRobotControl.SetupRobotData(this);
            mxRobotId = MOXICFunction.MxCRbSetup(mxSyvevoId, SYVEVOUtilities.GetMocapFPS(mgr.frameRateType));
            if (mxRobotId == 0)
            {
                return;
            }

            foreach (KeyValuePair<SYVEVORobotControl.eRobotJoint, SYVEVORobotControl.cRobotJoint> kvp in mxRobotControl.mxRobotJoints)
            {
                // The joint index is taken from the first avatar bone of the robot joint.
                int iJoint = kvp.Value.avatarBone[0].iBone;
                int k = (int)kvp.Key;
                // The torso and joints without an SDK index are skipped. The remaining joints are
                // added as elbow hinges, ball sockets, thumb links or finger links.
                if (iJoint < 0 || kvp.Key == SYVEVORobotControl.eRobotJoint.TORSO)
                {
                    continue;
                }
                if (kvp.Key == SYVEVORobotControl.eRobotJoint.L_ELBOW || kvp.Key == SYVEVORobotControl.eRobotJoint.R_ELBOW)
                    MOXICFunction.MxCRbAddElbowHinge(mxRobotId, iJoint);
                else if (kvp.Key == SYVEVORobotControl.eRobotJoint.L_WRIST || kvp.Key == SYVEVORobotControl.eRobotJoint.R_WRIST)
                    MOXICFunction.MxCRbAddWristBallSocket(mxRobotId, iJoint);
                else if (kvp.Key == SYVEVORobotControl.eRobotJoint.L_SHOULDER || kvp.Key == SYVEVORobotControl.eRobotJoint.R_SHOULDER)
                    MOXICFunction.MxCRbAddShoulderBallSocket(mxRobotId, iJoint);
                else if ((k >= 10 && k <= 13) || (k >= 30 && k <= 33))
                    MOXICFunction.MxCRbAddThumbLinks(mxRobotId, iJoint);
                else
                    MOXICFunction.MxCRbAddFingerLinks(mxRobotId, iJoint);
            }
        }

        public SYVEVORobotControl GetRobotControl()
        {
            return mxRobotControl;
        }

        #endregion

        #region Connection, calibration, capture

        public bool Connect()
        {
            // Live channels only. The file channel connects through ConnectFile.
            if (mxSyvevoId == 0 || mxChannel < 0)
            {
                return false;
            }
            mxConnectCB = SYVEVOManager.SYVEVOConnectionResponse;
            return MOXICFunction.MxCConnect(mxSyvevoId, mxConnectCB);
        }

        /// <summary>Channel -1 only: plays the recorded file (starts playing once connected).</summary>
        public bool ConnectFile(string path)
        {
            if (mxSyvevoId == 0 || mxChannel != -1 || string.IsNullOrEmpty(path))
            {
                return false;
            }
            mxConnectCB = SYVEVOManager.SYVEVOConnectionResponse;
            // The playing flag is set before connecting, so fetching starts as soon as the OK
            // response marks the controller connected.
            mxPlaying = true;
            return MOXICFunction.MxCConnectFile(mxSyvevoId, path, mxConnectCB);
        }

        /// <summary>Clears the connected flag before the native DISCONNECTED arrives (a requested disconnect).</summary>
        public void Disconnect()
        {
            // The flags are cleared before the native disconnect, so the acquisition thread stops
            // fetching without waiting for the response.
            mxConnected = false;
            mxPlaying = false;
            if (mxSyvevoId != 0)
            {
                MOXICFunction.MxCDisconnect(mxSyvevoId);
            }
        }

        public bool IsConnected()
        {
            return mxConnected;
        }

        public void SyvevoConnectionResponse(int channel, eConnectionCode code)
        {
            // Codes other than OK, the two disconnect codes and negative values leave the state
            // unchanged.
            if (code == eConnectionCode.OK)
            {
                mxConnected = true;
            }
            else if (code == eConnectionCode.DISCONNECTED || code == eConnectionCode.DISCONNECTED_INTERNAL || (int)code < 0)
            {
                mxConnected = false;
                mxPlaying = false;
                mxLinkStatus = 0;
            }
        }

        public void SyvevoCalibrationResponse(int channel, byte linkStatus, int nIMU, bool isOK)
        {
            // Only the link byte is kept from the calibration response.
            mxLinkStatus = linkStatus;
        }

        public void OnSyvevoStartMocapDataResponse(bool bResult, int iResult)
        {
            if (!bResult)
            {
                Debug.Log("SYVEVOController set pose failed, channel " + mxChannel + " result " + iResult);
            }
        }

        public bool StartMagCalibration()
        {
            if (mxSyvevoId == 0 || mxChannel < 0)
            {
                return false;
            }
            mxCalibrationCB = SYVEVOManager.SYVEVOCalibrationResponse;
            return MOXICFunction.MxCDoCalibration(mxSyvevoId, mxCalibrationCB);
        }

        public bool StopMagCalibration()
        {
            if (mxSyvevoId == 0 || mxChannel < 0)
            {
                return false;
            }
            mxStopCB = SYVEVOManager.SYVEVOStopMocapDataResponse;
            return MOXICFunction.MxCStopCalibration(mxSyvevoId, mxStopCB);
        }

        /// <summary>Sets the capture format and asks the suit for the natural (set) pose; live channels only.</summary>
        public bool DoCapture(eMocapDataType type)
        {
            if (mxSyvevoId == 0 || mxChannel < 0)
            {
                return false;
            }
            // The third argument is true only for the gait motion type.
            MOXICFunction.MxCSetCaptureDataFormat(mxSyvevoId, (int)type, type == eMocapDataType.SYVEVO_MOCAP_TYPE_MOTION_FOR_GAIT);
            mxStartCB = SYVEVOManager.SYVEVOStartMocapDataResponse;
            return MOXICFunction.MxCSetupNaturalPose(mxSyvevoId, mxStartCB);
        }

        /// <summary>With bWait the controller counts as busy until the stop response arrives.</summary>
        public bool StopCapture(bool bWait)
        {
            if (mxSyvevoId == 0 || mxChannel < 0)
            {
                return false;
            }
            mxStopCB = SYVEVOManager.SYVEVOStopMocapDataResponse;
            // Set before the request and cleared again if it fails, so a failed stop never leaves
            // the controller waiting.
            mxWaitingStop = bWait;
            bool ok = MOXICFunction.MxCStopCapture(mxSyvevoId, mxStopCB);
            if (!ok)
            {
                mxWaitingStop = false;
            }
            return ok;
        }

        public bool IsWaitingStopCommand()
        {
            return mxWaitingStop;
        }

        public void FinishWaitingStop()
        {
            // Clears the waiting state set by StopCapture.
            mxWaitingStop = false;
        }

        #endregion

        #region Status and device information

        public int GetChannelID()
        {
            return mxChannel;
        }

        public void SetChannelID(int channel)
        {
            mxChannel = channel;
        }

        /// <summary>On-wire channel of a file controller: the session's connection channel, or 0xFF.</summary>
        public int GetFileChannelID()
        {
            if (mxSyvevoId != 0)
            {
                // For example, connection channel 3 returns 3. A negative value, 255 or more, or
                // no session gives 0xFF.
                int ch = MOXICFunction.MxCGetConnectionChannel(mxSyvevoId);
                if (ch >= 0 && ch < 0xFF)
                {
                    return ch;
                }
            }
            return 0xFF;
        }

        public uint GetSyvevoID()
        {
            return mxSyvevoId;
        }

        public int GetCurrentDeviceStatus()
        {
            return mxSyvevoId == 0 ? 0 : MOXICFunction.MxCGetDeviceStatus(mxSyvevoId);
        }

        /// <summary>
        /// FILE for playback; otherwise the link byte of the last calibration response, or, before
        /// one arrives, the halves whose body sensors are connected.
        /// </summary>
        public eBodyLinkedType GetCurrentLinkedBody()
        {
            // The file case comes first and needs neither a session nor a connection.
            if (mxChannel == -1)
            {
                return eBodyLinkedType.SYVEVO_LINKED_FILE;
            }
            if (mxSyvevoId == 0 || !mxConnected)
            {
                return eBodyLinkedType.SYVEVO_LINKED_NONE;
            }

            // Bit 1 stands for the upper half and bit 2 for the lower half. With link 0, connected
            // devices 1 and 7 give 1 | 2 = 3, which is then cast to eBodyLinkedType.
            int link = mxLinkStatus & 3;
            if (link == 0)
            {
                for (int d = 1; d <= 10; d++)
                {
                    if (MOXICFunction.MxCIsDeviceConnected(mxSyvevoId, d))
                    {
                        // 1..5 upper body (chest, arms), 6..10 lower body (hip, legs).
                        link |= d <= 5 ? 1 : 2;
                    }
                }
            }
            return (eBodyLinkedType)link;
        }

        public void UseFootConstraint(bool bUse)
        {
            // The value is stored even without a session, but StartMocapDevice replaces it with
            // the manager's or the config's setting.
            mxFootConstraint = bUse;
            if (mxSyvevoId != 0)
            {
                MOXICFunction.MxCUseFootConstraint(mxSyvevoId, bUse);
            }
        }

        /// <summary>Floor contact on uneven ground; also turns on multi-contact motion generation.</summary>
        public void UseDynamicTerrain(bool bOn)
        {
            mxDynamicTerrain = bOn;
            if (mxSyvevoId != 0)
            {
                MOXICFunction.MxCTwiddleFloorContact(mxSyvevoId, bOn);
            }
        }

        /// <summary>0..100 %, 101 while charging.</summary>
        public byte GetTransponderBattery()
        {
            return mxSyvevoId == 0 ? (byte)0 : MOXICFunction.MxCGetTransponderBattery(mxSyvevoId);
        }

        public string GetTransponderVersion()
        {
            return ReadVersion(MOXICFunction.MxCGetTransponderVersion);
        }

        public string GetHubVersion()
        {
            return ReadVersion(MOXICFunction.MxCGetHubVersion);
        }

        public string GetMOTiVersion()
        {
            return ReadVersion(MOXICFunction.MxCGetMOTiVersion);
        }

        string ReadVersion(Func<uint, StringBuilder, bool> read)
        {
            StringBuilder sb = new StringBuilder(VERSION_CAPACITY);
            // Returns an empty string with no session or when the native read fails.
            if (mxSyvevoId == 0 || !read(mxSyvevoId, sb))
            {
                return "";
            }
            return sb.ToString();
        }

        #endregion

        #region File playback (channel -1)

        public void MFC_Reset()
        {
            // Stops feeding frames before seeking to frame 0.
            mxPlaying = false;
            MFC_GotoFrame(0);
        }

        public void MFC_Play()
        {
            mxPlaying = true;
        }

        public void MFC_Pause()
        {
            mxPlaying = false;
        }

        public bool MFC_IsPlaying()
        {
            return mxPlaying;
        }

        public int MFC_GetCurrentFrame()
        {
            return mxSyvevoId == 0 ? 0 : MOXICFunction.MxCGetFrameCounter(mxSyvevoId);
        }

        public int MFC_GetTotalFrame()
        {
            return mxSyvevoId == 0 ? 0 : MOXICFunction.MxCGetFrameNumber(mxSyvevoId);
        }

        public void MFC_GotoFrame(int iFrame)
        {
            // Seeks under the manager's lock. While paused, UpdateMocapDataStep can then read the
            // frame sought.
            lock (SYVEVOManager.GetLockThreadObject())
            {
                if (mxSyvevoId != 0)
                {
                    MOXICFunction.MxCGotoFrame(mxSyvevoId, iFrame);
                }
            }
        }

        #endregion

        #region Avatar and mapping

        public Animator GetTargetAvatar()
        {
            return mxTargetAvatar;
        }

        /// <summary>One unmapped, enabled entry per id of MOXICFunction.MxDeviceSequences, in that order.</summary>
        public void InitializeDeviceBones()
        {
            // Builds a new list, which drops any existing mapping.
            List<cDeviceBone> list = new List<cDeviceBone>();
            foreach (eDeviceID dId in MOXICFunction.MxDeviceSequences)
            {
                cDeviceBone d = new cDeviceBone();
                d.dId = dId;
                d.enable = true;
                d.defulatRot = Quaternion.identity;
                list.Add(d);
            }
            mxDeviceBones = list;
        }

        /// <summary>Maps every device to the humanoid bone of the avatar's Animator.</summary>
        public void AutoMappingAvatar()
        {
            if (mxDeviceBones == null || mxDeviceBones.Count == 0)
            {
                InitializeDeviceBones();
            }
            if (mxTargetAvatar == null)
            {
                return;
            }

            foreach (cDeviceBone d in mxDeviceBones)
            {
                HumanBodyBones hb = SYVEVOUtilities.MxDeviceBoneToHumanBodyBone(d.dId);
                // Devices without a humanoid bone keep their current mapping.
                if (hb == HumanBodyBones.LastBone)
                {
                    continue;
                }
                Transform t = mxTargetAvatar.GetBoneTransform(hb);
                d.bone = t;
                d.boneName = t != null ? t.name : null;
                d.defulatRot = t != null ? t.localRotation : Quaternion.identity;
            }
        }

        public void ClearDeviceMapping()
        {
            if (mxDeviceBones == null)
            {
                return;
            }
            foreach (cDeviceBone d in mxDeviceBones)
            {
                d.bone = null;
                d.boneName = null;
            }
        }

        /// <summary>Rebuilds the bone data after a mapping change.</summary>
        public void SetupExternalDeviceBone()
        {
            BuildMxBoneList();
        }

        /// <summary>
        /// Rebuilds mxBonesData from the mapping without native calls: element 0 is the skeleton
        /// root (rootBone, else the hip), then, parents first, every mapped bone and every bone
        /// between it and the root. iBone is the list index, iControllerId the mapped device id
        /// (-1 for none). Rest pose, radius and disabled state carry over for bones already listed.
        /// </summary>
        public void BuildMxBoneList()
        {
            if (mxAvatarBase == null && mxTargetAvatar != null)
            {
                mxAvatarBase = mxTargetAvatar.transform;
            }

            Dictionary<Transform, int> deviceOf = new Dictionary<Transform, int>();
            if (mxDeviceBones != null)
            {
                foreach (cDeviceBone d in mxDeviceBones)
                {
                    // The name follows the mapped bone (a mapping copied by transform only has none yet).
                    if (d.bone != null)
                    {
                        d.boneName = d.bone.name;
                    }
                    // The first enabled device mapped to a transform wins. Disabled devices leave
                    // their bone out of the skeleton.
                    if (d.bone != null && d.enable && !deviceOf.ContainsKey(d.bone))
                    {
                        deviceOf.Add(d.bone, (int)d.dId);
                    }
                }
            }

            cDeviceBone hip = FindDeviceBone(eDeviceID.HIP);
            Transform root = rootBone != null ? rootBone : (hip != null ? hip.bone : null);

            // Members: the root, every mapped bone, and the ancestors of mapped bones below the root.
            HashSet<Transform> members = new HashSet<Transform>();
            if (root != null)
            {
                members.Add(root);
            }
            foreach (Transform t in deviceOf.Keys)
            {
                members.Add(t);
                // Only bones under the root bring in the transforms between them and the root. The
                // walk stops before the root, which is already a member.
                if (root != null && IsUnder(t, root))
                {
                    for (Transform p = t.parent; p != null && p != root; p = p.parent)
                    {
                        members.Add(p);
                    }
                }
            }

            List<Transform> ordered = new List<Transform>();
            if (root != null)
            {
                // The pre-order walk puts every parent before its children, which FindParentBone
                // and UpdateBones rely on.
                CollectPreOrder(root, members, ordered);
            }
            // Mapped bones outside the root's hierarchy start extra subtrees after the root's, in
            // mapping order.
            foreach (cDeviceBone d in mxDeviceBones ?? new List<cDeviceBone>())
            {
                if (d.bone != null && deviceOf.ContainsKey(d.bone) && !ordered.Contains(d.bone))
                {
                    CollectPreOrder(d.bone, members, ordered);
                }
            }

            // Old entries are matched by Transform, so values carry over even when the bone moves
            // to another index.
            Dictionary<Transform, cAvatarBone> old = new Dictionary<Transform, cAvatarBone>();
            if (mxBonesData != null)
            {
                foreach (cAvatarBone b in mxBonesData)
                {
                    if (b.trBone != null && !old.ContainsKey(b.trBone))
                    {
                        old.Add(b.trBone, b);
                    }
                }
            }

            List<cAvatarBone> list = new List<cAvatarBone>();
            for (int i = 0; i < ordered.Count; i++)
            {
                Transform t = ordered[i];
                cAvatarBone prev;
                old.TryGetValue(t, out prev);
                cAvatarBone b = new cAvatarBone();
                b.trBone = t;
                b.boneName = t.name;
                // The list index stays until SetupAvatarBones replaces it with the SDK joint
                // index.
                b.iBone = i;
                int dev;
                b.iControllerId = deviceOf.TryGetValue(t, out dev) ? dev : -1;
                b.fRadius = prev != null ? prev.fRadius : DEFAULT_BONE_RADIUS;
                b.boneMotion = new float[7];
                // The stored rest pose carries over, so rebuilding during capture does not take
                // the moving pose as the new rest pose.
                b.defaultQuaternion = prev != null ? prev.defaultQuaternion : t.localRotation;
                b.defaultPosition = prev != null ? prev.defaultPosition : t.localPosition;
                b.defaultQuaternionToBase = mxAvatarBase != null ? Quaternion.Inverse(mxAvatarBase.rotation) * t.rotation : t.rotation;
                b.lastQuaternion = b.defaultQuaternion;
                b.lastPosition = b.defaultPosition;
                // Disabled transforms keep bUpdate false, so UpdateBones leaves them alone.
                b.bUpdate = !mxDisabledBones.Contains(t);
                list.Add(b);
            }

            mxBonesData = list;
            mxSkeletonReady = false;
            mxHasMotion = false;
        }

        static void CollectPreOrder(Transform t, HashSet<Transform> members, List<Transform> ordered)
        {
            // The walk continues through non-members, so members deeper in the hierarchy are still
            // found in parent-first order.
            if (members.Contains(t) && !ordered.Contains(t))
            {
                ordered.Add(t);
            }
            for (int i = 0; i < t.childCount; i++)
            {
                CollectPreOrder(t.GetChild(i), members, ordered);
            }
        }

        /// <summary>
        /// Inclusive: a transform counts as under itself.
        /// </summary>
        static bool IsUnder(Transform t, Transform ancestor)
        {
            for (Transform p = t; p != null; p = p.parent)
            {
                if (p == ancestor)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Hand axes from the mapped bones, in avatar-base space: finger = wrist to middle (else
        /// index) proximal, thumb = wrist to thumb proximal made perpendicular to the finger.
        /// </summary>
        public void AutoCheckHandDirection()
        {
            Vector3 v;
            if (HandAxis(eDeviceID.LEFT_WRIST, eDeviceID.LEFT_MIDDLE_0, eDeviceID.LEFT_INDEX_0, out v))
            {
                LeftFingerDiection = v;
                // The thumb axis is derived only when a finger axis exists, since it is made
                // perpendicular to it.
                if (HandAxis(eDeviceID.LEFT_WRIST, eDeviceID.LEFT_THUMB_0, eDeviceID.LEFT_THUMB_0, out v))
                    LeftThumbDiection = Perpendicular(v, LeftFingerDiection, LeftThumbDiection);
            }
            if (HandAxis(eDeviceID.RIGHT_WRIST, eDeviceID.RIGHT_MIDDLE_0, eDeviceID.RIGHT_INDEX_0, out v))
            {
                RightFingerDiection = v;
                if (HandAxis(eDeviceID.RIGHT_WRIST, eDeviceID.RIGHT_THUMB_0, eDeviceID.RIGHT_THUMB_0, out v))
                    RightThumbDiection = Perpendicular(v, RightFingerDiection, RightThumbDiection);
            }
        }

        bool HandAxis(eDeviceID wrist, eDeviceID target, eDeviceID fallback, out Vector3 axis)
        {
            axis = Vector3.zero;
            cDeviceBone w = FindDeviceBone(wrist);
            cDeviceBone t = FindDeviceBone(target);
            // For the thumb, target and fallback are the same device, so a missing thumb simply
            // fails.
            if (t == null || t.bone == null)
            {
                t = FindDeviceBone(fallback);
            }
            if (w == null || w.bone == null || t == null || t.bone == null)
            {
                return false;
            }
            Vector3 d = t.bone.position - w.bone.position;
            if (mxAvatarBase != null)
            {
                d = Quaternion.Inverse(mxAvatarBase.rotation) * d;
            }
            // Wrist and finger at the same point give no direction, so the axis is left unchanged.
            if (d.sqrMagnitude < 1e-10f)
            {
                return false;
            }
            axis = d.normalized;
            return true;
        }

        static Vector3 Perpendicular(Vector3 v, Vector3 n, Vector3 fallback)
        {
            // Removes the part of v along n. For example, v (1, 1, 0) with n (1, 0, 0) gives (0,
            // 1, 0).
            Vector3 p = v - Vector3.Dot(v, n) * n;
            return p.sqrMagnitude < 1e-10f ? fallback : p.normalized;
        }

        public List<cDeviceBone> GetDeviceBones()
        {
            return mxDeviceBones;
        }

        public List<cAvatarBone> GetAvatarBones()
        {
            return mxBonesData;
        }

        public cDeviceBone FindDeviceBone(eDeviceID id)
        {
            if (mxDeviceBones == null)
            {
                return null;
            }
            foreach (cDeviceBone d in mxDeviceBones)
            {
                if (d.dId == id)
                {
                    return d;
                }
            }
            return null;
        }

        /// <summary>Vertical extent of the avatar's skeleton in avatar-base space, in metres (0 without an avatar).</summary>
        public float GetAvatarHeight()
        {
            if (mxTargetAvatar == null)
            {
                return 0.0f;
            }
            Transform baseTr = mxAvatarBase != null ? mxAvatarBase : mxTargetAvatar.transform;
            // Both bounds start at 0, so the base origin is always included. Bones between y 0.1
            // and 1.7 give a height of 1.7.
            float minY = 0.0f;
            float maxY = 0.0f;
            foreach (Transform t in SYVEVOBoneBindMenuCtrl.GetAllChildTransform(mxTargetAvatar.transform))
            {
                float y = baseTr.InverseTransformPoint(t.position).y;
                minY = Mathf.Min(minY, y);
                maxY = Mathf.Max(maxY, y);
            }
            return maxY - minY;
        }

        /// <summary>Avatar transforms that are not part of the skeleton, wrapped as bones (iBone -1).</summary>
        public List<cAvatarBone> GetUnusedBones()
        {
            List<cAvatarBone> unused = new List<cAvatarBone>();
            if (mxTargetAvatar == null)
            {
                return unused;
            }
            HashSet<Transform> used = new HashSet<Transform>();
            foreach (cAvatarBone b in mxBonesData)
            {
                used.Add(b.trBone);
            }
            foreach (Transform t in SYVEVOBoneBindMenuCtrl.GetAllChildTransform(mxTargetAvatar.transform))
            {
                if (used.Contains(t))
                {
                    continue;
                }
                cAvatarBone b = new cAvatarBone();
                b.trBone = t;
                b.boneName = t.name;
                // An iBone of -1 marks a transform that takes no part in the skeleton.
                b.iBone = -1;
                b.iControllerId = -1;
                b.boneMotion = new float[7];
                b.defaultQuaternion = t.localRotation;
                b.defaultPosition = t.localPosition;
                b.lastQuaternion = t.localRotation;
                b.lastPosition = t.localPosition;
                unused.Add(b);
            }
            return unused;
        }

        public void ClearDisableAvatarBone()
        {
            // Clears the stored set as well, so the next BuildMxBoneList also treats every bone as
            // enabled.
            mxDisabledBones.Clear();
            if (mxBonesData == null)
            {
                return;
            }
            foreach (cAvatarBone b in mxBonesData)
            {
                b.bUpdate = true;
            }
        }

        public void AddDisableAvatarBone(cAvatarBone bone)
        {
            if (bone == null)
            {
                return;
            }
            if (bone.trBone != null)
            {
                // The transform is recorded so the bone stays disabled through later rebuilds of
                // the bone list.
                mxDisabledBones.Add(bone.trBone);
            }
            bone.bUpdate = false;
        }

        #endregion
    }
}
