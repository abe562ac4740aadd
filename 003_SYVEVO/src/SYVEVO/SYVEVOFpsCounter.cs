/*
 * Turns Unity frame times into a frames-per-second label. UpdateCount must be called once per
 * frame, and the label is refreshed once every eleven calls.
 */
using UnityEngine;

namespace SYVEVO
{
    public class SYVEVOFpsCounter
    {
        int iFPS = 0;
        float fDeltaTime = 0.0f;
        float fAverageTime = 0.0f;
        string sFPS = "FPS : ";
        int iDeltaCount = 0;
        public string currentFPSString
        {
            get { return sFPS; }
        }

        public void UpdateCount()
        {
          ++iDeltaCount;
          fDeltaTime += Time.deltaTime;
          // The test is "> 10", so each average spans 11 frames. For example, 11 frames totalling
          // 0.183 s give an average of about 0.01664 s, and 1/0.01664 rounds to 60.
          if (iDeltaCount > 10) {
            fAverageTime = fDeltaTime / (float)iDeltaCount;
            iFPS = Mathf.RoundToInt(1.0f / fAverageTime);
            iDeltaCount = 0;
            fDeltaTime = 0.0f;
            sFPS = "FPS : " + iFPS.ToString();
          }
        }
    }
}
