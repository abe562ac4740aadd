/*
 * Frames, builds and parses packets that share a 12-byte header: byte 0 is the packet code, bytes
 * 1–2 the total length (low byte first), byte 3 the channel, and bytes 4–11 a millisecond Unix
 * timestamp. Each builder writes its payload from offset 12 into a buffer the caller owns. It
 * fills the header last, once the total length is known, and returns that length, or 0 when it has
 * nothing to send. TryGetData reverses the framing, slicing one payload and moving a shared cursor
 * forward. Bone rotations go out as 4-byte codes from QuaternionUtility.Compress. A separate
 * helper picks a local IPv4 address.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SYVEVO
{
    public static class SYVEVOToolHelper
    {
        //Header
        public const int headerLength = 12; //(1) Packet code (1) Length (2) Channel (8) Time Stamp

        //Used to combine the received Data
        public static byte[] ConcatArray(params byte[][] data)
        {
            // The first pass sums the lengths so that one array of the exact size is allocated;
            // with no arguments the result is an empty array.
            int len = 0;
            foreach (byte[] t in data)
            {
                len += t.Length;
            }

            byte[] ret = new byte[len];
            int ptr = 0;
            // The second pass copies the arrays in argument order, with ptr marking where the next
            // one starts; for example {1,2} and {3} give {1,2,3}.
            foreach (byte[] t in data)
            {
                t.CopyTo(ret, ptr);
                ptr += t.Length;
            }

            return ret;
        }

        //Struct for SyvevoSocketData
        public struct SyvevoSocketData
        {
            public int id;
            /// <summary>
            /// Total packet length, header included, not just the payload size.
            /// </summary>
            public int length;
            public int channel;
            public long timestamp;
            public byte[] data;
        }
        //Have try to get SYVEVO SocketData
        public static bool TryGetData(byte[] bytes, long bytesLength, ref int bytesIdx, out SyvevoSocketData outData)
        {
            outData = new SyvevoSocketData();

            // bytesLength is the count of valid bytes, which can be smaller than the array itself.
            long remainingData = bytesLength - bytesIdx;
            if (remainingData < headerLength)
                return false;

            outData.id = bytes[bytesIdx];
            // Two bytes, low byte first; for example 0x14, 0x00 gives 20.
            outData.length = bytes[bytesIdx + 1] + (bytes[bytesIdx + 2] * 256);
            outData.channel = bytes[bytesIdx + 3];
            // BitConverter uses the machine's byte order, the same order the builders below use to
            // write the timestamp.
            outData.timestamp = BitConverter.ToInt64(bytes, bytesIdx + 4);
            // A length below 12 would give a negative payload size, so such a header is rejected.
            if (outData.length < headerLength)
                return false;

            // The packet is not complete within the valid bytes. On every false return bytesIdx is
            // left unchanged, so the same offset can be parsed again later.
            if (outData.length > remainingData)
                return false;

            outData.data = new byte[outData.length - headerLength];
            Array.Copy(bytes, bytesIdx + headerLength, outData.data, 0, outData.length - headerLength);
            // Moving past the whole packet lets repeated calls walk back-to-back packets; a length
            // of 20 at index 0 yields 8 payload bytes and leaves bytesIdx at 20.
            bytesIdx += outData.length;
            return true;
        }

        //Prepare data for SYVEVO Socket packet
        public static int PrepraeDataPacket(byte packetId, int channel, byte[] data, byte[] buffer)
        {
            // The buffer must hold 12 + data.Length bytes, or Array.Copy throws.
            int idx_data = headerLength;
            int length_data = data.Length;
            int dataLength = idx_data + length_data;

            Array.Copy(data, 0, buffer, idx_data, length_data);   // Payload
            buffer[0] = packetId;       // Packet Code
            // Only the low 16 bits of the length are stored, and only the low 8 bits of the
            // channel.
            buffer[1] = (byte)(dataLength);        //(2) Length
            buffer[2] = (byte)(dataLength >> 8);
            buffer[3] = (byte)channel;         // (1) Channel
            Array.Copy(BitConverter.GetBytes(DateTimeOffset.Now.ToUnixTimeMilliseconds()), 0, buffer, 4, 8);  //(8) Timestamp

            return dataLength;
        }

        //Empty packet
        public static int EmptyPacket(byte packetId, byte[] buffer)
        {
            // A header-only packet: length 12, channel 0, no payload.
            buffer[0] = packetId;
            buffer[1] = headerLength;
            buffer[2] = 0;
            buffer[3] = 0;
            Array.Copy(BitConverter.GetBytes(DateTimeOffset.Now.ToUnixTimeMilliseconds()), 0, buffer, 4, 8);

            return headerLength;
        }

        public static int BoneNamesToPacket(SYVEVOController syvevoController, int iSendChannel, byte packetId, byte[] buffer, bool isAllBone)
        {
            // The payload is the height bytes followed by one entry per bone: a 2-byte length, low
            // byte first, then the UTF-8 name.
            int iBufferIdx = headerLength;
            //set avatar height
            byte[] heightBytes = BitConverter.GetBytes(syvevoController.GetAvatarHeight());
            Array.Copy(heightBytes, 0, buffer, iBufferIdx, heightBytes.Length);
            iBufferIdx += heightBytes.Length;

            MOXIPController syvevoPController = syvevoController as MOXIPController;
            if (syvevoPController == null)
            {
                // Returns 0 even though the height is already in the buffer; the header is not
                // written in this case.
                return 0;
            }

            Dictionary<string, float[]> initialDataForSYVEVO = syvevoPController.GetInitialDataForSYVEVO(false);
            int iDataLen;
            // With isAllBone the names come from the keys of the initial-data dictionary;
            // otherwise they come from the enabled device bones.
            if (isAllBone)
            {
                foreach (KeyValuePair<string, float[]> boneData in initialDataForSYVEVO)
                {
                    if (boneData.Key != null)
                    {
                        byte[] boneNameData = System.Text.Encoding.UTF8.GetBytes(boneData.Key);
                        iDataLen = boneNameData.Length;
                        buffer[iBufferIdx++] = (byte)iDataLen;
                        buffer[iBufferIdx++] = (byte)(iDataLen >> 8);
                        Array.Copy(boneNameData, 0, buffer, iBufferIdx, iDataLen);   // Payload
                        iBufferIdx += iDataLen;
                    }
                    else
                    {
                        // A null name becomes a zero length with no name bytes, so it still takes
                        // two bytes.
                        buffer[iBufferIdx + 1] = 0;       //(2) Length
                        buffer[iBufferIdx] = 0;
                        iBufferIdx += 2;
                    }
                }
            }
            else
            {
                var useGlove = syvevoController.mxBeUseGloves;
                var arrDeviceBones = syvevoController.GetDeviceBones();
                foreach (var d in arrDeviceBones)
                {
                    if (d.enable == false) continue;

                    if (useGlove == false)
                    {
                        // Without gloves, devices whose id is at or above either MX_15 value in
                        // enum order are skipped.
                        if (d.dId >= DEVICEID.MX_15_R || d.dId >= DEVICEID.MX_15_L) continue;
                    }

                    if (d.boneName != null)
                    {
                        byte[] boneNameData = System.Text.Encoding.UTF8.GetBytes(d.boneName);
                        iDataLen = boneNameData.Length;
                        buffer[iBufferIdx++] = (byte)iDataLen;
                        buffer[iBufferIdx++] = (byte)(iDataLen >> 8);
                        Array.Copy(boneNameData, 0, buffer, iBufferIdx, iDataLen);   // Payload
                        iBufferIdx += iDataLen;
                    }
                    else
                    {
                        buffer[iBufferIdx + 1] = 0;       //(2) Length
                        buffer[iBufferIdx] = 0;
                        iBufferIdx += 2;
                    }
                }
            }
            // With a 4-byte height and a single bone "Hips" (2 + 4 bytes), the total is 12 + 4 + 6
            // = 22.
            int length_data = iBufferIdx;
            buffer[0] = packetId;       // Packet Code
            buffer[1] = (byte)(length_data);        //(2) Length
            buffer[2] = (byte)(length_data >> 8);
            buffer[3] = (byte)iSendChannel;         // (1) Channel
            Array.Copy(BitConverter.GetBytes(DateTimeOffset.Now.ToUnixTimeMilliseconds()), 0, buffer, 4, 8);  //(8) Timestamp

            return iBufferIdx;
        }

        public static int BoneTransformToPacketData(SYVEVOController syvevoController, int iSendChannel, byte packetId, byte[] buffer, bool isUseSDKDirectly = false, bool isRootToHip = false)
        {
            // Layout: the header, then 12 bytes of position for the first entry only, then 4 bytes
            // per bone; 20 bones give 12 + 12 + 80 = 104 bytes.
            int iBufferIdx = headerLength;
            bool isFirst = true;
            if (!isUseSDKDirectly)
            {
                // Multiplying by the inverse of the avatar's rotation expresses each bone rotation
                // relative to the avatar root. The hip position below is only an offset from the
                // root and is not rotated.
                Quaternion inverseAvatarRotation = Quaternion.Inverse(syvevoController.mxTargetAvatar.transform.rotation);
                Vector3 vRootPos = syvevoController.mxTargetAvatar.transform.position;

                MOXIPController syvevoPController = syvevoController as MOXIPController;
                if (syvevoPController == null)
                {
                    return 0;
                }

                foreach (cAvatarBone bone in syvevoController.mxBonesData)
                {
                    Transform boneTransform = bone.trBone;   //get this bone's transform
                    // A default Quaternion has all components zero, and that value is compressed
                    // as it is when the bone has no transform.
                    Quaternion sendingRotation = new Quaternion();//Calculate Relative Rotation from Root Bone
                    if (boneTransform)
                    {
                        // Quaternion products do not commute, so the order matters: the root
                        // inverse goes on the left and the per-bone correction from
                        // GetRelativeQuaternion on the right.
                        sendingRotation = inverseAvatarRotation * boneTransform.rotation * syvevoPController.GetRelativeQuaternion(bone.iBone);
                    }
                    
                    if (isFirst)
                    {
                        // Axes are reordered and x and z negated, so the wire order is -x, -z, y;
                        // the rotation below uses a matching w, x, z, -y order. A bone without a
                        // transform gives a zero position.
                        Vector3 relativeHipPos = boneTransform ? boneTransform.position - vRootPos : Vector3.zero;
                        Array.Copy(BitConverter.GetBytes(-relativeHipPos.x), 0, buffer, iBufferIdx, 4);
                        iBufferIdx += 4;
                        Array.Copy(BitConverter.GetBytes(-relativeHipPos.z), 0, buffer, iBufferIdx, 4);
                        iBufferIdx += 4;
                        Array.Copy(BitConverter.GetBytes(relativeHipPos.y), 0, buffer, iBufferIdx, 4);
                        iBufferIdx += 4;

                        isFirst = false;
                    }
                    Array.Copy(BitConverter.GetBytes(QuaternionUtility.Compress(sendingRotation.w, sendingRotation.x, sendingRotation.z, -sendingRotation.y)), 0, buffer, iBufferIdx, 4);
                    iBufferIdx += 4;
                }
            }
            else
            {
                // In the SDK path each float[] holds a rotation in [0..3], passed to Compress as
                // w, x, y, z, and a position in [4..6]. Only the hip entry at index 0 supplies the
                // position.
                int iHipIdx = 0;
                List<float[]> motionData = syvevoController.GetMotionData(isRootToHip);
                if(motionData == null || motionData.Count < 1)
                {
                    // Returns before anything is written to the buffer.
                    return 0;
                }

                float fX = motionData[iHipIdx][4];
                float fY = motionData[iHipIdx][5];
                float fZ = motionData[iHipIdx][6];

                foreach (float[] quator in motionData)
                {
                    if (isFirst)
                    {
                        Array.Copy(BitConverter.GetBytes(fX), 0, buffer, iBufferIdx, 4);
                        iBufferIdx += 4;
                        Array.Copy(BitConverter.GetBytes(fY), 0, buffer, iBufferIdx, 4);
                        iBufferIdx += 4;
                        Array.Copy(BitConverter.GetBytes(fZ), 0, buffer, iBufferIdx, 4);
                        iBufferIdx += 4;

                        isFirst = false;
                    }
                    Array.Copy(BitConverter.GetBytes(QuaternionUtility.Compress(quator[0], quator[1], quator[2], quator[3])), 0, buffer, iBufferIdx, 4);
                    iBufferIdx += 4;
                }
            }

            // The header comes last because the length is only known once every bone is written.
            int length_data = iBufferIdx;
            buffer[0] = packetId;       // Packet Code
            buffer[1] = (byte)(length_data);        //(2) Length
            buffer[2] = (byte)(length_data >> 8);
            buffer[3] = (byte)iSendChannel;         // (1) Channel
            Array.Copy(BitConverter.GetBytes(DateTimeOffset.Now.ToUnixTimeMilliseconds()), 0, buffer, 4, 8);  //(8) Timestamp

            return iBufferIdx;
        }

        public static int InitialBoneToPacketData(SYVEVOController syvevoController, int iSendChannel, byte packetId, byte[] buffer, bool isRootToHip = false)
        {
            // Each record is a 1-byte bone id, a 2-byte name length, the UTF-8 name, three 4-byte
            // position floats and a 4-byte compressed rotation. "Hips" gives 1 + 2 + 4 + 12 + 4 =
            // 23 bytes.
            int iBufferIdx = headerLength;
            MOXIPController syvevoPController = syvevoController as MOXIPController;
            if(syvevoPController == null)
            {
                return 0;
            }

            Dictionary<string, float[]> motionData = syvevoPController.GetInitialDataForSYVEVO(false);

            if (motionData == null)
            {
                return 0;
            }

            bool isFirst = true;
            foreach (KeyValuePair<string, float[]> quator in motionData)
            {
                // When no avatar bone matches the name, the id stays 0. It is negative only if the
                // matching bone's iControllerId is negative.
                int iBoneIdx = 0;
                foreach (var bone in syvevoPController.GetAvatarBones())
                {
                    if (bone.boneName != quator.Key)
                    {
                        continue;
                    }

                    iBoneIdx = bone.iControllerId;
                    break;
                }

                // With isRootToHip, a negative id on the first entry is sent as 6, and an id of 6
                // on any later entry is sent as 0.
                if(iBoneIdx < 0)
                {
                    buffer[iBufferIdx] = 0;
                    if (isRootToHip && isFirst)
                    {
                        buffer[iBufferIdx] = (byte)6;
                    }
                }
                else
                {
                    // Only the low 8 bits of the controller id are kept.
                    buffer[iBufferIdx] = (byte)iBoneIdx;
                    if (isRootToHip && !isFirst && iBoneIdx == 6)
                    {
                        buffer[iBufferIdx] = (byte)0;
                    }
                }
                isFirst = false;
                iBufferIdx++;
                if (quator.Key != null)
                {
                    byte[] boneNameData = System.Text.Encoding.UTF8.GetBytes(quator.Key);
                    var iDataLen = boneNameData.Length;
                    buffer[iBufferIdx++] = (byte)iDataLen;
                    buffer[iBufferIdx++] = (byte)(iDataLen >> 8);
                    Array.Copy(boneNameData, 0, buffer, iBufferIdx, iDataLen);   // Payload
                    iBufferIdx += iDataLen;
                }
                else
                {
                    buffer[iBufferIdx + 1] = 0;       //(2) Length
                    buffer[iBufferIdx] = 0;
                    iBufferIdx += 2;
                }

                // Each value needs at least 7 elements: the position in [4..6] and the rotation in
                // [0..3].
                float[] quatorValue = quator.Value;
                Array.Copy(BitConverter.GetBytes(quatorValue[4]), 0, buffer, iBufferIdx, 4);
                iBufferIdx += 4;
                Array.Copy(BitConverter.GetBytes(quatorValue[5]), 0, buffer, iBufferIdx, 4);
                iBufferIdx += 4;
                Array.Copy(BitConverter.GetBytes(quatorValue[6]), 0, buffer, iBufferIdx, 4);
                iBufferIdx += 4;

                Array.Copy(BitConverter.GetBytes(QuaternionUtility.Compress(quatorValue[0], quatorValue[1], quatorValue[2], quatorValue[3])), 0, buffer, iBufferIdx, 4);
                iBufferIdx += 4;
            }

            int length_data = iBufferIdx;
            buffer[0] = packetId;       // Packet Code
            buffer[1] = (byte)(length_data);        //(2) Length
            buffer[2] = (byte)(length_data >> 8);
            buffer[3] = (byte)iSendChannel;         // (1) Channel
            Array.Copy(BitConverter.GetBytes(DateTimeOffset.Now.ToUnixTimeMilliseconds()), 0, buffer, 4, 8);  //(8) Timestamp

            return iBufferIdx;
        }

        public static string GetLocalIP()
        {
            // Overload that drops the IPAddress result.
            System.Net.IPAddress iPAddress;
            return GetLocalIP(out iPAddress);
        }
        public static string GetLocalIP(out System.Net.IPAddress iPAddress)
        {
            // Stays empty with a null address when no interface qualifies.
            string ipAddress = "";
            iPAddress = null;
            foreach (System.Net.NetworkInformation.NetworkInterface ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only Wi-Fi and Ethernet interfaces that are up are scanned, and only their IPv4
                // unicast addresses.
                if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 || ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet)
                {
                    if (ni.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                    {
                        foreach (System.Net.NetworkInformation.UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                        {
                            if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                // Each IPv4 address overwrites the previous one, so when none is
                                // in a private range the last one seen is returned.
                                ipAddress = ip.Address.ToString();
                                iPAddress = ip.Address;

                                byte[] bytes = iPAddress.GetAddressBytes();
                                // 192.168.x.x PC
                                if (bytes[0] == 192 && bytes[1] == 168 ||
                                    // 172.16.0.0 - 172.31.255.255 PC
                                    bytes[0] == 172 && bytes[1] >= 16 && bytes[1] < 32 ||
                                   // 10.x.x.x
                                    bytes[0] == 10)
                                {
                                    // The first private-range address found is logged and returned
                                    // at once.
                                    Debug.Log(ipAddress);
                                    return ipAddress;
                                }
                            }
                        }
                    }
                }
            }
            return ipAddress;
        }
    }
}
