/*
 * Each frame sets the local rotations of three targets from paired sources, keeping each target's
 * starting local rotation as a fixed offset.
 */
using UnityEngine;

public class LocalAlignTest : MonoBehaviour
{
    public Transform src1;
    public Transform src2;

    public Transform src11;
    public Transform src22;

    public Transform src111;
    public Transform src222;

    private Quaternion alignRot;
    private Quaternion alignRot1;
    private Quaternion alignRot2;

    // Start is called before the first frame update
    void Start()
    {
        alignRot = src1.localRotation;
        alignRot1 = src11.localRotation;
        alignRot2 = src111.localRotation;
    }

    // Update is called once per frame
    void Update()
    {
        // The offset is multiplied on the right, so a source at identity leaves its target at its
        // starting rotation.
        src1.localRotation = src2.localRotation * alignRot;
        src11.localRotation = src22.localRotation * alignRot1;
        src111.localRotation = src222.localRotation * alignRot2;
    }
}
