/*
 * Runs a webcam capture pipeline: an external encoder process writes numbered H.264 sample files
 * into a per-session temporary directory, and a background thread polls them. That thread keeps
 * rolling in-memory queues of video samples, AAC chunks from a system-sound encoder, and MPEG-2 TS
 * segments converted from temporary MP4 files. Open kills leftover encoder processes, creates the
 * directory, launches the process and starts the reader thread. Consumers then pull from the
 * queues through the GetNext methods, each taking a cursor index by reference, and Close tears
 * everything down and deletes the directory. A separate path opens a capture device directly
 * through a native DLL; its callback converts or resizes each frame and hands it to the delegate
 * given to Open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using SolsaFen;
using LanveNia;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace IxvoTor
{
    /// <summary>
    /// Static, process-wide timing values shared by every WebCam instance; WebCam writes only
    /// firstLoadTime and span_load, both from the read thread.
    /// </summary>
    public class FirstData
    {
        public static bool bFirstLoad = false;
        public static DateTime firstLoadTime;
        /// <summary>
        /// Stays TimeSpan.Zero until the first video sample is processed; the read thread assigns
        /// it only while it is still zero, so it is set once.
        /// </summary>
        public static TimeSpan span_load;
        public static TimeSpan span_enqueue;
        public static TimeSpan span_dequeue;
        public static TimeSpan span_createpacket;
        public static TimeSpan span_sendpacket;

    }

    /// <summary>
    /// Webカメラからデータを取得する。
    /// </summary>
    public class WebCam
    {
        /// <summary>
        /// The code treats 0 as no device open; Close resets it to 0 after releasing it, so a
        /// second Close does not release it again.
        /// </summary>
        uint m_handle = 0;   // handle to device

        /// <summary>
        /// Signature the native capture DLL calls for each frame; CameraCaptureCallback reads the
        /// last three arguments as the packed format word, the frame pointer and its byte length.
        /// </summary>
        public delegate void LPFN_VCAPTURE_CALLBACK_PROC2(uint pObject, int mode, IntPtr pdata, int m_time);
        /// <summary>
        /// Client delegate supplied to Open; CameraCaptureCallback passes it each final frame
        /// pointer, its byte length, width and height.
        /// </summary>
        LPFN_VCAPTURE_CALLBACK_PROC m_callback = null;
        LPFN_VCAPTURE_CALLBACK_PROC2 m_captureCallback = null;   // kept while the device may call it

        int oldformat = 0;

        int m_wdith = 0;       // 取得した画像の幅
        int m_height = 0;      // 取得した画像の高さ
        /// <summary>
        /// Passed to the external encoder and the MP4 writers; it also sets the video timescale to
        /// m_fps * 1000, which is 15000 at the default.
        /// </summary>
        int m_fps = 15;        // FPSの値
        int m_bitperPiexel = 0;

        int iFormatID;
        /// <summary>
        /// Wanted output format, packed like iFormatID; it is 0 until the first frame, when
        /// CameraCaptureCallback fills it from the input size.
        /// </summary>
        int vFormatID;
        /// <summary>
        /// Last vFormatID seen by the callback; a change closes pResizeHandle so the resampler is
        /// rebuilt for the new sizes.
        /// </summary>
        int vOldFormatID;
        /// <summary>
        /// Native resampler handle, created lazily on the first frame that needs resizing; 0 means
        /// none.
        /// </summary>
        uint pResizeHandle;
        public VideoInfo_H264 m_videinfo;
        public AudioInfo_AAC m_audioinfo;
        /// <summary>
        /// Pixel-format code that OpenForH264Encoding opened the device with, 56 or else 8.
        /// </summary>
        byte m_BitsPixelForCapture = 0;

        public string m_guidpath = "";    //eguidディレクトリのパス.
        /// <summary>
        /// Index of the next enc file to read; it also becomes each video CamBuffer's index, so
        /// queued video entries carry consecutive numbers.
        /// </summary>
        ulong m_iVideoReadSampleCount = 0;
        ulong m_iAudioReadSampleCount = 0;
        /// <summary>
        /// Sequence number given to each finished TS segment.
        /// </summary>
        ulong m_iTSSampleCount = 0;
        bool m_bAudioEnable = false;
        Process m_tgcapprocess = null;
        Encoder_AAC m_aac = null;
     
        /// <summary>
        /// These queues are shared between the read thread, which appends, and the GetNext readers;
        /// every access locks the list itself. Video keeps at most 60 entries, audio 30 and TS 1.
        /// </summary>
        List<CamBuffer> m_bufferlistForVideo = new List<CamBuffer>();
        List<CamBuffer> m_bufferlistForAudio = new List<CamBuffer>();
        List<CamBuffer> m_bufferlistForMPEG2TS = new List<CamBuffer>();
        /// <summary>
        /// Measures the current TS segment's length; it is restarted when a new segment MP4 is
        /// created and read to stamp CheckTime on queued samples.
        /// </summary>
        CheckTimeSpane m_RecordTimeChecker = new CheckTimeSpane();
        int m_VideoTimeScale = 1000;   //どんな動画を作成するかをあらわす。ビデオトラックにのみ対応。
        int m_AudioTimeScale = 44100;  //どんな動画を作成するかをあらわす。オーディオトラックにのみ対応。
        /// <summary>
        /// Owns the reader thread; ThreadRead loops while IsContinue is true and calls ThreadExit
        /// on the way out.
        /// </summary>
        ThreadMonitor m_ReadThreadMonitor = null;
        /// <summary>
        /// Auto-reset event created by Open; the first CameraCaptureCallback call sets it and then
        /// drops it.
        /// </summary>
        EventWaitHandle m_WaitForFirst = null;
        /// <summary>
        /// Temporary MP4 collecting the current segment's video and audio; it is null between
        /// closing one segment and starting the next.
        /// </summary>
        File_MP4 m_mp4ForTS = null;
        Encoder_H264 m_encoder_h264 = null;

        /// <summary>
        /// Stays 1000; the MP4 files written by ThreadRead use m_videinfo.VideoTimescale (m_fps *
        /// 1000) instead.
        /// </summary>
        public int VideoTimeScale
        {
            get {
                return m_VideoTimeScale;
            }
        }
        public int AudioTimeScale
        {
            get {
                return m_AudioTimeScale;
            }
        }

        /// <summary>
        /// Each release in Close checks for null or sits in a try block, so running it here after
        /// an explicit Close finds nothing left to release.
        /// </summary>
        ~WebCam()
        {
            Close();
        }

        /// <summary>
        /// One queued item: a video sample, an audio chunk or a TS segment. index is the sequence
        /// number the GetNext cursors match; m_cvtts is set only for TS segments, whose data
        /// GetNextMPEG2TS fills lazily.
        /// </summary>
        class CamBuffer
        {
            public long CheckTime = 0;
            public ulong index = 0;
            public ConvertToTS m_cvtts = null;
            public byte[] data = null;

            /// <summary>
            /// For a TS entry this also closes the converter and deletes both its TS output and its
            /// source MP4 temp file. Failures are swallowed, so callers can remove the entry
            /// regardless.
            /// </summary>
            public void ClearAndTempFileDelete()
            {
                try
                {
                    this.data = null;
                    if (m_cvtts != null)
                    {
                        m_cvtts.Close();
                        File.Delete(m_cvtts.TSFilePath);
                        File.Delete(m_cvtts.MP4SourcePath);
                        m_cvtts = null;
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Each pass reads at most one video file and one audio chunk, and sleeps briefly when
        /// neither was available. Per-pass exceptions are swallowed, so one bad file does not end
        /// the loop, which runs until the monitor stops it.
        /// </summary>
        private void ThreadRead()
        {
            try
            {
                // Video is track 1 with timescale m_fps * 1000; every MP4 this thread writes uses
                // the same value.
                m_videinfo = new VideoInfo_H264();
                m_videinfo.VideoTimescale = m_fps * 1000;
                m_videinfo.VideoTrackID = 1;

                m_RecordTimeChecker.Start();
                // Full-session recording that receives every video sample but no audio; it is
                // closed when the loop ends.
                File_MP4 mp4 = new File_MP4();
                mp4.Create("c:\\camera.mp4", 0, 0, m_fps, (UInt32)m_videinfo.VideoTimescale, 16, (UInt32)m_AudioTimeScale, 2);
                // Tracks the time since the previous frame was written; both MP4 delays are
                // computed from it before it is restarted.
                CheckTimeSpane timecheck_video = new CheckTimeSpane();
                timecheck_video.Start();
                bool bFirst = false;
                while (m_ReadThreadMonitor.IsContinue)
                {
                    bool bEnVideoQueue = false;
                    bool bEnAudioQueue = false;
                    try
                    {
                        // Until the first video sample is processed, the load clock and segment
                        // timer restart on each pass, so span_load and the first segment both
                        // start at the pass that finds the first file.
                        if (!bFirst)
                        {
                            FirstData.firstLoadTime = DateTime.Now;
                            m_RecordTimeChecker.Start();
                        }

                        // Names are enc. plus a seven-digit zero-padded counter; for example,
                        // count 42 gives enc.0000042.
                        String path1 = String.Format("{0}\\enc.{1:D7}", m_guidpath, m_iVideoReadSampleCount);
                        String path2 = String.Format("{0}\\enc.{1:D7}", m_guidpath, m_iVideoReadSampleCount + 1);

                        if (File.Exists(path2))
                        {
                            //同じファイルを加工しないようにするために、二つ目のファイルが見つかったときだけ加工を開始する。
                            try
                            {
                                // The AAC encoder is opened only just before the first video
                                // sample, so audio starts with video. It uses m_AudioTimeScale
                                // (44100) as the sample rate, 2 channels and 128000 as the third
                                // argument.
                                if (!bFirst && m_aac == null && m_bAudioEnable)
                                {
                                    m_aac = new Encoder_AAC();
                                    Boolean ret = m_aac.Open((uint)m_AudioTimeScale, 2, 128000);
                                    if (ret)
                                        ret = m_aac.SystemSoundRecord("");

                                    if (!ret)
                                    {
                                        m_aac.Close();
                                        m_aac = null;   //音声だけ録画をあきらめて、録画を開始する。
                                        m_bAudioEnable = false;
                                    }
                                }

                                // The whole file is read into one buffer. The counter advances
                                // only after the sample is written, so a failure before that
                                // retries the same file on the next pass.
                                FileStream fs = new FileStream(path1, FileMode.Open, FileAccess.Read);
                                CamBuffer cambuffer = new CamBuffer();
                                cambuffer.index = m_iVideoReadSampleCount;
                                cambuffer.CheckTime = m_RecordTimeChecker.End();
                                cambuffer.data = new byte[fs.Length];

                                fs.Read(cambuffer.data, 0, cambuffer.data.Length);
                                fs.Close();
                                fs.Dispose();

                                // The delay is the elapsed reading times VideoTimescale/1000 in
                                // integer division, i.e. times m_fps; at 15 fps a reading of 66
                                // gives 990.
                                int delay = (int)(timecheck_video.End() * (m_videinfo.VideoTimescale / 1000));
                                mp4.WriteVideoSample(cambuffer.data, 0, cambuffer.data.Length, false, delay, CodecKind.H264);
                                m_iVideoReadSampleCount++;

                                bFirst = true;
                                bool bKeyFrame = false;
                                // Parses the sample's NAL units with m_videinfo and sets
                                // bKeyFrame, which the segment cut below depends on.
                                Encoder_H264.CheckNalUnitInfo(cambuffer.data, m_videinfo, ref bKeyFrame, false);

                                // A segment is cut only on a key frame once the segment timer
                                // reads at least 3000. The current MP4 is closed and queued for TS
                                // conversion into a new temp file, and a fresh MP4 below takes
                                // this same frame, so each new segment begins with a key frame.
                                if (m_mp4ForTS != null && bKeyFrame != false && m_RecordTimeChecker.End() >= (30 * 100))
                                {
                                    m_mp4ForTS.Close(true);
                                    ConvertToTS cvt = new ConvertToTS();
                                    cvt.SaveTsFile(Path.GetTempFileName());
                                    cvt.Open(m_mp4ForTS.m_filepath, 0,-1,false);
                                    CamBuffer tsbuffer = new CamBuffer();
                                    tsbuffer.m_cvtts = cvt;
                                    tsbuffer.index = m_iTSSampleCount;
                                    m_iTSSampleCount++;
                                    m_mp4ForTS = null;
                                    // Only the newest finished segment is kept; adding a second
                                    // one removes the older entry and deletes its temp files.
                                    lock (m_bufferlistForMPEG2TS)
                                    {
                                        m_bufferlistForMPEG2TS.Add(tsbuffer);
                                        Debug.WriteLine(m_bufferlistForMPEG2TS.Count.ToString());

                                        if (m_bufferlistForMPEG2TS.Count > (1))
                                        {
                                            m_bufferlistForMPEG2TS[0].ClearAndTempFileDelete();
                                            m_bufferlistForMPEG2TS.RemoveAt(0);
                                        }
                                    }
                                }

                                // Starts a new segment MP4 on the first frame or right after a
                                // cut, resetting the segment timer.
                                if (m_mp4ForTS == null)
                                {
                                    m_RecordTimeChecker.Start();
                                    String tmpmp4 = Path.GetTempFileName();
                                    m_mp4ForTS = new File_MP4();
                                    m_mp4ForTS.Create(tmpmp4, 0, 0, m_fps, (UInt32)m_videinfo.VideoTimescale, 16, (UInt32)m_AudioTimeScale, 2);
                                }

                                if (m_mp4ForTS != null)
                                {
                                    // Gets the same elapsed reading as delay, because
                                    // timecheck_video is restarted only after this write.
                                    int delay2 = (int)(timecheck_video.End() * (m_videinfo.VideoTimescale / 1000));
                                    m_mp4ForTS.WriteVideoSample(cambuffer.data, 0, cambuffer.data.Length, false, delay2, CodecKind.H264);
                                    timecheck_video.Start();
                                }

                                // The sample file is deleted only after it has gone into both MP4s
                                // and been parsed; the external encoder keeps writing later
                                // numbers.
                                File.Delete(path1);

                                if (FirstData.span_load == TimeSpan.Zero)
                                    FirstData.span_load = DateTime.Now - FirstData.firstLoadTime;

                                lock (m_bufferlistForVideo)
                                {
                                    m_bufferlistForVideo.Add(cambuffer);

                                    // Keeps at most the 60 newest video samples; a reader whose
                                    // cursor falls behind is moved to the oldest one by
                                    // GetNextVideoSample.
                                    if (m_bufferlistForVideo.Count > (30 * 2))
                                    {
                                        m_bufferlistForVideo.RemoveAt(0);
                                    }

                                }

                                bEnVideoQueue = true;


                            }
                            catch (Exception e)
                            {
                                //タイミングの影響により、ファイルが消えたり、開けなかったりする時がある。
                            }
                        }

                        // Audio chunks go only into the segment MP4, not the full-session file,
                        // and are queued with their own counter.
                        if (m_aac != null)
                        {

                            Byte[] ret = m_aac.DequeEnData();
                            if (ret != null)
                            {
                                CamBuffer cambuffer = new CamBuffer();
                                cambuffer.CheckTime = m_RecordTimeChecker.End();  //時間指定のほうが良いとのことで
                                cambuffer.index = m_iAudioReadSampleCount;
                                cambuffer.data = ret;
                                if (m_mp4ForTS != null)
                                {
                                    m_mp4ForTS.WriteAudioSample(cambuffer.data, 0, cambuffer.data.Length, -1);
                                }

                                m_iAudioReadSampleCount++;

                                // The AAC configuration comes from the first chunk; if parsing
                                // fails, m_audioinfo is reset to null so the next chunk retries.
                                if (m_audioinfo == null)
                                    m_audioinfo = new AudioInfo_AAC();

                                if (m_audioinfo.Config == null)
                                {
                                    m_audioinfo.AudioTrackID = 2;
                                    m_audioinfo.Timescale = this.AudioTimeScale;

                                    if (!File_MP4.GetAACConfigInfo(m_audioinfo, ret, ret.Length))
                                    {
                                        m_audioinfo = null;
                                    }

                                }

                                lock (m_bufferlistForAudio)
                                {
                                    m_bufferlistForAudio.Add(cambuffer);

                                    if (m_bufferlistForAudio.Count > 30)
                                    {
                                        m_bufferlistForAudio.RemoveAt(0);
                                    }
                                }

                                bEnAudioQueue = true;
                            }

                        }



                        // Sleeps 5 ms only when the pass found nothing, with timeBeginPeriod and
                        // timeEndPeriod called as a matching pair around it.
                        if (!bEnVideoQueue && !bEnAudioQueue)
                        {
                            UtilWINAPI.timeBeginPeriod(5);
                            Thread.Sleep(5);
                            UtilWINAPI.timeEndPeriod(5);
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }

                mp4.Close(true);
            }
            catch (Exception ex)
            {
            }

            // This call sits outside the try, so the monitor is notified even if setup or closing
            // threw.
            m_ReadThreadMonitor.ThreadExit();
        }


        /// <summary>
        /// Returns the sample whose index equals wantindex and moves wantindex past it. Example
        /// with indices 40 to 99 kept: 45 returns entry 45 and sets 46; 10 is older than the head,
        /// so entry 40 is returned and 41 set; 100 returns null and leaves wantindex unchanged.
        /// </summary>
        public byte[] GetNextVideoSample(ref UInt64 wantindex)
        {
            CamBuffer cambuffer = null;

            lock (m_bufferlistForVideo)
            {
                if (m_bufferlistForVideo.Count == 0)
                    return null;

                cambuffer = m_bufferlistForVideo[0];
                if (cambuffer.index <= wantindex)
                {
                    // A plain offset from the head works because queued indices are consecutive.
                    int index = (int)(wantindex - cambuffer.index);
                    if (index < m_bufferlistForVideo.Count)
                        cambuffer = m_bufferlistForVideo[index];
                    else
                        cambuffer = null;
                }

                if (cambuffer != null)
                {
                    wantindex = cambuffer.index + 1;
                    return cambuffer.data;
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the same cursor lookup over TS segments, of which at most one is kept. While a
        /// segment is still converting, its data (null until loaded) is returned and wantindex is
        /// not advanced, so the caller asks again. Once conversion is done, the TS file is read
        /// into data a single time and then reused.
        /// </summary>
        public byte[] GetNextMPEG2TS(ref UInt64 wantindex)
        {
            CamBuffer cambuffer = null;

            lock (m_bufferlistForMPEG2TS)
            {
                if (m_bufferlistForMPEG2TS.Count == 0)
                    return null;

                cambuffer = m_bufferlistForMPEG2TS[0];
                if (cambuffer.index <= wantindex)
                {
                    int index = (int)(wantindex - cambuffer.index);
                    if (index < m_bufferlistForMPEG2TS.Count)
                        cambuffer = m_bufferlistForMPEG2TS[index];
                    else
                        cambuffer = null;
                }

                if (cambuffer != null)
                {
                    if (!cambuffer.m_cvtts.IsConverting())
                    {
                        wantindex = cambuffer.index + 1;
                        if (cambuffer.data == null)
                        {
                            cambuffer.m_cvtts.Close();
                            FileStream fs = new FileStream(cambuffer.m_cvtts.TSFilePath, FileMode.Open, FileAccess.Read);
                            cambuffer.data = new byte[fs.Length];
                            fs.Read(cambuffer.data, 0, (int)fs.Length);
                            fs.Close();
                        }
                    }
                    return cambuffer.data;
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the same cursor lookup over the AAC chunk queue, which keeps at most 30 entries.
        /// </summary>
        public byte[] GetNextAudioSample(ref UInt64 wantindex)
        {
            CamBuffer cambuffer = null;

            lock (m_bufferlistForAudio)
            {
                if (m_bufferlistForAudio.Count == 0)
                    return null;

                cambuffer = m_bufferlistForAudio[0];
                if (cambuffer.index <= wantindex)
                {
                    int index = (int)(wantindex - cambuffer.index);
                    if (index < m_bufferlistForAudio.Count)
                        cambuffer = m_bufferlistForAudio[index];
                    else
                        cambuffer = null;
                }

                if (cambuffer != null)
                {
                    wantindex = cambuffer.index + 1;
                    return cambuffer.data;
                }
            }

            return null;

        }

        private void VCAPTURE_CALLBACK_PROC_for_H264Encoding(UInt32 pObject, int mode, IntPtr pdata, int m_time)
        {


        }

        /// <summary>
        /// Opens the device with CameraCaptureCallback, trying pixel code 56 first and code 8 if
        /// that fails; it returns false only when both attempts yield handle 0.
        /// </summary>
        public bool OpenForH264Encoding(int deviceindex)
        {
            m_BitsPixelForCapture = 56;

            m_captureCallback = new LPFN_VCAPTURE_CALLBACK_PROC2(this.CameraCaptureCallback);
            m_handle = OpenVidoCaptureDevice((short)deviceindex, 0, 0, 0, m_captureCallback, 0, 0, this.m_BitsPixelForCapture);
            if (m_handle == 0) {

                m_BitsPixelForCapture = 8;
                m_handle = OpenVidoCaptureDevice((short)deviceindex, 0, 0, 0, m_captureCallback, 0, 0, this.m_BitsPixelForCapture);

                if (m_handle == 0)
                    return false;
            }

            return true;

        }

        //カメラデバイスを開いて、捕獲を開始する。
        //音声が有効ならば音声も取得する。

        public bool Open(int deviceindex,LPFN_VCAPTURE_CALLBACK_PROC callback,bool bAudioEnable)
        {
            try
            {
                m_bAudioEnable = bAudioEnable;
                m_callback = callback;

                // Any process with this name counts as left over from a previous run. It is asked
                // to close, killed after 1 s, and if it is still running 2 s later, Open fails.
                Process[] ps = Process.GetProcessesByName("TgCap");
                for (int i = 0; i < ps.Length; i++)
                {
                    //子プロセスは、前回のプロセスの残りカス
                    ps[i].CloseMainWindow();

                    if (!ps[i].WaitForExit(1000))
                        ps[i].Kill();

                    if (!ps[i].WaitForExit(2000))
                        return false;

                    ps[i].Dispose();
                }

                // Each session gets its own GUID-named directory under lib\WebCamTemp, passed to
                // the external process as encodepath; ThreadRead polls it and Close deletes it.
                m_guidpath = Application.StartupPath + "\\lib\\WebCamTemp\\" + Guid.NewGuid().ToString();
                Directory.CreateDirectory(m_guidpath);
                m_WaitForFirst = new EventWaitHandle(false, EventResetMode.AutoReset);

                this.m_tgcapprocess = Process.Start(Application.StartupPath + "\\lib\\TgCap.exe", String.Format("\"encodepath={0}\" bitrate={1} fps={2}", m_guidpath, 100000, m_fps));
                // Open returns without waiting for any file; ThreadRead simply polls until the
                // first two files exist.
                Thread thread = new Thread(ThreadRead);
                m_ReadThreadMonitor = new ThreadMonitor();
                m_ReadThreadMonitor.Create(thread);
                return true;
            }catch(Exception ex)
            {
            }

            return false;
        }

        //終了処理。
        public void Close()
        {
            // Each resource is released and its field set to null, so repeated calls skip what is
            // already gone.
            if (m_handle != 0)
            {
                CloseVideoCaptureDevice(m_handle);
                m_handle = 0;
            }

            if (m_aac != null)
            {
                m_aac.Close();
                m_aac = null;
            }

            if (m_encoder_h264 != null)
            {
                m_encoder_h264.Close();
                m_encoder_h264 = null;
            }

            if (m_ReadThreadMonitor != null)
            {
                m_ReadThreadMonitor.Delete(true, null, null);
                m_ReadThreadMonitor = null;
            }

            //古いキャッシュをクリアする
            lock (m_bufferlistForVideo)
            {
                foreach (CamBuffer cambuffer in m_bufferlistForVideo)
                {
                    cambuffer.data = null;
                }

                m_bufferlistForVideo.Clear();
            }

            lock (m_bufferlistForAudio)
            {
                foreach (CamBuffer cambuffer in m_bufferlistForAudio)
                {
                    cambuffer.data = null;
                }

                m_bufferlistForAudio.Clear();
            }

            // TS entries also own temp files, so they are cleared with ClearAndTempFileDelete
            // rather than just by dropping data.
            lock (m_bufferlistForMPEG2TS)
            {
                foreach (CamBuffer cambuffer in m_bufferlistForMPEG2TS)
                {
                    cambuffer.ClearAndTempFileDelete();
                }

                m_bufferlistForMPEG2TS.Clear();
            }


            if (m_tgcapprocess != null)
            {

                // The process gets 5 s to close its main window before it is killed; if it had
                // already exited, the field is left set.
                if (!m_tgcapprocess.HasExited)
                {
                    try
                    {
                        m_tgcapprocess.CloseMainWindow();
                        if (!m_tgcapprocess.WaitForExit(5000))
                        {
                            m_tgcapprocess.Kill();
                        }
                        m_tgcapprocess.Close();
                        m_tgcapprocess.Dispose();
                    }
                    catch (Exception ex)
                    {
                    }
                    m_tgcapprocess = null;
                }

            }

            m_videinfo = null;
            m_audioinfo = null;
            // The unfinished segment MP4 is closed here rather than queued for conversion.
            if (m_mp4ForTS != null)
            {
                m_mp4ForTS.Close(true);
                m_mp4ForTS = null;
            }


            try
            {
                // Files are deleted one by one, ignoring each failure; if any remain,
                // Directory.Delete throws, the catch swallows it and the directory stays.
                string[] files = Directory.GetFiles(m_guidpath);
                foreach (string f in files)
                {
                    try {
                        File.Delete(f);
                    }catch(Exception) { }
                }
                Directory.Delete(m_guidpath);
            }catch(Exception ex)
            {
            }

        }

        //カメラからイメージデータの取得が完了したときによばれる。
        //formatには幅(12ビット)、高さ(12ビット)、ビットフォーマット(8ビット)が入っている。
        public unsafe void CameraCaptureCallback(UInt32 pObject, int format, IntPtr pData, int len) {
            // The whole body runs in one try that swallows exceptions, so none propagates back
            // into the native capture DLL that calls this.
            try {

                if (m_WaitForFirst != null) {
                    m_WaitForFirst.Set();           //撮り始めのやつを送る前にWAITハンドラーをオンにしておく。
                    m_WaitForFirst = null;
                }

                // Example: format (16 << 24) | (480 << 12) | 640 unpacks to width 640, height 480
                // and code 16; frames with code 0 are ignored.
                iFormatID = format;
                int iFormatWidth = iFormatID & 0xFFF;
                int iFormatHeight = (iFormatID >> 12) & 0xFFF;
                int iFormatBit = (iFormatID >> 24) & 0xFF;

                if (iFormatBit == 0) {
                    return;
                }

                m_wdith = iFormatWidth;
                m_height = iFormatHeight;

                // The H.264 encoder is created once, on the first frame with a nonzero code, and
                // takes that frame's size as its last two arguments.
                if (m_encoder_h264 == null) {
                    m_encoder_h264 = new Encoder_H264();
                    m_encoder_h264.Open(176, 144, 15, 300000, 90, m_wdith,m_height);
                }

                // vFormatID is compared before it may be filled below, so a change is noticed on
                // the following frame.
                if (vOldFormatID != vFormatID) {
                    vOldFormatID = vFormatID;
                    if (pResizeHandle != 0) {
                        bitmap_resample_close(pResizeHandle);
                        pResizeHandle = 0;
                    }
                }

                IntPtr ptr_jpegtransform = pData;  //変換結果のデータ
                IntPtr ptr_source=pData;  //変換元のデータ

                int jpegtrans_w = iFormatWidth;
                int jpegtrans_h = iFormatHeight;
                int jpegtrans_b = iFormatBit;
                int jpegtrans_len = len;


                //vFormatIDが指定されているなら、リサイズ等を行わなければならない。
                //最終的なイメージはすべてjpegtransに代入。
                if (vFormatID != iFormatID) {

                    // On the first frame vFormatID takes the input width and height. A missing
                    // pixel code becomes 40, which the stages below handle as I420, since
                    // srcformat is set to 40 after converting to I420.
                    if (vFormatID == 0)
                        vFormatID = iFormatID & 0xFFFFFF;

                    jpegtrans_w = vFormatID & 0xFFF;
                    jpegtrans_h = (vFormatID >> 12) & 0xFFF;
                    jpegtrans_b = (vFormatID >> 24) & 0xFF;

                    if (jpegtrans_b == 0) {
                        jpegtrans_b = 40;
                        vFormatID |= jpegtrans_b << 24;
                    }

                    int jpegsource_buffsize = 0;   //I420へ変換した元データ用
                    int jpegtrans_buffsize = 0;    //リサイズ用
                    int output_buffsize = 0;       //最終出力用

                    // When the target size differs, room is reserved for the input converted to
                    // I420 and for the resized I420 frame. The input term uses its row stride
                    // rounded up to a multiple of 4: codes 56, 16 or 8 at 640x480 give 1280 * 480
                    // = 614400, and 24-bit RGB 641 wide gives 1924 per row.
                    if ((vFormatID & 0xFFFFFF) != (iFormatID & 0xFFFFFF)) {

                        if (iFormatBit == 56 || iFormatBit == 16 || iFormatBit == 8)
                            jpegsource_buffsize = ((((iFormatWidth * 2) + 2) & (~3)) * iFormatHeight);
                        else if (iFormatBit == 24 || iFormatBit == 32)
                            jpegsource_buffsize = ((((iFormatWidth * iFormatBit / 8) + 3) & (~3)) * iFormatHeight);

                        // I420 size is the width rounded up to even, one full Y plane plus two
                        // quarter planes; 176x144 gives 25344 + 2 * 6336 = 38016.
                        int source_w = (jpegtrans_w + 1) & (~1);
                        int source_ysize = (jpegtrans_h * source_w);

                        int jpegstrans_pictsize2 = ((source_w >> 1) * ((jpegtrans_h + 1) >> 1));
                        jpegtrans_buffsize = ((source_ysize) + (jpegstrans_pictsize2 * 2));
                    }

                    // The output region is sized by the target code. Packed codes use the stride
                    // rule above; the I420 rule applies only when no resize region was reserved
                    // and the input code is not 40 or 48.
                    if (jpegtrans_b == 56 || jpegtrans_b == 16 || jpegtrans_b == 8) {
                        output_buffsize = (((jpegtrans_w * 2) + 2) & (~3)) * jpegtrans_h;
                    }
                    else if (jpegtrans_b == 24 || jpegtrans_b == 32) {
                        output_buffsize = (((jpegtrans_w * jpegtrans_b / 8) + 3) & (~3)) * jpegtrans_h;
                    }
                    else if (jpegtrans_buffsize == 0 && iFormatBit != 40 && iFormatBit != 48) {
                        int source_w = (jpegtrans_w + 1) & (~1);            //I420ならばこのコードを実行させる
                        int source_ysize = (jpegtrans_h * source_w);

                        int jpegWidthHeigtSize = (source_w >> 1) * ((jpegtrans_h + 1) >> 1);
                        output_buffsize = ((source_ysize) + (jpegWidthHeigtSize * 2));
                    }

                    // One unmanaged block holds every stage: final output at offset 0, the resized
                    // frame after it, and the input converted to I420 at the end. jpegtrans_len
                    // becomes the whole block's size; if no stage needs space, ptr_jpegtransform
                    // stays pData.
                    if (output_buffsize + jpegtrans_buffsize + jpegsource_buffsize > 0)
                        ptr_jpegtransform = Marshal.AllocHGlobal(jpegtrans_len = output_buffsize + jpegtrans_buffsize + jpegsource_buffsize);

                    int srcformat = iFormatBit;

                    //元データをI420へ変換する
                    if (jpegsource_buffsize != 0) {
                        // Stage 1 writes the I420 copy into the tail region; later stages then
                        // read it as code 40.
                        byte* ptr_byte = (byte*)ptr_jpegtransform.ToPointer();
                        IntPtr ptr_dest_jpegtrans = new IntPtr(ptr_byte + (output_buffsize + jpegtrans_buffsize));

                        if (srcformat == 56 || srcformat == 16 || srcformat == 8)
                            YUY2toI420(ptr_source, iFormatWidth, iFormatHeight, (byte)(srcformat == 56 ? 0 : (srcformat == 16 ? 1 : 2)), ptr_dest_jpegtrans, false);
                        else if (srcformat == 24 || srcformat == 32)
                            RGBtoI420(ptr_source, iFormatWidth, iFormatHeight, srcformat, ptr_dest_jpegtrans, false);

                        ptr_source = ptr_dest_jpegtrans;
                        srcformat = 40;
                    }

                    //ここから第２段階　リサイズ
                    if (jpegtrans_buffsize != 0) {
                        byte* ptr_byte = (byte*)ptr_jpegtransform.ToPointer();
                        IntPtr ptr_dest_jpegtrans2 = new IntPtr(ptr_byte + output_buffsize);

                        // The resampler is built on first use from target and input sizes and kept
                        // across frames until the target format changes. If init returns 0,
                        // resampling is skipped, but ptr_source still moves to the resize region.
                        if (pResizeHandle == 0)
                            pResizeHandle = bitmap_resample_full_init(jpegtrans_w, jpegtrans_h, iFormatWidth, iFormatHeight, 0, 0, 0, 0, 0, 0, 0, 0);

                        if (pResizeHandle != 0)
                            bitmap_resample(pResizeHandle, ptr_source, ptr_dest_jpegtrans2);

                        ptr_source = ptr_dest_jpegtrans2;
                    }

                    //最終出力フォーマットへ変換する
                    if (output_buffsize != 0) {
                        // uv_flip is passed as true for every target code except 40.
                        bool srcformat_yuy2 = (srcformat == 56 || srcformat == 16 || srcformat == 8);
                        bool uv_flip = (jpegtrans_b != 40);

                        if (jpegtrans_b == 56 || jpegtrans_b == 16 || jpegtrans_b == 8) {
                            byte yuy2_type = (byte)(jpegtrans_b == 56 ? 2 : (jpegtrans_b == 16 ? 1 : 0));
                            if (srcformat == 24 || srcformat == 32)
                                RGBtoYUY2(ptr_source, jpegtrans_w, jpegtrans_h, srcformat, ptr_jpegtransform, yuy2_type);
                            else if (!srcformat_yuy2)
                                I420toYUY2(ptr_source, uv_flip, ptr_jpegtransform, jpegtrans_w, jpegtrans_h, yuy2_type);
                        }
                        else if (jpegtrans_b == 24 || jpegtrans_b == 32) {
                            if (srcformat_yuy2)
                                YUY2toRGB(ptr_source, (byte)(srcformat == 56 ? 0 : (srcformat == 16 ? 1 : 2)), ptr_jpegtransform, jpegtrans_w, jpegtrans_h, jpegtrans_b, 0);
                            else if (srcformat == 40 || srcformat == 48)
                                I420toRGB(ptr_source, srcformat != 40, ptr_jpegtransform, jpegtrans_w, jpegtrans_h, jpegtrans_b, 0);
                        }
                        else if (jpegtrans_b == 40 || jpegtrans_b == 48) {
                            if (srcformat_yuy2)
                                YUY2toI420(ptr_source, jpegtrans_w, jpegtrans_h, (byte)(srcformat == 56 ? 0 : (srcformat == 16 ? 1 : 2)), ptr_jpegtransform, uv_flip);
                            else if (srcformat == 24 || srcformat == 32)
                                RGBtoI420(ptr_source, jpegtrans_w, jpegtrans_h, srcformat, ptr_jpegtransform, uv_flip);
                            else if (srcformat != jpegtrans_b)
                                I420_UV_Flip(ptr_source, jpegtrans_w, jpegtrans_h, ptr_jpegtransform);   //I420ならばUV反転だけすればよい
                        }
                    }
                }

                // If no conversion ran, the callback receives the original pData, length and size
                // unchanged. A converted frame's buffer is freed once the callback returns.
                if (m_callback != null)
                    m_callback(ptr_jpegtransform, jpegtrans_len, jpegtrans_w, jpegtrans_h);
                if (ptr_jpegtransform != pData)
                    Marshal.FreeHGlobal(ptr_jpegtransform);
            }
            catch (Exception ex) {
            }
        }


        //<wrapper for dll>
        [DllImport(".\\lib\\TG_VCAP.dll", EntryPoint = "OpenVidoCaptureDevice")]
        //デバイスを初期化し、キャプチャサンプルを起動させる。
        public static extern uint OpenVidoCaptureDevice(Int16 dev_no, Int16 channel_no, uint hMessageWnd, uint message, LPFN_VCAPTURE_CALLBACK_PROC2 pCallbackProc, uint hPreviewWnd, uint pRect, byte PixelFormat);

        /// <summary>
        /// Close passes the nonzero handle from OpenVidoCaptureDevice here once, then zeroes it.
        /// </summary>
        [DllImport(".\\lib\\TG_VCAP.DLL", EntryPoint = "CloseVideoCaptureDevice")]
        public static extern void CloseVideoCaptureDevice(uint obj);

        /// <summary>
        /// Releases a handle from bitmap_resample_full_init; it is called when the target format
        /// changes.
        /// </summary>
        [DllImport(".\\lib\\TG_JPEGW.dll", EntryPoint = "bitmap_resample_close")]
        public static extern void bitmap_resample_close(uint handle);
        [DllImport(".\\lib\\TG_JPEGW.dll", EntryPoint = "YUY2toI420")]
        private static extern void YUY2toI420(nint YUY2_ptr, int width, int height, byte YUY2_flip, nint yptr,bool uv_flip);
        [DllImport(".\\lib\\TG_JPEGW.dll", EntryPoint = "RGBtoI420")]
        private static extern int RGBtoI420(nint bptr, int width, int height, int bitspixel, nint yptr,bool uv_flip);

        [DllImport(".\\lib\\TG_JPEGW.dll", EntryPoint = "bitmap_resample_full_init")]
        private static extern uint bitmap_resample_full_init(int owidth,int oheight,int iwidth,int iheight, int topBand, int bottomBand, int leftBand, int rightBand, int padtop, int padbottom, int padleft, int padright);
        [DllImport(".\\lib\\TG_JPEGW.dll", EntryPoint = "bitmap_resample")]
        private static extern bool bitmap_resample(uint pHandle, nint src_bitmap, nint dest_bitmap);
        [DllImport(".\\lib\\TG_JPEGW.dll", EntryPoint = "RGBtoYUY2")]
        private static extern int RGBtoYUY2(nint bptr, int width, int height, int bitspixel, nint yptr, byte yuy2_type);
        [DllImport(".\\lib\\TG_JPEGW.dll", EntryPoint = "I420toYUY2")]
        private static extern void I420toYUY2(nint i420_ptr, bool uv_flip, nint yptr, int width, int height, byte yuy2_type);
        [DllImport(".\\lib\\TG_JPEGW.dll", EntryPoint = "YUY2toRGB")]
        private static extern void YUY2toRGB(nint yptr, byte yuy2_flip, nint bptr, int width, int height, int bitspixel, short brightness);
        [DllImport(".\\lib\\TG_JPEGW.dll", EntryPoint = "I420toRGB")]
        private static extern void I420toRGB(nint yptr, bool uv_flip, nint bptr, int width, int height, int bitspixel, short brightness);
        [DllImport(".\\lib\\TG_JPEGW.dll", EntryPoint = "I420_UV_Flip")]
        private static extern bool I420_UV_Flip(nint yptr, int width, int height, nint dptr);

        /// <summary>
        /// VBByRefStr passes each string by reference, so the native call can write the driver name
        /// and version into the preallocated buffers.
        /// </summary>
        [DllImport("avicap32.dll")]
        protected static extern bool capGetDriverDescriptionA(short wDriverIndex,
        [MarshalAs(UnmanagedType.VBByRefStr)]ref String lpszName,
        int cbName, [MarshalAs(UnmanagedType.VBByRefStr)]ref String lpszVer, int cbVer);

        /// <summary>
        /// Queries driver indices 0 to 9 and returns the trimmed names of those that answer, so an
        /// array position need not match the driver index when some indices are empty.
        /// </summary>
        public static string[] GetAllDevices() {
            // Padded to 100 characters to match the 100 passed as the buffer size; the same two
            // strings are reused for every index.
            String s1 = "".PadRight(100, ' ');
            String s2 = "".PadRight(100, ' ');
            ArrayList arrayList = new ArrayList();
            for (short i = 0; i < 10; i++) {
                if (capGetDriverDescriptionA(i, ref s1, 100, ref s2, 100)) {
                    arrayList.Add(s1.Trim());
                }
            }
                     
            return (string[])arrayList.ToArray(typeof(string));
        }


    }   //end of class
}  //end of namespace
