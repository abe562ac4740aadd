/*
 * Drives an avatar's finger and wrist bones from glove input in one of two modes, and passes each
 * resulting rotation to MOXICFunction.MxCApplyUnityDeviceData under the controller's id. In the
 * OSC mode, a uOscServer receives bone messages whose rotations are cached per HumanBodyBones.
 * Before each controller update, those rotations are written onto a separate reference hand
 * hierarchy (vrmHand) and then re-expressed relative to the avatar's wrist. In the Manus mode, a
 * Manus Skeleton with hand and finger chains is built on the target avatar, and the rotations it
 * applies are read back from the avatar's bones. Start only wires listeners to the controller's
 * events; Setup, run through mxBeforeSetupAvatar, must finish its full path before
 * BeforeLateUpdate does anything.
 */
using SYVEVO;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.VisualScripting;
using UnityEngine;
using uOSC;

/// <summary>
/// handling driver gloves, e.g. Manus
/// </summary>
public class SYVEVOGlovesController : MonoBehaviour
{
    /// <summary>
    /// Source of device bones, device status, glove settings and the update events. When left
    /// unassigned, Start looks for the controller on the same GameObject.
    /// </summary>
    public SYVEVOController mxController;

    /// <summary>
    /// Default OSC port. Start overwrites it with the controller's mxGlovesPort, and UpdatePort
    /// changes it.
    /// </summary>
    public int port = 39540;
    Animator targetAvatar;
    uOscServer server;
    /// <summary>
    /// Root of the reference hand. When unassigned, Start uses the first child of this object.
    /// </summary>
    public Transform vrmHand;
    /// <summary>
    /// Reference hand bones keyed by the avatar bone they stand for. Start fills this by position
    /// in handBones, and Setup recaptures defaultRot.
    /// </summary>
    Dictionary<HumanBodyBones, HandBoneData> vrmHandMapping = new Dictionary<HumanBodyBones, HandBoneData>();

    VrmHandObjects vrmHandComponent;
    public bool debugVRMHand = false;

    /// <summary>
    /// Cache from received bone name to enum value. A name that fails to parse is stored as
    /// LastBone, so it is parsed only once and is ignored afterwards.
    /// </summary>
    Dictionary<string, HumanBodyBones> HumanBodyBonesTable = new Dictionary<string, HumanBodyBones>();
    /// <summary>
    /// Latest received position and rotation per bone. Only the rotation table is applied later.
    /// </summary>
    Dictionary<HumanBodyBones, Vector3> HumanBodyBonesPositionTable = new Dictionary<HumanBodyBones, Vector3>();
    Dictionary<HumanBodyBones, Quaternion> HumanBodyBonesRotationTable = new Dictionary<HumanBodyBones, Quaternion>();
    /// <summary>
    /// Reused scratch values for parsing. Vector3 and Quaternion are structs, so storing them in
    /// the tables copies the current values.
    /// </summary>
    Vector3 receivedPos = new Vector3();
    Quaternion receivedRot = new Quaternion();
    /// <summary>
    /// Thirty bones: fifteen left, then fifteen right, with three joints per finger in thumb,
    /// index, middle, ring, little order. Start maps reference hand transforms to this array by
    /// index, so the hierarchy must follow the same order.
    /// </summary>
    HumanBodyBones[] handBones = new HumanBodyBones[] {
        HumanBodyBones.LeftThumbProximal, 
        HumanBodyBones.LeftThumbIntermediate, 
        HumanBodyBones.LeftThumbDistal,
        HumanBodyBones.LeftIndexProximal, 
        HumanBodyBones.LeftIndexIntermediate,
        HumanBodyBones.LeftIndexDistal,
        HumanBodyBones.LeftMiddleProximal,
        HumanBodyBones.LeftMiddleIntermediate,
        HumanBodyBones.LeftMiddleDistal,
        HumanBodyBones.LeftRingProximal,
        HumanBodyBones.LeftRingIntermediate,
        HumanBodyBones.LeftRingDistal,
        HumanBodyBones.LeftLittleProximal,
        HumanBodyBones.LeftLittleIntermediate,
        HumanBodyBones.LeftLittleDistal,

        HumanBodyBones.RightThumbProximal,
        HumanBodyBones.RightThumbIntermediate,
        HumanBodyBones.RightThumbDistal,
        HumanBodyBones.RightIndexProximal,
        HumanBodyBones.RightIndexIntermediate,
        HumanBodyBones.RightIndexDistal,
        HumanBodyBones.RightMiddleProximal,
        HumanBodyBones.RightMiddleIntermediate,
        HumanBodyBones.RightMiddleDistal,
        HumanBodyBones.RightRingProximal,
        HumanBodyBones.RightRingIntermediate,
        HumanBodyBones.RightRingDistal,
        HumanBodyBones.RightLittleProximal,
        HumanBodyBones.RightLittleIntermediate,
        HumanBodyBones.RightLittleDistal
    };
    /// <summary>
    /// Reference hand bone. defaultLocalRot is captured in Start. defaultRot is captured again in
    /// Setup, after MappingHandRotation has run.
    /// </summary>
    public class HandBoneData
    {
        public Transform bone;
        public Quaternion defaultLocalRot;
        public Quaternion defaultRot;
    }
    /// <summary>
    /// Avatar bone state. For the two wrist entries, currentRot holds a world rotation; for finger
    /// entries in avatarHandData, it holds a local rotation.
    /// </summary>
    public class HandBoneTransformData
    {
        public Transform bone;
        public Quaternion defaultLocalRot;
        public Quaternion defaultRot;
        public Quaternion currentRot;
    }

