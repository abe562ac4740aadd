/*
 * Listens for hidden key sequences. Six quick F6 presses toggle the debug information object, and
 * three quick presses of F8, F3 or F4 toggle foot constraint, robot calculation or bone freezing
 * on SYVEVOManager and refresh the info text. All four keys share one timer and one press counter,
 * so a press within 0.5 seconds of the previous press of any of them continues the count.
 */
using SYVEVO;
using UnityEngine;
public class SYVEVODeveloperCheck : MonoBehaviour
{
    /// <summary>
    /// Time of the last counted press and the running count; a gap of more than 0.5 seconds resets
    /// the count before the new press is added.
    /// </summary>
    float fLastCheckTimer;
    int iClickCheck;
    void Start()
    {
        
    }
    void Update()
    {
        float fCurTime = Time.realtimeSinceStartup;
        if (Input.GetKeyDown(KeyCode.F6))
        {
            SYVEVODebugInformation instance = SYVEVODebugInformation.instance;
            if(instance == null)
            {
                // With no debug information instance, the early return skips the rest of Update
                // for this frame.
                return;
            }

            // Example: six F6 presses, each within 0.5 seconds of the last, count 1 to 6 and
            // toggle on the sixth; a seventh quick press reaches 7 and toggles nothing.
            if (Mathf.Abs(fCurTime - fLastCheckTimer) > 0.5f)
            {
                iClickCheck = 0;
            }

            fLastCheckTimer = fCurTime;
            iClickCheck = iClickCheck + 1;

            if (iClickCheck == 6)
            {
                instance.EnableDebug(!instance.gameObject.activeSelf);
            }
        }

        if(Input.GetKeyDown(KeyCode.F8))
        {
            if (Mathf.Abs(fCurTime - fLastCheckTimer) > 0.5f)
            {
                iClickCheck = 0;
            }

            fLastCheckTimer = fCurTime;
            iClickCheck = iClickCheck + 1;

            if (iClickCheck == 3)
            {
                SYVEVOManager mInstance = SYVEVOManager.Instance();

                bool bNewValue = !(mInstance.bEnableFootConstraint);

                mInstance.bEnableFootConstraint = bNewValue;

                var controllers = mInstance.GetMxControllers();

                // The new value is pushed to every controller the manager returns, not only stored
                // on the manager.
                for (int i = 0; i < controllers.Count; i++)
                {
                    controllers[i].UseFootConstraint(bNewValue);
                }

                var cmInstance = SYVEVOCommonInfoText.Instance();
                if (cmInstance != null)
                {
                    cmInstance.UpdateFCText(bNewValue);
                }


            }
        }

        if(Input.GetKeyDown(KeyCode.F3))
        {
            if (Mathf.Abs(fCurTime - fLastCheckTimer) > 0.5f)
            {
                iClickCheck = 0;
            }

            fLastCheckTimer = fCurTime;
            iClickCheck = iClickCheck + 1;

            if (iClickCheck == 3)
            {
                SYVEVOManager mInstance = SYVEVOManager.Instance();

                mInstance.bEnableRobotCalculation = !(mInstance.bEnableRobotCalculation);

                var cmInstance = SYVEVOCommonInfoText.Instance();
                if (cmInstance != null)
                {
                    cmInstance.UpdateRobotText(mInstance.bEnableRobotCalculation, mInstance.bEnableFreezeBones);
                }


            }
        }

        if(Input.GetKeyDown(KeyCode.F4))
        {
            if (Mathf.Abs(fCurTime - fLastCheckTimer) > 0.5f)
            {
                iClickCheck = 0;
            }

            fLastCheckTimer = fCurTime;
            iClickCheck = iClickCheck + 1;

            if (iClickCheck == 3)
            {
                SYVEVOManager mInstance = SYVEVOManager.Instance();

                mInstance.bEnableFreezeBones = !(mInstance.bEnableFreezeBones);

                var cmInstance = SYVEVOCommonInfoText.Instance();
                if (cmInstance != null)
                {
                    cmInstance.UpdateRobotText(mInstance.bEnableRobotCalculation, mInstance.bEnableFreezeBones);
                }


            }
        }
    }
}
