using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using IxvoTor;
using Xunit;

// The camera jobs run in a child process (Host): WebCam starts lib\TgCap.exe, the capture program
// (a stand-in), from Application.StartupPath, this output folder.
public class CameraJobTests
{
    /// <summary>The capture programs started from this output folder.</summary>
    static int[] CapturePrograms()
    {
        return Process.GetProcessesByName("TgCap").Select(p => p.Id)
            .Where(id => { try { return File.ReadAllText("/proc/" + id + "/cmdline").Contains(Host.Folder); } catch (IOException) { return false; } })
            .ToArray();
    }

    /// <summary>
    /// WebCam.Open fails while an earlier capture program lingers (one a finished job left to
    /// end, not yet reaped): a camera job starts once none is left.
    /// </summary>
    static void WaitForNoCaptureProgram()
    {
        Stopwatch sw = Stopwatch.StartNew();
        while (Process.GetProcessesByName("TgCap").Length > 0 && sw.ElapsedMilliseconds < 8000)
            Thread.Sleep(100);
    }

    [Fact]
    public void HlsOfTheCameraGivesTsPiecesWhileItRuns() { Host.Run("CameraJobTests.HlsJob"); }

    public static void HlsJob()
    {
        WaitForNoCaptureProgram();
        int port;
        StreamServer server = StreamJobTests.StartServer(Host.TempDir(), out port);
        try
        {
            string session = Guid.NewGuid().ToString().ToUpper();
            string m3u8 = Encoding.UTF8.GetString(StreamJobTests.Get(port, "/m3u8.slist?path=camera.mp4", session));
            string piece = m3u8.Split('\n').Select(l => l.Trim()).First(l => l.StartsWith("/camera.ts?camid="));
            Assert.Single(CapturePrograms());

            string dir = Host.TempDir();
            byte[] first = StreamJobTests.Get(port, piece, session);
            byte[] second = StreamJobTests.Get(port, piece, session);
            Assert.NotEqual(first, second);
            foreach (byte[] ts in new[] { first, second })
            {
                string path = Path.Combine(dir, Path.GetRandomFileName() + ".ts");
                File.WriteAllBytes(path, ts);
                string probe = Host.Output("ffprobe", "-v error -count_frames -show_entries stream=codec_name,width,height,nb_read_frames -of compact \"" + path + "\"");
                Assert.Matches(@"stream\|codec_name=h264\|width=320\|height=240\|nb_read_frames=[1-9][0-9]+", probe);
            }
        }
        finally
        {
            server.Close();
        }
    }

    [Fact]
    public void CameraSourceOpensWithADescription() { Host.Run("CameraJobTests.SourceJob"); }

    public static void SourceJob()
    {
        WaitForNoCaptureProgram();
        RtspSource source = RtspSource.GetStreamSource("camera", null, true);
        Assert.NotNull(source);
        try
        {
            Assert.Contains("m=video 0 RTP/AVP 96\r\n", source.SDP_Content);
        }
        finally
        {
            source.Close();
        }
    }

    [Fact]
    public void RtspOfTheCameraSendsH264UntilTheClientLeaves() { Host.Run("CameraJobTests.RtspJob"); }

    public static void RtspJob()
    {
        WaitForNoCaptureProgram();
        int port;
        StreamServer server = StreamJobTests.StartServer(Host.TempDir(), out port);
        try
        {
            string dir = Host.TempDir();
            string saved = Path.Combine(dir, "camera.mkv");
            Func<string, string> view = file => "-v error -rtsp_transport udp -i rtsp://127.0.0.1:" + port + "/camera -t 3 -map 0 -c copy \"" + file + "\"";
            // A second viewer joins while the first plays: the camera's session is shared, and its
            // packets go to the newest viewer. Once the second has left, the first leaves too.
            using (Process first = Host.Start("ffmpeg", view(Path.Combine(dir, "first.mkv"))))
            {
                Thread.Sleep(1500);
                Host.Output("ffmpeg", view(saved));
                first.Kill();
            }
            string probe = Host.Output("ffprobe", "-v error -count_packets -show_entries stream=codec_name,width,height,nb_read_packets -of compact \"" + saved + "\"");
            Assert.Matches(@"^stream\|codec_name=h264\|width=320\|height=240\|nb_read_packets=[1-9][0-9]+$", probe.Trim());

            // The client has sent TEARDOWN: WebCam closes the capture program, and the session
            // closes both viewers' RTP and RTCP sockets (ports 7000-8001).
            Func<bool> sockets = () => IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(e => e.Port >= 7000 && e.Port <= 8001);
            Stopwatch sw = Stopwatch.StartNew();
            while ((CapturePrograms().Length > 0 || sockets()) && sw.ElapsedMilliseconds < 5000)
                Thread.Sleep(100);
            Assert.Empty(CapturePrograms());
            Assert.False(sockets());
        }
        finally
        {
            server.Close();
        }
    }

    // The camera's sound: the captured system sound (silence from the stand-in, saved as a WAV
    // file as well) is encoded sample for sample, so its AAC frames of 1024 stereo samples cover
    // no more than the WAV holds.
    [Fact]
    public void TheCapturedSoundIsEncodedSampleForSample()
    {
        Encoder_AAC aac = new Encoder_AAC();
        Assert.True(aac.Open(44100, 2, 128000));
        string wav = Path.Combine(Host.TempDir(), "sound.wav");
        Assert.True(aac.SystemSoundRecord(wav));
        int frames = 0;
        Stopwatch sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < 1500)
        {
            if (aac.DequeEnData() != null) frames++;
            else Thread.Sleep(5);
        }
        aac.Close();
        long pcm = new FileInfo(wav).Length - 44;
        Assert.InRange(frames * 4096L, pcm / 2, pcm);
    }

    [Fact]
    public void ACapturedFrameReachesTheCallbackGivenToOpen() { Host.Run("CameraJobTests.CallbackJob"); }

    // A 176x144 RGB picture as the capture device hands it on, converted to I420 for the callback.
    public static void CallbackJob()
    {
        WaitForNoCaptureProgram();
        WebCam camera = new WebCam();
        int frames = 0;
        Assert.True(camera.Open(0, (data, len, width, height) => { if (width == 176 && height == 144 && len == 176 * 144 * 3 / 2) frames++; }, false));
        IntPtr picture = Marshal.AllocHGlobal(176 * 144 * 3);
        try
        {
            Marshal.Copy(new byte[176 * 144 * 3], 0, picture, 176 * 144 * 3);
            camera.CameraCaptureCallback(0, 176 | (144 << 12) | (24 << 24), picture, 176 * 144 * 3);
        }
        finally
        {
            camera.Close();
            Marshal.FreeHGlobal(picture);
        }
        Assert.Equal(1, frames);
    }
}
