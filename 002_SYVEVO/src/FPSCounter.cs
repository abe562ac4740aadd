/*
 * Shows the render frame rate and the SYVEVO capture rate as on-screen labels, and offers a button
 * that logs each controller's channel and its transponder, hub and MOTi versions. Update refreshes
 * both values on separate timers, and OnGUI only draws what Update last stored.
 */
using UnityEngine;
using SYVEVO;

public class FPSCounter : MonoBehaviour {
    private string sFPS = "FPS : ";
    private string sTFPS = "Thread FPS : ";

    private int iFPS = 0;
    private float fDeltaTime2 = 0.0f;
    private float fDeltaTime = 0.0f;
    private float fAverageTime = 0.0f;
    private int iDeltaCount = 0;

    GUIStyle sStyle = GUIStyle.none;

    // Use this for initialization
    void Start() {
        sStyle = new GUIStyle();
        sStyle.normal.textColor = Color.green;
        sStyle.fontSize = 36;
    }
	
	// Update is called once per frame
	void Update () {
        iDeltaCount++;
        fDeltaTime += Time.deltaTime;

        // The count must exceed 10, so the average covers 11 frames: 11 frames taking 0.183 s
        // average 0.0166 s and display 60.
        if (iDeltaCount > 10)
        {
            fAverageTime = fDeltaTime / iDeltaCount;
            int iFrame = Mathf.RoundToInt(1 / fAverageTime);
            iDeltaCount = 0;
            fDeltaTime = 0.0f;

            sFPS = "FPS : " + iFrame.ToString();
        }

        fDeltaTime2 += Time.deltaTime;
        if (fDeltaTime2 >= 0.5)
        {
            // The capture rate comes from the SYVEVO manager, separately from the render frame rate.
            iFPS = SYVEVOManager.Instance().GetAcquringFPS();
            // Subtracting instead of resetting keeps the leftover time, so polling stays on a
            // half-second rhythm.
            fDeltaTime2 -= 0.5f;
        }
    }

    private void OnGUI()
    {
        // Both labels are stacked 80 pixels apart, with the button below them.
        GUI.Label(new Rect(10, 10, 400, 80), sTFPS + iFPS.ToString(), sStyle);
        GUI.Label(new Rect(10, 90, 400, 80), sFPS, sStyle);

        if (GUI.Button(new Rect(10, 170, 200, 40), "Get Version"))
        {
            foreach (SYVEVOController mxCtrl in SYVEVOManager.Instance().GetMxControllers())
            {
                // Null entries in the manager's list are skipped.
                if (mxCtrl == null)
                {
                    continue;
                }

                int iChannel = mxCtrl.mxChannel;
				string sTransponderVersion = mxCtrl.GetTransponderVersion ();
				string sHubVertion = mxCtrl.GetHubVersion ();
				string sMOTiVersion = mxCtrl.GetMOTiVersion ();

                Debug.Log(string.Format("Channel {0}", iChannel));
				Debug.Log ("TransponderVersion: " + sTransponderVersion + " HubVersion: " + sHubVertion + " MOTiVersion: " + sMOTiVersion);
            }
        }
    }
}
