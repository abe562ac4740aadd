using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Player;
using SYVEVO;
using UnityEngine;
using Xunit;

/// <summary>
/// Streaming and gloves through the scene: the external receiver (UDP 10100 or SYVEVO_UDP_PORT + TCP + UDP motion), the
/// native sender, VMC out and its menu, VMC gloves in and the glove host, each against a peer on loopback.
/// </summary>
public class StreamingTests : EngineTest
{
    Scene scene;
    readonly List<IDisposable> peers = new List<IDisposable>();

    public override void Dispose()
    {
        foreach (var p in peers) p.Dispose();
        base.Dispose();
    }

    T Peer<T>(T p) where T : IDisposable { peers.Add(p); return p; }

    // ---------- scene, avatars, capture ----------

    /// <summary>Builds the scene and runs its first frames: the UI creates the players (channels 1..4).</summary>
    List<MOXIPController> Start()
    {
        // The port goes into the environment before Scene.Build, so the scene's discovery listener
        // binds the free port rather than the default 10100.
        SetEnv("SYVEVO_UDP_PORT", (receiverPort = SceneTest.FreeUdpPort()).ToString());
        scene = Scene.Build();
        Host.Run(2);
        return scene.Manager.GetMxControllers().Cast<MOXIPController>().ToList();
    }

    static readonly string[] Fingers = { "Thumb", "Index", "Middle", "Ring", "Little" };
    static readonly string[] Joints = { "Proximal", "Intermediate", "Distal" };

    /// <summary>A VRM 0.x humanoid with fingers, written as glb.</summary>
    string WriteVrm()
    {
        var path = Path.Combine(TempDir, "avatar.vrm");
        // The avatar file is written once per test directory, and later calls reuse it.
        if (File.Exists(path)) return path;
        var nodes = new List<string>();
        var human = new List<string>();
        int Node(string bone, float x, float y, float z, params int[] children)
        {
            // The slot is reserved first, so this node's index is its place in the glTF node
            // array; its children were added earlier and already have indexes.
            nodes.Add(null);
            int i = nodes.Count - 1;
            nodes[i] = $"{{\"name\":\"J_{bone}\",\"translation\":[{x},{y},{z}],\"children\":[{string.Join(",", children)}]}}";
            // The humanoid bone name is the node name with a lowercase first letter, e.g.
            // "LeftHand" becomes "leftHand".
            human.Add($"{{\"bone\":\"{char.ToLower(bone[0]) + bone.Substring(1)}\",\"node\":{i}}}");
            return i;
        }
        // Children are added first so their indexes are known; the root goes last.
        int Chain(string[] bones, float dx, float dy, float dz)
        {
            int child = -1;
            // The loop walks from the last bone to the first, so each bone gets the previous one
            // as its child. For { "Neck", "Head" }, Head is added with no children, then Neck with
            // child Head, and Neck's index is returned.
            for (int b = bones.Length - 1; b >= 0; b--)
                child = child < 0 ? Node(bones[b], dx, dy, dz) : Node(bones[b], dx, dy, dz, child);
            return child;
        }
        int Arm(string side, float s)
        {
            // Finger k is offset 0.02 * k along z, so the five chains sit apart; the thumb is k =
            // 0.
            var fingers = Fingers.Select((f, k) => Chain(Joints.Select(j => side + f + j).ToArray(), 0.03f * s, 0, 0.02f * k)).ToArray();
            int hand = Node(side + "Hand", 0.25f * s, 0, 0, fingers);
            int lower = Node(side + "LowerArm", 0.25f * s, 0, 0, hand);
            int upper = Node(side + "UpperArm", 0.1f * s, 0, 0, lower);
            return Node(side + "Shoulder", 0.05f * s, 0.15f, 0, upper);
        }
        int Leg(string side, float s) => Chain(new[] { side + "UpperLeg", side + "LowerLeg", side + "Foot", side + "Toes" }, 0.1f * s, -0.3f, 0);
        int head = Chain(new[] { "Neck", "Head" }, 0, 0.1f, 0);
        int chest = Node("Chest", 0, 0.15f, 0, head, Arm("Left", -1), Arm("Right", 1));
        int spine = Node("Spine", 0, 0.1f, 0, chest);
        int hips = Node("Hips", 0, 1f, 0, spine, Leg("Left", -1), Leg("Right", 1));
        // The root "Avatar" node is added last and has no humanoid entry, so the scene refers to
        // it as nodes.Count - 1.
        nodes.Add($"{{\"name\":\"Avatar\",\"children\":[{hips}]}}");
        string json = "{\"asset\":{\"version\":\"2.0\"},\"scene\":0,\"scenes\":[{\"nodes\":[" + (nodes.Count - 1) + "]}],\"nodes\":["
            + string.Join(",", nodes) + "],\"extensions\":{\"VRM\":{\"humanoid\":{\"humanBones\":[" + string.Join(",", human) + "]}}}}";
        WriteGlb(path, json);
        return path;
    }

