/*
 * Tests start the main scene with chosen config and player ini files and check what it builds from
 * them: the player count, the port, each player's channel and disabled bones, and the FPS and
 * foot-constraint texts. Other tests press hotkeys one frame per press, work the debug view and
 * its data chart, read rate labels and version logs from the GUI, and export joint clusters with
 * the Space key. Private state such as a controller's foot-constraint flag is read by reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using SYVEVO;
using UnityEngine;
using Xunit;

/// <summary>The start of the program (player/SceneCore.cs): config, hotkeys, debug view, FPS counter, export.</summary>
public class StartTests : SceneTest
{
    static void Press(KeyCode key, int times = 1)
    {
        // Each press gets its own frame, so repeated presses reach the key handler as separate
        // quick presses.
        for (int i = 0; i < times; i++) { Host.PressKey(key); Host.Step(); }
    }

    static bool FootConstraintOf(SYVEVOController c) =>
        (bool)typeof(SYVEVOController).GetField("mxFootConstraint", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(c);

    /// <summary>
    /// Matches the bone entry by transform; List.Find gives null when no entry matches.
    /// </summary>
    static cAvatarBone Bone(SYVEVOController c, HumanBodyBones b) =>
        c.mxBonesData.Find(x => x.trBone == c.mxTargetAvatar.GetBoneTransform(b));

    [Fact]
    public void Start_ReadsConfigAndPlayerFile_CreatesPlayersAndShowsTexts()
    {
        // Both On and True switch settings on; the player file lists parts in parentheses, in both
        // a spaced and an underscored form.
        BuildScene(("SYVEVOConfig.ini", "maxPlayers = 2\nTransponder-Player-TCP-PORT = 6100\nshowFPS = On\nshowFootConstraint = True\nenableFootConstraint = On\n"),
                   ("SYVEVO_P0.ini", "channelID = 1\ndisableUpdateParts = (LEFT ARM, LEFT_FOREARM)\ndisableUpdateBones = Head\n"));
        var m = Scene.Manager;
        Assert.Equal(2, m.maximumPlayer);
        Assert.Equal(6100, m.t2p_tcpPort);
        Assert.Equal(2, m.GetMxControllers().Count);

        var p = LoadDefaultAvatar(m.GetMxControllers()[0]);
        Assert.Equal(1, p.GetChannelID());
        Assert.NotEqual(0u, m.StartSYVEVOController(p));
        Assert.True(FootConstraintOf(p));
        // LEFT ARM and LEFT_FOREARM turn off the left upper and lower arm, and disableUpdateBones
        // turns off Head; the right lower arm still updates.
        Assert.False(Bone(p, HumanBodyBones.LeftUpperArm).bUpdate);
        Assert.False(Bone(p, HumanBodyBones.LeftLowerArm).bUpdate);
        Assert.False(Bone(p, HumanBodyBones.Head).bUpdate);
        Assert.True(Bone(p, HumanBodyBones.RightLowerArm).bUpdate);

        Host.Run(12);
        Assert.True(SYVEVOCommonInfoText.Instance().IsEnableFPSText());
        Assert.Equal("FPS : 60", SYVEVOCommonInfoText.Instance().fpsText.text);
        Assert.True(SYVEVOCommonInfoText.Instance().IsEnableFCText());
        Assert.Equal("Foot Constraint : On", SYVEVOCommonInfoText.Instance().fcText.text);
        // The acquisition rate only has to become positive, so it is waited for rather than
        // checked after a fixed number of frames.
        RunUntil(() => m.GetAcquringFPS() > 0, "acquisition rate");
        AssertNoScriptExceptions();
    }

    [Fact]
    public void Start_WithoutConfig_WarnsAndUsesDefaults()
    {
        var logs = new List<string>();
        Host.OnLog = (t, s) => { lock (logs) logs.Add(t + " " + s); };
        // The config file is given no content, so reading it logs a warning and the defaults
        // apply: four players, port 6000, both texts off; OnLog is cleared in finally.
        try { BuildScene(("SYVEVOConfig.ini", null)); }
        finally { Host.OnLog = null; }
        Assert.Contains(logs, s => s.StartsWith("Warning read config file failed"));
        Assert.Equal(4, Scene.Manager.GetMxControllers().Count);
        Assert.Equal(6000, Scene.Manager.t2p_tcpPort);
        Assert.False(SYVEVOCommonInfoText.Instance().IsEnableFPSText());
        Assert.False(SYVEVOCommonInfoText.Instance().IsEnableFCText());
        AssertNoScriptExceptions();
    }

    [Fact]
    public void Start_EmptyPlayerFile_DoesNotStopTheNextOnes()
    {
        // An empty first player file does not stop the reading: only the second one yields an
        // entry, and its comma list is split into trimmed bone names.
        BuildScene(("SYVEVO_P0.ini", ""), ("SYVEVO_P1.ini", "channelID = 2\ndisableUpdateBones = Head, Neck\n"));
        var cfg = Assert.Single(SYVEVOConfig.playersControlConfig);
        Assert.Equal(2, cfg.iChannel);
        Assert.Equal(new[] { "Head", "Neck" }, cfg.disableBones);
    }

    [Fact]
    public void Hotkeys_QuickPresses_ToggleDebugFootConstraintRobotAndFreeze()
    {
        BuildScene();
        // Five quick F6 presses leave the debug view off; the sixth turns it on together with its
        // canvas and camera.
        Press(KeyCode.F6, 5);
        Assert.False(SYVEVODebugInformation.instance.gameObject.activeSelf);
        Press(KeyCode.F6);
        Assert.True(SYVEVODebugInformation.instance.gameObject.activeSelf);
        Assert.True(SYVEVODebugInformation.instance.debugCanvas.activeSelf);
        Assert.True(SYVEVODebugInformation.instance.debugCamera.gameObject.activeSelf);

        // A 600 ms pause separates the groups, because presses more than half a second apart do
        // not count together.
        Thread.Sleep(600);
        // Three quick F8 presses turn on foot constraint for the manager and every controller and
        // update the text.
        Press(KeyCode.F8, 3);
        Assert.True(Scene.Manager.bEnableFootConstraint);
        Assert.All(Scene.Manager.GetMxControllers(), c => Assert.True(FootConstraintOf(c)));
        Assert.Equal("Foot Constraint : On", SYVEVOCommonInfoText.Instance().fcText.text);

        Thread.Sleep(600);
        Press(KeyCode.F3, 3);
        Assert.Equal("Robot:On - Freeze:Off", SYVEVOCommonInfoText.Instance().rbText.text);
        Thread.Sleep(600);
        // After F3 has turned robot calculation on, three F4 presses also freeze the bones, and
        // the text shows both states.
        Press(KeyCode.F4, 3);
        Assert.Equal("Robot:On - Freeze:On", SYVEVOCommonInfoText.Instance().rbText.text);
        Assert.True(Scene.Manager.bEnableRobotCalculation && Scene.Manager.bEnableFreezeBones);
        AssertNoScriptExceptions();
    }

    [Fact]
    public void Hotkeys_PressesMoreThanHalfASecondApart_DoNotCount()
    {
        BuildScene();
        // Three F8 presses 600 ms apart never form a quick run, so foot constraint stays off.
        for (int i = 0; i < 3; i++)
        {
            if (i > 0) Thread.Sleep(600);
            Press(KeyCode.F8);
        }
        Assert.False(Scene.Manager.bEnableFootConstraint);
        Assert.Equal("Foot Constraint : Off", SYVEVOCommonInfoText.Instance().fcText.text);
    }

    [Fact]
    public void DebugView_CapturingPlayer_FillsTextsChartsHoverAndBones()
    {
        string motion = Path.Combine(TempDir, "motion.txt");
        File.WriteAllText(motion, "2 0.7071068 0 0.7071068 0 12 0.7071068 0 0 0.7071068\n"); // left hand: 90 degrees about Z
        SetEnv("MOXISDK_MOTION", motion);
        BuildScene();
        var p = LoadDefaultAvatar(Scene.Manager.GetMxControllers()[0]);
        StartCapture(p);
        // Six quick presses open the debug view, and typing the channel selects this player's
        // data.
        Press(KeyCode.F6, 6);
        Assert.True(Host.Type(SYVEVODebugInformation.instance.debugCanvas.transform.Find("DebugChannelInput").gameObject, p.GetChannelID().ToString()));
        Host.Run(2);
        Assert.Equal("00:0.000000  height : 0.000000", SYVEVODebugInformation.instance.contactsText[0].text);
        Assert.Equal("Chair Height : 0.000000", SYVEVODebugInformation.instance.chairText.text);

        // Bones and joints: one joint per bone at its position, scaled to the joint's diameter.
        var lowerArm = p.mxTargetAvatar.GetBoneTransform(HumanBodyBones.LeftLowerArm);
        // The joint objects follow the order of mxBonesData, so index i picks both the lower arm's
        // joint and its segment.
        int i = p.mxBonesData.FindIndex(b => b.trBone == lowerArm);
        var joints = SYVEVODebugInformation.instance.bonesRoot.Cast<Transform>().Where(t => t.name.StartsWith("BoneJoint")).ToList();
        Assert.True((joints[i].position - lowerArm.position).magnitude < 1e-4f);
        Assert.Equal(2 * SYVEVOController.DEFAULT_BONE_RADIUS, joints[i].localScale.x, 4);
        // Its bone segment sits midway to the parent joint, stretched to the distance.
        var segment = SYVEVODebugInformation.instance.bonesRoot.Cast<Transform>().Where(t => t.name.StartsWith("Bone(")).ElementAt(i);
        Assert.True((segment.position - (lowerArm.parent.position + lowerArm.position) * 0.5f).magnitude < 1e-4f);
        Assert.Equal((lowerArm.parent.position - lowerArm.position).magnitude, segment.localScale.z, 4);

        var chart = SYVEVODebugInformation.instance.dataChartGPs[0];
        var ui = chart.uiObjects;
        Assert.True(Host.SetToggle(SYVEVODebugInformation.instance.dataChartToggle.gameObject, true));
        Assert.True(Host.Pick(ui.deviceOptions.gameObject, 1));
        Assert.Equal(eDeviceID.DEVICE_SYVEVO_LEFTFOOT, ui.currentDeviceID);
        Assert.True(ui.dataChart.activeSelf);

        // ACCEL plots acceleration (a still foot at rest measures 1 g up) times the scale; GRAVITY the next three values (1 g down).
        Assert.True(Host.Pick(ui.dataOptions.gameObject, "ACCEL"));
        Host.Step();
        Assert.Equal(10f, ui.dataChartY.points[0].y);
        Assert.Equal(-2f * 5, ui.dataChartZ.points[5].x);
        Assert.True(Host.Pick(ui.dataOptions.gameObject, "GRAVITY"));
        Host.Step();
        Assert.Equal(-10f, ui.dataChartY.points[0].y);
        // ACCEL_LEN: only the Z line, in units of the foot's zero level, coloured by gait (stand: white).
        Assert.True(Host.Pick(ui.dataOptions.gameObject, "ACCEL_LEN"));
        Host.Step();
        // ACCEL_LEN hides the X line; the Z point reads one zero level × 10.
        Assert.False(ui.dataChartX.enabled);
        Assert.Equal(10f, ui.dataChartZ.points[0].y);
        Assert.Equal(Color.white, ui.dataChartZ.pointColors[0]);

        // A scale that is not a number keeps the old one; a number rescales the lines.
        Assert.True(Host.Type(ui.dataScaleInput.gameObject, "x2"));
        // "x2" does not parse and the scale stays 10; "5" then halves the Z point to 5 after a
        // step.
        Assert.Equal(10f, chart.dataScale);
        Assert.True(Host.Type(ui.dataScaleInput.gameObject, "5"));
        Host.Step();
        Assert.Equal(5f, ui.dataChartZ.points[0].y);

        // Hover: after 0.1 s over the chart, the frame under the mouse (x = -frame*xDelta - 1) is read out.
        Host.SetMouse(chart.lineRootRect.position + new Vector3(-3 * chart.xDelta - 1, 0, 0));
        Host.PointerEnter(ui.dataChart);
        Host.Run(8);
        Assert.Equal(3, chart.hoverFrame);
        Assert.True(chart.hoverLine.gameObject.activeSelf);
        Assert.Equal("1.000000", chart.hoverTextX.text);
        Assert.False(chart.hoverTextY.enabled);

        // SLIDE: the debug values (0 from the stand-in) on all three lines again, hover included.
        Assert.True(Host.Pick(ui.dataOptions.gameObject, "SLIDE"));
        Host.Step();
        Assert.True(ui.dataChartX.enabled && ui.dataChartY.enabled);
        Assert.Equal(0f, ui.dataChartZ.points[0].y);
        Assert.Equal("Z:0.000000", chart.hoverTextZ.text);

        // The left hand, turned 90 degrees about Z, sees gravity along its -X axis.
        Assert.True(Host.Pick(ui.deviceOptions.gameObject, 0));
        Assert.True(Host.Pick(ui.dataOptions.gameObject, "GRAVITY"));
        Host.Step();
        Assert.Equal("X:-1.000000", chart.hoverTextX.text);
        AssertNoScriptExceptions();
    }

    [Fact]
    public void FPSCounter_ShowsRatesAndGetVersionLogsEachPlayer()
    {
        BuildScene(("SYVEVOConfig.ini", "maxPlayers = 2\n"));
        var p = Scene.Manager.GetMxControllers()[0];
        LoadDefaultAvatar(p);
        Assert.NotEqual(0u, Scene.Manager.StartSYVEVOController(p));
        Host.Run(31);
        // Waits until both the main FPS label and a nonzero thread FPS label are drawn.
        RunUntil(() => Host.GUILabels.Contains("FPS : 60") && Host.GUILabels.Any(l => l.StartsWith("Thread FPS : ") && l != "Thread FPS : 0"), "rates");

        var logs = new List<string>();
        Host.OnLog = (t, s) => logs.Add(s);
        // One click logs two lines per player; the second player, which was never started, gives
        // empty version fields.
        Host.ClickGUI("Get Version");
        Host.Step();
        Host.Step();
        Host.OnLog = null;
        Assert.Equal(new[]
        {
            "Channel " + p.GetChannelID(),
            "TransponderVersion: IR23072,V1B5,V1B5 HubVersion: 1,IC-18121,V1B10;2,IC-18121,V1B10 MOTiVersion: " + p.GetMOTiVersion(),
            "Channel " + Scene.Manager.GetMxControllers()[1].GetChannelID(),
            "TransponderVersion:  HubVersion:  MOTiVersion: ",
        }, logs);
    }

    [Fact]
    public void ExportJoints_Space_WritesClusterDescriptionAndOneModelPerMesh()
    {
        BuildScene();
        string cwd = Directory.GetCurrentDirectory();
        // The export folder is checked under TempDir, so the key press runs with TempDir as the
        // current directory, which is restored in finally.
        Directory.SetCurrentDirectory(TempDir);
        try { Press(KeyCode.Space); }
        finally { Directory.SetCurrentDirectory(cwd); }

        string dir = Path.Combine(TempDir, "D:", "Test", "tm_gen1_00");
        Assert.Equal(new[] { "arm_joint_mesh2.cw3", "arm_joint_mesh3.cw3", "body_joint_mesh1.cw3", "tm_gen1_00.cwr" },
            Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        var cwr = File.ReadAllLines(Path.Combine(dir, "tm_gen1_00.cwr"));
        Assert.Contains("JointClusters 4", cwr);
        // arm_joint_left: local (-0.2, 0.3, 0) and 90 degrees about Z, as SYVEVO w,x,z,-y and -x,-z,y.
        int at = Array.IndexOf(cwr, "Joint arm_joint_left");
        Assert.Equal(new[] { "{", "   Model arm_joint_mesh2", "   Parent body_joint_main",
            "   Rotation 0.707107 0.000000 0.707107 -0.000000", "   Offset 0.200000 -0.000000 0.300000", "}" },
            cwr.Skip(at + 1).Take(6));
        Assert.DoesNotContain(cwr, l => l.Contains("Controller"));

        var cw3 = File.ReadAllLines(Path.Combine(dir, "arm_joint_mesh2.cw3"));
        // Vertex (0.1, 0, 0) of the mesh 0.1 above the joint is (0.1, 0.1, 0) in joint space; faces are written 0 2 1.
        int v = Array.IndexOf(cw3, "Vertex 1 4");
        Assert.Equal("   -0.100000 -0.000000 0.100000", cw3[v + 2]);
        int f = Array.IndexOf(cw3, "Polygon 4");
        Assert.Equal("   3 0 0 1 2", cw3[f + 1]);
        AssertNoScriptExceptions();
    }

    [Fact]
    public void ExportJoints_Space_JointNameWithoutUnderscoreNamesItsModelInFull()
    {
        BuildScene();
        var arm = Host.Find("arm_joint_right").transform;
        // The clone under the same parent adds a fourth mesh, and its name has no underscore.
        UnityEngine.Object.Instantiate(arm.gameObject, arm.parent).name = "joint1";
        string cwd = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(TempDir);
        try { Press(KeyCode.Space); }
        finally { Directory.SetCurrentDirectory(cwd); }

        string dir = Path.Combine(TempDir, "D:", "Test", "tm_gen1_00");
        Assert.True(File.Exists(Path.Combine(dir, "joint1_mesh4.cw3")));
        var cwr = File.ReadAllLines(Path.Combine(dir, "tm_gen1_00.cwr"));
        // The whole name prefixes the model, joint1_mesh4, while arm_joint_left loses its last
        // part and gives arm_joint_mesh2.
        Assert.Equal(new[] { "Joint joint1", "{", "   Model joint1_mesh4" }, cwr.Skip(Array.IndexOf(cwr, "Joint joint1")).Take(3));
        AssertNoScriptExceptions();
    }
}
