/*
 * Tests the DHCP server over UDP on loopback using hand-built BOOTREQUEST packets. Every test
 * picks a random 127.x.y.1 server address so that it can bind its own port 67, opens the server
 * and waits until it reports Work. Exchange sends one packet and returns the reply, or null when
 * the receive times out. Replies are checked at fixed BOOTP offsets and through the option map
 * built by Options. The tests cover the discover/offer and request/ack handshake, MAC access
 * control, and moving a running server to a new address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LanveNia;
using Xunit;

public class DhcpServerTests
{
    /// <summary>
    /// Random is not thread-safe, so RandomServerIP locks it before use.
    /// </summary>
    static readonly Random s_rand = new Random();

    // A server on its own loopback address, set as the program sets it, replying to 127.0.0.1.
    static ObderelDHCPServer OpenServer(string ip)
    {
        ObderelDHCPServer dhcp = new ObderelDHCPServer();
        dhcp.ServerIP = ip;
        dhcp.SubnetMask = "255.255.255.0";
        dhcp.Dns0 = ip;
        dhcp.Dns1 = "127.0.0.53";
        dhcp.ReplyIP = "127.0.0.1";
        dhcp.Open(true);
        // Polls up to 100 times at 50 ms intervals, so the server has at most about 5 seconds to
        // start.
        for (int i = 0; i < 100 && dhcp.Status != ObderelDHCPServer.DhcpServerStatus.Work; i++)
            Thread.Sleep(50);
        Assert.Equal(ObderelDHCPServer.DhcpServerStatus.Work, dhcp.Status);
        return dhcp;
    }

    static string RandomServerIP()
    {
        lock (s_rand) return string.Format("127.{0}.{1}.1", s_rand.Next(1, 255), s_rand.Next(1, 255));
    }

    // A BOOTREQUEST as a client sends it: fixed header, magic cookie, options.
    static byte[] ClientPacket(byte kind, uint xid, byte[] mac, byte[] extraOptions)
    {
        // The 236 zero bytes are the fixed BOOTP header; op 1 marks a request, htype 1 is Ethernet
        // and hlen 6 is the MAC length.
        List<byte> p = new List<byte>(new byte[236]);
        p[0] = 1; p[1] = 1; p[2] = 6;
        // Writes the xid big-endian at offsets 4 to 7, so 0x11223344 becomes 11 22 33 44.
        for (int i = 0; i < 4; i++) p[4 + i] = (byte)(xid >> (24 - 8 * i));
        // Sets the broadcast bit in the flags field.
        p[10] = 0x80;
        // The client MAC goes into chaddr at offset 28.
        for (int i = 0; i < 6; i++) p[28 + i] = mac[i];
        // 99 130 83 99 is the DHCP magic cookie, followed by option 53 (message type) and option
        // 55, which requests subnet mask 1, router 3, DNS 6 and lease time 51.
        p.AddRange(new byte[] { 99, 130, 83, 99, 53, 1, kind, 55, 4, 1, 3, 6, 51 });
        p.AddRange(extraOptions);
        // 255 is the end option, after any extra options the caller added.
        p.Add(255);
        return p.ToArray();
    }

    static Dictionary<int, byte[]> Options(byte[] reply)
    {
        Dictionary<int, byte[]> opts = new Dictionary<int, byte[]>();
        Assert.Equal(new byte[] { 99, 130, 83, 99 }, new ArraySegment<byte>(reply, 236, 4));
        // Reads options from offset 240 after the cookie as code, length, value, skipping pad
        // bytes 0 and stopping at 255 or at the end of the array; a repeated code keeps the last
        // value.
        for (int pos = 240; pos < reply.Length && reply[pos] != 255; )
        {
            if (reply[pos] == 0) { pos++; continue; }
            byte[] v = new byte[reply[pos + 1]];
            Array.Copy(reply, pos + 2, v, 0, v.Length);
            opts[reply[pos]] = v;
            pos += 2 + v.Length;
        }
        return opts;
    }

    static byte[] Exchange(UdpClient client, string serverIP, byte[] packet)
    {
        client.Send(packet, packet.Length, new IPEndPoint(IPAddress.Parse(serverIP), 67));
        IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
        // With ReceiveTimeout set, a missing reply raises SocketException, which is turned into
        // null so tests can assert that no answer came.
        try { return client.Receive(ref from); }
        catch (SocketException) { return null; }
    }

    [Fact]
    public void DiscoverGetsOfferAndRequestGetsAckWithLeaseRouterAndDns()
    {
        string ip = RandomServerIP();
        ObderelDHCPServer dhcp = OpenServer(ip);
        byte[] serverBytes = IPAddress.Parse(ip).GetAddressBytes();
        byte[] mac = { 0x02, 0x1a, 0x2b, 0x3c, 0x4d, 0x5e };
        using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            client.Client.ReceiveTimeout = 3000;
            // Kind 1 is DHCPDISCOVER.
            byte[] offer = Exchange(client, ip, ClientPacket(1, 0x11223344, mac, new byte[0]));
            Assert.NotNull(offer);
            // op 2 is BOOTREPLY, and the xid and MAC must be echoed back.
            Assert.Equal(2, offer[0]);
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44 }, new ArraySegment<byte>(offer, 4, 4));
            Assert.Equal(mac, new ArraySegment<byte>(offer, 28, 6));
            // yiaddr at offset 16 must share the server's first three octets but not be the
            // server's own host address.
            byte[] yiaddr = new ArraySegment<byte>(offer, 16, 4).ToArray();
            Assert.Equal(new ArraySegment<byte>(serverBytes, 0, 3), new ArraySegment<byte>(yiaddr, 0, 3));
            Assert.NotEqual(serverBytes[3], yiaddr[3]);
            Dictionary<int, byte[]> o = Options(offer);
            // Option 53 value 2 is OFFER, and option 54 carries the server identifier.
            Assert.Equal(new byte[] { 2 }, o[53]);
            Assert.Equal(serverBytes, o[54]);

            // The REQUEST carries option 50 (the offered address) and option 54 (the chosen
            // server) under a new xid.
            List<byte> req = new List<byte> { 50, 4 };
            req.AddRange(yiaddr);
            req.AddRange(new byte[] { 54, 4 });
            req.AddRange(serverBytes);
            byte[] ack = Exchange(client, ip, ClientPacket(3, 0x55667788, mac, req.ToArray()));
            Assert.NotNull(ack);
            Assert.Equal(yiaddr, new ArraySegment<byte>(ack, 16, 4));
            Dictionary<int, byte[]> a = Options(ack);
            // Value 5 is ACK, and the lease 00 01 51 80 is 86400 seconds, one day.
            Assert.Equal(new byte[] { 5 }, a[53]);
            Assert.Equal(new byte[] { 0, 1, 0x51, 0x80 }, a[51]);
            Assert.Equal(new byte[] { 255, 255, 255, 0 }, a[1]);
            // The router is the server itself, and the DNS list is Dns0 followed by Dns1, in that
            // order.
            Assert.Equal(serverBytes, a[3]);
            List<byte> dns = new List<byte>(serverBytes);
            dns.AddRange(new byte[] { 127, 0, 0, 53 });
            Assert.Equal(dns.ToArray(), a[6]);
            // The MAC list is compared in lower case because the dashed hex form may use either
            // case.
            Assert.Contains("02-1a-2b-3c-4d-5e", string.Join(",", dhcp.GetMacAddresslist()).ToLower());
        }
        dhcp.Close();
        Assert.Equal(ObderelDHCPServer.DhcpServerStatus.NotWork, dhcp.Status);
        // Closed: the port is free again.
        new UdpClient(new IPEndPoint(IPAddress.Parse(ip), 67)).Close();
    }

    [Fact]
    public void AccessListRefusesTheMacsItDeniesOrDoesNotAllow()
    {
        string ip = RandomServerIP();
        ObderelDHCPServer dhcp = OpenServer(ip);
        byte[] listed = { 0x00, 0x1a, 0x2b, 0x3c, 0x4d, 0x5e };
        byte[] other = { 0x00, 0x1a, 0x2b, 0x3c, 0x4d, 0x5f };
        try
        {
            using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                client.Client.ReceiveTimeout = 1500;
                // Mode 2 treats the list as a deny list, so the listed MAC gets no reply within
                // 1.5 seconds and any other MAC is answered; mode 1 makes it an allow list.
                dhcp.SetAccessCtrl(2, "001A2B3C4D5E\r\n");
                Assert.Null(Exchange(client, ip, ClientPacket(1, 1, listed, new byte[0])));
                Assert.NotNull(Exchange(client, ip, ClientPacket(1, 2, other, new byte[0])));

                dhcp.SetAccessCtrl(1, "001A2B3C4D5E\r\n");
                Assert.Null(Exchange(client, ip, ClientPacket(1, 3, other, new byte[0])));
                Assert.NotNull(Exchange(client, ip, ClientPacket(1, 4, listed, new byte[0])));
            }
        }
        finally
        {
            dhcp.Close();
        }
    }

    [Fact]
    public void NewServerAddressWhileRunningMovesTheServerAndKeepsTheClients()
    {
        string oldIP = RandomServerIP(), newIP = RandomServerIP();
        // The lease table file is set after the server opens and is deleted in finally.
        string table = System.IO.Path.GetTempFileName();
        byte[] mac = { 0x02, 0x1a, 0x2b, 0x3c, 0x4d, 0x60 };
        ObderelDHCPServer dhcp = OpenServer(oldIP);
        dhcp.SetTableFilePath(table);
        try
        {
            using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                client.Client.ReceiveTimeout = 3000;
                // A different MAC takes an address first, so two leases exist before the server
                // moves.
                Assert.NotNull(Exchange(client, oldIP, ClientPacket(1, 1, new byte[] { 0x02, 0, 0, 0, 0, 1 }, new byte[0])));
                byte[] first = Exchange(client, oldIP, ClientPacket(1, 2, mac, new byte[0]));
                Assert.NotNull(first);

                dhcp.ServerIP = newIP;
                // The loop exits at once if the status stays Work throughout the move.
                for (int i = 0; i < 100 && dhcp.Status != ObderelDHCPServer.DhcpServerStatus.Work; i++)
                    Thread.Sleep(50);
                byte[] offer = Exchange(client, newIP, ClientPacket(1, 3, mac, new byte[0]));
                Assert.NotNull(offer);
                Assert.Equal(IPAddress.Parse(newIP).GetAddressBytes(), Options(offer)[54]);
                // Byte 19 is the last octet of yiaddr, so equality shows that the same host
                // address is offered after the move.
                Assert.Equal(first[19], offer[19]);
                // The old address is free again.
                new UdpClient(new IPEndPoint(IPAddress.Parse(oldIP), 67)).Close();
            }
        }
        finally
        {
            dhcp.Close();
            System.IO.File.Delete(table);
        }
    }
}
