/*
 * Loads settings from INI-style text files in StreamingAssets into static fields and uses them to
 * mark avatar bones a controller should stop updating. Setup reads the global file, and
 * SetupPlayers then reads one file per player up to maximumPlayer, so Setup must run first for a
 * configured player count to apply. SetupPlayersDisableBones applies the per-player rules to a
 * controller whose channel matches, and does nothing until SetupPlayers has filled
 * playersControlConfig. Both readers skip blank lines, lines starting with '#', ';' or '[', and
 * any line that does not split into exactly one key and one value at '='.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using SYVEVO;

public class SYVEVOConfig
{
    public const string CFG_MAX_PLAYERS = "maxPlayers";
    public const string CFG_T2P_TCPPORT = "Transponder-Player-TCP-PORT";
    public const string CFG_SHOW_FPS = "showFPS";
    public const string CFG_SHOW_FOOT_CONSTRAINT = "showFootConstraint";
    public const string CFG_FOOT_CONSTRAINT = "enableFootConstraint";
    public const string CFG_FULL_RAWDATA = "enableFullRawData";
    public const string CFG_URDF_LOADER = "enableURDFLoader";
    public const string CFG_FLOOR_CONTACT = "enableFloorContact";
    public const string CFG_PLAY_FILE = "playFile";

    /// <summary>
    /// Defaults that stay in effect for every key absent from SYVEVOConfig.ini or whose value fails
    /// to parse.
    /// </summary>
    public static int maximumPlayer = 4;
    public static int t2p_tcpPort = 6000;
    public static bool bShowFPS = false;
    public static bool bShowFootConstraint = false;
    public static bool bEnableFootConstraint = false;
    public static bool bEnableFullRawData = false;
    public static bool bEnableURDFLoader = false;
    public static bool bEnableFloorContact = true;
    // Motion file that channel -1 (file playback) controllers play; a relative name is under StreamingAssets.
    public static string PLAY_FILE_PATH = Path.Combine(Application.streamingAssetsPath, "SYVEVOPlayback.txt");

    /// <summary>
    /// Two device IDs bounding a stretch of the skeleton; SetupPlayersDisableBones disables the
    /// avatar bones on the parent chain between the bones the two devices sit on.
    /// </summary>
    public class SYVEVODevicePair
    {
        public eDeviceID startID;
        public eDeviceID endID;
    }

    /// <summary>
    /// One per readable SYVEVO_P&lt;n&gt;.ini file; iChannel picks the controllers it applies to
    /// and stays 0 when the file has no valid channelID.
    /// </summary>
    public class SYVEVOPlayerControlConfig
    {
        public int iChannel;
        public List<SYVEVODevicePair> controlDevices;
        public List<string> disableBones;
    }

    /// <summary>
    /// Null until SetupPlayers runs. Entries follow the order of the files that were read, so an
    /// index here is not a player number once a file is missing.
    /// </summary>
    public static List<SYVEVOPlayerControlConfig> playersControlConfig = null;

    public const string CGG_PLAYER_CHANNEL_ID = "channelID";
    public const string CFG_PLAYER_DISABLE_PARTS = "disableUpdateParts";
    public const string CFG_PLAYER_DISABLE_BONES = "disableUpdateBones";


    /// <summary>
    /// A missing or unreadable file logs a warning and leaves every default. Keys match
    /// case-insensitively, and a key repeated later in the file overwrites the earlier value.
    /// </summary>
    public static void Setup()
    {
        string path = Application.streamingAssetsPath + "/" + "SYVEVOConfig.ini";
        string[] lines = null;
        try
        {
            lines = File.ReadAllLines(path);
        }
        catch (Exception e)
        {
            Debug.LogWarning("read config file failed: " + e.Message);
            return;
        }

        if ((lines == null) || (lines.Length == 0))
            return;

        string sLine = "";
        string sKey = "";
        string sValue = "";

        int iMaxCount = lines.Length;
        for (int i = 0; i < iMaxCount; i++)
        {
            sLine = lines[i];

            if ((sLine == "") || (sLine.Length<= 0))
                continue;

            sLine = sLine.Trim();
            if (sLine.Length <= 0)
                continue;

            if ((sLine[0] == '#') || (sLine[0] == ';') || (sLine[0] == '['))
                continue;

            // A value containing '=' gives more than two parts, so the whole line is ignored.
            string[] sData = sLine.Split('=');
            if (sData.Length != 2)
                continue;

            sKey = sData[0].Trim();
            sValue = sData[1].Trim();

            if (sKey.Equals(CFG_MAX_PLAYERS, StringComparison.OrdinalIgnoreCase))
            {
                int iValue;
                if (int.TryParse(sValue, out iValue))
                {
                    maximumPlayer = iValue;
                }
            }
            else if (sKey.Equals(CFG_T2P_TCPPORT, StringComparison.OrdinalIgnoreCase))
            {
                int iValue;
                if (int.TryParse(sValue, out iValue))
                {
                    t2p_tcpPort = iValue;
                }
            }
            else if (sKey.Equals(CFG_SHOW_FPS, StringComparison.OrdinalIgnoreCase))
            {
                // Only "On" or "True", in any case, turn a flag on; any other value, a typo
                // included, turns it off.
                if (sValue.Equals("On", StringComparison.OrdinalIgnoreCase) || sValue.Equals("True", StringComparison.OrdinalIgnoreCase))
                {
                    bShowFPS = true;
                }
                else
                    bShowFPS = false;

            }
            else if (sKey.Equals(CFG_SHOW_FOOT_CONSTRAINT, StringComparison.OrdinalIgnoreCase))
            {
                if (sValue.Equals("On", StringComparison.OrdinalIgnoreCase) || sValue.Equals("True", StringComparison.OrdinalIgnoreCase))
                {
                    bShowFootConstraint = true;
                }
                else
                    bShowFootConstraint = false;

            }
            else if (sKey.Equals(CFG_FOOT_CONSTRAINT, StringComparison.OrdinalIgnoreCase))
            {

                if (sValue.Equals("On", StringComparison.OrdinalIgnoreCase) || sValue.Equals("True", StringComparison.OrdinalIgnoreCase))
                {
                    bEnableFootConstraint = true;
                }
                else
                    bEnableFootConstraint = false;

            }
            else if (sKey.Equals(CFG_FULL_RAWDATA, StringComparison.OrdinalIgnoreCase))
            {

                if (sValue.Equals("On", StringComparison.OrdinalIgnoreCase) || sValue.Equals("True", StringComparison.OrdinalIgnoreCase))
                {
                    bEnableFullRawData = true;
                }
                else
                    bEnableFullRawData = false;

            }
            else if (sKey.Equals(CFG_URDF_LOADER, StringComparison.OrdinalIgnoreCase))
            {
                if (sValue.Equals("On", StringComparison.OrdinalIgnoreCase) || sValue.Equals("True", StringComparison.OrdinalIgnoreCase))
                {
                    bEnableURDFLoader = true;
                }
                else
                    bEnableURDFLoader = false;

            }
            else if (sKey.Equals(CFG_FLOOR_CONTACT, StringComparison.OrdinalIgnoreCase))
            {
                // Unlike the other flags this one defaults to true and is only switched off by
                // "Off" or "False"; any other value leaves it as it was.
                if (sValue.Equals("Off", StringComparison.OrdinalIgnoreCase) || sValue.Equals("False", StringComparison.OrdinalIgnoreCase))
                {
                    bEnableFloorContact = false;
                }
            }
            else if (sKey.Equals(CFG_PLAY_FILE, StringComparison.OrdinalIgnoreCase))
            {
                // Path.Combine returns sValue itself when it is an absolute path, so both relative
                // and absolute names work.
                PLAY_FILE_PATH = Path.Combine(Application.streamingAssetsPath, sValue);
            }
        }
    }

    /// <summary>
    /// Extracts comma pairs from bracketed groups. For example "(A, B) (C,D" gives (A,B) and (C,D):
    /// text outside brackets is skipped, and an unclosed last group runs to the end. Groups without
    /// exactly one comma, such as "(A)" or "(A,B,C)", are dropped.
    /// </summary>
    private static List<(string, string)> ParseTuples(string s, char leftBracket = '(', char rightBracket = ')')
    {
        List<(string, string)> list = new List<(string, string)>();

        int index = 0;
        while (index < s.Length)
        {
            // 找到左括弧的位置
            int start = s.IndexOf(leftBracket, index);
            if (start == -1) break; // 沒有更多的括號對

            // 找到右括弧的位置
            int end = s.IndexOf(rightBracket, start);
            string tuple;
            if (end == -1)
            {
                // 如果沒有右括弧，將剩餘的字符串作為元組
                tuple = s.Substring(start + 1);
                index = s.Length;
            }
            else
            {
                // 取出兩個括號之間的部分
                tuple = s.Substring(start + 1, end - start - 1);
                index = end + 1;
            }

            // 解析出逗號分隔的兩個字符串
            var values = tuple.Split(',');
            if (values.Length == 2)
            {
                // 添加到列表中
                list.Add((values[0].Trim(), values[1].Trim()));
            }
        }

        return list;
    }

    /// <summary>
    /// Rebuilds the disabled set of ctrl from each config entry whose channel equals the
    /// controller's channel. Names in disableBones are matched against avatar bone transform names
    /// and passed to AddDisableAvatarBone. Device pairs instead set bUpdate false directly on each
    /// avatar bone along the path between the two device bones.
    /// </summary>
    public static void SetupPlayersDisableBones(SYVEVOController ctrl)
    {
        if (playersControlConfig == null)
            return;

        if (ctrl == null)
            return;
        // first , clear disable bones...
        ctrl.ClearDisableAvatarBone();

        // next disable default with playerControlConfig
        List<cAvatarBone> lBones = ctrl.GetAvatarBones();
        if (lBones == null)
            return;

        // The bone walks below stop at this transform, so neither it nor anything above it is
        // visited.
        Transform trRoot = ctrl.mxAvatarBase;

        int iMaxPlayerCount = playersControlConfig.Count;
        // Several entries may share a channel; the rules of each are applied in list order.
        for (int j=0;j< iMaxPlayerCount; j++)
        {
            if (playersControlConfig[j].iChannel != ctrl.GetChannelID())
                continue;

            if (playersControlConfig[j].disableBones != null)
            {
                int iMaxData = playersControlConfig[j].disableBones.Count;
                for (int i = 0; i < iMaxData; i++)
                {
                    string sBone = playersControlConfig[j].disableBones[i];
                    cAvatarBone pBone = lBones.Find(item => item.trBone.name == sBone);
                    if (pBone != null)
                    {
                        ctrl.AddDisableAvatarBone(pBone);
                    }
                }
            }

            if (playersControlConfig[j].controlDevices != null)
            {
                int iMaxDeivces = playersControlConfig[j].controlDevices.Count;
                for (int i = 0; i < iMaxDeivces; i++)
                {
                    SYVEVODevicePair pPair = playersControlConfig[j].controlDevices[i];
                    cDeviceBone pDeviceBones1 = ctrl.FindDeviceBone(pPair.startID);
                    if (pDeviceBones1 == null)
                        continue;
                    cDeviceBone pDeviceBones2 = ctrl.FindDeviceBone(pPair.endID);
                    if (pDeviceBones2 == null)
                        continue;

                    // An avatar bone is found only when its transform is the very transform the
                    // device is attached to.
                    cAvatarBone pFirst = lBones.Find(item => item.trBone == pDeviceBones1.bone);
                    cAvatarBone pSecond = lBones.Find(item => item.trBone == pDeviceBones2.bone);
                    Transform trStart = null;
                    Transform trEnd = null;

                    // Only one side maps to an avatar bone. A lone first bone is disabled by
                    // itself, while a lone second bone starts a walk up towards lBones[0].
                    if ((pFirst == null) || (pSecond == null))
                    {
                        // just single bone from dif
                        if (pFirst != null)
                        {
                            pFirst.bUpdate = false;
                            continue;
                        }

                        if (pSecond != null)
                        {
                            pSecond.bUpdate = false;
                            trStart = pSecond.trBone;
                        }
                    }
                    else
                    {
                        // case first is parents bone            
                        if (pFirst == pSecond)
                        {
                            pFirst.bUpdate = false;
                            continue;
                        }
                        // Second is tried as the lower end first; the check below swaps the two
                        // when first is the descendant.
                        trStart = pSecond.trBone;
                        trEnd = pFirst.trBone;
                    }

                    if (trStart == null)
                        continue;

                    if (trEnd == null)
                        trEnd = lBones[0].trBone;

                    // Two passes. The first tests whether trEnd is trStart or one of its ancestors
                    // below trRoot; if not, start and end swap and the second pass tests the other
                    // way. When neither is an ancestor of the other, as with bones on two
                    // different limbs, the pair is skipped.
                    Transform trP = null;
                    bool bLeft = false;
                    int iCheck = 0;
                    while (iCheck < 2)
                    {
                        trP = trStart;
                        while (((trP != null) && (trP != trRoot)))
                        {
                            if (trP == trEnd)
                            {
                                bLeft = true;
                                break;
                            }
                            trP = trP.parent;
                        }
                        if (bLeft)
                        {
                            break;
                        }
                        iCheck++; // switch

                        Transform trTemp = trStart;
                        trStart = trEnd;
                        trEnd = trTemp;
                    }

                    if (!bLeft)
                        continue;


                    // Example with Hips > Spine > Chest > Neck: first at Neck and second at Spine
                    // give trStart Spine and trEnd Neck. The first pass fails, and the swap makes
                    // trStart Neck and trEnd Spine. This walk then disables Neck, Chest and Spine,
                    // leaving Hips updating. Transforms with no avatar bone entry are still walked
                    // through, only not disabled.
                    cAvatarBone pFind = null;
                    trP = trStart;
                    while (((trP != null) && (trP != trRoot)))
                    {
                        pFind = lBones.Find(item => item.trBone == trP);
                        if (pFind != null)
                            pFind.bUpdate = false;

                        trP = trP.parent;
                        if (trP == trEnd)
                        {
                            pFind = lBones.Find(item => item.trBone == trP);
                            if (pFind == null)
                                break;
                            pFind.bUpdate = false;
                            break;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reads SYVEVO_P0.ini up to SYVEVO_P&lt;maximumPlayer-1&gt;.ini, so P0 to P3 with the default
    /// of 4, skipping files that are unreadable or empty. The list is cleared first, so a second
    /// call replaces every entry.
    /// </summary>
    public static void SetupPlayers()
    {
        Debug.Log("SetupPlayers");

        string sFile = "";
        string[] lines = null;
        string sLine = "";
        string sKey = "";
        string sValue = "";

        int iPlayerCount = maximumPlayer;
        if (playersControlConfig == null)
            playersControlConfig = new List<SYVEVOPlayerControlConfig>();
        else
            playersControlConfig.Clear();

        for (int iP = 0; iP < iPlayerCount; iP++)
        {
            sFile = Application.streamingAssetsPath + "/" + "SYVEVO_P"+iP.ToString() + ".ini";
            lines = null;
            try
            {
                lines = File.ReadAllLines(sFile);
            }
            catch (Exception)
            {
                continue;
            }

            if ((lines == null) || (lines.Length == 0))
                continue;


            sLine = "";
            sKey = "";
            sValue = "";

            int iMaxCount = lines.Length;
            SYVEVOPlayerControlConfig pC = new SYVEVOPlayerControlConfig();
            pC.controlDevices = null;
            // Added before parsing, so a file whose lines are all ignored still yields an entry
            // with channel 0 and no rules.
            playersControlConfig.Add(pC);
            for (int i = 0; i < iMaxCount; i++)
            {
                sLine = lines[i];

                Debug.Log("sLine  " + sLine);

                if ((sLine == "") || (sLine.Length <= 0))
                    continue;

                sLine = sLine.Trim();
                if (sLine.Length <= 0)
                    continue;

                if ((sLine[0] == '#') || (sLine[0] == ';') || (sLine[0] == '['))
                    continue;

                string[] sData = sLine.Split('=');
                if (sData.Length != 2)
                    continue;

                sKey = sData[0].Trim();
                sValue = sData[1].Trim();

                Debug.Log("sValue  " + sValue);


                // A non-numeric value leaves the channel as it was.
                if (sKey.Equals(CGG_PLAYER_CHANNEL_ID, StringComparison.OrdinalIgnoreCase))
                {
                    Debug.Log("sValueAAA  " + sValue);
                    int iValue;
                    if (int.TryParse(sValue, out iValue))
                    {
                        pC.iChannel = iValue;
                    }
                    continue;
                }
                else
                if (sKey.Equals(CFG_PLAYER_DISABLE_PARTS, StringComparison.OrdinalIgnoreCase))
                {
                    // A pair is kept only when both names, with spaces changed to underscores,
                    // parse as eDeviceID (case-sensitive) and neither is None. Repeated
                    // disableUpdateParts lines add to the same list.
                    List<(string, string)> pDisables = ParseTuples(sValue, '(', ')');
                    Debug.Log("sValue  " + sValue);
                    Debug.Log("pDisables  " + pDisables.Count.ToString());

                    eDeviceID eStart, eEnd;

                    if (pDisables != null)
                    {
                        if (pDisables.Count > 0)
                        {
                            int iMaxCon = pDisables.Count;
                            for (int iControlIndex = 0; iControlIndex < iMaxCon; iControlIndex++)
                            {
                                string sItem = pDisables[iControlIndex].Item1;

                                Debug.Log("pDisablesItem1  " + sItem);

                                eDeviceID eId;
                                if (Enum.TryParse<eDeviceID>(sItem.Replace(' ', '_'), out eId))
                                {
                                    eStart = eId;
                                    sItem = pDisables[iControlIndex].Item2;
                                    if (Enum.TryParse<eDeviceID>(sItem.Replace(' ', '_'), out eId))
                                    {
                                        eEnd = eId;
                                        if ((eStart != eDeviceID.None) && (eEnd != eDeviceID.None))
                                        {
                                            if (pC.controlDevices == null)
                                                pC.controlDevices = new List<SYVEVODevicePair>();

                                            SYVEVODevicePair pDevicePair = new SYVEVODevicePair();
                                            pDevicePair.startID = eStart;
                                            pDevicePair.endID = eEnd;
                                            pC.controlDevices.Add(pDevicePair);
                                            Debug.Log("Add device pair " + eStart.ToString() + ":" + eEnd.ToString());
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                if (sKey.Equals(CFG_PLAYER_DISABLE_BONES, StringComparison.OrdinalIgnoreCase))
                {

                    // A new list for each such line, so a later disableUpdateBones line replaces
                    // an earlier one. Names are trimmed, but empty ones, as from a trailing comma,
                    // are still added.
                    pC.disableBones = new List<string>();
                    string[] sBones = sValue.Split(',');
                    int iMaxBone = sBones.Length;
                    for (int j = 0; j < iMaxBone; j++)
                    {
                        string sBone = sBones[j].Trim();
                        pC.disableBones.Add(sBone);
                        Debug.Log("add disable : " + sBone);
                    }
                }
            }
        }
    }
}
