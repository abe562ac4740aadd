using System;
using System.Collections.Generic;
using System.Globalization;
using SYVEVO;
using UnityEngine;
using Xunit;

/// <summary>Library jobs 1-3: quaternion compression, Euler conversions, SYVEVO space and id conversions.</summary>
public class ConversionTests : EngineTest
{
    // ---- 1. QuaternionUtility / QuaternionUtilityV2 ----

    [Theory]
    [InlineData(0.9f, 0.1f, -0.3f, 0.2f)]   // w largest
    [InlineData(0.1f, 0.9f, 0.3f, -0.2f)]   // x largest
    [InlineData(0.2f, -0.1f, 0.9f, 0.3f)]   // y largest
    [InlineData(-0.3f, 0.2f, 0.1f, 0.9f)]   // z largest
    [InlineData(-0.3f, 0.2f, 0.1f, -0.9f)]  // z largest, negative
    public void CompressDecompressRoundTrip(float w, float x, float y, float z)
    {
        // Unity's constructor and indexer use x, y, z, w order, which matches c.
        var q = Quaternion.Normalize(new Quaternion(x, y, z, w));
        float[] c = { q.x, q.y, q.z, q.w };
        int m = 0;
        // m is the index of the component with the largest magnitude, the one the compressed form
        // rebuilds.
        for (int i = 1; i < 4; i++) if (Mathf.Abs(c[i]) > Mathf.Abs(c[m])) m = i;
        // The largest component is rebuilt positive, so a negative largest gives -q (the same rotation).
        float s = c[m] < 0 ? -1f : 1f;

        var back = new Quaternion();
        // The v1 Compress takes w first.
        QuaternionUtility.DecompressQuaternion(ref back, QuaternionUtility.Compress(q.w, q.x, q.y, q.z));
        // The tolerance 0.002 absorbs the precision lost by packing.
        for (int i = 0; i < 4; i++) Assert.True(Mathf.Abs(back[i] - s * c[i]) < 0.002f, $"v1 {q} -> {back}");

        // V2 packs its arguments in w, x, y, z order and gives the same rotation back.
        var back2 = new Quaternion();
        QuaternionUtilityV2.DecompressQuaternion(ref back2, QuaternionUtilityV2.Compress(q.w, q.x, q.y, q.z));
        for (int i = 0; i < 4; i++) Assert.True(Mathf.Abs(back2[i] - s * c[i]) < 0.002f, $"v2 {q} -> {back2}");
    }

    // ---- 2. QuaternionExtensions ----

    /// <summary>Product of axis rotations in the order of the letters (a about X, b about Y, c about Z, degrees).</summary>
    static Quaternion Compose(string order, float a, float b, float c)
    {
        var q = Quaternion.identity;
        foreach (char axis in order)
            q = q * (axis == 'X' ? AngleAxis(a, Vector3.right) : axis == 'Y' ? AngleAxis(b, Vector3.up) : AngleAxis(c, Vector3.forward));
        return q;
    }

