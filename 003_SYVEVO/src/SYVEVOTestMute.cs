using UnityEngine;
using SYVEVO;

/// <summary>
/// Reports this object's rotation relative to its rotation at Start.
/// </summary>
public class SYVEVOTestMute : MonoBehaviour
{
    public static SYVEVOTestMute instance;

    Quaternion qInitInv;
    float[] mxTempRotationBuffer;

    // Start is called before the first frame update
    void Start()
    {
        instance = this;

        qInitInv = Quaternion.Inverse(transform.rotation);

        mxTempRotationBuffer = new float[4];
    }

    /// <summary>
    /// Returns the same buffer each time, overwritten every Update; copy it to keep a value.
    /// </summary>
    public float[] GetDeltaQ()
    {
        return mxTempRotationBuffer;
    }

    // Update is called once per frame
    void Update()
    {
        // Current rotation times the inverse of the initial rotation gives identity when
        // unchanged.
        SYVEVOUtilities.UnityRotationToSYVEVO(transform.rotation* qInitInv, mxTempRotationBuffer);
    }
}
