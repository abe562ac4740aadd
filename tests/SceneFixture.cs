using System;
using System.Diagnostics;
using System.IO;
using Player;
using SYVEVO;
using UnityEngine;

/// <summary>
/// Builds the player's scene (Player.Scene, as the program does) over the shipped StreamingAssets, copied into
/// the test's temp StreamingAssets folder, with files replaced or removed per test. Derive from it instead of
/// EngineTest; BuildScene runs the first frame (Start), so the players exist afterwards.
/// </summary>
public abstract class SceneTest : EngineTest
{
    public static readonly string RepoRoot = FindRepoRoot();

    protected string StreamingAssetsDir => Path.Combine(TempDir, "StreamingAssets");
    protected Scene Scene;

    /// <summary>files: (path under StreamingAssets, content); a null content removes the shipped file.</summary>
    protected void BuildScene(params (string name, string content)[] files)
    {
        CopyDir(Path.Combine(RepoRoot, "StreamingAssets"), StreamingAssetsDir);
        foreach (var (name, content) in files)
        {
            string path = Path.Combine(StreamingAssetsDir, name);
            if (content == null) File.Delete(path);
            else File.WriteAllText(path, content);
        }
        if (Environment.GetEnvironmentVariable("SYVEVO_UDP_PORT") == null) SetEnv("SYVEVO_UDP_PORT", FreeUdpPort().ToString());
        Scene = Scene.Build();
        Host.Step();
    }

    /// <summary>SYVEVOConfig's static settings as a fresh program starts with them (they outlive a test otherwise).</summary>
    public static void ResetConfig()
    {
        SYVEVOConfig.maximumPlayer = 4;
        SYVEVOConfig.t2p_tcpPort = 6000;
        SYVEVOConfig.bShowFPS = false;
        SYVEVOConfig.bShowFootConstraint = false;
        SYVEVOConfig.bEnableFootConstraint = false;
        SYVEVOConfig.bEnableFullRawData = false;
        SYVEVOConfig.bEnableURDFLoader = false;
        SYVEVOConfig.bEnableFloorContact = true;
        SYVEVOConfig.PLAY_FILE_PATH = Path.Combine(Application.streamingAssetsPath, "SYVEVOPlayback.txt");
        SYVEVOConfig.playersControlConfig = null;
    }

    /// <summary>Gives a player the shipped default avatar (see LoadAvatar).</summary>
    protected MOXIPController LoadDefaultAvatar(SYVEVOController player)
    {
        return LoadAvatar(player, Path.Combine(StreamingAssetsDir, "avatar", "DefaultAvatar", "model.vrm"));
    }

    /// <summary>
    /// Gives a player a model the way the avatar menu hands a loaded one over: loaded through VrmReader
    /// (the VRM stand-in), devices mapped to its humanoid bones, bone list rebuilt.
    /// </summary>
    public static MOXIPController LoadAvatar(SYVEVOController player, string vrmPath, bool isVrm = true)
    {
        var task = VrmReader.LoadVRM(vrmPath);
        RunUntil(() => task.IsCompleted, "VRM load");
        var root = task.Result;
        var ctrl = (MOXIPController)player;
        ctrl.mxAvatarBase = root.transform;
        ctrl.mxTargetAvatar = root.GetComponent<Animator>();
        ctrl.isVRMAvatar = isVrm;
        ctrl.InitializeDeviceBones();
        ctrl.AutoMappingAvatar();
        ctrl.Init();
        return ctrl;
    }

    /// <summary>Opens the player's session, connects it on its channel and sets the pose: status 21 (capturing).</summary>
    protected void StartCapture(SYVEVOController player)
    {
        Assert(Scene.Manager.StartSYVEVOController(player) != 0, "session");
        Assert(player.Connect(), "connect");
        RunUntil(() => player.IsConnected(), "connected");
        Assert(player.DoCapture(eMocapDataType.SYVEVO_MOCAP_TYPE_MOTION_FOR_GAIT), "set pose");
        RunUntil(() => player.GetCurrentDeviceStatus() == 21, "capturing");
    }

    /// <summary>Runs frames until the condition holds (at most 5 s of real time).</summary>
    protected static void RunUntil(Func<bool> condition, string what)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed.TotalSeconds > 5) throw new TimeoutException(what);
            Host.Step();
            System.Threading.Thread.Sleep(1);
        }
    }

    /// <summary>A UDP port nobody uses right now (the receiver's port for this test, see SYVEVO_UDP_PORT).</summary>
    public static int FreeUdpPort()
    {
        using (var s = new System.Net.Sockets.UdpClient(0)) return ((System.Net.IPEndPoint)s.Client.LocalEndPoint).Port;
    }

    static void Assert(bool ok, string what)
    {
        if (!ok) throw new InvalidOperationException(what + " failed");
    }

    static void CopyDir(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
        foreach (var d in Directory.GetDirectories(from)) CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
    }

    /// <summary>The folder above tests/ (from this source file's path, so any artifacts folder works).</summary>
    static string FindRepoRoot([System.Runtime.CompilerServices.CallerFilePath] string source = "")
    {
        return Path.GetDirectoryName(Path.GetDirectoryName(source));
    }
}