    /// <summary>
    /// Avatar finger bones, filled in Setup only for bones whose device bone has a transform.
    /// </summary>
    Dictionary<HumanBodyBones, HandBoneTransformData> avatarHandData = new Dictionary<HumanBodyBones, HandBoneTransformData>();
    HandBoneTransformData avatarRightHandData;
    HandBoneTransformData avatarLeftHandData;

    /// <summary>
    /// World rotation of each avatar wrist when Setup ran, or identity if that wrist had no
    /// transform. Used as the wrist baseline in the OSC path.
    /// </summary>
    Quaternion leftInitRotation = Quaternion.identity;
    Quaternion rightInitRotation = Quaternion.identity;

    /// <summary>
    /// Set only at the end of a full Setup. BeforeLateUpdate returns immediately until it is true.
    /// </summary>
    bool isAvatarVaild = false;

    /// <summary>
    /// Last rotation computed per finger device id. It is not cleared by Setup, so old entries
    /// persist.
    /// </summary>
    Dictionary<eDeviceID, Quaternion> resultHandRotation = new Dictionary<eDeviceID, Quaternion>();
    //manus

    bool bUseManus = false;
    /// <summary>
    /// True only for MANUS_HAND, where Manus also drives the wrist. Otherwise only the fingers are
    /// taken and the wrist is restored from currentRot.
    /// </summary>
    bool bEnableManusHand = true;
    Manus.Skeletons.Skeleton manusSkeleton = null;
    
    /// <summary>
    /// Set by every EnableManusSkeleton call. The next OnManusDataApplyed then captures the wrist
    /// local rotations as the new baseline.
    /// </summary>
    bool bManusFirstUpdate = false;
    /// <summary>
    /// Init holds the wrist local rotation at the baseline. Delta = Inverse(init) * current local
    /// rotation, i.e. the wrist motion since then.
    /// </summary>
    Quaternion manusRightHandInitQ = Quaternion.identity;
    Quaternion manusRightHandDeltaQ = Quaternion.identity;
    Quaternion manusLeftHandInitQ = Quaternion.identity;
    Quaternion manusLeftHandDeltaQ = Quaternion.identity;
    /// <summary>
    /// Returns the index of the first Manus skeleton node whose unityTransform is tr, or -1 if
    /// there is none or the list is empty. The chains use this index as the node id. manusSkeleton
    /// must already be set.
    /// </summary>
    public int GetSkeletonNodeId(Transform tr)
    {
        List<Manus.Skeletons.Node> nodes = manusSkeleton.skeletonData.nodes;
        if (nodes == null || nodes.Count == 0)
        {
            return -1;
        }
        int node_id = -1;
        for (int i =0; i < nodes.Count; i++)
        {
            if(nodes[i].unityTransform == tr)
            {
                node_id = i;
                break;
            }
        }
        return node_id;
    }
    /// <summary>
    /// Shared four-float buffer, reused for every native call and filled in w, x, y, z order.
    /// </summary>
    float[] tempRotationBuffer = new float[4];
    /// <summary>
    /// Called by the Manus skeleton after it has applied data to the avatar's bones. It updates the
    /// wrist baseline and delta (or undoes the wrist change), then snapshots every finger's local
    /// rotation into currentRot so BeforeLateUpdate can write it back.
    /// </summary>
    public void OnManusDataApplyed()
    {
        if (!mxController) return;
        // Does nothing while the controller's device status is below 21.
        if (mxController.GetCurrentDeviceStatus() < 21) return;
        
        // The first call after an enable records the current wrist local rotations as the
        // baseline.
        if(bManusFirstUpdate)
        {
            if (avatarRightHandData != null && avatarRightHandData.bone != null)
            {
                manusRightHandInitQ = avatarRightHandData.bone.localRotation;
            }

            if (avatarLeftHandData != null && avatarLeftHandData.bone != null)
            {
                manusLeftHandInitQ = avatarLeftHandData.bone.localRotation;
            }
            bManusFirstUpdate = false;
        }

        // Example: with an identity baseline and a wrist now turned 30° about Y, the delta is that
        // same 30° turn.
        if (bEnableManusHand)
        {
            if (avatarRightHandData != null && avatarRightHandData.bone != null)
            {
                manusRightHandDeltaQ = Quaternion.Inverse(manusRightHandInitQ) * avatarRightHandData.bone.localRotation;
            }

            if(avatarLeftHandData != null && avatarLeftHandData.bone != null)
            {
                manusLeftHandDeltaQ = Quaternion.Inverse(manusLeftHandInitQ) * avatarLeftHandData.bone.localRotation;
            }
        }
        else
        {
            // In finger-only mode, the wrist goes back to the world rotation recorded by
            // OnBonesUpdated, which undoes whatever Manus wrote to it.
            if (avatarRightHandData != null && avatarRightHandData.bone != null)
            {
                avatarRightHandData.bone.rotation = avatarRightHandData.currentRot;
            }

            if (avatarLeftHandData != null && avatarLeftHandData.bone != null)
            {
                avatarLeftHandData.bone.rotation = avatarLeftHandData.currentRot;
            }
        }

        // Fingers missing from avatarHandData keep no snapshot.
        foreach (HumanBodyBones boneType in handBones)
        {
            if (avatarHandData.ContainsKey(boneType))
            {
                HandBoneTransformData abt = avatarHandData[boneType];
                abt.currentRot = abt.bone.localRotation;
            }
        }
    }

