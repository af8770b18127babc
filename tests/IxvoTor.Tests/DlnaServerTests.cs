/*
 * Starts the DLNA server with SSDP bound to loopback and listens on the SSDP multicast group until
 * it sees this server's root-device NOTIFY. It then checks that the announcement is ssdp:alive,
 * downloads the description from its LOCATION, and checks the XML prolog, the MediaServer device
 * type and the UDN with the server's UUID.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using IxvoTor;
using Xunit;

public class DlnaServerTests
{
    [Fact]
    public void AnnouncesItselfAndServesItsDescriptionAtTheAnnouncedLocation()
    {
        // The announcements stay on this machine: multicast over the loopback interface.
        ObderelDlnaServer.SsdpInterface = IPAddress.Loopback;
        // The listener uses the standard SSDP group and port 1900, so it receives whatever an SSDP
        // server multicasts there.
        IPAddress group = IPAddress.Parse("239.255.255.250");
        UdpClient listener = new UdpClient();
        // ReuseAddress must be set before Bind so the test can share port 1900 with other SSDP
        // listeners on the machine.
        listener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Client.Bind(new IPEndPoint(IPAddress.Any, 1900));
        listener.JoinMulticastGroup(group, IPAddress.Loopback);
        // If no announcement arrives, Receive throws after 15 seconds, which fails the test
        // instead of hanging it.
        listener.Client.ReceiveTimeout = 15000;

        ObderelDlnaServer server = new ObderelDlnaServer();
        try
        {
            Assert.True(server.Open(null));
            string notify = null;
            while (notify == null)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                string msg = Encoding.ASCII.GetString(listener.Receive(ref from));
                // Another server on this machine may announce on the same group: this one's only.
                if (msg.StartsWith("NOTIFY * HTTP/1.1") && msg.Contains("NT: upnp:rootdevice\r\n")
                    && msg.Contains("USN: uuid:" + server.UUID + "::upnp:rootdevice\r\n"))
                    notify = msg;
            }
            Assert.EndsWith("NTS: ssdp:alive\r\n\r\n", notify);
            string location = Regex.Match(notify, "LOCATION: (\\S+)\r\n").Groups[1].Value;
            Assert.StartsWith("http://127.0.0.1:", location);

            string xml = Encoding.UTF8.GetString(new WebClient().DownloadData(location));
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", xml);
            Assert.Contains("<deviceType>urn:schemas-upnp-org:device:MediaServer:1</deviceType>", xml);
            Assert.Contains("<UDN>uuid:" + server.UUID + "</UDN>", xml);
        }
        finally
        {
            server.Close();
            listener.Close();
            // SsdpInterface is static, so the test sets it back to Any for the tests that follow.
            ObderelDlnaServer.SsdpInterface = IPAddress.Any;
        }
    }
}
