/*
 * Tests drive library-facing features frame by frame through the test host: an OSC blob sent from
 * a client object to a server object, humanoid VRM loading, Lidgren message encryption, the robot
 * loader's URDF joint and mesh queries, and the firmware update manager's version fetch and
 * download. Asynchronous work is awaited with StepUntil, so sockets, tasks and timers advance
 * between checks. Private fields are read by reflection, and tests that activate objects, load the
 * robot or start the server undo this in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FirmwareStandIn;
using Lidgren.Network;
using Player;
using UniGLTF;
using UnityEngine;
using uOSC;
using VRM;
using Xunit;
using RL = SYVEVORobotLoader;

/// <summary>Jobs of the first-commit code that runs through the outside libraries' stand-ins.</summary>
public class StandInJobTests : EngineTest
{
    // Steps frames (with short real pauses for sockets, threads and timers) until done() or about 3 s.
    static bool StepUntil(Func<bool> done, int frames = 600)
    {
        // Each pass checks before stepping, so a condition that is already true costs no frame;
        // 600 frames with a 5 ms sleep give roughly 3 s plus the time of the steps.
        for (int i = 0; i < frames; i++)
        {
            if (done()) return true;
            Host.Step();
            Thread.Sleep(5);
        }
        // A last check after the final step lets a condition met on that frame still count; the
        // caller decides whether false fails the test.
        return done();
    }

    static T Await<T>(Task<T> task)
    {
        // The task only advances through host steps, so reading Result without this wait could
        // block; a timeout fails here with a message instead.
        Assert.True(StepUntil(() => task.IsCompleted), "task did not finish");
        return task.Result;
    }

    // ---- 1. uOSC blob samples ----

    [Fact]
    public void BlobSamplesSendTexturePngThatServerLoads()
    {
        int port = SceneTest.FreeUdpPort();
        var server = new GameObject("Server");
        // Both objects stay inactive while components are added, so the port and the texture are
        // set before the components first run on activation.
        server.SetActive(false);
        server.AddComponent<Renderer>();
        server.AddComponent<uOscServer>().port = port;
        var receiver = server.AddComponent<ServerBlobTest>();
        var client = new GameObject("Client");
        client.SetActive(false);
        client.AddComponent<uOscClient>().port = port;
        Scene.Set(client.AddComponent<ClientBlobTest>(), "texture", new Texture2D(24, 10));
        try
        {
            server.SetActive(true);
            client.SetActive(true);
            var field = typeof(ServerBlobTest).GetField("texture_", BindingFlags.Instance | BindingFlags.NonPublic);
            Texture2D loaded = null;
            // A texture 256 wide does not end the wait, so it ends only when a texture of another
            // size has arrived, or after about 3 s, when the size checks below fail.
            StepUntil(() => (loaded = (Texture2D)field.GetValue(receiver)) != null && loaded.width != 256);
            Assert.Equal(24, loaded.width);
            Assert.Equal(10, loaded.height);
            AssertNoScriptExceptions();
        }
        finally
        {
            client.SetActive(false);
            server.SetActive(false);
        }
    }

    // ---- 2. VrmReader ----

    // A .vrm with nodes only: Armature > J_Hips > (J_Head, J_LeftHand), humanoid map in the VRM 1.0 or 0.x form.
    static void WriteVrm(string path, bool vrm1)
    {
        // Node 0 (Armature) is the scene root, node 1 (J_Hips) its child at (0, 1, 0.1), and nodes
        // 2 and 3 are children of the hips; the humanoid maps refer to nodes by these indices.
        string nodes = "[{\"name\":\"Armature\",\"children\":[1]},"
            + "{\"name\":\"J_Hips\",\"translation\":[0,1,0.1],\"children\":[2,3]},"
            + "{\"name\":\"J_Head\",\"translation\":[0,0.6,0]},"
            + "{\"name\":\"J_LeftHand\",\"translation\":[0.7,0.4,0]}]";
        // VRM 1.0 keys bones by name in an object, and VRM 0.x lists bone and node pairs; both map
        // hips, head and leftHand to nodes 1, 2 and 3.
        string humanoid = vrm1
            ? "{\"VRMC_vrm\":{\"specVersion\":\"1.0\",\"humanoid\":{\"humanBones\":{\"hips\":{\"node\":1},\"head\":{\"node\":2},\"leftHand\":{\"node\":3}}}}}"
            : "{\"VRM\":{\"humanoid\":{\"humanBones\":[{\"bone\":\"hips\",\"node\":1},{\"bone\":\"head\",\"node\":2},{\"bone\":\"leftHand\",\"node\":3}]}}}";
        string json = "{\"asset\":{\"version\":\"2.0\"},\"scene\":0,\"scenes\":[{\"nodes\":[0]}],\"nodes\":" + nodes
            + ",\"extensionsUsed\":[\"" + (vrm1 ? "VRMC_vrm" : "VRM") + "\"],\"extensions\":" + humanoid + "}";
        WriteGlb(path, json);
    }

    /// <summary>
    /// Recursively joins the name, the local position and the child trees in order, so two
    /// hierarchies compare equal only with the same names, positions and child order.
    /// </summary>
    static string Tree(Transform t) =>
        t.name + t.localPosition + "[" + string.Join(",", Enumerable.Range(0, t.childCount).Select(i => Tree(t.GetChild(i)))) + "]";

    [Theory]
    [InlineData(true)]
    [InlineData(false)] // VRM 0.x: the reader lets the loader take it
    public void VrmReaderLoadsHumanoidAndReportsProgress(bool vrm1)
    {
        string path = Path.Combine(TempDir, "avatar.vrm");
        WriteVrm(path, vrm1);

        var progress = new List<float>();
        // Every reported value is recorded, and the list must be exactly 0, 0.5, 0.7 and 1 in that
        // order.
        GameObject model = Await(VrmReader.LoadVRM(path, progress.Add));
        Assert.Equal(new[] { 0f, 0.5f, 0.7f, 1f }, progress);
        var animator = model.GetComponent<Animator>();
        Transform hips = animator.GetBoneTransform(HumanBodyBones.Hips);
        Assert.Equal("J_Hips", hips.name);
        Assert.Same(hips, animator.GetBoneTransform(HumanBodyBones.Head).parent);
        Assert.Equal("J_Head", animator.GetBoneTransform(HumanBodyBones.Head).name);
        Assert.Equal("J_LeftHand", animator.GetBoneTransform(HumanBodyBones.LeftHand).name);
        Assert.Equal("Armature", hips.parent.name);
        // Model root > Armature > J_Hips: the loaded object keeps the glTF scene root beneath its
        // own transform.
        Assert.Same(model.transform, hips.parent.parent);

        RuntimeGltfInstance instance = Await(VrmReader.LoadVRM(path));
        Assert.Equal(Tree(model.transform), Tree(instance.transform));

        // The importer context must build the same tree as the other two loading paths; using
        // disposes it after the check.
        using (var importer = new VRMImporterContext(VrmReader.GetVRMData(path)))
            Assert.Equal(Tree(model.transform), Tree(Await(importer.LoadAsync()).transform));
        AssertNoScriptExceptions();
    }

    // ---- 3. Lidgren encryption ----

    static NetEncryption Make(string algorithm, NetPeer peer, string key)
    {
        return algorithm == "AES" ? new NetAESEncryption(peer, key) : new NetDESEncryption(peer, key);
    }

    static NetEncryption Make(string algorithm, NetPeer peer, byte[] data, int offset, int count)
    {
        return algorithm == "AES" ? new NetAESEncryption(peer, data, offset, count) : new NetDESEncryption(peer, data, offset, count);
    }

    // Encrypts 21 bytes holding 165 bits (more than one cipher block, not byte-aligned); returns the wire message.
    static NetIncomingMessage Send(NetEncryption encryption, byte[] payload)
    {
        // Write puts 21 bytes (168 bits) in the message; setting LengthBits to 165 cuts the last 3
        // bits, so the length is not byte-aligned while LengthBytes stays 21.
        var msg = new NetOutgoingMessage();
        msg.Write(payload);
        msg.LengthBits = 165;
        Assert.True(encryption.Encrypt(msg));
        return new NetIncomingMessage(msg.m_data.Take(msg.LengthBytes).ToArray(), msg.LengthBits);
    }

    [Theory]
    [InlineData("AES")]
    [InlineData("DES")]
    public void EncryptionRoundTripsWithSameKeyOnly(string algorithm)
    {
        var peer = new NetPeer();
        var payload = Enumerable.Range(0, 21).Select(i => (byte)(i * 37 + 5)).ToArray();
        var fromString = Make(algorithm, peer, "mocap-key");
        // 0xEE and 0xDD surround the nine ASCII bytes of "mocap-key"; offset 1 and count 9 pick
        // exactly those nine, so a slice that read the padding would give a different key and
        // break the round trip.
        var keyBytes = new byte[] { 0xEE }.Concat(Encoding.ASCII.GetBytes("mocap-key")).Concat(new byte[] { 0xDD }).ToArray();
        var fromBytes = Make(algorithm, peer, keyBytes, 1, 9);

        // Each object decrypts what the other encrypted: both ways of setting the key give the same key and IV.
        foreach (var (enc, dec) in new[] { (fromString, fromBytes), (fromBytes, fromString) })
        {
            var wire = Send(enc, payload);
            // The first 4 wire bytes hold the plain length, so the cipher text starts at byte 4
            // and must differ from the payload there.
            Assert.NotEqual(payload, wire.m_data.Skip(4).Take(21).ToArray());
            Assert.True(dec.Decrypt(wire));
            // The exact 165 bits come back from the stored length, not from the padded cipher
            // length.
            Assert.Equal(165, wire.LengthBits);
            Assert.Equal(payload, wire.m_data.Take(21).ToArray());
        }

        var other = Send(fromString, payload);
        try
        {
            // A wrong key either leaves different bytes, checked here, or throws on bad padding,
            // caught below.
            Make(algorithm, peer, "other-key").Decrypt(other);
            Assert.NotEqual(payload, other.m_data.Take(21).ToArray());
        }
        catch (CryptographicException) { } // bad padding: also not the message
    }

    // The plain length ahead of the cipher text must fit in the message: a negative one or one past its end is refused.
    sealed class AesStreams : NetCryptoProviderEncryption
    {
        /// <summary>
        /// SetKey ignores its input, so one Aes object with its own generated key serves both
        /// directions.
        /// </summary>
        readonly Aes aes = Aes.Create();
        public AesStreams(NetPeer peer) : base(peer) { }
        public override void SetKey(byte[] data, int offset, int count) { }
        /// <summary>
        /// The base class gets a stream pair over the same Aes object, so its stream path is tested
        /// apart from the AES and DES classes.
        /// </summary>
        protected override CryptoStream GetEncryptStream(MemoryStream ms) => new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write);
        protected override CryptoStream GetDecryptStream(MemoryStream ms) => new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read);
    }

    [Theory]
    [InlineData("AES")]
    [InlineData("DES")]
    [InlineData("streams")]
    public void DecryptRefusesALengthTheMessageCannotHold(string algorithm)
    {
        var peer = new NetPeer();
        var enc = algorithm == "streams" ? new AesStreams(peer) : Make(algorithm, peer, "mocap-key");
        // uint.MaxValue read as a signed 32-bit length is -1; 8000 is more than this short message
        // can hold.
        foreach (uint length in new[] { uint.MaxValue, 8000u })
        {
            var wire = Send(enc, new byte[21]);
            // Overwrites the first 4 bytes, where the plain length sits, after encryption.
            BitConverter.GetBytes(length).CopyTo(wire.m_data, 0);
            // Decrypt must return false; an exception would also fail the test.
            Assert.False(enc.Decrypt(wire));
        }
    }

    // ---- 4. SYVEVORobotLoader ----

    string WriteUrdf()
    {
        // The base link has a box and two children (upper by a revolute joint, rail by a prismatic
        // one); upper has a cylinder and leads to lower by a continuous joint; lower has only a
        // mesh file and is fixed to tool.
        string path = Path.Combine(TempDir, "arm.urdf");
        File.WriteAllText(path, @"<?xml version=""1.0""?>
<robot name=""arm"">
  <link name=""base""><visual><origin xyz=""0 0 0.3""/><geometry><box size=""0.2 0.4 0.6""/></geometry></visual></link>
  <link name=""upper""><visual><geometry><cylinder radius=""0.05"" length=""0.3""/></geometry></visual></link>
  <link name=""lower""><visual><geometry><mesh filename=""package://arm/lower.stl""/></geometry></visual></link>
  <link name=""tool""/>
  <link name=""rail""/>
  <joint name=""shoulder"" type=""revolute""><parent link=""base""/><child link=""upper""/><limit lower=""-1"" upper=""1"" velocity=""2""/></joint>
  <joint name=""slide"" type=""prismatic""><parent link=""base""/><child link=""rail""/></joint>
  <joint name=""elbow"" type=""continuous""><parent link=""upper""/><child link=""lower""/></joint>
  <joint name=""wrist"" type=""fixed""><parent link=""lower""/><child link=""tool""/></joint>
</robot>");
        return path;
    }

    /// <summary>
    /// The vertex array holds 6 floats per vertex, position then normal, so vertex k's position is
    /// V(v, 6k) and its normal is V(v, 6k + 3).
    /// </summary>
    static Vector3 V(float[] a, int i) => new Vector3(a[i], a[i + 1], a[i + 2]);

    [Fact]
    public void RobotLoaderReadsUrdfAndBoxMeshReusingLargerCache()
    {
        Assert.True(RL.MxURDF_Load(WriteUrdf()));
        try
        {
            Assert.Equal(0, RL.MxURDF_GetRootNumber());
            Assert.Equal(5, RL.MxURDF_GetJointNumber());
            // Root joint named after the root link, then depth-first.
            var expected = new[]
            {
                ("base", "", RL.eURDF_JOINT_TYPE.ROOT_JOINT), ("shoulder", "base", RL.eURDF_JOINT_TYPE.REVOLUTE_JOINT),
                ("elbow", "shoulder", RL.eURDF_JOINT_TYPE.CONTINUOUS_JOINT), ("wrist", "elbow", RL.eURDF_JOINT_TYPE.FIXED_JOINT),
                ("slide", "base", RL.eURDF_JOINT_TYPE.PRISMATIC_JOINT),
            };
            for (int i = 0; i < expected.Length; i++)
            {
                var name = new StringBuilder(64);
                var parent = new StringBuilder(64);
                Assert.True(RL.MxURDF_GetJointName(i, name, parent, 64));
                // Parent names are joint names; the subtree of shoulder (elbow, wrist) comes
                // before its sibling slide.
                Assert.Equal(expected[i], (name.ToString(), parent.ToString(), (RL.eURDF_JOINT_TYPE)RL.MxURDF_GetJointType(i)));
            }

            Assert.True(RL.MxURDF_LoadVisualGeometry(0, 0, (int)RL.eCOORDINATE.ROBOT));
            // Four corners and two triangles per face of the six faces, so each face carries its
            // own normal.
            Assert.Equal(24, RL.MxURDF_GetLoadedVertexCount());
            Assert.Equal(12, RL.MxURDF_GetLoadedTriangleCount());
            float[] v = RL.GetLoadedVertexArray();
            int[] t = RL.GetLoadedIndexArray();
            var half = new Vector3(0.1f, 0.2f, 0.3f);
            for (int k = 0; k < 24; k++)
            {
                Vector3 p = V(v, 6 * k), n = V(v, 6 * k + 3);
                // The corners are centred on the link, so the visual's 0.3 origin offset does not
                // appear in these positions.
                for (int c = 0; c < 3; c++) Assert.Equal(half[c], Mathf.Abs(p[c]), 5); // a corner of the box
                var axis = new Vector3(Mathf.Abs(n.x), Mathf.Abs(n.y), Mathf.Abs(n.z));
                Assert.Equal(1f, axis.x + axis.y + axis.z, 5); // an axis normal, pointing out of the face the corner is on
                // Example for a +X face corner: p.x = 0.1, n = (1, 0, 0), and Dot(half, n) = 0.1,
                // so the normal points out of its own face.
                Assert.Equal(Vector3.Dot(half, axis), Vector3.Dot(p, n), 5);
            }
            float area = 0;
            for (int k = 0; k < 12; k++)
            {
                Vector3 a = V(v, 6 * t[3 * k]), b = V(v, 6 * t[3 * k + 1]), c = V(v, 6 * t[3 * k + 2]), n = V(v, 6 * t[3 * k] + 3);
                Vector3 cross = Vector3.Cross(b - a, c - a);
                // By the right-hand rule, a positive dot of the edge cross product with the
                // outward normal means counter-clockwise when seen from outside.
                Assert.True(Vector3.Dot(cross, n) > 0, "triangle " + k + " not counter-clockwise seen from outside");
                Assert.Equal(n, V(v, 6 * t[3 * k + 1] + 3));
                Assert.Equal(n, V(v, 6 * t[3 * k + 2] + 3));
                area += cross.magnitude / 2;
            }
            // The surface area is 2 × (0.08 + 0.24 + 0.12) = 0.88.
            Assert.Equal(2 * (0.2f * 0.4f + 0.4f * 0.6f + 0.2f * 0.6f), area, 4);
            float[] boxVertices = v.Take(6 * 24).ToArray();
            int[] boxIndices = t.Take(3 * 12).ToArray();

            // The cylinder has more vertices: the caches grow; the box loaded next reuses them.
            Assert.True(RL.MxURDF_LoadVisualGeometry(1, 0, (int)RL.eCOORDINATE.ROBOT));
            int cylinderVertices = RL.MxURDF_GetLoadedVertexCount(), cylinderTriangles = RL.MxURDF_GetLoadedTriangleCount();
            // Only the count calls tell how much data is valid; the arrays may be longer, as the
            // next check allows.
            Assert.True(cylinderVertices > 24 && cylinderTriangles > 12);
            float[] cv = RL.GetLoadedVertexArray();
            int[] ct = RL.GetLoadedIndexArray();
            Assert.True(cv.Length >= 6 * cylinderVertices && ct.Length >= 3 * cylinderTriangles);
            Assert.True(RL.MxURDF_LoadVisualGeometry(0, 0, (int)RL.eCOORDINATE.ROBOT));
            float[] v2 = RL.GetLoadedVertexArray();
            int[] t2 = RL.GetLoadedIndexArray();
            // Reloading the smaller box returns the cylinder's array objects, with the box data at
            // the front.
            Assert.Same(cv, v2);
            Assert.Same(ct, t2);
            Assert.Equal(boxVertices, v2.Take(6 * 24));
            Assert.Equal(boxIndices, t2.Take(3 * 12));
        }
        finally
        {
            RL.MxURDF_UnLoad(true);
        }
    }

    [Fact]
    public void RobotLoaderGivesNoArraysForVisualWithoutMesh()
    {
        Assert.True(RL.MxURDF_Load(WriteUrdf()));
        try
        {
            Assert.True(RL.MxURDF_LoadVisualGeometry(0, 0, (int)RL.eCOORDINATE.ROBOT)); // fill the caches first
            Assert.NotNull(RL.GetLoadedVertexArray());
            Assert.False(RL.MxURDF_LoadVisualGeometry(2, 0, (int)RL.eCOORDINATE.ROBOT)); // mesh file: not read
            // A failed load sets both arrays to null, so the earlier box data cannot be read as
            // this link's mesh.
            Assert.Null(RL.GetLoadedVertexArray());
            Assert.Null(RL.GetLoadedIndexArray());
        }
        finally
        {
            RL.MxURDF_UnLoad(true);
        }
    }

    // ---- 5. MOXIFWUpdateManager ----

    // The file name the manager gives a download: HMAC-SHA256 of the version keyed with "<model>@<batch>", lower-case hex.
    static string Hmac(string version, string modelInfo)
    {
        // Convert.ToHexString returns upper-case hex, hence the lowering to match the file names.
        using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(modelInfo)))
            return Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes(version))).ToLowerInvariant();
    }

    [Fact]
    public void FirmwareManagerFetchesVersionsDownloadsAndRetries()
    {
        // Served model@batch -> latest version (an older one lies beside it); MR25091@ST is not served (404).
        var served = new Dictionary<string, string>
        {
            ["IC18121@BMX"] = "2.1.10", ["IR23071@ST"] = "1.0.2", ["IR23072@ST"] = "3.0.0", ["IR23072@default"] = "3.0.1",
            ["HR19011@BMX1"] = "1.1.0", ["HR19011@ST01"] = "1.2.0", ["MR23121@ST02"] = "2.0.0", ["IC18121-02@ST"] = "1.4.0",
        };
        // The layout is root/model/batch/version.bin; the extra 0.9.9.bin in each folder makes
        // sure the newer version is the one served.
        string root = Path.Combine(TempDir, "fw");
        foreach (var (info, version) in served)
        {
            string dir = Path.Combine(root, info.Split('@')[0], info.Split('@')[1]);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "0.9.9.bin"), "old " + info);
            File.WriteAllText(Path.Combine(dir, version + ".bin"), info + " " + version);
        }
        string tmp = Path.Combine(Application.persistentDataPath, "tmp");
        Directory.CreateDirectory(tmp);
        // A file already named after the version's hash counts as downloaded; its "kept" text
        // shows that it is not overwritten.
        File.WriteAllText(Path.Combine(tmp, Hmac("1.0.2", "IR23071@ST")), "kept"); // already downloaded

        // Port 0 lets the server pick a free port; the returned url keys the address map and the
        // request counts.
        string url = FirmwareServer.Start(root, 0);
        try
        {
            SetEnv("UNITY_URL_MAP", "https://firmware-dfu.example/api=" + url);
            new GameObject("FWUpdate").AddComponent<MOXIFWUpdateManager>();
            StepUntil(() => LatestVersions.Count == 8 && Directory.GetFiles(tmp).Length == 4
                && FirmwareServer.RequestCount(url, "/firmware/MR25091/ST/latest") >= 3);
            // Thirty frames with nothing to wait for, so a fourth try or a second download would
            // show in the counts below.
            StepUntil(() => false, 30); // room for a wrong extra retry or download

            Assert.Equal(3, FirmwareServer.RequestCount(url, "/firmware/MR25091/ST/latest")); // first try and two more
            var downloaded = new[] { "IC18121@BMX", "IR23072@ST", "IC18121-02@ST" };
            var files = Directory.GetFiles(tmp).Select(Path.GetFileName).OrderBy(s => s);
            // Only three served models are downloaded; the kept file brings the folder to four,
            // and the other served entries get no file.
            Assert.Equal(downloaded.Append("IR23071@ST").Select(i => Hmac(served[i], i)).OrderBy(s => s), files);
            foreach (string info in downloaded)
            {
                Assert.Equal(info + " " + served[info], File.ReadAllText(Path.Combine(tmp, Hmac(served[info], info))));
                Assert.Equal(1, FirmwareServer.RequestCount(url, "/firmware/" + info.Replace('@', '/') + "/latest/download"));
            }
            Assert.Equal("kept", File.ReadAllText(Path.Combine(tmp, Hmac("1.0.2", "IR23071@ST"))));
            Assert.Equal(0, FirmwareServer.RequestCount(url, "/firmware/IR23071/ST/latest/download"));

            // A product ID may reach a differently written model@batch key, an ID with two served
            // batches gives both versions joined by a comma, and unknown or failed IDs give an
            // empty string.
            foreach (var (pid, version) in new[]
            {
                ("IC-18121", "2.1.10"), ("IR23071", "1.0.2"), ("IR23072", "3.0.0,3.0.1"), ("1812102", "1.4.0"),
                ("HR19011@BMX1", "1.1.0"), ("HR19011@ST01", "1.2.0"), ("MR23121@ST02", "2.0.0"), ("MR25091", ""), ("XX-00000", ""),
            })
                Assert.Equal(version, MOXIFWUpdateManager.GetLatestVersion(pid));

            foreach (var (pid, info) in new[] { ("IC-18121", "IC18121@BMX"), ("IR23071", "IR23071@ST"), ("IR23072", "IR23072@ST"), ("1812102", "IC18121-02@ST") })
                Assert.Equal(Path.GetFullPath(Path.Combine(tmp, Hmac(served[info], info))), MOXIFWUpdateManager.GetDfuFilePath(pid).FullName);
            Assert.Null(MOXIFWUpdateManager.GetDfuFilePath("HR19011@ST01")); // not a downloaded model
            Assert.Null(MOXIFWUpdateManager.GetDfuFilePath("MR25091")); // every version fetch failed
            // After the file is deleted the lookup returns null, so it depends on the file being
            // on disk.
            File.Delete(Path.Combine(tmp, Hmac(served["IC18121@BMX"], "IC18121@BMX")));
            Assert.Null(MOXIFWUpdateManager.GetDfuFilePath("IC-18121")); // file gone
            AssertNoScriptExceptions();
        }
        finally
        {
            FirmwareServer.Stop(url);
        }
    }
}