    /// <summary>
    /// Rebuilds the Manus skeleton data on the target avatar: one hand chain per wrist that
    /// resolves to a node, plus one chain per finger whose three joints all resolve. The avatar
    /// object is kept inactive while this happens and is reactivated on both later exit paths. The
    /// skeleton is left disabled; BeforeLateUpdate enables it.
    /// </summary>
    public void InitManusSkeleton()
    {
        if (!mxController) return;
        if (!mxController.mxTargetAvatar) return;

        // Only logs the connection state. The build continues either way.
        if (Manus.ManusManager.communicationHub?.currentState == Manus.CommunicationHub.State.Connected)
        {
            Debug.Log("manus is connected");
        }
        else
        {
            Debug.Log("manus is not connected");
        }

        GameObject root_go = mxController.mxTargetAvatar.gameObject;

        manusSkeleton = root_go.GetComponent<Manus.Skeletons.Skeleton>();
        root_go.SetActive(false);

        if (manusSkeleton == null)
        {
            manusSkeleton = root_go.AddComponent<Manus.Skeletons.Skeleton>();
        }

        // SetupNodes runs before any GetSkeletonNodeId lookup, because those lookups search
        // skeletonData.nodes.
        manusSkeleton.ResetSkeletonData();

        cDeviceBone left_hand_d_bone = mxController.FindDeviceBone(eDeviceID.DT_LeftHand) as cDeviceBone;
        cDeviceBone right_hand_d_bone = mxController.FindDeviceBone(eDeviceID.DT_RightHand) as cDeviceBone;

        // With neither wrist available, no chains are built and the skeleton keeps its reset data.
        if (left_hand_d_bone == null && right_hand_d_bone == null)
        {
            root_go.SetActive(true);
            return;
        }

        manusSkeleton.skeletonData.type = Manus.CoreSDK.SkeletonType.Hand;
        manusSkeleton.skeletonData.settings.scaleToTarget = false;
        manusSkeleton.skeletonData.settings.useEndPointApproximations = true;
        manusSkeleton.skeletonData.settings.targetType = Manus.CoreSDK.SkeletonTargetType.UserIndexData;
        manusSkeleton.skeletonData.settings.skeletonTargetUserIndexData.userIndex = (uint)mxController.mxGlovesID;
        manusSkeleton.SetupNodes();
        manusSkeleton.onDataApplied = OnManusDataApplyed;

        // Chain ids start at 1 and advance once per added chain. Example: with both hands and all
        // fingers, left hand = 1, its fingers = 2–6, right hand = 7, its fingers = 8–12.
        uint chainId = 1;
        int left_hand_id = -1;
        int left_hand_chain_id = -1;
        int right_hand_id = -1;
        int right_hand_chain_id = -1;
        // Offset from the side's ThumbFirst device id. It advances by 3 per finger, so finger i
        // starts at ThumbFirst + 3i, with three consecutive ids per finger.
        int pt = 0;

        cDeviceBone tempD = null;
        cDeviceBone chainParent = null;

        List<int> chainNodes = new List<int>();
        chainNodes.Clear();
        pt = 0;

        Manus.Skeletons.Chain leftHand = null;
        Manus.CoreSDK.HandMotion handMotion = Manus.CoreSDK.HandMotion.None;
        // The wrist is driven by IMU motion only in MANUS_HAND mode.
        if(bEnableManusHand) handMotion = Manus.CoreSDK.HandMotion.IMU;

        if (left_hand_d_bone != null)
        {
            left_hand_id = GetSkeletonNodeId(left_hand_d_bone.bone);
            if (left_hand_id > -1)
            {
                Manus.Skeletons.Chain item = new Manus.Skeletons.Chain();
                item.type = Manus.CoreSDK.ChainType.Hand;
                item.dataSide = Manus.CoreSDK.Side.Left;
                item.appliedDataType = Manus.CoreSDK.ChainType.Hand;
                item.nodeIds.Add((uint)left_hand_id);
                item.settings.hand.handMotion = handMotion;
                // Preset finger chain ids. Each is replaced by the real id when that finger's
                // chain is created; a skipped finger keeps its preset.
                item.settings.hand.fingerChainIds = new int[5];
                item.settings.hand.fingerChainIds[0] = 3;
                item.settings.hand.fingerChainIds[1] = 4;
                item.settings.hand.fingerChainIds[2] = 5;
                item.settings.hand.fingerChainIds[3] = 6;
                item.settings.hand.fingerChainIds[4] = 7;
                item.id = chainId;
                left_hand_chain_id = (int)chainId;
                manusSkeleton.skeletonData.chains.Add(item);

                leftHand = item;

                ++chainId;
            }

            if(left_hand_chain_id > -1 && leftHand != null)
            {
                for (int i = 0; i < 5; ++i)
                {
                    tempD = mxController.FindDeviceBone((eDeviceID)((int)eDeviceID.DT_LeftThumbFirst + pt)) as cDeviceBone;

                    // A finger whose first device bone is missing is skipped, but pt still
                    // advances so the next finger's ids stay aligned.
                    if (tempD == null || tempD.bone == null) { pt += 3; continue; }
                    chainNodes.Clear();

                    chainParent = tempD;
                    // Walks up to three joints and appends each one's node id. If a joint has no
                    // node, chainParent stays the same, the remaining iterations fail the same
                    // way, and the finger ends with fewer than three nodes. left_hand_id is reused
                    // here as scratch.
                    for (int j = 1; j < 4; ++j)
                    {
                        
                        if (chainParent != null && chainParent.bone != null)
                        {
                            left_hand_id = GetSkeletonNodeId(chainParent.bone);
                            if (left_hand_id >= 0)
                            {
                                chainNodes.Add(left_hand_id);
                                chainParent = mxController.FindDeviceBone((eDeviceID)((int)eDeviceID.DT_LeftThumbFirst + pt + j)) as cDeviceBone;
                            }
                        }
                    }

                    pt += 3;

                    // Only a finger with three resolved joints gets a chain. Its type is
                    // FingerThumb offset by the finger index i.
                    if (chainNodes.Count >= 3)
                    {
                        Manus.Skeletons.Chain ck = new Manus.Skeletons.Chain();
                        ck.type = (Manus.CoreSDK.ChainType)((int)Manus.CoreSDK.ChainType.FingerThumb + i);
                        ck.dataSide = Manus.CoreSDK.Side.Left;
                        ck.appliedDataType = ck.type;
                        for (int j = 0; j < 3; ++j)
                        {
                            ck.nodeIds.Add((uint)chainNodes[j]);
                        }

                        ck.id = chainId;
                        ck.settings.finger.handChainId = left_hand_chain_id;

                        manusSkeleton.skeletonData.chains.Add(ck);

                        leftHand.settings.hand.fingerChainIds[i] = (int)chainId;

                        ++chainId;
                    }
                }
            }
        }


        // From here, leftHand refers to the right hand chain. The right finger loop records its
        // finger chain ids into it.
        leftHand = null;
        if (right_hand_d_bone != null)
        {
            right_hand_id = GetSkeletonNodeId(right_hand_d_bone.bone);
            if (right_hand_id > -1)
            {
                Manus.Skeletons.Chain item = new Manus.Skeletons.Chain();
                item.type = Manus.CoreSDK.ChainType.Hand;
                item.dataSide = Manus.CoreSDK.Side.Right;
                item.appliedDataType = Manus.CoreSDK.ChainType.Hand;
                item.nodeIds.Add((uint)right_hand_id);
                item.settings.hand.handMotion = handMotion;
                item.settings.hand.fingerChainIds = new int[5];
                item.settings.hand.fingerChainIds[0] = 3;
                item.settings.hand.fingerChainIds[1] = 4;
                item.settings.hand.fingerChainIds[2] = 5;
                item.settings.hand.fingerChainIds[3] = 6;
                item.settings.hand.fingerChainIds[4] = 7;
                item.id = chainId;
                right_hand_chain_id = (int)chainId;
                manusSkeleton.skeletonData.chains.Add(item);

                leftHand = item;

                ++chainId;
            }
        }

        // Runs only when the right hand chain was created, so leftHand is set for the id write
        // below. Otherwise it mirrors the left finger loop, starting from DT_RightThumbFirst.
        if (right_hand_chain_id > -1)
        {
            pt = 0;
            for (int i = 0; i < 5; ++i)
            {
                tempD = mxController.FindDeviceBone((eDeviceID)((int)eDeviceID.DT_RightThumbFirst + pt)) as cDeviceBone;

                if (tempD == null || tempD.bone == null) { pt += 3; continue; }
                chainNodes.Clear();

                chainParent = tempD;
                for (int j = 1; j < 4; ++j)
                {
                    
                    if (chainParent != null && chainParent.bone != null)
                    {
                        right_hand_id = GetSkeletonNodeId(chainParent.bone);
                        if (right_hand_id >= 0)
                        {
                            chainNodes.Add(right_hand_id);
                            chainParent = mxController.FindDeviceBone((eDeviceID)((int)eDeviceID.DT_RightThumbFirst + pt + j)) as cDeviceBone;
                        }
                    }
                }

                pt += 3;

                if (chainNodes.Count >= 3)
                {
                    Manus.Skeletons.Chain ck = new Manus.Skeletons.Chain();
                    ck.type = (Manus.CoreSDK.ChainType)((int)Manus.CoreSDK.ChainType.FingerThumb + i);
                    ck.dataSide = Manus.CoreSDK.Side.Right;
                    ck.appliedDataType = ck.type;
                    for (int j = 0; j < 3; ++j)
                    {
                        ck.nodeIds.Add((uint)chainNodes[j]);
                    }

                    ck.id = chainId;
                    ck.settings.finger.handChainId = right_hand_chain_id;

                    manusSkeleton.skeletonData.chains.Add(ck);

                    leftHand.settings.hand.fingerChainIds[i] = (int)chainId;

                    ++chainId;
                }
            }
        }


        root_go.SetActive(true);
        // The skeleton stays off until BeforeLateUpdate sees the valid state and enables it.
        manusSkeleton.enabled = false;
    }
    /// <summary>
    /// Also resets bManusFirstUpdate when disabling or when no skeleton exists, so the next applied
    /// frame always takes a fresh wrist baseline.
    /// </summary>
    public void EnableManusSkeleton(bool bEnable)
    {
        if(manusSkeleton != null)
        {
            manusSkeleton.enabled = bEnable;
        }
        bManusFirstUpdate = true;
    }

