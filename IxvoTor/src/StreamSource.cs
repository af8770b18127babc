/*
 * Wraps a media Source chosen by stream kind and plays its media units out in time. Open creates
 * the source, optionally wraps it in a Source_convert, records SPS and PPS into the recording MP4,
 * and may start ThreadForReceiver. That thread waits on a start event when one exists. It then
 * repeatedly takes the units due by elapsed play time plus the start offset, recording each one,
 * passing it to the callback and signalling the named image event for H.264. Enable flags and the
 * packet path are kept in fields and handed to the source at Open, or forwarded at once when a
 * source already exists.
 */
using System;
using System.IO;
using System.Threading;
using SolsaFen;

namespace IxvoTor
{
    public class StreamSource : StreamObject
    {
        public StreamKind StreamKind
        {
            get
            {
                return m_StreamKind;
            }
        }
        public string SourceURLOrPath
        {
            get
            {
                return m_requestUrlOrSrcPath;
            }
        }
        /// <summary>
        /// VIDEOFILE sources report PlayTotalTime, divided here by 1000. Other kinds take the
        /// duration from the video track's H.264 info. Without a source or video track the result
        /// is 0.
        /// </summary>
        public double Duration
        {
            get
            {
                if (m_source == null) return 0;
                if (m_StreamKind == StreamKind.VIDEOFILE)
                {
                    return m_source.PlayTotalTime / (double)1000;
                }
                if (m_source.m_VideoTrack == null) return 0;
                return m_source.m_VideoTrack.m_h264info.Duration;
            }
        }
        public uint VideoTrackID
        {
            get
            {
                if (m_source == null) return 0;
                if (m_source.m_VideoTrack == null) return 0;
                return m_source.m_VideoTrack.StreamTrackID;
            }
        }

        public uint AudioTrackID
        {
            get
            {
                if (m_source == null) return 0;
                if (m_source.m_AudioTrack == null) return 0;
                return m_source.m_AudioTrack.StreamTrackID;
            }
        }
        public string SDP_string
        {
            get
            {
                // An empty string is returned when there is no source.
                if (m_source == null) return "";
                return m_source.m_SDPContent;
            }
        }

