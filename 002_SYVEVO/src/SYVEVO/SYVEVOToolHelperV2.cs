/*
 * Builds and parses the byte packets of a small framed protocol and feeds skeleton data to native
 * sender functions. Each packet starts with a 3-byte header: an id byte, then the total packet
 * size including the header, stored low byte then high byte. TryGetData reads that header back.
 * The builders write their body from index 3 and fill the header last, once the size is known. The
 * bone builders pull avatar height, initial bone data and motion frames from the controller, which
 * most of them require to be a MOXIPController.
 */
using UnityEngine;
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Collections.Generic;

namespace SYVEVO
{
    public static class SYVEVOToolHelperV2
    {
        /// <summary>
        /// One parsed frame: the header's id and total size, plus a copy of the payload that
        /// follows the header.
        /// </summary>
        public struct SyvevoSocketData
        {
            public int headerId;
            public int size;
            public byte[] data;
        }

        /// <summary>
        /// Static scratch arrays shared by every caller of the sender methods and refilled before
        /// each native call.
        /// </summary>
        static readonly float[] tempPos = new float[3];
        static readonly float[] tempQuat = new float[4];

        /// <summary>
        /// The id byte plus the 16-bit size that precede every payload.
        /// </summary>
        public const int headerLength = 3;

        /// <summary>
        /// Joins arrays in argument order, e.g. {1,2} and {3} give {1,2,3}; the first pass only
        /// sizes the result.
        /// </summary>
        public static byte[] ConcatArray(params byte[][] data)
        {
            int length = 0;
            foreach (byte[] bytes in data)
            {
                length += bytes.Length;
            }

            byte[] newByte = new byte[length];

            int destinationIndex = 0;
            foreach (byte[] bytes in data)
            {
                bytes.CopyTo(newByte, destinationIndex);
                destinationIndex += bytes.Length;
            }
            return newByte;
        }

        /// <summary>
        /// Reads the frame that starts at bytesIdx and advances bytesIdx past it only on success.
        /// It returns false and leaves bytesIdx unchanged when fewer than 3 bytes remain, the
        /// declared size is below the header length, or the frame is not yet complete. Example: 05
        /// 08 00 followed by five bytes gives headerId 5, size 8, a 5-byte payload, and bytesIdx
        /// moved by 8.
        /// </summary>
        public static bool TryGetData(byte[] bytes, long bytesLength, ref int bytesIdx, out SyvevoSocketData outData)
        {
            outData = new SyvevoSocketData();
            long remainingDataSize = bytesLength - bytesIdx;

            if (remainingDataSize < headerLength)
            {
                return false;
            }
            outData.headerId = bytes[bytesIdx];
            // The size is read low byte first, so 08 01 means 264.
            outData.size = bytes[bytesIdx + 1] + (bytes[bytesIdx + 2] * 0x100);

            if (outData.size < headerLength)
            {
                return false;
            }
            if (outData.size > remainingDataSize)
            {
                return false;
            }
            outData.data = new byte[outData.size - headerLength];
            Array.Copy(bytes, bytesIdx + 3, outData.data, 0, (outData.size - headerLength));
            bytesIdx += outData.size;

            return true;
        }

        /// <summary>
        /// Layout: header, one channel-count byte (truncated to a byte), then channelData from
        /// index 4. Returns the total size, e.g. 6 bytes of channel data gives 10.
        /// </summary>
        public static int CreatePairingConfirmationData(byte packetId, int channelCount, byte[] channelData, byte[] buffer)
        {
            int channelDataSize = channelData.Length;
            int idx = 0;
            idx += headerLength;
            buffer[idx] = (byte)(channelCount);
            idx++;

            Array.Copy(channelData, 0, buffer, 4, channelDataSize);
            idx += channelDataSize;

            buffer[0] = packetId;
            // The size is split low byte then high byte, the order TryGetData reads it back in.
            buffer[1] = (byte)(idx);
            buffer[2] = (byte)(idx >> 8);

            return idx;
        }