    // Start is called before the first frame update
    void Start()
    {
        // Missing references fall back to this GameObject's components or hierarchy.
        if(!mxController)
        {
            mxController = this.GetComponent<SYVEVOController>();
        }

        if (vrmHand == null)
        {
            vrmHand = transform.GetChild(0);
        }

        if (vrmHand != null)
        {
            vrmHandComponent = vrmHand.GetComponent<VrmHandObjects>();
        }
        // Collects the descendants of each direct child of vrmHand, depth-first; the direct
        // children themselves are not included. They are mapped to handBones by position until all
        // 30 are filled. Example: a child with 15 descendant joints in thumb-to-little order fills
        // indices 0–14, the left hand.
        vrmHandMapping.Clear();
        List<Transform> childTrans = new List<Transform>();
        foreach (Transform child in vrmHand)
        {
            childTrans.AddRange(GetAllChild(child));
        }
        for(int i = 0; i < childTrans.Count; i++)
        {
            if(i >= handBones.Length)
            {
                break;
            }
            HandBoneData dataItem = new HandBoneData();
            dataItem.bone = childTrans[i];
            dataItem.defaultLocalRot = childTrans[i].localRotation;
            dataItem.defaultRot = childTrans[i].rotation;

            vrmHandMapping.Add(handBones[i], dataItem);
        }

        // The server is reused or added, then kept disabled until Setup chooses a mode.
        server = this.GetComponent<uOscServer>();
        if(server == null)
        {
            server = this.gameObject.AddComponent<uOscServer>();
        }

        server.enabled = false;
        if (mxController)
        {
            port = mxController.mxGlovesPort;
        }
        server.port = port;

        server.onDataReceived.AddListener(OnDataReceived);

        server.onServerStarted.AddListener((status)=> { Debug.Log("Server Start "+status); });
        server.onServerStopped.AddListener((status) => { Debug.Log("Server Stop " + status); });

        // Setup runs before each avatar setup, BeforeLateUpdate before each controller update, and
        // OnBonesUpdated after the bones are updated.
        if(mxController)
        {

            mxController.mxBeforeUpdate.AddListener(BeforeLateUpdate);
            mxController.mxBeforeSetupAvatar.AddListener(BeforeSetupAvatar);
            mxController.mxResetAvatarEvent.AddListener(OnResetAvatarPose);
            mxController.mxAfterUpdateBones.AddListener(OnBonesUpdated);
        }
    }

