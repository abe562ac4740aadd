/*
 * Drives a settings panel that shows the session limits and foot-constraint flag from
 * SYVEVOManager as read-only values and lets the user search for, pick, connect and disconnect a
 * Manus core host through MOXIPManager. Refresh and connect clicks start a spinner coroutine with
 * a three-second timeout. The manager's after-refresh event, or a connection seen in Update,
 * closes the spinner early; on timeout the manager's host list is cleared and the dropdown
 * rebuilt. Update also polls the connection every frame and repaints the host label and button
 * when the state changes.
 */
using SYVEVO;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

using Manus.CoreSDK;

public class MOXIPSettingUI : MonoBehaviour
{
    private static MOXIPSettingUI _instance;

    public Button closeBtn;

    public TMP_Text maxplayerTitle;
    public TMP_InputField maxPlayerInput;


    public TMP_Text tcpPortT2PTitle;
    public TMP_InputField tcpPortT2PInput;

    public TMP_Text footConstraintTitle;
    public Toggle footConstraintToggle;

    //manus settings
    public GameObject manusTitleObject;
    public GameObject manusPanelObject;
    public TMP_Text manusCurrentHost;
    public Button manusRefreshBtn;
    public TMP_Dropdown manusDropDown;
    public Button manusConnectBtn;
    public TMP_Text manusConnectBtnText;

    /// <summary>
    /// Handed to the dropdown in Awake; OnManusRefreshed clears and refills this same list object
    /// rather than assigning options again.
    /// </summary>
    private List<TMP_Dropdown.OptionData> manusHostOptions;
    
    //loading UI
    public UnityEngine.UI.Image waitingIndicatorImage;
    private float waitingTime = 0;

    /// <summary>
    /// Job the spinner is waiting on; NONE means nothing is pending. Update and the timeout branch
    /// of ShowWaitingIndicator both read it.
    /// </summary>
    eSettingJob settingJob = eSettingJob.NONE;
    bool bAutoWaiting = false;
    /// <summary>
    /// Handle of the running spinner, kept so CloseWaitingIndicator can stop it before its timeout.
    /// </summary>
    Coroutine waitingCoroutine = null;

    bool bLastManusConnected = false;

    #region MAIN
    public static MOXIPSettingUI Instance()
    {
        return _instance;
    }

    private void Awake()
    {
        _instance = this;

        // The three session settings are shown greyed out and cannot be edited here;
        // RefreshSystemUI fills in their values.
        EnableInteraction(false, maxplayerTitle, maxPlayerInput);
        EnableInteraction(false, tcpPortT2PTitle, tcpPortT2PInput);
        EnableInteraction(false, footConstraintTitle, footConstraintToggle);

        if (closeBtn != null)
        {
            closeBtn.onClick.AddListener(CloseSystemUI);
        }

        if (manusConnectBtn != null)
        {
            manusConnectBtn.onClick.AddListener(OnClickConnectManus);
        }

        EnableManusInteraction(true);

        if (manusRefreshBtn != null)
        {
            manusRefreshBtn.onClick.AddListener(OnClickRefreshManus);
            
        }

        manusHostOptions = new List<TMP_Dropdown.OptionData>();
        manusDropDown.options = manusHostOptions;

    }

    void Start()
    {
        var pInstance = MOXIPManager.instance;
        // The manager raises this event after a host search; the handler closes the spinner and
        // rebuilds the dropdown.
        pInstance.mxAfterManusRefresh.AddListener(OnManusRefreshedCallback);

        // Forced so the label and button match the current connection even when it equals the
        // false default of bLastManusConnected.
        RefreshConnectedHost(true);
    }

    public void OnClickRefreshManus()
    {
        var pInstance = MOXIPManager.instance;
        pInstance.SearchManusCore(false);
        // The search result arrives through mxAfterManusRefresh; if it does not come within 3
        // seconds, the spinner's timeout clears the manager's host list and rebuilds the dropdown.
        waitingCoroutine = StartCoroutine(ShowWaitingIndicator(3, eSettingJob.MANUS_REFRESH));
    }

