using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using SYVEVO;

/// <summary>
/// Holds the program's panels together. At Start it creates the controllers
/// (SYVEVOManager.SetPlayerNumber with the configured maximum, unless some exist), hands them to the
/// player menu, and routes manager events: errors open an error panel, a connected FILE controller
/// binds the playback panel. Expected scene fields (all optional except what a job uses):
/// syvevoManager (else SYVEVOManager.Instance()), playerMenu, editingButton (shows or hides the
/// player menu, the per-player setup UI), vmcButton, settingButton and
/// settingUI, deviceInfo, fwUpdatePanel, fwSelectPanel, errorInfo (template whose root is inactive),
/// playback (its object is hidden until a FILE controller connects), mxRecordComponent.
/// </summary>
public class MOXIUIManager : MonoBehaviour
{
    public static MOXIUIManager instance;

    public SYVEVOManager syvevoManager;
    public SYVEVOControllerMenuManager playerMenu;
    public Button editingButton;
    public Button vmcButton;
    public Button settingButton;
    public MOXIPSettingUI settingUI;
    public SYVEVODeviceInfo deviceInfo;
    public MOXIFWUpdatePanel fwUpdatePanel;
    public MOXIFWSelectPanel fwSelectPanel;
    public SYVEVOErrorInfo errorInfo;
    public MOXIUIMXSPlayback playback;
    public SYVEVORecordComponent mxRecordComponent;

    Action<int> editCharacterCB;
    Action refreshCharacterCB;
    SYVEVOManager subscribedManager;

    /// <summary>Whether the per-player setup UI is shown.</summary>
    public bool isEditing
    {
        get { GameObject ui = GetEditingUI(); return ui != null && ui.activeSelf; }
    }

    void Awake()
    {
        instance = this;
    }

    void Start()
    {
        SYVEVOManager mgr = GetSYVEVOManager();
        if (mgr != null)
        {
            List<SYVEVOController> ctrls = mgr.GetMxControllers();
            if (ctrls == null || ctrls.Count == 0)
            {
                mgr.SetPlayerNumber(mgr.GetMaxPlayerNumber());
            }
            mgr.mxConnectResponse.AddListener(OnConnectResponse);
            mgr.mxErrorResponse.AddListener(OnErrorResponse);
            subscribedManager = mgr;
        }

        if (editingButton != null) editingButton.onClick.AddListener(() => EnableEditingUI(!isEditing));
        if (settingButton != null) settingButton.onClick.AddListener(OpenSettings);
        if (playback != null && playback.currentMXController == null) playback.gameObject.SetActive(false);

        if (playerMenu != null)
        {
            playerMenu.Init(this);
        }
    }

    void OnDestroy()
    {
        if (subscribedManager != null)
        {
            subscribedManager.mxConnectResponse.RemoveListener(OnConnectResponse);
            subscribedManager.mxErrorResponse.RemoveListener(OnErrorResponse);
        }
        if (instance == this) instance = null;
    }

    public SYVEVOManager GetSYVEVOManager()
    {
        return syvevoManager != null ? syvevoManager : SYVEVOManager.Instance();
    }

    GameObject GetEditingUI()
    {
        return playerMenu != null ? playerMenu.gameObject : null;
    }

    #region callbacks
    public void SetEditCharacterCB(Action<int> cb)
    {
        editCharacterCB = cb;
    }

    public void SetRefreshCharacterCallback(Action cb)
    {
        refreshCharacterCB = cb;
    }

    /// <summary>Opens the avatar editing of one player.</summary>
    public void OnEditCharacter(int playerIndex)
    {
        if (editCharacterCB != null) editCharacterCB(playerIndex);
    }

    /// <summary>Tells listeners that a player's avatar or setup (e.g. its channel) changed.</summary>
    public void RefreshCharacter()
    {
        if (refreshCharacterCB != null) refreshCharacterCB();
    }
    #endregion

    #region panels
    public void ShowDeviceInformation(SYVEVOController ctrl, bool show)
    {
        if (deviceInfo == null) return;
        if (show) deviceInfo.Open(ctrl);
        else deviceInfo.Close();
    }

    public void OpenFWUpdatePanel(SYVEVOController ctrl, MOXIFWUpdatePanel.eFWUpdateType type, string productId,
        bool unknownPart = false)
    {
        if (fwUpdatePanel != null) fwUpdatePanel.Open(ctrl, type, productId, unknownPart);
    }

    public void OpenFWSelectPanel(SYVEVOController ctrl, MOXIFWUpdatePanel.eFWUpdateType type, bool unknownPart)
    {
        if (fwSelectPanel != null) fwSelectPanel.Open(ctrl, type, unknownPart);
    }

    public void OpenSettings()
    {
        if (settingUI == null) return;
        if (settingUI.gameObject.activeSelf) settingUI.RefreshSystemUI();
        else settingUI.gameObject.SetActive(true);
    }

    public void EnableVMCButton(bool bEnable)
    {
        vmcButton.SetInteractable(bEnable);
    }

    public void EnableEditingUI(bool bEnable)
    {
        GameObject ui = GetEditingUI();
        if (ui != null) ui.SetActive(bEnable);
    }

    public void EnableEditingBtn(bool bEnable)
    {
        if (editingButton != null) editingButton.gameObject.SetActive(bEnable);
    }
    #endregion

    #region manager events
    void OnErrorResponse(SYVEVOController ctrl, int iErrorType, int size, byte[] errorData)
    {
        if (errorInfo != null && ctrl != null)
        {
            errorInfo.OpenInstantiate(ctrl.GetChannelID(), iErrorType, size, errorData);
        }
    }

    /// <summary>A FILE controller (negative channel) drives the playback panel while connected.</summary>
    void OnConnectResponse(SYVEVOController ctrl, eConnectionCode code)
    {
        if (playback == null || ctrl == null || ctrl.GetChannelID() >= 0)
        {
            return;
        }
        if (code == eConnectionCode.OK)
        {
            if (playback.SetupMXSController(ctrl))
            {
                playback.gameObject.SetActive(true);
            }
        }
        else if (playback.currentMXController == ctrl)
        {
            playback.SetupMXSController(null);
            playback.currentMXController = null;
            playback.gameObject.SetActive(false);
        }
    }
    #endregion
}
