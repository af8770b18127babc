using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using IxvoTor;
using Xunit;

// The media server's MP4 jobs (RTSP, HLS, recording) on movies made with ffmpeg at test time.
public class Mp4JobTests : IDisposable
{
    readonly string m_dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public Mp4JobTests()
    {
        Directory.CreateDirectory(m_dir);
    }

    public void Dispose()
    {
        Directory.Delete(m_dir, true);
    }

    static string Run(string exe, string args, int timeoutMs = 30000)
    {
        ProcessStartInfo psi = new ProcessStartInfo(exe, args);
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        StringBuilder output = new StringBuilder(), err = new StringBuilder();
        using (Process p = new Process())
        {
            p.StartInfo = psi;
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (err) err.AppendLine(e.Data); };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            if (!p.WaitForExit(timeoutMs)) p.Kill();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, exe + " " + args + "\n" + err);
            return output.ToString();
        }
    }

    // H.264 baseline and AAC, 25 frames a second with a key frame each second.
    string MakeMovie(string name, int seconds, string size = "320x240", bool audio = true)
    {
        string path = Path.Combine(m_dir, name);
        Run("ffmpeg", "-v error -y -f lavfi -i testsrc=size=" + size + ":rate=25 " +
            (audio ? "-f lavfi -i sine=frequency=440:sample_rate=44100 -c:a aac -ac 2 " : "") +
            "-t " + seconds + " -c:v libx264 -profile:v baseline -pix_fmt yuv420p -g 25 \"" + path + "\"");
        return path;
    }

    // "codec_name,width,height,packets" a line per stream.
    static string Streams(string path)
    {
        string output = Run("ffprobe", "-v error -count_packets -show_entries stream=codec_name,width,height,nb_read_packets -of csv=p=0 \"" + path + "\"");
        // A transport stream lists its streams once more under its program.
        return string.Join("\n", output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Distinct());
    }

    static string Describe(int port, string name)
    {
        using (TcpClient c = new TcpClient("127.0.0.1", port))
        {
            c.ReceiveTimeout = 20000;
            NetworkStream s = c.GetStream();
            byte[] req = Encoding.ASCII.GetBytes("DESCRIBE rtsp://127.0.0.1:" + port + "/" + name + " RTSP/1.0\r\nCSeq: 2\r\nAccept: application/sdp\r\n\r\n");
            s.Write(req, 0, req.Length);
            StringBuilder sb = new StringBuilder();
            byte[] buf = new byte[4096];
            while (true)
            {
                string text = sb.ToString();
                int head = text.IndexOf("\r\n\r\n");
                if (head >= 0)
                {
                    int i = text.IndexOf("Content-Length: ");
                    int len = int.Parse(text.Substring(i + 16, text.IndexOf("\r\n", i) - i - 16));
                    if (text.Length >= head + 4 + len) return text;
                }
                int n = s.Read(buf, 0, buf.Length);
                if (n <= 0) return text;
                sb.Append(Encoding.UTF8.GetString(buf, 0, n));
            }
        }
    }

    // As WIFIAN starts it: no movie folder; the web pages link a movie as rtsp.html?path=.
    static StreamServer StartServer(out int port)
    {
        port = Loopback.FreePort();
        StreamServer server = new StreamServer();
        Assert.True(server.Start("", "127.0.0.1", port, null, false));
        Loopback.WaitListening(port);
        return server;
    }

    [Fact]
    public void RtspSendsTheMovieWithItsSizeAndCodecs()
    {
        string movie = MakeMovie("clip.mp4", 2);
        int port;
        StreamServer server = StartServer(out port);
        try
        {
            string reply = Describe(port, "rtsp.html?path=" + movie);
            Assert.Contains("a=framesize:96 320-240", reply);
            Assert.Contains("a=rtpmap:96 H264/", reply);
            Assert.Contains("a=rtpmap:97 mpeg4-generic/44100/2", reply);

            string got = Path.Combine(m_dir, "got.mkv");
            Run("ffmpeg", "-v error -rtsp_transport udp -timeout 3000000 -i \"rtsp://127.0.0.1:" + port + "/rtsp.html?path=" + movie + "\" -c copy -f matroska \"" + got + "\"", 60000);
            Assert.Equal(Streams(movie), Streams(got));
        }
        finally
        {
            server.Close();
        }
    }

    [Fact]
    public void HlsListsSegmentsThatAreTransportStreams()
    {
        string movie = MakeMovie("long.mp4", 12, "160x120");
        int port;
        StreamServer server = StartServer(out port);
        try
        {
            WebClient web = new WebClient();
            string list = web.DownloadString("http://127.0.0.1:" + port + "/m3u8.slist?path=" + Uri.EscapeDataString(movie));
            Assert.Contains("#EXTM3U", list);
            int segments = 0, frames = 0;
            foreach (string line in list.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!line.StartsWith("/long.ts?")) continue;
                string ts = Path.Combine(m_dir, "s" + segments++ + ".ts");
                web.DownloadFile("http://127.0.0.1:" + port + line, ts);
                string[] streams = Streams(ts).Split('\n');
                Assert.Equal(2, streams.Length);
                Assert.StartsWith("h264,160,120,", streams[0]);
                Assert.StartsWith("aac,", streams[1]);
                frames += int.Parse(streams[0].Split(',')[3]);
            }
            Assert.Equal(2, segments);
            Assert.Equal(300, frames);
        }
        finally
        {
            server.Close();
        }
    }

    [Fact]
    public void RecordingWritesAnMp4WithTheSameTracks()
    {
        string movie = MakeMovie("clip.mp4", 2);
        string record = Path.Combine(m_dir, "rec", "out.mp4");
        // The source plays in real time; it is closed once it has handed on every sample.
        int samples = Streams(movie).Split('\n').Sum(l => int.Parse(l.Split(',').Last())), units = 0;
        StreamSource source = new StreamSource();
        source.SetRecordPath(record);
        source.SetCallback((status, p1, p2) => { if (status == RTSP_Callback_Status.MediaUnit) Interlocked.Increment(ref units); });
        Assert.True(source.Open(movie, StreamKind.MP4FILE, false, 0, null, true, true));
        Stopwatch w = Stopwatch.StartNew();
        while (units < samples && w.ElapsedMilliseconds < 15000) Thread.Sleep(50);
        source.Close();
        Assert.Equal(Streams(movie), Streams(record));
    }

    // A movie's samples read into a buffer behind 100 other bytes and written from there, once
    // with the video and audio writes and once with the write of either kind: the copies hold the
    // movie's pictures and sound.
    [Fact]
    public void SamplesWrittenFromAnOffsetInTheirBufferKeepTheirBytes()
    {
        string movie = MakeMovie("clip.mp4", 1);
        Func<string, string> pictures = path => string.Join("\n", Run("ffmpeg", "-v error -i \"" + path + "\" -map 0:v -f framemd5 -")
            .Split('\n').Where(l => l.Contains(',')).Select(l => l.Split(',').Last().Trim()));
        Func<string, string> sound = path => string.Join("\n", Run("ffprobe", "-v error -select_streams a -show_entries packet=data_hash -show_data_hash MD5 -of csv=p=0 \"" + path + "\"")
            .Split('\n').Where(l => l.Contains("MD5:")).Select(l => l.Trim(',', '\r')));
        foreach (bool eitherKind in new[] { false, true })
        {
            File_MP4 source = new File_MP4(), copy = new File_MP4();
            VideoInfo_H264 v = new VideoInfo_H264();
            AudioInfo_AAC a = new AudioInfo_AAC();
            Assert.True(source.Open(movie, ref v, ref a));
            string copied = Path.Combine(m_dir, eitherKind + ".mp4");
            Assert.True(copy.Create(copied, 320, 240, 25, (uint)v.VideoTimescale, 16, 44100, 2));
            copy.WriteVideoSample(v.SeqParam, 0, v.SeqParam.Length, true, -1, CodecKind.H264);
            copy.WriteVideoSample(v.PicParam, 0, v.PicParam.Length, true, -1, CodecKind.H264);
            byte[] buffer = new byte[1 << 20];
            ulong time = 0, dur = 0, offset = 0;
            bool sync = false;
            int n;
            while ((n = source.GetNextVideoSample2(buffer, 100, ref time, ref dur, ref offset, ref sync)) > 0)
            {
                if (eitherKind) copy.WriteSample(buffer, 100, n, (int)dur, (int)CodecKind.H264);
                else copy.WriteVideoSample(buffer, 100, n, false, (int)dur, CodecKind.H264);
            }
            while ((n = source.GetNextAudioSample2(buffer, 100, ref time)) > 0)
            {
                if (eitherKind) copy.WriteSample(buffer, 100, n, -1, (int)CodecKind.AAC);
                else copy.WriteAudioSample(buffer, 100, n, -1);
            }
            source.Close(true);
            copy.Close(true);
            Assert.Equal(pictures(movie), pictures(copied));
            Assert.Equal(sound(movie), sound(copied));
        }
    }

    [Fact]
    public void AFileThatIsNoMp4GetsAnEmptyDescription()
    {
        File.WriteAllText(Path.Combine(m_dir, "notes.mp4"), "not a movie");
        int port;
        StreamServer server = StartServer(out port);
        try
        {
            Assert.Contains("Content-Length: 0\r\n", Describe(port, "rtsp.html?path=" + Path.Combine(m_dir, "notes.mp4")));
        }
        finally
        {
            server.Close();
        }
    }

    // Phones get the file as it is only when it is H.264 within 640x480 with AAC audio and no
    // subtitle file beside it.
    [Fact]
    public void OnlySmallH264AacMoviesPlayOnPhonesAsTheyAre()
    {
        Assert.True(File_MP4.PossibelPlayOnSmartPhone(MakeMovie("ok.mp4", 1), true));
        Assert.False(File_MP4.PossibelPlayOnSmartPhone(MakeMovie("big.mp4", 1, "800x600"), true));
        Assert.False(File_MP4.PossibelPlayOnSmartPhone(MakeMovie("mute.mp4", 1, "320x240", false), true));
        string smi = MakeMovie("sub.mp4", 1);
        File.WriteAllText(Path.ChangeExtension(smi, ".smi"), "<SAMI></SAMI>");
        Assert.False(File_MP4.PossibelPlayOnSmartPhone(smi, true));
        Assert.True(File_MP4.PossibelPlayOnSmartPhone(smi, false));
        File.WriteAllText(Path.Combine(m_dir, "notes.mp4"), "not a movie");
        Assert.False(File_MP4.PossibelPlayOnSmartPhone(Path.Combine(m_dir, "notes.mp4"), true));
    }
}
