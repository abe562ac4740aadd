/*
 * Maps robot joint ids to avatar bones of a SYVEVO controller, and stores each joint's pose
 * relative to its parent joint and to the torso bone. SetupRobotData must run first. It stores the
 * controller, finds the avatar bone whose transform is the same as each device bone's transform,
 * links every joint to its parent joint's first bone through GetParentJoint, and then takes a
 * snapshot of the initial poses. RecordFrameJoints and ResetFrameJoints read and write the same
 * per-joint frame fields, in torso space or in parent space depending on bSendPosTest. QuatToXZY
 * and the getters expose rotations, joint records and elbow angle deltas.
 */
using System.Collections.Generic;
using UnityEngine;
using SYVEVO;

public class SYVEVORobotControl
{
    /// <summary>
    /// Values 1, 8 and 9 are not assigned. Each finger has four consecutive values (proximal,
    /// intermediate, distal, end), so the code can step through a finger by adding 1, 2 or 3 to its
    /// proximal value, and GetParentJoint can step back by subtracting 1.
    /// </summary>
    public enum eRobotJoint
    {
        NONE = -1,
        TORSO = 0,
        L_SHOULDER = 2,
        L_ELBOW,
        L_WRIST,
        R_SHOULDER,
        R_ELBOW,
        R_WRIST,

        L_THUMB_PROXIMAL = 10,
        L_THUMP_INTERMEDIATE,
        L_THUMP_DISTAL,
        L_THUMP_END,
        L_INDEX_PROXIMAL,
        L_INDEX_INTERMEDIATE,
        L_INDEX_DISTAL,
        L_INDEX_END,
        L_MIDDLE_PROXIMAL,
        L_MIDDLE_INTERMEDIATE,
        L_MIDDLE_DISTAL,
        L_MIDDLE_END,
        L_RING_PROXIMAL,
        L_RING_INTERMEDIATE,
        L_RING_DISTAL,
        L_RING_END,
        L_LITTLE_PROXIMAL,
        L_LITTLE_INTERMEDIATE,
        L_LITTLE_DISTAL,
        L_LITTLE_END,

        R_THUMB_PROXIMAL = 30,
        R_THUMP_INTERMEDIATE,
        R_THUMP_DISTAL,
        R_THUMP_END,
        R_INDEX_PROXIMAL,
        R_INDEX_INTERMEDIATE,
        R_INDEX_DISTAL,
        R_INDEX_END,
        R_MIDDLE_PROXIMAL,
        R_MIDDLE_INTERMEDIATE,
        R_MIDDLE_DISTAL,
        R_MIDDLE_END,
        R_RING_PROXIMAL,
        R_RING_INTERMEDIATE,
        R_RING_DISTAL,
        R_RING_END,
        R_LITTLE_PROXIMAL,
        R_LITTLE_INTERMEDIATE,
        R_LITTLE_DISTAL,
        R_LITTLE_END,
    }

    /// <summary>
    /// The first entry of avatarBone is the bone that gets posed. Any further entries, such as the
    /// wrist's ancestors, only have their rotation reset to default. The initial fields hold the
    /// pose captured during setup and the frame fields hold the latest recorded pose. "Global" here
    /// means relative to the torso bone's transform, not world space.
    /// </summary>
    public class cRobotJoint
    {
        public List<SYVEVO.cAvatarBone> avatarBone;
        public SYVEVO.cAvatarBone parentBone;

        public Quaternion frameLocalQuaternion;
        public Quaternion frameGlobalQuaternion;
        public Vector3 frameGlobalPosition;

        public Quaternion initialLocalQuaternion;
        public Quaternion initialGlobalQuaternion;
        public Vector3 initialLocalPosition;
        public Vector3 initialGlobalPosition;

        public Vector3 eulers;// X-R, Y-A(up), Z-W

        public bool bSendPos;
    }

    // member veriables
    private float mxRbInitialLeftElbowAngle;
    /// <summary>
    /// The initial angles come from CalculateElbowAngle during setup. The delta angles are set to
    /// zero there, and they are what GetRbElbowData returns.
    /// </summary>
    private float mxRbInitialRightElbowAngle;
    private float mxRbCurrentLeftElbowAngle;
    private float mxRbCurrentRightElbowAngle;
    private float mxRbLeftElbowDeltaAngle;
    private float mxRbRightElbowDeltaAngle;

