// Stand-in for the Windows host's view of the network adapters, for the WiFi manager (ObnoTroan):
// the connections are this machine's interfaces (System.Net.NetworkInformation); what Windows keeps
// in the registry about each connection (Control\Network\...\Connection\PnpInstanceID) and what
// `netsh interface ip set address` sets are answered here. wlanhost.ini beside LanveNia.dll (or the
// file HostFile names) says which interface plays the USB WiFi device, with its PnP id and the
// folder where its SD card is mounted, and which networks a scan finds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using SolsaFen;

namespace NETCONLib
{
    public static class NetHost
    {
        public static string HostFile = Path.Combine(Path.GetDirectoryName(typeof(NetHost).Assembly.Location), "wlanhost.ini");

        // interfaces brought up by the stand-ins (the device as access point or station) and
        // addresses set through netsh
        static Dictionary<string, bool> m_up = new Dictionary<string, bool>();
        static Dictionary<string, string> m_address = new Dictionary<string, string>();

        public static string Value(string section, string key)
        {
            StringBuilder sb = new StringBuilder(1024);
            UtilWINAPI.GetPrivateProfileString(section, key, "", sb, sb.Capacity, HostFile);
            return sb.ToString();
        }

        public static string DeviceInterface { get { return Value("device", "interface"); } }

        // the folder where the device's SD card is mounted; empty when the device has none
        public static string DeviceCard { get { return Value("device", "card"); } }

        public static NetworkInterface[] Interfaces()
        {
            return NetworkInterface.GetAllNetworkInterfaces();
        }

        public static Guid GuidOf(string name)
        {
            using (MD5 md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(name)));
        }

        // registry: SYSTEM\CurrentControlSet\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}\{guid}\Connection, PnpInstanceID
        public static string PnpInstanceID(NetworkInterface nic)
        {
            if (nic.Name == DeviceInterface) return Value("device", "pnp");
            if (Directory.Exists("/sys/class/net/" + nic.Name + "/bridge")) return "ROOT\\MS_BRIDGEMP\\0000";
            return "ROOT\\NET\\" + nic.Name.ToUpper();
        }

        public static void SetUp(string name, bool up)
        {
            lock (m_up) m_up[name] = up;
        }

        public static bool IsUp(NetworkInterface nic)
        {
            lock (m_up)
                if (m_up.ContainsKey(nic.Name)) return m_up[nic.Name];
            if (nic.Name == DeviceInterface) return false;
            return nic.OperationalStatus == OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback;
        }

        // netsh interface ip set address name=<name> static <ip> <mask>
        public static void SetAddress(string name, string ip, string mask)
        {
            lock (m_address) m_address[name] = ip + "/" + mask;
        }

        // the IPv4 address and mask of an interface: the one set through netsh, else the interface's own
        public static string[] GetAddress(NetworkInterface nic)
        {
            lock (m_address)
                if (m_address.ContainsKey(nic.Name)) return m_address[nic.Name].Split('/');
            foreach (UnicastIPAddressInformation ua in nic.GetIPProperties().UnicastAddresses)
                if (ua.Address.AddressFamily == AddressFamily.InterNetwork)
                    return new string[] { ua.Address.ToString(), ua.IPv4Mask == null ? "" : ua.IPv4Mask.ToString() };
            return new string[] { "", "" };
        }
    }
}
