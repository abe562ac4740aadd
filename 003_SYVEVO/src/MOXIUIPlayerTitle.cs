/*
 * Shows a name and channel label above a followed transform, turned to the camera's facing and
 * scaled with its depth from the camera. The text stays hidden until Setup enables it and stores
 * the target and label height. After that, LateUpdate moves, turns and scales the label every
 * frame, after Update has run.
 */
using UnityEngine;
using TMPro;

public class MOXIUIPlayerTitle : MonoBehaviour
{
    public TMP_Text playerInfoText;

    public Transform mainCameraTransform;

    private Transform followTransform = null;

    /// <summary>
    /// Only y is used, and Setup overwrites it with the given height.
    /// </summary>
    private Vector3 positionOffset = new Vector3(0.0f, 2.0f, 0.0f);

    /// <summary>
    /// Nothing here changes this, so the label sits at a world height equal to positionOffset.y.
    /// </summary>
    private float floorHeight = 0.0f;

    void Start()
    {
        playerInfoText.enabled = false;
    }

    public void Setup(Transform avatarTransform, string sName, int iChannel, float height)
    {
        positionOffset.y = height;

        playerInfoText.enabled = true;

        followTransform = avatarTransform;

        int iPlayer = iChannel;

        // A negative channel is shown as 255, so -1 displays "Channel : 255".
        if (iPlayer < 0) { iPlayer = 255; }
        if (playerInfoText != null)
        {
            playerInfoText.text = sName + "\nChannel : " + iPlayer.ToString();

            if (mainCameraTransform != null)
                playerInfoText.transform.forward = mainCameraTransform.forward;
        }
    }

    public void UpdateInfo(string sName, int iChannel)
    {
        int iPlayer = iChannel;

        if (iPlayer < 0) { iPlayer = 255; }
        if (playerInfoText != null)
        {
            playerInfoText.text = sName + "\nChannel : " + iPlayer.ToString();

            if (mainCameraTransform != null)
                playerInfoText.transform.forward = mainCameraTransform.forward;
        }
    }

    void LateUpdate()
    {
        if (followTransform != null && playerInfoText != null)
        {
            Vector3 currentPos = followTransform.position;
            // X and Z follow the target, but Y is fixed and ignores the target's own height.
            currentPos.y = floorHeight + positionOffset.y;
            playerInfoText.transform.position = currentPos;

            // Copying the camera's forward keeps the label parallel to the view plane instead of
            // turning it toward the camera's position.
            if (mainCameraTransform != null)
                playerInfoText.transform.forward = mainCameraTransform.forward;

            if (mainCameraTransform != null)
            {
                Vector3 viewPos = mainCameraTransform.InverseTransformPoint(currentPos);
                // Scale grows with depth along the camera's view: a point 6 units ahead gives
                // scale 2, and the 0.001 floor keeps it from reaching zero at depth 0.
                float s = Mathf.Max(0.001f, Mathf.Abs(viewPos.z / 3.0f));
                playerInfoText.transform.localScale = new Vector3(s, s, s);
            }
        }
    }
}