    private List<SYVEVO.cAvatarBone> resetAvatarBones = new List<SYVEVO.cAvatarBone>();
    /// <summary>
    /// Holds each joint id at most once, because Dictionary.Add throws on a duplicate key.
    /// SetupRobotData clears it before rebuilding.
    /// </summary>
    public Dictionary<eRobotJoint, cRobotJoint> mxRobotJoints = new Dictionary<eRobotJoint, cRobotJoint>();

    /// <summary>
    /// Three slots per hand: the wrist bone, then up to two of its ancestor transforms that also
    /// appear in the controller's bone list. A slot stays null when no such bone is found.
    /// </summary>
    private SYVEVO.cAvatarBone[] mxRbLeftHand;
    private SYVEVO.cAvatarBone[] mxRbRightHand;

    private SYVEVOController mxController;
    public delegate void CustomUpdateDelegate();
    public CustomUpdateDelegate mxCustomUpdate;

    /// <summary>
    /// Picks torso-space recording and resetting when true. It is false by default, and
    /// CheckIfPosOfJoint copies it into each joint's bSendPos.
    /// </summary>
    private bool bSendPosTest = false;

    #region BUILD_JOINT
    /// <summary>
    /// Ignores the joint argument and returns the flag alone.
    /// </summary>
    private bool CheckIfPosOfJoint(eRobotJoint joint)
    {
        if (!bSendPosTest)
            return false;

        return true;
    }

    /// <summary>
    /// Worked examples: L_INDEX_DISTAL (16) falls through to 15, L_INDEX_INTERMEDIATE, and L_WRIST
    /// (4) gives L_ELBOW (3). Shoulders and proximal finger joints need explicit cases because
    /// subtracting 1 would give a wrong joint. For example, R_SHOULDER (5) would become L_WRIST,
    /// and R_THUMB_PROXIMAL (30) would become L_LITTLE_END.
    /// </summary>
    public static eRobotJoint GetParentJoint(eRobotJoint joint)
    {
        if(joint == eRobotJoint.TORSO)
            return eRobotJoint.NONE;
        if(joint == eRobotJoint.L_SHOULDER || joint == eRobotJoint.R_SHOULDER)
            return eRobotJoint.TORSO;

        if( joint == eRobotJoint.L_THUMB_PROXIMAL
            || joint == eRobotJoint.L_INDEX_PROXIMAL
            || joint==eRobotJoint.L_MIDDLE_PROXIMAL
            || joint==eRobotJoint.L_RING_PROXIMAL
            || joint==eRobotJoint.L_LITTLE_PROXIMAL )
            return eRobotJoint.L_WRIST;

        if (joint == eRobotJoint.R_THUMB_PROXIMAL
            || joint == eRobotJoint.R_INDEX_PROXIMAL
            || joint == eRobotJoint.R_MIDDLE_PROXIMAL
            || joint == eRobotJoint.R_RING_PROXIMAL
            || joint == eRobotJoint.R_LITTLE_PROXIMAL)
            return eRobotJoint.R_WRIST;

        return (eRobotJoint)((int)joint - 1);
    }

    // map the right boundBone to these joints
    public void AddRobotJoint(eRobotJoint eJoint, cAvatarBone avatarBone)
    {
        // A null bone adds nothing. Otherwise the joint starts with a one-bone list, identity
        // rotations and zero positions, and its parent link is filled in later by SetupRobotData.
        if (avatarBone == null)
            return;

        cRobotJoint joint = new cRobotJoint();
        joint.parentBone = null;

        joint.avatarBone = new List<cAvatarBone>();
        joint.avatarBone.Add(avatarBone);

        joint.frameLocalQuaternion = Quaternion.identity;
        joint.frameGlobalQuaternion = Quaternion.identity;
        joint.frameGlobalPosition = Vector3.zero;

        joint.initialLocalQuaternion = Quaternion.identity;
        joint.initialLocalPosition = Vector3.zero;
        joint.initialGlobalQuaternion = Quaternion.identity;
        joint.initialGlobalPosition = Vector3.zero;

        joint.eulers = Vector3.zero;
        joint.bSendPos = CheckIfPosOfJoint(eJoint);

        // Throws ArgumentException if this id was already added, so each joint id may be
        // registered once per setup.
        this.mxRobotJoints.Add(eJoint, joint);
    }

