/*
 * Fetches the latest firmware version for a fixed set of device model strings when the component
 * starts, and caches each result in a static dictionary. For models on the download list it also
 * stores the firmware bytes in a tmp folder under persistent data. Each model string is split at
 * "@" into the model and batch parts of the request URL. A saved file is named by an HMAC-SHA256
 * of the version text keyed by the model string, so a file whose name is already present is not
 * fetched again. GetLatestVersion and GetDfuFilePath only read the cache, so they return empty or
 * null until Start's requests have finished.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using System.Security.Cryptography;
using System;

public class MOXIFWUpdateManager : MonoBehaviour
{
    
    //Device
    private const string V100 = "IC18121@BMX";
    private const string S100 = "IR23071@ST";
    private const string TRANSPONDER_USB = "IR23072@ST";
    private const string TRANSPONDER_BT = "IR23072@default";
    private const string MOTI_V1_BMX = "HR19011@BMX1";
    private const string MOTI_V1_ST = "HR19011@ST01";
    private const string MOTI_V2_ST = "MR23121@ST02";
    //Device Project
    private const string V100R = "IC18121-02@ST";
    private const string S100Plus = "MR25091@ST";
    /// <summary>
    /// Models whose firmware file is downloaded and saved; TRANSPONDER_BT and the MOTI_ models only
    /// have their version recorded.
    /// </summary>
    private static readonly List<string> NeedDownloadUpdateFileList = new List<string>() {
        V100,
        S100,
        TRANSPONDER_USB,
        V100R,
        S100Plus,
    };
    /// <summary>
    /// Keyed by the full model string and static, so every instance of this component shares one
    /// cache.
    /// </summary>
    private static readonly Dictionary<string, string> DeviceLatestVersion = new();
    private const string DALNETRO_BASE_URL = "https://firmware-dfu.example/api";
    

    /// <summary>
    /// Each call starts its own coroutine, so the requests run side by side and finish in any
    /// order.
    /// </summary>
    void Start()
    {
        GetVersionAndDownload(V100);
        GetVersionAndDownload(S100);
        GetVersionAndDownload(TRANSPONDER_USB);
        GetVersionAndDownload(TRANSPONDER_BT);
        GetVersionAndDownload(MOTI_V1_BMX);
        GetVersionAndDownload(MOTI_V1_ST);
        GetVersionAndDownload(MOTI_V2_ST);

        GetVersionAndDownload(V100R);
        GetVersionAndDownload(S100Plus);
    }

    /// <summary>
    /// A model gets at most three rounds (retry 0, 1, 2). One counter rises on both a failed
    /// version request and a failed download, and a failed download restarts from the version
    /// request. For example, one version failure followed by one download failure leaves a single
    /// last round with retry 2.
    /// </summary>
    void GetVersionAndDownload(string deviceModelInfo, int retry = 0) {
        if (retry >= 3)
        {
            return;
        }
        StartCoroutine(Dalnetro_GetLatestVersion(deviceModelInfo, (v) =>{
            Debug.Log($"DFU Dalnetro_GetLatestVersion {deviceModelInfo} = {v}");
            // TryAdd keeps the first version stored for a model, so a round after a failed
            // download does not replace it.
            DeviceLatestVersion.TryAdd(deviceModelInfo, v);//add版本號
            if (NeedDownloadUpdateFileList.Contains(deviceModelInfo)) //判斷是否要下載
            {
                // The name depends only on the version text and model, so GetDfuFilePath can
                // rebuild it later from the cache.
                string fn = SHA256(v, deviceModelInfo);
                if (!CheckDfuFile(fn))
                {
                    //autoDFU
                    StartCoroutine(Dalnetro_DownloadLatestVersion(deviceModelInfo, (data) =>
                    {
                        Debug.Log($"DFU Dalnetro_DownloadLatestVersion {deviceModelInfo} = {data.Length}");
                        MakeDfuFile(fn, data);
                    },
                        () =>
                        {
                            retry++;
                            GetVersionAndDownload(deviceModelInfo, retry);
                        }
                        ));
                }
            }
        }, () =>
        {
            retry++;
            GetVersionAndDownload(deviceModelInfo, retry);
        }
        ));
    }

    /// <summary>
    /// For "IR23072" the USB and BT transponder versions are joined by a comma; other pids go
    /// through GetProjectCode. A missing cache entry throws KeyNotFoundException, which the catch
    /// turns into an empty string.
    /// </summary>
    public static string GetLatestVersion(string pid) {
        try
        {
            string result;
            if (pid == "IR23072")
            {
                result = DeviceLatestVersion[TRANSPONDER_USB] + "," + DeviceLatestVersion[TRANSPONDER_BT];
            }
            else
            {
                result = DeviceLatestVersion[GetProjectCode(pid)];
            }
            return result;
        }
        catch
        {
            Debug.Log("GetLatestVersion FAIL = " + pid);
            return "";
        }
    }
    /// <summary>
    /// Null for models not on the download list, for models with no cached version yet, and when no
    /// matching file exists.
    /// </summary>
    public static FileInfo GetDfuFilePath(string pid) {
        Debug.Log("GetDfuFilePath : " + pid);
        string projectCode = GetProjectCode(pid);
        if (!NeedDownloadUpdateFileList.Contains(projectCode)) return null;
        if (!DeviceLatestVersion.TryGetValue(projectCode, out string version)) return null;
        string fileName = SHA256(version, projectCode);
        if (CheckDfuFile(fileName)) {
            return new FileInfo($"{GetDfuFileFolder()}/{fileName}");
        }
        return null;
    }

    private static string GetDfuFileFolder() {
        string folderPath = Application.persistentDataPath + "/tmp";
        if (!Directory.Exists(folderPath)) Directory.CreateDirectory(folderPath);
        return folderPath;
    }

    /// <summary>
    /// Matches a substring of each full path, not the exact file name.
    /// </summary>
    private static bool CheckDfuFile(string fileName) {
        string[] fileEntries = Directory.GetFiles(GetDfuFileFolder());
        foreach (string filePath in fileEntries)
        {
            if (filePath.Contains(fileName)) {
                return true;
            }
        }
        return false;
    }

    void MakeDfuFile(string name, byte[] data) {

        string path = GetDfuFileFolder() + "/" + name;
        File.WriteAllBytes(path, data);
        Debug.Log("MakeDfuFile : " + path);
    }

    /// <summary>
    /// Computes an HMAC-SHA256 of data keyed by a, both UTF-8 encoded, as 64 lowercase hex digits;
    /// the Replace removes the dashes BitConverter puts between bytes.
    /// </summary>
    static string SHA256(string data, string a)
    {
        var enc = new System.Text.UTF8Encoding();
        var key = enc.GetBytes(a);
        var text = enc.GetBytes(data);
        using (var hmacsha256 = new HMACSHA256(key))
        {
            var hashMessage = hmacsha256.ComputeHash(text);
            return BitConverter.ToString(hashMessage).Replace("-", "").ToLower();
        }
    }

    /// <summary>
    /// For example "1812102" gives V100R; any other pid comes back unchanged, so a full model
    /// string passed in already matches its cache key.
    /// </summary>
    static string GetProjectCode(string pid)
    {
        string projectCode ;
        switch (pid)
        {
            case "IC-18121":
                projectCode = V100;
                break;
            case "IR23071":
                projectCode = S100;
                break;
            case "IR23072":
                projectCode = TRANSPONDER_USB;
                break;
            case "1812102":
                projectCode = V100R;
                break;
            case "MR25091":
                projectCode = S100Plus;
                break;
            default:
                projectCode = pid;
                break;
        }
        return projectCode;
    }

    static Dictionary<string, string> DalnetroHeaders { get { 
        Dictionary<string, string> headers = new();
        headers.Add("Content-Type", "application/json");
        return headers;
    } }

    /// <summary>
    /// The model string needs an "@", or db[1] throws. On success the whole response body text is
    /// passed on as the version, so the cache and the file name hash use that raw text.
    /// </summary>
    public static IEnumerator Dalnetro_GetLatestVersion(string deviceModelInfo, UnityAction <string> onSuccess, UnityAction onFail)
    {
        string[] db = deviceModelInfo.Split("@");
        string model = db[0];
        string batch_id = db[1];
        using var www = UnityWebRequest.Get(DALNETRO_BASE_URL + "/firmware/" + model + "/" + batch_id + "/latest");
        foreach (var h in DalnetroHeaders) {
            www.SetRequestHeader(h.Key, h.Value);
        }
        yield return www.SendWebRequest();
        if (www.result != UnityWebRequest.Result.Success)
        {
            onFail?.Invoke();
        }
        else
        {
            string jsonBody = www.downloadHandler.text;
            Debug.Log("Dalnetro_GetLatestVersion = " + jsonBody);
            onSuccess.Invoke(jsonBody);
        }
    }

    /// <summary>
    /// Same URL as the version request with "/download" appended; the raw response bytes go to
    /// onSuccess.
    /// </summary>
    public static IEnumerator Dalnetro_DownloadLatestVersion(string deviceModelInfo, UnityAction<byte[]> onSuccess, UnityAction onFail)
    {
        string[] db = deviceModelInfo.Split("@");
        string model = db[0];
        string batch_id = db[1];
        using var www = UnityWebRequest.Get(DALNETRO_BASE_URL + "/firmware/" + model + "/" + batch_id + "/latest/download");
        foreach (var h in DalnetroHeaders) {
            www.SetRequestHeader(h.Key, h.Value);
        }
        yield return www.SendWebRequest();
        if (www.result != UnityWebRequest.Result.Success)
        {
            Debug.Log("Dalnetro_DownloadLatestVersion = Fail");
            onFail?.Invoke();
        }
        else
        {                
            byte[] results = www.downloadHandler.data;
            Debug.Log("Dalnetro_DownloadLatestVersion SIZE = " + results.Length);
            onSuccess.Invoke(results);
        }
    }

}
