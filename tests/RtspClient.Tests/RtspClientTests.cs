using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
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

    [Fact]
    public void AnnounceAnswersADigestChallengeWithTheCredentials()
    {
        TcpListener server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        int port = ((IPEndPoint)server.LocalEndpoint).Port;
        string second = null;
        Thread t = new Thread(() =>
        {
            using (TcpClient c = server.AcceptTcpClient())
            {
                NetworkStream s = c.GetStream();
                ReadRequest(s);
                Send(s, "RTSP/1.0 401 Unauthorized\r\nCSeq: 1\r\nWWW-Authenticate: Digest realm=\"wifian\", nonce=\"abc123\"\r\n\r\n");
                second = ReadRequest(s);
                Send(s, "RTSP/1.0 404 Not Found\r\nCSeq: 2\r\n\r\n");
            }
        });
        t.Start();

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
}
