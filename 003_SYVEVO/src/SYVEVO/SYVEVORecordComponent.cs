using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SYVEVO
{
    /// <summary>
    /// Records every controller with a native session into one file per channel under
    /// persistentDataPath/Records (motion data, or sensor data when the manager's isRecordRawData is
    /// set, file name ending "_raw.mxm"), and switches the manager's per-frame export on while
    /// recording. A manual disconnect is refused while IsRecording(). (001_part's
    /// SYVEVORecorderComponent is the editor-only predecessor and is not built here.) Scene fields:
    /// manager (else the SYVEVOManager instance), recordButton (toggles recording), recordButtonText.
    /// </summary>
    public class SYVEVORecordComponent : MonoBehaviour
    {
        public SYVEVOManager manager;
        public Button recordButton;
        public TMP_Text recordButtonText;

        bool bRawData = false;
        readonly List<uint> recordingIds = new List<uint>();

        public bool IsRecording()
        {
            return recordingIds.Count > 0;
        }

        void Start()
        {
            if (recordButton != null)
            {
                recordButton.onClick.AddListener(OnClickRecord);
            }
            RefreshUI();
        }

        SYVEVOManager GetManager()
        {
            return manager != null ? manager : SYVEVOManager.Instance();
        }

        public void OnClickRecord()
        {
            if (IsRecording()) StopRecording();
            else StartRecording();
        }

        /// <summary>
        /// Starts recording every controller that has a native session; false when none has one or
        /// the native side refuses all of them.
        /// </summary>
        public bool StartRecording()
        {
            SYVEVOManager mgr = GetManager();
            if (IsRecording() || mgr == null || mgr.GetMxControllers() == null)
            {
                return false;
            }
            string folder = Path.Combine(Application.persistentDataPath, "Records");
            Directory.CreateDirectory(folder);
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            float fps = SYVEVOUtilities.GetMocapFPS(mgr.frameRateType);
            bRawData = mgr.isRecordRawData;

            foreach (SYVEVOController ctrl in mgr.GetMxControllers())
            {
                uint id = (ctrl == null) ? 0 : ctrl.GetSyvevoID();
                if (id == 0) continue;
                string file = Path.Combine(folder, stamp + "_ch" + ctrl.GetChannelID() + (bRawData ? "_raw" : "") + ".mxm");
                bool ok = bRawData ? MOXICFunction.MxCStartRecordSensorData(id, file, fps, false)
                                   : MOXICFunction.MxCStartRecordMotionData(id, file, fps, 0, 1.0f);
                if (ok)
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
            RefreshUI();
            return true;
        }

        public void StopRecording()
        {
            if (!IsRecording())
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
                if (bRawData) MOXICFunction.MxCFinishRecordSensorData(id);
                else MOXICFunction.MxCFinishRecordMotionData(id);
            }
            recordingIds.Clear();
            RefreshUI();
        }

        void RefreshUI()
        {
            if (recordButtonText != null)
            {
                recordButtonText.text = IsRecording() ? "Stop" : "Record";
            }
        }
    }
}