        /// <summary>
        /// only setting Event OPEN, when image updated-> signal set 
        /// </summary>
        public void SetImageUpdateEvent(string eventname)
        {
            // Any earlier handle is closed first, and a null name only closes it, which Close
            // relies on. The new named event is auto-reset and starts unsignalled, so each Set
            // releases one waiter.
            if (m_ImageUpdateEvent != null)
            {
                m_ImageUpdateEvent.Close();
                m_ImageUpdateEvent = null;
            }
            if (eventname != null) m_ImageUpdateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, eventname);
        }
        /// <param name="path">for correct file operation, please use full path</param>
        public void SetRecordPath(string path)
        {
            // Replacing the path closes the previous recording with Close(false), while
            // StreamSource.Close uses Close(true). The directory is created before File_MP4.Create
            // opens the file.
            if (m_RecordMP4 != null)
            {
                m_RecordMP4.Close(false);
                m_RecordMP4 = null;
            }
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            m_RecordMP4 = new File_MP4();
            m_RecordMP4.Create(path, 0, 0, 0.0, 9000, 0, 0, 0);
        }
        public void SetSavePacketFile(string path)
        {
            // The path is kept only if its directory can be created; otherwise it is reset to
            // empty. An existing source gets it at once, and a later source gets it in Open.
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                m_strPacketPath = path;
                if (m_source != null) m_source.SetPacketPath(path);
            }
            catch (Exception)
            {
                m_strPacketPath = "";
            }
        }
        /// <summary>
        /// The setting when receives the RTSP
        /// </summary>
        public void SetEnable(bool bvideo, bool baudio)
        {
            // The flags are kept so that Open can pass them to a source created later.
            m_bAudioEnable = baudio;
            m_bVideoEnable = bvideo;
            if (m_source != null) m_source.SetEnable(m_bVideoEnable, m_bAudioEnable);
        }
        /// <summary>
        /// no set , nothing image update event
        /// </summary>
        public void SetVideoOutFormat(RTSP_Callback_ImageDataKind videoout)
        {
            m_OutVideoFormat = videoout;
        }
        public void SetCallback(deletage_Stream_Callback callback)
        {
            m_callback = callback;
        }
        /// <summary>
        /// Writes the sample to the recording MP4 when SetRecordPath has been called, and does
        /// nothing otherwise.
        /// </summary>
        private void Record(CodecKind codec, byte[] buffer)
        {
            if (m_RecordMP4 == null) return;
            m_RecordMP4.WriteSample(buffer, 0, buffer.Length, 300, (int)codec);
        }
        public void StartReceive()
        {
            // Releases a receiver thread waiting on the start event; when there is no event,
            // nothing is waiting and this does nothing.
            if (m_eventForReceiveStart != null) m_eventForReceiveStart.Set();
        }
        public void Pause()
        {
            // A running thread may be blocked on the start event, so the event is set before
            // Delete(true) stops it. A new unsignalled event is created before the thread
            // restarts, so the new thread waits for StartReceive.
            if (m_ThreadMonitor.IsActive) {
                StartReceive();
                m_ThreadMonitor.Delete(true);
            }
            if (m_source != null) m_source.Pause();
            m_eventForReceiveStart = new AutoResetEvent(false);
            m_ThreadMonitor.Create(new Thread(ThreadForReceiver));
        }

        public void SetFakeTime(long fake)
        {
            m_PlayFakeTime = fake;
        }

        /// <summary>
        /// Stores the offset that ThreadForReceiver adds to elapsed play time, then lets the source
        /// apply it. The source's video and audio start times come back through the refs, which
        /// stay unchanged without a source.
        /// </summary>
        public void StartOffsetTime(ref ulong offsettimeByMiliSec,ref ulong videotime,ref ulong audiotime)
        {
            m_PlayStartTime = offsettimeByMiliSec;            
            if (m_source != null)
            {
                m_source.StartOffsetTime(ref offsettimeByMiliSec);
                videotime = m_source.VideoStartTime;
                audiotime = m_source.AudioStartTime;
            }
        }
        public void SetStartTime()
        {
        }

        public bool Open(string requesturl, StreamKind kind, bool bTCP, int RecvPortOrStartTime ,VideoConvertOption cvtoption,bool bReceiveStart ,bool bStartDataCheck)
        {
            m_StreamKind = kind;
            m_requestUrlOrSrcPath = requesturl;
            try
            {
                // A kind not listed here leaves m_source null, and Open then skips the setup and
                // still returns true.
                switch (kind)
                {
                     case StreamKind.MP4FILE:
                          m_source = new Source_MP4FILE();
                          break;
                     case StreamKind.RTSP:
                          m_source = new Source_RTSP();
                          break;
                     case StreamKind.MPEG2_TS:
                          m_source = new Source_MPEG2TS();
                          break;
                     case StreamKind.WEBCAMERA:
                          m_source = new Source_WebCam();
                          break;
                     case StreamKind.CONVERT:
                          m_source = new Source_convert();
                          break;
                     case StreamKind.VIDEOFILE:
                          // VIDEOFILE sources take their conversion settings from StreamServer,
                          // with the bitrate multiplied by 1000, and also receive
                          // RecvPortOrStartTime.
                          m_source = new Source_File();
                          ((Source_File)m_source).SetConvertOption(StreamServer.LiveConvertWidth, StreamServer.LiveConvertHeight, StreamServer.LIveConvertBitrate * 1000, 15, 15, 2, 16, 22050, 48000, RecvPortOrStartTime,StreamServer.UseSMI);
                          break;
                }
                Source cvtsource = null;
                // With a conversion option, the source chosen above becomes the input of a
                // Source_convert. The Source_convert replaces it as m_source and receives it
                // through the last Open argument.
                if (cvtoption != null)
                {
                    cvtsource = m_source;
                    m_source = new Source_convert();
                    ((Source_convert)m_source).SetConvertOption(cvtoption);
                }
                if (m_source != null)
                {
                    m_source.BindingLog(m_log);
                    m_source.SetPacketPath(m_strPacketPath);
                    m_source.SetEnable(m_bVideoEnable, m_bAudioEnable);
                    // If the source fails to open, it is closed and dropped and Open returns
                    // false.
                    if (!m_source.Open(requesturl, RecvPortOrStartTime, bTCP, cvtsource))
                    {
                        m_source.Close();
                        m_source = null;
                        return false;
                    }
                    if (m_source.m_VideoTrack != null)
                    {
                        if (m_source.m_VideoTrack.m_h264info != null)
                        {
                            if (m_source.m_VideoTrack.m_h264info.SeqParam != null)
                            {
                                // Builds start code + SPS + start code + PPS (8 + SPS + PPS bytes)
                                // and records it as the first sample, so the recording starts with
                                // the parameter sets.
                                byte[] temp = new byte[8 + m_source.m_VideoTrack.m_h264info.SeqParam.Length + m_source.m_VideoTrack.m_h264info.PicParam.Length];
                                temp[0] = 0;
                                temp[1] = 0;
                                temp[2] = 0;
                                temp[3] = 1;
                                Buffer.BlockCopy(m_source.m_VideoTrack.m_h264info.SeqParam, 0, temp, 4, m_source.m_VideoTrack.m_h264info.SeqParam.Length);

                                int tempaddr = m_source.m_VideoTrack.m_h264info.SeqParam.Length + 4;
                                temp[tempaddr] = 0;
                                temp[tempaddr + 1] = 0;
                                temp[tempaddr + 2] = 0;
                                temp[tempaddr + 3] = 1;
                                Buffer.BlockCopy(m_source.m_VideoTrack.m_h264info.PicParam, 0, temp, tempaddr + 4, m_source.m_VideoTrack.m_h264info.PicParam.Length);
                                Record(CodecKind.H264, temp);
                                temp = null;
                            }
                       }
                    }
                    // Without bReceiveStart the thread waits until StartReceive is called. With
                    // bStartDataCheck false no thread starts here; Pause is the other place that
                    // starts one.
                    if (!bReceiveStart) m_eventForReceiveStart = new AutoResetEvent(false);
                    if (bStartDataCheck) m_ThreadMonitor.Create(new Thread(ThreadForReceiver));
                }
                return true;
            }
            catch (Exception e1)
            {
                // Exceptions are logged and Open returns false.
                WriteLog(e1);
            }
            return false;
        }
        public override void Close()
        {
            try
            {
                // The thread is stopped before the source is closed, because ThreadForReceiver
                // reads m_source on every pass. Setting the start event first lets a thread that
                // is still waiting run on and exit.
                SetImageUpdateEvent(null);
                if (m_ThreadMonitor.IsActive) 
                {
                    StartReceive();
                    m_ThreadMonitor.Delete(true);
                }
                
                if (m_source != null)
                {
                    m_source.Close();
                    m_source = null;
                }
                if (m_RecordMP4 != null)
                {
                    m_RecordMP4.Close(true);
                    m_RecordMP4 = null;
                }
                m_callback = null;
            }
            catch (Exception e1)
            {
                WriteLog(e1);
            }
            // base.Close runs even when the cleanup above threw.
            base.Close();
        }
        public IntPtr DecodedImgData(ref int datalen)
        {
            // Returns a zero pointer and leaves datalen unchanged.
            return (IntPtr)0;
        }
        public int VideoWidth
        {
            get
            {
                if (m_source == null) return 0;
                if (m_source.m_VideoTrack == null) return 0;
                return m_source.m_VideoTrack.m_h264info.Width;
            }
        }
        public int VideoHeight
        {
            get
            {
                if (m_source == null) return 0;
                if (m_source.m_VideoTrack == null) return 0;
                return m_source.m_VideoTrack.m_h264info.Height;
            }
        }

        /// <summary>
        /// After the optional start wait, m_PlayTime is started with m_PlayFakeTime applied. Each
        /// pass takes every unit whose decode time is due and sleeps briefly when none was.
        /// </summary>
        protected void ThreadForReceiver()
        {
            try
            {
                if (m_eventForReceiveStart != null)
                {
                    m_eventForReceiveStart.WaitOne();
                }
                m_PlayTime.FakeTime(m_PlayFakeTime);
                m_PlayTime.Start();
                ulong fakednum = 0;
            

                WriteLog("[ThreadForReceiver] Start");
                long videoUnitCount = 0;
                long audioUnitCount = 0;
                byte[] debugarray = new byte[4];
                while (m_ThreadMonitor.IsContinue)
                {
                    if (m_ThreadMonitor.IsContinue == false)
                    {
                        m_exitcode = RTSP_EXIT_CODE.STOP;
                        WriteLog("[ThreadForReceiver] m_ThreadMonitor.IsContinue == false ");
                        break;
                    }
                    bool checkdata = m_source.CheckData();
                    // Until the source reports that it can play, the clock keeps running, nothing
                    // is taken, and the thread polls every 10 ms.
                    if (m_source.IsPlayPossible() == false)
                    {
                        System.Threading.Thread.Sleep(10);
                        continue;
                    }

                    // The due time is elapsed play time plus the offset from StartOffsetTime,
                    // fixed for this pass.
                    ulong gettime = (ulong)m_PlayTime.End();
                    gettime    += this.m_PlayStartTime;
                    Boolean bCallbackCall = false;
                    // Drains every unit due at gettime, and the first null ends the pass. Each
                    // unit is recorded and counted as video for H.264 or as audio otherwise, then
                    // passed to the callback. For H.264 with an output format other than NO, the
                    // image event is also signalled.
                    while (m_ThreadMonitor.IsContinue)
                    {

                        StreamMediaUnit grouptail = null;
                        StreamMediaUnit group = null;
                        if (m_PlayStartTime != 0)
                        {
                            group = m_source.GetMediaUnitByDecodeTime(gettime, ref grouptail);
                        }
                        else group = m_source.GetMediaUnitByDecodeTime(gettime, ref grouptail);                        

                        if (group != null)
                        {
                            bCallbackCall= true;
                            Record(group.track.Codec, group.MediaData);
                            if (group.track.Codec == CodecKind.H264)
                            {
                                videoUnitCount++;
                            }
                            else
                            {
                                audioUnitCount++;
                            }
                            if (m_callback != null)
                            {
                                m_callback(RTSP_Callback_Status.MediaUnit, group, null);
                            }

                            if (group.track.Codec == CodecKind.H264 && m_OutVideoFormat != RTSP_Callback_ImageDataKind.NO)
                            {
                                if (m_ImageUpdateEvent != null)
                                {
                                    m_ImageUpdateEvent.Set();
                                }
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                    // With nothing delivered, the thread sleeps 10 ms, with the sleep bracketed by
                    // a matching timeBeginPeriod(5) and timeEndPeriod(5) pair.
                    if (!bCallbackCall)
                    {
                        UtilWINAPI.timeBeginPeriod(5);
                        System.Threading.Thread.Sleep(10);
                        UtilWINAPI.timeEndPeriod(5);
                    }
                }
            }
            catch (Exception e1)
            {
                WriteLog(e1);
            }
            // ThreadExit runs on both the normal and the exception exit.
            m_ThreadMonitor.ThreadExit();
            WriteLog("[ThreadForReceiver] End ");
        }
        /// <summary>
        /// Play clock, started in ThreadForReceiver and read through End on each pass.
        /// </summary>
        CheckTimeSpane m_PlayTime = new CheckTimeSpane();
        long m_PlayFakeTime=0;
        StreamKind m_StreamKind = StreamKind.UNKNOWN;
        Source m_source = null;
        string m_strPacketPath="";
        string m_requestUrlOrSrcPath = "";
        File_MP4 m_RecordMP4 = null;
        /// <summary>
        /// Set to STOP only by the stop check inside the receive loop.
        /// </summary>
        RTSP_EXIT_CODE m_exitcode = RTSP_EXIT_CODE.UNKNOWN;
        RtspThreadMonitor m_ThreadMonitor = new RtspThreadMonitor();

        deletage_Stream_Callback m_callback = null;

        RTSP_Callback_ImageDataKind m_OutVideoFormat = RTSP_Callback_ImageDataKind.NO;
        EventWaitHandle m_ImageUpdateEvent=null;
        /// <summary>
        /// When not null, ThreadForReceiver waits on it before starting. It is created by Open
        /// without bReceiveStart and by Pause, and set by StartReceive.
        /// </summary>
        AutoResetEvent m_eventForReceiveStart=null;
        bool m_bAudioEnable = true;
        bool m_bVideoEnable = true;
        /// <summary>
        /// Offset added to elapsed play time, set by StartOffsetTime.
        /// </summary>
        ulong m_PlayStartTime = 0;
    }
}