        /// <summary>
        /// Declares and returns a size of 3, header only. It also writes a zero at index 3 and an
        /// 8-byte Unix millisecond time at indices 4 to 11, beyond that size, so buffer must hold
        /// at least 12 bytes.
        /// </summary>
        public static int EmptyPacket(byte packetId, byte[] buffer)
        {
            buffer[0] = packetId;
            buffer[1] = (byte)(headerLength);
            buffer[2] = (byte)((headerLength) >> 8);
            buffer[3] = 0;

            long timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            byte[] timestampbytes = BitConverter.GetBytes(timestamp);
            Array.Copy(timestampbytes, 0, buffer, 4, 8);

            return headerLength;
        }

        /// <summary>
        /// Body: channel byte, avatar height as a 4-byte float, then each bone name as a 2-byte
        /// low-then-high length followed by its UTF-8 bytes. No name count is written, so only the
        /// header size bounds the list. Example: "Hips" becomes 04 00 48 69 70 73.
        /// </summary>
        public static int BoneNamesToPacket(SYVEVOController syvevoController, int iSendChannel, byte packetId, byte[] buffer, bool isAllBone)
        {
            int idx = headerLength;
            buffer[idx] = (byte)iSendChannel;
            idx++;

            float height = syvevoController.GetAvatarHeight();
            byte[] heigthBytes = BitConverter.GetBytes(height);
            Array.Copy(heigthBytes, 0, buffer, idx, heigthBytes.Length);
            idx += heigthBytes.Length;

            int length;
            byte[] bytes;

            MOXIPController targetController = syvevoController as MOXIPController;
            // Returning 0 here leaves the channel and height already written but no header set.
            if (targetController == null) return 0;
            Dictionary<string, float[]> initialBoneData = targetController.GetInitialDataForSYVEVO();

            // All-bone mode names every key of the initial bone data; otherwise only enabled
            // device bones are named.
            if (isAllBone)
            {
                foreach (var bone in initialBoneData)
                {
                    if (bone.Key != null)
                    {
                        bytes = System.Text.Encoding.UTF8.GetBytes(bone.Key);
                        length = bytes.Length;
                        buffer[idx] = (byte)(length);
                        idx++;
                        buffer[idx] = (byte)(length >> 8);
                        idx++;
                        Array.Copy(bytes, 0, buffer, idx, length);
                        idx += length;
                    }
                    else
                    {
                        bytes = new byte[0];
                        // A null name is sent as length 0 with no name bytes.
                        buffer[idx + 1] = (byte)0;
                        buffer[idx] = (byte)0;
                        idx += 2;
                    }
                }
            }
            else
            {
                bool bUseGloves = syvevoController.mxBeUseGloves;
                List<cDeviceBone> matchBones = syvevoController.GetDeviceBones();
                foreach (cDeviceBone matchBone in matchBones)
                {
                    if (matchBone.enable)
                    {
                        // Without gloves, only bones whose device id is below LELeftUpArmPhalange
                        // are sent.
                        if ((bUseGloves == true) || ((int)matchBone.dId < (int)eDeviceId.LELeftUpArmPhalange))
                        {
                            if (matchBone.boneName != null)
                            {
                                bytes = System.Text.Encoding.UTF8.GetBytes(matchBone.boneName);
                                length = bytes.Length;
                                buffer[idx] = (byte)(length);
                                idx++;
                                buffer[idx] = (byte)(length >> 8);
                                idx++;
                                Array.Copy(bytes, 0, buffer, idx, length);
                                idx += length;
                            }
                            else
                            {
                                bytes = new byte[0];
                                buffer[idx + 1] = (byte)0;
                                buffer[idx] = (byte)0;
                                idx += 2;
                            }
                        }
                    }
                }
            }

            int size = idx;
            buffer[0] = packetId;
            buffer[1] = (byte)(size);
            buffer[2] = (byte)(size >> 8);

            return idx;
        }

