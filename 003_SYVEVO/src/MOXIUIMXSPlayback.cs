/*
 * Binds one playback controller to four UI buttons for play, pause and single-frame stepping.
 * SetupMXSController clears every button listener first, binds a controller only when its channel
 * ID is negative, and then resets its playback. Each click handler does nothing until a controller
 * is bound. Both step handlers pause playback, move one frame with wraparound, jump to that frame
 * and then call UpdateMocapDataStep(false).
 */
using UnityEngine;
using UnityEngine.UI;


public class MOXIUIMXSPlayback : MonoBehaviour
{
    [HideInInspector]
    public SYVEVO.SYVEVOController currentMXController = null;

    public Button playBtn;
    public Button pauseBtn;
    public Button nextStepBtn;
    public Button prevStepBtn;

    public bool SetupMXSController(SYVEVO.SYVEVOController ctrl)
    {
        // Listeners are removed before any check, so a null or rejected controller leaves all four
        // buttons with no handlers.
        playBtn.onClick.RemoveAllListeners();
        pauseBtn.onClick.RemoveAllListeners();
        nextStepBtn.onClick.RemoveAllListeners();
        prevStepBtn.onClick.RemoveAllListeners();

        if (ctrl == null)
        {
            return false;
        }
        // Only a negative channel ID is accepted; an ID of 0 or above returns false.
        if (ctrl.GetChannelID() < 0)
        {
            currentMXController = ctrl;

            playBtn.onClick.AddListener(onPlayBtnClick);
            pauseBtn.onClick.AddListener(onPauseBtnClick);
            nextStepBtn.onClick.AddListener(onNextStepBtnClick);
            prevStepBtn.onClick.AddListener(onPrevStepBtnClick);

            // The reset runs after the listeners are attached, so the newly bound controller
            // starts from the state MFC_Reset sets.
            ResetMXSPlayback();

            return true;
        }

        return false;
    }

    public void ResetMXSPlayback()
    {
        if (currentMXController == null)
        {
            return;
        }

        currentMXController.MFC_Reset();
    }

    public void onPlayBtnClick()
    {
        if (currentMXController == null)
        {
            return;
        }

        currentMXController.MFC_Play();
    }

    public void onPauseBtnClick()
    {
        if (currentMXController == null)
        {
            return;
        }

        // Pause is sent only while MFC_IsPlaying reports true.
        if (currentMXController.MFC_IsPlaying())
        {
            currentMXController.MFC_Pause();
        }
    }

    public void onNextStepBtnClick()
    {
        Debug.Log("onNextStepBtnClick");
        if (currentMXController == null)
        {
            return;
        }

        // Pausing first stops playback from moving on from the frame chosen below.
        currentMXController.MFC_Pause();

        int iCurrFrame = currentMXController.MFC_GetCurrentFrame();
        int iTotalFrame = currentMXController.MFC_GetTotalFrame();

        iCurrFrame++;
        // With 100 total frames, frame 99 becomes 100, which is not below 100, so it wraps to 0.
        if (iCurrFrame >= iTotalFrame)
        {
            iCurrFrame = 0;
        }

        currentMXController.MFC_GotoFrame(iCurrFrame);

        currentMXController.UpdateMocapDataStep(false);
    }

    public void onPrevStepBtnClick()
    {
        Debug.Log("onPrevStepBtnClick");
        if (currentMXController == null)
        {
            return;
        }

        currentMXController.MFC_Pause();

        int iCurrFrame = currentMXController.MFC_GetCurrentFrame();
        int iTotalFrame = currentMXController.MFC_GetTotalFrame();

        iCurrFrame--;
        // With 100 total frames, frame 0 becomes -1 and wraps to the last frame, 99.
        if (iCurrFrame < 0)
        {
            iCurrFrame = iTotalFrame - 1;
        }

        currentMXController.MFC_GotoFrame(iCurrFrame);

        currentMXController.UpdateMocapDataStep(false);
    }
}
