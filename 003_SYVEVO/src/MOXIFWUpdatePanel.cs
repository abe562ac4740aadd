using System.IO;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using SYVEVO;

/// <summary>
/// Firmware update panel: shows the product, starts the update of the downloaded file on the
/// update button and shows the native progress until it finishes or fails. Expected scene fields:
/// root (panel object), titleText, statusText, updateButton, closeButton.
/// </summary>
public class MOXIFWUpdatePanel : MonoBehaviour
{
    public enum eFWUpdateType
    {
        HUB,
        Sensor,
        MOCAP_SUIT_UPPER,
        MOCAP_SUIT_LOWER,
        TRANSPONDER_USB,
        TRANSPONDER_BT,
    }

    // Arguments of MxCUpdateDeviceFirmware. devicePart: 0 part not known (the device decides),
    // 1 upper suit / hub, 2 lower suit, 3 transponder. firmwareType: 0 main (USB) firmware,
    // 1 Bluetooth firmware, 2 sensor firmware.
    public const int PART_UNKNOWN = 0, PART_UPPER = 1, PART_LOWER = 2, PART_TRANSPONDER = 3;
    public const int FW_MAIN = 0, FW_BLUETOOTH = 1, FW_SENSOR = 2;
    const int STATUS_FINISHED = 3;

    public GameObject root;
    public TMP_Text titleText;
    public TMP_Text statusText;
    public Button updateButton;
    public Button closeButton;
    /// <summary>Seconds between two status queries while updating.</summary>
    public float pollInterval = 0.2f;

    public eFWUpdateType currentType { get; private set; }
    public string currentProductID { get; private set; } = "";
    public bool isUpdating { get; private set; }

    bool bUnknownPart;
    float fPollTime;
    string lastStatus = "";
    readonly int[] updateStatus = new int[1];
    readonly float[] updateProgress = new float[1];

    void Awake()
    {
        if (updateButton != null) updateButton.onClick.AddListener(StartUpdate);
        if (closeButton != null) closeButton.onClick.AddListener(Close);
    }

    public void Open(SYVEVOController ctrl, eFWUpdateType type, string productId, bool unknownPart = false)
    {
        if (isUpdating)
        {
            Debug.Log("firmware update already running");
            return;
        }
        currentType = type;
        bUnknownPart = unknownPart;
        // The Bluetooth firmware comes with the transponder's file.
        if (string.IsNullOrEmpty(productId) && (type == eFWUpdateType.TRANSPONDER_BT || type == eFWUpdateType.Sensor))
        {
            productId = SYVEVOUtil.PID_TRANSPONDER;
        }
        currentProductID = productId ?? "";
        Debug.Log("OpenFWUpdatePanel " + type + " " + currentProductID);

        if (titleText != null) titleText.text = SYVEVOUtil.GetProductName(currentProductID) + " - " + type.ToString().Replace("_", " ");
        SetStatus("");
        SetButtons(true);
        if (root != null) root.SetActive(true);
    }

    public void Close()
    {
        if (isUpdating)
        {
            return;
        }
        if (root != null) root.SetActive(false);
    }

    /// <summary>
    /// Finds the downloaded file for the product and starts a non-blocking update; a missing file
    /// shows the native "file error" text without starting anything.
    /// </summary>
    public void StartUpdate()
    {
        if (isUpdating)
        {
            return;
        }
        FileInfo file = null;
        try
        {
            file = MOXIFWUpdateManager.GetDfuFilePath(currentProductID);
        }
        catch (System.Exception e)
        {
            // The firmware folder could not be read.
            Debug.Log("GetDfuFilePath failed: " + e.Message);
        }
        if (file == null || !file.Exists)
        {
            SetStatus(SYVEVOUtilities.ParseFirmwareUpdateStatusToString(-1, 0.0f));
            return;
        }

        int devicePart, firmwareType;
        GetUpdateTarget(out devicePart, out firmwareType);
        Debug.Log("MxCUpdateDeviceFirmware " + file.FullName + " part " + devicePart + " type " + firmwareType);
        if (!MOXICFunction.MxCUpdateDeviceFirmware(file.DirectoryName, file.Name, false, devicePart, firmwareType))
        {
            MOXICFunction.MxCQueryFirmwareUpdateStatus(updateStatus, updateProgress);
            int status = updateStatus[0] < 0 ? updateStatus[0] : -1;
            SetStatus(SYVEVOUtilities.ParseFirmwareUpdateStatusToString(status, updateProgress[0]));
            return;
        }
        isUpdating = true;
        fPollTime = 0.0f;
        SetButtons(false);
        SetStatus(SYVEVOUtilities.ParseFirmwareUpdateStatusToString(0, 0.0f));
    }

    void GetUpdateTarget(out int devicePart, out int firmwareType)
    {
        firmwareType = FW_MAIN;
        switch (currentType)
        {
            case eFWUpdateType.HUB: devicePart = bUnknownPart ? PART_UNKNOWN : PART_UPPER; break;
            case eFWUpdateType.MOCAP_SUIT_UPPER: devicePart = PART_UPPER; break;
            case eFWUpdateType.MOCAP_SUIT_LOWER: devicePart = PART_LOWER; break;
            case eFWUpdateType.TRANSPONDER_BT: devicePart = PART_TRANSPONDER; firmwareType = FW_BLUETOOTH; break;
            case eFWUpdateType.Sensor: devicePart = PART_TRANSPONDER; firmwareType = FW_SENSOR; break;
            default: devicePart = PART_TRANSPONDER; break;
        }
    }

    void Update()
    {
        if (!isUpdating)
        {
            return;
        }
        fPollTime += Time.deltaTime;
        if (fPollTime < pollInterval)
        {
            return;
        }
        fPollTime = 0.0f;

        MOXICFunction.MxCQueryFirmwareUpdateStatus(updateStatus, updateProgress);
        int status = updateStatus[0];
        string text = SYVEVOUtilities.ParseFirmwareUpdateStatusToString(status, updateProgress[0]);
        SetStatus(text);
        if (status < 0 || status >= STATUS_FINISHED)
        {
            isUpdating = false;
            SetButtons(true);
        }
    }

    void SetStatus(string text)
    {
        if (text != "" && text != lastStatus) Debug.Log("firmware update: " + text);
        lastStatus = text;
        if (statusText != null) statusText.text = text;
    }

    void SetButtons(bool bEnable)
    {
        updateButton.SetInteractable(bEnable);
        closeButton.SetInteractable(bEnable);
    }
}