        // motion
        public static int BoneTransformToPacketData(SYVEVOController syvevoController, int iSendChannel, byte packetId, byte[] buffer, uint timestamp, bool isUseSDKDirectly = false, bool isRootToHip = false)
        {
            // Body: channel byte, 4-byte timestamp, bone count byte, root position as three 4-byte
            // floats, then one 4-byte compressed rotation per bone. Example with 20 bones:
            // 3+1+4+1+12+20*4 = 101 bytes.
            int idx = 3;
            bool isRoot = true;
            buffer[idx] = (byte)iSendChannel;
            idx++;

            Array.Copy(BitConverter.GetBytes(timestamp), 0, buffer, idx, 4);
            idx += 4;

            if (isUseSDKDirectly == false)
            {
                // Rotations and the root position are expressed relative to the avatar's own
                // transform.
                Quaternion invPlayerRotation = Quaternion.Inverse(syvevoController.mxTargetAvatar.transform.rotation);
                Vector3 playerPos = syvevoController.mxTargetAvatar.transform.position;
                bool bUseGloves = syvevoController.mxBeUseGloves;
                MOXIPController targetController = syvevoController as MOXIPController;
                if (targetController == null) return 0;
                #region SendMotion
                // The count is cast to a byte, so only counts up to 255 are carried.
                buffer[idx] = (byte)syvevoController.mxBonesData.Count;
                idx++;

                foreach (cAvatarBone avatarBone in syvevoController.mxBonesData)
                {
                    Transform tr = avatarBone.trBone;
                    Quaternion qRot = new Quaternion();

                    // A bone without a transform keeps the all-zero Quaternion and, if it is the
                    // root, a zero position.
                    if (tr)
                    {
                        // The bone's world rotation is brought into avatar space, then multiplied
                        // by the controller's per-bone relative quaternion.
                        qRot = invPlayerRotation * tr.rotation * targetController.GetRelativeQuaternion(avatarBone.iBone);
                    }

                    // root position
                    if (isRoot == true)
                    {
                        // Only the first bone carries a position, written as -x, -z, y.
                        Vector3 pos = tr ? tr.position - playerPos : Vector3.zero;

                        Array.Copy(BitConverter.GetBytes(-pos.x), 0, buffer, idx, 4);
                        idx += 4;
                        Array.Copy(BitConverter.GetBytes(-pos.z), 0, buffer, idx, 4);
                        idx += 4;
                        Array.Copy(BitConverter.GetBytes(pos.y), 0, buffer, idx, 4);
                        idx += 4;

                        isRoot = false;
                    }

                    // The compressor receives the components in w, x, z, -y order, the same axis
                    // swap used for the position.
                    Array.Copy(BitConverter.GetBytes(QuaternionUtility.Compress(qRot.w, qRot.x, qRot.z, -qRot.y)), 0, buffer, idx, 4);
                    idx += 4;
                }
                #endregion SendMotion
            }
            else
            {
                int frameCount = 0;
                // In SDK mode each float[] holds a rotation in elements 0 to 3 and a position in
                // elements 4 to 6.
                List<float[]> Motions = syvevoController.GetMotionData(isRootToHip);
                if (Motions == null || Motions.Count < 1)
                {
                    return 0;
                }

                buffer[idx] = (byte)Motions.Count;
                idx++;

                // frameCount stays 0, so the root position always comes from the first entry.
                float PosX = Motions[frameCount][4];
                float PosY = Motions[frameCount][5];
                float PosZ = Motions[frameCount][6];
                MOXIPController target = syvevoController as MOXIPController;
                List<byte> boneIndices = target.AllJointMotionFlag;

                int qIdx = 0;
                foreach (float[] quaternions in Motions)
                {
                    if (isRoot == true)
                    {
                        Array.Copy(BitConverter.GetBytes(PosX), 0, buffer, idx, 4);
                        idx += 4;
                        Array.Copy(BitConverter.GetBytes(PosY), 0, buffer, idx, 4);
                        idx += 4;
                        Array.Copy(BitConverter.GetBytes(PosZ), 0, buffer, idx, 4);
                        idx += 4;

                        isRoot = false;
                    }

                    // Elements 0 to 3 go to Compress as its w, x, y, z parameters, in the order
                    // they are stored.
                    Array.Copy(BitConverter.GetBytes(QuaternionUtilityV2.Compress(quaternions[0], quaternions[1], quaternions[2], quaternions[3])), 0, buffer, idx, 4);
                    idx += 4;
                    qIdx++;
                }
            }

            // The two size bytes hold at most 65535; the byte casts drop any higher bits.
            int size = idx;
            buffer[0] = packetId;
            buffer[1] = (byte)(size);
            buffer[2] = (byte)(size >> 8);

            return idx;
        }

