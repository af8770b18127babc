/*
 * xUnit builds this class anew for each test and calls Dispose afterwards, so every test gets its
 * own temporary movie folder and a StreamServer on a free loopback port. The RTSP tests write raw
 * requests over TCP, read one response at a time through Request, and check status lines, headers
 * and the static RtspSession registry. The other tests cover culture-independent number text,
 * track buffering, the release of a UDP port and the end of a socket's receive thread.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using IxvoTor;
using Xunit;

public class StreamServerTests : IDisposable
{
    /// <summary>
    /// The random name keeps concurrent test classes or runs from sharing one folder.
    /// </summary>
    readonly string m_movies = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly StreamServer m_server = new StreamServer();
    readonly int m_port = Loopback.FreePort();

    public StreamServerTests()
    {
        Directory.CreateDirectory(m_movies);
        // If the server fails to start, the constructor fails and so does every test.
        Assert.True(m_server.Start(m_movies, "127.0.0.1", m_port, null, false));
    }

    public void Dispose()
    {
        m_server.Close();
        Directory.Delete(m_movies, true);
    }

    // Sends one request and answers the response head and its body (by Content-Length).
    static string Request(NetworkStream s, string request)
    {
        byte[] b = Encoding.ASCII.GetBytes(request);
        s.Write(b, 0, b.Length);
        string head = Loopback.ReadHead(s);
        // Only a Content-Length header causes a body read, and the body is appended after the
        // head. That is why a later request on the same stream starts at the next response.
        foreach (string line in head.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (line.StartsWith("Content-Length:"))
                head += Encoding.UTF8.GetString(Loopback.ReadExactly(s, int.Parse(line.Substring(15).Trim())));
        }
        return head;
    }

    /// <summary>
    /// Returns the first line starting with "name:", matched with case, or null when there is none.
    /// Body lines are scanned too.
    /// </summary>
    static string Header(string response, string name)
    {
        foreach (string line in response.Split(new string[] { "\r\n" }, StringSplitOptions.None))
        {
            if (line.StartsWith(name + ":"))
                return line.Substring(name.Length + 1).Trim();
        }
        return null;
    }

    [Fact]
    public void AnswersOptionsDescribeAndEndsASessionOnTeardown()
    {
        using (TcpClient c = Loopback.Connect(m_port))
        {
            NetworkStream s = c.GetStream();
            string url = "rtsp://127.0.0.1:" + m_port;

            string options = Request(s, "OPTIONS " + url + "/ RTSP/1.0\r\nCSeq: 1\r\n\r\n");
            Assert.StartsWith("RTSP/1.0 200 OK", options);
            // The server must echo CSeq so the client can match the response to its request.
            Assert.Equal("1", Header(options, "CSeq"));
            Assert.Equal("DESCRIBE, SETUP, TEARDOWN, OPTIONS, PLAY, PAUSE, ANNOUNCE, RECORD", Header(options, "Public"));

            // A file that is not there gives an empty description.
            string describe = Request(s, "DESCRIBE " + url + "/none.mp4 RTSP/1.0\r\nCSeq: 2\r\nAccept: application/sdp\r\n\r\n");
            Assert.StartsWith("RTSP/1.0 200 OK", describe);
            Assert.Equal("application/sdp", Header(describe, "Content-Type"));
            Assert.Equal("0", Header(describe, "Content-Length"));

            int clientport = Loopback.FreePort();
            // Per RTSP, the client port pair is the RTP port followed by the RTCP port one above
            // it.
            string setup = Request(s, "SETUP " + url + "/none.mp4/trackid=1 RTSP/1.0\r\nCSeq: 3\r\nTransport: RTP/AVP;unicast;client_port=" +
                clientport + "-" + (clientport + 1) + "\r\n\r\n");
            string session = Header(setup, "Session");
            // The Session header must be a bare number, because Convert.ToInt64 would throw on
            // anything such as an appended timeout.
            Assert.NotNull(RtspSession.GetSession(Convert.ToInt64(session)));

            string teardown = Request(s, "TEARDOWN " + url + "/none.mp4 RTSP/1.0\r\nCSeq: 4\r\nSession: " + session + "\r\n\r\n");
            Assert.StartsWith("RTSP/1.0 200 OK", teardown);
            Assert.Equal("4", Header(teardown, "CSeq"));
            Assert.Null(RtspSession.GetSession(Convert.ToInt64(session)));
        }
    }

    [Fact]
    public void AnswersPlayAndPauseOfAnUnknownSessionAndKeepsAnotherConnectionsSession()
    {
        string url = "rtsp://127.0.0.1:" + m_port + "/none.mp4";
        using (TcpClient owner = Loopback.Connect(m_port))
        using (TcpClient other = Loopback.Connect(m_port))
        {
            int clientport = Loopback.FreePort();
            string session = Header(Request(owner.GetStream(), "SETUP " + url + "/trackid=1 RTSP/1.0\r\nCSeq: 1\r\nTransport: RTP/AVP;unicast;client_port=" +
                clientport + "-" + (clientport + 1) + "\r\n\r\n"), "Session");
            NetworkStream s = other.GetStream();
            // The test expects "Session: 1" to name no live session, which draws 454 Session Not
            // Found for both PLAY and PAUSE.
            Assert.StartsWith("RTSP/1.0 454", Request(s, "PLAY " + url + " RTSP/1.0\r\nCSeq: 2\r\nSession: 1\r\n\r\n"));
            Assert.StartsWith("RTSP/1.0 454", Request(s, "PAUSE " + url + " RTSP/1.0\r\nCSeq: 3\r\nSession: 1\r\n\r\n"));
            // A connection that did not create the session may not tear it down, so it gets 400
            // and the session stays registered.
            Assert.StartsWith("RTSP/1.0 400", Request(s, "TEARDOWN " + url + " RTSP/1.0\r\nCSeq: 4\r\nSession: " + session + "\r\n\r\n"));
            Assert.NotNull(RtspSession.GetSession(Convert.ToInt64(session)));
            // The owner ends its session so that it does not linger in the static registry into
            // other tests.
            Request(owner.GetStream(), "TEARDOWN " + url + " RTSP/1.0\r\nCSeq: 5\r\nSession: " + session + "\r\n\r\n");
        }
    }

    [Fact]
    public void RangesHaveADecimalPointInEveryCulture()
    {
        CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        // de-DE writes a decimal comma, so number text formatted with the current culture would
        // read "1,5" instead of "1.5".
        Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            NptTimeRange range = new NptTimeRange("npt=1.5-12.25");
            Assert.Equal(1.5, range.StartTime);
            Assert.Equal("npt=1.5-12.25", range.ToString());
            SDP sdp = new SDP();
            sdp.SetDescription(12.5);
            Assert.Contains("a=range:npt=0-12.5", sdp.m_discription.ToString());
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = culture;
        }
    }

    [Fact]
    public void TrackKeepsUnitsOfOneDecodeTimeBeforeItsCodecIsKnown()
    {
        StreamTrack track = new StreamTrack(1, CodecKind.H264);
        // The adds run on their own background thread with a five-second Join, so an AddMediaUnit
        // that blocks fails the test instead of hanging the run.
        Thread t = new Thread(() =>
        {
            for (int i = 0; i < 2; i++)
            {
                StreamMediaUnit unit = new StreamMediaUnit();
                unit.DecodeTime = 3000;
                track.AddMediaUnit(ref unit);
            }
        });
        t.IsBackground = true;
        t.Start();
        Assert.True(t.Join(5000));
        // Both units share decode time 3000 and both must be kept.
        Assert.Equal(2, track.BufferedUnitCount);
    }

    [Fact]
    public void UdpCloseFreesThePortOfAReceiveThreadThatEnded()
    {
        int port = Loopback.FreePort();
        UDP udp = new UDP();
        // Nobody listens on the relay's port, so relaying fails and ends the receive thread.
        udp.SetRelay("127.0.0.1", Loopback.FreePort());
        udp.Open(null, 0, "127.0.0.1", port, null);
        using (UdpClient sender = new UdpClient())
        {
            // Sending three datagrams 200 ms apart gives the receive thread time to take one, fail
            // to relay it and end before Close.
            for (int i = 0; i < 3; i++)
            {
                sender.Send(new byte[] { 1 }, 1, new IPEndPoint(IPAddress.Loopback, port));
                Thread.Sleep(200);
            }
        }
        udp.Close();
        // Once Close has run, the port must no longer appear among the machine's active UDP
        // listeners.
        Assert.DoesNotContain(IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners(), e => e.Port == port);
    }

    [Fact]
    public void StreamSocketStopsReadingWhenThePeerCloses()
    {
        TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
        peer.Start();
        StreamSocket socket = new StreamSocket();
        Assert.True(socket.Open("127.0.0.1", ((IPEndPoint)peer.LocalEndpoint).Port, 0, true));
        // Accepting and closing at once makes the peer end the connection, so the socket's reads
        // reach end of stream.
        peer.AcceptTcpClient().Close();
        peer.Stop();
        // The private field is read by reflection. If it is renamed, GetField returns null and
        // this line throws.
        RtspThreadMonitor receive = (RtspThreadMonitor)typeof(StreamSocket)
            .GetField("m_ThreadMonitorForRecv", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(socket);
        // The test polls for at most 100 × 20 ms = 2 seconds.
        for (int i = 0; i < 100 && receive.IsActive; i++)
            Thread.Sleep(20);
        // The result is captured before Close, so a thread that only Close stops cannot make the
        // test pass.
        bool ended = !receive.IsActive;
        socket.Close();
        Assert.True(ended);
    }
}