    [Theory]
    // ToEulerAngles: the order names the matrix product (ZYX = Rz*Ry*Rx); in gimbal lock the third angle is 0.
    [InlineData("ZYX", "ZYX", 20f, -35f, 50f, 20f, -35f, 50f)]
    [InlineData("ZYX", "ZYX", 20f, 90f, 50f, -30f, 90f, 0f)]
    [InlineData("ZXY", "ZXY", 20f, -35f, 50f, 20f, -35f, 50f)]
    [InlineData("ZXY", "ZXY", 90f, 30f, 50f, 90f, 0f, 80f)]
    [InlineData("XZY", "XZY", 20f, -35f, 50f, 20f, -35f, 50f)]
    [InlineData("XZY", "XZY", 20f, 30f, 90f, -10f, 0f, 90f)]
    // UnityToXZY: Rx*Rz*Ry.
    [InlineData("UnityToXZY", "XZY", 20f, -35f, 50f, 20f, -35f, 50f)]
    [InlineData("UnityToXZY", "XZY", 20f, 30f, 90f, -10f, 0f, 90f)]
    // QuaternionToEulerXZY: Unity's own order (Ry*Rx*Rz) laid out as (x, z, y).
    [InlineData("QuaternionToEulerXZY", "YXZ", 20f, -35f, 50f, 20f, 50f, -35f)]
    [InlineData("QuaternionToEulerXZY", "YXZ", 90f, 30f, 50f, 90f, 20f, 0f)]
    public void EulerConversions(string function, string order, float a, float b, float c, float ex, float ey, float ez)
    {
        // Gimbal rows fold the locked pair into one angle. ZYX with Y = 90 gives x = 20 - 50 = -30
        // and z = 0. ZXY with X = 90 gives z = 30 + 50 = 80. XZY with Z = 90 gives x = 20 - 30 =
        // -10.
        var q = Compose(order, a, b, c);
        Vector3 v = function == "UnityToXZY" ? QuaternionExtensions.UnityToXZY(q)
            : function == "QuaternionToEulerXZY" ? QuaternionExtensions.QuaternionToEulerXZY(q)
            : QuaternionExtensions.ToEulerAngles(q, Enum.Parse<QuaternionExtensions.RotationOrder>(function));
        // IEEERemainder wraps the difference into [-180, 180], so 359.98 matches 0 and -180
        // matches 180.
        Func<float, float, bool> near = (u, e) => Math.Abs(Math.IEEERemainder(u - e, 360.0)) < 0.05;
        Assert.True(near(v.x, ex) && near(v.y, ey) && near(v.z, ez), $"{function} {order}: {v.x},{v.y},{v.z}");
    }

    [Fact]
    public void UnhandledRotationOrderWarnsAndGivesZero()
    {
        var logs = new List<string>();
        Action<LogType, string> onLog = (type, text) => { if (type == LogType.Warning) logs.Add(text); };
        // The handler is removed in finally so later tests do not collect these warnings.
        Host.OnLog += onLog;
        try
        {
            var v = QuaternionExtensions.ToEulerAngles(Compose("XYZ", 10f, 20f, 30f), QuaternionExtensions.RotationOrder.XYZ);
            Assert.Equal(Vector3.zero, v);
            Assert.Contains(logs, l => l.Contains("Rotation order not implemented: XYZ"));
        }
        finally { Host.OnLog -= onLog; }
    }

    // ---- 3. SYVEVOUtilities ----

    [Theory]
    // URDF: X forward, Y right with its sign flipped, Z up.
    [InlineData(true, 1f, 0f, 0f, eRootAxis.FORWARD_positive_Z)]
    [InlineData(true, -1f, 0f, 0f, eRootAxis.FORWARD_negative_Z)]
    [InlineData(true, 0f, 1f, 0f, eRootAxis.RIGHT_nagative_X)]
    [InlineData(true, 0f, -1f, 0f, eRootAxis.RIGHT_positive_X)]
    [InlineData(true, 0f, 0f, 1f, eRootAxis.UP_positive_Y)]
    [InlineData(true, 0f, 0f, -1f, eRootAxis.UP_negative_Y)]
    [InlineData(true, 0.7071f, 0.7071f, 0f, (eRootAxis)(-1))]
    // Unity: X right, Y up, Z forward, signs kept.
    [InlineData(false, 1f, 0f, 0f, eRootAxis.RIGHT_positive_X)]
    [InlineData(false, -1f, 0f, 0f, eRootAxis.RIGHT_nagative_X)]
    [InlineData(false, 0f, 1f, 0f, eRootAxis.UP_positive_Y)]
    [InlineData(false, 0f, -1f, 0f, eRootAxis.UP_negative_Y)]
    [InlineData(false, 0f, 0f, 1f, eRootAxis.FORWARD_positive_Z)]
    [InlineData(false, 0f, 0f, -1f, eRootAxis.FORWARD_negative_Z)]
    [InlineData(false, 0f, 0.7071f, 0.7071f, (eRootAxis)(-1))]
    public void AxisToSYVEVO(bool urdf, float x, float y, float z, eRootAxis expected)
    {
#pragma warning disable CS0618 // UnityRotationAxisToSYVEVO is marked obsolete but still public
        // Only an exact signed unit axis maps. A diagonal such as (0.7071, 0.7071, 0) gives -1.
        int axis = urdf ? SYVEVOUtilities.URDFRotationAxisToSYVEVO(new Vector3(x, y, z)) : SYVEVOUtilities.UnityRotationAxisToSYVEVO(new Vector3(x, y, z));
#pragma warning restore CS0618
        Assert.Equal((int)expected, axis);
    }

