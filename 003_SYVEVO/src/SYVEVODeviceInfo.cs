/*
 * Shows the state of one controller: its channel, the transponder battery, the firmware of the
 * upper and lower suit hubs and of the transponder, and a battery and version row for each sensor.
 * Open resets the panel and fills it from version strings held by the controller. These strings
 * are semicolon-separated records of comma-separated fields. Each installed version is compared
 * with the latest downloaded one to decide which update buttons appear. Update polls the battery
 * and sensor rows about once per second, and re-reads the firmware fields while bNeedRefreshSYVEVO
 * reports an incomplete record. The update buttons pass the controller and a product ID to the UI
 * manager's firmware update panel.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using SYVEVO;

public class SYVEVODeviceInfo : MonoBehaviour
{
    public GameObject rootGO;

    public TMP_Text currentChannelText;

    public TMP_Text syvevoUpperSuitName;
    public TMP_Text syvevoUpperSuitFWVersion;
    public Button syvevoUpperSuitUpdateBtn;

    public TMP_Text syvevoLowerSuitName;
    public TMP_Text syvevoLowerSuitFWVersion;
    public Button syvevoLowerSuitUpdateBtn;

    public TMP_Text syvevoTransponderFWVersion;
    public Button syvevoTransponderFWUpdateBtn;
    public TMP_Text syvevoTransponderBTVersion;
    public Button syvevoTransponderBTUpdateBtn;

    public TMP_Text downloadedUpperSuitVersion;
    public TMP_Text downloadedLowerSuitVersion;
    public TMP_Text downloadedTransponderVersion;
    public TMP_Text downloadedTransponderBTVersion;

    public Image syvevoTransponderBatteryBar;
    public TMP_Text syvevoTransponderBatteryText;
    private SYVEVOController currentSYVEVOController;
    /// <summary>
    /// While true, an update button is shown whenever its record parses, even when the installed
    /// version is not older than the downloaded one.
    /// </summary>
    public bool bTestingUpdateFW = true;

    [System.Serializable]
    public class cDeviceInfoUIControl
    {
        public eDeviceID deviceID;
        public GameObject uiRoot;
        public TMP_Text version;
        public Image batteryBar;
        public TMP_Text batteryText;
        public Button updateButton;
    }

    public List<cDeviceInfoUIControl> motiInfoUI;
    /// <summary>
    /// Maps each configured deviceID to its row index in motiInfoUI and is built once. Two rows
    /// with the same deviceID make Dictionary.Add throw during initialization.
    /// </summary>
    Dictionary<eDeviceID, int> motiUIIDMap = new Dictionary<eDeviceID, int>();
    /// <summary>
    /// Holds the third field of each MOTi version record, keyed by device ID. It is cleared and
    /// refilled on every refresh that receives a non-empty string, and a repeated device ID within
    /// one string makes Add throw.
    /// </summary>
    Dictionary<eDeviceID, string> motiFirmwareVerMap = new Dictionary<eDeviceID, string>();
    private void Awake()
    {
        InitializeInfo();
    }
    bool bInitialized = false;
    /// <summary>
    /// Runs from both Awake and Open, because Unity defers Awake on an inactive object and Open can
    /// come first. The flag stops listeners and map entries from being added twice.
    /// </summary>
    void InitializeInfo()
    {
        if (bInitialized)
            return;
        bInitialized = true;
        syvevoUpperSuitUpdateBtn.onClick.AddListener(OnClickUpdateUpperSuitFW);
        syvevoLowerSuitUpdateBtn.onClick.AddListener(OnClickUpdateLowerSuitFW);
        syvevoTransponderFWUpdateBtn.onClick.AddListener(OnClickUpdateTransponderFW);
        syvevoTransponderBTUpdateBtn.onClick.AddListener(OnClickUpdateTransponderBTFW);

        syvevoUpperSuitUpdateBtn.gameObject.SetActive(false);
        syvevoLowerSuitUpdateBtn.gameObject.SetActive(false);
        syvevoTransponderFWUpdateBtn.gameObject.SetActive(false);
        syvevoTransponderBTUpdateBtn.gameObject.SetActive(false);

        currentChannelText.text = "";
        syvevoUpperSuitFWVersion.text = "";
        syvevoUpperSuitName.text = "";
        syvevoLowerSuitFWVersion.text = "";
        syvevoLowerSuitName.text = "";
        syvevoTransponderBTVersion.text = "";
        syvevoTransponderFWVersion.text = "";

        downloadedUpperSuitVersion.text = "";
        downloadedLowerSuitVersion.text = "";
        downloadedTransponderVersion.text = "";
        downloadedTransponderBTVersion.text = "";

        if (motiInfoUI!=null)
        {
            int count = motiInfoUI.Count;
            for(int i=0;i< count; ++i)
            {
                motiUIIDMap.Add(motiInfoUI[i].deviceID, i);
            }
        }
    }

    public void Open(SYVEVOController mxCtrl)
    {
        if (!bInitialized)
            InitializeInfo();
        // With no root or no controller, the call returns before currentSYVEVOController is
        // replaced, so the panel keeps showing whatever it had.
        if (rootGO == null || mxCtrl == null)
            return;

        int iChannelID = mxCtrl.GetChannelID();
        currentChannelText.text = iChannelID.ToString();
        currentSYVEVOController = mxCtrl;
        rootGO.SetActive(true);
        {
            // The battery byte is a percentage, and 101 means charging. Dividing by 100 and
            // clamping makes 45 fill 0.45 of the bar, while 101 fills it completely.
            byte transponderBattery = mxCtrl.GetTransponderBattery();
            float transponderBatteryFloat = Mathf.Clamp01(transponderBattery / 100.0f);
            syvevoTransponderBatteryBar.fillAmount = transponderBatteryFloat;
            if (transponderBattery == 101)
            {
                syvevoTransponderBatteryText.text = "charging...";
            }
            else
            {
                syvevoTransponderBatteryText.text = transponderBattery.ToString() + "%";
            }
        }

        // Asks the native layer to check the device, with the manager's static handler as the
        // callback. The fields below are then cleared and refilled at once from what the
        // controller already holds.
        MOXICFunction.MxCCheckDevice(mxCtrl.GetSyvevoID(), SYVEVOManager.SYVEVOCheckDeviceResponse);

        // Buttons and texts are reset on every Open so that values from a previously shown
        // controller don't linger when the new controller's records are incomplete.
        syvevoUpperSuitUpdateBtn.gameObject.SetActive(false);
        syvevoLowerSuitUpdateBtn.gameObject.SetActive(false);
        syvevoTransponderFWUpdateBtn.gameObject.SetActive(false);
        syvevoTransponderBTUpdateBtn.gameObject.SetActive(false);

        syvevoUpperSuitFWVersion.text = "";
        syvevoUpperSuitName.text = "";
        syvevoLowerSuitFWVersion.text = "";
        syvevoLowerSuitName.text = "";
        syvevoTransponderBTVersion.text = "";
        syvevoTransponderFWVersion.text = "";

        downloadedUpperSuitVersion.text = "";
        downloadedLowerSuitVersion.text = "";
        downloadedTransponderVersion.text = "";
        downloadedTransponderBTVersion.text = "";

        refreshSYVEVOInfo();
        refreshMOTIInfo();
    }

    /// <summary>
    /// Returns the second field of the first hub record that has at least three fields, so
    /// "1,IR23071,B12" gives "IR23071". Returns an empty string when there is no controller or no
    /// such record.
    /// </summary>
    string getHubPID()
    {
        if (currentSYVEVOController == null)
            return "";
        int iDeivceCount = 0;
        string[] subsplits = null;
        string[] splits = currentSYVEVOController.GetHubVersion().Split(";");
        if(splits != null)
        {
            iDeivceCount = splits.Length;
            for(int i=0;i< iDeivceCount; ++i)
            {
                subsplits = splits[i].Split(",");
                if (subsplits != null && subsplits.Length > 2)
                    return subsplits[1];
            }
        }

        return "";
    }
    string getTransponderPID()
    {
        if (currentSYVEVOController == null)
            return "";
        return SYVEVOUtil.PID_TRANSPONDER;
    }

    /// <summary>
    /// Takes the text after the first 'B' as the version number, so "V1B23" gives 23. With no 'B',
    /// it returns false and intVer stays -1. If the text after the 'B' is not a number, TryParse
    /// sets intVer to 0 and returns false, so callers checking &gt; -1 still compare it.
    /// </summary>
    bool parseFWVer(string strVer, out int intVer)
    {
        string[] vers = strVer.Split("B");
        intVer = -1;
        if (vers.Length < 2)
            return false;
        return int.TryParse(vers[1], out intVer);
    }

    /// <summary>
    /// Set when a hub or transponder record has too few fields, so the next timed Update calls
    /// refreshSYVEVOInfo again.
    /// </summary>
    bool bNeedRefreshSYVEVO = false;
    void refreshSYVEVOInfo()
    {
        if (currentSYVEVOController == null)
            return;
        // Cleared before parsing; any short record below sets it again. An empty hub string splits
        // into one empty record, which counts as incomplete.
        bNeedRefreshSYVEVO = false;
        string hubVer = currentSYVEVOController.GetHubVersion();
        string transponderVer = currentSYVEVOController.GetTransponderVersion();

        int iDeivceCount = 0;
        string[] subsplits = null;
        string[] splits = hubVer.Split(";");
        if (splits != null)
        {
            iDeivceCount = splits.Length;
            for (int i = 0; i < iDeivceCount; ++i)
            {
                subsplits = splits[i].Split(",");
                if (subsplits != null)
                {
                    if (subsplits.Length > 2)
                    {
                        // In each hub record, field 0 is the suit position (1 is upper, any other
                        // number is lower), field 1 is the product ID and field 2 is the installed
                        // firmware.
                        string pn = SYVEVOUtil.GetProductName(subsplits[1]);
                        int devicePos = 1;
                        // A record whose position is not an integer is skipped without scheduling
                        // a retry.
                        if ( int.TryParse(subsplits[0], out devicePos))
                        {
                            // This is the latest downloaded firmware for this hub's product ID. A
                            // target without a 'B' stays -1 and never counts as newer.
                            string targetFWVersion = MOXIFWUpdateManager.GetLatestVersion(subsplits[1]);

                            int iTargetFWVersion = -1;
                            int iCurrentFWVersion = -1;
                            bool bUpdateFWVersion = false;
                            parseFWVer(targetFWVersion, out iTargetFWVersion);

                            if (devicePos == 1)
                            {
                                this.downloadedUpperSuitVersion.text = targetFWVersion;
                                this.syvevoUpperSuitFWVersion.text = subsplits[2];
                                this.syvevoUpperSuitName.text = pn;

                                string currentFW = subsplits[2];
                                parseFWVer(currentFW, out iCurrentFWVersion);
                                // A newer target shows the button only if the installed version
                                // parsed. For example, installed "B12" and target "B15" give 15 >
                                // 12, so the button is shown.
                                if (iCurrentFWVersion>-1)
                                {
                                    bUpdateFWVersion = iTargetFWVersion > iCurrentFWVersion;

                                }
                                if (bUpdateFWVersion ||bTestingUpdateFW)
                                    syvevoUpperSuitUpdateBtn.gameObject.SetActive(true);
                            }
                            else
                            {
                                // Every position other than 1 writes these lower-suit fields, so a
                                // later record overwrites an earlier one.
                                this.downloadedLowerSuitVersion.text = targetFWVersion;
                                this.syvevoLowerSuitFWVersion.text = subsplits[2];
                                this.syvevoLowerSuitName.text = pn;

                                string currentFW = subsplits[2];
                                parseFWVer(currentFW, out iCurrentFWVersion);
                                if (iCurrentFWVersion > -1)
                                {
                                    bUpdateFWVersion = iTargetFWVersion > iCurrentFWVersion;

                                }
                                if (bUpdateFWVersion || bTestingUpdateFW)
                                    syvevoLowerSuitUpdateBtn.gameObject.SetActive(true);
                            }
                        }
                    }
                    else
                    {
                        // A record with fewer than three fields is treated as not yet reported,
                        // and the whole refresh is retried on the next tick.
                        bNeedRefreshSYVEVO = true;
                    }
                }
            }
        }

        // The transponder string is a single record: field 1 is its firmware and field 2 its
        // Bluetooth firmware. Field 0 is not read.
        splits = transponderVer.Split(",");
        if (splits!=null)
        {
            if (splits.Length > 2)
            {
                this.syvevoTransponderFWVersion.text = splits[1];
                this.syvevoTransponderBTVersion.text = splits[2];

                // The downloaded transponder entry holds two versions, firmware then Bluetooth,
                // separated by a comma. Each is compared with its installed counterpart using the
                // same rule as the suits.
                string[] subsplits1 = MOXIFWUpdateManager.GetLatestVersion(SYVEVOUtil.PID_TRANSPONDER).Split(",");
                if (subsplits1!=null)
                {
                    if (subsplits1.Length>=2)
                    {
                        this.downloadedTransponderVersion.text = subsplits1[0];
                        this.downloadedTransponderBTVersion.text = subsplits1[1];

                        int iTargetFWVersion = -1;
                        int iCurrentFWVersion = -1;
                        bool bUpdateFWVersion = false;
                        parseFWVer(subsplits1[0], out iTargetFWVersion);

                        
                        string currentFW = splits[1];
                        parseFWVer(currentFW, out iCurrentFWVersion);
                        if (iCurrentFWVersion > -1)
                        {
                            bUpdateFWVersion = iTargetFWVersion > iCurrentFWVersion;

                        }
                        if (bUpdateFWVersion || bTestingUpdateFW)
                            syvevoTransponderFWUpdateBtn.gameObject.SetActive(true);

                        // All three values are reset so that results from the firmware comparison
                        // cannot carry over into the Bluetooth comparison.
                        iTargetFWVersion = -1;
                        iCurrentFWVersion = -1;
                        parseFWVer(subsplits1[1], out iTargetFWVersion);


                        currentFW = splits[2];
                        parseFWVer(currentFW, out iCurrentFWVersion);
                        bUpdateFWVersion = false;
                        if (iCurrentFWVersion > -1)
                        {
                            bUpdateFWVersion = iTargetFWVersion > iCurrentFWVersion;

                        }
                        if (bUpdateFWVersion || bTestingUpdateFW)
                            syvevoTransponderBTUpdateBtn.gameObject.SetActive(true);
                    }
                        
                }

            }
            else
            {
                // When the transponder record is too short, its texts are cleared, its two buttons
                // are hidden and a retry is scheduled. The suit fields are left as they are.
                this.syvevoTransponderBTVersion.text = "";
                this.syvevoTransponderFWVersion.text = "";
                this.downloadedTransponderVersion.text = "";
                this.downloadedTransponderBTVersion.text = "";
                bNeedRefreshSYVEVO = true;

                syvevoTransponderFWUpdateBtn.gameObject.SetActive(false);
                syvevoTransponderBTUpdateBtn.gameObject.SetActive(false);
            }
        }

    }

    /// <summary>
    /// With no controller, or an empty MOTi version string, every row is hidden. Otherwise each
    /// mapped row is shown only while its device is connected, and its battery and version are
    /// filled in.
    /// </summary>
    void refreshMOTIInfo()
    {
        int count = 0;
        if (motiInfoUI != null)
            count = motiInfoUI.Count;

        int index = 0;

        if (currentSYVEVOController==null)
        {
            index = 0;
            for (; index < count; index++)
            {
                motiInfoUI[index].uiRoot.SetActive(false);
            }
            return;
        }

        bool isS100Plus = false;
        string pid = getHubPID();
        // On an S100+ hub only the HEAD row is updated. The other rows are skipped and keep their
        // current active state.
        if (pid != null && pid.Equals(SYVEVOUtil.PID_S100Plus, System.StringComparison.OrdinalIgnoreCase))
            isS100Plus = true;

        // This ID identifies the controller in the native connection and battery queries below.
        uint maxiID = currentSYVEVOController.GetSyvevoID();
        if(motiUIIDMap!=null && motiUIIDMap.Count>0)
        {
            string mtisVer = currentSYVEVOController.GetMOTiVersion();
            if (mtisVer.Length > 0)
            {
                
                motiFirmwareVerMap.Clear();
                
            }
            else
            {
                index = 0;
                for (; index < count; index++)
                {
                    motiInfoUI[index].uiRoot.SetActive(false);
                }
                return;
            }
            // Each record is "id,?,version". Only IDs from eDeviceID.HEAD to BACK_B inclusive are
            // kept, and records with fewer than three fields or a non-numeric ID are ignored.
            string[] mtiVers = mtisVer.Split(";");
            foreach (string mtiSplit in mtiVers)
            {
                string[] mtiSplits = mtiSplit.Split(",");
                if (mtiSplits.Length >= 3)
                {
                    int deviceID = -1;
                    if(int.TryParse(mtiSplits[0],out deviceID))
                    {
                        if (deviceID >=(int)eDeviceID.HEAD && deviceID <= (int)eDeviceID.BACK_B)
                        {
                            motiFirmwareVerMap.Add((eDeviceID)deviceID, mtiSplits[2]);
                        }
                    }
                    
                }
            }

            eDeviceID deviceKey;
            bool bIsConnected = false;
            foreach (var deviceData in motiUIIDMap)
            {
                deviceKey = deviceData.Key;
                index = deviceData.Value;
                // The map is built from the list, but this guard keeps a stale index from reaching
                // the list.
                if (index < 0 || index >= count)
                    continue;
                if (isS100Plus)
                {
                    if (deviceKey != eDeviceID.HEAD)
                        continue;
                }
                bIsConnected = MOXICFunction.MxCIsDeviceConnected(maxiID, (int)deviceKey);
                motiInfoUI[index].uiRoot.SetActive(bIsConnected);
                if(bIsConnected)
                {
                    byte battery = MOXICFunction.MxCGetMOTiBattery(maxiID, (int)deviceKey);
                    // Uses the same battery convention as the transponder: 101 means charging and
                    // the bar is clamped to full.
                    if (battery == 101)
                    {
                        motiInfoUI[index].batteryText.text = "charging...";
                    }
                    else
                    {
                        motiInfoUI[index].batteryText.text = battery.ToString() + "%";
                    }
                    motiInfoUI[index].batteryBar.fillAmount = Mathf.Clamp01(battery / 100.0f);

                    string fwVer = "";
                    // If no version was reported for this device, the row's version text is left
                    // unchanged.
                    if(motiFirmwareVerMap.TryGetValue(deviceKey,out fwVer))
                    {
                        if(motiInfoUI[index].version!=null)
                        {
                            motiInfoUI[index].version.text = fwVer;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// fTime collects frame time until it reaches fRefreshTime. The refresh then runs on the next
    /// frame and the timer restarts at zero, giving roughly one refresh per second.
    /// </summary>
    float fRefreshTime = 1.0f;
    float fTime = 0.0f;
    private void Update()
    {
        if (currentSYVEVOController == null)
            return;
        if(fTime<fRefreshTime)
        {
            fTime += Time.deltaTime;
            return;
        }
        fTime = 0.0f;
        {
            byte transponderBattery = currentSYVEVOController.GetTransponderBattery();
            float transponderBatteryFloat = Mathf.Clamp01(transponderBattery / 100.0f);
            syvevoTransponderBatteryBar.fillAmount = transponderBatteryFloat;
            if (transponderBattery == 101)
            {
                syvevoTransponderBatteryText.text = "charging...";
            }
            else
            {
                syvevoTransponderBatteryText.text = transponderBattery.ToString() + "%";
            }
        }

        refreshMOTIInfo();

        if (bNeedRefreshSYVEVO)
        {
            refreshSYVEVOInfo();
        }
    }
    public void Close()
    {
        // Clearing the controller stops Update polling and makes the refresh methods return early.
        // This happens even when rootGO is missing.
        currentSYVEVOController = null;
        if (rootGO == null)
            return;
        rootGO.SetActive(false);
    }

    public void OnClickClosePanel()
    {
        Close();
    }

    public void OnClickUpdateUpperSuitFW()
    {
        // The suit firmware is chosen by the hub's product ID. Both suit buttons send the same hub
        // PID and differ only in the update type.
        string hubType = getHubPID();
        Debug.Log("OnClickUpdateUpperSuitFW " + hubType);
        MOXIUIManager.instance.OpenFWUpdatePanel(currentSYVEVOController, MOXIFWUpdatePanel.eFWUpdateType.MOCAP_SUIT_UPPER, hubType);
    }

    public void OnClickUpdateLowerSuitFW()
    {
        string hubType = getHubPID();
        Debug.Log("OnClickUpdateLowerSuitFW " + hubType);
        MOXIUIManager.instance.OpenFWUpdatePanel(currentSYVEVOController, MOXIFWUpdatePanel.eFWUpdateType.MOCAP_SUIT_LOWER, hubType);
    }

    public void OnClickUpdateTransponderFW()
    {
        // This is the fixed transponder ID, or an empty string once the panel has been closed.
        string transponderPID = getTransponderPID();
        Debug.Log("OnClickUpdateTransponderFW " + transponderPID);
        MOXIUIManager.instance.OpenFWUpdatePanel(currentSYVEVOController, MOXIFWUpdatePanel.eFWUpdateType.TRANSPONDER_USB, transponderPID);
    }

    public void OnClickUpdateTransponderBTFW()
    {
        Debug.Log("OnClickUpdateTransponderBTFW");
        // The Bluetooth update is opened with an empty product ID.
        MOXIUIManager.instance.OpenFWUpdatePanel(currentSYVEVOController, MOXIFWUpdatePanel.eFWUpdateType.TRANSPONDER_BT, "");
    }


}
