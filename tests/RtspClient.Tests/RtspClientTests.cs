using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using IxvoTor;
using Xunit;

public class RtspClientTests : IDisposable
{
    // A short H.264/AAC clip, made once by ffmpeg, in the folder the first server serves.
    static readonly string Movies = MakeMovies();
    readonly StreamServer m_server = new StreamServer();
    readonly int m_port = FreePort();
    readonly string m_temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    StreamServer m_second = null;

    public RtspClientTests()
    {
        Directory.CreateDirectory(m_temp);
        Start(m_server, Movies, m_port);
    }

    static void Start(StreamServer server, string root, int port)
    {
        Assert.True(server.Start(root, "127.0.0.1", port, null, false));
        Loopback.WaitListening(port);
    }

    public void Dispose()
    {
        m_server.Close();
        if (m_second != null) m_second.Close();
        Directory.Delete(m_temp, true);
    }

    static string MakeMovies()
    {
        string dir = Path.Combine(Path.GetTempPath(), "rtspclient-tests-" + Process.GetCurrentProcess().Id);
        Directory.CreateDirectory(dir);
        AppDomain.CurrentDomain.DomainUnload += (s, e) => { try { Directory.Delete(dir, true); } catch (IOException) { } };
        Assert.Equal(0, Run("ffmpeg", "-v error -y -f lavfi -i testsrc=size=160x120:rate=25 -f lavfi -i sine=frequency=440:sample_rate=44100 -t 8 " +
            "-c:v libx264 -profile:v baseline -pix_fmt yuv420p -g 25 -c:a aac -ac 2 \"" + Path.Combine(dir, "clip.mp4") + "\"", 60000));
        return dir;
    }

    static int Run(string file, string args, int timeout, StringBuilder output = null)
    {
        ProcessStartInfo psi = new ProcessStartInfo(file, args);
        psi.UseShellExecute = false;
        psi.RedirectStandardError = true;
        psi.RedirectStandardOutput = true;
        using (Process p = Process.Start(psi))
        {
            p.ErrorDataReceived += (s, e) => { };
            p.OutputDataReceived += (s, e) => { if (output != null && e.Data != null) lock (output) output.AppendLine(e.Data); };
            p.BeginErrorReadLine();
            p.BeginOutputReadLine();
            if (!p.WaitForExit(timeout))
            {
                p.Kill();
                p.WaitForExit();
                return -1;
            }
            return p.ExitCode;
        }
    }

    static int FreePort()
    {
        // An even port whose next three are free too (RTP and RTCP of two tracks).
        for (int i = 0; ; i++)
        {
            UdpClient probe = new UdpClient(0);
            int port = ((IPEndPoint)probe.Client.LocalEndPoint).Port & ~1;
            probe.Close();
            try
            {
                TcpListener t = new TcpListener(IPAddress.Loopback, port);
                t.Start();
                t.Stop();
                for (int k = 0; k < 4; k++) new UdpClient(port + k).Close();
                return port;
            }
            catch (SocketException)
            {
                if (i > 50) throw;
            }
        }
    }

