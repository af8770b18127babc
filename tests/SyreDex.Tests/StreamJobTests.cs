/*
 * Runs StreamServer end to end inside the child process. It starts the server for a movie folder
 * on a free loopback port, then fetches an HLS playlist and its segments over HTTP or records an
 * RTSP session with ffmpeg, and checks what came out with ffprobe. Other jobs check that files
 * outside the movie root are refused, that RtspSource gives null for a broken MP4, and that a
 * StreamSource opened with convert options reports the clip's length. Each [Fact] only passes a
 * job name to Host.Run, and every job closes its server or source in finally, even when an
 * assertion fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using IxvoTor;
using Xunit;

// The streaming jobs run in a child process (Host): StreamServer and FileConverter find
// syredex.exe and lib\ beside the entry assembly.
public class StreamJobTests
{
    /// <summary>
    /// Start must return true before the test waits on the port, so every job begins with a server
    /// that has accepted its settings.
    /// </summary>
    public static StreamServer StartServer(string movieRoot, out int port)
    {
        port = Loopback.FreePort();
        StreamServer server = new StreamServer();
        Assert.True(server.Start(movieRoot, "127.0.0.1", port, null, false));
        Loopback.WaitListening(port);
        return server;
    }

    /// <summary>An HTTP GET on the stream server's port, as a phone's player sends it.</summary>
    public static byte[] Get(int port, string url, string session)
    {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + url);
        // Every request carries this user agent and the session header. HlsJob passes the same
        // session to the playlist and to each of its segments.
        req.UserAgent = "AppleCoreMedia/1.0.0";
        req.Headers.Add("X-Playback-Session-Id", session);
        // 15000 ms, so a stalled conversion fails the job instead of hanging it.
        req.Timeout = 15000;
        // GetResponse throws WebException on an error status, which OutsideJob uses to see a
        // refused path.
        using (WebResponse resp = req.GetResponse())
        using (MemoryStream ms = new MemoryStream())
        {
            resp.GetResponseStream().CopyTo(ms);
            return ms.ToArray();
        }
    }

    static string ProbeStreams(string path)
    {
        // ffprobe prints one codec name per stream line. Blank lines are dropped and repeats
        // merged, so a segment with one video and one audio stream gives "h264 aac".
        string[] codecs = Host.Output("ffprobe", "-v error -show_entries stream=codec_name -of csv=p=0 \"" + path + "\"").Split('\n');
        return String.Join(" ", codecs.Where(c => c.Trim().Length > 0).Distinct());
    }

    [Fact]
    public void HlsOfAnAviListsSegmentsCutByTheConverter() { Host.Run("StreamJobTests.HlsJob"); }

    public static void HlsJob()
    {
        string video = Host.MakeVideo(7);
        int port;
        StreamServer server = StartServer(Path.GetDirectoryName(video), out port);
        try
        {
            string session = Guid.NewGuid().ToString().ToUpper();
            // The playlist may start with a UTF-8 byte order mark, which is trimmed before the
            // lines are split.
            string m3u8 = Encoding.UTF8.GetString(Get(port, "/m3u8.slist?path=" + video, session)).TrimStart('\uFEFF');
            // Only segment URLs (lines starting with /file.ts) are kept. A 7 s clip must give
            // exactly 3 of them.
            string[] segments = m3u8.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("/file.ts")).ToArray();
            Assert.Equal(3, segments.Length);
            string dir = Host.TempDir();
            int frames = 0;
            for (int i = 0; i < segments.Length; i++)
            {
                string ts = Path.Combine(dir, i + ".ts");
                File.WriteAllBytes(ts, Get(port, segments[i], session));
                Assert.Equal("h264 aac", ProbeStreams(ts));
                // The first output line is the count of decoded video frames in this segment.
                frames += int.Parse(Host.Output("ffprobe", "-v error -select_streams v -count_frames -show_entries stream=nb_read_frames -of csv=p=0 \"" + ts + "\"").Split('\n')[0]);
            }
            // The pieces hold every frame the converter makes of the clip, the last one too.
            long length;
            int status;
            // Convert runs syredex.exe on the same clip, and each type 1 record is one video
            // frame. The segment totals must therefore equal the converter's own frame count, with
            // none lost or repeated at the cuts.
            Assert.Equal(SyreDexJobTests.Convert(video, 0, out length, out status).Count(r => r.Type == 1), frames);
        }
        finally
        {
            server.Close();
        }
    }

    [Fact]
    public void RtspOfAnAviSendsVideoAndAudio() { Host.Run("StreamJobTests.RtspJob"); }

    public static void RtspJob()
    {
        string video = Host.MakeVideo(7);
        int port;
        StreamServer server = StartServer(Path.GetDirectoryName(video), out port);
        try
        {
            string saved = Path.Combine(Host.TempDir(), "saved.mkv");
            // The RTSP URL names the file relative to the movie root. Three seconds are recorded
            // over UDP with every stream copied unchanged into an MKV file, so the packets can be
            // counted afterwards.
            Host.Output("ffmpeg", "-v error -rtsp_transport udp -i rtsp://127.0.0.1:" + port + "/" + Path.GetFileName(video) + " -t 3 -map 0 -c copy \"" + saved + "\"");
            string[] streams = Host.Output("ffprobe", "-v error -count_packets -show_entries stream=codec_name,width,height,sample_rate,nb_read_packets -of compact \"" + saved + "\"").Trim().Split('\n');
            Assert.Equal(2, streams.Length);
            // 400x240 and 22050 Hz are the converter settings that Convert also uses. The
            // [1-9][0-9]+ pattern requires at least 10 packets per stream.
            Assert.Matches(@"^stream\|codec_name=h264\|width=400\|height=240\|nb_read_packets=[1-9][0-9]+$", streams[0]);
            Assert.Matches(@"^stream\|codec_name=aac\|sample_rate=22050\|nb_read_packets=[1-9][0-9]+$", streams[1]);
        }
        finally
        {
            server.Close();
        }
    }

    /// <summary>A short H.264/AAC MP4, which is played without conversion.</summary>
    static string MakeMp4(string dir)
    {
        string path = Path.Combine(dir, "clip.mp4");
        // A 2 s clip: a 160x120 test pattern at 25 fps with a sine tone, encoded as H.264 with
        // AAC.
        Host.Output("ffmpeg", "-v error -f lavfi -i testsrc=size=160x120:rate=25 -f lavfi -i sine -t 2 -c:v libx264 -pix_fmt yuv420p -c:a aac \"" + path + "\"");
        return path;
    }

    [Fact]
    public void ServesNoFileOutsideTheMovieFolder() { Host.Run("StreamJobTests.OutsideJob"); }

    public static void OutsideJob()
    {
        string inclip = MakeMp4(Host.TempDir());
        string outclip = Path.Combine(Host.TempDir(), "clip.mp4");
        // File.Copy without overwrite would throw on an existing path, so the copy lands in a
        // second folder. It has the same name and content, but it lies outside the server's root.
        File.Copy(inclip, outclip);
        int port;
        StreamServer server = StartServer(Path.GetDirectoryName(inclip), out port);
        try
        {
            // Sends a raw DESCRIBE with CSeq 1 on a new connection, naming the file through the
            // path query of rtsp.html, and returns only the response head.
            Func<string, string> describe = path =>
            {
                using (TcpClient c = Loopback.Connect(port))
                {
                    byte[] req = Encoding.ASCII.GetBytes("DESCRIBE rtsp://127.0.0.1:" + port + "/rtsp.html?path=" + path + " RTSP/1.0\r\nCSeq: 1\r\n\r\n");
                    c.GetStream().Write(req, 0, req.Length);
                    return Loopback.ReadHead(c.GetStream());
                }
            };
            // A refused file is answered with an empty body (Content-Length: 0), while the clip
            // inside the root gets a non-empty one.
            Assert.DoesNotContain("Content-Length: 0\r\n", describe(inclip));
            Assert.Contains("Content-Length: 0\r\n", describe(outclip));

            string session = Guid.NewGuid().ToString().ToUpper();
            Assert.Contains("#EXTINF", Encoding.UTF8.GetString(Get(port, "/m3u8.slist?path=" + inclip, session)));
            // Over HTTP, both the playlist and a segment URL for the outside copy must fail with
            // an error status.
            Assert.Throws<WebException>(() => Get(port, "/m3u8.slist?path=" + outclip, session));
            Assert.Throws<WebException>(() => Get(port, "/clip.ts?rtc=0&id=0&eid=10&path=" + outclip, session));
        }
        finally
        {
            server.Close();
        }
    }

    [Fact]
    public void Mp4SourceNamesItsServiceTracksAndABrokenFileGivesNone() { Host.Run("StreamJobTests.Mp4SourceJob"); }

    public static void Mp4SourceJob()
    {
        string clip = MakeMp4(Host.TempDir());
        string broken = Path.Combine(Path.GetDirectoryName(clip), "broken.mp4");
        // 1000 zero bytes under an .mp4 name. GetStreamSource must return null for this file.
        File.WriteAllBytes(broken, new byte[1000]);
        Assert.Null(RtspSource.GetStreamSource(broken, null, true));
        RtspSource source = RtspSource.GetStreamSource(clip, null, true);
        try
        {
            // The SDP must contain an a=control line naming the audio service track by its id.
            Assert.Contains("a=control:trackid=" + source.m_ServiceTrackIDOnAudio + "\r\n", source.SDP_Content);
        }
        finally
        {
            source.Close();
        }
    }

    [Fact]
    public void DurationOfAVideoFileOpenedWithAConvertOption() { Host.Run("StreamJobTests.DurationJob"); }

    public static void DurationJob()
    {
        string video = Host.MakeVideo(7);
        VideoConvertOption option = new VideoConvertOption();
        option.Set(160, 120, 200000, 15);
        StreamSource source = new StreamSource();
        Assert.True(source.Open(video, StreamKind.VIDEOFILE, false, 0, option, true, false));
        try
        {
            // Duration here is in seconds (6.5 to 7.5 for the 7 s clip), unlike the converter's
            // millisecond length.
            Assert.InRange(source.Duration, 6.5, 7.5);
        }
        finally
        {
            source.Close();
        }
    }
}