    public IEnumerator DoConnectManus()
    {
        if (manusConnectBtnText == null)
        {
            yield break;
        }

        var pInstance = MOXIPManager.instance;

        // The button label, set by RefreshConnectedHost, chooses the action: "Disconnect"
        // disconnects, otherwise the selected host is connected. Either way the button stays
        // disabled for half a second.
        if (manusConnectBtnText.text.Equals("Disconnect"))
        {
            manusConnectBtn.interactable = false;

            pInstance.DisconnectManusCore();

            yield return new WaitForSeconds(0.5f);

            manusConnectBtn.interactable = true;

            yield break;
        }

        // If the label and the live connection state disagree, nothing is done and the spinner
        // runs on to its timeout.
        if (!pInstance.IsManusCoreConnected() && !manusConnectBtnText.text.Equals("Connect"))
            yield break;
        if (pInstance.IsManusCoreConnected() && manusConnectBtnText.text.Equals("Connect"))
            yield break;

        int iSelectedIdx = manusDropDown.value;
        // An empty host list leaves no valid index, so the connect attempt is skipped.
        if (iSelectedIdx < 0 || iSelectedIdx >= manusDropDown.options.Count)
        {
            yield break;
        }

        manusConnectBtn.interactable = false;

        var targetOption = manusDropDown.options[iSelectedIdx];
        string strPath = targetOption.text;

        Debug.Log("connect manus : dropdown value - " + strPath);

        // Connects by dropdown index, which follows the manager's host list order because
        // OnManusRefreshed builds the options in that order; strPath is only logged.
        pInstance.ConnectManusCore(iSelectedIdx);

        yield return new WaitForSeconds(0.5f);

        manusConnectBtn.interactable = true;
    }

    public void OnClickConnectManus()
    {
        // Update closes this spinner once the manager reports a connection. After a disconnect no
        // connection is reported, so it runs the full 3 seconds and then clears and rebuilds the
        // host list.
        waitingCoroutine = StartCoroutine(ShowWaitingIndicator(3, eSettingJob.MANUS_CONNECT));
        StartCoroutine(DoConnectManus());
    }

    
    

    #endregion

    #region MANUS RELATED FUNCS

    public void OnManusRefreshedCallback()
    {
        // Closing first stops the timeout coroutine, so its clear-and-rebuild branch does not also
        // run after a successful search.
        CloseWaitingIndicator();

        OnManusRefreshed();
    }
    public void OnManusRefreshed()
    {
        var pInstance = MOXIPManager.instance;
        List<ManusHost> hostList = pInstance.GetManusHostList();

        manusHostOptions.Clear();
        int iHostCount = 0;
        if (hostList != null)
        {
            iHostCount = hostList.Count;
            for (int i = 0; i < iHostCount; i++)
            {
                string strHostPath = hostList[i].hostName + "|" + hostList[i].ipAddress;

                TMP_Dropdown.OptionData newOption = new TMP_Dropdown.OptionData();
                newOption.text = strHostPath;
                manusHostOptions.Add(newOption);
            }
        }

        // With hosts present the first one is preselected; with none the caption is blanked so no
        // stale host name remains.
        if (iHostCount > 0)
        {
            manusDropDown.value = 0;
            // Setting an unchanged value does not redraw the caption for the new host list.
            manusDropDown.RefreshShownValue();
        }
        else
        {
            manusDropDown.captionText.text = "";
        }

        RefreshConnectedHost(true);
    }

    public void RefreshConnectedHost(bool bForceRefresh = false)
    {
        var pInstance = MOXIPManager.instance;
        if (pInstance == null)
            return;

        bool bConnect = pInstance.IsManusCoreConnected();
        
        // Without force, a repaint happens only on frames where the connection flag flips, since
        // Update calls this every frame.
        if (!bForceRefresh)
        {
            if (bLastManusConnected == bConnect)
            {
                return;
            }
        }

        bLastManusConnected = bConnect;

        if (manusCurrentHost != null)
        {
            string strPath = pInstance.GetManusConnectedHost();

            // Label and button follow the host string, not bConnect. An empty host shows "--" with
            // a green Connect button; any other value shows that host with a red Disconnect
            // button, which DoConnectManus later reads.
            if (strPath == "")
            {
                manusCurrentHost.text = "--";
                manusConnectBtn.GetComponent<Image>().color = Color.green;
                manusConnectBtnText.text = "Connect";
            }
            else
            {
                manusCurrentHost.text = strPath;
                manusConnectBtn.GetComponent<Image>().color = Color.red;
                manusConnectBtnText.text = "Disconnect";
            }

        }
    }

    public void UpdateManusPanel()
    {

        OnManusRefreshed();
    }

    #endregion