    [Fact]
    public void SpaceConversionsAgreeForPositionsAndRotations()
    {
        // Only the sign changes between the spaces.
        Assert.Equal(-30f, SYVEVOUtilities.UnityRotationAngleToSYVEVO(30f));

        float[] p = new float[3], r = new float[4];
        SYVEVOUtilities.UnityPositionToSYVEVO(new Vector3(1, 2, 3), p);
        // SYVEVO space is (-x, -z, y) and robot space is (z, -x, y): (1, 2, 3) gives (-1, -3, 2)
        // and (3, -1, 2).
        Assert.Equal(new[] { -1f, -3f, 2f }, p);
        SYVEVOUtilities.UnityPositionToRobot(new Vector3(1, 2, 3), p);
        Assert.Equal(new[] { 3f, -1f, 2f }, p);

        // A rotation moved into a space must turn the moved points as the Unity rotation turns the points.
        var q = AngleAxis(40f, new Vector3(1, 2, 3).normalized);
        var v = new Vector3(0.3f, -0.5f, 0.8f);
        foreach (bool robot in new[] { false, true })
        {
            Func<Vector3, Vector3> move = u =>
            {
                if (robot) SYVEVOUtilities.UnityPositionToRobot(u, p); else SYVEVOUtilities.UnityPositionToSYVEVO(u, p);
                return new Vector3(p[0], p[1], p[2]);
            };
            if (robot) SYVEVOUtilities.UnityRotationToRobot(q, r); else SYVEVOUtilities.UnityRotationToSYVEVO(q, r);
            // r holds w first, so it is reordered for Unity's x, y, z, w constructor.
            var moved = new Quaternion(r[1], r[2], r[3], r[0]);
            // Both maps flip handedness (determinant -1). Turning the moved point must equal
            // moving the turned point, which checks the sign changes in r as well as the
            // reordering.
            Assert.True((moved * move(v) - move(q * v)).magnitude < 1e-4f, robot ? "robot" : "syvevo");
        }
    }

