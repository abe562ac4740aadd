/*
 * An error dialog that turns a controller's error callback into a readable message naming the
 * affected sensors or suits. OpenInstantiate clones the template root for each error. The clone's
 * UpdateErrorString decodes the raw bytes into its text, and its OK button destroys that clone.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using SYVEVO;

public class SYVEVOErrorInfo : MonoBehaviour
{
    public GameObject root;
    public Button okBtn;
    public Button cancelBtn;
    public TMP_Text errorText;
    string errorString;
    void Awake()
    {
        // Only the OK button is offered.
        cancelBtn.gameObject.SetActive(false);
        okBtn.onClick.AddListener(onClickOK);
    }

    public void onClickOK()
    {
        Close();
    }

    /// <summary>
    /// Builds "[Channel-N]" followed by a decoded description. It returns false only for
    /// GLOBAL_STATE_NONE, leaving the text unchanged. Known types with too few data bytes fall
    /// through to the generic unknown-error line.
    /// </summary>
    public bool UpdateErrorString(int iChannel, int iErrorType, int errorDataSize, byte[] errorData)
    {
        errorString = "[Channel-" + iChannel.ToString() + "]";
        if (iErrorType == (int)SYVEVO.eCallbackType.GLOBAL_STATE_NONE)
        {
            return false;
        }
        else if (iErrorType == (int)SYVEVO.eCallbackType.CASE_MOCAP_FAILED && errorDataSize > 7)
        {
            string errorPart = "";

            // Bytes 1 to 3 describe the upper suit and bytes 5 to 7 the lower suit. The flags are
            // bit 0 and bit 4 of the first two bytes and bit 4 (0x10) of the third, and a cleared
            // bit names that sensor. For example, errorData[1] = 0x01 flags only the left forearm.
            // A size above 7 keeps index 7 in range.
            int iSensor0 = (errorData[1] >> 0) & 0x01;
            int iSensor1 = (errorData[1] >> 4) & 0x01;
            int iSensor2 = (errorData[2] >> 0) & 0x01;
            int iSensor3 = (errorData[2] >> 4) & 0x01;
            int iError1 = errorData[3] & 0x10;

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

            iSensor0 = (errorData[5] >> 0) & 0x01;
            iSensor1 = (errorData[5] >> 4) & 0x01;
            iSensor2 = (errorData[6] >> 0) & 0x01;
            iSensor3 = (errorData[6] >> 4) & 0x01;
            iError1 = errorData[7] & 0x10;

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

            errorString += "Sensor disconnected : " + errorPart;
        }
        else if (iErrorType == (int)SYVEVO.eCallbackType.CASE_SETUP_POSE_FAILED && errorDataSize > 3)
        {
            string errorPart = "";

            // Bits 0 to 3 and bit 5 of byte 1 (upper suit) and of byte 3 (lower suit) are checked,
            // and any cleared bit names the whole suit. For example, 0x2F has all five bits set,
            // so the suit is not listed.
            int iSensor0 = (errorData[1] >> 0) & 0x01;
            int iSensor1 = (errorData[1] >> 1) & 0x01;
            int iSensor2 = (errorData[1] >> 2) & 0x01;
            int iSensor3 = (errorData[1] >> 3) & 0x01;
            int iSensor4 = (errorData[1] >> 5) & 0x01;

            if (iSensor0 == 0 || iSensor1 == 0 || iSensor2 == 0 || iSensor3 == 0 || iSensor4 == 0)
                errorPart += "[Upper suit] ";

            iSensor0 = (errorData[3] >> 0) & 0x01;
            iSensor1 = (errorData[3] >> 1) & 0x01;
            iSensor2 = (errorData[3] >> 2) & 0x01;
            iSensor3 = (errorData[3] >> 3) & 0x01;
            iSensor4 = (errorData[3] >> 5) & 0x01;

            if (iSensor0 == 0 || iSensor1 == 0 || iSensor2 == 0 || iSensor3 == 0 || iSensor4 == 0)
                errorPart += "[Lower suit] ";

            errorString += "Transponder D1 failed : " + errorPart;
        }
        else
        {
            errorString += "unknown error - type: " + iErrorType.ToString() + " size: " + errorDataSize.ToString();
        }

        errorText.text = errorString;
        return true;
    }

    /// <summary>
    /// Spawns a separate copy of the panel per error so several messages can be open at once; each
    /// copy destroys its root on OK. The template's root may be inactive, with the component on it
    /// or on a child.
    /// </summary>
    public void OpenInstantiate(int iChannel, int iErrorType, int errorDataSize, byte[] errorData)
    {
        Debug.Log("open error instantiate " + iErrorType.ToString());
        if (iErrorType == (int)SYVEVO.eCallbackType.GLOBAL_STATE_NONE)
        {
            return;
        }

        GameObject newObject = Instantiate<GameObject>(root);
        SYVEVOErrorInfo newInfo = newObject.GetComponentInChildren<SYVEVOErrorInfo>(true);
        if (newInfo == null)
        {
            Destroy(newObject);
            return;
        }
        newObject.SetActive(true);
        // Pointing the clone's root at the clone makes its Close destroy only this copy, leaving
        // the template in place.
        newInfo.root = newObject;

        if (!newInfo.UpdateErrorString(iChannel, iErrorType, errorDataSize, errorData))
            return;

        // The component may sit on a child of the root, so its own object is activated separately.
        newInfo.gameObject.SetActive(true);
    }

    public void Close()
    {
        // Destroys the whole root object rather than hiding it, so a closed panel cannot be
        // reopened.
        Destroy(root);
    }
}
