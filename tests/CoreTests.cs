using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Player;
using SYVEVO;
using UnityEngine;
using Xunit;

/// <summary>
/// The own core through SYVEVOManager and the device SDK stand-in: controllers from the template,
/// connection, calibration and capture, retargeting onto the avatar, file playback, and the sender.
/// </summary>
public class CoreTests : EngineTest
{
    // 90 degrees about Y, w x y z.
    const string TurnY90 = "0.70710678 0 0.70710678 0";

    SYVEVOManager mgr;
    Scene scene;

    static void Config(int players, string p0)
    {
        string sa = Application.streamingAssetsPath;
        Directory.CreateDirectory(sa);
        File.WriteAllText(Path.Combine(sa, "SYVEVOConfig.ini"), $"maxPlayers={players}\nplayFile=SYVEVOPlayback.txt\n");
        if (p0 != null) File.WriteAllText(Path.Combine(sa, "SYVEVO_P0.ini"), p0);
    }

    /// <summary>
    /// The program's scene, its controller template holding a placeholder humanoid avatar mapped to
    /// the devices (as a template with an avatar is saved); the first frame's MOXIUIManager.Start
    /// makes the controllers (SetPlayerNumber(maxPlayers)) and the player panels give them channels 1, 2, ...
    /// </summary>
    void Build(int players = 1, string p0 = null)
    {
        Config(players, p0);
        SetEnv("SYVEVO_UDP_PORT", SceneTest.FreeUdpPort().ToString());
        scene = Scene.Build();
        var tpl = scene.ControllerTemplate.GetComponent<MOXIPController>();
        tpl.mxTargetAvatar = Humanoid(scene.ControllerTemplate);
        tpl.AutoMappingAvatar();
        mgr = scene.Manager;
        Host.Step();
        Assert.Equal(players, mgr.GetMxControllers().Count);
    }

    /// <summary>
    /// A bare manager for the rules below the jobs: config files, a prefab-like controller template
    /// with the avatar, and the manager.
    /// </summary>
    SYVEVOManager Manager(string p0 = null)
    {
        Config(4, p0);
        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        var tpl = Scene.Child(prefabs, "SYVEVOController");
        var ctrl = tpl.AddComponent<MOXIPController>();
        ctrl.mxTargetAvatar = Humanoid(tpl);
        ctrl.AutoMappingAvatar();

        var go = new GameObject("SYVEVOManager");
        go.SetActive(false);
        mgr = go.AddComponent<SYVEVOManager>();
        mgr.syvevoControllerSource = tpl;
        go.SetActive(true);
        return mgr;
    }

    /// <summary>A placeholder humanoid: bones named after HumanBodyBones, some with turned rest poses.</summary>
    static Animator Humanoid(GameObject parent)
    {
        var root = Scene.Child(parent, "Avatar");
        var anim = root.AddComponent<Animator>();
        Transform Bone(HumanBodyBones hb, Transform p, Vector3 pos, Vector3 euler = default)
        {
            var t = Scene.Child(p.gameObject, hb.ToString()).transform;
            t.localPosition = pos;
            t.localRotation = Quaternion.Euler(euler.x, euler.y, euler.z);
            anim.SetBoneTransform(hb, t);
            return t;
        }
        var hips = Bone(HumanBodyBones.Hips, root.transform, new Vector3(0, 1, 0));
        var spine = Bone(HumanBodyBones.Spine, hips, new Vector3(0, 0.1f, 0));
        var chest = Bone(HumanBodyBones.Chest, spine, new Vector3(0, 0.15f, 0), new Vector3(5, 0, 0));
        Bone(HumanBodyBones.Head, Bone(HumanBodyBones.Neck, chest, new Vector3(0, 0.2f, 0)), new Vector3(0, 0.1f, 0));
        foreach (int s in new[] { 1, -1 })
        {
            bool left = s == 1;
            var sh = Bone(left ? HumanBodyBones.LeftShoulder : HumanBodyBones.RightShoulder, chest, new Vector3(0.05f * s, 0.15f, 0));
            var ua = Bone(left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm, sh, new Vector3(0.1f * s, 0, 0), new Vector3(0, 0, -20 * s));
            var la = Bone(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm, ua, new Vector3(0.25f * s, 0, 0), new Vector3(0, -15 * s, 10));
            Bone(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand, la, new Vector3(0.25f * s, 0, 0));
            var ul = Bone(left ? HumanBodyBones.LeftUpperLeg : HumanBodyBones.RightUpperLeg, hips, new Vector3(0.1f * s, -0.05f, 0));
            var ll = Bone(left ? HumanBodyBones.LeftLowerLeg : HumanBodyBones.RightLowerLeg, ul, new Vector3(0, -0.4f, 0), new Vector3(-5, 0, 0));
            var ft = Bone(left ? HumanBodyBones.LeftFoot : HumanBodyBones.RightFoot, ll, new Vector3(0, -0.4f, 0));
            Bone(left ? HumanBodyBones.LeftToes : HumanBodyBones.RightToes, ft, new Vector3(0, -0.05f, 0.1f));
        }
        return anim;
    }

