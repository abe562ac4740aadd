/*
 * Static helpers for product identity and error text. Product IDs and display names are converted
 * in both directions through paired constants, and anything else gives "Unknown".
 * HubVersionToProductID extracts the product ID from a hub version string. The two error helpers
 * build lists of bracketed body-part names: one queries live sensor connections through the native
 * functions, the other decodes bit flags in an error callback payload.
 */
using UnityEngine;

public class SYVEVOUtil {

    /// <summary>
    /// Each PID_ constant pairs with the PN_ constant of the same model. The two switches below
    /// convert between them, so a new model needs a case in both.
    /// </summary>
    public const string PID_V100 = "IC-18121";
    public const string PID_S100 = "IR23071";
    public const string PID_S100Plus = "MR25091";
    public const string PID_V100R = "1812102";
    public const string PID_TRANSPONDER = "IR23072";

    public const string PN_V100 = "SYVEVO V100";
    public const string PN_S100 = "SYVEVO S100";
    public const string PN_S100_Plus = "SYVEVO S100+";
    public const string PN_V100_R = "SYVEVO V100-R";
    public const string PN_TRANSPONDER = "SYVEVO Transponder";

    /// <summary>
    /// Matching is exact and case-sensitive. A null or unlisted ID reaches the final return and
    /// gives "Unknown".
    /// </summary>
    public static string GetProductName(string id)
    {
        switch (id)
        {
            case PID_V100:
                return PN_V100;
            case PID_S100:
                return PN_S100;
            case PID_S100Plus:
                return PN_S100_Plus;
            case PID_V100R:
                return PN_V100_R;
            case PID_TRANSPONDER:
                return PN_TRANSPONDER;
        }

        return "Unknown";
    }

    /// <summary>
    /// This is the reverse of GetProductName, so the dropdown labels must match the PN_ constants
    /// exactly.
    /// </summary>
    public static string GetProductID(string name)
    {
        switch (name)
        {
            case PN_V100:
                return PID_V100;
            case PN_S100:
                return PID_S100;
            case PN_S100_Plus:
                return PID_S100Plus;
            case PN_V100_R:
                return PID_V100R;
            case PN_TRANSPONDER:
                return PID_TRANSPONDER;
        }

        return "Unknown";
    }

    /// <summary>
    /// Applies the same rule as SYVEVODeviceInfo.getHubPID: it returns the second field of the
    /// first record with at least three fields, or an empty string for null or empty input.
    /// </summary>
    public static string HubVersionToProductID(string sHubInfo)
    {
        string sVer = sHubInfo;
        if (sVer == null || sVer.Length<=0)
            return "";
        int iDeivceCount = 0;
        string[] subsplits = null;
        string[] splits = sVer.Split(';');
        if(splits!=null)
        {
            iDeivceCount = splits.Length;
            for(int i=0;i< iDeivceCount; ++i)
            {
                subsplits = splits[i].Split(",");
                if (subsplits != null && subsplits.Length > 2)
                    return subsplits[1];
            }
        }
        return "";
    }

