// Stand-in for the Manus glove SDK's connection to the Manus Core host program: hosts come from the
// setting MANUS_HOSTS ("name|ip;name|ip;..."); when the setting is absent there is no Manus Core
// (ManusManager.communicationHub is null). Connect and disconnect run at once on the caller's thread; a search
// reads the hosts at once and raises onHostsFound in the next frame.
using System;
using System.Collections.Generic;
using Manus.CoreSDK;
using UnityEngine.Events;

namespace Manus
{
    public static class ManusManager
    {
        static CommunicationHub s_Hub;

        /// <summary>The hub, or null when no Manus Core is present (MANUS_HOSTS unset).</summary>
        public static CommunicationHub communicationHub
        {
            get
            {
                if (s_Hub == null && Environment.GetEnvironmentVariable("MANUS_HOSTS") != null)
                    s_Hub = new CommunicationHub();
                return s_Hub;
            }
            set { s_Hub = value; }
        }
    }

    public class CommunicationHub
    {
        public enum State { Disconnected, Searching, Connected }

        public State currentState = State.Disconnected;
        public UnityEvent onHostsFound = new UnityEvent();
        public UnityEvent onDisconnectedFromCore = new UnityEvent();

        List<ManusHost> m_Hosts = new List<ManusHost>();

        /// <summary>Hosts found by the last search (a copy).</summary>
        public List<ManusHost> GetHosts()
        {
            return new List<ManusHost>(m_Hosts);
        }

        /// <summary>Reads MANUS_HOSTS again and raises onHostsFound in the next frame.</summary>
        public void SearchAndFetchHosts()
        {
            m_Hosts = ReadHosts();
            UnityEngine.Host.Post(onHostsFound.Invoke); // answered in the next frame, as the real search runs in the background
        }

        /// <summary>Connects to a host named in MANUS_HOSTS; any other host leaves the hub disconnected.</summary>
        public void Connect(ManusHost host)
        {
            if (currentState == State.Connected) Disconnect();
            if (host == null) return;
            foreach (ManusHost h in ReadHosts())
            {
                if (h.ipAddress == host.ipAddress && h.hostName == host.hostName)
                {
                    currentState = State.Connected;
                    return;
                }
            }
        }

        public void Disconnect()
        {
            if (currentState != State.Connected) return;
            currentState = State.Disconnected;
            onDisconnectedFromCore.Invoke();
        }

        static List<ManusHost> ReadHosts()
        {
            string setting = Environment.GetEnvironmentVariable("MANUS_HOSTS");
            List<ManusHost> hosts = new List<ManusHost>();
            if (string.IsNullOrEmpty(setting)) return hosts;
            foreach (string entry in setting.Split(';'))
            {
                string e = entry.Trim();
                if (e.Length == 0) continue;
                int bar = e.IndexOf('|');
                ManusHost h = new ManusHost();
                h.hostName = bar < 0 ? e : e.Substring(0, bar).Trim();
                h.ipAddress = bar < 0 ? e : e.Substring(bar + 1).Trim();
                hosts.Add(h);
            }
            return hosts;
        }
    }
}