    /// <summary>One controller on the channel, session started and connected.</summary>
    SYVEVOController Connected(int channel, List<eConnectionCode> codes = null)
    {
        var c = Connect(channel, codes, out uint session);
        Assert.NotEqual(0u, session);
        Assert.True(c.IsConnected());
        return c;
    }

    /// <summary>One controller on the channel: session started, connection asked for and answered (one frame).</summary>
    SYVEVOController Connect(int channel, List<eConnectionCode> codes, out uint session)
    {
        if (scene == null) mgr.SetPlayerNumber(1);
        var c = mgr.GetMxControllers()[0];
        c.SetChannelID(channel);
        if (codes != null) mgr.mxConnectResponse.AddListener((ctl, code) => { if (ctl == c) codes.Add(code); });
        session = mgr.StartSYVEVOController(c);
        mgr.ConnectDevice(0);
        Host.Step();
        return c;
    }

    string Motion(string name, params string[] lines)
    {
        string path = Path.Combine(TempDir, name);
        File.WriteAllLines(path, lines);
        return path;
    }

    /// <summary>Runs frames until the condition holds (the acquisition thread runs on the real clock).</summary>
    static bool RunUntil(Func<bool> cond, int timeoutMs = 3000)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (!cond())
        {
            if (sw.ElapsedMilliseconds > timeoutMs) return false;
            Host.Step();
            Thread.Sleep(2);
        }
        return true;
    }

    static bool Under(Transform t, Transform ancestor)
    {
        for (; t != null; t = t.parent) if (t == ancestor) return true;
        return false;
    }

    // Job 1.
    [Fact]
    public void SetPlayerNumberGivesControllersMappedToTheirOwnAvatars()
    {
        Build(2); // MOXIUIManager.Start: SetPlayerNumber(2)

        var list = mgr.GetMxControllers();
        Assert.Equal(2, list.Count);
        Assert.NotSame(list[0], list[1]);
        foreach (var c in list)
        {
            Animator anim = c.GetTargetAvatar();
            Assert.True(Under(anim.transform, c.transform));
            foreach (var d in c.GetDeviceBones())
            {
                HumanBodyBones hb = SYVEVOUtilities.MxDeviceBoneToHumanBodyBone(d.dId);
                if (hb != HumanBodyBones.LastBone) Assert.Same(anim.GetBoneTransform(hb), d.bone);
            }
            var bones = c.GetAvatarBones();
            Assert.Same(anim.GetBoneTransform(HumanBodyBones.Hips), bones[0].trBone);
            var forearm = bones.Single(b => b.trBone == anim.GetBoneTransform(HumanBodyBones.LeftLowerArm));
            Assert.Equal((int)eDeviceID.LEFT_FOREARM, forearm.iControllerId);
        }
        Assert.NotSame(list[0].FindDeviceBone(eDeviceID.LEFT_FOREARM).bone, list[1].FindDeviceBone(eDeviceID.LEFT_FOREARM).bone);
        AssertNoScriptExceptions();
    }

    [Theory]
    [InlineData(-1)]
    [InlineData(5)] // above maxPlayers
    public void SetPlayerNumberOutOfRangeKeepsTheControllers(int num)
    {
        Manager();
        mgr.SetPlayerNumber(2);
        var before = mgr.GetMxControllers().ToArray();
        mgr.SetPlayerNumber(num);
        Assert.Equal(before, mgr.GetMxControllers());
    }

    // The acquisition thread walks the controllers under the manager's lock, as this walker does: while it holds
    // the lock, SetPlayerNumber's rebuild neither changes the list nor leaves a released (null) entry in it.
    [Fact]
    public void SetPlayerNumberRebuildsUnderTheAcquisitionLock()
    {
        Manager();
        mgr.SetPlayerNumber(4);
        var list = mgr.GetMxControllers();
        bool stop = false, broken = false;
        var walker = new Thread(() =>
        {
            while (!Volatile.Read(ref stop))
                lock (SYVEVOManager.GetLockThreadObject())
                {
                    var seen = list.ToArray();
                    Thread.Sleep(1);
                    if (seen.Contains(null) || !seen.SequenceEqual(list)) broken = true;
                }
        });
        walker.Start();
        for (int i = 0; i < 20; i++) mgr.SetPlayerNumber(4);
        Volatile.Write(ref stop, true);
        walker.Join();
        Assert.False(broken);
    }

    // Job 2.
    [Fact]
    public void RequestedDisconnectIsDisconnectedAndDeviceDropIsInternal()
    {
        SetEnv("MOXISDK_DROP_AFTER", "3");
        Build();
        var codes = new List<eConnectionCode>();
        var c = Connected(1, codes);
        Assert.Equal(new[] { eConnectionCode.OK }, codes);

        mgr.DisconnectDevice(0);
        Host.Step();
        Assert.Equal(eConnectionCode.DISCONNECTED, codes.Last());
        Assert.False(c.IsConnected());

        // The suit goes away on its own during capture.
        mgr.ConnectDevice(0);
        Host.Step();
        Assert.True(c.IsConnected());
        mgr.OnStartMocap();
        Assert.True(RunUntil(() => codes.Count == 4), string.Join(",", codes));
        Assert.Equal(eConnectionCode.DISCONNECTED_INTERNAL, codes[3]);
        Assert.False(c.IsConnected());
        AssertNoScriptExceptions();
    }

    [Fact]
    public void FailedConnectionLeavesTheControllerDisconnected()
    {
        SetEnv("MOXISDK_CONNECT_CODE", ((int)eConnectionCode.FOUND_DEVICE_ON_BOOT_MODE).ToString());
        Manager();
        var codes = new List<eConnectionCode>();
        var c = Connect(1, codes, out _);
        Assert.Equal(new[] { eConnectionCode.FOUND_DEVICE_ON_BOOT_MODE }, codes);
        Assert.False(c.IsConnected());
        Assert.False(mgr.IsAllControllerIdle());
    }

    // Job 3.
    [Fact]
    public void CalibrationAndCaptureAnswerThroughTheManager()
    {
        Build();
        var c = Connected(1);
        var cal = new List<bool>();
        int stops = 0;
        mgr.mxCalibrationResponse.AddListener((ctl, link, n, ok) => { Assert.Same(c, ctl); cal.Add(ok); });
        mgr.mxStopResponse.AddListener((ctl, i, ok) => { Assert.Same(c, ctl); stops++; });

        Assert.True(c.StartMagCalibration());
        Host.Step();
        Assert.Equal(new[] { true }, cal);
        Assert.Equal((int)eMocapStatus.STATUS_CALBRATING, c.GetCurrentDeviceStatus());

        Assert.True(c.StopMagCalibration());
        Host.Step();
        Assert.Equal(1, stops);
        Assert.True(mgr.IsAllControllerIdle());

        mgr.OnStartMocap();
        Host.Step();
        Assert.Equal(21, c.GetCurrentDeviceStatus());
        Assert.True(mgr.IsAllControllerCapturing());

        Assert.True(c.StopCapture(true));
        Assert.True(c.IsWaitingStopCommand());
        Assert.False(mgr.IsAllControllerIdle());
        Host.Step();
        Assert.Equal(2, stops);
        Assert.False(c.IsWaitingStopCommand());
        Assert.True(mgr.IsAllControllerIdle());
        Assert.False(mgr.IsAllControllerCapturing());
        AssertNoScriptExceptions();
    }

    [Fact]
    public void SetPoseErrorReachesErrorAndStartResponses()
    {
        SetEnv("MOXISDK_MOCAP_ERROR", "5;1,2,3");
        Manager();
        var c = Connected(1);
        int type = 0, size = 0, result = 0;
        byte[] data = null;
        bool? started = null;
        mgr.mxErrorResponse.AddListener((ctl, t, n, d) => { type = t; size = n; data = d.Take(n).ToArray(); });
        mgr.mxStartMocapDataResponse.AddListener((ctl, ok, r) => { started = ok; result = r; });

        Assert.False(c.DoCapture(eMocapDataType.SYVEVO_MOCAP_TYPE_MOTION_FOR_GAIT));
        Host.Step();
        Assert.Equal((5, 3), (type, size));
        Assert.Equal(new byte[] { 1, 2, 3 }, data);
        Assert.Equal((false, 5), (started, result));
        Assert.Equal((int)eMocapStatus.STATUS_ALL_READY, c.GetCurrentDeviceStatus());
    }

    [Fact]
    public void StopCaptureRefusedLeavesNoWaitingStop()
    {
        Manager();
        var c = Connected(1);
        c.Disconnect();
        Host.Step();
        Assert.False(c.StopCapture(true));
        Assert.False(c.IsWaitingStopCommand());
    }

    // Job 4.
    [Fact]
    public void DeviceRotationTurnsTheMappedBoneAndDisabledBonesStay()
    {
        // Both forearms turn; the right one is on the P0 disable list of channel 1.
        SetEnv("MOXISDK_MOTION", Motion("motion.txt", "2 " + TurnY90 + " 4 " + TurnY90));
        Build(1, "channelID=1\ndisableUpdateBones=RightLowerArm\n");
        var c = Connected(1);
        Animator anim = c.GetTargetAvatar();
        Transform left = anim.GetBoneTransform(HumanBodyBones.LeftLowerArm);
        Transform right = anim.GetBoneTransform(HumanBodyBones.RightLowerArm);
        Quaternion leftRest = left.rotation, rightRestLocal = right.localRotation;
        Assert.False(c.GetAvatarBones().Single(b => b.trBone == right).bUpdate);

        // The avatar base is unturned: the device turn applies to the rest pose as it is.
        Quaternion turn = new Quaternion(0, 0.70710678f, 0, 0.70710678f);
        Quaternion expected = turn * leftRest;
        mgr.OnStartMocap();
        Assert.True(RunUntil(() => Angle(left.rotation, expected) < 0.5f),
            $"left forearm {left.rotation}, expected {expected}");
        Assert.True(Angle(rightRestLocal, right.localRotation) < 0.01f);

        // Capture ending puts the avatar back in its rest pose.
        c.StopCapture(false);
        Host.Step();
        Host.Step();
        Assert.True(Angle(leftRest, left.rotation) < 0.01f);
        AssertNoScriptExceptions();
    }

    // Job 5.
    [Fact]
    public void FilePlaybackPlaysPausesAndStepsRound()
    {
        Build();
        Motion(Path.Combine("StreamingAssets", "SYVEVOPlayback.txt"),
            Enumerable.Range(0, 600).Select(i => "2 " + TurnY90).ToArray());
        var c = Connected(-1);
        int total = c.MFC_GetTotalFrame();
        Assert.Equal(600, total);

        // The connection response hands the file controller to the playback panel.
        var pb = scene.UIManager.playback;
        Assert.Same(c, pb.currentMXController);
        Assert.True(pb.gameObject.activeInHierarchy);
        Assert.False(c.MFC_IsPlaying());
        Assert.Equal(0, c.MFC_GetCurrentFrame());

        Host.Click(pb.playBtn.gameObject);
        Assert.True(RunUntil(() => c.MFC_GetCurrentFrame() > 0));
        Host.Click(pb.pauseBtn.gameObject);
        Thread.Sleep(30);
        int paused = c.MFC_GetCurrentFrame();
        Thread.Sleep(60);
        Host.Run(3);
        Assert.Equal(paused, c.MFC_GetCurrentFrame());
        Assert.True(paused < total - 1);

        c.MFC_GotoFrame(total - 1);
        Host.Click(pb.nextStepBtn.gameObject);
        Assert.Equal(0, c.MFC_GetCurrentFrame());
        Host.Click(pb.prevStepBtn.gameObject);
        Assert.Equal(total - 1, c.MFC_GetCurrentFrame());
        Assert.False(c.MFC_IsPlaying());
        AssertNoScriptExceptions();
    }

    [Fact]
    public void MissingPlaybackFileDoesNotConnect()
    {
        Manager();
        var codes = new List<eConnectionCode>();
        var c = Connect(-1, codes, out _);
        Assert.Equal(new[] { (eConnectionCode)(-1) }, codes);
        Assert.False(c.IsConnected());
        Assert.False(mgr.IsAllControllerCapturing());
    }

    // Job 6.
    [Fact]
    public void SenderGetsJointsAtSetUpAndOneRowPerJointWhileCapturing()
    {
        string log = Path.Combine(TempDir, "sender.log");
        SetEnv("SYVEVO_SENDER_LOG", log);
        Build();
        var c = Connected(1);
        var bones = c.GetAvatarBones();
        int n = bones.Count;

        string[] lines = File.ReadAllLines(log);
        Assert.Equal($"begin 1 {n}", string.Join(" ", lines[0].Split(' ').Take(3)));
        var joints = lines.Where(l => l.StartsWith("joint 1 ")).Select(l => l.Split(' ')).ToArray();
        Assert.Equal(n, joints.Length);
        for (int i = 0; i < n; i++)
        {
            int parent = bones.FindIndex(b => b.trBone == bones[i].trBone.parent);
            Assert.Equal(new[] { i.ToString(), bones[i].iControllerId.ToString(), parent.ToString(), i == 0 ? "3" : "1", bones[i].boneName },
                new[] { joints[i][2], joints[i][3], joints[i][4], joints[i][5], joints[i][13] });
        }
        Assert.Equal("end 1", lines[n + 1]);

        // Connected but not capturing: no motion.
        Host.Run(3);
        Assert.DoesNotContain(File.ReadAllLines(log), l => l.StartsWith("frame "));

        mgr.OnStartMocap();
        Host.Run(3);
        lines = File.ReadAllLines(log);
        int f = Array.FindIndex(lines, l => l.StartsWith("frame ") && l.EndsWith($" 1 {n}"));
        Assert.True(f > 0, string.Join("\n", lines.Skip(n + 2)));
        for (int j = 0; j < n; j++) Assert.StartsWith($"motion 1 {j} ", lines[f + 1 + j]);
        Assert.True(lines.Count(l => l.StartsWith("frame ")) >= 2);

        c.StopMocapDevice();
        Assert.Equal("release 1", File.ReadAllLines(log).Last());
        AssertNoScriptExceptions();
    }
}