    /// <summary>Gives a player an avatar loaded by the program's VRM reader, set up as the avatar menu applies one.</summary>
    GameObject GiveAvatar(MOXIPController p, bool vrm = true)
    {
        return SceneTest.LoadAvatar(p, WriteVrm(), vrm).mxAvatarBase.gameObject;
    }

    /// <summary>Starts and connects the players (suit status 4), then, with capture, sets the pose (status 21).</summary>
    void Connect(IEnumerable<MOXIPController> players, bool capture = true)
    {
        foreach (var p in players)
        {
            Assert.NotEqual(0u, scene.Manager.StartSYVEVOController(p));
            Assert.True(p.Connect());
        }
        Host.Run(2);
        if (capture) foreach (var p in players) Assert.True(p.DoCapture(eMocapDataType.SYVEVO_MOCAP_TYPE_MOTION_FOR_GAIT));
        Host.Run(2);
    }

    // ---------- the external receiver's packets (SYVEVOToolHelper format) ----------

    static byte[] Packet(byte id, byte channel, byte[] payload)
    {
        // The header is 12 bytes: id, total length as little-endian 16 bits (header included),
        // channel, then eight zero bytes. An empty payload gives len 12, so b[1] = 12 and b[2] =
        // 0. A payload over 65523 bytes would not fit the length.
        int len = 12 + payload.Length;
        var b = new byte[len];
        b[0] = id; b[1] = (byte)len; b[2] = (byte)(len >> 8); b[3] = channel;
        payload.CopyTo(b, 12);
        return b;
    }

    int receiverPort; // the scene's discovery port (10100, moved per test by SYVEVO_UDP_PORT so concurrent runs don't collide)

    /// <summary>Discovery: target TCP port, then (channel, UDP port) triplets.</summary>
    void Discover(int tcpPort, params (byte ch, int udp)[] channels)
    {
        // BitConverter writes in host byte order, which matches the header's little-endian ports
        // only on little-endian hosts.
        var payload = new List<byte>(BitConverter.GetBytes((ushort)tcpPort));
        foreach (var c in channels) { payload.Add(c.ch); payload.AddRange(BitConverter.GetBytes((ushort)c.udp)); }
        // Discovery always carries channel 0 in the header; the channels travel in the payload.
        using (var u = new UdpClient()) u.Send(Packet(1, 0, payload.ToArray()), 12 + payload.Count, "127.0.0.1", receiverPort);
    }

    static byte[] ReadN(NetworkStream s, int n)
    {
        var buf = new byte[n];
        for (int got = 0; got < n;)
        {
            // Read can return fewer bytes than asked, so this loops. A return of 0 means the peer
            // closed, and throwing stops the loop from spinning forever.
            int r = s.Read(buf, got, n - got);
            if (r == 0) throw new EndOfStreamException();
            got += r;
        }
        return buf;
    }

    static byte[] ReadPacket(NetworkStream s)
    {
        var head = ReadN(s, 12);
        // The length field counts the header, so the body is that length minus 12.
        return head.Concat(ReadN(s, head[1] + head[2] * 256 - 12)).ToArray();
    }

    static string ReadName(byte[] d, ref int p)
    {
        // Names are prefixed by a little-endian 16-bit byte count, followed by UTF-8 bytes.
        int n = d[p] + d[p + 1] * 256;
        var name = Encoding.UTF8.GetString(d, p + 2, n);
        p += 2 + n;
        return name;
    }

    static Quaternion Rot(byte[] d, int p)
    {
        var q = new Quaternion();
        QuaternionUtility.DecompressQuaternion(ref q, BitConverter.ToUInt32(d, p));
        return q;
    }

    static void Near(Quaternion expected, Quaternion actual, float tol = 0.005f)
    {
        // q and -q are the same rotation, so the absolute dot product is compared. 1 - |dot| is 0
        // for equal rotations.
        Assert.True(1f - Mathf.Abs(Quaternion.Dot(expected, actual)) < tol, $"{expected} vs {actual}");
    }

    /// <summary>Runs frames and gathers what reached the UDP socket.</summary>
    static List<byte[]> Collect(UdpClient u, int frames)
    {
        var got = new List<byte[]>();
        var any = new IPEndPoint(IPAddress.Any, 0);
        // The short sleeps let the sender threads run between frames. The 150 ms drain picks up
        // packets still in flight.
        for (int i = 0; i < frames; i++) { Host.Step(); Thread.Sleep(2); }
        var end = DateTime.UtcNow.AddMilliseconds(150);
        while (DateTime.UtcNow < end)
        {
            // Receive is called only when data is waiting, so the drain never blocks past its
            // deadline.
            if (u.Available > 0) got.Add(u.Receive(ref any)); else Thread.Sleep(5);
        }
        return got;
    }

