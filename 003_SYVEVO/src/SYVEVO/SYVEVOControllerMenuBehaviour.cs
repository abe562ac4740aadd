/*
 * Runs one player's setup and capture panel, binding its dropdowns, input fields, toggles and
 * buttons to a single SYVEVOController taken from the manager's controller list by player index.
 * Init must run before anything else: it caches the parent transforms of the action buttons, fills
 * the gloves and connection-type dropdowns, selects WIFI, installs the listeners and draws the
 * panel from the controller's state. Button handlers call the controller or manager, then redraw
 * through ForceRefreshUIStatus with a fixed status code, while RefreshUIStatusByDeviceStatus
 * redraws from the status the controller reports. Both reach SetupUIStatus, which hides every
 * action panel, shows the ones for the given status, and records that status in _uiMocapStatus so
 * some changes run only on a change of status. Choosing WIFI or editing the channel field moves
 * the chosen channel past any value another controller already holds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SYVEVO
{
    /// <summary>
    /// Each instance serves one player index. Every handler reads and writes the controller stored
    /// in _mxController, so the panel and the controller's fields (channel, gloves type, port, move
    /// flag) stay in step only through these handlers.
    /// </summary>
    public class SYVEVOControllerMenuBehaviour : MonoBehaviour
    {

        /// <summary>
        /// Invoked by OnChannelEndEdit after each edit of the channel field, whether or not the
        /// text parsed, with the controller whose channel may have changed.
        /// </summary>
        public delegate void EndEditChannelCallback(SYVEVOController mxCtrl);
        /// <summary>
        /// Invoked by the avatar edit button; Init sets it to a lambda that calls
        /// manager.OnEditCharacter with this player's index.
        /// </summary>
        public delegate void EditCharacterCallback();
        /// <summary>
        /// Invoked by onClickStartButton only after StartSYVEVOController returns a nonzero result.
        /// </summary>
        public delegate void ConfirmSetupCallback(SYVEVOController mxCtrl);


        [Header("UI")]
        [SerializeField]
        MOXIUILinkedBody bodyLinked;
        [SerializeField]
        MOXIUICalBody calibrationBody;

        [SerializeField]
        TMP_Dropdown   connectTypeDropDown;

        [SerializeField]
        Transform wifiOptionParent;

        [SerializeField]
        TMP_InputField channelInputField;

        [SerializeField]
        TMP_Text bindAvatarNameText;
        [SerializeField]
        GameObject editAvatarButtonPanel;
        [SerializeField]
        Button editAvararBtn;
        [SerializeField]
        GameObject editAvararPanel;

        #region "MOCAP Control Buttons"
        [SerializeField]
        Button startNextBtn;
        [SerializeField]
        Button startWarningCancelButton;

        [SerializeField]
        Button backToMainBtn;

        [SerializeField]
        Button deviceInfoBtn;

        [SerializeField]
        TMP_Dropdown glovesSelections;
        [SerializeField]
        TMP_InputField glovesInputPort;
        [SerializeField]
        TMP_Text glovesInputTitle;

        [SerializeField]
        Toggle dynTerrainToggle;

        [SerializeField]
        Button connectBtn;
        [SerializeField]
        Button disconnectBtn;

        [SerializeField]
        Button StartCalibrationBtn;
        [SerializeField]
        Button StopCalibrationBtn;
        [SerializeField]
        Button setPoseBtn;
        [SerializeField]
        Button stopCaptureBtn;

        [SerializeField]
        Toggle isMoveToggle;

        [SerializeField]
        TMP_Text playerStateText;

        [SerializeField]
        Transform calibrationHintImage;
        Animator calibrationHintAnimator;


        #endregion

        MOXIUIManager   _manager;

        SYVEVOControllerMenuManager   _playerMenu;

        /// <summary>
        /// Last status drawn by SetupUIStatus. It starts at -1 and ResetUIToSetup sets it back to
        /// -1, so the next draw of any other code counts as a change of status.
        /// </summary>
        int _uiMocapStatus = -1;

        /// <summary>
        /// The seven parent transforms below are cached in Init from the button fields, and whole
        /// panels are shown or hidden through them, so Init must run before any method that uses
        /// them.
        /// </summary>
        Transform _startNextParent;
        Transform _connectPanelParent;
        Transform _calibrationOptionParent;
        Transform _stopCalibrationOptionParent;
        Transform _setPoseParent;
        Transform _disconnectPanelParent;
        Transform _stopCaptureParent;

        int _playerIdx;
        SYVEVOController _mxController;
        Coroutine connectStateCoroutine;

        EndEditChannelCallback  endEditChannelCB;
        EditCharacterCallback   editCharacterCB;
        /// <summary>
        /// Init and UpdateAvatarDataState replace this with the bound avatar's GameObject name or
        /// with an empty string; SetSetupButton shows the start-next panel only when it is not
        /// empty.
        /// </summary>
        string avatarName = "NULL"; 

        /// <summary>
        /// Set true only after a successful start in onClickStartButton, and set false in Init and
        /// after a successful stop in OnClickBackToMain; while true, SetSetupButton leaves the
        /// start-next panel as it is.
        /// </summary>
        bool    isSetup = false; 

        GameObject targetAvatar;

        #region FOR_PUBLIC_METHODS
        public SYVEVOController GetCurrentUsingMxController()
        {
            // Null until Init or UpdateAvatarDataState has fetched a controller through a live
            // manager.
            return _mxController;
        }

        public void ShowAvatarNamePanel( bool bShow )
        {
            if (editAvararPanel == null)
            {
                return;
            }
            editAvararPanel.SetActive(bShow);
        }

        public void ShowAvatarButton( bool bShow )
        {
            // Shows or hides the button's parent object, so anything else under that parent
            // changes with it.
            if (editAvararBtn == null || editAvararBtn.transform.parent == null)
            {
                return;
            }
            editAvararBtn.transform.parent.gameObject.SetActive(bShow);
        }

        public void SetEndEditChannelCallback(EndEditChannelCallback func)
        {
            endEditChannelCB = func;
        }

        /// <summary>
        /// Public, so callers can also assign it directly instead of going through
        /// SetConfirmSetupCallback.
        /// </summary>
        public ConfirmSetupCallback confirmSetupCB;
        public void SetConfirmSetupCallback(ConfirmSetupCallback func)
        {
            confirmSetupCB = func;
        }

        public void SetClickEditCallback(EditCharacterCallback func)
        {
            editCharacterCB = func;
        }

        /// <summary>
        /// playerNum indexes both the manager's controller list and the OnEditCharacter call.
        /// bAddFileOption adds a third FILE entry to the connection-type dropdown.
        /// </summary>
        public void Init(SYVEVOControllerMenuManager playerMenu, MOXIUIManager manager, int playerNum,
            bool bAddFileOption)
        {
            isSetup = false;
            _manager = manager;
            _playerMenu = playerMenu;
            _playerIdx = playerNum;
            // Each of these dereferences a serialized button, so all seven button fields must be
            // assigned in the inspector.
            _startNextParent = startNextBtn.transform.parent;
            _connectPanelParent = connectBtn.transform.parent;
            _calibrationOptionParent = StartCalibrationBtn.transform.parent;
            _stopCalibrationOptionParent = StopCalibrationBtn.transform.parent;
            _setPoseParent = setPoseBtn.transform.parent;
            _disconnectPanelParent = disconnectBtn.transform.parent;
            _stopCaptureParent = stopCaptureBtn.transform.parent;

            EnableDeviceInfoBtn(false);
            EnableBackToMainBtn(false);

            if (glovesSelections != null)
            {
                // Replaces the options with one entry per name of eGlovesControllType, in
                // declaration order. The handlers later cast the selected index straight back to
                // the enum, so option i has to stay the i-th name. A name such as MANUS_HAND is
                // shown as "MANUS HAND".
                glovesSelections.options = new List<TMP_Dropdown.OptionData>();

                string[] glovesOptions = System.Enum.GetNames(typeof(SYVEVOController.eGlovesControllType));

                for (int i = 0; i < glovesOptions.Length; ++i)
                {
                    TMP_Dropdown.OptionData data = new TMP_Dropdown.OptionData();
                    data.text = glovesOptions[i].Replace("_", " ");
                    glovesSelections.options.Add(data);
                }
            }

            EnableDynTerrainControl(false);

            if (calibrationHintImage != null)
            {
                calibrationHintAnimator = calibrationHintImage.GetComponent<Animator>();
            }

            // The lambda captures manager and playerNum as they were passed to this call.
            SetClickEditCallback(() => 
            {
                manager.OnEditCharacter(playerNum);
            });

            Animator targetAnimator = null;
            // Unity's bool conversion is false both for null and for a destroyed manager; in
            // either case no controller is fetched here and _mxController keeps its previous
            // value.
            if (_manager)
            {
                _mxController = _manager.GetSYVEVOManager().GetMxControllers()[playerNum];
                channelInputField.text = _mxController.GetChannelID().ToString();
                targetAnimator = _mxController.GetTargetAvatar();
            }
            if ((targetAnimator != null))
            {
                avatarName = targetAnimator.gameObject.name;
            }
            else
            {
                avatarName = "";
            }

            // Every Init resets the controller to no gloves. bUpdateUI is true, so the dropdown is
            // moved to NO_GLOVES with its listener detached, and mxBeUseGloves is cleared.
            EnableGloves(SYVEVOController.eGlovesControllType.NO_GLOVES, true);

            if (bindAvatarNameText)
            {
                bindAvatarNameText.text = avatarName;
            }

            if (_mxController != null)
            {
                if (isMoveToggle)
                {
                    isMoveToggle.isOn = _mxController.mxBeMove;
                }
            }

            // The listener is removed first so that rebuilding the options and setting value to 1
            // do not fire onSelectedConnectionMode. It is then called once by hand below, and
            // InitUIEvent adds the listener back.
            connectTypeDropDown.onValueChanged.RemoveAllListeners();
            List<TMP_Dropdown.OptionData> optData = connectTypeDropDown.options;
            optData.Clear();
            // The option index is what onSelectedConnectionMode branches on: 0 is USB, 1 is WIFI,
            // and any other index (the FILE entry at 2) is the third branch.
            optData.Add(new TMP_Dropdown.OptionData("USB"));
            optData.Add(new TMP_Dropdown.OptionData("WIFI"));
            var mxControllers = SYVEVOManager.Instance().GetMxControllers();

            // FILE is offered only when the flag is set and the singleton SYVEVOManager returns a
            // non-null controller list.
            if (mxControllers != null && bAddFileOption)
            {
                optData.Add(new TMP_Dropdown.OptionData("FILE"));
            }
            // WIFI is selected by default, so the call below makes sure this controller has a
            // channel of at least 1.
            connectTypeDropDown.value = 1;
            connectTypeDropDown.RefreshShownValue();

            onSelectedConnectionMode(connectTypeDropDown.value);

            UpdateStatus("Waiting");

            // init ui event.
            InitUIEvent();

            // Runs after the listeners are installed, so the panels match whatever device state
            // the controller already has.
            RefreshUIStatusByDeviceStatus();
        }

        /// <summary>
        /// Each listener is removed before it is added, so calling Init more than once does not
        /// stack duplicate handlers.
        /// </summary>
        void InitUIEvent()
        {
            if (null != editAvararBtn)
            {
                editAvararBtn.onClick.RemoveAllListeners();
            }
            startNextBtn.onClick.RemoveAllListeners();

            if (backToMainBtn != null)
            {
                backToMainBtn.onClick.RemoveAllListeners();
            }

            if (deviceInfoBtn != null)
            {
                deviceInfoBtn.onClick.RemoveAllListeners();
            }

            if (glovesSelections != null)
            {
                glovesSelections.onValueChanged.RemoveAllListeners();
            }

            if (dynTerrainToggle != null)
            {
                dynTerrainToggle.onValueChanged.RemoveAllListeners();
            }

            startWarningCancelButton.onClick.RemoveAllListeners();

            connectBtn.onClick.RemoveAllListeners();
            disconnectBtn.onClick.RemoveAllListeners();
            StartCalibrationBtn.onClick.RemoveAllListeners();
            StopCalibrationBtn.onClick.RemoveAllListeners();
            setPoseBtn.onClick.RemoveAllListeners();
            stopCaptureBtn.onClick.RemoveAllListeners();
            connectTypeDropDown.onValueChanged.RemoveAllListeners();
            isMoveToggle.onValueChanged.RemoveAllListeners();
            channelInputField.onEndEdit.RemoveAllListeners();

            if (null != editAvararBtn)
            {
                editAvararBtn.onClick.AddListener(onClickBoneBindBtn);
            }
            startNextBtn.onClick.AddListener(OnClickStartNext);

            if (backToMainBtn != null)
            {
                backToMainBtn.onClick.AddListener(OnClickBackToMain);
            }

            if (deviceInfoBtn != null)
            {
                deviceInfoBtn.onClick.AddListener(OnClickDeviceInformation);
            }

            if (glovesSelections != null)
            {
                glovesSelections.onValueChanged.AddListener(onGlovesSelectionChanged);
            }

            if (dynTerrainToggle != null)
            {
                dynTerrainToggle.onValueChanged.AddListener(onDynTerrainToggleChanged);
            }

            connectBtn.onClick.AddListener(onClickConnectButton);
            disconnectBtn.onClick.AddListener(onClickDisconnectButton);
            StartCalibrationBtn.onClick.AddListener(onClickCalibrationButton);
            StopCalibrationBtn.onClick.AddListener(onClickStopCalibrationButton);
            setPoseBtn.onClick.AddListener(OnClickSetPoseButton);
            stopCaptureBtn.onClick.AddListener(OnClickStopCaptureButton);
            connectTypeDropDown.onValueChanged.AddListener(onSelectedConnectionMode);
            isMoveToggle.onValueChanged.AddListener(OnMoveToggle);

            channelInputField.onEndEdit.AddListener(OnChannelEndEdit);
        }

        #endregion

        /// <summary>
        /// Stores the channel that fits the connection mode and sets up the channel field and
        /// gloves controls to match, then re-checks whether the start-next panel should show.
        /// </summary>
        public void onSelectedConnectionMode(int iValue)
        {
            if (iValue == 0)
            {
                // USB always uses channel 0 and the field becomes read-only.
                channelInputField.text = "0";
                _mxController.SetChannelID(0);
                channelInputField.readOnly = true;
                ShowInputChannel(false);
                EnableGlovesControl(true);

            }
            else if (iValue == 1)
            {
                // An existing channel of 1 or more is kept as it is; only a channel below 1
                // triggers the search for a free one.
                int cid = _mxController.GetChannelID();
                if (cid < 1)
                {
                    cid = 1;
                    var mxControllers = _manager.GetSYVEVOManager().GetMxControllers();
                    // When another controller holds cid, cid is bumped (wrapping from 255 back to
                    // 1) and i is set to -1, so the ++i restarts the scan at index 0. For example,
                    // if other controllers hold 1 and 2: 1 collides and becomes 2, the rescan
                    // finds 2 and makes it 3, and a full pass finds no clash, so 3 is stored.
                    for (int i = 0; i < mxControllers.Count; ++i)
                    {
                        if (mxControllers[i] != _mxController && mxControllers[i].GetChannelID() == cid)
                        {
                            ++cid;
                            if (cid > 255)
                            {
                                cid = 1;
                            }
                            i = -1;
                        }
                    }
                    _mxController.SetChannelID(cid);
                }

                channelInputField.text = cid.ToString();
                channelInputField.readOnly = false;
                ShowInputChannel(true);
                EnableGlovesControl(true);

            }
            else
            {
                // FILE mode stores channel -1. The calibration, pose and capture handlers return
                // early for a channel below 0, and the start checks ignore gloves for it.
                channelInputField.text = "-1";
                _mxController.SetChannelID(-1);
                channelInputField.readOnly = true;
                ShowInputChannel(false);
                // Gloves controls are hidden for FILE; EnableGlovesControl also hides them
                // whenever the dropdown is on index 2.
                EnableGlovesControl(false);
            }

            SetSetupButton();
        }

        /// <summary>
        /// Clamps the typed number to 1..255, or forces it to 0 in USB mode, then moves it past
        /// channels held by other controllers in the same way as onSelectedConnectionMode. For
        /// example, "300" is clamped to 255; if another controller holds 255 it becomes 256, wraps
        /// to 1, and the scan restarts from there.
        /// </summary>
        private void OnChannelEndEdit(string value)
        {
            int cid;
            if (int.TryParse(value, out cid))
            {
                if (cid < 1) { cid = 1; }
                if (cid > 255) { cid = 255; }
                // In USB mode the loop below still runs on 0, so if another controller also holds
                // 0 this controller is moved to 1.
                if (connectTypeDropDown && connectTypeDropDown.value == 0)
                {
                    cid = 0;
                }

                var mxControllers = _manager.GetSYVEVOManager().GetMxControllers();
                for (int i = 0; i < mxControllers.Count; ++i)
                {
                    if (mxControllers[i] != _mxController && mxControllers[i].GetChannelID() == cid)
                    {
                        ++cid;
                        if (cid > 255)
                        {
                            cid = 1;
                        }
                        i = -1;
                    }
                }

                _mxController.SetChannelID(cid);

                SetSetupButton();
            }

            // Runs even when parsing failed, so text that is not a number is replaced with the
            // controller's current mxChannel.
            channelInputField.text = _mxController.mxChannel.ToString();

            if (endEditChannelCB != null)
            {
                endEditChannelCB(_mxController);
            }
        }

        private void OnDestroy()
        {
            if (connectStateCoroutine != null)
            {
                // Stops the stored coroutine, if there is one, when the panel is destroyed.
                StopCoroutine(connectStateCoroutine);
                connectStateCoroutine = null;
            }
        }

        /// <summary>
        /// Validates and starts the controller. It is reached from OnClickStartNext when the player
        /// menu's isDontAskAgain is set; otherwise that handler passes this object to
        /// ShowStartWarningPanel. Returns early, without changing the panel, when the channel is
        /// below -1, when the channel is already in use, or when the gloves check fails.
        /// </summary>
        public void onClickStartButton()
        {
            int cid = _mxController.GetChannelID();

            if (cid < -1)
            {
                return;
            }
            SYVEVOManager mmgr = _manager.GetSYVEVOManager();
            if (mmgr.CheckControllerUsingChannel(_mxController))
            {
                Debug.Log("the channel id is be used to connect");
                return;
            }
            // A channel below 0 (FILE mode) skips every gloves check, even when mxBeUseGloves is
            // set.
            bool bUseGloves = _mxController.mxBeUseGloves;
            if (cid < 0)
            {
                bUseGloves = false;
            }
            if (bUseGloves)
            {
                // VMC gloves need a valid, unused port read from the input field; MANUS types need
                // the manager to report a Manus Core connection, and a warning box is shown when
                // it does not.
                if (_mxController.mxGlovesType == SYVEVOController.eGlovesControllType.VMC)
                {
                    int port = getInputGlovesPort();
                    bool bValid = checkGlovesPortNumber(port);
                    if (!bValid)
                    {
                        Debug.Log("port number is not valid");
                        return;
                    }
                }
                else if (_mxController.mxGlovesType == SYVEVOController.eGlovesControllType.MANUS || _mxController.mxGlovesType == SYVEVOController.eGlovesControllType.MANUS_HAND)
                {
                    if (!mmgr.IsManusCoreConnected())
                    {
                        if (SYVEVOMessageBoxManager.instanse != null)
                        {
                            SYVEVOMessageBoxManager.instanse.ShowInstantiate(_mxController.mxChannel, "Warning", "Manus Connection", "Please make sure the system is connected to the Manus Core.", "OK", "", null);
                        }
                        return;
                    }
                }
            }

            uint retff = mmgr.StartSYVEVOController(_mxController);
            // retff is unsigned, so this branch is taken only for 0, which is reported to the user
            // as a skeleton mapping problem.
            if (retff <= 0)
            {
                if (SYVEVOMessageBoxManager.instanse != null)
                {
                    SYVEVOMessageBoxManager.instanse.ShowInstantiate(_mxController.mxChannel, "Warning", "Bones", "Please make sure the skeleton mapping is set up correctly", "OK", "", null);
                }
                Debug.Log("start mocap device failed");
                return;
            }
            Debug.Log("start mocap ok " + retff.ToString());

            if (confirmSetupCB != null)
            {
                confirmSetupCB(_mxController);
            }
            // Hides the start-next panel and sets isSetup, so SetSetupButton leaves that panel
            // hidden until Init or back-to-main clears isSetup.
            _startNextParent.gameObject.SetActive(false);
            isSetup = true;

            RefreshUIStatusByDeviceStatus();

        }

        public void onClickConnectButton()
        {
            // Redraws at once with a fixed status code instead of waiting for the device to report
            // its own status.
            _manager.GetSYVEVOManager().ConnectDevice(_playerIdx);
            ForceRefreshUIStatus(3);

        }

        public void onClickDisconnectButton()
        {
            // The recording guard applies only when both the message box manager and
            // MOXIUIManager.instance exist; if either is missing, disconnection goes ahead without
            // the check.
            SYVEVOMessageBoxManager mbox = SYVEVOMessageBoxManager.instanse;
            if (mbox != null && MOXIUIManager.instance != null)
            {

                SYVEVORecordComponent recordCmpt = MOXIUIManager.instance.mxRecordComponent;
                if (recordCmpt != null && recordCmpt.IsRecording())
                {
                    mbox.ShowInstantiate(0, "Information", "Recording", "Manual device disconnection is not allowed during recording.", "OK", "", null);
                    return;
                }
            }


            _manager.GetSYVEVOManager().DisconnectDevice(_playerIdx);

            // The panel is refreshed through the player menu here, not through
            // ForceRefreshUIStatus.
            _playerMenu.UpdatePlayerPanelStatus(_mxController);

        }

        public void onClickCalibrationButton()
        {
            // FILE mode, with channel -1, has no device to calibrate, so the click is ignored.
            if (_mxController.GetChannelID() < 0)
            {
                return;
            }
            if (!_mxController.StartMagCalibration())
            {
                Debug.Log("calibration start failed");
                return;
            }

            // Status code 10 takes the separate branch in SetupUIStatus that hides the avatar
            // button, the channel and connection-type rows, the avatar name panel and the gloves
            // controls.
            ForceRefreshUIStatus(10);
        }

        public void onClickStopCalibrationButton()
        {
            if (_mxController.GetChannelID() < 0)
            {
                return;
            }
            if (!_mxController.StopMagCalibration())
            {
                Debug.Log("calibration stop failed");
            }
            // Redraws with code 2 even when stopping failed, so the panel leaves the calibration
            // view either way.
            ForceRefreshUIStatus(2);

        }

        public void OnClickSetPoseButton()
        {
            if (_mxController.GetChannelID() < 0)
            {
                return;
            }
            // The manager's isRecordRawData flag chooses raw-only or BVH-only data for the
            // capture.
            bool bRawData = _manager.GetSYVEVOManager().isRecordRawData;
            if (!_mxController.DoCapture(bRawData ? eMocapDataType.DATA_TYPE_RAW_ONLY : eMocapDataType.DATA_TYPE_BVH_ONLY))
            {
                Debug.Log("set pose start failed " + _mxController.GetChannelID().ToString());
                return;
            }

            ForceRefreshUIStatus(20);

        }
        public void OnClickStopCaptureButton()
        {
            if (_mxController.GetChannelID() < 0)
            {
                return;
            }
            // StopCapture is called with true; the panel is redrawn with code 2 whether or not the
            // stop succeeded.
            if (!_mxController.StopCapture(true))
            {
                Debug.Log("Capture stop failed");
            }

            ForceRefreshUIStatus(2);


        }

        void onClickBoneBindBtn()
        {
            // Does nothing when no callback is set; Init always sets one.
            if (editCharacterCB != null)
            {
                editCharacterCB();
            }
        }

        /// <summary>
        /// ALL and FILE both light the upper and lower body halves, UPPER and LOWER light one half
        /// each, and any other value (NONE included) turns both off. The linked view and the
        /// calibration view are then both updated from the controller.
        /// </summary>
        public void UpdateBodyLinked(eBodyLinkedType linkedType)
        {
            if (linkedType == eBodyLinkedType.SYVEVO_LINKED_ALL)
            {
                bodyLinked.EnableUpperBodyStatus(true);
                bodyLinked.EnableLowerBodyStatus(true);
            }
            else if (linkedType == eBodyLinkedType.SYVEVO_LINKED_UPPER)
            {
                bodyLinked.EnableUpperBodyStatus(true);
                bodyLinked.EnableLowerBodyStatus(false);
            }
            else if (linkedType == eBodyLinkedType.SYVEVO_LINKED_LOWER)
            {
                bodyLinked.EnableUpperBodyStatus(false);
                bodyLinked.EnableLowerBodyStatus(true);
            }
            else if (linkedType == eBodyLinkedType.SYVEVO_LINKED_FILE)
            {
                bodyLinked.EnableUpperBodyStatus(true);
                bodyLinked.EnableLowerBodyStatus(true);
            }
            else
            {
                bodyLinked.EnableUpperBodyStatus(false);
                bodyLinked.EnableLowerBodyStatus(false);
            }

            bodyLinked.UpdateMOTiBodyStatus(_mxController);
            calibrationBody.UpdateBodyLinkedSensor(linkedType, _mxController);
        }

        public void UpdateCalibrationStatus(int iDevice, bool bCalibrated)
        {
            calibrationBody.UpdateCalibrationStatus(iDevice, bCalibrated);
        }

        /// <summary>
        /// Undoes the locking that SetupUIStatus applies: the setup inputs become editable again,
        /// every action panel is hidden and the setup rows are shown.
        /// </summary>
        public void ResetUIToSetup()
        {
            MOXIUIButtonHelper.SetInteractable(connectTypeDropDown, true);
            MOXIUIButtonHelper.SetInteractable(channelInputField, true);
            MOXIUIButtonHelper.SetInteractable(glovesSelections, true);
            MOXIUIButtonHelper.SetInteractable(glovesInputPort, true);
            MOXIUIButtonHelper.SetInteractable(editAvararBtn, true);
            bodyLinked.gameObject.SetActive(true);
            _connectPanelParent.gameObject.SetActive(false);
            _calibrationOptionParent.gameObject.SetActive(false);
            _stopCalibrationOptionParent.gameObject.SetActive(false);
            _setPoseParent.gameObject.SetActive(false);
            _stopCaptureParent.gameObject.SetActive(false);
            _disconnectPanelParent.gameObject.SetActive(false);
            calibrationBody.gameObject.SetActive(false);
            _playerMenu.ShowNextPlayerSettings(false);
            EnableBackToMainBtn(false);
            EnableDeviceInfoBtn(false);
            EnableGlovesControl(true);
            ShowAvatarButton(true);
            connectTypeDropDown.transform.parent.gameObject.SetActive(true);
            ShowInputChannel(true);
            ShowAvatarNamePanel(true);

            SetSetupButton();

            // Setting -1 makes the next SetupUIStatus call treat its status as new, so its
            // change-only branches run again.
            _uiMocapStatus = -1;
        }

        /// <summary>
        /// The WIFI options (the channel field's row) are visible only when asked for and the
        /// connection dropdown is on WIFI (index 1).
        /// </summary>
        void ShowInputChannel(bool bShow)
        {
            if (bShow)
            {
                if (connectTypeDropDown.value == 1)
                {
                    wifiOptionParent.gameObject.SetActive(true);
                }
                else
                {
                    wifiOptionParent.gameObject.SetActive(false);
                }
            }
            else
            {
                wifiOptionParent.gameObject.SetActive(false);
            }

        }

        /// <summary>
        /// Redraws in three steps. First it locks every setup input and hides every action panel.
        /// Next it sets the visibility of the setup rows, where code 10 hides them and any other
        /// code shows them. Last it shows the panels for the given status and stores that status in
        /// _uiMocapStatus.
        /// </summary>
        void SetupUIStatus(int iStatus)
        {
            MOXIUIButtonHelper.SetInteractable(connectTypeDropDown, false);
            MOXIUIButtonHelper.SetInteractable(channelInputField, false);
            MOXIUIButtonHelper.SetInteractable(editAvararBtn, false);
            MOXIUIButtonHelper.SetInteractable(glovesSelections, false);
            MOXIUIButtonHelper.SetInteractable(glovesInputPort, false);

            bodyLinked.gameObject.SetActive(true);
            _connectPanelParent.gameObject.SetActive(false);
            _calibrationOptionParent.gameObject.SetActive(false);
            _stopCalibrationOptionParent.gameObject.SetActive(false);
            _setPoseParent.gameObject.SetActive(false);
            _stopCaptureParent.gameObject.SetActive(false);
            _disconnectPanelParent.gameObject.SetActive(false);
            calibrationBody.gameObject.SetActive(false);
            _playerMenu.ShowNextPlayerSettings(false);
            EnableDeviceInfoBtn(false);
            EnableBackToMainBtn(false);
            EnableDynTerrainControl(false);

            if (iStatus != 10)
            {
                if (calibrationHintImage != null)
                {
                    calibrationHintImage.gameObject.SetActive(false);
                }

                // The channel, connection-type and avatar-name rows are re-shown only when the
                // status differs from the last one drawn, not on every redraw.
                if (iStatus != _uiMocapStatus)
                {
                    ShowInputChannel(true);
                    connectTypeDropDown.transform.parent.gameObject.SetActive(true);
                    ShowAvatarNamePanel(true);
                }

                // Syvevo ID 0 appears to stand for no device bound, so the gloves setup and the
                // avatar button stay editable in that case.
                if (_mxController.GetSyvevoID() == 0)
                {
                    ShowGlovesControl(true, true);
                    ShowAvatarButton(true);
                }
                else
                {
                    ShowGlovesControl(true, false);
                    ShowAvatarButton(false);
                }

            }
            else
            {
                // Code 10 hides the setup rows only on entry, when the previous status differed.
                if (iStatus != _uiMocapStatus)
                {
                    ShowAvatarButton(false);
                    ShowInputChannel(false);
                    connectTypeDropDown.transform.parent.gameObject.SetActive(false);
                    ShowAvatarNamePanel(false);
                    ShowGlovesControl(false, true);
                }
            }


            // Placeholder text for codes that no branch below matches; every matched branch
            // replaces it.
            UpdateStatus(string.Format("ERROR iStatus:{0}", iStatus));
            // Without a controller, the status is recorded and no action panel is shown.
            if (_mxController == null)
            {
                _uiMocapStatus = iStatus;
                return;
            }

            // -1 is the code that ResetUIToSetup leaves behind: the back and connect controls are
            // shown and the linked-body display is reset.
            if (iStatus == -1)
            {
                EnableBackToMainBtn(true);
                _connectPanelParent.gameObject.SetActive(true);
                calibrationBody.gameObject.SetActive(false);

                bodyLinked.InitBodyStatus();
                UpdateStatus("Waiting");
            }
            else if (iStatus == (int)eMocapStatus.STATUS_DEVICE_CHECK_FAIL || iStatus == (int)eMocapStatus.STATUS_INIT_OK)
            {
                _disconnectPanelParent.gameObject.SetActive(true);
                UpdateStatus("Checking Devices");
                // device connect status.
            }
            else if (iStatus == (int)eMocapStatus.STATUS_CONNECTED || iStatus == (int)eMocapStatus.STATUS_NO_DEVICE)
            {
                // The calibration panel is offered only when a body part is linked and the source
                // is not a file. Next-player settings are shown for every linked state except
                // NONE. The ALL_READY branch below applies the same rule.
                var linkedStatus = _mxController.GetCurrentLinkedBody();
                if (linkedStatus == eBodyLinkedType.SYVEVO_LINKED_NONE || linkedStatus == eBodyLinkedType.SYVEVO_LINKED_FILE)
                {
                    _calibrationOptionParent.gameObject.SetActive(false);
                    if (linkedStatus == eBodyLinkedType.SYVEVO_LINKED_NONE)
                    {
                        _playerMenu.ShowNextPlayerSettings(false);
                    }
                    else
                    {
                        _playerMenu.ShowNextPlayerSettings(true);
                    }
                }
                else
                {
                    _calibrationOptionParent.gameObject.SetActive(true);
                    _playerMenu.ShowNextPlayerSettings(true);
                }

                calibrationBody.gameObject.SetActive(false);
                _disconnectPanelParent.gameObject.SetActive(true);
                EnableDeviceInfoBtn(true);
                EnableDynTerrainControl(true);
                UpdateStatus("");
            }
            else if (iStatus == (int)eMocapStatus.STATUS_CONNECTING)
            {
                UpdateStatus("Waiting");
            }
            else if (iStatus == (int)eMocapStatus.STATUS_ALL_READY)
            {
                // all devices ready
                var linkedStatus = _mxController.GetCurrentLinkedBody();
                if (linkedStatus == eBodyLinkedType.SYVEVO_LINKED_NONE || linkedStatus == eBodyLinkedType.SYVEVO_LINKED_FILE)
                {
                    _calibrationOptionParent.gameObject.SetActive(false);
                    if (linkedStatus == eBodyLinkedType.SYVEVO_LINKED_NONE)
                    {
                        _playerMenu.ShowNextPlayerSettings(false);
                    }
                    else
                    {
                        _playerMenu.ShowNextPlayerSettings(true);
                    }
                }
                else
                {
                    _calibrationOptionParent.gameObject.SetActive(true);
                    _playerMenu.ShowNextPlayerSettings(true);
                }
                _disconnectPanelParent.gameObject.SetActive(true);
                calibrationBody.gameObject.SetActive(false);
                EnableDeviceInfoBtn(true);
                EnableDynTerrainControl(true);
                UpdateStatus("");
            }
            else if (iStatus == (int)eMocapStatus.STATUS_CALBRATING)
            {
                bodyLinked.gameObject.SetActive(false);
                calibrationBody.gameObject.SetActive(true);
                _stopCalibrationOptionParent.gameObject.SetActive(true);
                if (calibrationHintImage != null)
                {
                    // On first entry into calibration only, the player panel's calibration marks
                    // are cleared and the hint animation restarts from the "Play" state with no
                    // blend time. Both steps need calibrationHintImage to be assigned.
                    if (_uiMocapStatus != iStatus)
                    {
                        _playerMenu.ClearPlayerPanelCalibration(_mxController);

                        calibrationHintImage.gameObject.SetActive(true);
                        calibrationHintAnimator.CrossFade("Play", 0.0f);
                    }
                }
                UpdateStatus("Calibrating");
            }
            else if (iStatus == (int)eMocapStatus.STATUS_CALBRATION_FINISH)
            {
                // fisnish calibration
                bodyLinked.gameObject.SetActive(false);
                calibrationBody.gameObject.SetActive(true);
                _playerMenu.ShowNextPlayerSettings(true);
                UpdateStatus("Finish Calibration");
            }
            else if (iStatus == 0)
            {
                // Code 0 shows the same connect and back controls as -1.
                bodyLinked.InitBodyStatus();
                _connectPanelParent.gameObject.SetActive(true);
                EnableBackToMainBtn(true);
                UpdateStatus("Waiting");
            }
            else if (iStatus == (int)eMocapStatus.STATUS_CAPTURING_ONLY_RESET_POSE)
            {
                // reset body pose captureing.
                _disconnectPanelParent.gameObject.SetActive(true);
                _stopCaptureParent.gameObject.SetActive(true);
                UpdateStatus("Reset pose");
            }
            else if (iStatus == (int)eMocapStatus.STATUS_CAPTURING_WITH_DATA)
            {
                _disconnectPanelParent.gameObject.SetActive(true);
                _stopCaptureParent.gameObject.SetActive(true);
                EnableDeviceInfoBtn(true);
                EnableDynTerrainControl(true);
                UpdateStatus("Capturing");
            }

            _uiMocapStatus = iStatus;
        }

        /// <summary>
        /// Draws a given status code without asking the device. The move toggle is re-synced first;
        /// setting isOn fires OnMoveToggle only when the value changes, and that writes the same
        /// value back.
        /// </summary>
        void ForceRefreshUIStatus(int iStatus)
        {
            if (_mxController != null)
            {
                if (isMoveToggle)
                {
                    isMoveToggle.isOn = _mxController.mxBeMove;
                }
            }

            // A missing controller, or a SyvevoID of 0 or below, counts as no device: the main
            // action panels are hidden, the hint and body display are reset, and iStatus is
            // ignored.
            if (_mxController == null || _mxController.GetSyvevoID() <= 0)
            {
                _connectPanelParent.gameObject.SetActive(false);
                _calibrationOptionParent.gameObject.SetActive(false);
                _setPoseParent.gameObject.SetActive(false);
                if (calibrationHintImage != null)
                {
                    calibrationHintImage.gameObject.SetActive(false);
                }
                bodyLinked.InitBodyStatus();
                UpdateStatus("");
                return;
            }

            SetupUIStatus(iStatus);
        }
        public void EnableDynTerrainControl(bool bEnable)
        {
            if (dynTerrainToggle == null) return;

            // Calls SetActive only when the state actually changes.
            if (dynTerrainToggle.gameObject.activeSelf != bEnable)
            {
                dynTerrainToggle.gameObject.SetActive(bEnable);
            }
        }

        private void onDynTerrainToggleChanged(bool bOn)
        {
            if (_mxController == null) { return; }

            _mxController.UseDynamicTerrain(bOn);
        }

        /// <summary>
        /// The option index is cast to the enum and stored. EnableGloves is then called without a
        /// UI update, because the dropdown already shows this value, and it sets mxBeUseGloves to
        /// true when the index is above 0.
        /// </summary>
        void onGlovesSelectionChanged(int iOption)
        {
            if (_mxController == null) { return; }
            _mxController.mxGlovesType = (SYVEVOController.eGlovesControllType)iOption;
            EnableGloves((SYVEVOController.eGlovesControllType)iOption, false);
        }

        /// <summary>
        /// Returns -1 when the field is missing or its text is not an integer. A negative number
        /// typed into the field is also returned as it is.
        /// </summary>
        int getInputGlovesPort()
        {
            if (glovesInputPort == null)
            {
                return -1;
            }
            string str = glovesInputPort.text;
            int port = 0;
            if (!int.TryParse(str, out port))
            {
                return -1;
            }
            return port;
        }

        /// <summary>
        /// Checks in order: negative, which includes the -1 for unparsed text, then the range
        /// 1..65535, then clashes with another controller that has a nonzero SyvevoID and the same
        /// mxGlovesPort. Each failure shows its own warning and returns false. For example, 0 and
        /// 70000 both get the out-of-range message.
        /// </summary>
        bool checkGlovesPortNumber(int iNumber)
        {
            int channel = _mxController.GetChannelID();
            if (iNumber < 0)
            {
                if (SYVEVOMessageBoxManager.instanse != null)
                {
                    SYVEVOMessageBoxManager.instanse.ShowInstantiate(channel, "Warning", "Gloves", "The port number must be a integer number.", "OK", "", null);
                }
                return false;
            }
            if (iNumber < 1 || iNumber > 0xFFFF)
            {
                if (SYVEVOMessageBoxManager.instanse != null)
                {
                    SYVEVOMessageBoxManager.instanse.ShowInstantiate(channel, "Warning", "Gloves", "Port number out of the range.", "OK", "", null);
                }
                return false;
            }

            var mxControllers = SYVEVOManager.Instance().GetMxControllers();
            foreach (var cell in mxControllers)
            {
                if (cell == _mxController)
                {
                    continue;
                }
                if (cell.GetSyvevoID() != 0 && cell.mxGlovesPort == iNumber)
                {
                    if (SYVEVOMessageBoxManager.instanse != null)
                    {
                        string strWarning = string.Format("The port number {0} is already in use.", iNumber);
                        SYVEVOMessageBoxManager.instanse.ShowInstantiate(channel, "Warning", "Gloves", strWarning, "OK", "", null);
                    }
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true only when no other controller in the manager's syvevoControllers list has
        /// gloves on; a null list returns false.
        /// </summary>
        bool checkEnableGlovesValid(SYVEVOController mxCtrl)
        {
            List<SYVEVOController> allDevs = SYVEVOManager.Instance().syvevoControllers;
            if (null == allDevs)
            {
                return false;
            }

            int count = allDevs.Count;
            for (int j = 0; j < count; ++j)
            {
                SYVEVOController cell = allDevs[j];
                if (cell == mxCtrl)
                {
                    continue;
                }
                if (cell.mxBeUseGloves)
                {
                    return false;
                }
            }
            return true;
        }

        public void RefreshGlovesInput()
        {
            if (glovesSelections == null || glovesInputPort == null)
            {
                return;
            }

            // The dropdown index is read as the enum value; a mismatch with the controller is only
            // logged, and the UI value is the one used below.
            SYVEVOController.eGlovesControllType gType = (SYVEVOController.eGlovesControllType)glovesSelections.value;
            if (_mxController != null && _mxController.mxGlovesType != gType)
            {
                Debug.LogWarning("the gloves type mismatch between UI and data");
            }

            // Index 0 means no gloves, so the port row (the grandparent of the input field) is
            // hidden.
            if (gType == 0)
            {
                glovesInputPort.transform.parent.parent.gameObject.SetActive(false);
                return;
            }

            glovesInputPort.transform.parent.parent.gameObject.SetActive(true);
            // MANUS types reuse the same field as a user ID taken from mxGlovesID; all other types
            // treat it as a port from mxGlovesPort, with 39540 shown when there is no controller.
            if (gType == SYVEVOController.eGlovesControllType.MANUS || gType == SYVEVOController.eGlovesControllType.MANUS_HAND)
            {
                if (_mxController == null)
                {
                    glovesInputPort.text = "0";
                }
                else
                {
                    glovesInputPort.text = _mxController.mxGlovesID.ToString();
                }

                if (glovesInputTitle != null)
                {
                    glovesInputTitle.text = "User ID";
                }
            }
            else
            {
                if (_mxController == null)
                {
                    glovesInputPort.text = "39540";
                }
                else
                {
                    glovesInputPort.text = _mxController.mxGlovesPort.ToString();
                }

                if (glovesInputTitle != null)
                {
                    glovesInputTitle.text = "Port";
                }
            }
        }

        public void ShowGlovesControl(bool bShow, bool bForceSetup)
        {
            if (glovesSelections == null || glovesSelections.transform.parent == null)
            {
                return;
            }
            if (glovesInputPort == null || glovesInputPort.transform.parent == null)
            {
                return;
            }
            if (_mxController == null)
            {
                return;
            }

            // The selector row always follows bShow. The port row follows bShow only when gloves
            // are on or bForceSetup is set, and otherwise stays hidden.
            if (_mxController.mxBeUseGloves || bForceSetup)
            {
                glovesSelections.transform.parent.parent.gameObject.SetActive(bShow);
                glovesInputPort.transform.parent.parent.gameObject.SetActive(bShow);
            }
            else
            {
                glovesSelections.transform.parent.parent.gameObject.SetActive(bShow);
                glovesInputPort.transform.parent.parent.gameObject.SetActive(false);
            }
        }

        public void EnableGlovesControl(bool bEnable)
        {
            if (glovesSelections == null || glovesSelections.transform.parent == null)
            {
                return;
            }
            Transform parentUI = glovesSelections.transform.parent.parent;
            if (parentUI == null)
            {
                return;
            }

            // Acts only when the selector row's active state differs from bEnable, so a repeated
            // call with the same value changes nothing and skips RefreshGlovesInput.
            if (glovesSelections != null && parentUI.gameObject.activeSelf != bEnable)
            {
                // With the FILE connection type (index 2), both gloves rows are hidden even when
                // bEnable is true.
                if (connectTypeDropDown.value == 2)
                {
                    parentUI.gameObject.SetActive(false);
                    if (glovesInputPort != null)
                    {
                        glovesInputPort.transform.parent.parent.gameObject.SetActive(false);
                    }
                }
                else
                {
                    parentUI.gameObject.SetActive(bEnable);
                    if (bEnable)
                    {
                        if (_mxController != null)
                        {
                            // The listener is detached while the value is set, so syncing the
                            // dropdown to the controller does not run onGlovesSelectionChanged.
                            glovesSelections.onValueChanged.RemoveListener(onGlovesSelectionChanged);   // Remove listener process
                            glovesSelections.value = (int)_mxController.mxGlovesType;
                            glovesSelections.onValueChanged.AddListener(onGlovesSelectionChanged);      // Add listener process
                        }
                    }

                    RefreshGlovesInput();
                }
            }
        }

        public void EnableGloves(SYVEVOController.eGlovesControllType gType, bool bUpdateUI)
        {
            int iType = (int)gType;
            // Gloves count as in use for any enum value above 0; for example, a type whose value
            // is 0 sets mxBeUseGloves to false.
            bool bUseGloves = (iType > 0);
            if (bUpdateUI && glovesSelections != null)
            {
                glovesSelections.onValueChanged.RemoveListener(onGlovesSelectionChanged);   // Remove listener process

                glovesSelections.value = iType;

                glovesSelections.onValueChanged.AddListener(onGlovesSelectionChanged);      // Add listener process
            }

            if (_mxController != null)
            {
                _mxController.mxBeUseGloves = bUseGloves;
                _mxController.mxGlovesType = gType;
            }

            RefreshGlovesInput();
        }

        public void EnableDeviceInfoBtn(bool bEnable)
        {
            if (deviceInfoBtn != null)
            {
                Transform parentUI = deviceInfoBtn.transform.parent;
                if (parentUI != null)
                {
                    parentUI.gameObject.SetActive(bEnable);
                }
            }
        }

        public void EnableBackToMainBtn(bool bEnable)
        {
            if (backToMainBtn != null)
            {
                backToMainBtn.transform.parent.gameObject.SetActive(bEnable);
            }
        }

        public void RefreshUIStatusByDeviceStatus()
        {

            // A SyvevoID of 0 or below is treated as no device, so the panel falls back to its
            // setup state and the start-next panel is re-evaluated.
            if (_mxController == null || _mxController.GetSyvevoID() <= 0)
            {
                // no device connected -> init ui...
                EnableBackToMainBtn(false);
                EnableDeviceInfoBtn(false);
                _connectPanelParent.gameObject.SetActive(false);
                _calibrationOptionParent.gameObject.SetActive(false);

                bodyLinked.InitBodyStatus();
                UpdateStatus("");
                SetSetupButton();
                return;
            }

            // The code the controller reports is drawn as it is, so the device, not the last
            // click, decides which panels show.
            int iStatus = _mxController.GetCurrentDeviceStatus();
            SetupUIStatus(iStatus);
        }

        public void UpdateStatus(string status)
        {
            if (playerStateText == null)
            {
                return;
            }
            playerStateText.text = status;
            // The label's parent is hidden when the text is empty, so UpdateStatus("") hides the
            // whole status badge.
            playerStateText.transform.parent.gameObject.SetActive(status != "");
        }

        public void UpdateAvatarDataState()
        {
            Animator targetAnimator = null;
            if (_manager)
            {
                // Re-fetches the controller by the stored player index, so a controller replaced
                // in the manager's list is picked up here.
                _mxController = _manager.GetSYVEVOManager().GetMxControllers()[_playerIdx];
                channelInputField.text = _mxController.GetChannelID().ToString();
                targetAnimator = _mxController.GetTargetAvatar();
            }
            if ((targetAnimator != null))
            {
                avatarName = targetAnimator.gameObject.name;
                ShowAvatarNamePanel(true);
            }
            else
            {
                avatarName = "";
                ShowAvatarNamePanel(false);
            }

            if (bindAvatarNameText)
            {
                bindAvatarNameText.text = avatarName;
            }
            SetSetupButton();
        }

        void SetSetupButton()
        {
            if (!isSetup)
            {
                // Before a start, the start-next panel shows only while an avatar name is present.
                _startNextParent.gameObject.SetActive(avatarName != "");
            }
        }

        /// <summary>
        /// Checks that the channel is free and stores the gloves input on the controller before the
        /// start path runs. For VMC the port is validated before it is stored. For MANUS types the
        /// parsed value goes into mxGlovesID without a range check, so text that is not a number is
        /// stored as -1.
        /// </summary>
        void OnClickStartNext()
        {
            if (_mxController == null)
            {
                return;
            }
            if (_manager.GetSYVEVOManager().CheckControllerUsingChannel(_mxController))
            {
                Debug.Log("the channel id is be used to connect");
                return;
            }

            bool bUseGloves = _mxController.mxBeUseGloves;
            if (_mxController.GetChannelID() < 0)
            {
                bUseGloves = false;
            }
            if (bUseGloves)
            {
                bool bUserIDGlove = false;
                bUserIDGlove = _mxController.mxGlovesType == SYVEVOController.eGlovesControllType.MANUS
                    || _mxController.mxGlovesType == SYVEVOController.eGlovesControllType.MANUS_HAND;
                if (_mxController.mxGlovesType == SYVEVOController.eGlovesControllType.VMC)
                {
                    int port = getInputGlovesPort();
                    bool bValid = checkGlovesPortNumber(port);
                    if (!bValid)
                    {
                        Debug.Log("the port or id number is not valid");
                        return;
                    }
                    _mxController.mxGlovesPort = port;
                }
                else if (bUserIDGlove)
                {
                    int mxIDNumber = getInputGlovesPort();
                    _mxController.mxGlovesID = mxIDNumber;
                }
            }
            // When the player menu's isDontAskAgain is set, the start runs at once; otherwise the
            // warning panel is given this object.
            if (_playerMenu.isDontAskAgain)
            {
                onClickStartButton();
            }
            else
            {
                _playerMenu.ShowStartWarningPanel(this);
            }
        }

        void OnClickBackToMain()
        {
            if (_mxController == null)
            {
                return;
            }

            // The panel returns to setup only when the controller reports that the device stopped.
            if (_mxController.StopMocapDevice())
            {
                isSetup = false;
                ResetUIToSetup();
            }
        }

        void OnClickDeviceInformation()
        {
            if (_manager == null)
            {
                return;
            }
            if (_mxController == null)
            {
                return;
            }

            _manager.ShowDeviceInformation(_mxController, true);
        }

        public void OnMoveToggle(bool isOn)
        {
            if (_mxController == null)
            {
                return;
            }

            // Writes the toggle state straight to the controller; ForceRefreshUIStatus and Init
            // copy mxBeMove back into the toggle.
            _mxController.mxBeMove = isOn;
        }

    }

}