    /// <summary>
    /// Rebuilds all per-avatar state and chooses between the OSC and Manus paths. If gloves are
    /// off, the component, the server and the skeleton are all disabled.
    /// </summary>
    public void Setup()
    {
        isAvatarVaild = false;

        if (mxController == null || !mxController.mxBeUseGloves)
        {
            this.enabled = false;
            server.enabled = false;
            EnableManusSkeleton(false);
            return;
        }

        
        server.port = mxController.mxGlovesPort;
        if(!this.enabled)
        {
            this.enabled = false;
            server.enabled = false;
        }

        // Either Manus type turns the OSC server off; any other glove type turns it on.
        bUseManus = (mxController.mxGlovesType == SYVEVOController.eGlovesControllType.MANUS || mxController.mxGlovesType == SYVEVOController.eGlovesControllType.MANUS_HAND);
        if (bUseManus)
        {
            bEnableManusHand = false;
            if(mxController.mxGlovesType == SYVEVOController.eGlovesControllType.MANUS_HAND)
            {
                bEnableManusHand = true;
            }
            InitManusSkeleton();
            server.enabled = false;
        }
        else
        {
            server.enabled = true;
        }

        // The wrist data objects are kept, but their bone references are cleared until the lookups
        // below set them again.
        avatarHandData.Clear();

        if(avatarLeftHandData != null)
        {
            avatarLeftHandData.bone = null;
        }
        if(avatarRightHandData != null)
        {
            avatarRightHandData.bone = null;
        }

        if (mxController.mxTargetAvatar)
        {
            cDeviceBone left_hand_d_bone = mxController.FindDeviceBone(eDeviceID.DT_LeftHand) as cDeviceBone;
            cDeviceBone right_hand_d_bone = mxController.FindDeviceBone(eDeviceID.DT_RightHand) as cDeviceBone;

            // Both wrist device bones must exist, or Setup returns with isAvatarVaild still false
            // and glove processing stays off.
            if(left_hand_d_bone == null || right_hand_d_bone == null) return; 

            if (left_hand_d_bone.bone != null)
            {
                leftInitRotation = left_hand_d_bone.bone.rotation;

                if (avatarLeftHandData == null)
                {
                    avatarLeftHandData = new HandBoneTransformData();
                }
                avatarLeftHandData.bone = left_hand_d_bone.bone;
                avatarLeftHandData.defaultLocalRot = left_hand_d_bone.bone.localRotation;
                avatarLeftHandData.defaultRot = left_hand_d_bone.bone.rotation;
                // For the wrists, currentRot starts as the world rotation, which is the same value
                // the OSC path later uses as InitRotation.
                avatarLeftHandData.currentRot = avatarLeftHandData.defaultRot;
            }
            else
            {
                leftInitRotation = Quaternion.identity;
            }
            if(right_hand_d_bone.bone != null)
            {
                rightInitRotation = right_hand_d_bone.bone.rotation;

                if (avatarRightHandData == null)
                {
                    avatarRightHandData = new HandBoneTransformData();
                }
                avatarRightHandData.bone = right_hand_d_bone.bone;
                avatarRightHandData.defaultLocalRot = right_hand_d_bone.bone.localRotation;
                avatarRightHandData.defaultRot = right_hand_d_bone.bone.rotation;
                avatarRightHandData.currentRot = avatarRightHandData.defaultRot;
            }
            else
            {
                rightInitRotation = Quaternion.identity;
            }

            // Every bone in handBones must have been mapped in Start, because the indexer here has
            // no fallback. Avatar fingers without a transform are left out of avatarHandData.
            foreach (HumanBodyBones hBone in handBones)
            {
                //reset hand bone to default value
                vrmHandMapping[hBone].bone.localRotation = vrmHandMapping[hBone].defaultLocalRot;

                Transform tfbone = mxController.FindDeviceBone(MOXICFunction.HUMAN_BONE_TO_SYVEVO_DEVICE[hBone]).bone;
                if (tfbone == null) continue;

                if (!avatarHandData.ContainsKey(hBone))
                {
                    avatarHandData.Add(hBone, new HandBoneTransformData());
                }

                avatarHandData[hBone].bone = tfbone;
                avatarHandData[hBone].defaultRot = tfbone.rotation;
                avatarHandData[hBone].defaultLocalRot = tfbone.localRotation;
                // For fingers, currentRot starts as the local default. That is the value
                // BeforeLateUpdate writes back in the Manus path.
                avatarHandData[hBone].currentRot = avatarHandData[hBone].defaultLocalRot;

            }

            // After MappingHandRotation runs for each side, defaultRot is recaptured, so OSC
            // deltas are measured from the pose that call leaves.
            vrmHandComponent.MappingHandRotation(false,mxController.RightFingerDiection, mxController.RightThumbDiection);
            vrmHandComponent.MappingHandRotation(true, mxController.LeftFingerDiection, mxController.LeftThumbDiection);

            foreach (HumanBodyBones hBone in handBones)
            {
                vrmHandMapping[hBone].defaultRot = vrmHandMapping[hBone].bone.rotation;
            }
        }

        isAvatarVaild = true;
    }

