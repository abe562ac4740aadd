/*
 * Streams an avatar pose over OSC using VMC addresses. Each frame it bundles one bone message per
 * mapped device bone, one root message and an OK message, and sends them together. Sending happens
 * only while enabled through EnableSendData, with a controller set that is a MOXIPController on a
 * VRM avatar whose device status matches the expected one.
 */
using SYVEVO;

using uOSC;
using UnityEngine;

public class SYVEVOVmcSender : uOscClient
{
    private SYVEVOController _mxController = null;


    private bool _enableSendData;

    public void SetSYVEVOController(SYVEVOController mc)
    {
        _mxController = mc;
    }

    public void EnableSendData(bool bEnable)
    {
        _enableSendData = bEnable;
    }

    /// <summary>
    /// Only stores the target in the base client's fields; UpdateVMCTransform calls the base
    /// UpdateChangePortAndAddress before each send.
    /// </summary>
    public void SetIp(string ipAddress, int portNumber)
    {
        this.address = ipAddress;
        this.port = portNumber;
    }


    void Update()
    {
        UpdateVMCTransform(true);
    }

    public void UpdateVMCTransform(bool bCheckStatus)
    {
        if (!_enableSendData)
        {
            return;
        }

        if(_mxController == null)
        {
            return;
        }

        var pController = _mxController as MOXIPController;
        if (pController == null)
            return;

        if (!pController.isVRMAvatar)
        {
            return;
        }

        
        // The expected status is LIVE_STATUS for a channel ID of 0 or more and MANUS_STATUS for a
        // negative one; passing false skips this check.
        if (bCheckStatus)
        {
            int iValidValue = (int)eSyvevoCommunicationStatus.LIVE_STATUS;
            if(pController.GetChannelID() < 0)
            {
                iValidValue = (int)eSyvevoCommunicationStatus.MANUS_STATUS;
            }

            if(pController.GetCurrentDeviceStatus() != iValidValue)
            {
                return;
            }
        }

        base.UpdateChangePortAndAddress();

        var deviceBoneList = _mxController.GetDeviceBones();
        var avatarBoneList = _mxController.GetAvatarBones();

        if (deviceBoneList == null)
            return;

        if (avatarBoneList == null || avatarBoneList.Count == 0)
            return;


        //decide Hip position to send data
        var hipDeviceBone = _mxController.FindDeviceBone(eDeviceID.eBoneRoot);
        Bundle bundle = new Bundle();


        int iMaxDeviceBoneList = deviceBoneList.Count;
        for (int i = 0; i < iMaxDeviceBoneList; i++)
        {
            var deviceBone = deviceBoneList[i];
            if (deviceBone.bone == null)
            {
                continue;
            }

            HumanBodyBones hBone = SYVEVOUtilities.MxDeviceBoneToHumanBodyBone(deviceBone.dId);

            // Bones with a transform that map to a humanoid bone are sent with local position and
            // rotation; unmapped ones come back as LastBone and are skipped.
            if (hBone != HumanBodyBones.LastBone)
            {

                Transform tr = deviceBone.bone;
                bundle.Add(GetVMCBoneMessage(hBone, tr.localPosition, tr.localRotation));
            }
        }

        // The root uses the target avatar's own transform unless a root device bone exists and is
        // a different transform from the first avatar bone; then the first avatar bone supplies
        // the root pose.
        Transform trAvatarBone = _mxController.GetTargetAvatar().transform;

        if (hipDeviceBone != null)
        {
            if (hipDeviceBone.bone != avatarBoneList[0].trBone)
            {
                trAvatarBone = avatarBoneList[0].trBone;
            }
        }

        bundle.Add(GetVMCRootMessage(trAvatarBone.localPosition, trAvatarBone.localRotation));

        bundle.Add(GetVMCOkMessage());

        Send(bundle);
    }

    /// <summary>
    /// Message layout: address, name, then position x, y, z and rotation x, y, z, w as floats.
    /// </summary>
    public Message GetVMCRootMessage(Vector3 position, Quaternion rotation)
    {
        return new Message("/VMC/Ext/Root/Pos", "root",
            position.x, position.y, position.z,
            rotation.x, rotation.y, rotation.z, rotation.w);
    }

    public Message GetVMCBoneMessage(HumanBodyBones bone, Vector3 position, Quaternion rotation)
    {
        return new Message("/VMC/Ext/Bone/Pos", bone.ToString(),
            position.x, position.y, position.z,
            rotation.x, rotation.y, rotation.z, rotation.w);
    }

    public Message GetVMCOkMessage()
    {
        return new Message("/VMC/Ext/OK", 1);
    }

    /// <summary>
    /// Sends one message at once, outside any bundle and without the checks UpdateVMCTransform
    /// applies.
    /// </summary>
    public void SendRootTransform(Vector3 position, Quaternion rotation)
    {

        Send(new Message("/VMC/Ext/Root/Pos", "root",
            position.x, position.y, position.z,
            rotation.x, rotation.y, rotation.z, rotation.w));
    }

    public void SendBoneTransform(HumanBodyBones bone, Vector3 position, Quaternion rotation)
    {
        Send(new Message("/VMC/Ext/Bone/Pos", bone.ToString(),
            position.x, position.y, position.z,
            rotation.x, rotation.y, rotation.z, rotation.w));
    }

    public void OnClientStarted(string address, int port)
    {
        Debug.Log("osc client started : ip - " + address + "   port - " + port);
    }
    public void OnClientStopped(string address, int port)
    {
        Debug.Log("osc client stopped : ip - " + address + "   port - " + port);
    }
}
