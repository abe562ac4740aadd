/*
 * Acts as the scene's single hub for three jobs: streaming motion data to remote peers over UDP
 * and TCP, loading and saving avatar models, and connecting to a Manus host. A background thread
 * listens on a UDP port for announcements. When every controller is ready, it parses a TCP port
 * plus channel and UDP-port pairs and opens one TCP connection per remote address. Each
 * SyvevoConnect answers requests on its own thread and queues UDPCommand records. A main-thread
 * coroutine drains those records into per-connection stream targets and sends bone packets every
 * fixed update. Background threads hand Unity work back through mainThreadAction, which Update
 * drains. The model loaders set isLoading and loadModelType, and the FBX, VRM or asset-bundle
 * callbacks read them to either copy a new file into the avatar store or load a stored folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using AOT;
using Manus.CoreSDK;
using SFB;
using TriLibCore;
using TriLibCore.Extensions;
using TriLibCore.General;
using TriLibCore.Mappers;
using TriLibCore.Textures;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;
using Color = UnityEngine.Color;
using Debug = UnityEngine.Debug;
using SYVEVOTypes;
using VRM;
using UniGLTF.Utils;
using UnityEngine.PlayerLoop;
using Manus;

namespace SYVEVO
{
    public class MOXIPManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first Awake and cleared in OnDestroy; a second instance logs an error and
        /// skips all initialization, so it never listens or streams.
        /// </summary>
        private static MOXIPManager _instance;
        public static MOXIPManager instance => _instance;

        /// <summary>
        /// Same counter that LateUpdate passes to MxPushSender before incrementing it, so readers
        /// see the number of the next frame to be pushed.
        /// </summary>
        public uint Timestamp => frameCount;

        [Header("Syvevo")]
        public SYVEVOManager manager;
        public SYVEVOBoneBindMenuCtrl bindBoneMenu;
        public MOXIUIManager uiManager;
        public SYVEVOVmcSettingMenu vmcSettingMenu;

        [Header("Scene")] 
        public Camera mainCamera;
        
        [Header("TriLib")]
        [SerializeField]
        private HumanoidAvatarMapper _humanoidAvatarMapper;

        [SerializeField]
        private GameObject loadingPanel;

        [SerializeField]
        private Slider loadingBar;

        [SerializeField]
        private GameObject _modelImportWrapper;

        [SerializeField]
        private Camera renderTextureIconCamera;

        [SerializeField]
        protected AssetLoaderOptions AssetLoaderOptions;

        /// <summary>
        /// Serialized, so values saved in the scene replace these defaults: the UDP listen port and
        /// the TCP connect wait, in milliseconds, used by TCPConnect.
        /// </summary>
        [SerializeField, Header("Socket Data")]
        private Struct_Internet addr = new Struct_Internet
        {
            udpStartPort = 10100,
            connectTimeOutMS = 5000,
        };

        [Header("Debug")]
        [SerializeField]
        public bool debugNoConnect = false;

        /// <summary>
        /// Request ids exchanged with TCP peers: SendMessage switches on them, and
        /// HEADER_AQUIRE_CHANNEL_INFO is the first message each new connection sends.
        /// HEADER_AQUIRE_ROBOT_MOTION_PY also appears as a UDP command type in UDPSenderThread.
        /// </summary>
        public const byte   HEADER_AQUIRE_CHANNEL_INFO      = 0xCF;
        public const byte   HEADER_AQUIRE_RELATIVE_MOTION   = 2;
        public const byte   HEADER_AQUIRE_LOCAL_MOTION      = 3;
        public const byte   HEADER_AQUIRE_LOCAL_MOTION_PY   = 6;
        public const byte   HEADER_AQUIRE_ROBOT_MOTION_PY   = 16;
        public const byte   HEADER_AQUIRE_INITIAL_POSE      = 4;
        public const byte   HEADER_AQUIRE_INITIAL_POSE_PY   = 5;
        public const byte   HEADER_AQUIRE_INITIAL_POSE_PY_ROBOT = 17;

        /// <summary>
        /// Unsigned, so it wraps to 0 after uint.MaxValue frames instead of throwing.
        /// </summary>
        private uint frameCount = 0;

        private List<ManusHost> m_ManusHostList = null;

        public UnityEvent mxAfterManusRefresh;

        /// <summary>
        /// Filled by the UDP receive thread and emptied by Update; the queue object itself is the
        /// lock both sides use.
        /// </summary>
        private Queue<Action> mainThreadAction = new Queue<Action>();

        /// <summary>
        /// Holds "hostName|ipAddress" from the last ConnectManusCore call; GetManusConnectedHost
        /// returns it only while the hub reports Connected.
        /// </summary>
        private string mxManusConnectedHost = "";
        private bool mxbAutoConnectManus = false;

        //public for c# test
        public List<ManusHost> GetManusHostList()
        {
            return m_ManusHostList;
        }

        // 모션캡쳐 시작 가능 여부
        private bool isStartMocap
        {
            // Read on the UDP receive thread. It is true only if the manager exists, there is at
            // least one controller, and every controller has a nonzero id and passes the readiness
            // check: either its channel id is -1 and the device status is at least
            // CCC_OperatingMode, or the status equals CCC_SetMotionRetargetInfo. One failing
            // controller makes the whole result false.
            get
            {
                if (manager == null)
                    return false;

                List<SYVEVOController> controllers = manager.GetMxControllers();
                if (controllers.Count < 1)
                    return false;

                foreach (var controller in controllers)
                {
                    var id = controller.GetSyvevoID();
                    if (id == 0)
                        return false;

                    var statusCode = MOXICFunction.MxCGetDeviceStatus(id);
                    if (controller.GetChannelID() != -1 || statusCode < (int)eConnectionCode.CCC_OperatingMode)
                    {
                        if (statusCode != (int)eConnectionCode.CCC_SetMotionRetargetInfo)
                            return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Static and tagged with MonoPInvokeCallback so native code can call it under AOT; it
        /// reads the pointer as an ANSI string and logs it.
        /// </summary>
        [AOT.MonoPInvokeCallback(typeof(SYVEVOTypes.MxDebugCallback))]
        public static void OnDebugCallback(IntPtr requestLog)
        {
            Debug.Log(Marshal.PtrToStringAnsi(requestLog));
        }
        /// <summary>
        /// Initialization order: claim the singleton, start Manus discovery, prepare TriLib
        /// options, hook UI callbacks, and last, bind the UDP listener. If that port is taken,
        /// Socket.Bind throws and only the listener setup is lost.
        /// </summary>
        private void Awake()
        {
            if (_instance != null)
            {
                Debug.LogError("There is only MOXIPManager on the scene");
                return;
            }
            _instance = this;
            
            InitManusCore();
            InitTriLibCore();
            InitCallback();
            
            UDPStartConnection();
        }

        // Start is called before the first frame update
        private void Start()
        {
            // Turns all Debug logging off in non-debug builds; Awake's messages have already been
            // written by this point.
            Debug.unityLogger.logEnabled = Debug.isDebugBuild;

            // Applies the manager's FPS and foot-constraint display flags to the shared info text,
            // if that text exists in the scene.
            var footConstraintText = SYVEVOCommonInfoText.Instance();
            if (footConstraintText != null)
            {
                footConstraintText.EnableFPSText(manager.bShowFPS);
                footConstraintText.EnableFCText(manager.bShowFootConstraint);
                footConstraintText.UpdateFCText(manager.bEnableFootConstraint);
            }

            if (manager != null)
            {
                // Connection results from the manager come back to onSyvevoConnectionResponse, and
                // the manager asks IsManusCoreConnected whenever it needs to know the Manus state.
                manager.mxConnectResponse.AddListener(this.onSyvevoConnectionResponse);
                manager.mxCheckManusConnected = new SYVEVOManager.CheckManusConnectedCB(IsManusCoreConnected);
            }

            // The first MxPushSender call in LateUpdate therefore sends frame 0.
            frameCount = 0;
        }

        private void OnDestroy()
        {
            // TCP comes down first: each connection's Close queues a UDP removal command. Then
            // UDPStopConnect sets isUDPClose, so the receive thread's failure path does not
            // schedule a restart.
            TCPStopConnect();

            UDPStopConnect();

            _instance = null;

            if (manager != null)
                manager.mxConnectResponse.RemoveListener(this.onSyvevoConnectionResponse);
        }

        private void Update()
        {
            // The lock is held while the actions run, so a background thread that wants to enqueue
            // waits until the whole batch has finished; the only action queued here is the UDP
            // restart.
            lock (mainThreadAction)
            while (mainThreadAction.TryDequeue(out var action))
            {
                action();
            }
        }
        
        private void LateUpdate()
        {
            // Refreshes the FPS text each frame when enabled, then pushes the sender data tagged
            // with the current frame number.
            var footConstraintText = SYVEVOCommonInfoText.Instance();
            if (footConstraintText != null && manager.bShowFPS)
            {
                footConstraintText.UpdateFPSText(manager.getFPSString());
            }
            
            // Submit motion sync data
            SYVEVOSenderCFunction.MxPushSender(frameCount);
            
            // Incremented after the push, so each push carries the number of the frame in which it
            // was made.
            frameCount += 1;
        }

        /// <summary>
        /// Uses the live channel id, falling back to the file channel id when the live one is
        /// negative; UpdateMotionDataToSender and ReleaseSender pick the channel the same way, so
        /// all three address the same sender slot.
        /// </summary>
        public void SetupSender(MOXIPController pCtrl)
        {
            var channel = pCtrl.GetChannelID();
            if (channel < 0) channel = pCtrl.GetFileChannelID();
            SYVEVOToolHelperV2.InitialBoneToSender(pCtrl, channel);
        }

        public void UpdateMotionDataToSender(MOXIPController pCtrl)
        {
            var channel = pCtrl.GetChannelID();
            if (channel < 0) channel = pCtrl.GetFileChannelID();
            SYVEVOToolHelperV2.UpdateMotionToSender(pCtrl, channel);
        }

        public void ReleaseSender(MOXIPController pCtrl)
        {
            var channel = pCtrl.GetChannelID();
            if (channel < 0) channel = pCtrl.GetFileChannelID();
            SYVEVOSenderCFunction.MxReleaseSender(channel);
        }

        #region TCPMessage

        // 요청 관련 TCP Action Code
        public void TCPStopConnect()
        {
            // Closes and forgets every TCP peer under the dictionary lock. isStopTCPFlag makes a
            // receive thread that is ending at the same moment return from RemoveTCPConnect
            // without touching the dictionary, which is cleared here in one go.
            lock (_connectData)
            {
                isStopTCPFlag = true;
                foreach (KeyValuePair<IPAddress, SyvevoConnect> item in _connectData)
                {
                    SyvevoConnect obj = item.Value;
                    if (obj != null)
                        obj.Close();
                }
                _connectData.Clear();
                isStopTCPFlag = false;
            }
        }

        /// <summary>
        /// Called by a connection's receive thread as its loop ends, so the same address can
        /// connect again on the next UDP announcement.
        /// </summary>
        protected void RemoveTCPConnect(IPAddress target)
        {
            if (isStopTCPFlag) return;
                
            lock (_connectData)
            if (_connectData.ContainsKey(target))
            {
                _connectData.Remove(target);
            }
        }

        // TCP BODY BONE UPDATE
        public void TCPBroadcastBoneUpdate()
        {
            // Wired as the UI refresh callback. Every connected peer re-sends its bone-name
            // packets and switches its UDP stream to state 1; the sends run on the calling thread
            // while the dictionary lock is held.
            lock (_connectData)
            foreach (SyvevoConnect obj in _connectData.Values)
            {
                if (obj != null)
                    obj.SendMessage(HEADER_AQUIRE_RELATIVE_MOTION);
            }
        }

        // TCP INIT BONE UPDATE
        public void TCPBroadcastInitUpdate(int channel)
        {
            // Re-sends initial-pose packets to every peer, limited to the given channel; a
            // negative channel means all valid channels.
            lock (_connectData)
            foreach (SyvevoConnect obj in _connectData.Values)
            {
                if (obj != null)
                    obj.SendMessage(HEADER_AQUIRE_INITIAL_POSE, channel);
            }
        }

        /// <summary>
        /// Runs on the UDP receive thread. Repeated announcements from an address that already has
        /// a connection return at once.
        /// </summary>
        private void TCPConnect(IPAddress targetIPAddr, int targetPort, byte[] channels, int[] udpPorts)
        {
            lock (_connectData)
            if (_connectData.ContainsKey(targetIPAddr))
                return;

            // Connects only if at least one announced channel maps to a controller with a nonzero
            // id that passes the same readiness test as isStartMocap.
            bool canConnect = false;
            for (int i = 0; i < channels.Length; i++)
            {
                var c = GetSYVEVOController(channels[i]);
                // Channel 0xFF with no controller of its own falls back to the controller
                // registered under -1.
                if (c == null && channels[i] == 0xFF)
                {
                    c = GetSYVEVOController(-1);
                }
                
                if (c != null)
                {
                    var targetID = c.GetSyvevoID();
                    if (targetID != 0)
                    {
                        var hubState = MOXICFunction.MxCGetDeviceStatus(targetID);

                        if (c.GetChannelID() == -1)
                        {
                            if (hubState >= (int)eConnectionCode.CCC_OperatingMode)
                            {
                                canConnect = true;
                                break;
                            }
                        } else
                        {
                            if (hubState == (int)eConnectionCode.CCC_SetMotionRetargetInfo)
                            {
                                canConnect = true;
                                break;
                            }
                        }
                    }
                }
            }

            if (!canConnect)
            {
                return;
            }

            Debug.Log($"TCPConnect {targetIPAddr}:{targetPort}");

            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Waits up to connectTimeOutMS for the asynchronous connect, which blocks the UDP
            // receive thread meanwhile; a socket that is still not connected is closed and nothing
            // is stored.
            socket.BeginConnect(targetIPAddr, targetPort, null, null).AsyncWaitHandle.WaitOne(addr.connectTimeOutMS, true);
            if (!socket.Connected)
            {
                Debug.Log("S:Connect TimeOut");
                socket.Close();
                return;
            }

            // The SyvevoConnect constructor starts that peer's receive thread, which at once asks
            // for channel info.
            lock (_connectData)
            {
                SyvevoConnect pSyvevoTCPConnect = new SyvevoConnect(this, socket, channels, udpPorts);
                _connectData.Add(targetIPAddr, pSyvevoTCPConnect);
            }
        }
        #endregion

        #region UDPStream

        /// <summary>
        /// The restart path passes reset=true and leaves isUDPClose as it is; a normal start clears
        /// it. sendMotionData is allocated once and after that only grows in the sender coroutine.
        /// </summary>
        private void UDPStartConnection(bool reset=false)
        {
            if (!reset)
            {
                isUDPClose = false;
            }

            if (sendMotionData == null)
            {
                sendMotionData = new byte[iMaxSendMotionData];
            }

            // Listens on every local interface at udpStartPort; ReceiveFrom fills
            // _udpRemoteEndPoint with each sender's address.
            _udpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Any, addr.udpStartPort);
            _udpSocket.Bind(localEndPoint);

            // 메시지를 보낸 IP를 저장할 EndPoint
            IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
            _udpRemoteEndPoint = remoteEndPoint;

            // Each call starts a fresh receive thread and a fresh sender coroutine; both loop only
            // while _udpSocket is not null.
            udpThreadReceive = new Thread(UDPReceiveThread);
            udpThreadReceive.IsBackground = true;
            udpThreadReceive.Start();

            StartCoroutine(UDPSenderThread());
        }

        /// <summary>
        /// Blocks on ReceiveFrom for each datagram. Any exception closes the socket, unless
        /// UDPStopConnect already did, and sets it to null. After a one-second pause, a restart is
        /// queued for Update, because StartCoroutine has to run on the main thread. This thread
        /// then exits, and the restart creates its replacement.
        /// </summary>
        private void UDPReceiveThread()
        {
            int totalLen = 0;
            while (_udpSocket != null)
            {
                totalLen = 0;
                int len = 0;
                try { 
                    len = _udpSocket.ReceiveFrom(udpRecvData, SocketFlags.None, ref _udpRemoteEndPoint);
                }
                catch (Exception err)
                {
                    Debug.Log($"UDPReceiveThread Exception {err}");
                    if (!isUDPClose)
                    {
                        _udpSocket.Close();
                    }   
                    _udpSocket = null;
                    Thread.Sleep(1000);
                    if (!isUDPClose)
                    {
                        var socketAction = new Action(() =>
                        {
                            UDPStartConnection(true);
                        });

                        lock (mainThreadAction)
                        mainThreadAction.Enqueue(socketAction);
                    }
                    break;
                }
                
                // While any controller is not ready, each datagram is discarded and every existing
                // TCP peer is closed; debugNoConnect skips this gate.
                if (!debugNoConnect && !isStartMocap)
                {
                    TCPStopConnect();
                    continue;
                }

                var addr_server = (IPEndPoint)_udpRemoteEndPoint;
                Debug.Log($"UDP Data from {addr_server.Address}");

                // TryGetData parses one packet from the datagram, and 12 is taken off its length
                // before the payload is read. The payload starts with a 2-byte TCP port, followed
                // by 3-byte groups of a one-byte channel and a 2-byte UDP port, read by
                // BitConverter in host byte order.
                if (SYVEVOToolHelper.TryGetData(udpRecvData, len, ref totalLen, out var packet))
                {
                    packet.length -= 12;
                    if (packet.length > 2)
                    {
                        int targetPort = BitConverter.ToUInt16(packet.data);
                        // Worked example: a reduced length of 8 gives (8-2)/3 = 2 channels. The
                        // loop reads a channel at offset 2 with its port at 3–4, then a channel at
                        // 5 with its port at 6–7, and stops at i=8 because 10 is not below 8.
                        int channelCount = (packet.length - 2) / 3;
                        if (channelCount >= 0)
                        {
                            byte[] channels = new byte[channelCount];
                            int[] udpPorts = new int[channelCount];

                            int idx = 0;
                            for (int i = 2; i + 2 < packet.length; i += 3)
                            {
                                channels[idx] = packet.data[i];
                                udpPorts[idx] = BitConverter.ToUInt16(packet.data, i + 1);
                                Debug.Log($"channel:{channels[idx]} udpPort:{udpPorts[idx]}");
                                idx++;
                            }

                            TCPConnect(addr_server.Address, targetPort, channels, udpPorts);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the main thread once per physics step. Monitor.TryEnter keeps it from ever
        /// blocking on the command lock; if a producer holds the lock, the commands wait for the
        /// next step. Commands 1, 2, 3 and HEADER_AQUIRE_ROBOT_MOTION_PY create or replace the
        /// target for a connection; command 0 removes it.
        /// </summary>
        IEnumerator UDPSenderThread()
        {
            while (_udpSocket != null)
            {
                // Dequeue 목표 대상 리스트
                if (Monitor.TryEnter(_udpCommands))
                {
                    while (_udpCommands.Count > 0)
                    {
                        var command = _udpCommands.Dequeue();
                        switch (command.commandType)
                        {
                            case 1:
                            case 2:
                            case 3:
                            case HEADER_AQUIRE_ROBOT_MOTION_PY:
                                var target = new UDPTarget
                                {
                                    socketIdx = command.socketIdx,
                                    channel = command.channel,
                                    state = command.commandType,
                                    target = new IPEndPoint[command.channel.Length],
                                    targetController = new SYVEVOController[command.channel.Length],
                                };

                                // Each channel is resolved to a live controller first, then to a
                                // file controller. An unresolved channel keeps a null controller
                                // and endpoint, and the send loop skips it.
                                for (int i = 0; i < command.channel.Length; i++)
                                {
                                    int c = command.channel[i];
                                    target.targetController[i] = manager.GetSYVEVOController(c);
                                    if (target.targetController[i] == null)
                                        target.targetController[i] = manager.GetSYVEVOControllerFile(c);
                                    
                                    if (target.targetController[i] == null)
                                        continue;

                                    int port = command.udpPort[i];
                                    Debug.Log($"c:{c} port:{port}");
                                    // The endpoint pairs the TCP peer's address with the UDP port
                                    // that peer announced for this channel.
                                    if (command.ipAddr != null)
                                    {
                                        target.target[i] = new IPEndPoint(IPAddress.Parse(command.ipAddr), port);
                                        Debug.Log($"channel:{target.targetController[i].GetChannelID()} startPos:{target.targetController[i].mxAvatarBase.position}");
                                    }
                                }

                                // Keyed by socketIdx, so a new motion request from the same
                                // connection replaces its earlier stream mode instead of adding a
                                // second stream.
                                if (udpTarget.ContainsKey(target.socketIdx))
                                {
                                    udpTarget[target.socketIdx] = target;
                                } else
                                {
                                    udpTarget.Add(target.socketIdx, target);
                                }
                                break;
                            case 0:
                                if (udpTarget.ContainsKey(command.socketIdx))
                                {
                                    udpTarget.Remove(command.socketIdx);
                                }
                                break;
                        }
                    }

                    Monitor.Exit(_udpCommands);
                }

                // Streams one packet per resolved channel to its endpoint. Controllers without a
                // target avatar are skipped.
                foreach (var t_target in udpTarget)
                {
                    var target = t_target.Value;
                    int state = target.state;
                    switch (state)
                    {
                        case 1:
                            for (int i = 0; i < target.channel.Length; i++)
                            {
                                SYVEVOController controller = target.targetController[i];
                                if (controller == null || controller.mxTargetAvatar == null)
                                    continue;

                                var p = ((controller as MOXIPController).AllSkeletonsNum);
                                // The buffer needs 28 + 4 bytes per skeleton. For example, 60
                                // skeletons need 268 bytes, which fits the initial 2048; the
                                // buffer is replaced only when a larger size is needed.
                                var pSize = 28 + p * 4;

                                if (iMaxSendMotionData < pSize)
                                {
                                    sendMotionData = new byte[pSize];
                                    iMaxSendMotionData = pSize;
                                }

                                var channel = controller.GetChannelID();
                                if (channel == -1)
                                    channel = controller.GetFileChannelID();

                                // State 1 builds a packet of type 1 with both flags false; a
                                // returned size below 1 means nothing is sent.
                                var sendSize = SYVEVOToolHelper.BoneTransformToPacketData(controller, channel, 1, sendMotionData, false, false);
                                if (sendSize >= 1)
                                {
                                    _udpSocket.SendTo(sendMotionData, sendSize, SocketFlags.None, target.target[i]);
                                }
                            }
                            break;
                        case 2:
                        case 3:
                            for (int i = 0; i < target.channel.Length; i++)
                            {
                                SYVEVOController controller = target.targetController[i];
                                if (controller == null || controller.mxTargetAvatar == null)
                                    continue;

                                var p = ((controller as MOXIPController).AllSkeletonsNum);
                                var pSize = 28 + p * 4;

                                if (iMaxSendMotionData < pSize)
                                {
                                    sendMotionData = new byte[pSize];
                                    iMaxSendMotionData = pSize;
                                }

                                var channel = controller.GetChannelID();
                                if (channel == -1)
                                    channel = controller.GetFileChannelID();

                                // States 2 and 3 both build a type-2 packet with the first flag
                                // set; only state 3 sets the last flag.
                                var sendSize = SYVEVOToolHelper.BoneTransformToPacketData(controller, channel, 2, sendMotionData, true, (target.state == 3));
                                if (sendSize >= 1)
                                {
                                    _udpSocket.SendTo(sendMotionData, sendSize, SocketFlags.None, target.target[i]);
                                }
                            }
                            break;
                    }
                }

                // Paces the sending to the fixed timestep rather than the render frame rate.
                yield return new WaitForFixedUpdate();
            }
        }

        /// <summary>
        /// Called from connection receive threads and from main-thread broadcasts; taking the full
        /// lock here pairs with TryEnter in the coroutine.
        /// </summary>
        protected void AddUDPCommand(UDPCommand command)
        {
            lock (_udpCommands)
            {
                _udpCommands.Enqueue(command);
            }
        }

        /// <summary>
        /// isUDPClose is set before Close, so the exception Close raises in the blocked ReceiveFrom
        /// is handled without a restart. Does nothing when the socket is already null.
        /// </summary>
        public void UDPStopConnect()
        {
            if (_udpSocket != null)
            {                
                isUDPClose = true;
                _udpSocket.Close();
                _udpSocket = null;
            };
        }

        // UDP Socket Data
        private Socket _udpSocket;
        private EndPoint _udpRemoteEndPoint;
        private byte[] sendMotionData;
        private Thread udpThreadReceive;
        private bool isUDPClose = false;
        private Queue<UDPCommand> _udpCommands = new Queue<UDPCommand>();
        /// <summary>
        /// Tracks the current length of sendMotionData and is raised whenever the buffer is
        /// replaced with a bigger one.
        /// </summary>
        private int iMaxSendMotionData = 2048;
        /// <summary>
        /// Receive buffer for announcement datagrams; TryGetData reads only the first len bytes of
        /// each.
        /// </summary>
        private byte[] udpRecvData = new byte[1024];
        /// <summary>
        /// Read and written only inside the sender coroutine, so it needs no lock.
        /// </summary>
        private Dictionary <int, UDPTarget> udpTarget= new Dictionary<int, UDPTarget>();

        /// <summary>
        /// Arrays indexed in parallel: entry i of target and targetController belongs to
        /// channel[i], and state picks the packet format.
        /// </summary>
        protected class UDPTarget
        {
            public int socketIdx;
            public byte[] channel;
            public int state;
            public IPEndPoint[] target;
            public SYVEVOController[] targetController;
        }

        [Serializable]
        private struct Struct_Internet
        {
            public int udpStartPort;
            public int connectTimeOutMS;
        }

        /// <summary>
        /// commandType 0 stops streaming for socketIdx; the other values give the stream state. The
        /// channel and udpPort arrays are parallel.
        /// </summary>
        protected struct UDPCommand
        {
            public int socketIdx;
            public string ipAddr;
            public byte[] channel;
            public int[] udpPort;
            public int commandType;
        }

        // TCP Socket Data
        private bool isStopTCPFlag = false;
        /// <summary>
        /// At most one connection per remote address; the dictionary also serves as the lock for
        /// every TCP bookkeeping method.
        /// </summary>
        private Dictionary<IPAddress, SyvevoConnect> _connectData = new Dictionary<IPAddress, SyvevoConnect>();
        /// <summary>
        /// One per TCP peer. Its receive thread answers each complete incoming packet by calling
        /// SendMessage with the packet's id, and motion requests register UDP streaming through
        /// AddUDPCommand.
        /// </summary>
        protected class SyvevoConnect
        {
            /// <summary>
            /// Increased by each constructor, so every connection gets its own socketIdx, which is
            /// the key for its stream in udpTarget.
            /// </summary>
            static int nowSocketIdx = 0;
            int socketIdx;
            MOXIPManager _player;
            bool _isDestroy;
            Thread threadReceive;
            Socket clientSocket;
            IPAddress targetIPAddress;
            string ipAddr;
            byte[] channel;
            int[] udpPorts;

            object lockPacketQueue;
            byte[] sendBuffer = new byte[2048];
            int maxSendBuffer = 2048;
            Queue<SYVEVOToolHelperV2.SyvevoSocketData> packetQueue = new Queue<SYVEVOToolHelperV2.SyvevoSocketData>();
            /// <summary>
            /// Parallel lists of the announced channels that map to a controller and their UDP
            /// ports, rebuilt by each channel-info request. channelVaild is also the lock that
            /// keeps sends from the receive thread and from broadcasts from interleaving.
            /// </summary>
            List<byte> channelVaild = new List<byte>();
            List<int> udpPortVaild = new List<int>();
            public SyvevoConnect(MOXIPManager self, Socket target, byte[] channels, int[] udpPorts)
            {
                // The receive thread starts last, after the address and channel data it uses have
                // been set.
                socketIdx = nowSocketIdx;
                nowSocketIdx += 1;

                _player = self;
                _isDestroy = false;

                clientSocket = target;
                channel = channels;
                this.udpPorts = udpPorts;
                targetIPAddress = ((IPEndPoint)clientSocket.RemoteEndPoint).Address;
                ipAddr = targetIPAddress.ToString();
                
                threadReceive = new Thread(ReceiveMessage);
                threadReceive.IsBackground = true;
                threadReceive.Start();
                Debug.Log("connect by " + ipAddr);
            }

            /// <summary>
            /// Queues command 0 so the coroutine stops streaming to this peer, marks the connection
            /// destroyed, and closes the socket, which ends the receive loop. It can run more than
            /// once; an extra removal finds no entry and does nothing.
            /// </summary>
            public void Close()
            {
                lock (packetQueue)
                {
                    packetQueue.Clear();
                }
                _player.AddUDPCommand(setCommand(0));

                _isDestroy = true;
                if (clientSocket != null)
                    clientSocket.Close();
            }


            /// <summary>
            /// Sends the channel-info request first, then reads in a loop. Bytes that do not yet
            /// form a whole packet are kept and placed before the next read. Example: 100 bytes
            /// arrive and packets consume 80, so 20 are kept; a following 50-byte read becomes a
            /// 70-byte buffer to parse.
            /// </summary>
            private void ReceiveMessage()
            {
                var buffer = new byte[1024];
                var remain = new byte[0];
                int len = 0;
                byte[] receiveData;
                int nRemain = 0;

                SendMessage(HEADER_AQUIRE_CHANNEL_INFO);

                while (!_isDestroy && clientSocket.Connected)
                {
                    try
                    {
                        len = clientSocket.Receive(buffer);
                    } catch (Exception)
                    {
                        Close();
                        break;
                    }
                    
                    if (nRemain > 0)
                    {
                        // len is grown by the carried bytes so parsing stays within remain plus
                        // the new data.
                        receiveData = SYVEVOToolHelper.ConcatArray(remain, buffer);
                        len += remain.Length;
                        buffer = new byte[1024];
                    }
                    else
                        receiveData = buffer;

                    // Receive returns 0 when the peer shuts the connection down gracefully; that
                    // case, like a Close from elsewhere, ends the loop.
                    if (len == 0 || _isDestroy)
                    {
                        Close();
                        break;
                    }

                    int totalLen = 0;
                    // Every complete packet is answered with SendMessage using its id; ids that
                    // match no case produce no reply.
                    while (SYVEVOToolHelper.TryGetData(receiveData, len, ref totalLen, out var packet))
                    {
                        Debug.Log($"totalLen:{len} id:{packet.id} length:{packet.length} channel:{packet.channel} timestamp:{packet.timestamp}");
                        SendMessage((byte)packet.id);
                    }

                    // totalLen is how far TryGetData consumed, so the tail beyond it is copied for
                    // the next round.
                    nRemain = len - totalLen;
                    if (nRemain > 0)
                    {
                        remain = new byte[nRemain];
                        Array.Copy(receiveData, totalLen, remain, 0, nRemain);
                    }
                }   

                // Frees the address so a later announcement can connect again; skipped while
                // TCPStopConnect is clearing everything.
                _player.RemoveTCPConnect(targetIPAddress);
                Debug.Log("close " + ipAddr);
            }
            
            /// <summary>
            /// Runs on the receive thread or on the thread of a broadcast caller, and returns
            /// quietly once the socket is disconnected.
            /// </summary>
            public void SendMessage(byte type, int targetChannel = -1)
            {
                int sendSize = 0;
                if (!clientSocket.Connected)
                    return;

                lock (channelVaild)
                switch (type)
                {
                    // Rebuilds the valid channel and port lists from the announced channels, using
                    // the same 0xFF-to-(-1) fallback as TCPConnect. If none is valid, the
                    // connection closes; otherwise the valid list is sent back.
                    case HEADER_AQUIRE_CHANNEL_INFO:
                        channelVaild.Clear();
                        udpPortVaild.Clear();
                        for (int i = 0; i < channel.Length; i++)
                        {
                            if (channel[i] >= 0 && channel[i] <= 255)
                            {
                                var c = _player.manager.GetSYVEVOController(channel[i]);
                                if (c == null && channel[i] == 0xFF)
                                {
                                    c = _player.manager.GetSYVEVOController(-1);
                                }

                                if (c != null)
                                {
                                    channelVaild.Add(channel[i]);
                                    udpPortVaild.Add(udpPorts[i]);
                                }
                            }
                        }

                        if (channelVaild.Count < 1)
                        {
                            Close();
                            return;
                        }

                        sendSize = SYVEVOToolHelper.PrepraeDataPacket(type, 0, channelVaild.ToArray(), sendBuffer);
                        clientSocket.Send(sendBuffer, sendSize, SocketFlags.None);
                        break;
                    // 전처리 모션 - 퍼스널 모캡 모션 (Send Raw Motion Data)
                    // 전처리 모션 - 동상 리타겟팅(Send Retarget Motion Data)
                    // 전처리 모션 - 로봇 리타겟팅(Send Robot Retarget Motion Data for python / IK python)
                    case HEADER_AQUIRE_RELATIVE_MOTION:
                    case HEADER_AQUIRE_LOCAL_MOTION:
                    case HEADER_AQUIRE_LOCAL_MOTION_PY:
                        // Sends one bone-name packet per valid channel. A channel whose controller
                        // has gone sends an empty packet instead, so the peer still gets one reply
                        // per channel.
                        foreach (var c in channelVaild)
                        {
                            int validChannel = c;
                            
                            var controller = _player.GetSYVEVOController(validChannel);
                            if (controller == null && validChannel == 0xFF)
                            {
                                controller = _player.GetSYVEVOController(-1);
                            }
                            Debug.Log($"aaa:{validChannel}");
                            if (controller == null)
                            {
                                sendSize = SYVEVOToolHelper.EmptyPacket(type, sendBuffer);
                                clientSocket.Send(sendBuffer, sendSize, SocketFlags.None);
                                continue;
                            }

                            var p = ((controller as MOXIPController).AllSkeletonsNum);
                            // Bone-name packets reserve 400 bytes per skeleton; for example, 60
                            // skeletons grow the send buffer to 24000 bytes, and it is never
                            // shrunk.
                            var pSize = p * 400;

                            if (maxSendBuffer < pSize)
                            {
                                sendBuffer = new byte[pSize];
                                maxSendBuffer = pSize;
                            }

                            var channel = controller.GetChannelID();
                            if (channel == -1)
                                channel = controller.GetFileChannelID();

                            sendSize = SYVEVOToolHelper.BoneNamesToPacket(controller, channel, type, sendBuffer, true);
                            clientSocket.Send(sendBuffer, sendSize, SocketFlags.None);
                        }
                        
                        // Maps the request to a stream state (relative → 1, local → 2, local PY →
                        // 3) and queues it, so the coroutine starts streaming to this peer's UDP
                        // ports in that format.
                        int commandState = 0;
                        if (type == HEADER_AQUIRE_RELATIVE_MOTION)
                            commandState = 1;
                        if (type == HEADER_AQUIRE_LOCAL_MOTION)
                            commandState = 2;
                        if (type == HEADER_AQUIRE_LOCAL_MOTION_PY)
                            commandState = 3;

                        _player.AddUDPCommand(setCommand(commandState));
                        break;

                    // Sends initial-pose packets for the valid channels, or only for targetChannel
                    // when that is 0 or more. The PY variant sets the last builder flag, zero-size
                    // results are skipped, and no UDP command is queued.
                    case HEADER_AQUIRE_INITIAL_POSE:
                    case HEADER_AQUIRE_INITIAL_POSE_PY:
                        foreach (var c in channelVaild)
                        {
                            int validChannel = c;
                            if (targetChannel >= 0)
                            {
                                if (validChannel != targetChannel)
                                    continue;
                            }

                            var controller = _player.GetSYVEVOController(validChannel);
                            if (controller == null && validChannel == 0xFF)
                            {
                                controller = _player.GetSYVEVOController(-1);
                            }

                            if (controller == null)
                                continue;

                            var p = ((controller as MOXIPController).AllSkeletonsNum);
                            var pSize = p * 400;

                            if (maxSendBuffer < pSize)
                            {
                                sendBuffer = new byte[pSize];
                                maxSendBuffer = pSize;
                            }

                            var channel = controller.GetChannelID();
                            if (channel == -1)
                                channel = controller.GetFileChannelID();

                            sendSize = SYVEVOToolHelper.InitialBoneToPacketData(controller, channel, type, sendBuffer, (type == HEADER_AQUIRE_INITIAL_POSE_PY));
                            if (sendSize != 0)
                            {
                                clientSocket.Send(sendBuffer, sendSize, SocketFlags.None);
                            }
                        };
                        break;
                }
            }

            /// <summary>
            /// ToArray copies the current valid lists, so a later channel-info request does not
            /// change a command already in the queue.
            /// </summary>
            private UDPCommand setCommand(int commandType)
            {
                return new UDPCommand
                {
                    socketIdx = this.socketIdx,
                    ipAddr = ipAddr,
                    channel = channelVaild.ToArray(),
                    commandType = commandType,
                    udpPort = udpPortVaild.ToArray()
                };
            }
        }
        #endregion

        #region TEST Function
        /// <summary>
        /// Without a UI manager no callbacks are set; otherwise character edits open the bone menu
        /// and refresh broadcasts bone updates to the TCP peers.
        /// </summary>
        private void InitCallback()
        {
            if (uiManager == null)
                return;

            uiManager.SetEditCharacterCB(OnClickPlayerEditBone);
            uiManager.SetRefreshCharacterCallback(TCPBroadcastBoneUpdate);
        }
        
        /// <summary>
        /// Shows the bone-bind menu and has the main camera draw every layer except Player, UI and
        /// Default (shifts bind before the OR, so the mask is the complement of those three bits).
        /// It then loads the chosen controller's data into the menu.
        /// </summary>
        public void OnClickPlayerEditBone(int idx)
        {
            bindBoneMenu.gameObject.SetActive(true);
            int visibleLayers = ~(1 << LayerMask.NameToLayer("Player") | 1 << LayerMask.NameToLayer("UI") | 1 << LayerMask.NameToLayer("Default"));
            mainCamera.cullingMask = visibleLayers;

            MOXIPController ctrl = this.GetPController(idx);
            Animator target = ctrl.GetTargetAvatar();
            string avatarName = "";
            if (target != null)
            {
                avatarName = target.name;
            }
            bindBoneMenu.UpdateAvatarData(idx, ctrl, avatarName, ctrl.isDefaultAvatar, false, ctrl.avatarBoneNameFilter);
        }
        
        /// <summary>
        /// idx counts active MOXIPController components under the manager in hierarchy order; an
        /// index out of range returns null.
        /// </summary>
        private MOXIPController GetPController(int idx)
        {
            var ps = manager.gameObject.GetComponentsInChildren<MOXIPController>(false);
            if (idx < 0 || idx >= ps.Length)
                return null;
            else
                return ps[idx];
        }

        /// <summary>
        /// If the bone menu is closed, the VMC settings menu is closed and its button disabled
        /// before the toggle; otherwise the button is re-enabled.
        /// </summary>
        public void OnClickAvatardatabase()
        {
            if (!bindBoneMenu.gameObject.activeSelf)
            {
                vmcSettingMenu.CloseUI();
                uiManager.EnableVMCButton(false);
            }
            else
            {
                uiManager.EnableVMCButton(true);
            }

            bindBoneMenu.onClickGlobalOpen();
        }

        /// <summary>
        /// Returns null when the manager is unassigned or destroyed, because the Unity object truth
        /// test is false for both.
        /// </summary>
        protected SYVEVOController GetSYVEVOController(int channel)
        {
            if (!manager)
                return null;

            return manager.GetSYVEVOController(channel);
        }
        #endregion

        #region Loader Function

        private Action<GameObject> finishCB;
        private Action<GameObject, Dictionary<string,SYVEVOController.cRobotJointData>> finishLoadURDFCB;
        private bool isLoading = false;

        /// <summary>
        /// IMPORT copies a newly picked file into the avatar store; EXIST loads an avatar folder
        /// that is already stored. The completion callbacks read this value to choose which of the
        /// two to do.
        /// </summary>
        enum eLoadModelType
        {
            UNKNOWN = 0,
            IMPORT = 1,
            EXIST,
        };

        private eLoadModelType loadModelType = eLoadModelType.UNKNOWN;
        private SYVEVOBoneBindMenuCtrl boneBindCtrl;
        /// <summary>
        /// The loaders report through these callbacks; the icon camera stays off until SaveImage
        /// turns it on.
        /// </summary>
        public void SetLoaderCallback(Action<GameObject> finishCB, Action<GameObject, Dictionary<string, SYVEVOController.cRobotJointData>> finishLoadURDFCB, SYVEVOBoneBindMenuCtrl boneBindCtrl)
        {
            this.finishCB = finishCB;
            this.finishLoadURDFCB = finishLoadURDFCB;
            this.boneBindCtrl = boneBindCtrl;
            if (renderTextureIconCamera)
                renderTextureIconCamera.gameObject.SetActive(false);
        }

        /// <summary>
        /// Fraction of the model's bounds centre height by which SaveImage lowers the icon camera
        /// below the highest bone.
        /// </summary>
        [SerializeField]
        [Range(0.0f, 2.0f)]
        private float renderTextureIconMoveDown = 0.25f;

        /// <summary>
        /// Set only by FitToBoundsCamera; SaveImage bases its camera placement on it, so fitting
        /// has to happen before a thumbnail is taken.
        /// </summary>
        private Vector3 renderCameraPos;

        /// <summary>
        /// Ignored while loading. The chosen path arrives in ModelFileOnSelect; the last argument
        /// is true when loader options are set.
        /// </summary>
        public void ImportAvatar()
        {
            if (isLoading)
                return;

            loadModelType = eLoadModelType.IMPORT;
            SYVEVOAvatarLoader.Create().LoadModelFromFilePicker($"Select a File", ModelFileOnSelect, TriLibCoreOnError, AssetLoaderOptions ? true : false);
        }

        /// <summary>
        /// Expects a stored avatar folder and picks the first file present, in the order model.fbx,
        /// model.vrm, model.assetbundle. When none exists, only a warning is logged and the loading
        /// state is left alone.
        /// </summary>
        public async void LoadAvatar(string path)
        {
            if (isLoading)
                return;

            loadModelType = eLoadModelType.EXIST;
            var modelPathFBX = Path.Combine(path, "model.fbx");
            var modelPathVRM = Path.Combine(path, "model.vrm");
            var modelPathAssetbundle = Path.Combine(path, "model.assetbundle");
            var modelPathUrdf = Path.Combine(path, "urdf/model.urdf");

            bool bArrivalVRM = false;
            bool bArrivalFBX = false;
            bool bArrivalAB = false;

            if (File.Exists(modelPathFBX)) bArrivalFBX = true;
            else if (File.Exists(modelPathVRM)) bArrivalVRM = true;
            else if (File.Exists(modelPathAssetbundle)) bArrivalAB = true;
            else
            {
                Debug.LogWarning(modelPathFBX + " not exist!");
                return;
            }

            boneBindCtrl?.ClearEditAvatar();
            // From here isLoading blocks other loads until a completion or error path calls
            // SetLoading(false).
            SetLoading(true);

            if (bArrivalFBX)
            {
                // TriLibOnLoad does nothing; the controller is set up in
                // TriLibCoreOnMaterialsLoad, and failures go to TriLibCoreOnError.
                AssetLoader.LoadModelFromFile(modelPathFBX, TriLibOnLoad, TriLibCoreOnMaterialsLoad, TriLibCoreOnProgress, TriLibCoreOnError, _modelImportWrapper, AssetLoaderOptions);
            }
            else if(bArrivalVRM)
            {                
                // Awaited inside this async void method, so this method continues on the main
                // thread once the VRM load completes.
                var rootObject = await VrmReader.LoadVRM(modelPathVRM, VrmOnProgress);
                if (rootObject == null)
                {
                    Debug.LogWarning("get vrm game object failed : " + modelPathVRM);
                    SetLoading(false);
                    return;
                }
                VRMCoreOnLoaded(path, modelPathVRM, rootObject);
            }
            else if(bArrivalAB)
            {
                StartCoroutine(LoadABData(path, modelPathAssetbundle));
            }
            else
            {
                SetLoading(false);
            }
        }

        /// <summary>
        /// Only clears the loading state and then finishes.
        /// </summary>
        public IEnumerator LoadURDFData(string sPathName)
        {
            SetLoading(false);

            yield break;
        }

        public IEnumerator LoadABData(string sPath, string sPathName)
        {
            loadingBar.value = 0;
            if (loadModelType != eLoadModelType.EXIST)
            {
                SetLoading(false);
                yield break;
            }

            string str = "";
                        
            str = "file://" + sPathName;
            var uwr = UnityWebRequestAssetBundle.GetAssetBundle(str);
            yield return uwr.SendWebRequest();

            loadingBar.value = 0.1f;

            if (uwr.result == UnityWebRequest.Result.ProtocolError || uwr.result == UnityWebRequest.Result.ConnectionError)
            {
                SetLoading(false);
                yield break;
            }

            loadingBar.value = 0.2f;

            var ab = DownloadHandlerAssetBundle.GetContent(uwr);
            var abcr = ab.LoadAssetAsync<GameObject>("model");
            yield return abcr;

            loadingBar.value = 0.5f;

            if (abcr.asset == null)
            {
                ab.Unload(false);
                SetLoading(false);
                yield break;
            }

            // The instance is a separate copy of the prefab, so it survives Unload(false) below.
            var goRoot = (Instantiate(abcr.asset)) as GameObject;

            ///create MOXIPController
            loadingBar.value = 0.7f;

            string name = "";
            bool bDefault = false;
            if (loadModelType == eLoadModelType.EXIST)
            {
                // Bundles load as non-VRM. An avatar counts as default when its folder contains
                // the streaming assets path written with the platform's separator.
                name = LoadAvatarFile(sPath, sPathName, goRoot, false);
                var defaultpath = Application.streamingAssetsPath;
                defaultpath = defaultpath.Replace('/', Path.DirectorySeparatorChar);
                if (sPath.Contains(defaultpath))
                {
                    bDefault = true;
                }
            }
            loadingBar.value = 1.0f;
            // Waits one frame before the bundle is unloaded and the callbacks run.
            yield return 0;

            ab.Unload(false);
            SetLoading(false);

            finishCB?.Invoke(goRoot);
            // An empty name means no bone-bind controller was set, so the menu is not updated;
            // bundle avatars use the "joint" bone name filter.
            if (name != "")
                boneBindCtrl?.UpdateAvatarData(-1, null, name, bDefault, true, "joint");
        }

        /// <summary>
        /// Without inspector options, creates default ones for a humanoid rig without forcing a
        /// T-pose. The serialized humanoid mapper is assigned either way.
        /// </summary>
        private void InitTriLibCore()
        {
            if (AssetLoaderOptions == null)
            {
                AssetLoaderOptions = AssetLoader.CreateDefaultLoaderOptions();
                AssetLoaderOptions.EnforceTPose = false;
                AssetLoaderOptions.AnimationType = AnimationType.Humanoid;
            }
            AssetLoaderOptions.HumanoidAvatarMapper = _humanoidAvatarMapper;
        }

        private void TriLibOnLoad(AssetLoaderContext assetLoaderContext)
        {
        }

        /// <summary>
        /// Files ending in .vrm, in any letter case, go through VrmReader; everything else goes
        /// through TriLib. A missing path is logged and left without changing the loading state.
        /// </summary>
        private async void ModelFileOnSelect(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogWarning(path + " not exist!");
                return;
            }

            boneBindCtrl?.ClearEditAvatar();
            SetLoading(true);

            if (Path.GetExtension(path).Equals(".vrm", StringComparison.OrdinalIgnoreCase))
            {
                if (!File.Exists(path))
                {
                    Debug.LogWarning("no vrm file : " + path);
                    SetLoading(false);
                    return;
                }

                var rootObject = await VrmReader.LoadVRM(path, VrmOnProgress);
                if (rootObject == null)
                {
                    Debug.LogWarning("get vrm game object failed : " + path);
                    SetLoading(false);
                    return;
                }

                VRMCoreOnLoaded(path, path, rootObject);
            }
            else
                AssetLoader.LoadModelFromFile(path, TriLibOnLoad, TriLibCoreOnMaterialsLoad, TriLibCoreOnProgress, TriLibCoreOnError, _modelImportWrapper, AssetLoaderOptions);
        }

        /// <summary>
        /// IMPORT copies the file into a new store folder; EXIST loads the settings of the given
        /// folder and marks it default when the folder lies under streaming assets. An empty name
        /// skips the menu update.
        /// </summary>
        private void VRMCoreOnLoaded(string sPath, string sPathName, GameObject rootObject)
        {
            string name = "";
            bool bDefault = false;
            switch (loadModelType)
            {
                case eLoadModelType.IMPORT:
                    name = CreateModelFile(sPathName, rootObject);
                    bDefault = false;
                    break;
                case eLoadModelType.EXIST:
                    name = LoadAvatarFile(sPath, sPathName, rootObject);
                    var defaultpath = Application.streamingAssetsPath;
                    defaultpath = defaultpath.Replace('/', Path.DirectorySeparatorChar);
                    if (sPath.Contains(defaultpath))
                    {
                        bDefault = true;
                    }
                    break;
                default:
                    break;
            }

            SetLoading(false);
            finishCB?.Invoke(rootObject);
            if (name != "")
                boneBindCtrl?.UpdateAvatarData(-1, null, name, bDefault, true);
        }

        /// <summary>
        /// TriLib's final callback. It sets each loaded material to metallic 0 and glossiness 0.2
        /// and moves the root to the scene top level, keeping its local transform. It then branches
        /// on the load mode like VRMCoreOnLoaded. A null root only clears the loading state.
        /// </summary>
        private void TriLibCoreOnMaterialsLoad(AssetLoaderContext assetLoaderContext)
        {
            bool bDefault = false;
            if (assetLoaderContext.RootGameObject != null)
            {
                boneBindCtrl?.ClearEditAvatar();

                foreach (var mat in assetLoaderContext.LoadedMaterials.Values)
                {
                    mat.SetFloat("_Metallic", 0.0f);
                    mat.SetFloat("_Glossiness", 0.2f);
                }

                string name = "";
                assetLoaderContext.RootGameObject.transform.SetParent(null, false);

                switch (loadModelType)
                {
                    case eLoadModelType.IMPORT:
                        name = CreateModelFile(assetLoaderContext);
                        break;
                    case eLoadModelType.EXIST:
                        name = LoadAvatarFile(assetLoaderContext);
                        string defaultpath = Application.streamingAssetsPath;
                        // Here the base path is compared with the streaming assets path as Unity
                        // returns it, without changing separators.
                        if (assetLoaderContext.BasePath.Contains(defaultpath))
                        {
                            bDefault = true;
                        }
                        break;
                    default:
                        break;
                }
         
                SetLoading(false);
                finishCB?.Invoke(assetLoaderContext.RootGameObject);
                boneBindCtrl?.UpdateAvatarData(-1, null, name, bDefault, true);
            }
            else
            {
                SetLoading(false);
            }
        }
        private void TriLibCoreOnProgress(AssetLoaderContext assetLoaderContext, float progress)
        {
            // The loader's progress value is written directly to the slider.
            loadingBar.value = progress;
        }

        private void VrmOnProgress(float progress)
        {
            loadingBar.value = progress;
        }

        /// <summary>
        /// Logs the error, clears any avatar being edited and ends the loading state, so another
        /// load can start.
        /// </summary>
        private void TriLibCoreOnError(IContextualizedError error)
        {
            Debug.LogError(error);
            boneBindCtrl?.ClearEditAvatar();
            SetLoading(false);
        }

        /// <summary>
        /// Copies files recursively and overwrites files that already exist at the destination; a
        /// missing source folder makes Directory.GetFiles throw.
        /// </summary>
        private void CopyDirectory(string sourceDir, string destDir)
        {
            if (!Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            foreach (var file in Directory.GetFiles(sourceDir))
            {
                string destFile = Path.Combine(destDir, Path.GetFileName(file));
                File.Copy(file, destFile, true);
            }

            foreach (var directory in Directory.GetDirectories(sourceDir))
            {
                string destDirectory = Path.Combine(destDir, Path.GetFileName(directory));
                CopyDirectory(directory, destDirectory);
            }
        }

        /// <summary>
        /// Stores a picked file under dataPath/avatarPath/&lt;name without extension&gt;. If that
        /// folder exists, it tries -1, -2 and so on; for example, hero.vrm with hero and hero-1
        /// present goes to hero-2. A .urdf file also has the meshes folder next to its parent
        /// folder copied in. Any other file is copied as model.vrm. Returns the final folder name.
        /// </summary>
        private string CreateModelFile(string sPathName, GameObject rootGameObject)
        {
            if (boneBindCtrl == null)
                return "";

            bool isURDF = false;
            bool isVRM = true;
            FileInfo info = new FileInfo(sPathName);

            string filePath = info.FullName;
            string modelExtenstion = info.Extension;
            if (modelExtenstion.Equals(".urdf", StringComparison.OrdinalIgnoreCase))
            {
                isURDF = true;
                isVRM = false;
            }
            string fileName = info.Name;
            DirectoryInfo urdfDir = null;

            if (isURDF)
            {
                DirectoryInfo srcDir = info.Directory;
                if (srcDir == null)
                    return "";
                // A URDF file is expected one folder below the folder that holds "meshes"; with no
                // parent folder, nothing is created.
                urdfDir = srcDir.Parent;
                if (urdfDir == null)
                    return "";
            }

            var find = fileName.LastIndexOf('.');
            fileName = fileName.Substring(0, find);

            var directoryName = Path.Combine(SYVEVOBoneBindMenuCtrl.dataPath, boneBindCtrl.avatarPath, fileName);

            int findLast = 1;
            while (Directory.Exists(directoryName))
            {
                directoryName = Path.Combine(SYVEVOBoneBindMenuCtrl.dataPath, boneBindCtrl.avatarPath, $"{fileName}-{findLast}");
                findLast++;
            }

            Directory.CreateDirectory(directoryName);
            if (modelExtenstion.Equals(".urdf", StringComparison.OrdinalIgnoreCase))
            {
                string srcFullName = Path.Combine(urdfDir.FullName, "meshes");

                string urdfDir1 = Path.Combine(directoryName, "urdf");
                string urdfDir2 = Path.Combine(directoryName, "meshes");

                Directory.CreateDirectory(urdfDir1);
                Directory.CreateDirectory(urdfDir2);

                CopyDirectory(srcFullName, urdfDir2);

                // File.Copy without overwrite works here because the destination folder was just
                // created empty.
                File.Copy(filePath, Path.Combine(urdfDir1, "model.urdf"));

                fileName = Path.GetFileName(directoryName);
            }
            else
            {
                File.Copy(filePath, Path.Combine(directoryName, $"model.vrm"));
                fileName = Path.GetFileName(directoryName);
            }

            var assetObject = rootGameObject;
            var pCtrl = assetObject.AddComponent<MOXIPController>();
            pCtrl.mxTargetAvatar = assetObject.GetComponent<Animator>();
            pCtrl.avatarSrcFile = filePath;
            pCtrl.transform.position = new Vector3(0, 0, 0);

            // Builds the device bone list and maps the avatar's bones automatically before Init,
            // and those results then go into setting.mxbone.
            pCtrl.InitializeDeviceBones();
            pCtrl.AutoMappingAvatar();
            pCtrl.Init();

            pCtrl.isVRMAvatar = isVRM;
            // The thumbnail is written at the end of the frame, after the settings file below has
            // already been saved.
            StartCoroutine(SaveImage(directoryName, assetObject));

            boneBindCtrl.SaveMxInitFile(Path.Combine(directoryName, "setting.mxbone"), pCtrl);
            
            return fileName;
        }

        /// Input AssetLoaderContext
        private string CreateModelFile(AssetLoaderContext assetLoaderContext)
        {
            if (boneBindCtrl == null)
                return "";

            // Same naming and suffix scheme as the other overload, but the source is always copied
            // as model.fbx, whatever its extension, and the returned name tracks the suffixed
            // folder.
            FileInfo info = new FileInfo(assetLoaderContext.Filename);

            string filePath = info.FullName;
            string fileName = info.Name;

            var find = fileName.LastIndexOf('.');
            fileName = fileName.Substring(0, find);

            var directoryName = Path.Combine(SYVEVOBoneBindMenuCtrl.dataPath, boneBindCtrl.avatarPath, fileName);

            int findLast = 1;
            while (Directory.Exists(directoryName))
            {
                fileName = $"{info.Name.Substring(0, find)}-{findLast}";
                directoryName = Path.Combine(SYVEVOBoneBindMenuCtrl.dataPath, boneBindCtrl.avatarPath, fileName);
                findLast++;
            }

            Directory.CreateDirectory(directoryName);

            File.Copy(filePath, Path.Combine(directoryName, "model.fbx"), false);
            var assetObject = assetLoaderContext.RootGameObject;
            var pCtrl = assetObject.AddComponent<MOXIPController>();
            pCtrl.mxTargetAvatar = assetObject.GetComponent<Animator>();
            pCtrl.transform.position = new Vector3(0, 0, 0);
            pCtrl.avatarSrcFile = filePath;
            pCtrl.InitializeDeviceBones();
            pCtrl.AutoMappingAvatar();
            pCtrl.Init();

            pCtrl.isVRMAvatar = false;
            StartCoroutine(SaveImage(directoryName, assetObject));
            boneBindCtrl.SaveMxInitFile(Path.Combine(directoryName, "setting.mxbone"), pCtrl);
            return fileName;
        }

        /// <summary>
        /// Reuses a controller already on the object, such as one inside a bundle prefab, or adds a
        /// new one. It copies the template controller's vmcSender and loads setting.mxbone from the
        /// folder, or from sParentFolder when that is given. Returns the last path segment; for
        /// example, C:\data\avatars\hero becomes "hero".
        /// </summary>
        public string LoadAvatarFile(string sDirectoyPath, string sPathName, GameObject rootGameObject, bool bVRM = true, string sParentFolder = "")
        {
            if (boneBindCtrl == null)
                return "";

            // Normalizing to '/' lets the name be cut at the last '/'; the settings path is
            // converted back to the platform separator before use.
            sDirectoyPath = sDirectoyPath.Replace('\\', '/');

            GameObject assetObject = rootGameObject;

            MOXIPController pCtrl = assetObject.GetComponent<MOXIPController>();
            if (pCtrl == null)
                pCtrl = assetObject.AddComponent<MOXIPController>();
            pCtrl.mxTargetAvatar = assetObject.GetComponent<Animator>();
            pCtrl.transform.position = new Vector3(0, 0, 0);
            pCtrl.InitializeDeviceBones();

            pCtrl.AutoMappingAvatar();

            pCtrl.avatarSrcFile = sPathName;

            if (manager.syvevoControllerSource)
            {
                MOXIPController pTempCtrl = (manager.syvevoControllerSource as GameObject).GetComponent<MOXIPController>();
                pCtrl.vmcSender = pTempCtrl.vmcSender;
            }

            pCtrl.isVRMAvatar = bVRM;

            string directoyPath = sDirectoyPath;
            string pathName = directoyPath + "/setting.mxbone";
            if (sParentFolder != "")
                pathName = sParentFolder + "/setting.mxbone";
            pathName = pathName.Replace('/', Path.DirectorySeparatorChar);
            boneBindCtrl.LoadSettingData(pathName, pCtrl, true);

            int index = directoyPath.LastIndexOf('/') + 1;

            string retName = directoyPath.Substring(index, directoyPath.Length - index);
            if (sParentFolder != "")
                retName = Path.GetFileName(sParentFolder);
            return retName;
        }

        /// <summary>
        /// TriLib variant: it always adds a new controller, loads settings from the loader's base
        /// path, and returns the text after the last '/' of that path.
        /// </summary>
        private string LoadAvatarFile(AssetLoaderContext assetLoaderContext)
        {
            if (boneBindCtrl == null)
                return "";

            GameObject assetObject = assetLoaderContext.RootGameObject;
            var pCtrl = assetObject.AddComponent<MOXIPController>();
            pCtrl.mxTargetAvatar = assetObject.GetComponent<Animator>();
            pCtrl.transform.position = new Vector3(0, 0, 0);

            pCtrl.InitializeDeviceBones();
            pCtrl.AutoMappingAvatar();

            if (manager.syvevoControllerSource)
            {
                MOXIPController pTempCtrl = (manager.syvevoControllerSource as GameObject).GetComponent<MOXIPController>();
                pCtrl.vmcSender = pTempCtrl.vmcSender;
            }

            pCtrl.isVRMAvatar = false;
            string directoyPath = assetLoaderContext.BasePath;
            string pathName = directoyPath + "/setting.mxbone";
            pathName = pathName.Replace('/', Path.DirectorySeparatorChar);
            boneBindCtrl.LoadSettingData(pathName, pCtrl, true);

            int index = directoyPath.LastIndexOf('/') + 1;
            string retName = directoyPath.Substring(index, directoyPath.Length - index);
            return retName;
        }

        /// <summary>
        /// Takes the icon after the model has rendered. The camera keeps renderCameraPos x, moves
        /// to the highest bone y lowered by bounds centre y × renderTextureIconMoveDown (top 1.7,
        /// centre 0.9, factor 0.25 → 1.475), and uses a quarter of the z. After another frame end,
        /// the camera's texture is saved as thumbnail.png.
        /// </summary>
        private IEnumerator SaveImage(string filePath, GameObject go)
        {
            if (renderTextureIconCamera == null)
                yield break;
            yield return new WaitForEndOfFrame();

            renderTextureIconCamera.gameObject.SetActive(true);
            boneBindCtrl.UpdateRenderTexture();

            if (go == null)
            {
                Debug.LogError("SaveImage: GameObject Missing");
                yield break;
            }
            //Calculate Plane with Bone position
            List<Transform> transforms = SYVEVOBoneBindMenuCtrl.GetAllChildTransform(go.transform);
            // Low starting value so that any bone's height replaces it.
            float target_pos_y = -9999;
            foreach (var tr in transforms)
            {
                if (tr.position.y > target_pos_y)
                    target_pos_y = tr.position.y;
            }
            var bounds = go.CalculateBounds();
            target_pos_y -= bounds.center.y * renderTextureIconMoveDown;

            var new_layer_camera_transform = renderCameraPos;
            new_layer_camera_transform.y = target_pos_y;
            new_layer_camera_transform.z = renderCameraPos.z * 0.25f;
            renderTextureIconCamera.transform.position = new_layer_camera_transform;
            renderTextureIconCamera.farClipPlane = renderCameraPos.z + 1;

            yield return new WaitForEndOfFrame();
            {
                var renderTexture = renderTextureIconCamera.targetTexture;
                // ReadPixels copies from RenderTexture.active, so the camera target is made active
                // for the read and the previous one restored afterwards.
                var snap = new Texture2D(renderTexture.width, renderTexture.height, TextureFormat.RGBAFloat, false, true);
                var oldRT = RenderTexture.active;
                RenderTexture.active = renderTexture;

                snap.ReadPixels(new Rect(0, 0, renderTexture.width, renderTexture.height), 0, 0);
                snap.Apply();
                // Reset
                RenderTexture.active = oldRT;

                File.WriteAllBytes(Path.Combine(filePath, "thumbnail.png"), snap.EncodeToPNG());
                if (Application.isPlaying)
                {
                    Destroy(snap);
                }
                else
                {
                    DestroyImmediate(snap);
                }
            }
            renderTextureIconCamera.gameObject.SetActive(false);

            boneBindCtrl?.UpdateAvatarIcon();
        }

        /// <summary>
        /// Stores the fitted camera position as the base that SaveImage uses for later thumbnails.
        /// </summary>
        public void FitToBoundsCamera(Camera targetCamera, GameObject targetGo, float dist)
        {
            targetCamera.FitToBounds(targetGo, dist);
            renderCameraPos = new Vector3(targetCamera.transform.position.x, targetCamera.transform.position.y,
                        targetCamera.transform.position.z);
        }

        public Bounds CalculateGameObjectBounds(GameObject go)
        {
            return go.CalculateBounds();
        }

        /// <summary>
        /// Keeps the loading panel and the isLoading flag that guards the load entry points in
        /// step.
        /// </summary>
        protected void SetLoading(bool value)
        {
            loadingPanel.SetActive(value);
            isLoading = value;
        }

        private Action<string> tempImportCB = null;
        /// <summary>
        /// Opens a standalone file panel for one file, filtered by the first extension only, and
        /// reports the chosen path or "" on cancel. While loading, it returns without calling cb at
        /// all. It sets IMPORT mode without starting a load itself.
        /// </summary>
        public void GetImportPath(Action<string> cb, string[] extensions, string avatarPath)
        {
            if (isLoading)
                return;

            loadModelType = eLoadModelType.IMPORT;
            var paths = StandaloneFileBrowser.OpenFilePanel($"Open File", avatarPath, extensions[0], false);
            if (paths.Length < 1)
            {
                cb.Invoke("");
                return;
            }
            cb.Invoke(paths[0]);
        }

        private void ImportPathOnError(IContextualizedError error)
        {
            Debug.LogError(error);
            tempImportCB?.Invoke("");
            tempImportCB = null;
        }
        #endregion

        #region MocapControllerResponse
        /// <summary>
        /// Acts only for MOXIPController. A hub update request reads the hub version into a
        /// 128-character buffer. One exact version string opens the update panel with a fixed
        /// target; a comma-separated string uses its trimmed second field (for example "a, b" gives
        /// "b"); anything else opens the firmware selection panel.
        /// </summary>
        public void onSyvevoConnectionResponse(SYVEVOController ctrl, eConnectionCode code)
        {
            var pCtrl = ctrl as MOXIPController;
            if (pCtrl == null) return;

            switch (code)
            {
                case eConnectionCode.CCC_Success:
                    break;
                
                case eConnectionCode.CCC_HWUpdateNeed:
                    var version = new StringBuilder(128);
                    MOXICFunction.MxCGetHubVersion(pCtrl.GetSyvevoID(), version);
                    var targetVersion = version.ToString();
                    if (targetVersion == "BL_B02")
                    {
                        MOXIUIManager.instance.OpenFWUpdatePanel(ctrl, MOXIFWUpdatePanel.eFWUpdateType.HUB, "IC-18121", true);
                        break;
                    }
                    var version_info = targetVersion.Split(",");
                    if (version_info.Length > 1)
                    {
                        var version_name = version_info[1].Trim();
                        MOXIUIManager.instance.OpenFWUpdatePanel(ctrl, MOXIFWUpdatePanel.eFWUpdateType.HUB, version_name, true);
                    }
                    else
                    {
                        MOXIUIManager.instance.OpenFWSelectPanel(ctrl, MOXIFWUpdatePanel.eFWUpdateType.HUB, true);
                    }
                    break;

                case eConnectionCode.CCC_SensorUpdateNeed:
                    MOXIUIManager.instance.OpenFWUpdatePanel(ctrl, MOXIFWUpdatePanel.eFWUpdateType.Sensor, "IR23072");
                    break;
                default:
                    break;
            }
        }

        #endregion

        #region ManusCore
        /// <summary>
        /// Takes the current host list, subscribes to discovery and disconnect events, and starts a
        /// search with auto-connect on. If the communication hub is null, every step is skipped and
        /// the list stays null.
        /// </summary>
        public void InitManusCore()
        {
            m_ManusHostList = ManusManager.communicationHub?.GetHosts();
            ManusManager.communicationHub?.onHostsFound.AddListener(this.OnManusHostFound);
            ManusManager.communicationHub?.onDisconnectedFromCore.AddListener(this.OnManusDisconnect);
            SearchManusCore(true);
        }
        
        /// <summary>
        /// The flag is kept until the next call, and OnManusHostFound reads it on every discovery.
        /// </summary>
        public void SearchManusCore(bool bAutoConnect)
        {
            mxbAutoConnectManus = bAutoConnect;
            ManusManager.communicationHub?.SearchAndFetchHosts();
        }

        /// <summary>
        /// Returns false when there is no host list or the index is not below its count. On success
        /// it records "host|ip" and asks the hub to connect; true means the request was made, not
        /// that the connection is up.
        /// </summary>
        public bool ConnectManusCore(int index)
        {
            if (m_ManusHostList == null)
                return false;

            Debug.Log("ConnectManusCore " + index);
            var count = m_ManusHostList.Count;
            if (index >= count)
                return false;

            mxManusConnectedHost = m_ManusHostList[index].hostName + "|" + m_ManusHostList[index].ipAddress;
            Debug.Log("connect manus : " + mxManusConnectedHost);
            ManusManager.communicationHub?.Connect(m_ManusHostList[index]);

            return true;
        }

        public void DisconnectManusCore()
        {
            ManusManager.communicationHub?.Disconnect();
        }

        /// <summary>
        /// A null hub yields a null state, which is not Connected, so the result is false.
        /// </summary>
        public bool IsManusCoreConnected()
        {
            if (ManusManager.communicationHub?.currentState == CommunicationHub.State.Connected)
                return true;

            return false;
        }

        public string GetManusConnectedHost()
        {
            if (!IsManusCoreConnected())
                return "";

            return mxManusConnectedHost;
        }

        public void OnManusDisconnect()
        {
            Debug.Log("on manus disconnect");
        }

        public void ClearManusHost()
        {
            m_ManusHostList = null;
        }

        /// <summary>
        /// Refreshes and logs the host list and notifies listeners. With auto-connect on and no
        /// connection yet, it connects to the first host found; because the flag stays set, later
        /// discoveries do the same after a disconnect.
        /// </summary>
        public void OnManusHostFound()
        {
            m_ManusHostList = ManusManager.communicationHub?.GetHosts();
            var targetCount = m_ManusHostList.Count;
            for (int i = 0; i < targetCount; i++)
            {
                Debug.Log(" " + m_ManusHostList[i].hostName + "  |  " + m_ManusHostList[i].ipAddress);
            }

            if (mxAfterManusRefresh != null)
                mxAfterManusRefresh.Invoke();

            if (mxbAutoConnectManus)
            {
                if (ManusManager.communicationHub?.currentState != CommunicationHub.State.Connected)
                {
                    if (targetCount > 0)
                        ConnectManusCore(0);
                }
            }
        }

        #endregion

    }
}
