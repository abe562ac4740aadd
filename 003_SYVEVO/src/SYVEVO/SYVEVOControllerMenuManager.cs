using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SYVEVO
{
    /// <summary>
    /// One setup panel per player, the start-warning panel and the "next player" button. Init
    /// (called by MOXIUIManager.Start once the controllers exist) clones panelTemplate once per
    /// controller (or uses playerPanels as given when there is no template), initialises each panel
    /// and shows the first; the next-player button reveals the next one. It feeds the panels from
    /// the manager's responses (connection, then a device check for live suits; check device,
    /// calibration, capture, stop) and re-reads
    /// the device status of running panels every statusRefreshInterval seconds.
    /// Expected scene fields: panelTemplate (inactive panel, its references to the shared warning
    /// panel stay shared) and panelParent (default: the template's parent) or playerPanels;
    /// nextPlayerButton; startWarningPanel with startWarningConfirmButton, startWarningCancelButton
    /// (the same button each panel's startWarningCancelButton field names) and dontAskAgainToggle.
    /// </summary>
    public class SYVEVOControllerMenuManager : MonoBehaviour
    {
        public SYVEVOControllerMenuBehaviour panelTemplate;
        public Transform panelParent;
        public List<SYVEVOControllerMenuBehaviour> playerPanels = new List<SYVEVOControllerMenuBehaviour>();
        public bool addFileOption = true;

        public Button nextPlayerButton;

        public GameObject startWarningPanel;
        public Button startWarningConfirmButton;
        public Button startWarningCancelButton;
        public Toggle dontAskAgainToggle;
        /// <summary>Set when the warning is confirmed with "don't ask again"; start then runs at once.</summary>
        public bool isDontAskAgain = false;

        public float statusRefreshInterval = 1.0f;

        // Kept for the native side, which may call it after MxCCheckDevice returns.
        static readonly SYVEVOCheckDeviceCallback checkDeviceCB = SYVEVOManager.SYVEVOCheckDeviceResponse;

        SYVEVOManager manager;
        SYVEVOControllerMenuBehaviour warningTarget;
        int shownPanels = 0;
        float fRefreshTime = 0.0f;
        readonly Dictionary<SYVEVOControllerMenuBehaviour, Animator> knownAvatars = new Dictionary<SYVEVOControllerMenuBehaviour, Animator>();

        public void Init(MOXIUIManager ui)
        {
            manager = ui.GetSYVEVOManager();
            List<SYVEVOController> ctrls = manager.GetMxControllers();
            int count = (ctrls == null) ? 0 : ctrls.Count;

            if (panelTemplate != null)
            {
                panelTemplate.gameObject.SetActive(false);
                playerPanels.Clear();
                Transform parent = panelParent != null ? panelParent : panelTemplate.transform.parent;
                for (int i = 0; i < count; ++i)
                {
                    GameObject go = Instantiate(panelTemplate.gameObject, parent);
                    go.name = panelTemplate.name + i;
                    playerPanels.Add(go.GetComponent<SYVEVOControllerMenuBehaviour>());
                }
            }

            for (int i = 0; i < playerPanels.Count; ++i)
            {
                SYVEVOControllerMenuBehaviour panel = playerPanels[i];
                if (i >= count)
                {
                    panel.gameObject.SetActive(false);
                    continue;
                }
                panel.Init(this, ui, i, addFileOption);
                panel.SetEndEditChannelCallback(c => ui.RefreshCharacter());
                panel.SetConfirmSetupCallback(c => ui.RefreshCharacter());
                knownAvatars[panel] = ctrls[i].GetTargetAvatar();
            }
            shownPanels = Mathf.Min(1, Mathf.Min(count, playerPanels.Count));
            for (int i = 0; i < Mathf.Min(count, playerPanels.Count); ++i)
            {
                playerPanels[i].gameObject.SetActive(i < shownPanels);
            }

            if (nextPlayerButton != null)
            {
                nextPlayerButton.onClick.RemoveListener(OnClickNextPlayer);
                nextPlayerButton.onClick.AddListener(OnClickNextPlayer);
            }
            ShowNextPlayerSettings(false);
            if (startWarningPanel != null) startWarningPanel.SetActive(false);

            manager.mxConnectResponse.AddListener(OnConnectResponse);
            manager.mxCheckDeviceResponse.AddListener(OnCheckDeviceResponse);
            manager.mxCalibrationResponse.AddListener(OnCalibrationResponse);
            manager.mxStartMocapDataResponse.AddListener(OnStartMocapResponse);
            manager.mxStopResponse.AddListener(OnStopResponse);
        }

        void OnDestroy()
        {
            if (manager == null) return;
            manager.mxConnectResponse.RemoveListener(OnConnectResponse);
            manager.mxCheckDeviceResponse.RemoveListener(OnCheckDeviceResponse);
            manager.mxCalibrationResponse.RemoveListener(OnCalibrationResponse);
            manager.mxStartMocapDataResponse.RemoveListener(OnStartMocapResponse);
            manager.mxStopResponse.RemoveListener(OnStopResponse);
        }

        void Update()
        {
            if (manager == null) return;

            // An avatar loaded or changed later is picked up by its panel (start button, name).
            foreach (SYVEVOControllerMenuBehaviour panel in playerPanels)
            {
                SYVEVOController ctrl = panel.GetCurrentUsingMxController();
                if (ctrl == null) continue;
                Animator avatar = ctrl.GetTargetAvatar();
                Animator known;
                knownAvatars.TryGetValue(panel, out known);
                if (avatar != known)
                {
                    knownAvatars[panel] = avatar;
                    panel.UpdateAvatarDataState();
                }
            }

            fRefreshTime += Time.deltaTime;
            if (fRefreshTime < statusRefreshInterval) return;
            fRefreshTime = 0.0f;
            for (int i = 0; i < shownPanels && i < playerPanels.Count; ++i)
            {
                SYVEVOController ctrl = playerPanels[i].GetCurrentUsingMxController();
                if (ctrl != null && ctrl.GetSyvevoID() > 0)
                {
                    playerPanels[i].RefreshUIStatusByDeviceStatus();
                }
            }
        }

        SYVEVOControllerMenuBehaviour FindPanel(SYVEVOController ctrl)
        {
            if (ctrl == null) return null;
            foreach (SYVEVOControllerMenuBehaviour panel in playerPanels)
            {
                if (panel != null && panel.GetCurrentUsingMxController() == ctrl) return panel;
            }
            return null;
        }

        public void UpdatePlayerPanelStatus(SYVEVOController ctrl)
        {
            SYVEVOControllerMenuBehaviour panel = FindPanel(ctrl);
            if (panel != null) panel.RefreshUIStatusByDeviceStatus();
        }

        /// <summary>Clears every calibration mark of the controller's panel.</summary>
        public void ClearPlayerPanelCalibration(SYVEVOController ctrl)
        {
            SYVEVOControllerMenuBehaviour panel = FindPanel(ctrl);
            if (panel == null) return;
            for (int d = 1; d <= MOXICFunction.MxMaxIMUDevices; ++d)
            {
                panel.UpdateCalibrationStatus(d, false);
            }
        }

        #region next player
        /// <summary>Shows the next-player button, only while a hidden panel is left.</summary>
        public void ShowNextPlayerSettings(bool bShow)
        {
            if (nextPlayerButton != null)
            {
                nextPlayerButton.gameObject.SetActive(bShow && shownPanels < playerPanels.Count);
            }
        }

        public void OnClickNextPlayer()
        {
            if (shownPanels >= playerPanels.Count) return;
            playerPanels[shownPanels].gameObject.SetActive(true);
            ++shownPanels;
            ShowNextPlayerSettings(false);
        }
        #endregion

        #region start warning
        /// <summary>Asks before starting; the confirm button starts the given panel's controller.</summary>
        public void ShowStartWarningPanel(SYVEVOControllerMenuBehaviour panel)
        {
            if (startWarningPanel == null)
            {
                panel.onClickStartButton();
                return;
            }
            warningTarget = panel;
            // Panels clear the cancel button's listeners in their Init, so both are bound here.
            if (startWarningConfirmButton != null)
            {
                startWarningConfirmButton.onClick.RemoveAllListeners();
                startWarningConfirmButton.onClick.AddListener(OnConfirmStartWarning);
            }
            if (startWarningCancelButton != null)
            {
                startWarningCancelButton.onClick.RemoveAllListeners();
                startWarningCancelButton.onClick.AddListener(CloseStartWarningPanel);
            }
            startWarningPanel.SetActive(true);
        }

        public void OnConfirmStartWarning()
        {
            SYVEVOControllerMenuBehaviour panel = warningTarget;
            isDontAskAgain = dontAskAgainToggle != null && dontAskAgainToggle.isOn;
            CloseStartWarningPanel();
            if (panel != null) panel.onClickStartButton();
        }

        public void CloseStartWarningPanel()
        {
            warningTarget = null;
            if (startWarningPanel != null) startWarningPanel.SetActive(false);
        }
        #endregion

        #region manager events
        void OnConnectResponse(SYVEVOController ctrl, eConnectionCode code)
        {
            SYVEVOControllerMenuBehaviour panel = FindPanel(ctrl);
            if (panel == null) return;
            if (code == eConnectionCode.OK)
            {
                panel.UpdateBodyLinked(ctrl.GetCurrentLinkedBody());
                // A live suit is asked which parts are linked; the answer lights the linked body.
                if (ctrl.GetChannelID() >= 0)
                {
                    MOXICFunction.MxCCheckDevice(ctrl.GetSyvevoID(), checkDeviceCB);
                }
            }
            panel.RefreshUIStatusByDeviceStatus();
        }

        void OnCheckDeviceResponse(SYVEVOController ctrl, byte linkStatus)
        {
            SYVEVOControllerMenuBehaviour panel = FindPanel(ctrl);
            if (panel == null) return;
            panel.UpdateBodyLinked(LinkedType(linkStatus));
            panel.RefreshUIStatusByDeviceStatus();
        }

        /// <summary>A calibration response re-reads the calibrated mark of every sensor.</summary>
        void OnCalibrationResponse(SYVEVOController ctrl, byte linkStatus, int nIMU, bool bOK)
        {
            SYVEVOControllerMenuBehaviour panel = FindPanel(ctrl);
            if (panel == null) return;
            panel.UpdateBodyLinked(LinkedType(linkStatus));
            uint id = ctrl.GetSyvevoID();
            for (int d = 1; d <= MOXICFunction.MxMaxIMUDevices; ++d)
            {
                panel.UpdateCalibrationStatus(d, id > 0 && MOXICFunction.MxCIsDeviceCalibration(id, d));
            }
            panel.RefreshUIStatusByDeviceStatus();
        }

        void OnStartMocapResponse(SYVEVOController ctrl, bool bOK, int result)
        {
            UpdatePlayerPanelStatus(ctrl);
        }

        void OnStopResponse(SYVEVOController ctrl, int result, bool bOK)
        {
            UpdatePlayerPanelStatus(ctrl);
        }

        /// <summary>Bits 0 and 1 of the native link byte are the upper and lower suit.</summary>
        static eBodyLinkedType LinkedType(byte linkStatus)
        {
            return (eBodyLinkedType)(linkStatus & 3);
        }
        #endregion
    }
}
