// Stand-in for uOSC's uOscServer: listens for OSC packets on a UDP port while enabled.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using UnityEngine.Events;

namespace uOSC
{
    /// <summary>
    /// Receives on a background thread and raises onDataReceived on the main thread (in Update)
    /// once per message, bundles unpacked.
    /// </summary>
    public class uOscServer : MonoBehaviour
    {
        [SerializeField] int port_ = 3333;
        public UnityEvent<Message> onDataReceived = new UnityEvent<Message>();
        public UnityEvent<int> onServerStarted = new UnityEvent<int>();
        public UnityEvent<int> onServerStopped = new UnityEvent<int>();

        UdpClient udp_;
        Thread thread_;
        int startedPort_;
        readonly ConcurrentQueue<Message> received_ = new ConcurrentQueue<Message>();

        /// <summary>Listening port; changing it while running restarts the server.</summary>
        public int port
        {
            get { return port_; }
            set
            {
                if (port_ == value) return;
                port_ = value;
                if (udp_ != null)
                {
                    StopServer();
                    StartServer();
                }
            }
        }

        protected virtual void OnEnable()
        {
            StartServer();
        }

        protected virtual void OnDisable()
        {
            StopServer();
        }

        protected virtual void Update()
        {
            Message message;
            while (received_.TryDequeue(out message))
            {
                onDataReceived.Invoke(message);
            }
        }

        void StartServer()
        {
            if (udp_ != null) return;
            UdpClient udp;
            try
            {
                udp = new UdpClient(new IPEndPoint(IPAddress.Any, port_));
            }
            catch (SocketException e)
            {
                Debug.LogError("uOscServer: cannot listen on port " + port_ + " (" + e.Message + ")");
                return;
            }
            udp_ = udp;
            startedPort_ = port_;
            thread_ = new Thread(() => Receive(udp)) { IsBackground = true, Name = "uOscServer:" + port_ };
            thread_.Start();
            onServerStarted.Invoke(port_);
        }

        void StopServer()
        {
            if (udp_ == null) return;
            udp_.Dispose();
            thread_.Join(1000);
            udp_ = null;
            thread_ = null;
            onServerStopped.Invoke(startedPort_);
        }

        void Receive(UdpClient udp)
        {
            var remote = new IPEndPoint(IPAddress.Any, 0);
            bool warned = false;
            while (true)
            {
                byte[] data;
                try
                {
                    data = udp.Receive(ref remote);
                }
                catch (Exception)
                {
                    return; // socket closed by StopServer
                }
                if (data.Length == 0) continue; // what a closing socket gives on Linux; never valid OSC
                try
                {
                    foreach (var message in OscCodec.Decode(data, 0, data.Length))
                    {
                        received_.Enqueue(message);
                    }
                }
                catch (FormatException e)
                {
                    if (!warned) Debug.LogWarning("uOscServer: dropping malformed packets from " + remote + " (" + e.Message + ")");
                    warned = true;
                }
            }
        }
    }
}