        /// <summary>
        /// Body: channel byte, height float and entry count byte. Then, for each initial-bone
        /// entry: a controller joint byte, a name-length byte with up to 64 name bytes, a parent
        /// index byte, three position floats, a compressed rotation and a flags byte. That is 20
        /// bytes plus the name, e.g. "Hips" takes 24 bytes.
        /// </summary>
        public static int InitialBoneToPacketData(SYVEVOController syvevoController, int iSendChannel, byte packetId, byte[] buffer, bool isRootToHip = false)
        {
            int idx = 3;
            int length;
            float[] bone;
            MOXIPController targetController = syvevoController as MOXIPController;
            if (targetController == null) return 0;
            Dictionary<string, float[]> initialBoneData = targetController.GetInitialDataForSYVEVO();
            if (initialBoneData == null) return 0;
            // The controller's motion flag list is emptied before the skeleton is described again.
            targetController.AllJointMotionFlag.Clear();

            buffer[idx] = (byte)iSendChannel;
            idx++;

            float height = syvevoController.GetAvatarHeight();
            byte[] heigthBytes = BitConverter.GetBytes(height);
            Debug.Log(string.Format("avatarHeight:{0} heightBytes:{1}", height, heigthBytes.Length));

            Array.Copy(heigthBytes, 0, buffer, idx, heigthBytes.Length);
            idx += heigthBytes.Length;
            buffer[idx] = (byte)(initialBoneData.Count);
            idx++;
            bool isRoot = true;
            string parentName = "";
            // Entries follow the dictionary's enumeration order, and the first one enumerated is
            // treated as the root.
            foreach (var kvp in initialBoneData)
            {
                int jointIndex = 0;
                parentName = "";

                ////////////////////////////////////////////////////////
                // Find tihe joint for Controller Index (SYVEVO Sensor) //
                ////////////////////////////////////////////////////////
                foreach (cAvatarBone avatarBone in targetController.GetAvatarBones())
                {
                    if (avatarBone.boneName != kvp.Key)
                        continue;
                    // jointIndex stays 0 when no avatar bone has this entry's name.
                    jointIndex = avatarBone.iControllerId;
                    if (avatarBone.trBone.parent != null)
                    {
                        parentName = avatarBone.trBone.parent.name;
                    }
                    break;
                }

                // In root-to-hip mode, MCRoot is written only for the first entry: a negative
                // index there becomes MCRoot, and MCRoot on any later entry becomes 0. Outside
                // that mode, a negative index is written as 0.
                if (jointIndex < 0)
                {
                    buffer[idx] = (byte)(0);
                    if (isRootToHip == true && isRoot == true)
                    {
                        buffer[idx] = (byte)(eDeviceId.MCRoot);
                    }
                }
                else
                {
                    buffer[idx] = (byte)(jointIndex);
                    if (isRootToHip == true && isRoot == false && jointIndex == (int)(eDeviceId.MCRoot))
                    {
                        buffer[idx] = (byte)(0);
                    }
                }
                idx++;


                ////////////////////////////////////////////////////////
                // Joint Name                                         //
                ////////////////////////////////////////////////////////
                if (kvp.Key != null)
                {
                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(kvp.Key);
                    length = bytes.Length;
                    // The length byte and the copied bytes are both capped at 64.
                    if (length > 64)
                    {
                        length = 64;
                    }
                    buffer[idx] = (byte)length;
                    idx++;
                    Array.Copy(bytes, 0, buffer, idx, length);
                    idx += length;
                }
                else
                {
                    byte[] bytes = new byte[0];
                    buffer[idx + 1] = (byte)0;
                    buffer[idx] = (byte)0;
                    idx += 2;
                }

                ////////////////////////////////////////////////////////
                // Parent Joint Index                                 //
                ////////////////////////////////////////////////////////
                int parentIndex = -1;
                ////////////////////////////////////////////////////////
                // Find a parent of matching a current joint index    //
                ////////////////////////////////////////////////////////
                if (parentName != "")
                {
                    List<cAvatarBone> ArrBone = targetController.GetAvatarBones();
                    for (int ni = 0; ni < ArrBone.Count; ni++)
                    {
                        if (ArrBone[ni].boneName != parentName)
                            continue;
                        // The parent index is the parent's position in the avatar bone list, not
                        // in this packet's entry order.
                        parentIndex = ni;
                        break;
                    }
                }
                // 255 marks an entry for which no parent was found.
                if (parentIndex == -1) parentIndex = 255;    // NoParent
                buffer[idx] = (byte)parentIndex;
                idx++;

                bone = kvp.Value;
                // Position comes from elements 4 to 6 of the entry and rotation from elements 0 to
                // 3.
                Array.Copy(BitConverter.GetBytes(bone[4]), 0, buffer, idx, 4);
                idx += 4;
                Array.Copy(BitConverter.GetBytes(bone[5]), 0, buffer, idx, 4);
                idx += 4;
                Array.Copy(BitConverter.GetBytes(bone[6]), 0, buffer, idx, 4);
                idx += 4;
                Array.Copy(BitConverter.GetBytes(QuaternionUtilityV2.Compress(bone[0], bone[1], bone[2], bone[3])), 0, buffer, idx, 4);
                idx += 4;

                // Bit 0 is always set and bit 1 marks the first (root) entry, so flags are 3 for
                // it and 1 for the rest.
                byte flags = 1;
                if (isRoot == true)
                {
                    flags |= 2;
                    isRoot = false;
                }

                buffer[idx] = (byte)(flags);        // Root bone
                idx++;
            }

            int size = idx;
            buffer[0] = packetId;
            buffer[1] = (byte)(size);
            buffer[2] = (byte)(size >> 8);

            return idx;
        }