    /// <summary>
    /// Pre-order depth-first list: each child, followed by its whole subtree. Example: for
    /// parent→A→B→C, the result is [A, B, C].
    /// </summary>
    List<Transform> GetAllChild(Transform parent)
    {
        List<Transform> allChild = new List<Transform>();
        foreach (Transform child in parent)
        {
            allChild.Add(child);
            allChild.AddRange(GetAllChild(child));
        }
        return allChild;
    }
    void OnDataReceived(Message message)
    {
        ProcessMessage(ref message);
    }

    void ProcessMessage(ref Message message)
    {
        // Handles only this address, whose payload must be a name followed by seven floats:
        // position x, y, z and rotation x, y, z, w. Messages with other types are ignored.
        if (message.address == "/VMC/Ext/Bone/Pos")
        {
            
            if (message.values[0] is string && message.values[1] is float && message.values[2] is float && message.values[3] is float && message.values[4] is float && message.values[5] is float && message.values[6] is float && message.values[7] is float)
            {
                var boneName = (string)message.values[0];

                receivedPos.x = (float)message.values[1];
                receivedPos.y = (float)message.values[2];
                receivedPos.z = (float)message.values[3];
                receivedRot.x = (float)message.values[4];
                receivedRot.y = (float)message.values[5];
                receivedRot.z = (float)message.values[6];
                receivedRot.w = (float)message.values[7];

                HumanBodyBones bone;
                // Only known bones are stored. Each message overwrites the previous value for that
                // bone.
                if (HumanBodyBonesTryParse(ref boneName, out bone))
                {
                    // save table
                    if (HumanBodyBonesPositionTable.ContainsKey(bone)) HumanBodyBonesPositionTable[bone] = receivedPos;
                    else HumanBodyBonesPositionTable.Add(bone, receivedPos);
                    if (HumanBodyBonesRotationTable.ContainsKey(bone)) HumanBodyBonesRotationTable[bone] = receivedRot;
                    else HumanBodyBonesRotationTable.Add(bone, receivedRot);
                }
            }
        }
    }

    /// <summary>
    /// Returns false for unknown names and for LastBone. Example: "LeftIndexProximal" is parsed
    /// once and then found in the cache; "foo" is cached as LastBone and keeps returning false.
    /// </summary>
    bool HumanBodyBonesTryParse(ref string boneName, out HumanBodyBones bone)
    {
        if (HumanBodyBonesTable.ContainsKey(boneName))
        {
            bone = HumanBodyBonesTable[boneName];
            if (bone == HumanBodyBones.LastBone) return false;
            else return true;
        }
        else
        {
            bool parseResult = EnumTryParse(boneName, out bone);
            if (parseResult == false) bone = HumanBodyBones.LastBone;
            HumanBodyBonesTable.Add(boneName, bone);
            return parseResult;
        }
    }

    /// <summary>
    /// Enum.Parse with ignoreCase true, so "leftindexproximal" also matches. Any exception becomes
    /// false with a default result.
    /// </summary>
    static bool EnumTryParse<T>(string value, out T result) where T : struct
    {
        try
        {
            result = (T)Enum.Parse(typeof(T), value, true);
            return true;
        }
        catch
        {
            result = default(T);
            return false;
        }
    }

    /// <summary>
    /// Iterates every name seen so far. Names cached as LastBone are dropped in BoneSynchronize,
    /// and a bone is applied only once both its position and rotation have arrived.
    /// </summary>
    void BoneSynchronizeByTable()
    {
        foreach (var pair in HumanBodyBonesTable)
        {
            if (HumanBodyBonesPositionTable.ContainsKey(pair.Value) && HumanBodyBonesRotationTable.ContainsKey(pair.Value))
            {
                BoneSynchronize(pair.Value, HumanBodyBonesPositionTable[pair.Value], HumanBodyBonesRotationTable[pair.Value]);
            }
        }
    }

    /// <summary>
    /// Applies only the rotation, as the local rotation of the mapped reference hand bone. The
    /// position is unused, and bones outside the mapping are ignored.
    /// </summary>
    void BoneSynchronize(HumanBodyBones bone, Vector3 pos, Quaternion rot)
    {
        if (bone == HumanBodyBones.LastBone) return;
        HandBoneData handbone;

        if(vrmHandMapping.TryGetValue(bone, out handbone))
        {
            if (handbone == null) return;
            handbone.bone.localRotation = rot;
        }
    }