    [Fact]
    public void DeviceBonesMapToHumanoidBonesAndBack()
    {
        var expected = new Dictionary<eDeviceID, HumanBodyBones>
        {
            // The chest sensor drives Spine.
            { eDeviceID.CHEST, HumanBodyBones.Spine }, { eDeviceID.HEAD, HumanBodyBones.Head }, { eDeviceID.HIP, HumanBodyBones.Hips },
            { eDeviceID.LEFT_SHOULDER, HumanBodyBones.LeftShoulder }, { eDeviceID.LEFT_ARM, HumanBodyBones.LeftUpperArm },
            { eDeviceID.LEFT_FOREARM, HumanBodyBones.LeftLowerArm }, { eDeviceID.LEFT_WRIST, HumanBodyBones.LeftHand },
            { eDeviceID.RIGHT_SHOULDER, HumanBodyBones.RightShoulder }, { eDeviceID.RIGHT_ARM, HumanBodyBones.RightUpperArm },
            { eDeviceID.RIGHT_FOREARM, HumanBodyBones.RightLowerArm }, { eDeviceID.RIGHT_WRIST, HumanBodyBones.RightHand },
            { eDeviceID.LEFT_THIGH, HumanBodyBones.LeftUpperLeg }, { eDeviceID.LEFT_CALF, HumanBodyBones.LeftLowerLeg },
            { eDeviceID.LEFT_FOOT, HumanBodyBones.LeftFoot }, { eDeviceID.LEFT_TOE, HumanBodyBones.LeftToes },
            { eDeviceID.RIGHT_THIGH, HumanBodyBones.RightUpperLeg }, { eDeviceID.RIGHT_CALF, HumanBodyBones.RightLowerLeg },
            { eDeviceID.RIGHT_FOOT, HumanBodyBones.RightFoot }, { eDeviceID.RIGHT_TOE, HumanBodyBones.RightToes },
        };
        string[] joints = { "Proximal", "Intermediate", "Distal" };
        foreach (string side in new[] { "Left", "Right" })
            foreach (string finger in new[] { "Thumb", "Index", "Middle", "Ring", "Little" })
                for (int j = 0; j < 3; j++)
                    expected.Add(Enum.Parse<eDeviceID>($"{side.ToUpperInvariant()}_{finger.ToUpperInvariant()}_{j}"), Enum.Parse<HumanBodyBones>(side + finger + joints[j]));

        // END is included. Any id not listed must map to LastBone.
        for (int id = 0; id <= (int)eDeviceID.END; id++)
        {
            var d = (eDeviceID)id;
            var bone = SYVEVOUtilities.MxDeviceBoneToHumanBodyBone(d);
            if (!expected.TryGetValue(d, out var hb)) { Assert.Equal(HumanBodyBones.LastBone, bone); continue; }
            Assert.Equal(hb, bone);
            Assert.Equal(d, SYVEVOUtilities.HumanBodyBoneToMxDeviceBone(bone));
        }
        // The chest device drives Spine, so the Chest bone has no device.
        Assert.Equal(eDeviceID.NONE, SYVEVOUtilities.HumanBodyBoneToMxDeviceBone(HumanBodyBones.Chest));
    }

    [Theory]
    [InlineData(0, 0.456f, "Finding device, 45.6 %")]
    [InlineData(1, -0.5f, "Checking device, 0.0 %")]
    [InlineData(2, 0.5f, "Updating, 50.0 %")]
    [InlineData(3, 1.7f, "Update finished, 100.0 %")]
    [InlineData(-1, 0.5f, "Firmware file error, Code:-1")]
    [InlineData(-2, 0.5f, "Device not found, please check the device connection and retry, Code:-2")]
    [InlineData(-3, 0.5f, "Failed to send start packet, please re-plugin the device and retry, Code:-3")]
    [InlineData(-4, 0.5f, "Failed to send start packet, please re-plugin the device and retry, Code:-4")]
    [InlineData(-5, 0.5f, "Failed to send start packet, please re-plugin the device and retry, Code:-5")]
    [InlineData(-6, 0.5f, "Updating packet failed, please check the device connection and retry, Code:-6")]
    [InlineData(-7, 0.5f, "Failed to send end packet, Code:-7")]
    [InlineData(-8, 0.5f, "Failed to send end packet, Code:-8")]
    [InlineData(-9, 0.5f, "Firmware not matched device, Code:-9")]
    [InlineData(-10, 0.5f, "Firmware file error, Code:-10")]
    public void FirmwareStatusTexts(int code, float ratio, string expected)
    {
        var culture = CultureInfo.CurrentCulture;
        // The invariant culture keeps '.' as the decimal mark. The ratio is shown clamped to 0-100
        // % with one decimal: -0.5 gives 0.0 and 1.7 gives 100.0.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try { Assert.Equal(expected, SYVEVOUtilities.ParseFirmwareUpdateStatusToString(code, ratio)); }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void MocapFPS()
    {
        Assert.Equal(100f, SYVEVOUtilities.GetMocapFPS(eMocapFPSType.High));
        Assert.Equal(60f, SYVEVOUtilities.GetMocapFPS(eMocapFPSType.Medium));
        Assert.Equal(30f, SYVEVOUtilities.GetMocapFPS(eMocapFPSType.Low));
        // Only the three defined types have a rate. Any other value throws KeyNotFoundException.
        Assert.Throws<KeyNotFoundException>(() => SYVEVOUtilities.GetMocapFPS((eMocapFPSType)3));
    }
}