    /// <summary>
    /// Names the sensors the native layer reports as disconnected, for whichever half of the body
    /// the controller is linked to. Device IDs 1 to 5 are checked for the upper suit and 6 to 10
    /// for the lower. A null controller or any other link type gives an empty string.
    /// </summary>
    public static string GetErrorPartString(SYVEVO.SYVEVOController ctrl)
    {
        string errorPart = "";
        if (ctrl == null)
            return errorPart;
        SYVEVO.eBodyLinkedType linkType = ctrl.GetCurrentLinkedBody();
        uint syvevoID = ctrl.GetSyvevoID();

        if (linkType == SYVEVO.eBodyLinkedType.SYVEVO_LINKED_UPPER)
        {
            if (!SYVEVO.MOXICFunction.MxCIsDeviceConnected(syvevoID, 3))
                errorPart += "[Left Arm] ";
            if (!SYVEVO.MOXICFunction.MxCIsDeviceConnected(syvevoID, 2))
                errorPart += "[Left Forearm] ";
            if (!SYVEVO.MOXICFunction.MxCIsDeviceConnected(syvevoID, 5))
                errorPart += "[Right Arm] ";
            if (!SYVEVO.MOXICFunction.MxCIsDeviceConnected(syvevoID, 4))
                errorPart += "[Right Forearm] ";
            if (!SYVEVO.MOXICFunction.MxCIsDeviceConnected(syvevoID, 1))
                errorPart += "[Chest] ";
        }
        else if (linkType == SYVEVO.eBodyLinkedType.SYVEVO_LINKED_LOWER)
        {
            if (!SYVEVO.MOXICFunction.MxCIsDeviceConnected(syvevoID, 8))
                errorPart += "[Left Thigh] ";
            if (!SYVEVO.MOXICFunction.MxCIsDeviceConnected(syvevoID, 7))
                errorPart += "[Left Calf] ";
            if (!SYVEVO.MOXICFunction.MxCIsDeviceConnected(syvevoID, 10))
                errorPart += "[Right Thigh] ";
            if (!SYVEVO.MOXICFunction.MxCIsDeviceConnected(syvevoID, 9))
                errorPart += "[Right Calf] ";
            if (!SYVEVO.MOXICFunction.MxCIsDeviceConnected(syvevoID, 6))
                errorPart += "[Hip] ";
        }
        else if (linkType == SYVEVO.eBodyLinkedType.SYVEVO_LINKED_ALL)
        {
            if (!SYVEVO.MOXICFunction.MxCIsDeviceConnected(syvevoID, 3))
                errorPart += "[Left Arm] ";
            if (!SYVEVO.MOXICFunction.MxCIsDeviceConnected(syvevoID, 2))
                errorPart += "[Left Forearm] ";
            if (!SYVEVO.MOXICFunction.MxCIsDeviceConnected(syvevoID, 5))
                errorPart += "[Right Arm] ";
            if (!SYVEVO.MOXICFunction.MxCIsDeviceConnected(syvevoID, 4))
                errorPart += "[Right Forearm] ";
            if (!SYVEVO.MOXICFunction.MxCIsDeviceConnected(syvevoID, 1))
                errorPart += "[Chest] ";
            if (!SYVEVO.MOXICFunction.MxCIsDeviceConnected(syvevoID, 8))
                errorPart += "[Left Thigh] ";
            if (!SYVEVO.MOXICFunction.MxCIsDeviceConnected(syvevoID, 7))
                errorPart += "[Left Calf] ";
            if (!SYVEVO.MOXICFunction.MxCIsDeviceConnected(syvevoID, 10))
                errorPart += "[Right Thigh] ";
            if (!SYVEVO.MOXICFunction.MxCIsDeviceConnected(syvevoID, 9))
                errorPart += "[Right Calf] ";
            if (!SYVEVO.MOXICFunction.MxCIsDeviceConnected(syvevoID, 6))
                errorPart += "[Hip] ";
        }
        else
        {
            return errorPart;
        }

        return errorPart;
    }

