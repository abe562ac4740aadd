// Stand-in for uOSC's uOscClient: sends OSC packets over UDP to address:port while enabled.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

namespace uOSC
{
    public class uOscClient : MonoBehaviour
    {
        public string address = "127.0.0.1";
        public int port = 3333;

        UdpClient udp_;
        IPEndPoint endPoint_;
        string startedAddress_;
        int startedPort_;

        protected virtual void OnEnable()
        {
            StartClient();
        }

        protected virtual void OnDisable()
        {
            StopClient();
        }

        protected virtual void Update()
        {
            UpdateChangePortAndAddress();
        }

        void StartClient()
        {
            if (udp_ != null) return;
            startedAddress_ = address;
            startedPort_ = port;
            try
            {
                IPAddress ip;
                if (!IPAddress.TryParse(address, out ip))
                {
                    var all = Dns.GetHostAddresses(address);
                    ip = all.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? all.First();
                }
                endPoint_ = new IPEndPoint(ip, port);
                udp_ = new UdpClient(ip.AddressFamily);
            }
            catch (Exception e)
            {
                Debug.LogError("uOscClient: cannot start for " + address + ":" + port + " (" + e.Message + ")");
                return;
            }
        }

        void StopClient()
        {
            if (udp_ == null) return;
            udp_.Dispose();
            udp_ = null;
        }

        /// <summary>Restarts the client when address or port changed since it started.</summary>
        protected void UpdateChangePortAndAddress()
        {
            if (!enabled || (startedAddress_ == address && startedPort_ == port)) return;
            StopClient();
            StartClient();
        }

        public void Send(string address, params object[] values)
        {
            Send(new Message(address, values));
        }

        public void Send(Message message)
        {
            SendBytes(OscCodec.Encode(message));
        }

        public void Send(Bundle bundle)
        {
            SendBytes(OscCodec.Encode(bundle));
        }

        /// <summary>
        /// Sends at once on the calling thread. uOSC instead queues each message and sends it from
        /// its own thread.
        /// </summary>
        void SendBytes(byte[] data)
        {
            if (udp_ == null) return;
            try
            {
                udp_.Send(data, data.Length, endPoint_);
            }
            catch (SocketException e)
            {
                Debug.LogWarning("uOscClient: send to " + endPoint_ + " failed (" + e.Message + ")");
            }
        }
    }
}
