using SYVEVO;
using UnityEngine;
using Xunit;

public class QuaternionTests : EngineTest
{
    [Theory]
    [InlineData(0.9f, 0.1f, -0.3f, 0.2f)]   // w largest
    [InlineData(0.1f, 0.9f, 0.3f, -0.2f)]   // x largest
    [InlineData(0.2f, -0.1f, 0.9f, 0.3f)]   // y largest
    [InlineData(-0.3f, 0.2f, 0.1f, -0.9f)]  // z largest, negative
    public void CompressDecompressRoundTrip(float w, float x, float y, float z)
    {
        var q = Quaternion.Normalize(new Quaternion(x, y, z, w));
        uint code = QuaternionUtility.Compress(q.w, q.x, q.y, q.z);
        var back = new Quaternion();
        QuaternionUtility.DecompressQuaternion(ref back, code);
        // The same rotation, up to sign, within the 9-bit precision.
        Assert.True(Mathf.Abs(Quaternion.Dot(q, back)) > 0.9999f, $"{q} -> {back}");
    }
}
