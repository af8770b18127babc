/*
 * Runs the DNS server on a random 127.x.y.1 address and sends hand-built queries to it from other
 * addresses in 127.x.y. In the first test a background thread plays an upstream resolver on .3 and
 * answers one query with 10.1.2.3. That test checks that names in the domain list are answered
 * with WifianIP regardless of case, and that other names are relayed with the client's query id
 * kept. The second test checks that a client on a different 127 network gets no reply at all. Ask
 * resends a query up to 20 times, so a server that is still starting does not fail the test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LanveNia;
using Xunit;

public class DnsServerTests
{
    // A query as a standard resolver sends it: RD set, one A question, an EDNS OPT record.
    static byte[] Query(ushort id, string name)
    {
        // Header: id big-endian, flags 0x0120, one question, no answer or authority records, and
        // one additional record for the OPT.
        List<byte> q = new List<byte> { (byte)(id >> 8), (byte)id, 0x01, 0x20, 0, 1, 0, 0, 0, 0, 0, 1 };
        // Each label is written with a length prefix, so "wifian.local" becomes 6 "wifian" 5
        // "local".
        foreach (string label in name.Split('.'))
        {
            q.Add((byte)label.Length);
            q.AddRange(Encoding.ASCII.GetBytes(label));
        }
        // The zero root label, then QTYPE 1 (A) and QCLASS 1 (IN).
        q.AddRange(new byte[] { 0, 0, 1, 0, 1 });
        // OPT record: root name, type 41, UDP payload size 0x1000 (4096), zero extended flags and
        // an empty rdata.
        q.AddRange(new byte[] { 0, 0, 41, 0x10, 0, 0, 0, 0, 0, 0, 0 });
        return q.ToArray();
    }

    // The A record of the first answer (the answers here name the question by pointer c0 0c).
    static string AnswerIP(byte[] r, int questionEnd)
    {
        // The QR bit must be set, and the low byte of the answer count must be 1.
        Assert.True((r[2] & 0x80) != 0);
        Assert.Equal(1, r[7]);
        // The answer is a 2-byte pointer, type, class, a 4-byte TTL and rdlength, 12 bytes in
        // total before the address; this assumes the answer directly follows the question.
        int rdata = questionEnd + 12;
        return new IPAddress(new ArraySegment<byte>(r, rdata, 4).ToArray()).ToString();
    }

    static byte[] Ask(UdpClient client, IPEndPoint server, byte[] query)
    {
        // With a 500 ms timeout, 20 tries give up after about 10 seconds.
        for (int i = 0; i < 20; i++)
        {
            client.Send(query, query.Length, server);
            IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
            try { return client.Receive(ref from); }
            catch (SocketException) { }
        }
        return null;
    }

    [Fact]
    public void OwnDomainResolvesToWifianIPAndOtherNamesAreRelayedFromUpstream()
    {
        Random rand = new Random();
        string net = string.Format("127.{0}.{1}.", rand.Next(1, 255), rand.Next(1, 255));
        byte[] upstreamSeen = null;
        using (UdpClient upstream = new UdpClient(new IPEndPoint(IPAddress.Parse(net + "3"), 53)))
        using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Parse(net + "2"), 0)))
        {
            Thread upstreamThread = new Thread(() =>
            {
                try
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] q = upstream.Receive(ref from);
                    upstreamSeen = q;
                    // Walks the length-prefixed labels to the zero byte, then adds 5 for that byte
                    // plus QTYPE and QCLASS, so the copy keeps only the header and the question
                    // and drops the OPT.
                    int qend = 12;
                    while (q[qend] != 0) qend += q[qend] + 1;
                    qend += 5;
                    List<byte> r = new List<byte>(new ArraySegment<byte>(q, 0, qend));
                    // Flags 0x8180 make it a response with RD and RA set; one answer, no
                    // additional records.
                    r[2] = 0x81; r[3] = 0x80; r[7] = 1; r[11] = 0;
                    // The answer points back to the name at offset 12 and gives type A, class IN,
                    // TTL 60, length 4, address 10.1.2.3.
                    r.AddRange(new byte[] { 0xc0, 0x0c, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 10, 1, 2, 3 });
                    upstream.Send(r.ToArray(), r.Count, from);
                }
                catch (SocketException) { }
            });
            upstreamThread.IsBackground = true;
            upstreamThread.Start();

            ObderelDNS dns = new ObderelDNS();
            dns.WifianIP = net + "1";
            dns.DNS = net + "3";
            dns.SetDomainList(new List<string> { "wifian.local" });
            dns.Open();
            try
            {
                client.Client.ReceiveTimeout = 500;
                IPEndPoint server = new IPEndPoint(IPAddress.Parse(net + "1"), 53);

                byte[] own = Ask(client, server, Query(0x1234, "WiFian.local"));
                Assert.NotNull(own);
                Assert.Equal(0x12, own[0]);
                Assert.Equal(0x34, own[1]);
                // The question here ends at 12 + 14 + 4: the name "WiFian.local" takes 1+6+1+5+1 =
                // 14 bytes, plus 4 bytes for type and class.
                Assert.Equal(net + "1", AnswerIP(own, 12 + 14 + 4));

                byte[] relayed = Ask(client, server, Query(0xbeef, "example.org"));
                Assert.NotNull(relayed);
                // A non-null upstreamSeen proves the answer came through the fake upstream server.
                Assert.NotNull(upstreamSeen);
                Assert.Equal(0xbe, relayed[0]);
                Assert.Equal(0xef, relayed[1]);
                // "example.org" takes 1+7+1+3+1 = 13 bytes.
                Assert.Equal("10.1.2.3", AnswerIP(relayed, 12 + 13 + 4));
            }
            finally
            {
                dns.Close();
            }
        }
    }

    [Fact]
    public void RequestsFromOutsideTheServersNetworkGetNoAnswer()
    {
        Random rand = new Random();
        // b stays at most 253, so b+1 is still a valid octet for the outside address.
        int b = rand.Next(1, 254), c = rand.Next(1, 255);
        string net = string.Format("127.{0}.{1}.", b, c);
        using (UdpClient inside = new UdpClient(new IPEndPoint(IPAddress.Parse(net + "2"), 0)))
        using (UdpClient outside = new UdpClient(new IPEndPoint(IPAddress.Parse(string.Format("127.{0}.{1}.2", b + 1, c)), 0)))
        {
            ObderelDNS dns = new ObderelDNS();
            dns.WifianIP = net + "1";
            dns.SetDomainList(new List<string> { "wifian.local" });
            dns.Open();
            try
            {
                inside.Client.ReceiveTimeout = 500;
                // The longer timeout makes the missing reply mean silence rather than a slow
                // server.
                outside.Client.ReceiveTimeout = 1500;
                IPEndPoint server = new IPEndPoint(IPAddress.Parse(net + "1"), 53);
                // The inside query succeeds first, which shows the server is up before its silence
                // toward the outside client is tested.
                Assert.NotNull(Ask(inside, server, Query(0x1234, "wifian.local")));

                byte[] query = Query(0x4321, "wifian.local");
                outside.Send(query, query.Length, server);
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                Assert.Throws<SocketException>(() => outside.Receive(ref from));
            }
            finally
            {
                dns.Close();
            }
        }
    }
}