    /// <summary>
    /// Turns the Manus skeleton off and sets each finger's currentRot back to its default local
    /// rotation, so the next Manus update writes the default finger pose. The wrist currentRot is
    /// not changed.
    /// </summary>
    public void OnResetAvatarPose()
    {
        EnableManusSkeleton(false);

        foreach (HumanBodyBones hBone in handBones)
        {
            if (avatarHandData.ContainsKey(hBone))
            {
                HandBoneTransformData tempHBone = avatarHandData[hBone];
                tempHBone.currentRot = tempHBone.defaultLocalRot;
            }
        }
    }

    /// <summary>
    /// Records the wrists' world rotation after the controller has updated them. This is the wrist
    /// reference used by both paths.
    /// </summary>
    public void OnBonesUpdated()
    {
        if (avatarRightHandData != null && avatarRightHandData.bone != null)
        {
            avatarRightHandData.currentRot = avatarRightHandData.bone.rotation;
        }

        if (avatarLeftHandData != null && avatarLeftHandData.bone != null)
        {
            avatarLeftHandData.currentRot = avatarLeftHandData.bone.rotation;
        }
    }

    private void BeforeSetupAvatar()
    {
        Setup();
    }

    /// <summary>
    /// Per-frame work before the controller update. It writes glove rotations onto the avatar and
    /// sends them to the native layer. The Manus path needs the device status to equal 21 exactly,
    /// while OnManusDataApplyed accepts any status of 21 or more.
    /// </summary>
    private void BeforeLateUpdate()
    {
        if (!isAvatarVaild) return;

        if (mxController == null || !mxController.mxBeUseGloves)
        {
            return;
        }

        if (bUseManus)
        {
            if (mxController.GetCurrentDeviceStatus() != 21) return;

            if (!manusSkeleton) return;

            // The first enable also sets bManusFirstUpdate, so the wrist baseline is taken from
            // the first applied frame.
            if (!manusSkeleton.enabled)
            {
                EnableManusSkeleton(true);
            }

            Transform temp_hand;
            Transform tempT=null;
            Transform tempT2=null;
            Quaternion tempQ;

            if (avatarLeftHandData != null && avatarLeftHandData.bone != null)
            {
                tempT = avatarLeftHandData.bone;
                if (bEnableManusHand)
                {
                    // With the default local rotation, diffQ works out to the parent's world
                    // change since Setup. Applying the delta and then removing diffQ leaves the
                    // wrist at defaultRot * manusLeftHandDeltaQ in world space whatever the parent
                    // did. Example: with an unmoved parent, diffQ is identity.
                    avatarLeftHandData.bone.localRotation = avatarLeftHandData.defaultLocalRot;
                    Quaternion diffQ = avatarLeftHandData.bone.rotation * Quaternion.Inverse(avatarLeftHandData.defaultRot);
                    avatarLeftHandData.bone.localRotation = avatarLeftHandData.defaultLocalRot * manusLeftHandDeltaQ;
                    avatarLeftHandData.bone.rotation = Quaternion.Inverse(diffQ) * avatarLeftHandData.bone.rotation;


                    // The world change from the default pose, sent under device index 32 for the
                    // left wrist.
                    Quaternion resultQ = avatarLeftHandData.bone.rotation * Quaternion.Inverse(avatarLeftHandData.defaultRot);
                    SYVEVOUtilities.UnityRotationToSYVEVO(resultQ, tempRotationBuffer);

                    tempRotationBuffer[0] = resultQ.w;
                    tempRotationBuffer[1] = resultQ.x;
                    tempRotationBuffer[2] = resultQ.y;
                    tempRotationBuffer[3] = resultQ.z;

                    MOXICFunction.MxCApplyUnityDeviceData(mxController.GetSyvevoID(), 32, tempRotationBuffer);
                }
                else
                {
                    // Finger-only mode keeps the avatar's own wrist rotation.
                    avatarLeftHandData.bone.rotation = avatarLeftHandData.currentRot;
                }
            }

            if (avatarRightHandData != null && avatarRightHandData.bone != null)
            {
                tempT2 = avatarRightHandData.bone;
                if (bEnableManusHand)
                {
                    avatarRightHandData.bone.localRotation = avatarRightHandData.defaultLocalRot;
                    Quaternion diffQ = avatarRightHandData.bone.rotation * Quaternion.Inverse(avatarRightHandData.defaultRot);
                    avatarRightHandData.bone.localRotation = avatarRightHandData.defaultLocalRot * manusRightHandDeltaQ;
                    avatarRightHandData.bone.rotation = Quaternion.Inverse(diffQ) * avatarRightHandData.bone.rotation;

                    // Same steps as the left wrist; the result is sent under device index 33.
                    // Wrist results are not stored in resultHandRotation.
                    Quaternion resultQ = avatarRightHandData.bone.rotation * Quaternion.Inverse(avatarRightHandData.defaultRot);



                    SYVEVOUtilities.UnityRotationToSYVEVO(resultQ, tempRotationBuffer);

                    tempRotationBuffer[0] = resultQ.w;
                    tempRotationBuffer[1] = resultQ.x;
                    tempRotationBuffer[2] = resultQ.y;
                    tempRotationBuffer[3] = resultQ.z;


                    MOXICFunction.MxCApplyUnityDeviceData(mxController.GetSyvevoID(), 33, tempRotationBuffer);
                }
                else
                {
                    avatarRightHandData.bone.rotation = avatarRightHandData.currentRot;
                }
            }

            // Fingers on a side whose wrist has no transform are skipped. Each finger gets its
            // Manus snapshot written back as its local rotation, and its world change from the
            // default is stored and sent.
            foreach (HumanBodyBones hBone in handBones)
            {
                if (hBone >= HumanBodyBones.LeftThumbProximal && hBone <= HumanBodyBones.LeftLittleDistal)
                {
                    temp_hand = tempT;
                }
                else
                {
                    temp_hand = tempT2;
                }

                if (temp_hand == null) continue;

                if (avatarHandData.ContainsKey(hBone))
                {
                    HandBoneTransformData tempHBone = avatarHandData[hBone];
                    if (tempHBone.bone == null) continue;

                    eDeviceID targetDeviceID = MOXICFunction.HUMAN_BONE_TO_SYVEVO_DEVICE[hBone];

                    tempHBone.bone.localRotation = tempHBone.currentRot;

                    // Example: a finger whose world rotation still equals its default gives
                    // identity.
                    tempQ = tempHBone.bone.rotation * Quaternion.Inverse(tempHBone.defaultRot);

                    if (resultHandRotation.ContainsKey(targetDeviceID))
                    {
                        resultHandRotation[targetDeviceID] = tempQ;
                    }
                    else
                    {
                        resultHandRotation.Add(targetDeviceID, tempQ);
                    }

                    SYVEVOUtilities.UnityRotationToSYVEVO(tempQ, tempRotationBuffer);

                    tempRotationBuffer[0] = tempQ.w;
                    tempRotationBuffer[1] = tempQ.x;
                    tempRotationBuffer[2] = tempQ.y;
                    tempRotationBuffer[3] = tempQ.z;

                    MOXICFunction.MxCApplyUnityDeviceData(mxController.GetSyvevoID(), (int)targetDeviceID, tempRotationBuffer);
                }
            }
        }
        else
        {
            // The OSC path needs a mapped reference hand and status 21. It poses the reference
            // hand from the cached messages before reading it.
            if (vrmHandMapping.Count < 1) return;

            if (mxController.GetCurrentDeviceStatus() != 21) return;

            BoneSynchronizeByTable();


            Quaternion AvatarHand;

            foreach (HumanBodyBones hBone in handBones)
            {
                Quaternion InitRotation;
                if (hBone >= HumanBodyBones.LeftThumbProximal && hBone <= HumanBodyBones.LeftLittleDistal)
                {
                    InitRotation = leftInitRotation;
                    if(avatarLeftHandData == null || avatarLeftHandData.bone == null)
                    {
                        continue;
                    }
                    AvatarHand = avatarLeftHandData.currentRot;
                    
                }
                else
                {
                    InitRotation = rightInitRotation;
                    if (avatarRightHandData == null || avatarRightHandData.bone == null)
                    {
                        continue;
                    }
                    AvatarHand = avatarRightHandData.currentRot;
                }

                // only Rotation
                eDeviceID targetDeviceID;

                targetDeviceID = MOXICFunction.HUMAN_BONE_TO_SYVEVO_DEVICE[hBone];
                Transform boneTransform = mxController.FindDeviceBone(targetDeviceID).bone;

                HandBoneData handbone = vrmHandMapping[hBone];

                // The wrist's world change since Setup (currentRot relative to InitRotation) is
                // applied after the reference bone's world change from its default. Example: with
                // the wrist unmoved since Setup, resultQ is just the reference bone's change.
                Quaternion resultQ =
                    AvatarHand
                    * Quaternion.Inverse(InitRotation)
                    * handbone.bone.rotation * Quaternion.Inverse(handbone.defaultRot);

                // Kept for TryGetFingerQuaternion.
                if(resultHandRotation.ContainsKey(targetDeviceID))
                {
                    resultHandRotation[targetDeviceID] = resultQ;
                }
                else
                {
                    resultHandRotation.Add(targetDeviceID, resultQ);
                }

                SYVEVOUtilities.UnityRotationToSYVEVO(resultQ, tempRotationBuffer);

                tempRotationBuffer[0] = resultQ.w;
                tempRotationBuffer[1] = resultQ.x;
                tempRotationBuffer[2] = resultQ.y;
                tempRotationBuffer[3] = resultQ.z;

                MOXICFunction.MxCApplyUnityDeviceData(mxController.GetSyvevoID(), (int)targetDeviceID, tempRotationBuffer);
            }
        }
    }

