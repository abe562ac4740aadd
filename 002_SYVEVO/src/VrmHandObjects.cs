/*
 * Turns each hand so its finger and thumb axes match caller-given directions. Awake records a
 * reference frame per hand (fingers along -X for the left hand and +X for the right, thumb along
 * +Z) and each hand's world rotation at that moment. MappingHandRotation applies the change from
 * that frame on top of the stored rotation.
 */
using UnityEngine;

public class VrmHandObjects : MonoBehaviour
{
    public Transform leftHandTr;
    public Transform rightHandTr;

    Vector3 leftFingerDirection;
    Vector3 leftThumbDirection;

    Vector3 rightFingerDirection;
    Vector3 rightThumbDirection;

    Quaternion leftFTRotation;
    Quaternion rightFTRotation;

    Quaternion leftHandOriginalQ;
    Quaternion rightHandOriginalQ;

    void Awake()
    {
        leftFingerDirection = -Vector3.right;
        rightFingerDirection = Vector3.right;
        leftThumbDirection = Vector3.forward;
        rightThumbDirection = Vector3.forward;
        leftFTRotation = Quaternion.LookRotation(leftFingerDirection, leftThumbDirection);
        rightFTRotation = Quaternion.LookRotation(rightFingerDirection, rightThumbDirection);

        leftHandOriginalQ = leftHandTr.rotation;
        rightHandOriginalQ = rightHandTr.rotation;
    }

    // Start is called before the first frame update
    void Start()
    {
        
    }

    public void MappingHandRotation(bool bLeft, Vector3 fingerDirection, Vector3 thumbDirection)
    {
        // (f × t) × f keeps only the part of the thumb perpendicular to the finger. Finger and
        // thumb must not be parallel, or this vector and its normalized form are zero.
        Vector3 _ptCross = Vector3.Cross(Vector3.Cross(fingerDirection, thumbDirection), fingerDirection);
        _ptCross.Normalize();
        Quaternion _ft = Quaternion.LookRotation(fingerDirection, _ptCross);
        if(bLeft == true)
        {
            // Passing the reference directions, such as finger (1,0,0) and thumb (0,0,1) for the
            // right hand, gives an identity offset and restores the Awake rotation.
            var _offsetRot = _ft * Quaternion.Inverse(leftFTRotation);
            leftHandTr.rotation = _offsetRot * leftHandOriginalQ;
        }
        else
        {
            var _offsetRot = _ft * Quaternion.Inverse(rightFTRotation);
            rightHandTr.rotation = _offsetRot * rightHandOriginalQ;
        }
    }
}
