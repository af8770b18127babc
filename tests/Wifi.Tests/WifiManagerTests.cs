/*
 * Drives ObnoTroan through its process states against a host described by a temporary INI file set
 * as NetHost.HostFile. That file names the device interface and its PnP id, says whether sharing
 * is installed, and lists the networks a scan finds. Each test builds the manager from an
 * in-memory settings table, polls ProcessStatus until the expected state, and then checks the
 * result through Internet Connection Sharing and through a DHCP DISCOVER and a DNS query sent to
 * the access point. Dispose closes a manager that has not reached UpdateAccepted and waits for it,
 * then deletes the INI.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LanveNia;
using NETCONLib;
using Xunit;
using Status = LanveNia.ObnoTroan.WifianProcessStatus;

// Drives the WiFi manager through its states on the stand-in host: the loopback interface plays
// the USB WiFi device, the interface with the default gateway is the internet connection, and the
// access point's address is a random loopback address.
public class WifiManagerTests : IDisposable
{
    /// <summary>
    /// This is the PnP id the manager takes as supported. WriteHost swaps in another id to make the
    /// device unsupported or removed.
    /// </summary>
    const string Supported = "USB\\VID_148F&PID_3070\\5&1&0&1";
    /// <summary>
    /// Static and shared by all test instances, so draws from it are taken under a lock.
    /// </summary>
    static readonly Random s_rand = new Random();

    class TestSettings : SettingsBase
    {
        public Dictionary<string, object> m_values = new Dictionary<string, object>();
        /// <summary>
        /// A name that was never set throws KeyNotFoundException, so every setting the manager
        /// reads has to be in the constructor's table.
        /// </summary>
        public override object this[string name] { get { return m_values[name]; } set { m_values[name] = value; } }
    }

    readonly string m_ini = Path.GetTempFileName();
    readonly string m_net;
    readonly string m_ics;
    readonly TestSettings m_settings = new TestSettings();
    ObnoTroan m_wifi;

    public WifiManagerTests()
    {
        // A random 127.a.b. prefix, with a and b in 1..254, gives each test its own subnet. The .1
        // address is the access point, .2 is where AskDns binds, and .3 is APDns0.
        lock (s_rand) m_net = string.Format("127.{0}.{1}.", s_rand.Next(1, 255), s_rand.Next(1, 255));
        // The last interface that is up and has a default gateway becomes the connection to share.
        // Without one, the constructor fails.
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            if (nic.OperationalStatus == OperationalStatus.Up && nic.GetIPProperties().GatewayAddresses.Count > 0) m_ics = nic.Name;
        Assert.NotNull(m_ics);

        NetHost.HostFile = m_ini;
        WriteHost(Supported, "1");
        object[] values = {
            "WorkMode", "AP", "ShareDevice", m_ics, "IP", m_net + "1", "SubNetMask", "255.255.255.0",
            "APDns0", m_net + "3", "APDns1", "", "ProfileName", "WIFIAN_Test", "ProfilePwd", "testpass1",
            "ProfileAuthKind", 3, "Channel", 2, "CountryRegionCode", 1, "AccessCtrlMethod", 0, "AccessCtrlList", "",
            "UseRenraroDNS", true, "DnsRenraroDomain", "mydisk.hotspot.example", "UseDefaultDNS", false };
        // The values array holds alternating names and values, copied in two at a time.
        for (int i = 0; i < values.Length; i += 2) m_settings[(string)values[i]] = values[i + 1];
    }

    public void Dispose()
    {
        // Close runs on its own thread, and the wait blocks until the manager reports
        // UpdateAccepted.
        if (m_wifi != null && m_wifi.ProcessStatus != Status.UpdateAccepted)
        {
            m_wifi.CloseOnNewThread();
            WaitFor(Status.UpdateAccepted);
        }
        File.Delete(m_ini);
    }

    void WriteHost(string pnp, string sharingInstalled)
    {
        // Rewriting this file while a manager runs is how the tests plug in or remove the device
        // and toggle sharing. The [scan] lines are what GetBssList reports, and the key in each is
        // the one ConnectBss must match.
        File.WriteAllText(m_ini, "[device]\r\ninterface=lo\r\nname=802.11 USB Wireless LAN Card\r\npnp=" + pnp +
            "\r\n[sharing]\r\ninstalled=" + sharingInstalled +
            "\r\n[scan]\r\n1=HomeNet,80,WPA2PSK,homepass1\r\n2=Cafe_Free,40,none,\r\n");
    }

    void WaitFor(Status status)
    {
        // Polls every 50 ms for up to 300 tries (about 15 s), then asserts, so a timeout reports
        // the state actually reached.
        for (int i = 0; i < 300 && m_wifi.ProcessStatus != status; i++) Thread.Sleep(50);
        Assert.Equal(status, m_wifi.ProcessStatus);
    }

    static INetSharingConfiguration Sharing(string name)
    {
        // Walks every connection known to sharing and matches it by name. It returns null when
        // none matches.
        NetSharingManagerClass mgr = new NetSharingManagerClass();
        foreach (INetConnection con in mgr.EnumEveryConnection)
            if (mgr.get_NetConnectionProps(con).Name == name) return mgr.get_INetSharingConfigurationForINetConnection(con);
        return null;
    }

    // A query from the access point's network; the answer, or null when none comes.
    byte[] AskDns(string name)
    {
        // A DNS header: id 0x1234, recursion desired, one question. Each label follows as a length
        // byte and its ASCII text, then a zero byte, type A and class IN.
        List<byte> q = new List<byte> { 0x12, 0x34, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
        foreach (string label in name.Split('.'))
        {
            q.Add((byte)label.Length);
            q.AddRange(Encoding.ASCII.GetBytes(label));
        }
        q.AddRange(new byte[] { 0, 0, 1, 0, 1 });
        // Bound to the .2 address so the query comes from inside the access point's subnet. The 2
        // s timeout turns no answer into null.
        using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Parse(m_net + "2"), 0)))
        {
            client.Client.ReceiveTimeout = 2000;
            client.Send(q.ToArray(), q.Count, new IPEndPoint(IPAddress.Parse(m_net + "1"), 53));
            IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
            try { return client.Receive(ref from); }
            catch (SocketException) { return null; }
        }
    }

    // A DHCP DISCOVER; the address offered, or null when no offer comes.
    byte[] Discover()
    {
        byte[] p = new byte[244];
        // A BOOTP request: op 1, Ethernet hardware type with 6-byte addresses, one transaction id
        // byte and the broadcast flag. The client hardware address goes at offset 28.
        p[0] = 1; p[1] = 1; p[2] = 6; p[4] = 0x42; p[10] = 0x80;
        byte[] mac = { 0x02, 0x11, 0x22, 0x33, 0x44, 0x55 };
        Array.Copy(mac, 0, p, 28, 6);
        List<byte> packet = new List<byte>(p);
        // The packet is cut to the 236-byte fixed header. Then the magic cookie, option 53 with
        // value 1 (DISCOVER) and the end option are appended.
        packet.RemoveRange(236, 8);
        packet.AddRange(new byte[] { 99, 130, 83, 99, 53, 1, 1, 255 });
        using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
        {
            client.Client.ReceiveTimeout = 2000;
            // The packet is sent directly to the server port at the access point address, not
            // broadcast.
            client.Send(packet.ToArray(), packet.Count, new IPEndPoint(IPAddress.Parse(m_net + "1"), 67));
            IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                byte[] offer = client.Receive(ref from);
                // The offered address (yiaddr) is at bytes 16 to 19 of the reply.
                return new ArraySegment<byte>(offer, 16, 4).ToArray();
            }
            catch (SocketException) { return null; }
        }
    }

    [Fact]
    public void AccessPointSharesTheConnectionServesDhcpAndDnsAndCloseRestoresTheNetwork()
    {
        m_wifi = new ObnoTroan(m_settings, null);
        WaitFor(Status.WifianCompleted);

        Assert.Equal("lo", m_wifi.GetObderelDevice().ConnectionName);
        Assert.Equal(LanveNiaAdapterKind.Ralink, m_wifi.GetObderelDevice().ObderelDevKind);
        Assert.Equal(m_ics, m_wifi.GetICSDevice().ConnectionName);
        Assert.True(m_wifi.IsICSDeviceConnected);
        Assert.Equal(m_net + "1", m_wifi.CurrentObderelDevIP);
        Assert.False(m_wifi.m_oem.m_IsAuthDevice);
        // The internet connection must be shared as public and the device interface as private.
        Assert.Equal(tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PUBLIC, Sharing(m_ics).SharingConnectionType);
        Assert.Equal(tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PRIVATE, Sharing("lo").SharingConnectionType);

        byte[] offered = Discover();
        Assert.NotNull(offered);
        Assert.StartsWith(m_net, new IPAddress(offered).ToString());
        byte[] answer = AskDns("mydisk.hotspot.example");
        Assert.NotNull(answer);
        // The answer's last four bytes must be the access point's own address.
        Assert.Equal(IPAddress.Parse(m_net + "1").GetAddressBytes(), new ArraySegment<byte>(answer, answer.Length - 4, 4));

        m_wifi.CloseOnNewThread();
        WaitFor(Status.UpdateAccepted);
        // After close, neither DHCP nor DNS answers, and sharing is off on both connections.
        Assert.Null(AskDns("mydisk.hotspot.example"));
        Assert.Null(Discover());
        Assert.False(Sharing(m_ics).SharingEnabled);
        Assert.False(Sharing("lo").SharingEnabled);
    }

    [Fact]
    public void OnlyASupportedDeviceIsTakenAndItsRemovalStopsTheAccessPoint()
    {
        WriteHost("USB\\VID_1234&PID_5678\\1", "1");
        m_wifi = new ObnoTroan(m_settings, null);
        WaitFor(Status.NoObderelDevice);
        // The sleep gives a manager that would leave NoObderelDevice on its own time to do so
        // before the state is checked again.
        Thread.Sleep(1500);
        Assert.Equal(Status.NoObderelDevice, m_wifi.ProcessStatus);
        Assert.Null(m_wifi.GetObderelDevice());

        // Writing the supported id into the INI while the manager waits is enough for it to take
        // the device without a restart.
        WriteHost(Supported, "1");
        WaitFor(Status.WifianCompleted);
        Assert.NotNull(AskDns("mydisk.hotspot.example"));

        WriteHost("USB\\VID_1234&PID_5678\\1", "1");
        WaitFor(Status.ObderelDevRemoved);
        Assert.Null(m_wifi.GetObderelDevice());
        Assert.Null(AskDns("mydisk.hotspot.example"));
        Assert.False(Sharing("lo").SharingEnabled);
    }

    [Fact]
    public void SharingOnAnotherConnectionIsMovedOnlyAfterContinue()
    {
        string other = null;
        // Picks the last interface that is neither lo nor the shared one, and shares it as public
        // before the manager starts.
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            if (nic.Name != "lo" && nic.Name != m_ics) other = nic.Name;
        Sharing(other).EnableSharing(tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PUBLIC);
        try
        {
            m_wifi = new ObnoTroan(m_settings, null);
            // While another connection is shared, the manager must stay at ConnectingICS and leave
            // that sharing alone until Continue is called.
            WaitFor(Status.ConnectingICS);
            Thread.Sleep(1500);
            Assert.Equal(Status.ConnectingICS, m_wifi.ProcessStatus);
            Assert.True(Sharing(other).SharingEnabled);

            m_wifi.Continue();
            WaitFor(Status.WifianCompleted);
            Assert.False(Sharing(other).SharingEnabled);
            Assert.True(Sharing(m_ics).SharingEnabled);
        }
        finally
        {
            Sharing(other).DisableSharing();
        }
    }

    [Fact]
    public void SharingThatCannotBeSetIsRetriedThenReported()
    {
        // installed=0 makes sharing impossible to set. The manager must retry and stop at
        // ICSCouldNotGetConnection after 3 failures.
        WriteHost(Supported, "0");
        m_wifi = new ObnoTroan(m_settings, null);
        WaitFor(Status.ICSCouldNotGetConnection);
        Assert.Equal(ObnoTroan.ICSError.NoReplyComponentFromFirewall, m_wifi.IcsErrorKind);
        Assert.Equal(3, m_wifi.ICSErrorCount);
        Thread.Sleep(1500);
        Assert.Equal(Status.ICSCouldNotGetConnection, m_wifi.ProcessStatus);
        Assert.Null(AskDns("mydisk.hotspot.example"));
    }

    [Fact]
    public void StationModeScansAndConnectsWithTheNetworksKey()
    {
        m_settings["WorkMode"] = "Station";
        m_wifi = new ObnoTroan(m_settings, null);
        // In Station mode the manager waits in CheckingEThernetConnectivity, where the scan list
        // can be read and a network chosen.
        WaitFor(Status.CheckingEThernetConnectivity);
        Assert.Equal(ObnoTroan.WorkMode.Station, m_wifi.CurWorkMode);
        List<BssInfo> list = m_wifi.GetBssList();
        Assert.Equal(new[] { "HomeNet", "Cafe_Free" }, list.ConvertAll(b => b.SSID));
        BssInfo home = list[0];
        Assert.True(home.UseSecurity);

        // A wrong key fails and marks the BssInfo as FailConnection. The same object is then
        // retried with the right key.
        Assert.False(m_wifi.ConnectBss(home, "wrongpass"));
        Assert.Equal(BssInfo.BssConnectionStatus.FailConnection, home.ConnectionStatus);
        Assert.True(m_wifi.ConnectBss(home, "homepass1"));
        WaitFor(Status.WifianCompleted);
        Assert.Equal("HomeNet", m_wifi.ConnectedProfileName);
    }

    [Fact]
    public void DeviceCheckRefusesAndRegAuthFails()
    {
        string oemDll = Path.GetTempFileName();
        try
        {
            NetAdapterInfo dev = new NetAdapterInfo();
            dev.SetPnpInstanceID(Supported);
            // Given an empty temporary file as the library, the MAC table check must refuse even
            // the supported device.
            Assert.False(ObnoTroan.AuthDeviceOnMacTable(dev, oemDll));

            m_wifi = new ObnoTroan(m_settings, null);
            m_wifi.SetWorkMode(ObnoTroan.WorkMode.AP, true);
            // The status is asserted right after SetWorkMode returns, with no wait, and RegAuth is
            // checked the same way.
            Assert.Equal(Status.WorkModeConnected, m_wifi.ProcessStatus);
            m_wifi.RegAuth();
            Assert.Equal(Status.AuthFailed, m_wifi.ProcessStatus);
        }
        finally
        {
            File.Delete(oemDll);
        }
    }
}