        //motion for sender
        public static int UpdateMotionToSender(SYVEVOController syvevoController, int iSendChannel)
        {
            // Forwards each motion entry to the native sender with its list index; no packet is
            // built. Returns 3 when entries were sent and 0 when there is no motion.
            int idx = 3;
            int frameCount = 0;

            List<float[]> Motions = syvevoController.GetMotionData();
            if (Motions == null || Motions.Count < 1)
            {
                return 0;
            }

            foreach (float[] motion in Motions)
            {
                tempPos[0] = motion[4];
                tempPos[1] = motion[5];
                tempPos[2] = motion[6];
                tempQuat[0] = motion[0];
                tempQuat[1] = motion[1];
                tempQuat[2] = motion[2];
                tempQuat[3] = motion[3];

                // tempPos and tempQuat have just been refilled for this entry.
                SYVEVOSenderCFunction.MxUpdateSenderMotion(iSendChannel, frameCount, tempPos, tempQuat);
                frameCount++;
            }

            return idx;
        }

        public static int InitialBoneToSender(SYVEVOController syvevoController, int iSendChannel)
        {
            // Describes the skeleton to the native sender with one MxSetupSenderJoint per
            // initial-bone entry, numbered from 0, between MxBeginSenderJoint and
            // MxEndSenderJoint. Unlike the packet form, parentIndex stays -1 when no parent is
            // found, the joint index is passed without root remapping, and the name length is the
            // full UTF-8 byte count.
            int idx = 3;
            int length;
            float[] bone;

            MOXIPController targetController = syvevoController as MOXIPController;
            if (targetController == null) return 0;
            Dictionary<string, float[]> initialBoneData = targetController.GetInitialDataForSYVEVO();
            if (initialBoneData == null) return 0;

            float height = syvevoController.GetAvatarHeight();
            int avatarBoneCount = initialBoneData.Count;

            // The joint count and height are declared before any joint is set up.
            SYVEVOSenderCFunction.MxBeginSenderJoint(iSendChannel, avatarBoneCount, height);

            string parentName = "";
            string curName = "";
            bool isRoot = true;
            int farmeCount = 0;

            foreach (var kvp in initialBoneData)
            {
                int jointIndex = 0;
                parentName = "";

                ////////////////////////////////////////////////////////
                // Find tihe joint for Controller Index (SYVEVO Sensor) //
                ////////////////////////////////////////////////////////
                foreach (cAvatarBone avatarBone in targetController.GetAvatarBones())
                {
                    if (avatarBone.boneName != kvp.Key)
                        continue;
                    jointIndex = avatarBone.iControllerId;
                    if (avatarBone.trBone.parent != null)
                    {
                        parentName = avatarBone.trBone.parent.name;
                    }
                    break;
                }

                ////////////////////////////////////////////////////////
                // Joint Name                                         //
                ////////////////////////////////////////////////////////
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(kvp.Key);
                length = bytes.Length;
                curName = kvp.Key;

                ////////////////////////////////////////////////////////
                // Parent Joint Index                                 //
                ////////////////////////////////////////////////////////
                int parentIndex = -1;
                ////////////////////////////////////////////////////////
                // Find a parent of matching a current joint index    //
                ////////////////////////////////////////////////////////
                if (parentName != "")
                {
                    List<cAvatarBone> ArrBone = targetController.GetAvatarBones();
                    for (int ni = 0; ni < ArrBone.Count; ni++)
                    {
                        if (ArrBone[ni].boneName != parentName)
                            continue;
                        parentIndex = ni;
                        break;
                    }
                }

                bone = kvp.Value;
                tempPos[0] = bone[4];
                tempPos[1] = bone[5];
                tempPos[2] = bone[6];
                tempQuat[0] = bone[0];
                tempQuat[1] = bone[1];
                tempQuat[2] = bone[2];
                tempQuat[3] = bone[3];

                byte flags = (byte)(1);
                if (isRoot == true)
                {
                    flags |= 2;
                    isRoot = false;
                }
                // Flags match the packet form: 3 for the first entry, 1 for the others.
                SYVEVOSenderCFunction.MxSetupSenderJoint(iSendChannel, farmeCount, jointIndex, parentIndex, length, curName, tempPos, tempQuat, flags);
                farmeCount++;
            }

            SYVEVOSenderCFunction.MxEndSenderJoint(iSendChannel);

            return idx;
        }