    /// <summary>
    /// Returns the last finger rotation computed for bID, or identity and false if none has ever
    /// been computed. Entries can come from an earlier Setup.
    /// </summary>
    public bool TryGetFingerQuaternion(eDeviceID bID, out Quaternion result)
    {
        if(!resultHandRotation.ContainsKey(bID))
        {
            result = Quaternion.identity;
            return false;
        }

        result = resultHandRotation[bID];
        return true;
    }

    /// <summary>
    /// Stores the port on the controller as well, so a later Setup keeps it, and updates the
    /// server's port setting.
    /// </summary>
    public void UpdatePort(int targetPort)
    {
        if(mxController)
        {
            mxController.mxGlovesPort = targetPort;
        }
        port = targetPort;
        if (server)
        {
            server.port = port;
        }
    }

    /// <summary>
    /// Draws the reference hand bones as red lines. The joint at every third index starts from the
    /// top child, and each other joint starts from the previous one. Example: indices 0, 3 and 6
    /// start at the child.
    /// </summary>
    private void OnDrawGizmos()
    {
        if (!debugVRMHand) return;
        if (vrmHand == null) return;

        foreach(Transform child in vrmHand)
        {
            List<Transform> childTrans = GetAllChild(child);

            Vector3 parentPos = child.position;

            for(int i=0;i< childTrans.Count;i++)
            {
                if (i % 3 == 0)
                {
                    parentPos = child.position;
                }
                else
                {
                    parentPos = childTrans[i-1].position;
                }
                Gizmos.color = Color.red;
                Gizmos.DrawLine(parentPos, childTrans[i].position);
            }
        }
    }
}
