/*
 * Holds the on-screen FPS, foot-constraint and robot status labels and exposes them through a
 * static instance set in Awake, so the last component to wake wins and Instance() returns null
 * before any Awake. The robot label is optional, and every robot method tolerates it being
 * unassigned. The FPS and foot-constraint labels get no null check.
 */
using UnityEngine;
using TMPro;

public class SYVEVOCommonInfoText : MonoBehaviour
{
    public static SYVEVOCommonInfoText _instance;
    public TMP_Text fpsText;
    public TMP_Text fcText;
    public TMP_Text rbText;

    public static SYVEVOCommonInfoText Instance()
    {
        return _instance;
    }

    void Awake()
    {
        _instance = this;
    }

    public void EnableFPSText(bool bEnable)
    {
        fpsText.gameObject.SetActive(bEnable);
    }

    /// <summary>
    /// Reads the label's own active flag, so it can be true while a parent object is inactive.
    /// </summary>
    public bool IsEnableFPSText()
    {
        return fpsText.gameObject.activeSelf;
    }

    public void UpdateFPSText(string str)
    {
        fpsText.text = str;
    }

    public void EnableFCText(bool bEnable)
    {
        fcText.gameObject.SetActive(bEnable);
    }

    public bool IsEnableFCText()
    {
        return fcText.gameObject.activeSelf;
    }

    public void UpdateFCText(bool bEnable)
    {
        if (bEnable == true)
        {
            fcText.text = "Foot Constraint : On";
        }
        else
        {
            fcText.text = "Foot Constraint : Off";
        }
    }

    public void EnableRobotText(bool bEnable)
    {
        if(rbText != null)
        {
            rbText.gameObject.SetActive(bEnable);
        }
    }

    public bool IsEnableRobotText()
    {
        if(rbText == null)
        {
            return false;
        }
        return rbText.gameObject.activeSelf;
    }

    public void UpdateRobotText(bool bRobotCalcluate, bool bFreeze)
    {
        if(rbText == null)
        {
            return;
        }
        string _calc = "Off";
        if(bRobotCalcluate == true)
        {
            _calc = "On";
        }
        string _freeze = "Off";
        if(bFreeze == true)
        {
            _freeze = "On";
        }
        // For (true, false) this writes "Robot:On - Freeze:Off".
        rbText.text = "Robot:" + _calc + " - Freeze:" + _freeze;
    }
}
