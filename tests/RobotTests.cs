using System.Collections.Generic;
using System.Reflection;
using SYVEVO;
using UnityEngine;
using Xunit;
using RJ = SYVEVORobotControl.eRobotJoint;

/// <summary>Robot joint table of SYVEVORobotControl, set up by the controller on a placeholder humanoid avatar.</summary>
public class RobotTests : EngineTest
{
    static readonly string[] Fingers = { "Thumb", "Index", "Middle", "Ring", "Little" };
    readonly Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
    MOXIPController ctrl;

    public override void Dispose()
    {
        if (ctrl != null) ctrl.ReleaseController();
        base.Dispose();
    }

    Transform Bone(Transform parent, string name, Vector3 localPos, Animator anim = null, string human = null)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = localPos;
        bones[name] = t;
        if (human != null) anim.SetBoneTransform(System.Enum.Parse<HumanBodyBones>(human), t);
        return t;
    }

    /// <summary>
    /// A humanoid facing +Z (left arm along -X), turned and moved as a whole. Left forearm bent 60 degrees about Z,
    /// right forearm 30 degrees about Y. End bones: left fingers all (thumb one level deeper under "_distal_joint",
    /// as a robot hand has it); right thumb directly under its distal (no match for thumbs), right little none.
    /// </summary>
    Animator BuildAvatar(bool mapChest = true)
    {
        var root = new GameObject("Avatar");
        root.transform.position = new Vector3(1, 0, 2);
        root.transform.rotation = Quaternion.Euler(0, 90, 0);
        var anim = root.AddComponent<Animator>();
        var hips = Bone(root.transform, "Hips", new Vector3(0, 1, 0), anim, "Hips");
        var spine = Bone(hips, "Spine", new Vector3(0, 0.1f, 0), anim, mapChest ? "Spine" : null);
        var chest = Bone(spine, "Chest", new Vector3(0, 0.2f, 0), anim, "Chest");
        Bone(chest, "Head", new Vector3(0, 0.3f, 0), anim, "Head");
        foreach (var side in new[] { "Left", "Right" })
        {
            float s = side == "Left" ? -1 : 1;
            string p = side.Substring(0, 1) + "_";
            var sh = Bone(chest, p + "shoulder", new Vector3(s * 0.05f, 0.15f, 0), anim, side + "Shoulder");
            var up = Bone(sh, p + "upper_arm", new Vector3(s * 0.1f, 0, 0), anim, side + "UpperArm");
            var low = Bone(up, p + "lower_arm", new Vector3(s * 0.3f, 0, 0), anim, side + "LowerArm");
            low.localRotation = side == "Left" ? Quaternion.Euler(0, 0, 60) : Quaternion.Euler(0, 30, 0);
            var hand = Bone(low, p + "hand", new Vector3(s * 0.25f, 0, 0), anim, side + "Hand");
            for (int f = 0; f < 5; f++)
            {
                string n = p + Fingers[f].ToLower();
                var prox = Bone(hand, n + "_proximal", new Vector3(s * 0.03f, 0, 0.02f * (f - 2)), anim, side + Fingers[f] + "Proximal");
                var mid = Bone(prox, n + "_intermediate", new Vector3(s * 0.02f, 0, 0), anim, side + Fingers[f] + "Intermediate");
                var dist = Bone(mid, n + "_distal", new Vector3(s * 0.02f, 0, 0), anim, side + Fingers[f] + "Distal");
                if (side == "Left" && f == 0)
                    Bone(Bone(dist, n + "_distal_joint", new Vector3(s * 0.01f, 0, 0)), n + "_end_joint", new Vector3(s * 0.01f, 0, 0));
                else if (side == "Right" && f == 4)
                    Bone(dist, n + "_tip", new Vector3(s * 0.01f, 0, 0));
                else
                    Bone(dist, n + "_end_joint", new Vector3(s * 0.015f, 0, 0));
            }
        }
        return anim;
    }

    /// <summary>As the program loads an avatar (MOXIPManager) and opens its session with robot calculation on (F3).</summary>
    SYVEVORobotControl StartSession(bool robotOn = true, bool mapChest = true)
    {
        var mgr = new GameObject("SYVEVOManager").AddComponent<SYVEVOManager>();
        mgr.bEnableRobotCalculation = robotOn;
        var anim = BuildAvatar(mapChest);
        ctrl = anim.gameObject.AddComponent<MOXIPController>();
        ctrl.mxTargetAvatar = anim;
        ctrl.InitializeDeviceBones();
        ctrl.AutoMappingAvatar();
        ctrl.Init();
        ctrl.mxChannel = 0;
        Assert.NotEqual(0u, ctrl.StartMocapDevice());
        return ctrl.GetRobotControl();
    }

    static float Field(SYVEVORobotControl rc, string name) =>
        (float)typeof(SYVEVORobotControl).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(rc);

    [Fact]
    public void SessionBuildsRobotJointTableFromAvatar()
    {
        var rc = StartSession();
        Assert.NotNull(rc);

        // Joint -> bone: torso on the chest device's bone, arms, all 30 finger links, end bones where found.
        var expected = new Dictionary<RJ, string>
        {
            { RJ.TORSO, "Spine" },
            { RJ.L_SHOULDER, "L_upper_arm" }, { RJ.L_ELBOW, "L_lower_arm" }, { RJ.L_WRIST, "L_hand" },
            { RJ.R_SHOULDER, "R_upper_arm" }, { RJ.R_ELBOW, "R_lower_arm" }, { RJ.R_WRIST, "R_hand" },
        };
        string[] parts = { "_proximal", "_intermediate", "_distal", "_end_joint" };
        for (int f = 0; f < 5; f++)
            for (int k = 0; k < 4; k++)
            {
                bool noEnd = k == 3 && (f == 0 || f == 4);
                expected[(RJ)(10 + 4 * f + k)] = "L_" + Fingers[f].ToLower() + parts[k];
                if (!noEnd) expected[(RJ)(30 + 4 * f + k)] = "R_" + Fingers[f].ToLower() + parts[k];
            }
        Assert.Equal(expected.Count, rc.mxRobotJoints.Count);
        var jointBones = new HashSet<Transform>();
        foreach (var e in expected)
        {
            var j = rc.GetRobotJointData(e.Key);
            Assert.True(j != null, "missing " + e.Key);
            Assert.Same(bones[e.Value], j.avatarBone[0].trBone);
            jointBones.Add(j.avatarBone[0].trBone);
        }
        Assert.Null(rc.GetRobotJointData(RJ.R_THUMP_END));
        Assert.Null(rc.GetRobotJointData(RJ.R_LITTLE_END));

        // Each joint's parent bone is its nearest ancestor that is a joint (shoulders skip the unused
        // shoulder/chest bones up to the torso, the left thumb end skips its "_distal_joint").
        foreach (var kv in rc.mxRobotJoints)
        {
            Transform want = null;
            if (kv.Key != RJ.TORSO)
                for (want = kv.Value.avatarBone[0].trBone.parent; !jointBones.Contains(want); want = want.parent) { }
            Assert.True(want == (kv.Value.parentBone == null ? null : kv.Value.parentBone.trBone), "parent of " + kv.Key);
        }

        // A wrist joint holds the hand, then up to two ancestor avatar bones.
        var wrist = rc.GetRobotJointData(RJ.L_WRIST).avatarBone;
        Assert.Equal(new[] { bones["L_hand"], bones["L_lower_arm"], bones["L_upper_arm"] }, wrist.ConvertAll(b => b.trBone).ToArray());

        // Initial pose: local to the parent joint's bone, "global" to the torso (not world: the avatar is turned).
        var elbow = rc.GetRobotJointData(RJ.L_ELBOW);
        Near(new Vector3(-0.3f, 0, 0), elbow.initialLocalPosition);
        Near(Quaternion.Euler(0, 0, 60), elbow.initialLocalQuaternion);
        Near(new Vector3(-0.45f, 0.35f, 0), elbow.initialGlobalPosition);
        Near(Quaternion.Euler(0, 0, 60), elbow.initialGlobalQuaternion);
        Near(elbow.initialLocalQuaternion, elbow.frameLocalQuaternion);
        Near(new Vector3(-0.02f, 0, 0), rc.GetRobotJointData(RJ.L_THUMP_END).initialLocalPosition);

        // Initial elbow angle: between forearm-to-upper-arm and the forearm's right axis.
        Assert.Equal(60f, Field(rc, "mxRbInitialLeftElbowAngle"), 2);
        Assert.Equal(150f, Field(rc, "mxRbInitialRightElbowAngle"), 2);

        // Elbow data: the delta since setup for elbows (0 right after setup), 0 for other joints, null when missing.
        Assert.Same(elbow, rc.GetRbElbowData(RJ.L_ELBOW, out float a));
        Assert.Equal(0f, a);
        Assert.Same(rc.GetRobotJointData(RJ.R_WRIST), rc.GetRbElbowData(RJ.R_WRIST, out a));
        Assert.Equal(0f, a);
        Assert.Null(rc.GetRbElbowData(RJ.R_LITTLE_END, out a));
        Assert.Equal(0f, a);
        AssertNoScriptExceptions();
    }

    [Theory]
    [InlineData(false, true)]   // robot calculation off (the manager's default)
    [InlineData(true, false)]   // chest device unmapped
    public void NoRobotJointsWithoutCalculationOrChest(bool robotOn, bool mapChest)
    {
        Assert.Null(StartSession(robotOn, mapChest));
    }

    [Fact]
    public void QuatToXZYDecomposesXThenZThenY()
    {
        float x = 120f, z = 30f, y = -150f; // x and y beyond 90 degrees (what Euler angles can't give)
        var q = AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward) * AngleAxis(y, Vector3.up);
        Vector3 e = new SYVEVORobotControl().QuatToXZY(q);
        Assert.Equal(x, e.x, 2);
        Assert.Equal(y, e.y, 2);
        Assert.Equal(z, e.z, 2);
    }

    [Fact]
    public void QuatToXZYAtNinetyPutsAllIntoX()
    {
        float z = 90f, expectX = 15f; // z at +90: x and y fold into x - y
        var q = AngleAxis(40f, Vector3.right) * AngleAxis(z, Vector3.forward) * AngleAxis(25f, Vector3.up);
        Vector3 e = new SYVEVORobotControl().QuatToXZY(q);
        Assert.Equal(expectX, e.x, 1);
        Assert.Equal(0f, e.y, 3);
        Assert.Equal(z, e.z, 1);
    }
}
