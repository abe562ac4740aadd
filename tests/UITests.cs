/*
 * Drives the player's user interface end to end from xUnit: each test builds a scene through
 * SceneTest, lets the UI manager create the player panels, then acts only through the host's
 * clicks, typing, dropdown picks and toggles and checks panels, texts and controller state.
 * Environment variables set before Build configure the device responses, such as connect codes,
 * batteries, errors and glove hosts, so each test fixes its inputs first and builds second. Panels
 * are reached by transform paths from either a player panel or the UI manager root. Tests that
 * need firmware start a local file server, whose URL is kept so Dispose can stop it. Most tests
 * end with AssertNoScriptExceptions so a passing check cannot hide a script error logged along the
 * way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Player;
using SYVEVO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The user interface jobs, driven through the player's scene with host clicks, typing and picks.</summary>
public class UITests : SceneTest
{
    /// <summary>
    /// URL of the firmware server started by ServeFirmware; it stays null when a test serves no
    /// firmware, and Dispose uses it to decide whether a server must be stopped.
    /// </summary>
    string firmwareUrl;

    /// <summary>
    /// Stops the firmware server before the base class tears the scene down, so the server does not
    /// outlive the test that started it.
    /// </summary>
    public override void Dispose()
    {
        if (firmwareUrl != null) FirmwareStandIn.FirmwareServer.Stop(firmwareUrl);
        base.Dispose();
    }

    /// <summary>The scene after its first frames (the UI manager has made the players and their panels).</summary>
    Scene Build(params (string name, string content)[] files)
    {
        // One frame after building is what lets the UI manager create the players and their
        // panels, so P and Ctrl only work after this call.
        BuildScene(files);
        Host.Run(1);
        return Scene;
    }

    /// <summary>
    /// Looks up a child by path under the given player's panel; a wrong path fails with an
    /// exception rather than returning null, so a renamed UI object shows up at once.
    /// </summary>
    GameObject P(int player, string path) => Scene.UIManager.playerMenu.playerPanels[player].transform.Find(path).gameObject;
    GameObject UI(string path) => Scene.UIManager.transform.Find(path).gameObject;
    /// <summary>
    /// Controllers are indexed from 0 in list order, while their channels start at 1, so Ctrl(0) is
    /// the player on channel 1 after a fresh build.
    /// </summary>
    SYVEVOController Ctrl(int player) => Scene.Manager.GetMxControllers()[player];
    string Status(int player) => P(player, "Status/StatusText").GetComponent<TMP_Text>().text;
    static string Text(GameObject go, string path) => go.transform.Find(path).GetComponent<TMP_Text>().text;
    /// <summary>
    /// Returns the dropdown's option labels in order, which lets tests compare whole lists with
    /// Assert.Equal.
    /// </summary>
    static List<string> Options(GameObject go) => go.GetComponent<TMP_Dropdown>().options.Select(o => o.text).ToList();

    void Click(GameObject go, int frames = 2)
    {
        // Fails with the object's name when the host cannot click it, for example when it is
        // inactive or not interactable, instead of silently running frames.
        Assert.True(Host.Click(go), go.name + " not clickable");
        Host.Run(frames);
    }

    /// <summary>The default avatar bound to the player (the setup panel picks it up in the next frame).</summary>
    void BindAvatar(int player)
    {
        // The setup panel notices the bound avatar only on the next frame, and the start button
        // stays hidden until then.
        LoadDefaultAvatar(Ctrl(player));
        Host.Run(1);
    }

    /// <summary>Binds an avatar, starts player 0 through the warning panel and connects it.</summary>
    void StartAndConnect(int frames = 3)
    {
        // Goes through the warning panel's confirm button, so it assumes "Don't ask again" has not
        // been set in this scene.
        BindAvatar(0);
        Click(P(0, "Start/StartButton"));
        Click(UI("StartWarning/ConfirmButton"));
        // Connect gets three frames by default; callers that expect a follow-up panel, such as a
        // box or the firmware panel, rely on them.
        Click(P(0, "Connect/ConnectButton"), frames);
    }

    /// <summary>A firmware server on loopback with the given files (model/batch/version.bin), reached through UNITY_URL_MAP.</summary>
    void ServeFirmware(params string[] files)
    {
        // Files are laid out as model/batch/version.bin under the temporary directory, and the
        // download code reads the versions from this layout.
        string root = Path.Combine(TempDir, "fw");
        foreach (var f in files)
        {
            string path = Path.Combine(root, f);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Only the path matters to the version lookup, so each file holds the same three
            // bytes.
            File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
        }
        // Creates the root even when no files were given, so the server always has a directory to
        // serve.
        Directory.CreateDirectory(root);
        // Keeps the returned URL so that Dispose can stop this server.
        firmwareUrl = FirmwareStandIn.FirmwareServer.Start(root, 0);
        // Redirects the firmware API base URL to the local server, so the scene's downloads reach
        // these files without going off the machine.
        SetEnv("UNITY_URL_MAP", "https://firmware-dfu.example/api=" + firmwareUrl);
    }

    // Job 1: USB fixes 0, Wi-Fi takes the lowest free channel and typed ones clamped and unique, FILE -1 without gloves;
    // the start button shows only with an avatar bound.
    [Fact]
    public void ConnectionModeSetsChannel()
    {
        Build();
        // After building, the four controllers hold channels 1 to 4 in list order.
        Assert.Equal(new[] { 1, 2, 3, 4 }, Scene.Manager.GetMxControllers().Select(c => c.GetChannelID()));
        var mode = P(0, "ConnectType/ConnectTypeDropdown");
        var channel = P(0, "WifiOption/ChannelInput");
        var input = channel.GetComponent<TMP_InputField>();

        // USB fixes the channel at 0 and hides the channel input, so the typed-channel path is not
        // reachable in this mode.
        Assert.True(Host.Pick(mode, "USB"));
        Assert.Equal(0, Ctrl(0).GetChannelID());
        Assert.False(channel.activeInHierarchy);

        // Others hold 2, 1, 4 (in list order): the scan restarts after each clash.
        Ctrl(2).SetChannelID(1);
        // Worked scan with others at 2, 1, 4: candidate 1 clashes with player 2 and becomes 2, the
        // restart clashes with player 1 and becomes 3, and the next full pass finds 3 free.
        Assert.True(Host.Pick(mode, "WIFI"));
        Assert.Equal(3, Ctrl(0).GetChannelID());
        Assert.Equal("3", input.text);

        // Typed 300 is clamped to 255, the top of the accepted range.
        Assert.True(Host.Type(channel, "300"));
        Assert.Equal(255, Ctrl(0).GetChannelID());
        // Non-numeric text leaves the channel at 255 and rewrites the field back to "255".
        Assert.True(Host.Type(channel, "abc"));
        Assert.Equal(255, Ctrl(0).GetChannelID());
        Assert.Equal("255", input.text);
        // A negative entry ends at 3, the same channel the lowest-free scan gave, since 1 and 2
        // are held by other players.
        Assert.True(Host.Type(channel, "-7"));
        Assert.Equal(3, Ctrl(0).GetChannelID());

        Assert.True(P(0, "Gloves").activeSelf);
        // FILE mode sets channel -1 and hides both the channel input and the glove section, since
        // a file player has no gloves.
        Assert.True(Host.Pick(mode, "FILE"));
        Assert.Equal(-1, Ctrl(0).GetChannelID());
        Assert.False(P(0, "Gloves").activeSelf);
        Assert.False(channel.activeInHierarchy);

        // Start stays hidden until an avatar is bound, and binding one also fills the avatar name
        // text.
        Assert.False(P(0, "Start").activeSelf);
        BindAvatar(0);
        Assert.True(P(0, "Start").activeSelf);
        Assert.Equal(Ctrl(0).GetTargetAvatar().name, Text(P(0, "AvatarName"), "AvatarNameText"));
        AssertNoScriptExceptions();
    }

    // Job 2: VMC ports that are no number, out of range or held by another started player are refused with a box.
    [Theory]
    [InlineData("abc", "The port number must be a integer number.")]
    [InlineData("0", "Port number out of the range.")]
    [InlineData("65536", "Port number out of the range.")]
    [InlineData("39541", "The port number 39541 is already in use.")]
    [InlineData("39542", null)]
    public void GlovesPortIsChecked(string port, string refusal)
    {
        Build();
        BindAvatar(0);
        BindAvatar(1);
        // Starting player 1 on port 39541 is what makes that port count as in use for player 0;
        // 39542 stays free.
        Ctrl(1).mxGlovesPort = 39541;
        // A nonzero result is read here as the start having succeeded.
        Assert.True(Ctrl(1).StartMocapDevice() != 0);

        var gloves = P(0, "Gloves/GlovesType/GlovesDropdown");
        Assert.Equal(new[] { "NO GLOVES", "VMC", "MANUS", "MANUS HAND" }, Options(gloves));
        Assert.False(P(0, "GlovesInput").activeSelf);
        Assert.True(Host.Pick(gloves, "VMC"));
        Assert.True(P(0, "GlovesInput").activeSelf);
        Assert.Equal("Port", Text(P(0, "GlovesInput"), "GlovesInputTitle"));

        // The typed port is checked only when Start is clicked, and a refusal keeps the warning
        // panel closed.
        Assert.True(Host.Type(P(0, "GlovesInput/GlovesPort/GlovesPortInput"), port));
        Click(P(0, "Start/StartButton"));
        // The box is named after its title in parentheses, so a null here means no gloves refusal
        // was raised.
        var box = SYVEVOMessageBoxManager.instanse.transform.Find("MessageBox(Gloves)");
        if (refusal == null)
        {
            Assert.Null(box);
            Assert.True(UI("StartWarning").activeSelf);
            Assert.Equal(39542, Ctrl(0).mxGlovesPort);
        }
        else
        {
            Assert.Equal(refusal, Text(box.gameObject, "Message"));
            // Refusal boxes show OK only, and clicking OK destroys the box.
            Assert.False(box.Find("CancelButton").gameObject.activeSelf);
            Assert.False(UI("StartWarning").activeSelf);
            Click(box.Find("OKButton").gameObject);
            Assert.Null(SYVEVOMessageBoxManager.instanse.transform.Find("MessageBox(Gloves)"));
        }
        AssertNoScriptExceptions();
    }

    // Job 2: a glove-host type takes the user ID and is refused without a connected host.
    [Fact]
    public void GloveHostNeedsConnectedHost()
    {
        Build();
        BindAvatar(0);
        // MANUS HAND reuses the port input, titled "User ID", for an ID instead of a port.
        Assert.True(Host.Pick(P(0, "Gloves/GlovesType/GlovesDropdown"), "MANUS HAND"));
        Assert.Equal("User ID", Text(P(0, "GlovesInput"), "GlovesInputTitle"));
        Assert.True(Host.Type(P(0, "GlovesInput/GlovesPort/GlovesPortInput"), "7"));
        Click(P(0, "Start/StartButton"));
        // The typed ID is stored on the controller when Start is clicked, before the warning is
        // confirmed.
        Assert.Equal(7, Ctrl(0).mxGlovesID);
        Click(UI("StartWarning/ConfirmButton"));
        // With no glove host connected, confirming raises the Manus connection box and the suit is
        // not started: its ID stays 0 and Start remains shown.
        Assert.NotNull(SYVEVOMessageBoxManager.instanse.transform.Find("MessageBox(Manus Connection)"));
        Assert.Equal(0u, Ctrl(0).GetSyvevoID());
        Assert.True(P(0, "Start").activeSelf);
        AssertNoScriptExceptions();
    }

    // Job 3: a suit run from setup to capture and back, each step with its status text and sections.
    [Fact]
    public void SuitRunsThroughTheSteps()
    {
        Build();
        BindAvatar(0);
        Click(P(0, "Start/StartButton"));
        Assert.True(UI("StartWarning").activeSelf);
        // Cancel closes the warning without starting, which the zero ID after the next Start click
        // confirms.
        Click(UI("StartWarning/CancelButton"));
        Assert.False(UI("StartWarning").activeSelf);
        Click(P(0, "Start/StartButton"));
        Assert.Equal(0u, Ctrl(0).GetSyvevoID());
        // Ticking "Don't ask again" before confirming makes later Start clicks skip the warning,
        // which the end of this test checks.
        Assert.True(Host.SetToggle(UI("StartWarning/DontAskAgainToggle"), true));
        Click(UI("StartWarning/ConfirmButton"));
        Assert.False(UI("StartWarning").activeSelf);
        Assert.NotEqual(0u, Ctrl(0).GetSyvevoID());
        Assert.False(P(0, "Start").activeSelf);
        Assert.True(P(0, "Connect").activeSelf);
        Assert.Equal("Waiting", Status(0));

        // Connecting takes three frames before the linked body, calibration, disconnect and device
        // info sections replace Connect and the status line.
        Click(P(0, "Connect/ConnectButton"), 3);
        Assert.True(P(0, "LinkedBody/UpperBody").activeSelf);
        Assert.True(P(0, "LinkedBody/LowerBody").activeSelf);
        Assert.True(P(0, "LinkedBody/Head").activeSelf);
        Assert.True(P(0, "Calibration").activeSelf);
        Assert.True(P(0, "Disconnect").activeSelf);
        Assert.True(P(0, "DeviceInfo").activeSelf);
        Assert.False(P(0, "Connect").activeSelf);
        Assert.False(P(0, "Status").activeSelf);

        // While calibrating, CalBody replaces LinkedBody and each sensor shows its calibrated
        // marker.
        Click(P(0, "Calibration/CalibrateButton"));
        Assert.Equal("Calibrating", Status(0));
        Assert.True(P(0, "CalBody").activeSelf);
        Assert.False(P(0, "LinkedBody").activeSelf);
        Assert.True(P(0, "CalBody/Chest/Calibrated").activeSelf);
        Assert.True(P(0, "CalBody/RightFoot/Calibrated").activeSelf);
        Assert.True(P(0, "StopCalibration").activeSelf);

        Click(P(0, "StopCalibration/StopCalibrationButton"));
        Assert.True(P(0, "Calibration").activeSelf);
        Assert.False(P(0, "CalBody").activeSelf);

        // Clicked without running frames, so the status can be read as "Reset pose" before two
        // frames move it to "Capturing".
        Assert.True(Host.Click(P(0, "Calibration/SetPoseButton")));
        Assert.Equal("Reset pose", Status(0));
        Host.Run(2);
        Assert.Equal("Capturing", Status(0));
        Assert.True(P(0, "StopCapture").activeSelf);

        Click(P(0, "StopCapture/StopCaptureButton"));
        Assert.True(P(0, "Calibration").activeSelf);
        Assert.False(P(0, "StopCapture").activeSelf);

        Click(P(0, "Disconnect/DisconnectButton"));
        Assert.Equal("Waiting", Status(0));
        Assert.True(P(0, "Connect").activeSelf);
        Assert.True(P(0, "BackToMain").activeSelf);

        // Back to main stops the suit, so its ID returns to 0 and the setup sections, including
        // the Wi-Fi option, return.
        Click(P(0, "BackToMain/BackToMainButton"));
        Assert.Equal(0u, Ctrl(0).GetSyvevoID());
        Assert.True(P(0, "Start").activeSelf);
        Assert.True(P(0, "WifiOption").activeSelf);

        // "Don't ask again" starts at once.
        Click(P(0, "Start/StartButton"));
        Assert.False(UI("StartWarning").activeSelf);
        Assert.NotEqual(0u, Ctrl(0).GetSyvevoID());
        AssertNoScriptExceptions();
    }

    // Job 4: the playback panel drives a FILE player: play, pause, steps wrapping round.
    [Fact]
    public void PlaybackStepsWrapRound()
    {
        // Writes a five-line playback file into the scene, so the FILE player has exactly five
        // frames, numbered 0 to 4.
        Build(("SYVEVOPlayback.txt", string.Join("\n", Enumerable.Range(0, 5).Select(i => "2 1 0 0 0." + i))));
        Assert.False(Scene.UIManager.playback.gameObject.activeSelf);
        // The playback panel appears only once a FILE player is connected, which is why it is
        // checked before and after.
        Assert.True(Host.Pick(P(0, "ConnectType/ConnectTypeDropdown"), "FILE"));
        StartAndConnect();
        Assert.True(Scene.UIManager.playback.gameObject.activeSelf);
        var ctrl = Ctrl(0);
        Assert.Equal(5, ctrl.MFC_GetTotalFrame());
        Assert.Equal(0, ctrl.MFC_GetCurrentFrame());

        // Stepping back from frame 0 wraps to the last frame, 4, and stepping forward from 4 wraps
        // to 0.
        Click(UI("Playback/PrevStepButton"));
        Assert.Equal(4, ctrl.MFC_GetCurrentFrame());
        Click(UI("Playback/NextStepButton"));
        Assert.Equal(0, ctrl.MFC_GetCurrentFrame());
        Click(UI("Playback/NextStepButton"));
        Assert.Equal(1, ctrl.MFC_GetCurrentFrame());

        // The acquisition thread plays the file on to its last frame, which it holds.
        Click(UI("Playback/PlayButton"));
        Assert.True(ctrl.MFC_IsPlaying());
        // Playback stops at frame 4 and holds there instead of wrapping, unlike the manual steps.
        RunUntil(() => ctrl.MFC_GetCurrentFrame() == 4, "last frame");
        Click(UI("Playback/PauseButton"));
        Assert.False(ctrl.MFC_IsPlaying());
        Click(UI("Playback/PrevStepButton"));
        // A short wall-clock wait gives the acquisition thread time to apply the step before the
        // frames run and the frame is read, so the check sees 4 minus one, 3.
        System.Threading.Thread.Sleep(50);
        Host.Run(2);
        Assert.Equal(3, ctrl.MFC_GetCurrentFrame());
        AssertNoScriptExceptions();
    }

    // Job 5: versions, batteries, sensor rows and update buttons where the downloaded version is newer.
    [Theory]
    [InlineData("101", "charging...")]
    [InlineData("90", "90%")]
    public void DeviceInfoShowsVersionsAndBatteries(string battery, string batteryText)
    {
        // A battery value of 101 is shown as "charging...", while 90 is shown as "90%", for both
        // the transponder and the sensors.
        SetEnv("MOXISDK_TRANSPONDER_BATTERY", battery);
        SetEnv("MOXISDK_MOTI_BATTERY", battery);
        // The device list decides which sensor rows are shown: Head and LeftFoot appear and
        // LeftWrist does not.
        SetEnv("MOXISDK_DEVICES", "1-11,16");
        // The served versions are newer than the connected device's, so each update button is
        // shown.
        ServeFirmware("IC18121/BMX/V1B12.bin", "IR23072/ST/V1B6.bin", "IR23072/default/V1B5.bin");
        Build();
        // The scene downloads versions in the background, so the test waits until the IR23072
        // lookup is longer than five characters, which a single short version such as V1B6 does
        // not satisfy, and the IC-18121 lookup is not empty.
        RunUntil(() => MOXIFWUpdateManager.GetLatestVersion("IR23072").Length > 5 && MOXIFWUpdateManager.GetLatestVersion("IC-18121") != "", "versions");
        StartAndConnect();
        Click(P(0, "DeviceInfo/DeviceInfoButton"));

        var info = UI("DeviceInfoPanel");
        Assert.True(info.activeSelf);
        Assert.Equal("1", Text(info, "Channel"));
        Assert.Equal("SYVEVO V100", Text(info, "UpperSuit/Name"));
        Assert.Equal("V1B10", Text(info, "UpperSuit/Version"));
        // The connected upper suit reports V1B10 while V1B12 was served, so the downloaded column
        // shows the newer V1B12 and its update button appears.
        Assert.Equal("V1B12", Text(info, "UpperSuit/Downloaded"));
        Assert.True(info.transform.Find("UpperSuit/UpdateButton").gameObject.activeSelf);
        Assert.True(info.transform.Find("LowerSuit/UpdateButton").gameObject.activeSelf);
        // The transponder reports V1B5 and the served ST batch holds V1B6, which is newer, so its
        // update button shows while the BT update button stays hidden.
        Assert.Equal("V1B5", Text(info, "Transponder/Version"));
        Assert.Equal("V1B6", Text(info, "Transponder/Downloaded"));
        Assert.True(info.transform.Find("Transponder/UpdateButton").gameObject.activeSelf);
        Assert.False(info.transform.Find("Transponder/BTUpdateButton").gameObject.activeSelf);
        Assert.Equal(batteryText, Text(info, "Transponder/BatteryText"));

        Assert.True(info.transform.Find("Sensors/Head").gameObject.activeSelf);
        Assert.True(info.transform.Find("Sensors/LeftFoot").gameObject.activeSelf);
        Assert.False(info.transform.Find("Sensors/LeftWrist").gameObject.activeSelf);
        Assert.Equal(batteryText, Text(info, "Sensors/Head/BatteryText"));
        Assert.Equal("V1B3", Text(info, "Sensors/Head/Version"));

        Click(info.transform.Find("CloseButton").gameObject);
        Assert.False(info.activeSelf);
        AssertNoScriptExceptions();
    }

    // Job 6: a hub-update connection answer opens the update panel for the named product, or the select panel.
    [Theory]
    [InlineData("1,IR23071,V1B3;2,IR23071,V1B3", "SYVEVO S100 - HUB")]
    [InlineData("BL_B02", "SYVEVO V100 - HUB")]
    [InlineData("V1B10", null)]
    public void HubUpdateAnswerOpensFirmwarePanel(string hubVersion, string title)
    {
        // The connect code asks for a hardware update, so connecting opens a firmware panel
        // instead of the linked body.
        SetEnv("MOXISDK_CONNECT_CODE", ((int)eConnectionCode.CCC_HWUpdateNeed).ToString());
        SetEnv("MOXISDK_HUB_VERSION", hubVersion);
        Build();
        StartAndConnect();
        // A hub version the code can map to a product opens the update panel with that product's
        // title; V1B10 maps to none and opens the select panel instead.
        Assert.Equal(title != null, UI("FWUpdatePanel").activeSelf);
        Assert.Equal(title == null, UI("FWSelectPanel").activeSelf);
        if (title != null)
        {
            Assert.Equal(title, Text(UI("FWUpdatePanel"), "Title"));
            return;
        }
        // Picking a product by hand sets the panel's product ID and title from the chosen entry;
        // for SYVEVO S100+ that is MR25091.
        Assert.True(Host.Pick(UI("FWSelectPanel/ProductDropdown"), "SYVEVO S100+"));
        Click(UI("FWSelectPanel/SelectButton"));
        Assert.False(UI("FWSelectPanel").activeSelf);
        Assert.Equal("MR25091", Scene.UIManager.fwUpdatePanel.currentProductID);
        Assert.Equal("SYVEVO S100+ - HUB", Text(UI("FWUpdatePanel"), "Title"));
        AssertNoScriptExceptions();
    }

    // Job 6: the update runs against the device stand-in to "Update finished"; a missing file shows the file error.
    [Fact]
    public void FirmwareUpdateRunsOrShowsFileError()
    {
        // Only the IC18121 model is served, so IR23071 has no file and gives the file error path.
        ServeFirmware("IC18121/BMX/V1B12.bin");
        Build();
        // Updating needs both the downloaded version and the local DFU file path, so the test
        // waits for both before opening the panel.
        RunUntil(() => MOXIFWUpdateManager.GetLatestVersion("IC-18121") != "" && MOXIFWUpdateManager.GetDfuFilePath("IC-18121") != null, "download");
        var ctrl = Ctrl(0);

        Scene.UIManager.OpenFWUpdatePanel(ctrl, MOXIFWUpdatePanel.eFWUpdateType.MOCAP_SUIT_UPPER, "IR23071");
        Click(UI("FWUpdatePanel/UpdateButton"));
        // The missing file stops the update at once with code -1 and leaves the close button
        // usable.
        Assert.StartsWith("Firmware file error, Code:-1", Text(UI("FWUpdatePanel"), "Status"));
        Click(UI("FWUpdatePanel/CloseButton"));
        Assert.False(UI("FWUpdatePanel").activeSelf);

        Scene.UIManager.OpenFWUpdatePanel(ctrl, MOXIFWUpdatePanel.eFWUpdateType.MOCAP_SUIT_UPPER, "IC-18121");
        Click(UI("FWUpdatePanel/UpdateButton"));
        // While updating, the panel disables Close; after the run the update button is usable
        // again.
        Assert.True(Scene.UIManager.fwUpdatePanel.isUpdating);
        Assert.False(Scene.UIManager.fwUpdatePanel.closeButton.interactable);
        // Sixty frames are enough for the update against the test device to reach "Update
        // finished".
        Host.Run(60);
        Assert.StartsWith("Update finished", Text(UI("FWUpdatePanel"), "Status"));
        Assert.False(Scene.UIManager.fwUpdatePanel.isUpdating);
        Assert.True(Scene.UIManager.fwUpdatePanel.updateButton.interactable);
        AssertNoScriptExceptions();
    }

    // Job 7: an error callback with a sensor payload opens an error panel listing the disconnected parts.
    [Fact]
    public void ErrorCallbackOpensErrorPanel()
    {
        // Byte 2 lacks bit 4 (right forearm), byte 7 lacks bit 4 (hip).
        SetEnv("MOXISDK_MOCAP_ERROR", "1;0,0x11,0x01,0x10,0,0x11,0x11,0");
        // The error is raised once the suit starts capturing, so the test must connect and set the
        // pose first.
        Build();
        StartAndConnect();
        Click(P(0, "Calibration/SetPoseButton"));
        // The panel is a clone of the template, and OK destroys the clone.
        var panel = Host.Find("ErrorPanel(Clone)");
        Assert.NotNull(panel);
        Assert.True(panel.activeInHierarchy);
        Assert.Equal("[Channel-1]Sensor disconnected : [Right Forearm] [Hip] ", Text(panel, "ErrorText"));
        Assert.False(panel.transform.Find("CancelButton").gameObject.activeSelf);
        Click(panel.transform.Find("OKButton").gameObject);
        Assert.Null(Host.Find("ErrorPanel(Clone)"));
        AssertNoScriptExceptions();
    }

    // Job 7: a template as MOXIUIManager describes it (inactive root, the panel with the component a child of it)
    // opens its copy too, and OK closes the whole copy.
    [Fact]
    public void ErrorCallbackOpensPanelFromInactiveTemplateRoot()
    {
        SetEnv("MOXISDK_MOCAP_ERROR", "1;0,0x11,0x01,0x10,0,0x11,0x11,0");
        Build();
        // The root is built inactive, with the panel holding SYVEVOErrorInfo as its child, so the
        // code must clone the root and still show the panel inside it.
        var root = Scene.Child(null, "ErrorRoot", false, true);
        var info = Scene.Add<SYVEVOErrorInfo>(root, "ErrorPanel", false);
        // Pointing root at the parent is what makes the UI manager clone, and OK destroy, the
        // whole root rather than only the panel.
        info.root = root;
        info.errorText = Scene.Text(info.gameObject, "ErrorText");
        info.okBtn = Scene.Button(info.gameObject, "OKButton", "OK");
        info.cancelBtn = Scene.Button(info.gameObject, "CancelButton", "Cancel");
        // Replaces the manager's template before connecting, so the error opens this one.
        Scene.UIManager.errorInfo = info;
        StartAndConnect();
        Click(P(0, "Calibration/SetPoseButton"));
        // The clone is named after the root, which shows the root itself was copied.
        var copy = Host.Find("ErrorRoot(Clone)");
        Assert.NotNull(copy);
        var panel = copy.transform.Find("ErrorPanel").gameObject;
        Assert.True(panel.activeInHierarchy);
        Assert.Equal("[Channel-1]Sensor disconnected : [Right Forearm] [Hip] ", Text(panel, "ErrorText"));
        Click(panel.transform.Find("OKButton").gameObject);
        Assert.Null(Host.Find("ErrorRoot(Clone)"));
        AssertNoScriptExceptions();
    }

    // Job 7: a failed connection with a negative code opens the "cannot be found" box, or the boot-mode one.
    [Theory]
    [InlineData(-1, "The SYVEVO Mocap Suit cannot be found.")]
    [InlineData(-2, "The SYVEVO Device is on Boot-Load mode, please refresh the firmware at first.")]
    public void FailedConnectionOpensBox(int code, string message)
    {
        // A negative connect code makes the connection fail; -1 and -2 each choose their own
        // message under the same "Connection Failed" title.
        SetEnv("MOXISDK_CONNECT_CODE", code.ToString());
        Build();
        StartAndConnect();
        // This box has an empty title key, so its object name ends in empty parentheses.
        var box = SYVEVOMessageBoxManager.instanse.transform.Find("MessageBox()");
        Assert.NotNull(box);
        Assert.StartsWith(message, Text(box.gameObject, "Message"));
        Assert.Equal("Connection Failed", Text(box.gameObject, "Title"));
        AssertNoScriptExceptions();
    }

    // Job 8: settings read-only values, glove host list, connect and disconnect, refresh time-out.
    [Fact]
    public void SettingsListAndConnectGloveHosts()
    {
        // Hosts are given as name|address entries separated by semicolons, and the dropdown shows
        // each entry whole.
        SetEnv("MANUS_HOSTS", "alpha|127.0.0.1;beta|localhost");
        Build();
        Click(UI("SettingButton"));
        var s = UI("SettingPanel");
        Assert.True(s.activeSelf);
        // Max players and the port are shown but read-only: typing and toggling are refused, so
        // the host calls return false.
        Assert.Equal("4", s.transform.Find("MaxPlayer/Input").GetComponent<TMP_InputField>().text);
        Assert.False(s.transform.Find("MaxPlayer/Input").GetComponent<TMP_InputField>().interactable);
        Assert.Equal("6000", s.transform.Find("Port/Input").GetComponent<TMP_InputField>().text);
        Assert.False(Host.Type(s.transform.Find("Port/Input").gameObject, "1"));
        Assert.False(Host.SetToggle(s.transform.Find("FootConstraint/Toggle").gameObject, true));

        var hosts = s.transform.Find("Manus/HostDropdown").gameObject;
        var connect = s.transform.Find("Manus/ConnectButton").gameObject;
        Click(s.transform.Find("Manus/RefreshButton").gameObject);
        // Refresh lists both hosts and hides the waiting spinner at once, because the hosts are
        // known right away.
        Assert.Equal(new[] { "alpha|127.0.0.1", "beta|localhost" }, Options(hosts));
        Assert.False(s.transform.Find("Manus/Waiting").gameObject.activeSelf);
        // The manager connected to the first host found at start.
        Assert.Equal("Disconnect", Text(connect, "Text"));
        Assert.Equal("alpha|127.0.0.1", Text(s, "Manus/CurrentHost"));

        // Each connect or disconnect gets forty frames; the button label flips between "Connect"
        // and "Disconnect" and the current host shows "--" while none is connected.
        Click(connect, 40);
        Assert.Equal("Connect", Text(connect, "Text"));
        Assert.Equal("--", Text(s, "Manus/CurrentHost"));
        Assert.True(Host.Pick(hosts, "beta|localhost"));
        Click(connect, 40);
        Assert.Equal("Disconnect", Text(connect, "Text"));
        Assert.Equal("beta|localhost", Text(s, "Manus/CurrentHost"));

        // Without a glove host program no answer comes: the spinner times out and clears the list.
        Click(connect, 40);
        // Clearing the communication hub and the host list leaves no program to answer the next
        // refresh.
        Manus.ManusManager.communicationHub = null;
        SetEnv("MANUS_HOSTS", null);
        Click(s.transform.Find("Manus/RefreshButton").gameObject);
        Assert.True(s.transform.Find("Manus/Waiting").gameObject.activeSelf);
        // The old options stay while the spinner waits, and after two hundred frames the time-out
        // clears the list and hides the spinner.
        Assert.Equal(2, Options(hosts).Count);
        Host.Run(200);
        Assert.Empty(Options(hosts));
        Assert.False(s.transform.Find("Manus/Waiting").gameObject.activeSelf);
        AssertNoScriptExceptions();
    }

    // Job 9: while the record button records a connected player, its manual disconnect is refused with a box;
    // after stopping, the file holds the captured frames and disconnect works. Without a started player nothing records.
    [Theory]
    [InlineData(false, "_ch1.mxm")]
    [InlineData(true, "_ch1_raw.mxm")]
    public void RecordingRefusesDisconnect(bool raw, string fileEnd)
    {
        Build();
        // The raw-data flag chooses the file name ending, _ch1_raw.mxm instead of _ch1.mxm.
        Scene.Manager.isRecordRawData = raw;
        var record = UI("RecordButton");
        // With no started player, the record button does nothing.
        Click(record);
        Assert.False(Scene.UIManager.mxRecordComponent.IsRecording());
        StartAndConnect();
        Click(P(0, "Calibration/SetPoseButton"));
        Click(record);
        Assert.Equal("Stop", Text(record, "Text"));
        // Waits until at least three frames are recorded, so the file is not empty when recording
        // stops.
        RunUntil(() => Scene.Manager.GetCurrentRecordedFrame() >= 3, "recorded frames");

        // Disconnect during recording opens the Recording box and the player stays connected.
        Click(P(0, "Disconnect/DisconnectButton"));
        var box = SYVEVOMessageBoxManager.instanse.transform.Find("MessageBox(Recording)");
        Assert.Equal("Manual device disconnection is not allowed during recording.", Text(box.gameObject, "Message"));
        Assert.True(Ctrl(0).IsConnected());

        Click(record);
        Assert.Equal("Record", Text(record, "Text"));
        // Single() fails if recording made anything but exactly one file in the Records folder.
        var file = Directory.GetFiles(Path.Combine(Application.persistentDataPath, "Records")).Single();
        Assert.EndsWith(fileEnd, file);
        Assert.NotEmpty(File.ReadAllLines(file));
        Click(P(0, "Disconnect/DisconnectButton"));
        Assert.False(Ctrl(0).IsConnected());
        AssertNoScriptExceptions();
    }
}