    public void AddRobotJoint(eRobotJoint eJoint, cAvatarBone[] avatarBones)
    {
        // Null entries are dropped. For example, [wrist, null, null] gives a one-bone list, and an
        // array of only nulls adds no joint at all.
        if (avatarBones == null || avatarBones.Length == 0)
            return;

        int nb = 0;
        for (nb = 0; nb < avatarBones.Length; nb++)
        {
            if (avatarBones[nb] != null)
                break;
        }

        if (nb == avatarBones.Length)
            return;

        cRobotJoint joint = new cRobotJoint();
        joint.parentBone = null;

        joint.avatarBone = new List<cAvatarBone>();
        foreach (cAvatarBone cb in avatarBones)
        {
            if(cb !=null)
                joint.avatarBone.Add(cb);
        }

        joint.frameLocalQuaternion = Quaternion.identity;
        joint.frameGlobalQuaternion = Quaternion.identity;
        joint.frameGlobalPosition = Vector3.zero;

        joint.initialLocalQuaternion = Quaternion.identity;
        joint.initialLocalPosition = Vector3.zero;
        joint.initialGlobalQuaternion = Quaternion.identity;
        joint.initialGlobalPosition = Vector3.zero;

        joint.eulers = Vector3.zero;
        joint.bSendPos = CheckIfPosOfJoint(eJoint);

        this.mxRobotJoints.Add(eJoint, joint);
    }

    // calculate the elbow joint angle
    public float CalculateElbowAngle(eDeviceID elbowDevice, eDeviceID shoulderDevice)
    {
        cDeviceBone sbone = mxController.FindDeviceBone(shoulderDevice);
        cDeviceBone ebone = mxController.FindDeviceBone(elbowDevice);

        if (ebone == null || sbone == null)
        {
            return 0;
        }

        if (sbone.bone == null || ebone.bone == null)
        {
            return 0;
        }

        Vector3 v1 = sbone.bone.position - ebone.bone.position;
        Vector3 v2 = ebone.bone.right;

        v1.Normalize();
        v2.Normalize();

        Vector3 n = Vector3.Cross(v1, v2); //norm
        n.Normalize();

        // Rounding after normalization can push the dot product just past ±1, and Mathf.Acos
        // returns NaN outside that range.
        float d = Vector3.Dot(v1, v2);
        if (d > 1)
            d = 1;
        else if (d < -1)
            d = -1;

        return Mathf.Acos(d) * Mathf.Rad2Deg;
    }

