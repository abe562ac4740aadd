/*
 * Single scene manager that clones one controller per player from a template, runs a background
 * thread that paces motion-capture updates, and moves callbacks from the native library onto
 * Unity's main thread. Each native callback takes a pooled record from the response pool, fills it
 * and enqueues it under lockThreadObjResponse. Update drains that queue, routes each record
 * through ProcessSYVEVOResponse to its controller and UnityEvent, and then returns the record to
 * the pool. The controller list and the pacing values are shared with the acquisition thread under
 * lockThreadObj. Awake sets the static instance, applies the config, starts the thread and builds
 * the pool, in that order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using AOT;
using System.Runtime.InteropServices;
using UnityEngine.Events;
using SFB;

namespace SYVEVO
{
    public class SYVEVOManager : MonoBehaviour
    {
        /// <summary>
        /// Awake overwrites this from SYVEVOConfig. SetPlayerNumber ignores any count above it.
        /// </summary>
        public int               maximumPlayer    = 4;
        public int               t2p_tcpPort      = 6000;
        public int               p2r_tcpPort      = 7000;
        /// <summary>
        /// Awake overwrites this from SYVEVOConfig. When true, Update advances fpsCounter, which
        /// getFPSString reads.
        /// </summary>
        public bool              bShowFPS;
        public bool              bShowFootConstraint;
        public bool              bEnableFootConstraint;
        public bool              bEnableRobotCalculation;
        public bool              bEnableFreezeBones;
        /// <summary>
        /// Template cloned once per player by SetPlayerNumber. If it is left unset, Awake uses the
        /// first child of this object.
        /// </summary>
        public UnityEngine.Object     syvevoControllerSource;
        public bool              isRecordRawData;
        /// <summary>
        /// ResetAcquringSPF uses this to set the acquisition thread's period, including once when
        /// the thread starts.
        /// </summary>
        public SYVEVO.eMocapFPSType frameRateType;
        public bool              isXRMode;
        public GameObject        nonXrObject;
        public GameObject        xrObject;

        int                      numPlayer        = 0;
        /// <summary>
        /// Shared with the acquisition thread. Adding, removing or clearing entries is done while
        /// holding lockThreadObj.
        /// </summary>
        public List<SYVEVOController> syvevoControllers;

        /// <summary>
        /// Seconds per mocap tick. The thread overwrites the 0.01 start value with the rate from
        /// frameRateType as it starts.
        /// </summary>
        private float            acquireThreadSPF         = 0.01f;

        /// <summary>
        /// Native callbacks enqueue into this and Update dequeues, always under
        /// lockThreadObjResponse.
        /// </summary>
        private Queue<SYVEVO.SYVEVOManager.SYVEVOResposeData> threadQueue = new Queue<SYVEVO.SYVEVOManager.SYVEVOResposeData>();
        /// <summary>
        /// Recycled response records, each with a 16-byte buffer. It is only touched inside the
        /// callbacks' and Update's lockThreadObjResponse sections, and in InitializeResponsePool
        /// and OnDestroy.
        /// </summary>
        private Queue <SYVEVO.SYVEVOManager.SYVEVOResposeData> _responseDataPool;

        /// <summary>
        /// When this is unset, IsManusCoreConnected returns false.
        /// </summary>
        public SYVEVO.SYVEVOManager.CheckManusConnectedCB mxCheckManusConnected;
        public UnityEvent<SYVEVOController, eConnectionCode> mxConnectResponse;
        public UnityEvent<SYVEVOController, byte, int, bool> mxCalibrationResponse;
        public UnityEvent<SYVEVOController, byte> mxCheckDeviceResponse;
        public UnityEvent<SYVEVOController, bool, int> mxStartMocapDataResponse;
        public UnityEvent<SYVEVOController, int, bool> mxStopResponse;
        public UnityEvent<SYVEVOController, bool, int, byte[]> mxRecoverResponse;
        public UnityEvent<SYVEVOController, int, int, byte[]> mxErrorResponse;

        public delegate bool CheckManusConnectedCB();

        public enum eSYVEVOResponseType {
          eCONNECTION_RESPONSE = 0,
          eCALIBRATION_RESPONSE,
          eDEVICE_RESPONSE,
          eMOCAP_RESPONSE,
          eSTOP_MOCAP_RESPONSE,
          eERROR_RESPONSE,
          eRECOVERY_RESPONSE
        }

        /// <summary>
        /// Meaning depends on eReponseType. iResultInfo1 holds the connection code, IMU count, MOTI
        /// count, start result, error type, or the copied byte count for recovery. iResultInfo2
        /// holds the copied byte count for errors. Records are reused without being cleared, so a
        /// field a callback does not set keeps its earlier value.
        /// </summary>
        public class SYVEVOResposeData {
            public eSYVEVOResponseType eReponseType;
            public int iChannel;
            public int iResultInfo1;
            public int iResultInfo2;
            public byte byteResultInfo;
            public byte[] byteResultData;
            public bool bOK;
            public string sMessage;
        }

        /// <summary>
        /// Written by the acquisition thread on each mocap tick. It is read under lockThreadObj
        /// through GetAcquringFPS.
        /// </summary>
        private int acquireThreadFPS;
        /// <summary>
        /// Counts mocap ticks since the last ChangeAcquringSPF, which resets it to zero.
        /// </summary>
        private uint currentRecordedFrame;
        private System.Threading.Thread acquireThread;
        /// <summary>
        /// Loop condition of UpdateAcquiringData. OnDestroy clears it so the thread leaves its
        /// loop.
        /// </summary>
        private bool bAcquiringData = false;
        /// <summary>
        /// Guards the controller list, acquireThreadSPF, acquireThreadFPS and currentRecordedFrame.
        /// It is static, so every instance and the thread share it.
        /// </summary>
        private static object lockThreadObj                   = new object();
        private static object lockThreadObjResponse           = new object();

        private SYVEVOFpsCounter fpsCounter;

        private bool bExporting = false;

        /// <summary>
        /// Set in Awake. The static native callbacks reach the manager through Instance() and
        /// return early while it is null.
        /// </summary>
        private static SYVEVOManager _instance                  = null;
        public static SYVEVOManager Instance()
        {
            return _instance;
        }

        public List<SYVEVOController> GetMxControllers()
        {
          return syvevoControllers;
        }

        public int GetMaxPlayerNumber()
        {
            return this.maximumPlayer;
        }

        /// <summary>
        /// Lets other classes hold the same lock the acquisition thread takes around the controller
        /// list.
        /// </summary>
        public static object GetLockThreadObject() {
          return lockThreadObj;
        }

        /// <summary>
        /// Read by the acquisition thread and passed to every controller's UpdateMocapData on its
        /// next tick.
        /// </summary>
        public void SetExporting(bool bExport)
        {
            bExporting = bExport;
        }

        public uint GetCurrentRecordedFrame()
        {
            return currentRecordedFrame;
        }

        public string getFPSString()
        {
          if (fpsCounter == null) {
            return "";
          }

          return fpsCounter.currentFPSString;
        }

        /// <summary>
        /// Replaces any existing pool with num fresh records, each with a 16-byte result buffer.
        /// Awake asks for 50.
        /// </summary>
        public void InitializeResponsePool(int num)
        {
            _responseDataPool = new Queue<SYVEVOManager.SYVEVOResposeData>();

            for (int i = 0; i < num; i++)
            {
                SYVEVOResposeData data = new SYVEVOResposeData();
                data.byteResultData = new byte[16];
                _responseDataPool.Enqueue(data);
            }
        }

        /// <summary>
        /// When the pool is empty it first adds five more records, so the pool only grows and a
        /// request after initialization always gets a record.
        /// </summary>
        public SYVEVOManager.SYVEVOResposeData RequestResponseData()
        {
            if (_responseDataPool.Count == 0)
            {
                int size = 5;
                for (int i = 0; i < size; ++i)
                {
                    SYVEVOResposeData data = new SYVEVOResposeData();
                    data.byteResultData = new byte[16];
                    _responseDataPool.Enqueue( data );
                }
            }

            return _responseDataPool.Dequeue();
        }

        /// <summary>
        /// Records go back without a duplicate check. If the same record is returned twice, two
        /// later requests receive the same object.
        /// </summary>
        public void ReturnResponseData(SYVEVO.SYVEVOManager.SYVEVOResposeData d) {
            _responseDataPool.Enqueue(d);
        }

        /// <summary>
        /// A count below 0 or above maximumPlayer returns at once and keeps the current
        /// controllers. Otherwise every controller is released and num new ones are cloned. A count
        /// of 0 just clears the list.
        /// </summary>
        public void SetPlayerNumber(int num)
        {
            if (num < 0) {
              return;
            }

            if (num > maximumPlayer) {
              return;
            }

            ReleaseAllControllers();

            if (syvevoControllers == null) {
              syvevoControllers = new List<SYVEVOController>();
            }

            numPlayer = num;
            for (int i = 0; i < num; ++i) {
              // syvevoControllerSource must be a GameObject that carries an SYVEVOController, or
              // the cast or GetComponent yields null.
              SYVEVOController mc = ( Instantiate(syvevoControllerSource, transform) as GameObject).GetComponent<SYVEVOController>();
              // Init runs before the controller joins the shared list, so the acquisition thread
              // only ever walks initialized controllers.
              mc.Init();
              lock (lockThreadObj) {
                syvevoControllers.Add(mc);
              }
            }
        }

        /// <summary>
        /// Works on the singleton's list and resets every controller before destroying its object.
        /// The list ends empty but stays allocated. It holds lockThreadObj, as the acquisition
        /// thread does while it walks the list.
        /// </summary>
        public void ReleaseAllControllers()
        {
            // Works on the list of whatever instance Instance() returns, not on this object's own
            // field.
            List<SYVEVOController> list = SYVEVOManager.Instance().syvevoControllers;
            if (list == null) {
              return;
            }

            lock (lockThreadObj) {
              int size = list.Count;
              for (int i=0; i < size; ++i) {
                  // Each controller is released, then its avatar, and only then is its GameObject
                  // destroyed.
                  list[i].ReleaseController();
                  list[i].ReleaseAvatar();
                  Destroy(list[i].gameObject);
                  // Nulls the slot before Clear. The thread's network pass skips null entries.
                  list[i] = null;
              }

              list.Clear();
            }

            numPlayer = 0;
        }

        /// <summary>
        /// Receives log text from the native library as an ANSI C string and writes it to the Unity
        /// console. The attribute marks this static method as a native callback for ahead-of-time
        /// builds.
        /// </summary>
        [AOT.MonoPInvokeCallback(typeof(MxDebugCallback))]
        public static void OnDebugCallback( System.IntPtr requestLog )
        {
            Debug.Log( Marshal.PtrToStringAnsi(requestLog) );
        }


        void Awake()
        {
            // set 60 fps
            Application.targetFrameRate = 60;

            // Set before any native binding, so callbacks can find the manager as soon as they
            // begin arriving.
            _instance = this;

            // setup SYVEVO Configuration first.
            SetupSYVEVOConfig();

            MOXICFunction.MxCBindDebugLogCallback(OnDebugCallback);
            MOXICFunction.MxCSetAppDataPath(Application.persistentDataPath);

            Debug.Log( Application.persistentDataPath );

            // Uses the first child as the controller template when none was assigned in the
            // inspector.
            if (this.syvevoControllerSource == null && this.transform.childCount > 0) {
              syvevoControllerSource = this.transform.GetChild(0).gameObject;
            }

            this.acquireThread = new System.Threading.Thread(UpdateAcquiringData);
            // A background thread does not keep the process alive once the application quits.
            this.acquireThread.IsBackground = true;
            this.acquireThread.Start();

            // The pool is built after the thread starts. The thread itself never touches the pool.
            InitializeResponsePool(50);

            this.fpsCounter = new SYVEVOFpsCounter();
        }

        /// <summary>
        /// Copies SYVEVOConfig values over the inspector fields, so inspector settings for these
        /// fields are replaced. Robot calculation and bone freezing are always switched off here.
        /// </summary>
        private void SetupSYVEVOConfig()
        {
            SYVEVOConfig.Setup();
            SYVEVOConfig.SetupPlayers();

            maximumPlayer  = SYVEVOConfig.maximumPlayer;
            bShowFPS            = SYVEVOConfig.bShowFPS;
            bShowFootConstraint = SYVEVOConfig.bShowFootConstraint;
            bEnableFootConstraint = SYVEVOConfig.bEnableFootConstraint;
            t2p_tcpPort = SYVEVOConfig.t2p_tcpPort;

            // Hands the configured TCP port to the native library before any connection is made.
            MOXICFunction.MxCSetupNetworkConfig(t2p_tcpPort);
            bEnableRobotCalculation = false;
            bEnableFreezeBones      = false;
        }

        /// <summary>
        /// Runs on the main thread. The response lock is held while handlers run, so a native
        /// callback that arrives meanwhile blocks until the drain finishes. Responses are handled
        /// before UpdateController, so controllers see results in the same frame.
        /// </summary>
        void Update()
        {
            lock(lockThreadObjResponse) {
              while (this.threadQueue.Count > 0) {
                SYVEVOResposeData rd = threadQueue.Dequeue();
                 ProcessSYVEVOResponse(rd);
                ReturnResponseData(rd);
              }
           }

            // Holding lockThreadObj here makes the acquisition thread wait until every controller
            // has been updated.
            lock(lockThreadObj) {
                int size = syvevoControllers.Count;
                for (int i = 0; i < size; ++i) {
                    syvevoControllers[i].UpdateController();
                }
            }

            if (bShowFPS) {
              fpsCounter.UpdateCount();
            }
        }

        /// <summary>
        /// Unity calls this after every Update, so bones are applied after all controllers have
        /// processed the frame.
        /// </summary>
        void LateUpdate()
        {
          int size = syvevoControllers.Count;

          lock( lockThreadObj )
          {
            for (int i = 0; i < size; ++i ) {
              syvevoControllers[i].UpdateBones();
            }
          }
        }

        /// <summary>
        /// Copies the thread's last computed rate under the lock.
        /// </summary>
        public int GetAcquringFPS()
        {
          int fps = 0;
          lock(lockThreadObj)
          {
            fps = acquireThreadFPS;
          }

          return fps;
        }

        /// <summary>
        /// Period is 1 divided by the mocap rate; a rate of 60 gives about 0.01667 s per tick. The
        /// frame counter also restarts at zero. With bLock false no lock is taken, which is meant
        /// for callers that already hold lockThreadObj.
        /// </summary>
        public void ChangeAcquringSPF(SYVEVO.eMocapFPSType type, bool bLock = true)
        {
          if (bLock) {
            lock(lockThreadObj)
            {
              this.acquireThreadSPF     = 1.0f / SYVEVOUtilities.GetMocapFPS( type );
              currentRecordedFrame      = 0;
            }
          }
          else {
            this.acquireThreadSPF     = 1.0f / SYVEVOUtilities.GetMocapFPS( type );
            currentRecordedFrame      = 0;
          }
        }

        public void ResetAcquringSPF(bool bLock = true)
        {
          ChangeAcquringSPF( frameRateType, bLock );
        }

        /// <summary>
        /// Body of the acquisition thread, which loops with no sleep. It keeps two time
        /// accumulators built from wall-clock gaps: one fires the network fetch every 0.01 s, the
        /// other fires UpdateMocapData every acquireThreadSPF seconds. It runs until bAcquiringData
        /// becomes false.
        /// </summary>
        private void UpdateAcquiringData()
        {
            this.bAcquiringData = true;
            System.DateTime t0 = System.DateTime.Now;
            System.DateTime t1;
            float timeGap;
            float fElapsedTime = 0.0f;
            float fNetworkElapsedTimne = 0.0f;
            float fThreadSPF;
            float fTemp;
            int size = 0;
            int i = 0;

            // Sets the period from frameRateType before the first iteration.
            ResetAcquringSPF( true );

            while (this.bAcquiringData) {
                t1      = System.DateTime.Now;
                timeGap = (float)(t1 - t0).TotalSeconds;
                fElapsedTime += timeGap;
                fNetworkElapsedTimne += timeGap;

                // Subtracting 0.01 instead of zeroing keeps the remainder. After a stall of 0.035
                // s, the fetch runs on three following iterations until the accumulator falls
                // below 0.01.
                if (fNetworkElapsedTimne >= 0.01f) {
                  lock(lockThreadObj) {
                    if (syvevoControllers != null) {
                      size = syvevoControllers.Count;
                      for (i = 0; i < size; ++i) {
                        if (syvevoControllers[i] != null) {
                          syvevoControllers[i].SimulateFetchNetworkData();
                        }
                      }
                    }
                  }

                  fNetworkElapsedTimne -= 0.01f;
                }

                // Takes a snapshot of the period, because the main thread can change it through
                // ChangeAcquringSPF.
                lock(lockThreadObj)
                {
                  fThreadSPF = acquireThreadSPF;
                }

                if (fElapsedTime >= fThreadSPF) {
                  lock(lockThreadObj)
                  {
                    size = syvevoControllers.Count;
                    for (i = 0; i < size; ++i) {
                      syvevoControllers[i].UpdateMocapData(bExporting);
                    }

                    // Uses the whole accumulated time of this tick. For example, 0.0170 s gives
                    // round(58.8) = 59.
                    acquireThreadFPS = Mathf.RoundToInt(1.0f / fElapsedTime);
                    currentRecordedFrame++;
                  }

                  // The time spent updating controllers lies after t1, so the next timeGap
                  // (from t0 = t1) already counts it.
                  fTemp = fElapsedTime;

                  // Keeps the overshoot. With a period of 0.01667 and 0.0170 elapsed, 0.0003
                  // carries into the next tick, so the average rate stays on target.
                  fElapsedTime = fTemp - fThreadSPF;
                }

                // The next gap is measured from this iteration's start, so no time is counted
                // twice or lost.
                t0 = t1;
            }
        }

        /// <summary>
        /// Clearing the flag ends the thread after its current iteration. Controllers are released
        /// but not destroyed, and then the pool is emptied.
        /// </summary>
        void OnDestroy()
        {
            this.bAcquiringData = false;

            lock(lockThreadObj) {
                int size = syvevoControllers.Count;
                for (int i = 0; i < size; ++i) {
                  syvevoControllers[i].ReleaseController();
                }
            }

            _responseDataPool.Clear();
        }

        /// <summary>
        /// Returns the first controller whose channel ID matches, or null when none does.
        /// </summary>
        public SYVEVOController GetSYVEVOController(int iChannel)
        {
          for (int x = 0; x < syvevoControllers.Count; x++) {
            if (syvevoControllers[x].GetChannelID() == iChannel) {
                return syvevoControllers[x];
            }
          }

          return null;
        }

        /// <summary>
        /// Only matches file controllers, those whose channel ID is -1, by their file channel.
        /// </summary>
        public SYVEVOController GetSYVEVOControllerFile(int iFileChannel)
        {
          for (int x = 0; x < syvevoControllers.Count; x++) {
            if (syvevoControllers[x].GetChannelID() == -1
             && syvevoControllers[x].GetFileChannelID() == iFileChannel) {
                return syvevoControllers[x];
            }
          }

          return null;
        }

        /// <summary>
        /// True when a different controller that is connected already holds mCtrl's channel ID.
        /// </summary>
        public bool CheckControllerUsingChannel(SYVEVOController mCtrl)
        {
            for (int x = 0; x < syvevoControllers.Count; x++) {
              if (syvevoControllers[x] != mCtrl
               && syvevoControllers[x].IsConnected()
               && syvevoControllers[x].GetChannelID() == mCtrl.GetChannelID()) {
                  return true;
              }
            }

            return false;
        }

        /// <summary>
        /// Refuses to connect when another connected controller holds the same channel. Otherwise
        /// it returns the controller's own Connect result.
        /// </summary>
        public bool ConnectChannel(SYVEVOController mCtrl)
        {
          if (CheckControllerUsingChannel(mCtrl)) {
            return false;
          }

          return mCtrl.Connect();
        }

        public uint StartSYVEVOController(SYVEVOController mctrl)
        {
          return mctrl.StartMocapDevice();
        }

        /// <summary>
        /// Null entries are skipped, and an empty list returns true. A controller with a negative
        /// channel only needs IsConnected. Any other needs a native device status of at least 21.
        /// The first failure stops the scan.
        /// </summary>
        public bool IsAllControllerCapturing()
        {
          int i = 0;
          int imax = syvevoControllers.Count;

          bool bready = true;
          for (i=0; i < imax; ++i) {
            if (syvevoControllers[i] != null) {
              if (syvevoControllers[i].GetChannelID() < 0) {
                if (syvevoControllers[i].IsConnected()) {
                  continue;
                }

                bready = false;
                break;
              }

              if (MOXICFunction.MxCGetDeviceStatus(syvevoControllers[i].GetSyvevoID()) < 21) {
                bready = false;
                break;
              }
            }
          }

          return bready;
        }

        /// <summary>
        /// Null entries are skipped, and an empty list returns true. A controller with syvevo ID 0,
        /// or one still waiting for a stop reply, fails at once. Negative-channel controllers need
        /// a status of at least 2, and the others need at least 4.
        /// </summary>
        public bool IsAllControllerIdle()
        {
          int i = 0;
          int imax = syvevoControllers.Count;

          bool bready = true;
          for (i=0; i < imax; ++i) {
            if (syvevoControllers[i] != null) {
              uint syvevoID = syvevoControllers[i].GetSyvevoID();
              if (syvevoID == 0) {
                bready = false;
                break;
              }

              if (syvevoControllers[i].IsWaitingStopCommand()) {
                bready = false;
                break;
              }

              int status = MOXICFunction.MxCGetDeviceStatus(syvevoID);
              if (syvevoControllers[i].GetChannelID() < 0) {
                if (status >= 2) {
                  continue;
                }

                bready = false;
                break;
              }
              else {
                if (status < 4) {
                  bready = false;
                  break;
                }
              }
            }
          }

          return bready;
        }

        /// <summary>
        /// Runs only from Update on the main thread. It looks up the controller by channel and
        /// calls the controller handler before the matching UnityEvent. The start-mocap case is the
        /// exception: its event fires first, even when no controller is found.
        /// </summary>
        void ProcessSYVEVOResponse( SYVEVOResposeData responseData )
        {
            eSYVEVOResponseType Respond = responseData.eReponseType;
            int channel = responseData.iChannel;

            if (Respond == eSYVEVOResponseType.eCONNECTION_RESPONSE)
            {
                int iResult = responseData.iResultInfo1;
                bool bResult = (iResult == (int)eConnectionCode.OK);
                if ( bResult == false ) {
                  Debug.Log("SYVEVOManager Connection Failed, Channel: " + channel + " , Code: " + (eConnectionCode)iResult + ", " + iResult );
				  // The message box is shown only for negative codes. The boot-mode text is only
				  // reachable when FOUND_DEVICE_ON_BOOT_MODE has a negative value.
				  if (iResult < 0) {
					  string msg = "The SYVEVO Mocap Suit cannot be found.\nPlease check the SYVEVO Mocap Suit connection or re-plug it again.";
					  if (iResult == (int)eConnectionCode.FOUND_DEVICE_ON_BOOT_MODE) {
						  msg = "The SYVEVO Device is on Boot-Load mode, please refresh the firmware at first.";
					  }

					  if (SYVEVOMessageBoxManager.instanse != null) {
						  SYVEVOMessageBoxManager.instanse.ShowInstantiate(channel, "Connection Failed",
							  "", msg, "OK", "");
					  }
				  }
                }

                Debug.Log("SYVEVOManager SyvevoConnectionResponse " + channel + " : " + bResult );

                SYVEVOController mocap = GetSYVEVOController(channel);
                if (mocap != null ) {
                  eConnectionCode code = (eConnectionCode)iResult;
                  // DISCONNECTED, arriving while the controller still reports itself as connected,
                  // is relabelled DISCONNECTED_INTERNAL before both the controller and listeners
                  // receive it.
                  if (code == eConnectionCode.DISCONNECTED && mocap.IsConnected()) {
                    code = eConnectionCode.DISCONNECTED_INTERNAL;
                  }

                  mocap.SyvevoConnectionResponse(channel, code);

                  if (mxConnectResponse != null) {
                    mxConnectResponse.Invoke(mocap, code);
                  }
                }
                else {
                    Debug.Log("no get controller");
                }
            }
            else if (Respond == eSYVEVOResponseType.eCALIBRATION_RESPONSE)
            {
                byte byteResult = responseData.byteResultInfo;
                int iResult = responseData.iResultInfo1;
                bool bOK = responseData.bOK;

                SYVEVOController mocap = GetSYVEVOController(channel);
                if (mocap != null) {
                  mocap.SyvevoCalibrationResponse(channel, byteResult, iResult, bOK);

                  if (mxCalibrationResponse != null) {
                    mxCalibrationResponse.Invoke(mocap, byteResult, iResult, bOK);
                  }
                }
                else {
                    Debug.Log("no get controller");
                }
            }
            else if (Respond == eSYVEVOResponseType.eDEVICE_RESPONSE)
            {
                byte byteResult = responseData.byteResultInfo;
                int iResult = (int)responseData.iResultInfo1;

                Debug.Log("SYVEVOManager SyvevoCheckDeviceResponse " + channel + " : " + byteResult + " num MOTI:" + iResult );
                SYVEVOController mocap = GetSYVEVOController(channel);
                if (mocap != null) {
                  // These per-device connection checks are only logged and do not change what
                  // listeners receive.
                  if (iResult > 0)
                  {
                    bool bMoti1 = MOXICFunction.MxCIsDeviceConnected(mocap.GetSyvevoID(), 12);
                    bool bMoti2 = MOXICFunction.MxCIsDeviceConnected(mocap.GetSyvevoID(), 13);
                    bool bMoti3 = MOXICFunction.MxCIsDeviceConnected(mocap.GetSyvevoID(), 16);
                    bool bMoti4 = MOXICFunction.MxCIsDeviceConnected(mocap.GetSyvevoID(), 17);
                    bool bMoti5 = MOXICFunction.MxCIsDeviceConnected(mocap.GetSyvevoID(), 11);
                    Debug.Log("MOTI connection : " + bMoti1 + ":"
                          + bMoti2 + ":"
                          + bMoti3 + ":"
                          + bMoti4 + ":"
                          + bMoti5);
                  }

                  if (mxCheckDeviceResponse != null) {
                    mxCheckDeviceResponse.Invoke(mocap, byteResult);
                  }
                }
                else {
                    Debug.Log("no get controller");
                }
            }
            else if (Respond == eSYVEVOResponseType.eMOCAP_RESPONSE)
            {
                bool bResult = responseData.bOK;
                int iResult = responseData.iResultInfo1;

                Debug.Log("SYVEVOManager SyvevoStartMocapDataResponse " + channel + " : " + bResult + ":" + iResult );

                SYVEVOController mocap = GetSYVEVOController(channel);
                // Listeners can receive a null controller here when no controller matches the
                // channel.
                if (mxStartMocapDataResponse != null) {
                  mxStartMocapDataResponse.Invoke(mocap, bResult, iResult);
                }

                if (mocap != null) {
                  mocap.OnSyvevoStartMocapDataResponse(bResult, iResult);
                }
            }
            else if (Respond == eSYVEVOResponseType.eSTOP_MOCAP_RESPONSE)
            {
              bool bOK = responseData.bOK;
              int iChannel = responseData.iChannel;

              SYVEVOController mctrl = GetSYVEVOController(channel);
              // A failed stop also ends the wait, and listeners get its result.
              if (mctrl != null) {
                  mctrl.FinishWaitingStop();

                  if (mxStopResponse != null) {
                      // The int argument is always 0 here. Only bOK carries the stop result.
                      mxStopResponse.Invoke(mctrl, 0, bOK);
                  }
              }
            }
            else if (Respond == eSYVEVOResponseType.eERROR_RESPONSE)
            {
              int iResult = responseData.iResultInfo1;

              // size holds the copied byte count, at most 14. errorData is the full 16-byte pooled
              // buffer, so bytes beyond size can remain from an earlier response.
              int size = responseData.iResultInfo2;
              byte[] errorData = responseData.byteResultData;

              Debug.Log("SyvevoErrorResponse "
                    + channel + " : "
                    + iResult + ":" + responseData.iResultInfo2);

              if (responseData.iResultInfo2 > 0)
              {
                Debug.Log("Array contents: " + string.Join(", ", errorData));
              }

              SYVEVOController mocap = GetSYVEVOController(channel);
              if (mocap != null) {
                if (mxErrorResponse != null) {
                  mxErrorResponse.Invoke(mocap, iResult, size, errorData);
                }
              }
              else {
                Debug.Log("no get controller");
              }
            }
            else if (Respond == eSYVEVOResponseType.eRECOVERY_RESPONSE)
            {
                bool bOK = responseData.bOK;
                int iChannel = responseData.iChannel;
                // For recovery records this field holds the number of bytes copied (up to 8), set
                // by SYVEVORecoverDeviceResponse.
                int iErrorCode = responseData.iResultInfo1;
                byte[] RecoveryData = responseData.byteResultData;

                Debug.Log("recovery : ch -" + iChannel + " : " + bOK);
                SYVEVOController mocap = GetSYVEVOController(channel);
                if (mocap != null) {
                  if (mxRecoverResponse != null) {
                    mxRecoverResponse.Invoke(mocap, bOK, iErrorCode, RecoveryData);
                  }
                }
                else {
                    Debug.Log("no get controller");
                }
            }
        }

        /// <summary>
        /// Like the other native callbacks below, it only fills a pooled record and queues it. The
        /// Unity-side handling happens later, in Update. A negative channel additionally reads
        /// customData as an ANSI string into sMessage.
        /// </summary>
        [AOT.MonoPInvokeCallback(typeof(SYVEVOConnectionCallback))]
        public static void SYVEVOConnectionResponse(int channel, int connectionCode, IntPtr customData)
        {
            SYVEVOManager mMgr = SYVEVOManager.Instance();
            if (mMgr == null)
                return;

          lock (lockThreadObjResponse)
            {
              SYVEVOManager.SYVEVOResposeData poolData = mMgr.RequestResponseData();
              poolData.eReponseType = eSYVEVOResponseType.eCONNECTION_RESPONSE;
              poolData.iChannel = channel;
              poolData.iResultInfo1 = connectionCode;
              if (channel < 0) {
                poolData.sMessage = Marshal.PtrToStringAnsi(customData);
              }

              mMgr.threadQueue.Enqueue( poolData );
            }
        }

        [AOT.MonoPInvokeCallback(typeof(SYVEVOCalibrationCallback))]
        public static void SYVEVOCalibrationResponse(int channel, byte linkStatus, int nIMU, bool isOK, IntPtr customData)
        {
            SYVEVOManager mMgr = SYVEVOManager.Instance();
            if (mMgr == null)
                return;

          lock(lockThreadObjResponse)
            {
              SYVEVOManager.SYVEVOResposeData poolData = mMgr.RequestResponseData();
              poolData.eReponseType = eSYVEVOResponseType.eCALIBRATION_RESPONSE;
              poolData.iChannel = channel;
              poolData.byteResultInfo = linkStatus;
              poolData.iResultInfo1 = nIMU;
              poolData.bOK = isOK;

              mMgr.threadQueue.Enqueue( poolData );
            }
        }

        [AOT.MonoPInvokeCallback(typeof(SYVEVOCheckDeviceCallback))]
        public static void SYVEVOCheckDeviceResponse(int channel, byte linkStatus, int nMOTI, IntPtr customData)
        {
            SYVEVOManager mMgr = SYVEVOManager.Instance();
            if (mMgr == null)
                return;

          lock(lockThreadObjResponse)
            {
              SYVEVOManager.SYVEVOResposeData poolData = mMgr.RequestResponseData();
              poolData.eReponseType = eSYVEVOResponseType.eDEVICE_RESPONSE;
              poolData.iChannel = channel;
              poolData.byteResultInfo = linkStatus;
              poolData.iResultInfo1 = nMOTI;
              mMgr.threadQueue.Enqueue( poolData );
            }
        }

        /// <summary>
        /// This callback and the raw-data callback below only log. Their data is not queued.
        /// </summary>
        [AOT.MonoPInvokeCallback(typeof(SYVEVOSensorSyncDataCallback))]
        public static void SYVEVOSensorSyncDataCB(double timestamp, IntPtr data, int len)
        {
            Debug.Log("SYVEVOSensorSyncDataCB " + timestamp);
        }

        [AOT.MonoPInvokeCallback(typeof(SYVEVOSensorRawDataCallback))]
        public static void SYVEVOSensorRawDataCB(IntPtr byteDataPtr, int len)
        {
            Debug.Log("SYVEVOSensorRawDataCB " + len);
        }

        [AOT.MonoPInvokeCallback(typeof(SYVEVOStopMocapDataCallback))]
        public static void SYVEVOStopMocapDataResponse(int channelID, uint isOK)
        {
            SYVEVOManager mMgr = SYVEVOManager.Instance();
            if (mMgr == null) {
              return;
            }

            lock (lockThreadObjResponse)
            {
              SYVEVOManager.SYVEVOResposeData poolData = mMgr.RequestResponseData();
              poolData.eReponseType = eSYVEVOResponseType.eSTOP_MOCAP_RESPONSE;
              poolData.iChannel = channelID;
              // Any non-zero value counts as success.
              poolData.bOK = (isOK > 0);

              mMgr.threadQueue.Enqueue( poolData );
            }
        }

        [AOT.MonoPInvokeCallback(typeof(SYVEVORecoverDeviceCallback))]
        public static void SYVEVORecoverDeviceResponse(int channelID, bool isDeviceOK, int errorDataSize, IntPtr errorData)
        {
            SYVEVOManager mMgr = SYVEVOManager.Instance();
            if (mMgr == null) {
              return;
            }

            lock (lockThreadObjResponse)
            {
              SYVEVOManager.SYVEVOResposeData poolData = mMgr.RequestResponseData();
              poolData.eReponseType = eSYVEVOResponseType.eRECOVERY_RESPONSE;
              poolData.iChannel = channelID;
              poolData.bOK = isDeviceOK;

              // The copy is capped at 8 bytes of the 16-byte buffer. For example, an errorDataSize
              // of 20 copies 8 bytes and records 8.
              int copySize = (errorDataSize > 8) ? 8 : errorDataSize;
              poolData.iResultInfo1 = copySize;
              Marshal.Copy(errorData, poolData.byteResultData, 0, copySize);

              mMgr.threadQueue.Enqueue( poolData );
            }
        }

        [AOT.MonoPInvokeCallback(typeof(SYVEVOStartMocapDataCallback))]
        public static void SYVEVOStartMocapDataResponse(int channelID, bool isDeviceOK, int result, IntPtr customData)
        {
            SYVEVOManager mMgr = SYVEVOManager.Instance();
            if (mMgr == null) {
              return;
            }

            lock (lockThreadObjResponse)
            {
              SYVEVOManager.SYVEVOResposeData poolData = mMgr.RequestResponseData();
              poolData.eReponseType = eSYVEVOResponseType.eMOCAP_RESPONSE;
              poolData.iChannel = channelID;
              poolData.bOK = isDeviceOK;
              poolData.iResultInfo1 = result;

              mMgr.threadQueue.Enqueue( poolData );
            }
        }

        [AOT.MonoPInvokeCallback(typeof(SYVEVOErrorCallback))]
        public static void SYVEVOErrorResponse(int channel, int iErrorType, int errorDataSize, IntPtr errorData, IntPtr customData)
        {
            SYVEVOManager mMgr = SYVEVOManager.Instance();
            if (mMgr == null) {
              return;
            }

            lock (lockThreadObjResponse)
            {
              SYVEVOManager.SYVEVOResposeData poolData = mMgr.RequestResponseData();
              poolData.eReponseType = eSYVEVOResponseType.eERROR_RESPONSE;
              poolData.iChannel = channel;
              poolData.iResultInfo1 = iErrorType;

              // The copy is capped at 14 bytes so it fits the 16-byte pooled buffer, and the
              // capped count is stored in iResultInfo2.
              int copySize = ((errorDataSize > 14) ? 14 : errorDataSize);
              poolData.iResultInfo2 = copySize;
              Marshal.Copy(errorData, poolData.byteResultData, 0, copySize);

              mMgr.threadQueue.Enqueue( poolData );
            }
        }


        /// <summary>
        /// Ignores an out-of-range index or an empty slot. A negative channel opens
        /// SYVEVOConfig.PLAY_FILE_PATH with ConnectFile instead of connecting a device. The result
        /// of either is only logged.
        /// </summary>
        public void ConnectDevice(int iPlayer)
        {
            if (iPlayer < 0 || iPlayer >= syvevoControllers.Count)
                return;

            if (syvevoControllers[iPlayer] == null)
                return;

            // Negative channel IDs mean playback from SYVEVOConfig.PLAY_FILE_PATH instead of a
            // device connection.
            if (syvevoControllers[iPlayer].GetChannelID() < 0) {
              bool bConnect = syvevoControllers[iPlayer].ConnectFile(SYVEVOConfig.PLAY_FILE_PATH);
              Debug.Log("ConnectFile " + bConnect );
              return;
            }


            bool bLocalConnect = syvevoControllers[iPlayer].Connect();
            Debug.Log("ConnectDevice " + bLocalConnect );
        }

        /// <summary>
        /// Ignores an out-of-range index or an empty slot. Otherwise the controller's Disconnect is
        /// called.
        /// </summary>
        public void DisconnectDevice(int iPlayer)
        {
            if (iPlayer < 0 || iPlayer >= syvevoControllers.Count)
                return;

            if (syvevoControllers[iPlayer] == null)
                return;

            Debug.Log("DisconnectDevice" );
            syvevoControllers[iPlayer].Disconnect();
        }

        /// <summary>
        /// Chooses the capture type for every controller. RAWMOTION is used when isRecordRawData is
        /// set. Otherwise RAWMOTION_V2 is used when SYVEVOConfig.bEnableFullRawData is set, and
        /// MOTION_FOR_GAIT in the remaining case. The log labels every non-raw choice as MOTION.
        /// </summary>
        public void OnStartMocap()
        {
          lock(lockThreadObj) {
            int size = syvevoControllers.Count;
            for (int i = 0; i < size; ++i) {
                bool bret;
                if (isRecordRawData) {
                    bret = syvevoControllers[i].DoCapture(eMocapDataType.SYVEVO_MOCAP_TYPE_RAWMOTION);
                }
                else {
                  if (SYVEVOConfig.bEnableFullRawData) {
                    bret = syvevoControllers[i].DoCapture(eMocapDataType.SYVEVO_MOCAP_TYPE_RAWMOTION_V2);
                  }
                  else {
                    bret = syvevoControllers[i].DoCapture(eMocapDataType.SYVEVO_MOCAP_TYPE_MOTION_FOR_GAIT);
                  }
                }

                Debug.Log("smocap " + i + ":" + (isRecordRawData ? "SYVEVO_MOCAP_TYPE_RAWMOTION" : "SYVEVO_MOCAP_TYPE_MOTION") + " " + bret);
            }
          }
        }

        /// <summary>
        /// Returns false when no delegate is bound. Otherwise it returns the delegate's answer.
        /// </summary>
        public bool IsManusCoreConnected()
        {
          if (mxCheckManusConnected == null) {
            return false;
          }

          return mxCheckManusConnected();
        }
    }
}