    /// <summary>
    /// Accepts two payload layouts for the mocap failure types. A 2-byte payload describes one
    /// suit, with set bits marking disconnected sensors. Any other payload needs at least 8 bytes,
    /// and there a cleared bit marks a missing sensor.
    /// </summary>
    public static string GetErrorString(int iErrorType, int iErrorDataSize, byte[] errorData)
    {
        if (iErrorType == (int)SYVEVO.eCallbackType.CASE_MOCAP_FAILED || iErrorType == (int)SYVEVO.eCallbackType.CASE_MOCAP_FAILED_HAND)
        {
            string errorPart = "";

            int iError1 = 0;
            int iSensor0 = 0;
            int iSensor1 = 0;
            int iSensor2 = 0;
            int iSensor3 = 0;
            int iError2 = 0;

            if (iErrorDataSize == 2)
            {
                // Byte 0 selects the suit: 0 means upper, anything else means lower. For example,
                // suitType 1 with byte 1 = 0x21 (bits 0 and 5 set) gives "[Left Thigh] [Hip] ".
                byte suitType = errorData[0];
                byte errorData1 = errorData[1];
                iError1 = errorData1 & 0x20;
                iSensor0 = (errorData1 >> 0) & 0x01;
                iSensor1 = (errorData1 >> 1) & 0x01;
                iSensor2 = (errorData1 >> 2) & 0x01;
                iSensor3 = (errorData1 >> 3) & 0x01;

                if (iSensor0 != 0)
                {
                    if (suitType == 0)
                        errorPart += "[Left Arm] ";
                    else
                        errorPart += "[Left Thigh] ";
                }
                if (iSensor1 != 0)
                {
                    if (suitType == 0)
                        errorPart += "[Left Forearm] ";
                    else
                        errorPart += "[Left Calf] ";
                }
                if (iSensor2 != 0)
                {
                    if (suitType == 0)
                        errorPart += "[Right Arm] ";
                    else
                        errorPart += "[Right Thigh] ";
                }
                if (iSensor3 != 0)
                {
                    if (suitType == 0)
                        errorPart += "[Right Forearm] ";
                    else
                        errorPart += "[Right Calf] ";
                }
                if (iError1 != 0)
                {
                    if (suitType == 0)
                        errorPart += "[Chest] ";
                    else
                        errorPart += "[Hip] ";
                }

                return "Motion capture failed : sensors disconnect\n" + errorPart;
            }
            else if (iErrorDataSize < 8)
            {
                return "unknown";
            }

            // In this layout, byte 2 holds the left arm and forearm flags (bits 0 and 4), byte 1
            // the right pair, and bit 4 of byte 3 the chest.
            iSensor0 = (errorData[2] >> 0) & 0x01;
            iSensor1 = (errorData[2] >> 4) & 0x01;
            iSensor2 = (errorData[1] >> 0) & 0x01;
            iSensor3 = (errorData[1] >> 4) & 0x01;
            iError1 = errorData[3] & 0x10;

            if (iSensor0 == 0)
                errorPart += "[Left Arm] ";
            if (iSensor1 == 0)
                errorPart += "[Left Forearm] ";
            if (iSensor2 == 0)
                errorPart += "[Right Arm] ";
            if (iSensor3 == 0)
                errorPart += "[Right Forearm] ";
            if (iError1 == 0)
                errorPart += "[Chest] ";

            // The lower-suit flags start at byte 5. The hand variant adds a wrist byte at index 4
            // and moves the lower block to byte 8, so its hip flag is read from byte 10.
            int iOffsetLower = 5;

            if(iErrorType == (int)SYVEVO.eCallbackType.CASE_MOCAP_FAILED_HAND)
            {
                int iSensor4;

                iSensor4 = (errorData[4] >> 0) & 0x01;
                iError2 = errorData[4] & 0x10;

                if (iSensor4 == 0)
                    errorPart += "[Right_Wrist] ";
                if (iError2 == 0)
                    errorPart += "[Left_Wrist] ";

                iOffsetLower = 8;
            }

            iSensor0 = (errorData[iOffsetLower+1] >> 0) & 0x01;
            iSensor1 = (errorData[iOffsetLower+1] >> 4) & 0x01;
            iSensor2 = (errorData[iOffsetLower] >> 0) & 0x01;
            iSensor3 = (errorData[iOffsetLower] >> 4) & 0x01;
            iError1 = errorData[iOffsetLower+2] & 0x10;

            if (iSensor0 == 0)
                errorPart += "[Left Thigh] ";
            if (iSensor1 == 0)
                errorPart += "[Left Calf] ";
            if (iSensor2 == 0)
                errorPart += "[Right Thigh] ";
            if (iSensor3 == 0)
                errorPart += "[Right Calf] ";
            if (iError1 == 0)
                errorPart += "[Hip] ";

            if (iErrorType == (int)SYVEVO.eCallbackType.CASE_MOCAP_FAILED_HAND)
            {
                int iSensor4;

                // Only the hand variant reads the foot flags, from bit 0 and bit 4 of the byte
                // after the hip byte (byte 11).
                iSensor4 = (errorData[iOffsetLower+3] >> 0) & 0x01;
                iError2 = errorData[iOffsetLower + 3] & 0x10;

                if (iSensor4 == 0)
                    errorPart += "[Right_Foot] ";
                if (iError2 == 0)
                    errorPart += "[Left_Foot] ";
            }

            return "Motion capture failed : sensors disconnect\n" + errorPart;
        }
        else if (iErrorType == (int)SYVEVO.eCallbackType.CASE_SETUP_POSE_FAILED)
        {
            // The setup-pose failure message ignores the payload and names no sensor.
            return "setup pose failed :  Pleaes check the sensors\n";
        }

        return "unknown";
    }
}
