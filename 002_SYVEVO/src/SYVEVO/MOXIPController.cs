/*
 * Streams an avatar's mapped bone poses as rows of seven floats, position then rotation, converted
 * by SYVEVOUtilities. SetupAvatarBones runs after the base setup. It collects the bone transforms
 * from mxBonesData into allSkeletons and records each one's local pose by name. It also keeps the
 * hip pose and per-bone inverse rotations relative to mxAvatarBase. UpdateBones polls the device
 * status on each call and, while connected, hands this controller to the manager's
 * UpdateMotionDataToSender. GetMotionData turns the current poses into rows, and
 * GetInitialDataForSYVEVO turns the setup poses into rows, so both depend on a successful
 * SetupAvatarBones.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SYVEVO
{
    /// <summary>
    /// Local position and rotation of one bone as captured by SetupAvatarBones, kept as the setup
    /// pose to send later.
    /// </summary>
    public struct MOXIPInitialPose
    {
        public Vector3 pos;
        public Quaternion rot;
    };

    public class MOXIPController : SYVEVOController
    {
        private string _avatarBoneNameFilter = "";
        private bool _isInitMotionData = false;
        private bool _isStartConnect = false;

        /// <summary>
        /// When the manager's debug flag is on, GetMotionData builds rows even without a connected
        /// device; the flag is read through MOXIPManager.instance on every access.
        /// </summary>
        private bool _isDebugNoNeedConnect
        {
            get
            {
                return MOXIPManager.instance.debugNoConnect;
            }
        }

        private bool _isDefaultAvatar = false;
        private bool _isRobotAvatar = false;
        public string avatarBoneNameFilter
        {
            get { return _avatarBoneNameFilter; }
            set { _avatarBoneNameFilter = value; }
        }

        [HideInInspector]
		public string avatarSrcFile = null;

        [HideInInspector]
        public bool isVRMAvatar;

        public bool isDefaultAvatar
        {
            get { return _isDefaultAvatar; }
            set { _isDefaultAvatar = value; }
        }

        public bool isRobotAvatar
        {
            get { return _isRobotAvatar; }
            set { _isRobotAvatar = value; }
        }

        public List<byte> AllJointMotionFlag
        {
            get { return _allJointMotionFlag; }
        }

        /// <summary>
        /// Counts the poses captured at setup, which equals allSkeletons.Count after a successful
        /// SetupAvatarBones, because a repeated bone name makes that setup throw instead.
        /// </summary>
        public int AllSkeletonsNum
        {
            get { return _allInitialData.Count; }
        }

        public List<Transform> Skeletons
        {
            get { return allSkeletons; }
        }

        List<byte> _allJointMotionFlag = new List<byte>();
        Dictionary<string, MOXIPInitialPose> _allInitialData = new Dictionary<string, MOXIPInitialPose>();

        //To get initial pose data owned by avatar.
        private void GetAvatarAllSkeletons(Transform root, ref List<Transform> skeletonList)
        {
            // Pre-order walk: a node goes in before its children, and each child's whole subtree
            // before the next child, so root A with children B (which has child D) and C gives A,
            // B, D, C; the list is appended to, never cleared.
            skeletonList.Add(root);
            Transform cur;
            int count = root.childCount;
            for (int i = 0; i < count; ++i)
            {
                cur = root.GetChild(i);
                GetAvatarAllSkeletons(cur, ref skeletonList);
            }
        }

        /// <summary>
        /// Filled in Awake from this GameObject, replacing any inspector value; stays null when the
        /// GameObject has no SYVEVOVmcSender.
        /// </summary>
        [Header("VMC")]
        public SYVEVOVmcSender vmcSender;

        /// <summary>
        /// mapping bone
        /// </summary>
        /// <param name="skeletonList"></param>
        private void GetAvatarMappingSkeletons(ref List<Transform> skeletonList)
        {
            // Keeps mxBonesData order and skips entries with no transform, so list positions match
            // mxBonesData indices only up to the first skipped bone.
            foreach (cAvatarBone curBone in mxBonesData)
            {
                if (curBone.trBone == null) continue;
                skeletonList.Add(curBone.trBone);
            }
        }

        private List<Transform> allSkeletons = new List<Transform>();
        /// <summary>
        /// Per mxBonesData index, the inverse of the bone's setup rotation in mxAvatarBase space;
        /// read back through GetRelativeQuaternion.
        /// </summary>
        private List<Quaternion> defulatRotiInBase = new List<Quaternion>();
        /// <summary>
        /// Scratch buffer shared by GetMotionData calls, holding three position values or four
        /// rotation values at a time.
        /// </summary>
        float[] tempMotionValues = new float[4];

        /// <summary>
        /// Returned by GetMotionData itself, so each call clears and refills the same list and a
        /// caller must use or copy the rows before the next call.
        /// </summary>
        List<float[]> tempMotionData = new List<float[]>();

        /// <summary>
        /// Hip pose in avatar-base space taken at setup; stays zero and identity when no hip bone
        /// is mapped.
        /// </summary>
        Vector3 baseToHipPos = Vector3.zero;
        Quaternion baseToHipRot = Quaternion.identity;

        private void Awake()
        {
            // The sender found on this GameObject is linked back to this controller; without one,
            // Awake stops here.
            vmcSender = GetComponent<SYVEVOVmcSender>();
            if (vmcSender == null)
                return;

            vmcSender.SetSYVEVOController(this);
        }

        public override void ResetAvatarPose()
        {
            base.ResetAvatarPose();
            // After the base reset, the pose is pushed to the VMC sender only when Awake found
            // one.
            if (vmcSender != null)
            {
                vmcSender.UpdateVMCTransform(false);
            }
        }

		public override bool SetupAvatarBones()
		{
			// Returns false if the base setup fails or maps no bones, leaving the lists below as
			// they were.
			if (!base.SetupAvatarBones())
			{
				return (false);
			}
            
            int boneCount = mxBonesData.Count;
            if (boneCount < 1)
            {
                return (false);
            }

            // A fresh list replaces the old one because GetMotionData iterates allSkeletons. Its
            // order follows mxBonesData (bones without a transform left out), and its count sets
            // the number of rows sent.
            allSkeletons = new List<Transform>();
            GetAvatarMappingSkeletons(ref allSkeletons);
            // Cleared because Add below throws on a key already present; for the same reason every
            // mapped bone transform needs a distinct name.
            _allInitialData.Clear();

            //To create initial position data the other external devices want to use.
            for (int i = 0; i < allSkeletons.Count; ++i)
            {
                MOXIPInitialPose pose;
                pose.pos = allSkeletons[i].localPosition;
                pose.rot = allSkeletons[i].localRotation;
                _allInitialData.Add(allSkeletons[i].name, pose);
            }

            // Example: with the base unrotated and a bone turned 90 degrees about Y, the stored
            // value is a 90-degree turn the other way, undoing that setup rotation.
            Quaternion inverseBaseRot = Quaternion.Inverse(mxAvatarBase.rotation);
            for (int i = 0; i < mxBonesData.Count; i++)
            {
                if (mxBonesData[i].trBone == null) continue;
                if (i >= defulatRotiInBase.Count)
                    defulatRotiInBase.Add(Quaternion.identity);
                //relative quaternion
                defulatRotiInBase[i] = Quaternion.Inverse(inverseBaseRot * mxBonesData[i].trBone.rotation);
                if (mxBonesData[i].iControllerId == (int)SYVEVOBone.HIPBONE)
                {
                    // The hip pose is kept in avatar-base space. GetInitialDataForSYVEVO sends it in
                    // place of the local pose when isRootToHip is set.
                    baseToHipPos = mxAvatarBase.InverseTransformPoint(mxBonesData[i].trBone.position);
                    baseToHipRot = Quaternion.Inverse(mxAvatarBase.rotation) * mxBonesData[i].trBone.rotation;
                }
            }

            // Registers with the manager only when one exists and the channel ID is -1 or higher;
            // setup still returns true without a manager.
            if (MOXIPManager.instance && (GetChannelID() >= -1))
            {
                MOXIPManager.instance.SetupSender(this);
            }

			return (true);
		}

        public override void UpdateBones()
        {
            base.UpdateBones();

            // The device counts as connected on status 21, or on any status of 2 or above when the
            // channel is -1.
            int mxSttCode = MOXICFunction.MxCGetDeviceStatus(mxSyvevoId);

            bool ifDeviceConnected = false;
            if (mxChannel == -1 && mxSttCode >= 2)
            {
                ifDeviceConnected = true;
            }

            if (mxSttCode == 21 || ifDeviceConnected)
            {
                _isStartConnect = true;
                _isInitMotionData = true;
            }
            else
            {
                // Only a change from connected to not connected stops the TCP link, so repeated
                // disconnected updates call TCPStopConnect once.
                if (_isStartConnect)
                {
                    if (MOXIPManager.instance && (GetChannelID() >= -1))
                    {
                        MOXIPManager.instance.TCPStopConnect();
                    }
                    _isStartConnect = false;
                }
                _isInitMotionData = false;
            }

            // Motion is handed to the manager only while connected.
            if (_isInitMotionData && MOXIPManager.instance)
            {
                MOXIPManager.instance.UpdateMotionDataToSender(this);
            }
        }

        /// <summary>
        /// The hip's world rotation, times the inverse of the base rotation on the right, then
        /// times the inverse of hipDefaultRotToBase. Example: with the base unrotated and the hip
        /// rotation equal to hipDefaultRotToBase, the result is identity, so the first row keeps
        /// its plain local rotation.
        /// </summary>
        Quaternion getHipDeltaRotationToBase(Transform hipBone, Quaternion hipDefaultRotToBase)
        {
            return ( hipBone.rotation * Quaternion.Inverse(mxAvatarBase.rotation) ) * Quaternion.Inverse(hipDefaultRotToBase);
        }

        public override List<float[]> GetMotionData(bool isRootToHip = false)
        {
            // Returns null, not an empty list, when not connected (and the debug flag is off) or
            // when no bones are mapped, so callers must check for null.
            if (!_isDebugNoNeedConnect && !_isInitMotionData)
            {
                return null;
            }

            int boneCount = mxBonesData.Count;
            if (boneCount < 1)
            {
                return null;
            }

            bool ifHipDeltaMotion = isRootToHip;
            cAvatarBone curHipBone = null;
			if (ifHipDeltaMotion)
			{
                // Finds the first mapped hip; when it sits at mxBonesData[0] the delta is switched
                // off, otherwise the delta goes onto the first row below.
                for (int i = 0; i < mxBonesData.Count; i++)
                {
                    if (mxBonesData[i].iControllerId == (int)SYVEVOBone.HIPBONE)
                    {
                        curHipBone = mxBonesData[i];
                        if (i != 0) 
                            break;
                        ifHipDeltaMotion = false;
                        break;
                    }
                }				
			}

            float[] motionValues = tempMotionValues;
            tempMotionData.Clear();
            // One row per collected transform, in allSkeletons order, so the row count matches
            // AllSkeletonsNum.
            for (int i = 0; i < allSkeletons.Count; ++i)
            {
                Transform curBone = allSkeletons[i];
				Vector3 bonePos = Vector3.zero;
				Quaternion boneRot = Quaternion.identity;
                // Only the first bone in allSkeletons gets the hip delta, and the flag is cleared
                // at once so no later bone does. This relies on the first mapped bone being the
                // root the hip delta belongs to. Without a mapped hip there is no delta.
                if (ifHipDeltaMotion && curHipBone != null && i == 0)
				{
                    Quaternion mxHipDeltaRot = getHipDeltaRotationToBase(curHipBone.trBone, curHipBone.defaultQuaternionToBase);

                    bonePos = curBone.localPosition;
                    boneRot = mxHipDeltaRot * curBone.localRotation;

					ifHipDeltaMotion = false;
				}
				else
				{
					bonePos = curBone.localPosition;
					boneRot = curBone.localRotation;
                }

                // Seven values per bone: position X, Y, Z and rotation X, Y, Z, W, placed by the
                // SYVEVOAvatarMotion indices.
                float[] boneMotion = new float[7];
                SYVEVOUtilities.UnityPositionToSYVEVO(bonePos, motionValues);
                boneMotion[(int)SYVEVOAvatarMotion.BONE_POSITION_X] = motionValues[0];
                boneMotion[(int)SYVEVOAvatarMotion.BONE_POSITION_Y] = motionValues[1];
                boneMotion[(int)SYVEVOAvatarMotion.BONE_POSITION_Z] = motionValues[2];

                SYVEVOUtilities.UnityRotationToSYVEVO(boneRot, motionValues);
                boneMotion[(int)SYVEVOAvatarMotion.BONE_ROTATION_X] = motionValues[0];
                boneMotion[(int)SYVEVOAvatarMotion.BONE_ROTATION_Y] = motionValues[1];
                boneMotion[(int)SYVEVOAvatarMotion.BONE_ROTATION_Z] = motionValues[2];
                boneMotion[(int)SYVEVOAvatarMotion.BONE_ROTATION_W] = motionValues[3];

                tempMotionData.Add(boneMotion);
            }

            return tempMotionData;
        }

        public Dictionary<string, float[]> GetInitialDataForSYVEVO(bool isRootToHip = false)
        {
            int hipControllerId = -1;

            hipControllerId = 0;
            
            // Stops at the hip's mxBonesData index, or at mxBonesData.Count when no bone is the
            // hip; then no entry below matches and each entry keeps its local pose.
            for (; hipControllerId < mxBonesData.Count; hipControllerId++)
            {
                if (mxBonesData[hipControllerId].iControllerId == (int)SYVEVOBone.HIPBONE)
                {
                    break;
                }
            }

            bool ifHipDeltaMotion = isRootToHip;

            // A new dictionary and buffer on each call, so unlike GetMotionData's list the result
            // stays valid after later calls.
            Dictionary<string, float[]> motionData = new Dictionary<string, float[]>();
            float[] motionValues = new float[4];
            int index = 0;
            foreach (KeyValuePair<string,MOXIPInitialPose> pose in _allInitialData)
            {
                float[] boneMotion = new float[7];
                Vector3 bonePos = Vector3.zero;
                Quaternion boneRot = Quaternion.identity;
                // Swaps in the base-space hip pose, at most once, for the entry whose running
                // count equals the hip index.
                if (ifHipDeltaMotion && (hipControllerId == index))
                {
                    ifHipDeltaMotion = false;
                    bonePos = baseToHipPos;
                    boneRot = baseToHipRot;
                }
                else
                {
                    bonePos = pose.Value.pos;
                    boneRot = pose.Value.rot;
                }

                SYVEVOUtilities.UnityPositionToSYVEVO(bonePos, motionValues);
                boneMotion[(int)SYVEVOAvatarMotion.BONE_POSITION_X] = motionValues[0];
                boneMotion[(int)SYVEVOAvatarMotion.BONE_POSITION_Y] = motionValues[1];
                boneMotion[(int)SYVEVOAvatarMotion.BONE_POSITION_Z] = motionValues[2];

                SYVEVOUtilities.UnityRotationToSYVEVO(boneRot, motionValues);
                boneMotion[(int)SYVEVOAvatarMotion.BONE_ROTATION_X] = motionValues[0];
                boneMotion[(int)SYVEVOAvatarMotion.BONE_ROTATION_Y] = motionValues[1];
                boneMotion[(int)SYVEVOAvatarMotion.BONE_ROTATION_Z] = motionValues[2];
                boneMotion[(int)SYVEVOAvatarMotion.BONE_ROTATION_W] = motionValues[3];

                // Keyed by the bone transform name captured at setup.
                motionData.Add(pose.Key, boneMotion);
                index++;
            }

            return motionData;
        }

        public Quaternion GetRelativeQuaternion(int index)
        {
            // Indexes outside the list give identity, so a call before setup or with an unknown
            // index does not throw.
            if (index < 0 || index >= defulatRotiInBase.Count)
                return Quaternion.identity;
            return defulatRotiInBase[index];
        }
    }
}
