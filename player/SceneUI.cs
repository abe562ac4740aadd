using System.Collections.Generic;
using SYVEVO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Player
{
    /// <summary>
    /// UI part: MOXIUIManager on the "UI" root with the per-player setup panels (template "PlayerPanel",
    /// clones "PlayerPanel0".. under "UI/PlayerMenu"), the start warning, message boxes, device info,
    /// firmware update and select panels, the error panel template, the playback panel and the
    /// settings panel; wired into MOXIPManager.uiManager. The top bar holds EditingButton, VMCButton,
    /// SettingButton and RecordButton (SYVEVORecordComponent).
    /// </summary>
    public partial class Scene
    {
        public MOXIUIManager UIManager;

        partial void BuildUI()
        {
            var root = Root("UI");
            var ui = root.AddComponent<MOXIUIManager>();
            ui.syvevoManager = Manager;

            ui.editingButton = Button(root, "EditingButton", "Players");
            ui.vmcButton = Button(root, "VMCButton", "VMC");
            ui.settingButton = Button(root, "SettingButton", "Settings");
            // No label here: the "Record" text goes on its own Text child below.
            var record = Button(root, "RecordButton");
            var recorder = record.gameObject.AddComponent<SYVEVORecordComponent>();
            recorder.manager = Manager;
            recorder.recordButton = record;
            recorder.recordButtonText = Text(record.gameObject, "Text", "Record");
            ui.mxRecordComponent = recorder;

            BuildMessageBoxes(root);
            ui.playerMenu = BuildPlayerMenu(root);
            ui.deviceInfo = BuildDeviceInfo(root);
            ui.fwUpdatePanel = BuildFWUpdatePanel(root);
            ui.fwSelectPanel = BuildFWSelectPanel(root);
            // Takes no root, because the error panel template is built at the scene root rather
            // than under UI.
            ui.errorInfo = BuildErrorInfo();
            ui.playback = BuildPlayback(root);
            ui.settingUI = BuildSettings(root);

            UIManager = ui;
            // The same manager is also handed to MoxiManager.
            MoxiManager.uiManager = ui;
        }

        void BuildMessageBoxes(GameObject root)
        {
            var go = Child(root, "MessageBoxes", true, true);
            var mb = go.AddComponent<SYVEVOMessageBoxManager>();
            var box = Child(go, "MessageBox", false, true);
            mb.boxTemplate = box;
            mb.titleText = Text(box, "Title");
            mb.tagText = Text(box, "Tag");
            mb.messageText = Text(box, "Message");
            mb.okButton = Button(box, "OKButton");
            mb.okButtonText = Text(mb.okButton.gameObject, "Text");
            mb.cancelButton = Button(box, "CancelButton");
            mb.cancelButtonText = Text(mb.cancelButton.gameObject, "Text");
        }

        /// <summary>
        /// Entry 0 is unused, so a device id indexes its name directly. Entries 1..17 must stay in
        /// device-id order, and no id above 17 may be used here.
        /// </summary>
        static readonly string[] SensorNames =
        {
            "", "Chest", "LeftForearm", "LeftArm", "RightForearm", "RightArm", "Hip", "LeftCalf", "LeftThigh",
            "RightCalf", "RightThigh", "Head", "LeftWrist", "RightWrist", "LeftShoulder", "RightShoulder", "LeftFoot", "RightFoot",
        };

        /// <summary>The extension sensors (device indices): head, wrists, feet.</summary>
        static readonly eDeviceID[] ExtensionSensors = { eDeviceID.HEAD, eDeviceID.LEFT_WRIST, eDeviceID.RIGHT_WRIST, eDeviceID.LEFT_FOOT, eDeviceID.RIGHT_FOOT };

        /// <summary>A section object holding one button: the panel shows and hides the button's parent.</summary>
        static Button Section(GameObject parent, string section, string button, string label, bool active = false)
        {
            // The third argument to Child is the section's active state. Only sections built with
            // active true start visible.
            return Button(Child(parent, section, active, true), button, label);
        }

        SYVEVOControllerMenuManager BuildPlayerMenu(GameObject root)
        {
            var menuGo = Child(root, "PlayerMenu", true, true);
            var menu = menuGo.AddComponent<SYVEVOControllerMenuManager>();
            // Built under the UI root, not under PlayerMenu, so it sits outside the player panels.
            menu.nextPlayerButton = Button(root, "NextPlayerButton", "Next Player", false);

            var warning = Child(root, "StartWarning", false, true);
            Text(warning, "Message", "Make sure the suit is worn and the avatar mapping is set before starting.");
            menu.startWarningPanel = warning;
            menu.startWarningConfirmButton = Button(warning, "ConfirmButton", "Start");
            menu.startWarningCancelButton = Button(warning, "CancelButton", "Cancel");
            menu.dontAskAgainToggle = Toggle(warning, "DontAskAgainToggle");

            // The template starts inactive. Its copies are parented to PlayerMenu through
            // panelParent, next to the template.
            var p = Child(menuGo, "PlayerPanel", false, true);
            var panel = p.AddComponent<SYVEVOControllerMenuBehaviour>();
            menu.panelTemplate = panel;
            menu.panelParent = menuGo.transform;

            var connectType = Child(p, "ConnectType", true, true);
            // Set takes member names as strings, so a renamed or misspelled name is not caught by
            // the compiler and must match the member as spelled.
            Set(panel, "connectTypeDropDown", Dropdown(connectType, "ConnectTypeDropdown"));
            var wifi = Child(p, "WifiOption", true, true);
            Set(panel, "wifiOptionParent", wifi.transform);
            Set(panel, "channelInputField", Input(wifi, "ChannelInput"));

            var avatarName = Child(p, "AvatarName", true, true);
            Set(panel, "editAvararPanel", avatarName);
            Set(panel, "bindAvatarNameText", Text(avatarName, "AvatarNameText"));
            var editAvatar = Child(p, "EditAvatar", true, true);
            Set(panel, "editAvatarButtonPanel", editAvatar);
            Set(panel, "editAvararBtn", Button(editAvatar, "EditAvatarButton", "Edit Avatar"));

            // Gloves: the dropdown's and the port field's grandparents are the sections shown and hidden.
            var gloves = Child(p, "Gloves", true, true);
            Set(panel, "glovesSelections", Dropdown(Child(gloves, "GlovesType", true, true), "GlovesDropdown"));
            var glovesInput = Child(p, "GlovesInput", false, true);
            Set(panel, "glovesInputTitle", Text(glovesInput, "GlovesInputTitle", "Port"));
            Set(panel, "glovesInputPort", Input(Child(glovesInput, "GlovesPort", true, true), "GlovesPortInput"));

            Set(panel, "isMoveToggle", Toggle(p, "MoveToggle"));
            Set(panel, "dynTerrainToggle", Toggle(p, "DynTerrainToggle"));
            var hint = Child(p, "CalibrationHint", false, true);
            hint.AddComponent<Animator>();
            Set(panel, "calibrationHintImage", hint.transform);

            Set(panel, "startNextBtn", Section(p, "Start", "StartButton", "Start", true));
            // The panel and the start warning share one cancel button object.
            Set(panel, "startWarningCancelButton", menu.startWarningCancelButton);
            Set(panel, "connectBtn", Section(p, "Connect", "ConnectButton", "Connect"));
            Set(panel, "disconnectBtn", Section(p, "Disconnect", "DisconnectButton", "Disconnect"));
            // Set pose shares the calibration section with the calibrate button.
            var calibration = Child(p, "Calibration", false, true);
            Set(panel, "StartCalibrationBtn", Button(calibration, "CalibrateButton", "Calibrate"));
            Set(panel, "setPoseBtn", Button(calibration, "SetPoseButton", "Set Pose"));
            Set(panel, "StopCalibrationBtn", Section(p, "StopCalibration", "StopCalibrationButton", "Stop Calibration"));
            Set(panel, "stopCaptureBtn", Section(p, "StopCapture", "StopCaptureButton", "Stop Capture"));
            Set(panel, "backToMainBtn", Section(p, "BackToMain", "BackToMainButton", "Back"));
            Set(panel, "deviceInfoBtn", Section(p, "DeviceInfo", "DeviceInfoButton", "Device Info"));

            var status = Child(p, "Status", false, true);
            Set(panel, "playerStateText", Text(status, "StatusText"));

            // Linked body: the suit halves and the extension sensors (head, wrists, feet).
            var linked = Child(p, "LinkedBody", true, true).AddComponent<MOXIUILinkedBody>();
            // Both halves and every sensor mark start hidden.
            linked.upperBody = Child(linked.gameObject, "UpperBody", false, true);
            linked.lowerBody = Child(linked.gameObject, "LowerBody", false, true);
            foreach (var d in ExtensionSensors)
            {
                // Each mark is named after its device id, for example HEAD gives "Head".
                linked.motiSensors.Add(new MOXIUILinkedBody.cSensorMark { deviceIndex = (int)d, mark = Child(linked.gameObject, SensorNames[(int)d], false, true) });
            }
            Set(panel, "bodyLinked", linked);

            // Calibration body: one sensor per device 1..17 that a suit carries, with its calibrated mark.
            var cal = Child(p, "CalBody", false, true).AddComponent<MOXIUICalBody>();
            // The bound must not exceed 17, or SensorNames[d] runs past the table.
            for (int d = 1; d <= MOXICFunction.MxMaxIMUDevices; ++d)
            {
                // Shoulders get no sensor object, so 17 devices give 15 entries.
                if (d == (int)eDeviceID.LEFT_SHOULDER || d == (int)eDeviceID.RIGHT_SHOULDER) continue;
                var sensor = Child(cal.gameObject, SensorNames[d], false, true);
                // Every sensor has a hidden "Calibrated" child as its mark.
                cal.sensors.Add(new MOXIUICalBody.cCalSensor { deviceIndex = d, root = sensor, calibratedMark = Child(sensor, "Calibrated", false, true) });
            }
            Set(panel, "calibrationBody", cal);
            return menu;
        }

        SYVEVODeviceInfo BuildDeviceInfo(GameObject root)
        {
            var go = Child(root, "DeviceInfoPanel", false, true);
            var info = go.AddComponent<SYVEVODeviceInfo>();
            info.rootGO = go;
            // Update buttons follow the version comparison only.
            info.bTestingUpdateFW = false;
            info.currentChannelText = Text(go, "Channel");

            var upper = Child(go, "UpperSuit", true, true);
            info.syvevoUpperSuitName = Text(upper, "Name");
            info.syvevoUpperSuitFWVersion = Text(upper, "Version");
            info.downloadedUpperSuitVersion = Text(upper, "Downloaded");
            info.syvevoUpperSuitUpdateBtn = Button(upper, "UpdateButton", "Update");
            var lower = Child(go, "LowerSuit", true, true);
            info.syvevoLowerSuitName = Text(lower, "Name");
            info.syvevoLowerSuitFWVersion = Text(lower, "Version");
            info.downloadedLowerSuitVersion = Text(lower, "Downloaded");
            info.syvevoLowerSuitUpdateBtn = Button(lower, "UpdateButton", "Update");

            var tr = Child(go, "Transponder", true, true);
            info.syvevoTransponderFWVersion = Text(tr, "Version");
            info.downloadedTransponderVersion = Text(tr, "Downloaded");
            info.syvevoTransponderFWUpdateBtn = Button(tr, "UpdateButton", "Update");
            info.syvevoTransponderBTVersion = Text(tr, "BTVersion");
            info.downloadedTransponderBTVersion = Text(tr, "BTDownloaded");
            info.syvevoTransponderBTUpdateBtn = Button(tr, "BTUpdateButton", "Update");
            info.syvevoTransponderBatteryBar = Add<Image>(tr, "BatteryBar");
            info.syvevoTransponderBatteryText = Text(tr, "BatteryText");

            var sensors = Child(go, "Sensors", true, true);
            // A new list replaces whatever the component held, so the rows below are the only
            // ones.
            info.motiInfoUI = new List<SYVEVODeviceInfo.cDeviceInfoUIControl>();
            // Rows exist only for the extension sensors. Other devices have no row here.
            foreach (var d in ExtensionSensors)
            {
                var row = Child(sensors, SensorNames[(int)d], false, true);
                info.motiInfoUI.Add(new SYVEVODeviceInfo.cDeviceInfoUIControl
                {
                    deviceID = d,
                    uiRoot = row,
                    version = Text(row, "Version"),
                    batteryBar = Add<Image>(row, "BatteryBar"),
                    batteryText = Text(row, "BatteryText"),
                });
            }
            // The close handler is wired here. The other panels only receive their close buttons
            // as fields.
            Button(go, "CloseButton", "Close").onClick.AddListener(info.OnClickClosePanel);
            return info;
        }

        MOXIFWUpdatePanel BuildFWUpdatePanel(GameObject root)
        {
            var go = Child(root, "FWUpdatePanel", false, true);
            var panel = go.AddComponent<MOXIFWUpdatePanel>();
            panel.root = go;
            panel.titleText = Text(go, "Title");
            panel.statusText = Text(go, "Status");
            panel.updateButton = Button(go, "UpdateButton", "Update");
            panel.closeButton = Button(go, "CloseButton", "Close");
            return panel;
        }

        MOXIFWSelectPanel BuildFWSelectPanel(GameObject root)
        {
            var go = Child(root, "FWSelectPanel", false, true);
            var panel = go.AddComponent<MOXIFWSelectPanel>();
            panel.root = go;
            panel.updateDropdownProduct = Dropdown(go, "ProductDropdown");
            panel.selectBtn = Button(go, "SelectButton", "Select");
            panel.closeBtn = Button(go, "CloseButton", "Close");
            return panel;
        }

        /// <summary>Prefab-like: each error opens a copy "ErrorPanel(Clone)" at the scene root.</summary>
        SYVEVOErrorInfo BuildErrorInfo()
        {
            // Only this template is built here. Copies are made from it as errors open.
            var go = Prefab("ErrorPanel", true);
            var info = go.AddComponent<SYVEVOErrorInfo>();
            info.root = go;
            info.errorText = Text(go, "ErrorText");
            info.okBtn = Button(go, "OKButton", "OK");
            info.cancelBtn = Button(go, "CancelButton", "Cancel");
            return info;
        }

        MOXIUIMXSPlayback BuildPlayback(GameObject root)
        {
            var go = Child(root, "Playback", true, true);
            var pb = go.AddComponent<MOXIUIMXSPlayback>();
            pb.playBtn = Button(go, "PlayButton", "Play");
            pb.pauseBtn = Button(go, "PauseButton", "Pause");
            pb.nextStepBtn = Button(go, "NextStepButton", ">");
            pb.prevStepBtn = Button(go, "PrevStepButton", "<");
            return pb;
        }

        MOXIPSettingUI BuildSettings(GameObject root)
        {
            var go = Child(root, "SettingPanel", false, true);
            var s = go.AddComponent<MOXIPSettingUI>();
            s.closeBtn = Button(go, "CloseButton", "Close");
            var maxPlayer = Child(go, "MaxPlayer", true, true);
            s.maxplayerTitle = Text(maxPlayer, "Title", "Max Players");
            s.maxPlayerInput = Input(maxPlayer, "Input");
            var port = Child(go, "Port", true, true);
            s.tcpPortT2PTitle = Text(port, "Title", "TCP Port");
            s.tcpPortT2PInput = Input(port, "Input");
            var foot = Child(go, "FootConstraint", true, true);
            s.footConstraintTitle = Text(foot, "Title", "Foot Constraint");
            s.footConstraintToggle = Toggle(foot, "Toggle");

            // Only the title's object is stored, not its text component.
            s.manusTitleObject = Text(go, "ManusTitle", "Manus").gameObject;
            var manus = Child(go, "Manus", true, true);
            s.manusPanelObject = manus;
            s.manusCurrentHost = Text(manus, "CurrentHost", "--");
            s.manusRefreshBtn = Button(manus, "RefreshButton", "Refresh");
            s.manusDropDown = Dropdown(manus, "HostDropdown");
            s.manusConnectBtn = Button(manus, "ConnectButton");
            // Unlike the other buttons built here, this one has an Image added on the button
            // object itself.
            s.manusConnectBtn.gameObject.AddComponent<Image>();
            s.manusConnectBtnText = Text(s.manusConnectBtn.gameObject, "Text", "Connect");
            // The spinner's parent is what shows and hides.
            s.waitingIndicatorImage = Add<Image>(Child(manus, "Waiting", false, true), "Spinner");
            return s;
        }
    }
}
