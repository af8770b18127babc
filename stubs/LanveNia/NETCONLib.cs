// Stand-in for NETCONLib, the Windows Internet Connection Sharing COM library (hnetcfg.dll):
// only what the project's files use. The connections are this machine's interfaces (NetHost);
// sharing is kept in memory, with ICS's rule that one connection at a time shares each side, and
// fails when wlanhost.ini says sharing is not installed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace NETCONLib
{
    public enum tagNETCON_STATUS
    {
        NCS_DISCONNECTED = 0,
        NCS_CONNECTING = 1,
        NCS_CONNECTED = 2
    }

    public enum tagSHARINGCONNECTIONTYPE
    {
        ICSSHARINGTYPE_PUBLIC = 0,
        ICSSHARINGTYPE_PRIVATE = 1
    }

    public interface INetConnection
    {
    }

    public interface INetConnectionProps
    {
        string Guid { get; }
        string Name { get; }
        string DeviceName { get; }
        tagNETCON_STATUS Status { get; }
    }

    public interface INetSharingConfiguration
    {
        bool SharingEnabled { get; }
        tagSHARINGCONNECTIONTYPE SharingConnectionType { get; }
        void EnableSharing(tagSHARINGCONNECTIONTYPE type);
        void DisableSharing();
    }

    public class NetSharingManagerClass
    {
        // connection name -> the side it shares
        static Dictionary<string, tagSHARINGCONNECTIONTYPE> m_sharing = new Dictionary<string, tagSHARINGCONNECTIONTYPE>();

        class Connection : INetConnection, INetConnectionProps, INetSharingConfiguration
        {
            public NetworkInterface m_nic;

            public string Guid { get { return NetHost.GuidOf(m_nic.Name).ToString("B"); } }
            public string Name { get { return m_nic.Name; } }
            public string DeviceName { get { return m_nic.Name == NetHost.DeviceInterface ? NetHost.Value("device", "name") : m_nic.Description; } }
            /// <summary>
            /// Only connected or disconnected is ever reported. NETCONLib also reports other
            /// states, such as media disconnected.
            /// </summary>
            public tagNETCON_STATUS Status { get { return NetHost.IsUp(m_nic) ? tagNETCON_STATUS.NCS_CONNECTED : tagNETCON_STATUS.NCS_DISCONNECTED; } }

            public bool SharingEnabled { get { lock (m_sharing) return m_sharing.ContainsKey(Name); } }
            public tagSHARINGCONNECTIONTYPE SharingConnectionType { get { lock (m_sharing) return m_sharing.ContainsKey(Name) ? m_sharing[Name] : 0; } }

            public void EnableSharing(tagSHARINGCONNECTIONTYPE type)
            {
                if (NetHost.Value("sharing", "installed") != "1")
                    throw new COMException("Internet Connection Sharing is not installed", unchecked((int)0x80070424));
                lock (m_sharing)
                {
                    foreach (KeyValuePair<string, tagSHARINGCONNECTIONTYPE> kv in m_sharing)
                        if (kv.Value == type && kv.Key != Name)
                            throw new COMException("Sharing is already enabled on " + kv.Key, unchecked((int)0x80040201));
                    m_sharing[Name] = type;
                }
            }

            public void DisableSharing()
            {
                lock (m_sharing) m_sharing.Remove(Name);
            }
        }

        public bool SharingInstalled { get { return NetHost.Value("sharing", "installed") == "1"; } }

        /// <summary>
        /// This returns a plain list of new wrappers on each read. NETCONLib returns a connection
        /// collection object instead.
        /// </summary>
        public IEnumerable EnumEveryConnection
        {
            get
            {
                List<INetConnection> list = new List<INetConnection>();
                foreach (NetworkInterface nic in NetHost.Interfaces())
                {
                    Connection c = new Connection();
                    c.m_nic = nic;
                    list.Add(c);
                }
                return list;
            }
        }

        public INetConnectionProps get_NetConnectionProps(INetConnection connection)
        {
            return (Connection)connection;
        }

        public INetSharingConfiguration get_INetSharingConfigurationForINetConnection(INetConnection connection)
        {
            return (Connection)connection;
        }
    }
}
