using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SYVEVO
{
    /// <summary>
    /// Records the motion of every controller with a native session into one .mxm file per channel
    /// under persistentDataPath/recordFolder, and switches the manager's per-frame export on while
    /// recording. (001_part's SYVEVORecorderComponent is the editor-only predecessor: it only holds
    /// an export flag and is not built here.) Expected scene fields, all optional: manager (else the
    /// SYVEVOManager instance), recordButton (toggles recording), recordButtonText, recordedFrameText.
    /// </summary>
    public class SYVEVORecordComponent : MonoBehaviour
    {
        public SYVEVOManager manager;
        public Button recordButton;
        public TMP_Text recordButtonText;
        public TMP_Text recordedFrameText;
        public string recordFolder = "Records";
        public int fileFormat = 0;
        public float worldScale = 1.0f;

        bool bRecording = false;
        readonly List<uint> recordingIds = new List<uint>();

        public bool IsRecording()
        {
            return bRecording;
        }

        void Start()
        {
            if (recordButton != null)
            {
                recordButton.onClick.AddListener(OnClickRecord);
            }
            RefreshUI();
        }

        void Update()
        {
            if (bRecording && recordedFrameText != null)
            {
                recordedFrameText.text = GetManager().GetCurrentRecordedFrame().ToString();
            }
        }

        void OnDestroy()
        {
            StopRecording();
        }

        SYVEVOManager GetManager()
        {
            return manager != null ? manager : SYVEVOManager.Instance();
        }

        public void OnClickRecord()
        {
            if (bRecording) StopRecording();
            else StartRecording();
        }

        /// <summary>
        /// Starts recording every controller that has a native session; false when none has one or
        /// the native side refuses all of them.
        /// </summary>
        public bool StartRecording()
        {
            SYVEVOManager mgr = GetManager();
            if (bRecording || mgr == null || mgr.GetMxControllers() == null)
            {
                return false;
            }
            string folder = Path.Combine(Application.persistentDataPath, recordFolder);
            Directory.CreateDirectory(folder);
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            float fps = SYVEVOUtilities.GetMocapFPS(mgr.frameRateType);

            foreach (SYVEVOController ctrl in mgr.GetMxControllers())
            {
                uint id = (ctrl == null) ? 0 : ctrl.GetSyvevoID();
                if (id == 0) continue;
                string file = Path.Combine(folder, stamp + "_ch" + ctrl.GetChannelID() + ".mxm");
                if (MOXICFunction.MxCStartRecordMotionData(id, file, fps, fileFormat, worldScale))
                {
                    recordingIds.Add(id);
                    Debug.Log("record start " + file);
                }
            }
            if (recordingIds.Count == 0)
            {
                Debug.Log("record start failed: no running controller");
                return false;
            }

            // The recorded frame counter restarts at 0 with the acquisition period.
            mgr.ResetAcquringSPF();
            mgr.SetExporting(true);
            bRecording = true;
            RefreshUI();
            return true;
        }

        public void StopRecording()
        {
            if (!bRecording)
            {
                return;
            }
            SYVEVOManager mgr = GetManager();
            if (mgr != null)
            {
                mgr.SetExporting(false);
                Debug.Log("record stop, frames " + mgr.GetCurrentRecordedFrame());
            }
            foreach (uint id in recordingIds)
            {
                MOXICFunction.MxCFinishRecordMotionData(id);
            }
            recordingIds.Clear();
            bRecording = false;
            RefreshUI();
        }

        void RefreshUI()
        {
            if (recordButtonText != null)
            {
                recordButtonText.text = bRecording ? "Stop" : "Record";
            }
        }
    }
}
