// Stand-in for the Windows Native WiFi API (wlanapi.dll) and the device's access point (hosted
// network): only what the project's files use. The one WLAN interface is the interface that
// wlanhost.ini names as the USB WiFi device (NetHost); a scan finds the networks listed there, a
// connection succeeds to a listed network with its key, and the profiles and the state of the
// device are kept in memory.
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using NETCONLib;

namespace LanveNia
{
    public static class Wlan
    {
        public struct WlanAvailableNetwork
        {
            public string SSID;
            public uint SignalQuality;
            public bool SecurityEnabled;
            public Ics.ProfileAuthentication Authentication;
        }
    }

    public class WlanClient
    {
        public WlanInterface[] Interfaces
        {
            get
            {
                foreach (NetworkInterface nic in NetHost.Interfaces())
                    if (nic.Name == NetHost.DeviceInterface)
                        return new WlanInterface[] { new WlanInterface(nic.Name) };
                return new WlanInterface[0];
            }
        }

        public class WlanInterface
        {
            // interface name -> profile name -> profile xml
            static Dictionary<string, Dictionary<string, string>> m_profiles = new Dictionary<string, Dictionary<string, string>>();
            // interface name -> connected profile, or "" while it is the access point
            static Dictionary<string, string> m_state = new Dictionary<string, string>();

            string m_name;

            public WlanInterface(string name)
            {
                m_name = name;
                lock (m_profiles)
                    if (!m_profiles.ContainsKey(name)) m_profiles[name] = new Dictionary<string, string>();
            }

            public Guid InterfaceGuid { get { return NetHost.GuidOf(m_name); } }

            public Wlan.WlanAvailableNetwork[] GetAvailableNetworkList()
            {
                List<Wlan.WlanAvailableNetwork> list = new List<Wlan.WlanAvailableNetwork>();
                foreach (string[] v in Scan())
                {
                    Wlan.WlanAvailableNetwork net = new Wlan.WlanAvailableNetwork();
                    net.SSID = v[0];
                    net.SignalQuality = uint.Parse(v[1]);
                    net.Authentication = (Ics.ProfileAuthentication)Enum.Parse(typeof(Ics.ProfileAuthentication), v[2]);
                    net.SecurityEnabled = net.Authentication != Ics.ProfileAuthentication.none;
                    list.Add(net);
                }
                return list.ToArray();
            }

            public void SetProfile(string profileXml)
            {
                lock (m_profiles) m_profiles[m_name][WirelessProfileXml.getvalue("name", profileXml)] = profileXml;
            }

            public string[] GetProfiles()
            {
                lock (m_profiles) return new List<string>(m_profiles[m_name].Keys).ToArray();
            }

            public string GetProfileXml(string profileName)
            {
                lock (m_profiles) return m_profiles[m_name][profileName];
            }

            // connects when the profile's SSID is in reach and its key is the network's
            public bool Connect(string profileName)
            {
                string xml = GetProfileXml(profileName);
                string ssid = WirelessProfileXml.getvalue("name", xml.Substring(xml.IndexOf("<SSID>")));
                foreach (string[] v in Scan())
                {
                    if (v[0] != ssid) continue;
                    if (v[2] != "none" && (v.Length < 4 || WirelessProfileXml.getvalue("keyMaterial", xml) != v[3])) return false;
                    lock (m_state) m_state[m_name] = profileName;
                    NetHost.SetUp(m_name, true);
                    return true;
                }
                return false;
            }

            public void Disconnect()
            {
                lock (m_state) m_state.Remove(m_name);
                NetHost.SetUp(m_name, false);
            }

            // the connected profile's name, "" when not connected
            public string CurrentProfileName
            {
                get
                {
                    lock (m_state) return m_state.ContainsKey(m_name) && m_state[m_name] != null ? m_state[m_name] : "";
                }
            }

            public void StartHostedNetwork(string ssid, string key, Ics.ProfileAuthentication auth, int channel)
            {
                if (ssid.Length == 0 || ssid.Length > 32) throw new ArgumentException("ssid");
                if (auth != Ics.ProfileAuthentication.none && key.Length < 8) throw new ArgumentException("key");
                lock (m_state)
                {
                    if (m_state.ContainsKey(m_name) && m_state[m_name] != null) throw new InvalidOperationException("the device is connected as a station");
                    m_state[m_name] = null;
                }
                NetHost.SetUp(m_name, true);
            }

            public void StopHostedNetwork()
            {
                Disconnect();
            }

            // the networks a scan finds: "ssid,signal,auth[,key]" a line in the host file
            static List<string[]> Scan()
            {
                List<string[]> list = new List<string[]>();
                for (int i = 1; ; i++)
                {
                    string[] v = NetHost.Value("scan", i.ToString()).Split(',');
                    if (v.Length < 3) return list;
                    list.Add(v);
                }
            }
        }
    }
}