        /// <summary>
        /// Overload that discards the address object.
        /// </summary>
        public static string GetLocalIP()
        {
            IPAddress ip;
            return GetLocalIP(out ip);
        }

        /// <summary>
        /// Scans Wi-Fi and Ethernet interfaces that are up for IPv4 unicast addresses and returns
        /// the first one in a private range (192.168/16, 172.16/12, 10/8). Without one, it returns
        /// the last IPv4 address seen, since each match overwrites localIP. If there is no IPv4
        /// address at all, it returns an empty string with iPAddress null.
        /// </summary>
        public static string GetLocalIP(out IPAddress iPAddress)
        {
            string localIP = "";
            iPAddress = null;
            foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (item.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                    item.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                {
                    if (item.OperationalStatus == OperationalStatus.Up)
                    {
                        foreach (UnicastIPAddressInformation ip in item.GetIPProperties().UnicastAddresses)
                        {
                            if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                localIP = ip.Address.ToString();
                                iPAddress = ip.Address;

                                byte[] addrBytes = iPAddress.GetAddressBytes();
                                // The 172 range covers second bytes 16 to 31, e.g. 172.20.x.x
                                // matches and 172.32.x.x does not.
                                if ((addrBytes[0] == 192 && addrBytes[1] == 168) ||
                                    (addrBytes[0] == 172 && (addrBytes[1] >= 16 && addrBytes[1] < 32)) ||
                                    (addrBytes[0] == 10))
                                {
                                    Debug.Log(localIP);
                                    return localIP;
                                }
                            }
                        }
                    }
                }
            }

            return localIP;
        }
    }
}