    // ---------- job 1: external receiver ----------

    [Theory]
    [InlineData(MOXIPManager.HEADER_AQUIRE_INITIAL_POSE, MOXIPManager.HEADER_AQUIRE_RELATIVE_MOTION, 1, false)]
    [InlineData(MOXIPManager.HEADER_AQUIRE_INITIAL_POSE_PY, MOXIPManager.HEADER_AQUIRE_LOCAL_MOTION, 2, true)]
    public void ExternalReceiverStreamsCapturingPlayers(byte poseRequest, byte motionRequest, byte udpId, bool peerCloses)
    {
        var players = Start();
        foreach (var p in players) GiveAvatar(p);
        var player = players[0];
        int channel = player.GetChannelID();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        peers.Add(new Disposer(listener.Stop));
        int tcpPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        var udp = Peer(new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)));
        int udpPort = ((IPEndPoint)udp.Client.LocalEndPoint).Port;

        // Connected but not capturing: no connection.
        Connect(players, capture: false);
        Discover(tcpPort, ((byte)channel, udpPort));
        Host.Run(10);
        Thread.Sleep(200);
        // While the players are not capturing, discovery must not lead to a TCP connection.
        Assert.False(listener.Pending());

        foreach (var p in players) p.DoCapture(eMocapDataType.SYVEVO_MOCAP_TYPE_MOTION_FOR_GAIT);
        Host.Run(3);
        // Channel 99 has no player; it is included so the channel info can be checked to leave it
        // out.
        Discover(tcpPort, ((byte)channel, udpPort), (99, SceneTest.FreeUdpPort()));
        for (int i = 0; i < 500 && !listener.Pending(); i++) Thread.Sleep(10);
        Assert.True(listener.Pending(), "no TCP connection");
        var tcp = Peer(listener.AcceptTcpClient());
        var s = tcp.GetStream();
        s.ReadTimeout = 5000;

        // Channel info lists only the channels that have a player.
        var info = ReadPacket(s);
        Assert.Equal(MOXIPManager.HEADER_AQUIRE_CHANNEL_INFO, info[0]);
        Assert.Equal(new[] { (byte)channel }, info.Skip(12).ToArray());

        // Initial pose, the request cut in two across reads.
        var request = Packet(poseRequest, (byte)channel, new byte[0]);
        // Only the first 5 bytes go out, followed by a pause, so the program sees a partial header
        // and must wait for the rest.
        s.Write(request, 0, 5); s.Flush(); Thread.Sleep(100);
        s.Write(request, 5, request.Length - 5);
        var pose = ReadPacket(s);
        Assert.Equal(poseRequest, pose[0]);
        Assert.Equal(channel, pose[3]);
        var initial = player.GetInitialDataForSYVEVO(false);
        var bones = player.GetAvatarBones();
        var names = new List<string>();
        // Each entry is a 1-byte id, a length-prefixed name, then 16 bytes: three float positions
        // and one compressed quaternion. The id and the name advance p inside the loop; the 16
        // data bytes are skipped by the loop step.
        for (int p = 12; p < pose.Length; p += 16)
        {
            int id = pose[p++];
            var name = ReadName(pose, ref p);
            names.Add(name);
            // A negative controller id is sent as 0.
            Assert.Equal(Math.Max(0, bones.First(b => b.boneName == name).iControllerId), id);
            var v = initial[name];
            for (int k = 0; k < 3; k++) Assert.Equal(v[4 + k], BitConverter.ToSingle(pose, p + 4 * k), 4);
            // Initial data rows are w, x, y, z followed by a position at 4..6, while Unity's
            // constructor takes x, y, z, w.
            Near(new Quaternion(v[1], v[2], v[3], v[0]), Rot(pose, p + 12));
        }
        Assert.Equal(initial.Keys, names);
        Assert.Contains("J_Hips", names);

        // Motion request: bone names back, then one UDP motion packet per frame to the given port.
        var m = Packet(motionRequest, (byte)channel, new byte[0]);
        s.Write(m, 0, m.Length);
        var named = ReadPacket(s);
        Assert.Equal(motionRequest, named[0]);
        // The avatar height is the float at offset 12, and the bone names start at 16.
        Assert.Equal(player.GetAvatarHeight(), BitConverter.ToSingle(named, 12));
        var streamed = new List<string>();
        for (int p = 16; p < named.Length;) streamed.Add(ReadName(named, ref p));
        Assert.Equal(names, streamed);

        var hips = player.mxTargetAvatar.GetBoneTransform(HumanBodyBones.Hips);
        // The hips are turned so the streamed motion differs from the rest pose.
        hips.localRotation = Quaternion.Euler(0, 90, 0);
        var packets = Collect(udp, 5);
        // Five frames should give about five packets; the range allows for timing slack on both
        // sides.
        Assert.InRange(packets.Count, 3, 8);
        var last = packets.Last();
        Assert.Equal(udpId, last[0]);
        Assert.Equal(channel, last[3]);
        // The packet is the 12-byte header, 12 bytes of position, and 4 bytes per bone. With 20
        // bones that is 12 + 12 + 80 = 104.
        Assert.Equal(12 + 12 + 4 * player.mxBonesData.Count, last.Length);
        Assert.Equal(last.Length, last[1] + last[2] * 256);
        if (udpId == 2)
        {
            // Local motion: the first bone's local position and rotation, in SYVEVO axes.
            var row = player.GetMotionData()[0];
            Assert.Equal(row[4], BitConverter.ToSingle(last, 12), 4);
            Near(new Quaternion(row[1], row[2], row[3], row[0]), Rot(last, 24));
        }
        else
        {
            // Relative motion carries the hips' offset from the avatar root with z negated, at
            // offset 16.
            Assert.Equal(-(hips.position - player.mxTargetAvatar.transform.position).z, BitConverter.ToSingle(last, 16), 4);
        }

        // Capture stops (or the peer closes): connection dropped, streaming ends.
        if (peerCloses) tcp.Close(); else player.StopCapture(false);
        Host.Run(3);
        // Only when the program drops the connection does reading the local stream fail; after a
        // local Close the stream itself is unusable.
        if (!peerCloses) Assert.ThrowsAny<IOException>(() => ReadPacket(s));
        Thread.Sleep(100);
        // This drains packets already sent before the stop, so the next collect sees only what
        // arrives afterwards.
        Collect(udp, 2);
        Assert.Empty(Collect(udp, 5));
        AssertNoScriptExceptions();
    }

    /// <summary>Accepts the program's connection after a discovery packet for the given channel.</summary>
    TcpClient Receiver(byte channel, UdpClient udp)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        peers.Add(new Disposer(listener.Stop));
        Discover(((IPEndPoint)listener.LocalEndpoint).Port, (channel, ((IPEndPoint)udp.Client.LocalEndPoint).Port));
        for (int i = 0; i < 500 && !listener.Pending(); i++) Thread.Sleep(10);
        Assert.True(listener.Pending(), "no TCP connection");
        var tcp = Peer(listener.AcceptTcpClient());
        tcp.GetStream().ReadTimeout = 5000;
        return tcp;
    }

    // A FILE player (channel -1, status 2) is asked for as channel 0xFF, the byte its packets carry
    // (GetFileChannelID); the replies looked it up by 0 while the connection looked it up by 0xFF.
    [Fact]
    public void ExternalReceiverStreamsFilePlayer()
    {
        Directory.CreateDirectory(Application.streamingAssetsPath);
        File.WriteAllText(Path.Combine(Application.streamingAssetsPath, "SYVEVOConfig.ini"), "maxPlayers=1\n");
        var playback = Path.Combine(TempDir, "play.txt");
        File.WriteAllLines(playback, Enumerable.Repeat("2 1 0 0 0", 5));
        var player = Start().Single();
        player.SetChannelID(-1);
        GiveAvatar(player);
        Assert.NotEqual(0u, scene.Manager.StartSYVEVOController(player));
        Assert.True(player.ConnectFile(playback));
        Host.Run(3);
        Assert.Equal(2, player.GetCurrentDeviceStatus());

        var udp = Peer(new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)));
        var s = Receiver(0xFF, udp).GetStream();
        Assert.Equal(new byte[] { 0xFF }, ReadPacket(s).Skip(12).ToArray());
        var pose = Packet(MOXIPManager.HEADER_AQUIRE_INITIAL_POSE, 0xFF, new byte[0]);
        s.Write(pose, 0, pose.Length);
        var reply = ReadPacket(s);
        Assert.Equal((MOXIPManager.HEADER_AQUIRE_INITIAL_POSE, 0xFF), (reply[0], reply[3]));
        Assert.True(reply.Length > 12);
        var m = Packet(MOXIPManager.HEADER_AQUIRE_RELATIVE_MOTION, 0xFF, new byte[0]);
        s.Write(m, 0, m.Length);
        Assert.Equal(MOXIPManager.HEADER_AQUIRE_RELATIVE_MOTION, ReadPacket(s)[0]);
        var last = Collect(udp, 5).Last();
        Assert.Equal((1, 0xFF, 12 + 12 + 4 * player.mxBonesData.Count), (last[0], last[3], last.Length));
        AssertNoScriptExceptions();
    }

    // A TCP thread drops its entry from the manager's connection table when its peer closes, while the main and UDP
    // threads walk, add to or clear the same table; unlocked, concurrent changes corrupted it (Dictionary throws
    // "concurrent operations", which once crashed the test process). The test holds the table as those threads do.
    [Fact]
    public void ClosingConnectionWaitsForTheConnectionTable()
    {
        var players = Start();
        foreach (var p in players) GiveAvatar(p);
        Connect(players);
        var tcp = Receiver((byte)players[0].GetChannelID(), Peer(new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))));
        ReadPacket(tcp.GetStream());
        // The private field is read by name, so renaming _connectData breaks this test.
        var table = (System.Collections.IDictionary)typeof(MOXIPManager).GetField("_connectData", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(scene.MoxiManager);
        // The entry appears just after the channel info is sent, so it is polled for rather than
        // read at once.
        for (int i = 0; i < 100 && table.Count == 0; i++) Thread.Sleep(10); // added just after the channel info is sent
        // This relies on the program locking the table object itself. While the test holds it, the
        // closing TCP thread must wait, so the entry is still present 300 ms later.
        lock (table)
        {
            tcp.Close();
            Thread.Sleep(300);
            Assert.Equal(1, table.Count);
        }
        for (int i = 0; i < 100 && table.Count > 0; i++) Thread.Sleep(10);
        Assert.Empty(table);
        AssertNoScriptExceptions();
    }

    sealed class Disposer : IDisposable
    {
        readonly Action a;
        public Disposer(Action a) { this.a = a; }
        public void Dispose() => a();
    }

    // ---------- job 2: native sender ----------

    [Fact]
    public void NativeSenderGetsJointsFramesAndRelease()
    {
        var log = Path.Combine(TempDir, "sender.log");
        SetEnv("SYVEVO_SENDER_LOG", log);
        var players = Start();
        var player = players[0];
        GiveAvatar(player);
        int ch = player.GetChannelID();
        Connect(new[] { player }, capture: false);
        Host.Run(3);
        var lines = File.ReadAllLines(log);
        var begin = lines.Single(l => l.StartsWith($"begin {ch} ")).Split(' ');
        Assert.Equal(player.mxBonesData.Count, int.Parse(begin[2]));
        Assert.Equal(player.mxBonesData.Count, lines.Count(l => l.StartsWith($"joint {ch} ")));
        Assert.Contains($"end {ch}", lines);
        Assert.DoesNotContain(lines, l => l.StartsWith("frame "));

        player.DoCapture(eMocapDataType.SYVEVO_MOCAP_TYPE_MOTION_FOR_GAIT);
        Host.Run(1);
        // Frames are counted after one run, so the capture-start frame is excluded; the next five
        // runs must add exactly five frame lines.
        int before = File.ReadAllLines(log).Count(l => l.StartsWith("frame "));
        Host.Run(5);
        lines = File.ReadAllLines(log);
        Assert.Equal(5, lines.Count(l => l.StartsWith("frame ")) - before);
        var frame = lines.Last(l => l.StartsWith("frame ")).Split(' ');
        Assert.Equal(ch.ToString(), frame[2]);
        Assert.Equal(player.mxBonesData.Count, int.Parse(frame[3]));

        player.StopMocapDevice();
        Assert.Contains($"release {ch}", File.ReadAllLines(log));
        AssertNoScriptExceptions();
    }

    // ---------- jobs 3 and 4: VMC out and its menu ----------

    static string ReadOscString(byte[] d, ref int p)
    {
        int end = Array.IndexOf(d, (byte)0, p);
        var s = Encoding.ASCII.GetString(d, p, end - p);
        // OSC strings end with a zero and are padded to a multiple of 4; this skips both.
        // "#bundle" at p = 0 ends at 7, so p becomes (7 + 4) & ~3 = 8.
        p = (end + 4) & ~3;
        return s;
    }

    static int BigInt(byte[] d, int p) => (d[p] << 24) | (d[p + 1] << 16) | (d[p + 2] << 8) | d[p + 3];

    /// <summary>Decodes one OSC bundle of messages: (address, arguments).</summary>
    static List<(string address, object[] args)> Bundle(byte[] d)
    {
        int p = 0;
        Assert.Equal("#bundle", ReadOscString(d, ref p));
        // This skips the bundle's 8-byte time tag.
        p += 8;
        var list = new List<(string, object[])>();
        while (p < d.Length)
        {
            // Each element is prefixed by a 4-byte big-endian size. p moves to the next element
            // before this one is parsed through q.
            int size = BigInt(d, p), q = p + 4;
            p = q + size;
            var address = ReadOscString(d, ref q);
            // Type tags start with ','.
            var tags = ReadOscString(d, ref q).Substring(1);
            var args = new object[tags.Length];
            for (int i = 0; i < tags.Length; i++)
            {
                if (tags[i] == 's') args[i] = ReadOscString(d, ref q);
                else { int v = BigInt(d, q); q += 4; args[i] = tags[i] == 'i' ? (object)v : BitConverter.Int32BitsToSingle(v); }
            }
            list.Add((address, args));
        }
        return list;
    }

    /// <summary>Opens the VMC menu from the UI's VMC button.</summary>
    List<SYVEVOVmcSettingPanel> OpenVmcMenu()
    {
        Assert.True(Host.Click(scene.UIManager.vmcButton.gameObject));
        Host.Run(1);
        return scene.MoxiManager.vmcSettingMenu.GetComponentsInChildren<SYVEVOVmcSettingPanel>().ToList();
    }

    [Fact]
    public void VmcOutSendsOneBundlePerFrame()
    {
        var players = Start();
        var player = players[0];
        var avatar = GiveAvatar(player);
        var osc = Peer(new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)));
        int port = ((IPEndPoint)osc.Client.LocalEndPoint).Port;

        var panel = OpenVmcMenu().Single();
        Assert.True(Host.Type(panel.portInput.gameObject, port.ToString()));
        Assert.True(Host.SetToggle(panel.enabledToggle.gameObject, true));
        Connect(new[] { player });
        // This discards bundles from the frames around connecting, so the count below covers only
        // five frames.
        Collect(osc, 1);

        var bundles = Collect(osc, 5);
        Assert.InRange(bundles.Count, 4, 6);
        var messages = Bundle(bundles.Last());
        var mapped = player.GetDeviceBones().Where(d => d.bone != null)
            .Select(d => SYVEVOUtilities.MxDeviceBoneToHumanBodyBone(d.dId)).Where(h => h != HumanBodyBones.LastBone).ToList();
        Assert.Equal(mapped.Select(h => h.ToString()), messages.Where(x => x.address == "/VMC/Ext/Bone/Pos").Select(x => (string)x.args[0]));
        Assert.Contains("LeftIndexProximal", mapped.Select(h => h.ToString()));
        var hips = messages.First(x => x.address == "/VMC/Ext/Bone/Pos" && (string)x.args[0] == "Hips").args;
        var hipsTr = player.mxTargetAvatar.GetBoneTransform(HumanBodyBones.Hips);
        Assert.Equal(hipsTr.localPosition.y, (float)hips[2], 4);
        Assert.Equal(hipsTr.localRotation.w, (float)hips[7], 4);
        // The root message sits just before the closing OK and carries an identity pose.
        Assert.Equal(new object[] { "root", 0f, 0f, 0f, 0f, 0f, 0f, 1f }, messages[messages.Count - 2].args);
        Assert.Equal("/VMC/Ext/Root/Pos", messages[messages.Count - 2].address);
        Assert.Equal("/VMC/Ext/OK", messages.Last().address);
        Assert.Equal(new object[] { 1 }, messages.Last().args);
        AssertNoScriptExceptions();
    }

    [Theory]
    [InlineData("disabled")]
    [InlineData("notVrm")]
    [InlineData("notCapturing")]
    public void VmcOutSendsNothing(string why)
    {
        var players = Start();
        var player = players[0];
        GiveAvatar(player, why != "notVrm");
        var osc = Peer(new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)));
        int port = ((IPEndPoint)osc.Client.LocalEndPoint).Port;
        player.vmcSender.SetIp("127.0.0.1", port);
        player.vmcSender.enabled = true;
        player.vmcSender.EnableSendData(why != "disabled");
        Connect(new[] { player }, capture: why != "notCapturing");
        Assert.Empty(Collect(osc, 5));
        AssertNoScriptExceptions();
    }

    [Fact]
    public void VmcMenuBuildsPanelsValidatesAndCloses()
    {
        var players = Start();
        Assert.Empty(OpenVmcMenu());
        var noAvatar = scene.MoxiManager.vmcSettingMenu.noAvatarTextGo;
        Assert.True(noAvatar.activeSelf);
        Assert.True(Host.Click(scene.UIManager.vmcButton.gameObject));
        Host.Run(1);

        GiveAvatar(players[0]);
        GiveAvatar(players[2]);
        GiveAvatar(players[3], vrm: false);
        var panels = OpenVmcMenu();
        Assert.False(noAvatar.activeSelf);
        Assert.Equal(new[] { players[0].GetChannelID(), players[2].GetChannelID() }.Select(c => c.ToString()), panels.Select(p => p.channelInput.text));

        var panel = panels[0];
        var sender = players[0].vmcSender;
        Host.Type(panel.ipAddressInput.gameObject, "127.0.0.9:80");
        Assert.Equal("127.0.0.1", panel.ipAddressInput.text);
        Host.Type(panel.portInput.gameObject, "65536");
        Assert.Equal("3333", panel.portInput.text);
        Host.Type(panel.portInput.gameObject, "-1");
        Assert.Equal("3333", panel.portInput.text);
        Host.Type(panel.portInput.gameObject, "65535");
        Host.Type(panel.ipAddressInput.gameObject, "127.0.0.2");
        Assert.Equal(("127.0.0.2", 65535), (sender.address, sender.port));

        Assert.True(Host.SetToggle(panel.enabledToggle.gameObject, true));
        Assert.True(sender.enabled);
        Assert.True(Host.SetToggle(panel.enabledToggle.gameObject, false));
        Assert.False(sender.enabled);

        Assert.True(Host.Click(scene.UIManager.vmcButton.gameObject));
        Host.Run(1);
        // Destroyed Unity objects compare equal to null through Unity's overloaded ==, which is
        // why == is used here rather than Assert.Null.
        Assert.All(panels, p => Assert.True(p == null));
        AssertNoScriptExceptions();
    }

    // ---------- job 5: VMC gloves in ----------

    static void OscPad(List<byte> b, string s)
    {
        b.AddRange(Encoding.ASCII.GetBytes(s));
        // There is always at least one zero byte: "abc" gets 1 and "abcd" gets 4, so the string
        // stays terminated.
        for (int n = 4 - s.Length % 4; n > 0; n--) b.Add(0);
    }

    static byte[] Osc(string address, params object[] args)
    {
        var b = new List<byte>();
        OscPad(b, address);
        OscPad(b, "," + string.Concat(args.Select(a => a is string ? "s" : a is int ? "i" : "f")));
        foreach (var a in args)
        {
            if (a is string s) { OscPad(b, s); continue; }
            var bytes = a is int i ? BitConverter.GetBytes(i) : BitConverter.GetBytes((float)a);
            // OSC numbers are big-endian; the reversal assumes a little-endian host.
            Array.Reverse(bytes);
            b.AddRange(bytes);
        }
        return b.ToArray();
    }

    static Quaternion DeviceRotation(SYVEVOController p, eDeviceID device)
    {
        var q = new float[4];
        MOXICFunction.MxCGetDeviceRawData(p.GetSyvevoID(), (int)device, q, new float[9], null, true);
        // Raw device data is w, x, y, z.
        return new Quaternion(q[1], q[2], q[3], q[0]);
    }

    [Fact]
    public void VmcGlovesTurnFingers()
    {
        var players = Start();
        var player = players[0];
        GiveAvatar(player);
        int port = SceneTest.FreeUdpPort();
        var gloves = player.GetComponent<SYVEVOGlovesController>();
        player.mxBeUseGloves = true;
        player.mxGlovesType = SYVEVOController.eGlovesControllType.VMC;
        gloves.UpdatePort(port);
        Connect(new[] { player });

        var turn = Quaternion.Euler(0, 0, 40);
        using (var u = new UdpClient())
        {
            void Send(byte[] d) => u.Send(d, d.Length, "127.0.0.1", port);
            Send(Osc("/VMC/Ext/Bone/Pos", "LeftIndexProximal", 0f, 0f, 0f, turn.x, turn.y, turn.z, turn.w));
            // An unknown bone name must be ignored without a script exception.
            Send(Osc("/VMC/Ext/Bone/Pos", "NoSuchBone", 0f, 0f, 0f, turn.x, turn.y, turn.z, turn.w));
            // These arguments are ints, so they are tagged 'i'. The test expects the right index
            // finger to stay at identity.
            Send(Osc("/VMC/Ext/Bone/Pos", "RightIndexProximal", 0, 0, 0, 0, 0, 1, 0));
            Thread.Sleep(100);
        }
        Host.Run(3);

        var vrmFinger = player.transform.Find("VrmHand/LeftHand/LeftHandIndex1");
        // The VMC glove rig's finger takes the received rotation as is.
        Assert.Equal(turn, vrmFinger.localRotation);
        Quaternion reported;
        Assert.True(gloves.TryGetFingerQuaternion(eDeviceID.LEFT_INDEX_0, out reported));
        Assert.True(Mathf.Abs(Angle(Quaternion.identity, reported) - 40f) < 0.5f, reported.ToString());
        Near(reported, DeviceRotation(player, eDeviceID.LEFT_INDEX_0), 1e-5f);
        Assert.True(gloves.TryGetFingerQuaternion(eDeviceID.RIGHT_INDEX_0, out reported));
        Near(Quaternion.identity, reported, 1e-5f);
        Near(Quaternion.identity, DeviceRotation(player, eDeviceID.LEFT_MIDDLE_0), 1e-5f);
        AssertNoScriptExceptions();
    }

    // ---------- job 6: glove host (Manus) ----------

    [Theory]
    [InlineData(SYVEVOController.eGlovesControllType.MANUS)]
    [InlineData(SYVEVOController.eGlovesControllType.MANUS_HAND)]
    public void GloveHostDrivesFingers(SYVEVOController.eGlovesControllType type)
    {
        SetEnv("MANUS_HOSTS", "core|127.0.0.1");
        var players = Start();
        Assert.True(scene.MoxiManager.IsManusCoreConnected());
        var player = players[0];
        var avatar = GiveAvatar(player);
        player.mxBeUseGloves = true;
        player.mxGlovesType = type;
        Connect(new[] { player }, capture: false);

        var skeleton = avatar.GetComponent<Manus.Skeletons.Skeleton>();
        Assert.False(skeleton.enabled);
        var chains = skeleton.skeletonData.chains;
        // Each side has a hand chain and five finger chains, so 2 × 6 = 12. The left side is 0..5
        // and the right starts at 6.
        Assert.Equal(12, chains.Count);
        var anim = player.mxTargetAvatar;
        int NodeOf(HumanBodyBones b) => skeleton.skeletonData.nodes.FindIndex(n => n.unityTransform == anim.GetBoneTransform(b));
        var leftHand = chains[0];
        Assert.Equal(Manus.CoreSDK.ChainType.Hand, leftHand.type);
        Assert.Equal(new[] { (uint)NodeOf(HumanBodyBones.LeftHand) }, leftHand.nodeIds);
        Assert.Equal(type == SYVEVOController.eGlovesControllType.MANUS_HAND ? Manus.CoreSDK.HandMotion.IMU : Manus.CoreSDK.HandMotion.None, leftHand.settings.hand.handMotion);
        var index = chains.Single(c => c.id == leftHand.settings.hand.fingerChainIds[1]);
        Assert.Equal(Manus.CoreSDK.ChainType.FingerIndex, index.type);
        Assert.Equal(new[] { HumanBodyBones.LeftIndexProximal, HumanBodyBones.LeftIndexIntermediate, HumanBodyBones.LeftIndexDistal }.Select(b => (uint)NodeOf(b)), index.nodeIds);
        Assert.Equal(Manus.CoreSDK.Side.Right, chains[6].dataSide);

        player.DoCapture(eMocapDataType.SYVEVO_MOCAP_TYPE_MOTION_FOR_GAIT);
        Host.Run(2);
        Assert.True(skeleton.enabled);

        // The glove host writes the finger (and hand) rotations each frame, then reports the data applied;
        // the hand follows the turn since the skeleton was enabled, and a still glove sends the same each frame.
        SetEnv("MANUS_ANGLE", "30");
        bool driveHand = type == SYVEVOController.eGlovesControllType.MANUS_HAND;
        for (int frame = 0; frame < 3; frame++)
        {
            Host.Run(1);
            // With MANUS_HAND the hand turns 30° and the finger adds its own 30° on top, giving
            // 60°. Otherwise only the finger turns, by 30°. Repeating the frame must give the same
            // values.
            Assert.Equal(driveHand ? 30f : 0f, Angle(Quaternion.identity, DeviceRotation(player, eDeviceID.LEFT_HAND)), 0);
            Assert.Equal(driveHand ? 60f : 30f, Angle(Quaternion.identity, DeviceRotation(player, eDeviceID.LEFT_INDEX_0)), 0);
        }
        Quaternion reported;
        Assert.True(player.GetComponent<SYVEVOGlovesController>().TryGetFingerQuaternion(eDeviceID.LEFT_INDEX_0, out reported));
        Near(DeviceRotation(player, eDeviceID.LEFT_INDEX_0), reported, 1e-5f);

        // Reset: the fingers go back to their rest pose on the hand until new data arrives.
        player.ResetAvatarPose();
        Host.Run(1);
        // After a reset the finger matches the hand, which means no rotation of its own.
        Near(DeviceRotation(player, eDeviceID.LEFT_HAND), DeviceRotation(player, eDeviceID.LEFT_INDEX_0), 1e-5f);
        AssertNoScriptExceptions();
    }

    [Fact]
    public void GloveHostChainsTheFingersOfHandsWithoutThumb()
    {
        SetEnv("MANUS_HOSTS", "core|127.0.0.1");
        var player = Start()[0];
        var avatar = GiveAvatar(player);
        player.mxBeUseGloves = true;
        player.mxGlovesType = SYVEVOController.eGlovesControllType.MANUS;
        // Removing both thumb bones should drop one chain per hand: 2 × 5 = 10 chains, with the
        // right hand at 5.
        player.FindDeviceBone(eDeviceID.LEFT_THUMB_0).bone = player.FindDeviceBone(eDeviceID.RIGHT_THUMB_0).bone = null;
        Connect(new[] { player }, capture: false);

        // Two hands and four finger chains each; every hand names its own index finger.
        var data = avatar.GetComponent<Manus.Skeletons.Skeleton>().skeletonData;
        Assert.Equal(10, data.chains.Count);
        foreach (var (hand, side) in new[] { (data.chains[0], "Left"), (data.chains[5], "Right") })
        {
            // Slot 1 of fingerChainIds must still be the index finger when the thumb is missing.
            var index = data.chains.Single(c => c.id == hand.settings.hand.fingerChainIds[1]);
            var bone = player.mxTargetAvatar.GetBoneTransform(Enum.Parse<HumanBodyBones>(side + "IndexProximal"));
            Assert.Equal(data.nodes.FindIndex(n => n.unityTransform == bone), (int)index.nodeIds[0]);
        }
        AssertNoScriptExceptions();
    }
}