    #region Loading Indicator
    public IEnumerator ShowWaitingIndicator(float fTime, eSettingJob jobType)
    {
        settingJob = jobType;
        waitingIndicatorImage.transform.parent.gameObject.SetActive(true);

        // A negative time spins at 10 degrees per second with no end; only CloseWaitingIndicator
        // stops it.
        if (fTime < 0)
        {
            while (true)
            {
                waitingIndicatorImage.transform.Rotate(0f, 0f, Time.deltaTime * 10);
                yield return null;
            }
        }

        // Otherwise it spins at 100 degrees per second for fTime seconds, so the 3 used by the
        // click handlers turn it about 300 degrees.
        while (fTime > 0)
        {
            waitingIndicatorImage.transform.Rotate(0f, 0f, Time.deltaTime * 100);
            yield return null;
            fTime = fTime - Time.deltaTime;
        }

        // Reached when no early close stopped the coroutine: an unconnected connect job and any
        // refresh job both clear the host list and rebuild the dropdown.
        if (settingJob == eSettingJob.MANUS_CONNECT)
        {
            if (!(MOXIPManager.instance.IsManusCoreConnected()))
            {
                MOXIPManager.instance.ClearManusHost();
                OnManusRefreshed();
            }
        }
        else if (settingJob == eSettingJob.MANUS_REFRESH)
        {
            MOXIPManager.instance.ClearManusHost();
            OnManusRefreshed();
        }

        CloseWaitingIndicator();
    }

    /// <summary>
    /// Works with no spinner running: the handle and image are null-checked, and the job is reset
    /// to NONE so Update stops checking.
    /// </summary>
    public void CloseWaitingIndicator()
    {
        if (waitingCoroutine != null)
        {
            StopCoroutine(waitingCoroutine);
            waitingCoroutine = null;
        }

        if (!(waitingIndicatorImage == null))
        {
            waitingIndicatorImage.transform.parent.gameObject.SetActive(false);
        }

        settingJob = eSettingJob.NONE;
    }

    #endregion

    public void EnableManusInteraction(bool bEnable)
    {
        if(manusTitleObject == null || manusPanelObject == null)
        {
            return;
        }

        manusTitleObject.SetActive(bEnable);
        manusPanelObject.SetActive(bEnable);
    }

    public void EnableInteraction(bool bEnable, TMP_Text titleText, UnityEngine.UI.Selectable selectableUI)
    {
        if(titleText == null || selectableUI == null)
        {
            return;
        }

        selectableUI.interactable = bEnable;
        if (bEnable)
        {
            titleText.color = Color.white;
        }
        else
        {
            titleText.color = Color.gray;
        }
    }
    public enum eSettingJob
    {
        NONE = -1,
        MANUS_CONNECT = 1,
        MANUS_DISCONNECT = 2,
        MANUS_REFRESH = 3,
    }

    #region SCRIPT_FUNC
    public void OnEnable()
    {
        RefreshSystemUI();
    }

    private void Update()
    {
        RefreshConnectedHost();


        //wait close checker
        if (waitingIndicatorImage != null)
        {
            if (waitingIndicatorImage.gameObject.activeSelf)
            {
                var pInstance = MOXIPManager.instance;
                if(pInstance == null)
                {
                    return;
                }
                // A connect job is closed here once the manager reports connected. Disconnect and
                // refresh jobs are left to the refresh event or the timeout, and any other value
                // closes at once.
                if (settingJob != eSettingJob.NONE)
                {
                    if (settingJob == eSettingJob.MANUS_CONNECT)
                    {
                        if (pInstance.IsManusCoreConnected())
                        {
                            CloseWaitingIndicator();
                        }
                    }
                    else if (settingJob == eSettingJob.MANUS_DISCONNECT)
                    {

                    }
                    else if (settingJob == eSettingJob.MANUS_REFRESH)
                    {

                    }
                    else
                    {
                        CloseWaitingIndicator();
                    }
                }
            }
        }
    }
    #endregion

    #region Setting Func
    public void RefreshSystemUI()
    {
        // If SYVEVOManager is missing, this returns before filling the fields or showing the
        // panel.
        var mInstance = SYVEVOManager.Instance();

        if(mInstance == null)
        {
            return;
        }

        maxPlayerInput.text = mInstance.maximumPlayer.ToString();
        tcpPortT2PInput.text = mInstance.t2p_tcpPort.ToString();

        footConstraintToggle.isOn = mInstance.bEnableFootConstraint;
        
        UpdateManusPanel();

        gameObject.SetActive(true);
    }

    public void CloseSystemUI()
    {
        gameObject.SetActive(false);
    }

    #endregion
}