    /// <summary>
    /// Order matters here. Joints must all exist before the parent links are set, and the links
    /// must exist before RecordInitialJoints takes local poses. RecordInitialJoints reads the TORSO
    /// entry with the indexer, so the chest device bone must resolve to an avatar bone or setup
    /// throws.
    /// </summary>
    public void SetupRobotData(SYVEVOController ctrl)
    {
        mxController = ctrl;
        mxRobotJoints.Clear();

        List<cAvatarBone> bones = mxController.mxBonesData;
        int count = bones.Count;

        // The avatar bone is matched by transform identity, and the first match wins. If the
        // device bone is absent, this joint is simply not added.
        cDeviceBone bn = mxController.FindDeviceBone(eDeviceID.LEFT_FOREARM);
        if (bn != null)
        {
            for (int i = 0; i < count; i++)
            {
                if (bones[i].trBone == bn.bone)
                {
                    this.AddRobotJoint(eRobotJoint.L_ELBOW, bones[i]);
                    break;
                }
            }
        }

        bn = mxController.FindDeviceBone(eDeviceID.RIGHT_FOREARM);
        if (bn != null)
        {
            for (int i = 0; i < count; i++)
            {
                if (bones[i].trBone == bn.bone)
                {
                    this.AddRobotJoint(eRobotJoint.R_ELBOW, bones[i]);
                    break;
                }
            }
        }

        bn = mxController.FindDeviceBone(eDeviceID.LEFT_ARM);
        if (bn != null)
        {
            for (int i = 0; i < count; i++)
            {
                if (bones[i].trBone == bn.bone)
                {
                    this.AddRobotJoint(eRobotJoint.L_SHOULDER, bones[i]);
                    break;
                }
            }
        }

        bn = mxController.FindDeviceBone(eDeviceID.RIGHT_ARM);
        if (bn != null)
        {
            for (int i = 0; i < count; i++)
            {
                if (bones[i].trBone == bn.bone)
                {
                    this.AddRobotJoint(eRobotJoint.R_SHOULDER, bones[i]);
                    break;
                }
            }
        }

        mxRbLeftHand = new cAvatarBone[3];
        mxRbRightHand = new cAvatarBone[3];

        bn = mxController.FindDeviceBone(eDeviceID.LEFT_WRIST);
        if (bn != null)
        {
            for (int i = 0; i < count; i++)
            {
                if (bones[i].trBone == bn.bone)
                {
                    mxRbLeftHand[0] = bones[i];
                    break;
                }
            }

            // Walks up the transform hierarchy from the wrist. Example: wrist W, parent F and
            // grandparent G, all in the bone list, gives [W, F, G]. If F is missing from the list,
            // the walk stops and leaves [W, null, null]. The loop also ends once two ancestors are
            // stored or the parent becomes null.
            if(mxRbLeftHand[0] != null)
            {
                Transform parent = mxRbLeftHand[0].trBone.parent;
                int ip = 1;

                while(parent)
                {
                    bool bFound = false;
                    for (int i = 0; i < count; i++)
                    {
                        if (bones[i].trBone == parent)
                        {
                            mxRbLeftHand[ip] = bones[i];
                            ip++;
                            bFound = true;
                            break;
                        }
                    }

                    if (!bFound || ip>2)
                        break;

                    parent = parent.parent;
                }
            }
        }

        // If no wrist bone was found, every slot is null and no L_WRIST joint is added.
        this.AddRobotJoint(eRobotJoint.L_WRIST, mxRbLeftHand);

        bn = mxController.FindDeviceBone(eDeviceID.RIGHT_WRIST);
        if (bn != null)
        {
            for (int i = 0; i < count; i++)
            {
                if (bones[i].trBone == bn.bone)
                {
                    mxRbRightHand[0] = bones[i];
                    break;
                }
            }

            if (mxRbRightHand[0] != null)
            {
                Transform parent = mxRbRightHand[0].trBone.parent;
                int ip = 1;

                while (parent)
                {
                    bool bFound = false;
                    for (int i = 0; i < count; i++)
                    {
                        if (bones[i].trBone == parent)
                        {
                            mxRbRightHand[ip] = bones[i];
                            ip++;
                            bFound = true;
                            break;
                        }
                    }

                    if (!bFound || ip > 2)
                        break;

                    parent = parent.parent;
                }
            }
        }

        this.AddRobotJoint(eRobotJoint.R_WRIST, mxRbRightHand);

        bn = mxController.FindDeviceBone(eDeviceID.CHEST);
        if (bn != null)
        {
            for (int i = 0; i < count; i++)
            {
                if (bones[i].trBone == bn.bone)
                {
                    this.AddRobotJoint(eRobotJoint.TORSO, bones[i]);
                    break;
                }
            }
        }

        // Each call adds up to three finger segments. It adds the end joint only after the third
        // segment is found.
        AddFingerRobotJoints(eDeviceID.LEFT_THUMB_0, eRobotJoint.L_THUMB_PROXIMAL);
        AddFingerRobotJoints(eDeviceID.LEFT_INDEX_0, eRobotJoint.L_INDEX_PROXIMAL);
        AddFingerRobotJoints(eDeviceID.LEFT_MIDDLE_0, eRobotJoint.L_MIDDLE_PROXIMAL);
        AddFingerRobotJoints(eDeviceID.LEFT_RING_0, eRobotJoint.L_RING_PROXIMAL);
        AddFingerRobotJoints(eDeviceID.LEFT_LITTLE_0, eRobotJoint.L_LITTLE_PROXIMAL);

        AddFingerRobotJoints(eDeviceID.RIGHT_THUMB_0, eRobotJoint.R_THUMB_PROXIMAL);
        AddFingerRobotJoints(eDeviceID.RIGHT_INDEX_0, eRobotJoint.R_INDEX_PROXIMAL);
        AddFingerRobotJoints(eDeviceID.RIGHT_MIDDLE_0, eRobotJoint.R_MIDDLE_PROXIMAL);
        AddFingerRobotJoints(eDeviceID.RIGHT_RING_0, eRobotJoint.R_RING_PROXIMAL);
        AddFingerRobotJoints(eDeviceID.RIGHT_LITTLE_0, eRobotJoint.R_LITTLE_PROXIMAL);

        // The current angles start equal to the initial ones, so the deltas start at zero.
        mxRbInitialLeftElbowAngle = CalculateElbowAngle(eDeviceID.LEFT_FOREARM, eDeviceID.LEFT_ARM);
        mxRbInitialRightElbowAngle = CalculateElbowAngle(eDeviceID.RIGHT_FOREARM,eDeviceID.RIGHT_ARM);

        mxRbCurrentLeftElbowAngle = mxRbInitialLeftElbowAngle;
        mxRbCurrentRightElbowAngle = mxRbInitialRightElbowAngle;
        mxRbLeftElbowDeltaAngle = 0;
        mxRbRightElbowDeltaAngle = 0;

        // Each parentBone is the first bone of the joint's parent. It stays null for TORSO and for
        // joints whose parent joint was not added, for example L_ELBOW when there is no
        // L_SHOULDER.
        foreach (KeyValuePair<eRobotJoint, cRobotJoint> kvp in mxRobotJoints)
        {
            eRobotJoint parent = SYVEVORobotControl.GetParentJoint(kvp.Key);
            if(parent != eRobotJoint.NONE)
            {
                cRobotJoint robotPJoint = null;
                mxRobotJoints.TryGetValue(parent, out robotPJoint);
                if (robotPJoint != null && robotPJoint.avatarBone.Count > 0)
                    kvp.Value.parentBone = robotPJoint.avatarBone[0];
            }
        }

        RecordInitialJoints();
    }

