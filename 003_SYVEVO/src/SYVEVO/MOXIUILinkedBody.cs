using System;
using System.Collections.Generic;
using UnityEngine;

namespace SYVEVO
{
    /// <summary>
    /// Shows which parts of a suit are linked. Expected scene fields (all optional):
    /// upperBody / lowerBody: marks shown while the upper / lower suit is linked;
    /// motiSensors: one entry per extension ("MOTi") sensor, deviceIndex being the native device
    /// index (11 head, 12, 13, 16, 17 wrists and feet) and mark the object shown while it is connected.
    /// </summary>
    public class MOXIUILinkedBody : MonoBehaviour
    {
        [Serializable]
        public class cSensorMark
        {
            public int deviceIndex;
            public GameObject mark;
        }

        public GameObject upperBody;
        public GameObject lowerBody;
        public List<cSensorMark> motiSensors = new List<cSensorMark>();

        /// <summary>Nothing linked: both halves and every extension sensor off.</summary>
        public void InitBodyStatus()
        {
            EnableUpperBodyStatus(false);
            EnableLowerBodyStatus(false);
            UpdateMOTiBodyStatus(null);
        }

        public void EnableUpperBodyStatus(bool bEnable)
        {
            if (upperBody != null) upperBody.SetActive(bEnable);
        }

        public void EnableLowerBodyStatus(bool bEnable)
        {
            if (lowerBody != null) lowerBody.SetActive(bEnable);
        }

        /// <summary>Lights each extension sensor the device reports as connected.</summary>
        public void UpdateMOTiBodyStatus(SYVEVOController ctrl)
        {
            uint id = (ctrl == null) ? 0 : ctrl.GetSyvevoID();
            foreach (cSensorMark s in motiSensors)
            {
                if (s == null || s.mark == null) continue;
                s.mark.SetActive(id > 0 && MOXICFunction.MxCIsDeviceConnected(id, s.deviceIndex));
            }
        }
    }
}