    static void WaitFor(Func<bool> done, int ms)
    {
        Stopwatch w = Stopwatch.StartNew();
        while (!done() && w.ElapsedMilliseconds < ms)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    string Url(int port, string path)
    {
        return "rtsp://127.0.0.1:" + port + "/" + path;
    }

    // ffmpeg, a real RTSP client, takes ten video frames from url.
    static bool FfmpegPlays(string url)
    {
        return Run("ffmpeg", "-v error -rtsp_transport udp -i " + url + " -map 0:v -frames:v 10 -f null -", 20000) == 0;
    }

    [Fact]
    public void RelaysAnRtspSourceAnnouncedToASecondServerThatFfmpegPlays()
    {
        int second = FreePort();
        m_second = new StreamServer();
        Start(m_second, m_temp, second);

        StreamAnnounce announce = new StreamAnnounce();
        Assert.True(announce.StartAnnounceFromRTSP(Url(m_port, "clip.mp4"), FreePort(), false, Url(second, "relay.sdp"), FreePort()));
        try
        {
            Assert.True(FfmpegPlays(Url(second, "relay.sdp")));
        }
        finally
        {
            announce.Close();
        }
    }

    [Fact]
    public void PassesTheRtpOfAnRtspSourceStraightToAnAnnounce()
    {
        int second = FreePort();
        m_second = new StreamServer();
        Start(m_second, m_temp, second);

        StreamAnnounce announce = new StreamAnnounce();
        Assert.True(announce.OpenInRTSP(Url(m_port, "clip.mp4"), FreePort(), Url(second, "direct.sdp"), FreePort()));
        try
        {
            Assert.True(FfmpegPlays(Url(second, "direct.sdp")));
        }
        finally
        {
            announce.Close();
        }
    }

    [Fact]
    public void AnnouncesAFileThatIsRecordedAndThatFfmpegPlaysFromTheServer()
    {
        int second = FreePort();
        m_second = new StreamServer();
        Start(m_second, m_temp, second);
        string record = Path.Combine(m_temp, "record.mp4");

        StreamAnnounce announce = new StreamAnnounce();
        announce.StartRecord(record);
        Assert.True(announce.StartAnnounceFromFile(Path.Combine(Movies, "clip.mp4"), Url(second, "live.sdp"), FreePort()));
        try
        {
            Assert.True(FfmpegPlays(Url(second, "live.sdp")));
        }
        finally
        {
            announce.Close();
        }
        StringBuilder probe = new StringBuilder();
        Assert.Equal(0, Run("ffprobe", "-v error -show_entries stream=codec_name \"" + record + "\"", 20000, probe));
        Assert.Contains("codec_name=h264", probe.ToString());
    }

    // A server thread that answers the first request with 401 and the challenge headers given,
    // and hands the second request on before answering it with 404.
    static Thread ChallengeOnce(TcpListener server, string challenge, Action<string> second)
    {
        Thread t = new Thread(() =>
        {
            using (TcpClient c = server.AcceptTcpClient())
            {
                NetworkStream s = c.GetStream();
                ReadRequest(s);
                Send(s, "RTSP/1.0 401 Unauthorized\r\nCSeq: 1\r\n" + challenge + "\r\n");
                second(ReadRequest(s));
                Send(s, "RTSP/1.0 404 Not Found\r\nCSeq: 2\r\n\r\n");
            }
        });
        t.IsBackground = true;
        t.Start();
        return t;
    }

    [Fact]
    public void AnnounceAnswersADigestChallengeWithTheCredentials()
    {
        TcpListener server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        int port = ((IPEndPoint)server.LocalEndpoint).Port;
        string second = null;
        Thread t = ChallengeOnce(server, "WWW-Authenticate: Digest realm=\"wifian\", nonce=\"abc123\"\r\n", request => second = request);

        StreamAnnounce announce = new StreamAnnounce();
        announce.SetAuthorInfo("user", "secret");
        announce.StartAnnounceFromFile(Path.Combine(Movies, "clip.mp4"), Url(port, "live.sdp"), FreePort());
        try
        {
            Assert.True(t.Join(15000));
            WaitFor(() => announce.m_status == StreamAnnounce.StreamAnnounceStatus.Error_Fail_RequestAnnounce, 5000);
            Assert.Equal(StreamAnnounce.StreamAnnounceStatus.Error_Fail_RequestAnnounce, announce.m_status);
        }
        finally
        {
            announce.Close();
            server.Stop();
        }
        Assert.StartsWith("ANNOUNCE /live.sdp RTSP/1.0", second);
        string ha1 = Md5("user:wifian:secret"), ha2 = Md5("ANNOUNCE:/live.sdp");
        Assert.Contains("Authorization: Digest username=\"user\", realm=\"wifian\", nonce=\"abc123\", uri=\"/live.sdp\", response=\"" +
            Md5(ha1 + ":abc123:" + ha2) + "\"", second);
    }

    [Fact]
    public void AnnounceFromASourceThatCannotBeOpenedFails()
    {
        StreamAnnounce announce = new StreamAnnounce();
        Assert.False(announce.StartAnnounceFromFile(Path.Combine(m_temp, "none.mp4"), Url(m_port, "none.sdp"), FreePort()));

        int tsport = FreePort();
        // Another program holds the port the transport stream is to arrive on.
        using (UdpClient busy = new UdpClient())
        {
            busy.ExclusiveAddressUse = true;
            busy.Client.Bind(new IPEndPoint(IPAddress.Any, tsport));
            announce = new StreamAnnounce();
            Assert.False(announce.StartAnnounceFromMPEG2TS(tsport, Url(m_port, "ts.sdp"), FreePort()));
        }
    }

    [Fact]
    public void AnnouncingAgainTearsDownTheEarlierSessionByItsId()
    {
        TcpListener server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        int port = ((IPEndPoint)server.LocalEndpoint).Port, serverport = FreePort();
        string teardown = null;
        ManualResetEvent recording = new ManualResetEvent(false);
        Thread t = new Thread(() =>
        {
            using (TcpClient first = server.AcceptTcpClient())
            {
                NetworkStream s = first.GetStream();
                ReadRequest(s);
                Send(s, "RTSP/1.0 200 OK\r\nCSeq: 1\r\n\r\n");
                ReadRequest(s);
                Send(s, "RTSP/1.0 200 OK\r\nCSeq: 2\r\nSession: 4711\r\nTransport: RTP/AVP;unicast;client_port=0-1;server_port=" +
                    serverport + "-" + (serverport + 1) + "\r\n\r\n");
                ReadRequest(s);
                Send(s, "RTSP/1.0 200 OK\r\nCSeq: 3\r\nSession: 4711\r\n\r\n");
                recording.Set();
                // The second announce first tears the first one down on a connection of its own.
                using (TcpClient second = server.AcceptTcpClient())
                {
                    teardown = ReadRequest(second.GetStream());
                    Send(second.GetStream(), "RTSP/1.0 200 OK\r\nCSeq: 1\r\n\r\n");
                }
                using (TcpClient third = server.AcceptTcpClient())
                {
                    ReadRequest(third.GetStream());
                    Send(third.GetStream(), "RTSP/1.0 404 Not Found\r\nCSeq: 1\r\n\r\n");
                }
            }
        });
        t.Start();

        StreamAnnounce announce = new StreamAnnounce(), again = new StreamAnnounce();
        try
        {
            Assert.True(announce.StartAnnounceFromFile(Path.Combine(Movies, "clip.mp4"), Url(port, "live.sdp"), FreePort()));
            Assert.True(recording.WaitOne(15000));
            Assert.True(again.StartAnnounceFromFile(Path.Combine(Movies, "clip.mp4"), Url(port, "live.sdp"), FreePort()));
            Assert.True(t.Join(15000));
        }
        finally
        {
            again.Close();
            announce.Close();
            server.Stop();
        }
        Assert.StartsWith("TEARDOWN rtsp://127.0.0.1/live.sdp RTSP/1.0", teardown);
        Assert.Contains("Session: 4711\r\n", teardown);
    }

    static string Md5(string s)
    {
        StringBuilder sb = new StringBuilder();
        foreach (byte b in MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(s)))
            sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    // One request head and its body.
    static string ReadRequest(NetworkStream s)
    {
        StringBuilder sb = new StringBuilder();
        while (!sb.ToString().EndsWith("\r\n\r\n"))
        {
            int b = s.ReadByte();
            if (b < 0) break;
            sb.Append((char)b);
        }
        foreach (string line in sb.ToString().Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (line.StartsWith("Content-Length:"))
                for (int n = int.Parse(line.Substring(15).Trim()); n > 0; n--)
                    sb.Append((char)s.ReadByte());
        }
        return sb.ToString();
    }

    static void Send(NetworkStream s, string text)
    {
        byte[] b = Encoding.ASCII.GetBytes(text);
        s.Write(b, 0, b.Length);
    }

    [Fact]
    public void PlayerShowsDecodedPicturesInAForm()
    {
        using (Form form = new Form())
        {
            form.ClientSize = new System.Drawing.Size(160, 120);
            form.Show();
            RtspPlayer player = new RtspPlayer();
            player.BindViewHandle(form.Handle, new System.Drawing.Rectangle(0, 0, 160, 120));
            player.SetRTSPUrl(Url(m_port, "clip.mp4"));
            player.SetReceiverPort(FreePort());
            Assert.Equal(ObderelRtspStaus.success, player.Play());
            WaitFor(() => player.m_PlayStatus == RtspPlayerStatus.Playing, 10000);
            Assert.Equal(RtspPlayerStatus.Playing, player.m_PlayStatus);
            // The worker draws through Invoke, so the form keeps pumping while Stop waits for it.
            Thread stop = new Thread(player.Stop);
            stop.Start();
            WaitFor(() => !stop.IsAlive, 10000);
            Assert.False(stop.IsAlive);
        }
    }

    [Fact]
    public void ComFacePlaysIntoSharedMemory()
    {
        IObderelRtspClient client = new RtspClient();
        string name = "rtspclient-test-" + Guid.NewGuid().ToString("N");
        Assert.True(client.Play(Url(m_port, "clip.mp4"), FreePort(), name, (int)RTSP_Callback_ImageDataKind.BMP, false, false));
        try
        {
            WaitFor(() => client.IsDecodeImageUpdate(), 10000);
            Assert.True(client.IsPlaying());
            Assert.Equal(160, client.Width());
            Assert.Equal(120, client.Height());
            int len = 0;
            IntPtr img = client.DecodedImgData(ref len);
            Assert.Equal(160 * 3 * 120, len);
            Assert.NotEqual(IntPtr.Zero, img);

            // Another reader of the named mapping sees a picture (the test pattern is not black).
            ShareMemory shared = new ShareMemory();
            shared.Open(name, len);
            byte[] picture = shared.Read(0, len);
            shared.Close();
            Assert.NotNull(picture);
            Assert.Contains(picture, b => b > 200);
        }
        finally
        {
            client.Stop();
        }
        Assert.False(client.IsPlaying());
        Assert.Equal((int)RTSP_EXIT_CODE.STOP, client.GetExitCode());
    }

    [Fact]
    public void SetRelayPassesTheSessionToTheRealServer()
    {
        int relayport = FreePort();
        m_second = new StreamServer();
        m_second.SetRelay(true, "127.0.0.1", m_port, FreePort());
        Start(m_second, m_temp, relayport);

        int packets = 0;
        RtspClient client = new RtspClient();
        client.Init_ReceiveAudioStream(false);
        Assert.True(client.Connect(Url(relayport, "clip.mp4"), (status, p1, p2) =>
        {
            if (status == RTSP_Callback_Status.recv_RTP) Interlocked.Increment(ref packets);
        }));
        try
        {
            Assert.True(client.StartPlayer(FreePort(), 0, false, false, false, "", RTSP_Callback_ImageDataKind.NO, false, false));
            WaitFor(() => packets > 20, 10000);
            Assert.True(packets > 20);
        }
        finally
        {
            client.EndPlayer(true);
        }
    }

    [Fact]
    public void PlayFailsWhenTheServerIsSilentOrHasNoSuchStream()
    {
        TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        int port = ((IPEndPoint)silent.LocalEndpoint).Port;
        try
        {
            RtspPlayer player = new RtspPlayer();
            player.SetRTSPUrl(Url(port, "clip.mp4"));
            Stopwatch w = Stopwatch.StartNew();
            Assert.Equal(ObderelRtspStaus.cannottostreamserver, player.Play());
            Assert.InRange(w.ElapsedMilliseconds, 0, 15000);
        }
        finally
        {
            silent.Stop();
        }

        IObderelRtspClient client = new RtspClient();
        Assert.False(client.Play(Url(m_port, "none.mp4"), FreePort(), "", 0, false, false));
        Assert.False(client.IsPlaying());
    }
    [Fact]
    public void ConnectAnswersADigestChallengeWithQopAtThePortOfAUrlWithCredentials()
    {
        TcpListener server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        int port = ((IPEndPoint)server.LocalEndpoint).Port;
        string second = null;
        Thread t = ChallengeOnce(server,
            "WWW-Authenticate: Digest realm=\"wifian\", nonce=\"abc123\", qop=\"auth\", opaque=\"xyz\", algorithm=MD5-sess\r\n" +
            "WWW-Authenticate: Basic realm=\"wifian\"\r\n", request => second = request);
        try
        {
            Assert.False(new RtspClient().Connect("rtsp://user:secret@127.0.0.1:" + port + "/clip.mp4", null));
            Assert.True(t.Join(15000));
        }
        finally
        {
            server.Stop();
        }
        Match m = Regex.Match(second, "Authorization: Digest (.*)\r\n");
        Assert.True(m.Success, second);
        string cnonce = Regex.Match(m.Groups[1].Value, "cnonce=\"([^\"]+)\"").Groups[1].Value;
        Assert.NotEqual("", cnonce);
        string url = Url(port, "clip.mp4");
        string ha1 = Md5(Md5("user:wifian:secret") + ":abc123:" + cnonce), ha2 = Md5("OPTIONS:" + url);
        Assert.Equal("username=\"user\", realm=\"wifian\", nonce=\"abc123\", uri=\"" + url + "\", response=\"" +
            Md5(ha1 + ":abc123:00000001:" + cnonce + ":auth:" + ha2) + "\", qop=auth, nc=00000001, cnonce=\"" + cnonce + "\", opaque=\"xyz\"",
            m.Groups[1].Value);
    }

    [Fact]
    public void RequestUriReadsAUrlWithoutAPathAndForgetsTheServerOfAnUnreadableOne()
    {
        RtspRequestUri uri = new RtspRequestUri();
        uri.Set("rtsp://127.0.0.1:8554");
        Assert.Equal("127.0.0.1", uri.m_ServerIP_Domain);
        Assert.Equal(8554, uri.m_ServerPort);
        uri.Set("rtsp://127.0.0.2:port/clip.mp4");
        Assert.Equal("", uri.m_ServerIP_Domain);
    }

    [Fact]
    public void PlayInfoKeepsEveryRtpInfoEntry()
    {
        PlayInfo info = new PlayInfo();
        info.SetFromRTPInfoString("url=rtsp://h/clip.mp4/track1;seq=10;rtptime=1,url=rtsp://h/clip.mp4/track2;seq=20;rtptime=2");
        Assert.Equal(2, info.m_rtpinfo.Count);
        info.SetFromRTPInfoString("url=rtsp://h/clip.mp4/trackID=video;seq=30;rtptime=3");
        Assert.Equal(30UL, info.m_rtpinfo.Values[0].m_uStartLongSeq);
    }

    [Fact]
    public void Base64DecodesPaddedAndUnpaddedText()
    {
        Assert.Equal("AB", RtspUtil.decord_Base64(Encoding.ASCII.GetBytes("QUI="), 4));
        Assert.Equal("A", RtspUtil.decord_Base64(Encoding.ASCII.GetBytes("QQ"), 2));
        Assert.Equal("ab}", RtspUtil.decord_Base64(Encoding.ASCII.GetBytes("YWJ9"), 4));
    }

    [Fact]
    public void RtcpReportsReadInNetworkOrderAndSdesChunksReadBack()
    {
        byte[] sr = new byte[52];
        byte[] head = { 0x81, 200, 0, 12, 0, 0, 0, 9, 1, 2, 3, 4, 5, 6, 7, 8 };
        head.CopyTo(sr, 0);
        sr[35] = 5; // lost count 00 00 05 of the report block
        RtcpPacketSR p = (RtcpPacketSR)RtcpPacket.Extraction(sr)[0];
        Assert.Equal(0x0102030405060708UL, p.m_NTPTime);
        Assert.Equal(5U, p.m_reports[0].m_CNPL);

        RtcpPacketSDES sdes = new RtcpPacketSDES();
        sdes.InsertItem(1, RtcpSDESItemKind.CNAME, "ab");
        sdes.InsertItem(2, RtcpSDESItemKind.CNAME, "cd");
        RtcpPacketSDES back = (RtcpPacketSDES)RtcpPacket.Extraction(sdes.MakePacketStream())[0];
        Assert.Equal(2, back.m_chunks.Count);
        Assert.Equal(2U, back.m_chunks[1].m_csrc);
        Assert.Equal("cd", back.m_chunks[1].m_items[0].content);
    }

    [Fact]
    public void RtpPacketSkipsAHeaderExtensionAndFramesEndAtANalLongerThanTheFrame()
    {
        SDP sdp = new SDP();
        Assert.True(sdp.Parse("v=0\r\nm=video 0 RTP/AVP 96\r\na=rtpmap:96 H264/90000\r\n"));
        // Version 2 with the X bit, one word of extension, then an IDR NAL header and two bytes.
        byte[] rtp = { 0x90, 96, 0, 1, 0, 0, 0, 0, 0, 0, 0, 1, 0xBE, 0xDE, 0, 1, 0x10, 0x20, 0x30, 0x40, 0x65, 0xAA, 0xBB };
        RtpPacekt_H264 packet = RtpPacket.Create(rtp, rtp.Length, sdp) as RtpPacekt_H264;
        Assert.NotNull(packet);
        Assert.Equal(H264NalType.H264_NAL_TYPE_IDR_SLICE, packet.m_Type_nal_unit_type);
        Assert.Equal(3, packet.PayloadLength);

        // A NAL length of 4096 over a 100-byte frame.
        byte[] frame = new byte[104];
        frame[2] = 0x10;
        frame[4] = 0x65;
        Thread t = new Thread(() => RtpPacket.CreateStream(frame, frame.Length, 1400, 96));
        t.IsBackground = true;
        t.Start();
        Assert.True(t.Join(5000));
    }

    [Fact]
    public void TimeLineKeepsALatePacketFromBeforeTheWrapInItsCycle()
    {
        RtpTimeLine timeline = new RtpTimeLine();
        foreach (uint seq in new uint[] { 65530, 65535, 2, 65533, 3 })
        {
            RtpPacket packet = new RtpPacket();
            packet.m_head = new RtpPacketHead();
            packet.m_head.m_sequencenumber = seq;
            packet.m_packetstream = new byte[12];
            timeline.AddNalUnitFromPacket(packet);
        }
        Assert.Equal(1U, timeline.SeqCycleCount);
        Assert.Equal(3U, timeline.LastSeqence);
    }
    [Fact]
    public void TimeLineSavesPendingUnitsWithTheirDurations()
    {
        string h264 = Path.Combine(m_temp, "clip.h264"), mp4 = Path.Combine(m_temp, "saved.mp4");
        Assert.Equal(0, Run("ffmpeg", "-v error -y -i \"" + Path.Combine(Movies, "clip.mp4") + "\" -an -frames:v 3 -c:v copy -bsf:v h264_mp4toannexb -f h264 \"" + h264 + "\"", 20000));
        SDP sdp = new SDP();
        Assert.True(sdp.Parse("v=0\r\nm=video 0 RTP/AVP 96\r\na=rtpmap:96 H264/90000\r\na=framesize:96 160-120\r\n"));
        RtpTimeLine timeline = new RtpTimeLine();
        timeline.InitTimeLine(sdp, Guid.Empty, false, CodecKind.H264);
        // One RTP packet (marker set) a slice, 25 frames a second from time 90000.
        ushort seq = 0;
        foreach (string nal in Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(h264)).Split(new string[] { "\0\0\x01" }, StringSplitOptions.RemoveEmptyEntries))
        {
            byte[] b = Encoding.GetEncoding(28591).GetBytes(nal.TrimEnd('\0'));
            if (b.Length == 0) continue;
            if ((b[0] & 31) == 7) sdp.m_video.m_fmtp.SPS = b;
            else if ((b[0] & 31) == 8) sdp.m_video.m_fmtp.PPS = b;
            else if ((b[0] & 31) == 1 || (b[0] & 31) == 5)
            {
                uint time = 90000 + 3600u * seq;
                byte[] rtp = new byte[12 + b.Length];
                new byte[] { 0x80, 0x80 | 96, 0, (byte)seq, (byte)(time >> 24), (byte)(time >> 16), (byte)(time >> 8), (byte)time }.CopyTo(rtp, 0);
                b.CopyTo(rtp, 12);
                timeline.AddNalUnitFromPacket(RtpPacket.Create(rtp, rtp.Length, sdp));
                seq++;
            }
        }
        Assert.Equal(3, seq);
        timeline.SaveFile(mp4, sdp);
        StringBuilder probe = new StringBuilder();
        Assert.Equal(0, Run("ffprobe", "-v error -select_streams v -show_entries packet=duration_time -of csv=p=0 \"" + mp4 + "\"", 20000, probe));
        Assert.StartsWith("0.040000", probe.ToString());
    }
}
