using System;
using System.Collections.Generic;
using UnityEngine;

namespace SYVEVO
{
    /// <summary>
    /// Body view shown while calibrating. Expected scene field: sensors, one entry per sensor with
    /// deviceIndex (native device index: 1 chest, 2-5 arms, 6 hip, 7-10 legs, 11-17 extension
    /// sensors), root (shown while the sensor is linked) and calibratedMark (shown once that sensor
    /// reports calibrated).
    /// </summary>
    public class MOXIUICalBody : MonoBehaviour
    {
        [Serializable]
        public class cCalSensor
        {
            public int deviceIndex;
            public GameObject root;
            public GameObject calibratedMark;
        }

        public List<cCalSensor> sensors = new List<cCalSensor>();

        const int LAST_UPPER_DEVICE = 5;
        const int LAST_LOWER_DEVICE = 10;

        /// <summary>
        /// Shows the sensors that take part: 1-5 with the upper suit, 6-10 with the lower suit (FILE
        /// counts as both), extension sensors when the device reports them connected.
        /// </summary>
        public void UpdateBodyLinkedSensor(eBodyLinkedType linkedType, SYVEVOController ctrl)
        {
            bool bAll = linkedType == eBodyLinkedType.SYVEVO_LINKED_ALL || linkedType == eBodyLinkedType.SYVEVO_LINKED_FILE;
            bool bUpper = bAll || linkedType == eBodyLinkedType.SYVEVO_LINKED_UPPER;
            bool bLower = bAll || linkedType == eBodyLinkedType.SYVEVO_LINKED_LOWER;
            uint id = (ctrl == null) ? 0 : ctrl.GetSyvevoID();

            foreach (cCalSensor s in sensors)
            {
                if (s == null || s.root == null) continue;
                bool bLinked;
                if (s.deviceIndex <= LAST_UPPER_DEVICE) bLinked = bUpper;
                else if (s.deviceIndex <= LAST_LOWER_DEVICE) bLinked = bLower;
                else bLinked = id > 0 && MOXICFunction.MxCIsDeviceConnected(id, s.deviceIndex);
                s.root.SetActive(bLinked);
            }
        }

        public void UpdateCalibrationStatus(int iDevice, bool bCalibrated)
        {
            foreach (cCalSensor s in sensors)
            {
                if (s != null && s.deviceIndex == iDevice && s.calibratedMark != null)
                {
                    s.calibratedMark.SetActive(bCalibrated);
                }
            }
        }
    }
}
