/*
 * Turns media sources (a camera, packet files, MP4 files and live H.264 pushed in by the caller)
 * into RTP packets and frame queues for an RTSP server. GetStreamSource keeps one RtspSource per
 * source string in the static stc_hashtable, picks the subclass, gives it an odd/even pair of
 * track IDs, and opens it; opening fills the SDP text. Start runs a reader thread that waits for a
 * non-empty SDP and passes it to the callback once. It then pulls video frames from the subclass,
 * stamps and paces their RTP packets, and interleaves audio until the audio time passes the video
 * time. Each frame also goes into the bound queues, and the thread ends with an End callback.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SolsaFen;


namespace IxvoTor
{
    

    /**
     * RTSP 流的来源
     */
    public class RtspSource
    {
        

        //声明一个哈希表
        public static System.Collections.Hashtable stc_hashtable = new System.Collections.Hashtable();

        /// <summary>
        /// Both flags decide which parts UpdateSDPContent writes; the audio flag also gates the
        /// audio loop in the reader thread, while the video flag has no effect on sending.
        /// </summary>
        protected bool m_bAudioEnable = true;
        protected bool m_bVideoEnable = true;

        
        /// <summary>
        /// Called from the reader thread with the SDP once (RTSP_DESCRIPTION), with every RTP
        /// packet (recv_RTP plus track kind), and with End when the thread stops; null means
        /// nothing is reported.
        /// </summary>
        protected deletage_Stream_Callback m_callback = null; //数据回调消息
            

        /// <summary>
        /// Stay null until BindingDataQueue sets them; the reader thread enqueues every frame it
        /// reads, under the queue's SyncRoot lock.
        /// </summary>
        protected System.Collections.Queue videoq = null; //图像队列（动态）
        protected System.Collections.Queue audioq = null; //声音队列（动态）
        protected uint WriteDataCount_video = 0;//统计写入队列的次数
        protected uint WriteDataCount_audio = 0;//统计写入队列的次数

        SolsaFen.LogMsg m_log = null;
        /// <summary>
        /// Set by each subclass constructor; the reader thread skips RTP packing for packetfile,
        /// and GetStreamSource opens camera sources with device "0".
        /// </summary>
        public RtspSourceKind Kind = RtspSourceKind.No;
        /// <summary>
        /// Packet and MP4 sources take their frame buffers from here; Init swaps in a shared one.
        /// </summary>
        protected BufferCircle m_bufferCircle = new BufferCircle();
        protected List<MediaFrameData> m_listFileVideoSamples = new List<MediaFrameData>();
        protected List<MediaFrameData> m_listFileAudioSamples = new List<MediaFrameData>();


        int cameraBitrate = 500000;
        int cameraKeyfreamInterval = 100;
        ulong cameraCallbackCount = 0;
        private Encoder_H264 m_encoder_h264 = null;

        /// <summary>
        /// Stays empty until Open or the first live frame fills it, and the reader thread sends
        /// nothing until it is non-empty.
        /// </summary>
        protected string m_SDP_content = "";
        public string SDP_Content
        {
            get { return m_SDP_content; }
        }

        /// <summary>
        /// Written into the SDP "s=" line; GetStreamSource sets it before Open so the first SDP
        /// build can use it.
        /// </summary>
        private string m_ContentSubPath = "";

        /// <summary>
        /// Reset when the reader thread starts and again on every poll until the first video frame
        /// arrives.
        /// </summary>
        public DateTime FirstReceiveDataTime = DateTime.Now;

        /// <summary>
        /// GetStreamSource assigns an odd video ID and the next even audio ID; 0 means unassigned.
        /// They go into "a=control:trackid=" and are matched by GetStreamSource(int).
        /// </summary>
        public int m_ServiceTrackIDOnVideo = 0;
        public int m_ServiceTrackIDOnAudio = 0;

        /// <summary>
        /// Created once by Start; the reader thread polls IsContinue on every pass to know when to
        /// stop.
        /// </summary>
        private RtspThreadMonitor m_ThreadMonitor_ReadData = null;
        /// <summary>
        /// Filled by the MP4 reader or by the first live frame; VideoTimescale turns frame PlayTime
        /// values into milliseconds during pacing.
        /// </summary>
        protected VideoInfo_H264 m_videinfo = new VideoInfo_H264();//视频信息
        protected AudioInfo_AAC m_audioinfo = new AudioInfo_AAC();//音频信息
        public double Duration //影片时长
        {
            get { return m_videinfo.Duration; }
        }

        public int VideoTimeScale
        {
            get { return m_videinfo.VideoTimescale; }
        }

        //设定媒体开启或关闭
        public void SetMediaEnable(bool video, bool audio)
        {
            // The SDP is built during Open, or on the first live frame, so a later change only
            // affects the audio loop, not the description already built.
            m_bAudioEnable = audio;
            m_bVideoEnable = video;
        }

        /**
         * 获取Stream来源
         */
        public static RtspSource GetStreamSource(string source, string movierootpath, bool bnew)
        {
             // Existing entries are reused unless bnew is set; a new object is chosen by source,
             // registered, given track IDs and opened. On any failure the caller gets null.
             bool bfile = System.IO.File.Exists(source);
             RtspSource rss = null;
             bool bNewOK = false;

             // With bnew the old registry entry is dropped, so the code below always builds a
             // fresh object; the dropped one is left to whoever still holds it.
             if (bnew && stc_hashtable.ContainsKey(source))
             {
                 stc_hashtable.Remove(source);
             }

             // A reused non-camera source is returned as-is, without being opened again.
             if (!bnew&&stc_hashtable.ContainsKey(source))
             { 
                 rss = (RtspSource)stc_hashtable[source];
             }
             else
             {
                 bNewOK = true;
                 // The "camera" prefix is checked before the file test, so camera sources need no
                 // file on disk.
                 if (source.IndexOf("camera") == 0)
                 {
                     rss = new RtspSource_Camera();                  
                 }
                 else
                 {
                     // File sources must exist; an extension other than .video, .pack, .mp4 or
                     // .ini leaves rss null and nothing is registered.
                     if (!System.IO.File.Exists(source) )
                     {
                         return null;
                     }
                     string ext = System.IO.Path.GetExtension(source);
                     ext = ext.ToLower();
                     if (ext == ".video" || ext == ".pack")
                     {
                         rss = new RtspSource_Packet();
                     }
                     else if (ext == ".mp4")
                     {
                         rss = new RtspSource_MP4FILE();
                     }
                     else if (ext == ".ini")
                     {
                         rss = new RtspSource_Live();
                     }
                 }

                 if (rss == null)
                     return null;

                 //stc_hashtable中增加
                 stc_hashtable.Add(source, rss);


                 //分析的TRACK_ID
                 for (int id = 1; id < 5000; id += 2)
                 {
                     // Scans odd IDs from 1 upward and takes the first pair not used by any
                     // registered source. For example, with sources holding 1/2 and 3/4 the new
                     // one gets 5/6. The new source is already in the table with IDs 0, so it
                     // never blocks itself; if all pairs up to 4999/5000 are taken, the IDs stay
                     // 0.
                     bool bFind = false;
                     lock (stc_hashtable.SyncRoot)
                     {
                         foreach (RtspSource item in stc_hashtable.Values)
                         {
                             if (item.m_ServiceTrackIDOnVideo == id || item.m_ServiceTrackIDOnAudio == (id + 1))
                             {
                                 bFind = true;
                                 break;
                             }
                         }
                     }

                     if (!bFind)
                     {
                         rss.m_ServiceTrackIDOnVideo = id;
                         rss.m_ServiceTrackIDOnAudio = id + 1;
                         break;
                     }
                 }
             }

             // Cameras, new or reused, always go through Open("0"); an already opened camera
             // returns true at once, and a failed open makes the caller get null.
             if (rss.Kind == RtspSourceKind.camera)
             {
                 rss.m_ContentSubPath = @"\camera";
                 if (!rss.Open("0"))
                     rss = null;
             }
             else
             {
                 if (bNewOK)
                 {
                     // The root prefix is cut out of the path for the SDP title, e.g. root "C:\m"
                     // and source "C:\m\a.mp4" give "\a.mp4".
                     if (movierootpath != null)
                         rss.m_ContentSubPath = source.Replace(movierootpath, "");
                     // A source that fails to open is not kept.
                     if (!rss.Open(source))
                     {
                         stc_hashtable.Remove(source);
                         rss.Close();
                         rss = null;
                     }
                 }
             }

             return rss;
        }

        /**
         * 获取Stream来源
         */
        public static RtspSource GetStreamSource(int ServiceTrackID)
        {
            // Returns the registered source whose video or audio track ID matches, or null; the
            // scan holds the table's SyncRoot lock.
            RtspSource rss = null;
            lock (stc_hashtable.SyncRoot)
            {
                foreach (RtspSource item in stc_hashtable.Values)
                {
                    if (item.m_ServiceTrackIDOnVideo == ServiceTrackID || item.m_ServiceTrackIDOnAudio == ServiceTrackID)
                    {
                        rss = item;
                        break;
                    }
                }
            }

            return rss;
        }


        //初始化图像与声音数据缓冲区 
        public void Init(BufferCircle bc)
        {
            // Frames from packet and MP4 sources are then taken from this buffer instead of the
            // source's own.
            m_bufferCircle = bc;
        }

        //// 写入记日志
         protected void WriteLog(object ob)
        {
            if(m_log!=null)
                m_log.write(ob);
        }

        //为日志子系统绑定
        public void BindingLog(LogMsg log)
        {
            m_log = log;
        }

        /**
         * 打开文件或来源
         */
        virtual protected bool Open(string srcinfo)
        {
            // The base accepts any source, so a live (.ini) source only needs its file to exist;
            // its SDP comes later from AddVideoOnLive.
            return true;
        }


        //由于视频头
        unsafe protected void UpdateSDPContent()
        {

            // Rebuilds the whole session description from the current video and audio info; the
            // video part has no resolution or parameter sets while SeqParam is not set.
            m_SDP_content = "";
            // Session part: the title is m_ContentSubPath and the range ends at Duration, or at 0
            // when the duration is not positive; the invariant culture keeps a dot as the decimal
            // separator.
            m_SDP_content += string.Format("v=0\r\no=StreamingServer 3465274485 1256118833000 IN IP4 192.168.0.165\r\ns={0}\r\nc=IN IP4 0.0.0.0\r\nt=0 0\r\na=range:npt=now-{1}\r\n",
     m_ContentSubPath,
    (Duration > 0 ? Duration.ToString(System.Globalization.CultureInfo.InvariantCulture) : ""+0));



            if (m_bVideoEnable)
            {

                // The first three profile bytes become six hex digits, e.g. 0x42, 0xC0, 0x1E give
                // "42C01E"; with no profile bytes the field stays empty.
                string VideoProfileID = m_videinfo.VideoProfileID == null ? ""
                              : (String.Format("{0:X2}{1:X2}{2:X2}", m_videinfo.VideoProfileID[0], m_videinfo.VideoProfileID[1], m_videinfo.VideoProfileID[2]));
                string Resolution = "";

                int videoframe_W; int videoframe_H;
                videoframe_W = 0; videoframe_H = 0;
                // The sequence parameter set is given a 00 00 00 01 start code before the
                // resolution parser sees it; without it the width and height stay 0.
                if (m_videinfo.SeqParam != null)
                {
                    byte[] buffer_SeqParam = new byte[m_videinfo.SeqParam.Length + 4];
                    buffer_SeqParam[0] = 0;
                    buffer_SeqParam[1] = 0;
                    buffer_SeqParam[2] = 0;
                    buffer_SeqParam[3] = 1;
                    Buffer.BlockCopy(m_videinfo.SeqParam, 0, buffer_SeqParam, 4, m_videinfo.SeqParam.Length);

                    File_MP4.MP4_GetResolutionFromH264SeqParameter(buffer_SeqParam, buffer_SeqParam.Length, ref videoframe_W, ref videoframe_H);
                }

                // Height is passed as argument 7 and width as 8, so cliprect reads
                // 0,0,height,width and framesize reads width-height. The sprop-parameter-sets
                // field is Base64 SPS, then a comma, then Base64 PPS.
                m_SDP_content += string.Format(
"m=video 0 RTP/AVP 96\r\na=rtpmap:96 H264/{3}\r\na=fmtp:96 profile-level-id={4}; sprop-parameter-sets={5},{6}; packetization-mode=1\r\na=cliprect:0,0,{7},{8}\r\na=framesize:96 {8}-{7}\r\na=control:trackid={2}\r\n",
       m_ContentSubPath,
       (m_videinfo.Duration == 0 ? "" : ""+(m_videinfo.Duration)),
            m_ServiceTrackIDOnVideo,
            m_videinfo.VideoTimescale,
             VideoProfileID,
            (m_videinfo.SeqParam == null ? "" : Convert.ToBase64String(m_videinfo.SeqParam, 0, m_videinfo.SeqParam.Length)), //sprop-parameter-sets （序列参数）
            (m_videinfo.PicParam == null ? "" : Convert.ToBase64String(m_videinfo.PicParam, 0, m_videinfo.PicParam.Length)),
            videoframe_H,//cliprect 
            videoframe_W);
            }

            if (m_bAudioEnable)
            {

                // The audio part takes sample rate, profile and config text from m_audioinfo and
                // fixes the channel count at 2 and the AAC-hbr size fields.
                string head_aac_config = m_audioinfo.ConfigString;

                m_SDP_content += string.Format(
"m=audio 0 RTP/AVP 97\r\na=rtpmap:97 mpeg4-generic/{0}/2\r\na=fmtp:97 profile-level-id={1};mode=AAC-hbr;sizelength=13;indexlength=3;indexdeltalength=3;config={2}\r\na=control:trackid={3}\r\n",
        m_audioinfo.Timescale,
        m_audioinfo.ProfileLevelID,
        head_aac_config,
        m_ServiceTrackIDOnAudio
        );
            }

        }

        //开始工作
        public void Start()
        {
            // A second Start is ignored while the monitor exists, so only one reader thread runs
            // per source.
            if (m_ThreadMonitor_ReadData == null)
            {
                System.Threading.Thread t = new System.Threading.Thread(ThreadForReadData);
                m_ThreadMonitor_ReadData = new RtspThreadMonitor();
                m_ThreadMonitor_ReadData.Create(t);
            }
        }

        /// <summary>
        /// Subclasses override these; null means no frame is ready now, and the base gives no
        /// audio, which ends the audio loop at once.
        /// </summary>
        virtual protected MediaFrameData GetNextVideoFrame()
        {
            return null;
        }        

        virtual protected MediaFrameData GetNextAudioFrame()
        {
            return null;
        }

        //绑定数据队列
        public void BindingDataQueue(System.Collections.Queue v, System.Collections.Queue a)
        {
            // A null argument keeps the queue already bound for that track.
            if (v != null)
                videoq = v;
            if (a != null)
                audioq = a;
        }

        //设置回调函数
        public void SetCallback(deletage_Stream_Callback callback)
        {
            m_callback = callback;
        }



        void ThreadForReadData()
        {
            try
            {
                // Video and audio each get their own random SSRC below 0x0FFFFFF, fixed for the
                // life of the thread.
                Random r = new Random(Environment.TickCount);
                uint SSRC_VIDEO = (uint)r.Next(0x0FFFFFF);
                uint SSRC_AUDIO = (uint)r.Next(0x0FFFFFF);


                // The first four bytes are overwritten just below with the count of the bytes that
                // follow them, in the byte order RtspEdianConvert produces.
                byte[] frame_RTP_extend_Head = {
                        0x00, 0x00, 0x00, 0x00,  //4Byte, length 
					        0x06,// GSNR header 1 Bytes
					        0x05,0x11, // additional data size 2 Bytes
					        0x03,0x87,0xF4,0x4E,0xCD,0x0A,0x4B,0xDC,0xA1,0x94,0x3A,0xC3,0xD4,0x9B,0x17,0x1F,0x00,0x80
				          };
                byte[]   tmp =  RtspEdianConvert.ConvertToOtherEdianStream((uint)(frame_RTP_extend_Head.Length - 4));
						frame_RTP_extend_Head[0] = tmp[0];
						frame_RTP_extend_Head[1] = tmp[1];
						frame_RTP_extend_Head[2] = tmp[2];
						frame_RTP_extend_Head[3] = tmp[3];

                // Passed to the packetizers as the largest payload per RTP packet, so a large
                // frame is split over several packets.
                const int RTP_MAX_PAYLOAD_SIZE = 1472;

                // Sequence numbers start at 100 on each track, rise by one per packet, and wrap
                // from 65535 to 0 as ushort values.
                ushort VideoPacketIndex_SEQ = 100;  //默认的开始字段。 使用示例值100
                ushort AudioPacketIndex_SEQ = 100;  //默认的开始字段。 使用示例值100

                bool bSDPSend = false;

                FirstReceiveDataTime = DateTime.Now;

                WriteLog("[RtspSource][ThreadForReadData] Start");

                ulong index_video = 0;
                ulong index_audio = 0;
                CheckTimeSpane ctsVideoFrameSpane = new CheckTimeSpane();
                long curTimeSpane = 0;
                System.Collections.Queue queAudioPlayTime = new System.Collections.Queue();

                ulong maxAudioPlayTime = 0;
                CheckTimeSpane ct = new CheckTimeSpane();
                
                ct.Start();
                System.Collections.SortedList sl = new System.Collections.SortedList();
                while (true)
                {
                    // The monitor's IsContinue is the only outside way to stop the loop.
                    if (!m_ThreadMonitor_ReadData.IsContinue)
                    {
                        break;
                    }

                    // Until the SDP exists, the loop only polls every 10 ms; the pass that sends
                    // the SDP also sleeps, so frames start on the next pass.
                    if (!bSDPSend)
                    {
                        if (SDP_Content.Length > 0)
                        {
                            if (m_callback != null)
                            {
                                m_callback(RTSP_Callback_Status.RTSP_DESCRIPTION, SDP_Content, null);
                            }
                            bSDPSend = true;
                        }

                        // The 5 ms timer period is requested and released around each short sleep,
                        // always in matching pairs.
                        UtilWINAPI.timeBeginPeriod(5);
                        System.Threading.Thread.Sleep(10);
                        UtilWINAPI.timeEndPeriod(5);
                        continue;
                    }


                    MediaFrameData data = GetNextVideoFrame();

                    // Until the first frame arrives, the pacing clock is restarted on every poll,
                    // so waiting for the SDP or the first frame does not count as playback time.
                    if (index_video == 0)
                    {
                        FirstReceiveDataTime = DateTime.Now;
                        ctsVideoFrameSpane.Start();
                    }

                    if (data != null)
                    {
                        index_video++;

                        // Restarted on each frame, this clock measures how long no video has come
                        // and drives the 3000 timeout below.
                        ct.Start();

                        // Below, the NAL units are packed into RTP packets.
                        List<DataBuffer> videoPackets =null;
                        // Packet-file frames are not split into RTP packets; they only go to the
                        // video queue, paced by a fixed 10 ms sleep per frame.
                        if(data.buffer!=null && Kind!=RtspSourceKind.packetfile)
                            videoPackets = RtpPacket.CreateStream(data.buffer.buffer, data.buffer.Valid_Length, RTP_MAX_PAYLOAD_SIZE, 96);
                        if (Kind==RtspSourceKind.packetfile)
                        {
                            UtilWINAPI.timeBeginPeriod(5);
                            System.Threading.Thread.Sleep(10);
                            UtilWINAPI.timeEndPeriod(5);
                        }

                        if (videoPackets != null)
                        {
                            // Every packet of one frame carries the same timestamp, PlayTime plus
                            // OffsetTime, cut to 32 bits.
                            ulong videoplaytime = data.PlayTime + data.OffsetTime;
                            
                            for (int idx = 0; idx < videoPackets.Count; idx++)
                            {
                                var item = videoPackets[idx];
                                RtpPacket.SetHead_Seq(ref item.buffer, VideoPacketIndex_SEQ);
                                VideoPacketIndex_SEQ++;

                                RtpPacket.SetHead_Timestamp(ref item.buffer, (uint)(videoplaytime));
                                RtpPacket.SetHead_SSRC(ref item.buffer, SSRC_VIDEO);

                                // Only the last packet of a frame gets the marker bit, which marks
                                // where the frame ends.
                                if (idx + 1 == videoPackets.Count)
                                {
                                    RtpPacket.SetHead_Marker(ref item.buffer, true);
                                }
                            }

                            // Elapsed time since the first frame; the first frame restarts the
                            // clock and counts as 0, so it is sent at once.
                            long udp_send_timeSpane = ctsVideoFrameSpane.End();
                            if (index_video == 1)
                            {//首帧播放代码
                                ctsVideoFrameSpane.Start();
                                udp_send_timeSpane = 0;
                            }

                            // PlayTime in timescale units becomes milliseconds, e.g. 180000 at a
                            // 90000 timescale is 2000 ms; if 1500 ms have passed, the thread
                            // sleeps 500 ms. A zero timescale throws, and the catch below ends the
                            // thread.
                            ulong frameTimespaneVal = (ulong)((long)(data.PlayTime * 1000) / m_videinfo.VideoTimescale);


                            if ((ulong)udp_send_timeSpane < frameTimespaneVal)
                            {
                                //需要暂停

                                long needSleepval = (long)(frameTimespaneVal) - udp_send_timeSpane;

                                UtilWINAPI.timeBeginPeriod(5);
                                CheckTimeSpane ctsleep = new CheckTimeSpane();
                                ctsleep.Start();
                                System.Threading.Thread.Sleep((int)needSleepval);
                                var sleptTime = ctsleep.End();
                                UtilWINAPI.timeEndPeriod(5);
                            }

                            //发布视频
                            for (int idx = 0; idx < videoPackets.Count; idx++)
                            {
                                var item = videoPackets[idx];

                                // Packets are handed to the callback only after the pacing sleep,
                                // in split order, each tagged as video.
                                if (m_callback != null)
                                {
                                    m_callback(RTSP_Callback_Status.recv_RTP, item, RtspTrackKind.video);
                                }
                            }
                           
                            videoPackets.Clear();
                            videoPackets = null;
                        }

                        // The raw frame is queued whether or not RTP packets were made, so
                        // packet-file frames reach consumers only this way.
                        if (videoq != null)
                        {
                            lock (videoq.SyncRoot)
                            {
                                videoq.Enqueue(data);
                            }
                        }



                        // Video time in milliseconds, the limit the audio loop runs up to.
                        ulong playTimeWithms_V = (ulong)((long)(data.PlayTime * 1000) / m_videinfo.VideoTimescale);

                        //播放声音，直到声音的时间超过当前视频的时间
                        while (m_bAudioEnable)
                        {

                            // The held-back queue is read first, then new audio frames are pulled;
                            // without audio the loop ends at once.
                            MediaFrameData data_a = null;
                            if (queAudioPlayTime.Count > 0)
                                data_a = (MediaFrameData)queAudioPlayTime.Dequeue();
                            else
                                data_a = GetNextAudioFrame();

                            if (data_a != null)
                            {
                                // Audio PlayTime becomes milliseconds through the audio timescale,
                                // in the same unit as the video time.
                                ulong playTimeWithms_A = (ulong)((long)(data_a.PlayTime * 1000) / m_audioinfo.Timescale);

                                if (playTimeWithms_A >= maxAudioPlayTime)
                                    maxAudioPlayTime = playTimeWithms_A;
                               
                                

                                List<DataBuffer> audioPackets = null;
                                if (data_a.buffer != null)
                                {
                                    audioPackets = RtpPacket.CreateStreamOnAAC(data_a.buffer.buffer, data_a.buffer.Valid_Length, RTP_MAX_PAYLOAD_SIZE, 97);

                                    if (audioPackets != null)
                                    {

                                        for (int i = 0; i < audioPackets.Count; i++)
                                        {
                                            var item = audioPackets[i];
                                            RtpPacket.SetHead_Seq(ref item.buffer, AudioPacketIndex_SEQ);
                                            AudioPacketIndex_SEQ++;
                                            // Audio timestamps use the raw PlayTime in audio
                                            // timescale units, not the millisecond value.
                                            RtpPacket.SetHead_Timestamp(ref item.buffer, (uint)(data_a.PlayTime));
                                            RtpPacket.SetHead_SSRC(ref item.buffer, SSRC_AUDIO);

                                            if (i + 1 == audioPackets.Count)
                                            {
                                                RtpPacket.SetHead_Marker(ref item.buffer, true);
                                            }

                                            if (m_callback != null)
                                            {
                                                m_callback(RTSP_Callback_Status.recv_RTP, item, RtspTrackKind.audio);
                                            }
                                        }
                                    }
                                }


                                if (audioq != null)
                                {
                                    lock (audioq.SyncRoot)
                                    {
                                        audioq.Enqueue(data_a);
                                    }
                                }

                                WriteLog(string.Format("[Audio] AudioDecodeTime={0} , VideoDecodeTime={1}", playTimeWithms_A, playTimeWithms_V));
                                // The frame that passes the video time has already been sent, so
                                // audio runs up to one frame ahead. E.g. with video at 2000 ms,
                                // audio frames at 1979 and 2002 are both sent, then the loop
                                // stops.
                                if (playTimeWithms_A > playTimeWithms_V)
                                {
                                    break;
                                }
                            }
                            else
                            {
                                // No audio frame ready: go back to video.
                                break;
                            }
                        }

                    }
                    else
                    {
                        // With no video frame for more than 3000 on the idle clock (about three
                        // seconds, since its times are used as milliseconds in the pacing sleep),
                        // the thread ends.
                        if( ct.End()>3000)
                            break;  //超时退出
                    }

                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from a subclass reader, ends the thread and is only
                // logged.
                WriteLog(ex);
            }

            // Reached on stop, timeout or exception, so consumers always get the End callback.
            m_ThreadMonitor_ReadData.ThreadExit();

            if (m_callback != null)
                m_callback(RTSP_Callback_Status.End, null, null);

        }


        /// <summary>
        /// 关闭对象
        /// </summary>
        virtual public void Close()
        {
            //关闭子线程
            if (m_ThreadMonitor_ReadData != null)
            {
                // The thread is deleted and the monitor cleared only while the thread is still
                // active.
                if (m_ThreadMonitor_ReadData.IsActive)
                {
                    m_ThreadMonitor_ReadData.Delete(true);
                    m_ThreadMonitor_ReadData = null;
                }
            }
        }

    }


    /// <summary>
    /// Packet-file source: a 4-byte length plus ASCII SDP text, then records made of a 4-byte
    /// length plus frame bytes, with lengths in this machine's byte order.
    /// </summary>
    public class RtspSource_Packet : RtspSource
    {
        System.IO.FileStream m_FileStream = null;
        byte[] m_bufflenForPacketStream = null;
        public
            RtspSource_Packet()
        {
            // The packetfile kind makes the reader thread queue frames as they are and pace them
            // 10 ms apart.
            Kind = RtspSourceKind.packetfile;
            m_bufflenForPacketStream = new byte[4];
        }

        protected override bool Open(string filepath)
        {
            try
            {
                // Fails when opening or reading fails, or the file holds no description.
                if (m_FileStream == null) m_FileStream = new System.IO.FileStream(filepath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                // Reads the SDP header; the stream stays open so GetNextVideoFrame can read on
                // from the first frame record.
                byte[] b4 = new byte[4];
                if (m_FileStream == null) return false;
                if (m_FileStream.Read(b4, 0, b4.Length) > 0)
                {
                    int sdpLength = BitConverter.ToInt32(b4, 0);
                    b4 = null;
                    // A negative length, or one past the end of the file, leaves the SDP empty, so
                    // Open fails.
                    if (sdpLength >= 0 && sdpLength <= m_FileStream.Length - m_FileStream.Position)
                    {
                        b4 = new byte[sdpLength];
                        if (m_FileStream.Read(b4, 0, sdpLength) > 0)
                        {
                            m_SDP_content = System.Text.Encoding.ASCII.GetString(b4);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog(ex);
            }


            // Success depends only on having SDP text, even if an exception was logged after it
            // was read.
            return m_SDP_content.Length > 0;
        }

        /// <summary>
        /// 关闭对象
        /// </summary>
        public override void Close()
        {
            base.Close();
            if (m_FileStream != null)
                m_FileStream.Close();
            m_FileStream = null;
        }


        protected override MediaFrameData GetNextVideoFrame()
        {
            //读取一个包的内容(4字节表示长度，随后是数据)
            if (m_FileStream.Read(m_bufflenForPacketStream, 0, m_bufflenForPacketStream.Length) > 0)
            {
                // The same range check as for the SDP: a bad length or end of file gives null,
                // which the reader thread treats as no frame until its timeout.
                int frameLength = BitConverter.ToInt32(m_bufflenForPacketStream, 0);
                if (frameLength < 0 || frameLength > m_FileStream.Length - m_FileStream.Position)
                    return null;

                MediaFrameData frame = new MediaFrameData();

                // The buffer comes from m_bufferCircle, so its lifetime follows that buffer's
                // reuse rules, not this frame's.
                frame.buffer = m_bufferCircle.GetBuffer(frameLength);
                if (m_FileStream.Read(frame.buffer.buffer, 0, frameLength) > 0)
                {
                    frame.buffer.Valid_Length = frameLength;
                    return frame;
                }
            }

            return null;
        }
    }


    /// <summary>
    /// Live source: the caller pushes H.264 buffers through AddVideoOnLive, and the reader thread
    /// takes them off an internal queue in order.
    /// </summary>
    public class RtspSource_Live : RtspSource
    {
        CheckTimeSpane m_PlayTime = new CheckTimeSpane();
        float m_fps =  30;
        System.Collections.Queue m_queue = new System.Collections.Queue();
        public
            RtspSource_Live()
        {
            Kind = RtspSourceKind.live;

        }

        /// <summary>
        /// The timescale is fixed at 1000 because live PlayTime values are milliseconds from
        /// m_PlayTime; the timescale argument is not used.
        /// </summary>
        public void SetDetailInfo(int timescale, float fps)
        {
            //固定1000 毫秒
            m_videinfo.VideoTimescale = 1000;
            m_fps = fps;
        }

        /// <summary>
        /// data holds the address of length bytes, which are copied into a managed array first. The
        /// first call builds the SDP from that buffer's parameter sets; later calls only queue
        /// frames.
        /// </summary>
        unsafe public bool AddVideoOnLive(uint data, int length)
        {
            if (Kind != RtspSourceKind.live) return false;

            byte[] b = null;
            b = new byte[length];
            byte* p = (byte*)data;
            IntPtr ip = new System.IntPtr(p);
            System.Runtime.InteropServices.Marshal.Copy(ip, b, 0, length);

            //开头包 决定了 SDP 生成
            if (m_SDP_content.Length == 0)
            {
                //首次分析出SEQ_PARAM, PIC_PARAM
                byte[] seq_param = new byte[100];
                // The parameter sets are parsed into 100-byte scratch arrays, then copied out at
                // the returned lengths; the profile ID is the first three bytes of the sequence
                // set.
                byte[] pic_param = new byte[100];
                m_videinfo.VideoProfileID = new byte[3];
                int seq_param_vl = 0;
                int pic_param_vl = 0;

                File_MP4.MP4_GetSeqPicParames(b, b.Length, seq_param, ref seq_param_vl,
                  pic_param, ref pic_param_vl);

                m_videinfo.SeqParam = new byte[seq_param_vl];
                m_videinfo.PicParam = new byte[pic_param_vl];
                Buffer.BlockCopy(seq_param, 0, m_videinfo.VideoProfileID, 0, 3);
                Buffer.BlockCopy(seq_param, 0, m_videinfo.SeqParam, 0, seq_param_vl);
                Buffer.BlockCopy(pic_param, 0, m_videinfo.PicParam, 0, pic_param_vl);
                UpdateSDPContent();

                // The play clock starts on the first frame, so that frame's PlayTime is about 0
                // and later ones are milliseconds after it.
                m_PlayTime.Start();
            }

            //变换H264为nalu格式
            Decoder_H264.Change00000001ToSize(ref b, length);

            //推入队列
            MediaFrameData fd = null;
            // The frame owns its own array, not one from m_bufferCircle, and Valid_Length is taken
            // after the conversion, which may replace the array.
            fd = new MediaFrameData();
            fd.buffer = new DataBuffer(b);
            fd.buffer.Valid_Length = b.Length;
            fd.PlayTime = (uint)m_PlayTime.End();
            lock (m_queue.SyncRoot)
            {
                m_queue.Enqueue(fd);
            }
            return true;
        }

        protected override MediaFrameData GetNextVideoFrame()
        {
            // Count is read without the lock; only the single reader thread dequeues, so a
            // non-zero count still has an item when the lock is taken.
            if (m_queue.Count == 0) return null;
            else
            {
                MediaFrameData frame = null;
                lock (m_queue.SyncRoot)
                {
                    frame = (MediaFrameData)m_queue.Dequeue();
                }

                return frame;
            }
        }

    }


    /// <summary>
    /// MP4 source: File_MP4 fills the video and audio info on open, and samples are read one at a
    /// time for each track.
    /// </summary>
    public class RtspSource_MP4FILE : RtspSource
    {
        File_MP4 m_mp4file = null;
        public RtspSource_MP4FILE()
        {
            Kind = RtspSourceKind.mp4file;
        }

        protected override bool Open(string filepath)
        {
            try
            {
                // Opens only once; on failure the reader is dropped, so a later Open can try
                // again, and the SDP is built only after a successful open.
                if (m_mp4file == null)
                {
                    m_mp4file = new File_MP4();
                    if (!m_mp4file.Open(filepath, ref m_videinfo, ref m_audioinfo))
                    {
                        m_mp4file = null;
                        return false;
                    }

                    //已经成功得知视频内容了
                    UpdateSDPContent();

                }
            }
            catch (Exception ex)
            {
                WriteLog(ex);
                return false;
            }


            return true;
        }

        /// <summary>
        /// 关闭对象
        /// </summary>
        public override void Close()
        {
            base.Close();
            if (m_mp4file != null)
                m_mp4file.Close(true);
            m_mp4file = null;
        }


        /// <summary>
        /// A size of 0 ends the video track; the sample read fills PlayTime, duration and
        /// OffsetTime, and returns the bytes actually written.
        /// </summary>
        protected override MediaFrameData GetNextVideoFrame()
        {
            MediaFrameData frame = null;
            int iFrameLength = m_mp4file.GetNextVideoSamplesize();

            if (iFrameLength == 0) return null;

            frame = new MediaFrameData();

            frame.buffer = m_bufferCircle.GetBuffer(iFrameLength);
            frame.buffer.Valid_Length = m_mp4file.GetNextVideoSample(frame.buffer.buffer, ref frame.PlayTime, ref frame.dur, ref frame.OffsetTime);
            

            return frame;
        }


        /// <summary>
        /// The same for audio; only PlayTime is set, which the reader thread uses for both pacing
        /// and the RTP timestamp.
        /// </summary>
        protected override MediaFrameData GetNextAudioFrame()
        {
            MediaFrameData frame = null;
            int iFrameLength = m_mp4file.GetNextAudioSamplesize();
           
            if (iFrameLength == 0) return null;

            frame = new MediaFrameData();

            frame.buffer = m_bufferCircle.GetBuffer(iFrameLength);
            frame.buffer.Valid_Length = m_mp4file.GetNextAudioSample(frame.buffer.buffer, ref frame.PlayTime);
            
            return frame;
        }



    }



    /// <summary>
    /// Camera source: frames come from WebCam by a running index, and the SDP is video only.
    /// </summary>
    public class RtspSource_Camera : RtspSource
    {
        WebCam camera = null;

        DateTime cameraCaptureStartTime;
        


        System.Threading.AutoResetEvent m_cameraeventOfFirstVideoData = null;
        bool m_bcameraDataEncode = false;

        ulong m_NextIndex = 0;
        public
            RtspSource_Camera()
        {
            // Audio is off from the start, so the SDP built in Open has no audio part and the
            // reader thread skips the audio loop.
            Kind = RtspSourceKind.camera;
            // The camera is opened without sound: its description has no audio part.
            m_bAudioEnable = false;
        }

        protected override bool Open(string srcinfo)
        {

            try
            {
                // A device index that is not a number throws, and the catch turns that into a
                // false result.
                int deviceIndex = System.Convert.ToInt32(srcinfo);

                if (m_cameraeventOfFirstVideoData == null)
                    m_cameraeventOfFirstVideoData = new System.Threading.AutoResetEvent(false);
                if (camera == null)
                { 
                    camera = new WebCam();
                    // A failed device open leaves camera null, so the next Open tries again; once
                    // open, later calls return true at once.
                    if (!camera.Open(deviceIndex, null, false))
                    {
                        camera = null;
                        return false;
                    }

                    //更新SDP
                    UpdateSDPContent();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// The base Close stops the reader thread first, then the event and the camera are
        /// released.
        /// </summary>
        public override void Close()
        {
            base.Close();
            if (m_cameraeventOfFirstVideoData != null)
            {
                m_cameraeventOfFirstVideoData.Close();
                m_cameraeventOfFirstVideoData = null;
            }
            if (camera != null)
                camera.Close();
            camera = null;
        }


     


        protected override MediaFrameData GetNextVideoFrame()
        {
           

             MediaFrameData frame = new MediaFrameData();
             // m_NextIndex is passed by reference, so the camera moves it on; a null sample means
             // none is ready, and the sample array itself becomes the frame's buffer.
             byte[] sample =   camera.GetNextVideoSample(ref m_NextIndex);
             if (sample != null)
             {
                 frame.buffer = new DataBuffer(1);
                 frame.buffer.buffer = sample;
                 frame.buffer.Valid_Length = sample.Length;
             }
             else
                 return null;


             return frame;
        }
    }
}