    /// <summary>
    /// Adds the same offset to both enums, which assumes the three device ids follow one another in
    /// order. Example: LEFT_INDEX_0 + 2 pairs with L_INDEX_PROXIMAL + 2, which is L_INDEX_DISTAL
    /// (16). A missing segment is skipped without stopping the later ones.
    /// </summary>
    public void AddFingerRobotJoints(eDeviceID eStartDId, eRobotJoint eStartRJId)
    {
        List<cAvatarBone> bones = mxController.mxBonesData;
        int count = bones.Count;

        for(int it = 0; it< 3; it++)
        {
            eDeviceID ed = eStartDId + it;
            eRobotJoint ed2 = eStartRJId + it;
            cDeviceBone bn = mxController.FindDeviceBone(ed);

            if (bn != null)
            {
                for (int i = 0; i < count; i++)
                {
                    if (bones[i].trBone == bn.bone)
                    {
                        this.AddRobotJoint(ed2, bones[i]);
                        Debug.Log("Add finger " + ed.ToString()+ " : " + ed2.ToString());

                        if (it == 2)
                            AddFingerEndJoint(eStartRJId, bones[i].trBone);
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Searches the list returned by GetUnusedBones rather than mxBonesData. Name matching is
    /// case-insensitive. The end joint id is the proximal id plus 3, for example L_THUMB_PROXIMAL
    /// (10) + 3 = L_THUMP_END (13).
    /// </summary>
    private void AddFingerEndJoint(eRobotJoint eStartRJId, Transform distalTr)
    {
        List<cAvatarBone> bones = mxController.GetUnusedBones();
        int count = bones.Count;
        int cntChild = distalTr.childCount;

        // For thumbs, the end joint is looked for one level deeper, under a child whose name
        // contains "_distal_joint". For other fingers, it is a direct child whose name contains
        // "_end_joint".
        if(eStartRJId == eRobotJoint.L_THUMB_PROXIMAL || eStartRJId == eRobotJoint.R_THUMB_PROXIMAL)
        {
            for(int it = 0; it<cntChild; it++)
            {
                Transform tr = distalTr.GetChild(it);
                if(tr.name.Contains("_distal_joint", System.StringComparison.OrdinalIgnoreCase))
                {
                    int cc = tr.childCount;
                    for (int i = 0; i < cc; i++)
                    {
                        Transform ctr = tr.GetChild(i);
                        if (ctr.name.Contains("_end_joint", System.StringComparison.OrdinalIgnoreCase))
                        {
                            for (int j = 0; j < count; j++)
                            {
                                if (bones[j].trBone == ctr)
                                {
                                    eRobotJoint ed2 = eStartRJId + 3;
                                    this.AddRobotJoint(ed2, bones[j]);
                                    Debug.Log("===Add finger end " + ed2.ToString() + " : " + bones[j].boneName);
                                    break;
                                }
                            }
                        }
                    }
                    // Stops after the first "_distal_joint" child, whether or not an end joint was
                    // found under it.
                    return;
                }
            }
            return;
        }
        else
        {
            for (int it = 0; it < cntChild; it++)
            {
                Transform tr = distalTr.GetChild(it);
                if (tr.name.Contains("_end_joint", System.StringComparison.OrdinalIgnoreCase))
                {
                    for (int j = 0; j < count; j++)
                    {
                        if (bones[j].trBone == tr)
                        {
                            eRobotJoint ed2 = eStartRJId + 3;
                            this.AddRobotJoint(ed2, bones[j]);
                            Debug.Log("===Add finger end " + ed2.ToString() + " : " + bones[j].boneName);
                            break;
                        }
                    }
                    return;
                }
            }
        }
    }
    #endregion BUILD_JOINT

    #region GET_JOINT_EULERS
    /// <summary>
    /// Builds the rotation matrix and derives the angles from its entries, returning them in the
    /// order (x, z, y) in degrees. Example: a 90 degree turn about Z has m01 = -1, which takes the
    /// else branch. That gives y = asin(1) = 90, x = atan2(0, 1) = 0 and z = 0, so the result is
    /// (0, 0, 90). The identity rotation gives all zeros.
    /// </summary>
    public Vector3 QuatToXZY(Quaternion q)
    {
        // Unity Quaternion to Euler cannot calculate angle greater than 90 degree
        Matrix4x4 mx = Matrix4x4.Rotate(q);
        float
        m00 = mx[0, 0], m01 = mx[0, 1], m02 = mx[0, 2],
        m10 = mx[1, 0], m11 = mx[1, 1], m12 = mx[1, 2],
        m20 = mx[2, 0], m21 = mx[2, 1], m22 = mx[2, 2];

        float
        xRad,
        yRad = Mathf.Asin(-Mathf.Clamp(m01, -1.0f, 1.0f)),
        zRad;

        // When |m01| is close to 1, the X and Z axes line up and the split between them is
        // undetermined, so Z is fixed at 0 and X takes the whole remaining rotation.
        if (Mathf.Abs(m01) < 0.9999999f)
        {
            xRad = Mathf.Atan2(m21, m11);
            zRad = Mathf.Atan2(m02, m00);
        }
        else
        {
            xRad = Mathf.Atan2(-m12, m22);
            zRad = 0;
        }

        return new Vector3(xRad, zRad, yRad) * Mathf.Rad2Deg;
    }

    #endregion GET_JOINT_EULERS

    #region RESET_JOINTS
    /// <summary>
    /// Writes the stored frame pose back onto the transforms and skips the torso. Extra bones, such
    /// as wrist ancestors, go back to their default local rotation. In normal mode, the first bone
    /// gets its parent's current rotation times frameLocalQuaternion and keeps its initial offset
    /// from the parent. A joint without a parent bone is left untouched.
    /// </summary>
    private void ResetFrameJoints()
    {
        var mastertr = this.mxRobotJoints[eRobotJoint.TORSO].avatarBone[0].trBone;

        foreach (KeyValuePair<eRobotJoint, cRobotJoint> kvp in mxRobotJoints)
        {
            if (kvp.Key == eRobotJoint.TORSO)
                continue;

            cRobotJoint joint = kvp.Value;
            int count = joint.avatarBone.Count;
            if (count == 0)
                continue;

            for (int i = 1; i < count; i++)
            {
                cAvatarBone bone = joint.avatarBone[i];
                bone.trBone.localRotation = bone.defaultQuaternion;
            }

            var tr = joint.avatarBone[0].trBone;

            // In test mode, the stored torso-relative rotation and position are mapped back
            // through the torso's current transform.
            if (bSendPosTest)
            {
                tr.rotation = mastertr.rotation * joint.frameGlobalQuaternion;
                tr.position = mastertr.TransformPoint(joint.frameGlobalPosition);
            }
            else
            {
                var parent = joint.parentBone;

                if (parent != null)
                {
                    tr.rotation = parent.trBone.rotation * joint.frameLocalQuaternion;
                    tr.position = parent.trBone.TransformPoint(joint.initialLocalPosition);
                }
            }
        }
    }

    /// <summary>
    /// InverseTransformPoint and the inverse torso rotation express each bone in the torso bone's
    /// local space. The frame fields are seeded with the initial values, so a reset before any
    /// recording restores the setup pose.
    /// </summary>
    private void RecordInitialJoints()
    {
        var mastertr = this.mxRobotJoints[eRobotJoint.TORSO].avatarBone[0].trBone;

        foreach (KeyValuePair<eRobotJoint, cRobotJoint> kvp in mxRobotJoints)
        {
            if (kvp.Key == eRobotJoint.TORSO)
                continue;

            cRobotJoint joint = kvp.Value;
            if (joint.avatarBone.Count == 0)
                continue;

            var tr = joint.avatarBone[0].trBone;

            joint.initialGlobalPosition = mastertr.InverseTransformPoint(tr.position);
            joint.initialGlobalQuaternion = Quaternion.Inverse(mastertr.rotation) * tr.rotation;

            joint.frameGlobalPosition = joint.initialGlobalPosition;
            joint.frameGlobalQuaternion = joint.initialGlobalQuaternion;

            var parnet = kvp.Value.parentBone;

            // Joints without a parent bone keep an identity frameLocalQuaternion and a zero
            // initialLocalPosition.
            if(parnet != null)
            {
                joint.initialLocalPosition = parnet.trBone.InverseTransformPoint(tr.position);
                joint.initialLocalQuaternion = Quaternion.Inverse(parnet.trBone.rotation) * tr.rotation;

                joint.frameLocalQuaternion = joint.initialLocalQuaternion;
            }
        }
    }

    /// <summary>
    /// Test mode records only the torso-relative pose. Normal mode records the rotation relative to
    /// the parent plus the torso-relative rotation and position, and skips joints without a parent
    /// bone.
    /// </summary>
    private void RecordFrameJoints()
    {
        var mastertr = this.mxRobotJoints[eRobotJoint.TORSO].avatarBone[0].trBone;

        foreach (KeyValuePair<eRobotJoint, cRobotJoint> kvp in mxRobotJoints)
        {
            if (kvp.Key == eRobotJoint.TORSO)
                continue;

            cRobotJoint joint = kvp.Value;
            if (joint.avatarBone.Count == 0)
                continue;

            var tr = joint.avatarBone[0].trBone;

            if (bSendPosTest)
            {
                joint.frameGlobalPosition = mastertr.InverseTransformPoint(tr.position);
                joint.frameGlobalQuaternion = Quaternion.Inverse(mastertr.rotation) * tr.rotation;
            }
            else
            {
                var parnet = kvp.Value.parentBone;
                if (parnet != null)
                {
                    joint.frameLocalQuaternion = Quaternion.Inverse(parnet.trBone.rotation) * tr.rotation;
                    joint.frameGlobalQuaternion = Quaternion.Inverse(mastertr.rotation) * tr.rotation;

                    joint.frameGlobalPosition= mastertr.InverseTransformPoint(tr.position);
                }
            }
        }
    }
    #endregion

    #region GET_ROBOT_CUSTOM_DATA
    /// <summary>
    /// Returns null when the joint was not added during setup.
    /// </summary>
    public cRobotJoint GetRobotJointData(eRobotJoint eJoint)
    {
        mxRobotJoints.TryGetValue(eJoint, out cRobotJoint joint);
        return joint;
    }

    /// <summary>
    /// The angle output is the stored delta for the two elbows and 0 for any other joint. When the
    /// joint is absent, it returns null with an angle of 0.
    /// </summary>
    public cRobotJoint GetRbElbowData(eRobotJoint eJoint, out float angle)
    {
        if (mxRobotJoints.TryGetValue(eJoint, out cRobotJoint joint))
        {
            if (eJoint == eRobotJoint.L_ELBOW)
            {
                angle = mxRbLeftElbowDeltaAngle;
            }
            else if (eJoint == eRobotJoint.R_ELBOW)
            {
                angle = mxRbRightElbowDeltaAngle;
            }
            else
            {
                angle = 0;
            }
            return joint;
        }

        angle = 0;
        return null;
    }
    #endregion
}
