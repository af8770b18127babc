/*
 * Serves one RTSP client's media. A StreamSource pushes media units through a callback into a
 * queue, and a send thread drains that queue, cuts each unit into RTP packets and hands them to
 * the per-track UDP sockets that SetNetInfo opened. The expected order is SetClientIP and
 * SetSource, then SetNetInfo for each track, then Play; Pause and Close stop the send thread and
 * empty the queue. The same thread polls the video RTCP socket and raises SessionExit after a long
 * silence, for others to read. Sessions are registered in a static, locked Hashtable keyed by
 * SessionID, where they can be looked up, a camera session found, or removed and closed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Net.Sockets;

using LanveNia;
using SolsaFen;

namespace IxvoTor
{
    /// <summary>
    /// One client session; the static table maps SessionID (counted up from ticks) to session for
    /// lookup by the server.
    /// </summary>
    public class RtspSession : StreamObject //하나의 세션을 표현
    {
        private AutoResetEvent m_eventForPlayControl = new AutoResetEvent(false);// 플레이관련 이벤트
        private string m_ClientIP = "";
        private SolsaFen.ThreadMonitor m_sendthreadmonitor = null;

        /// <summary>
        /// Shared between the source's callback thread, which enqueues, and the send thread, which
        /// dequeues; both take SyncRoot. It holds objects that the send thread casts to
        /// StreamMediaUnit.
        /// </summary>
        private System.Collections.Queue m_queueForMediaUnit = new System.Collections.Queue(); //스토리지로부터 읽혀진 한 media에 대한 데이터 철

        public StreamSource m_source = null; //스토리지로부터 읽혀지는 read한 타겟 객체

        private UDP m_RTPVSocket = null;
        private UDP m_RTCPVSocket = null;
        /// <summary>
        /// Local RTP and RTCP ports of the video pair, set by SetNetInfo.
        /// </summary>
        private RtpPortPair m_PortForVideo = new RtpPortPair();
        private UDP m_RTPASocket = null;
        private UDP m_RTCPASocket = null;
        private RtpPortPair m_PortForAudio = new RtpPortPair();


        private string m_ContentPath = "";
        private int m_PacketMaxSize = 1472;

        private bool m_bSessionExit = false;
        private long m_SessionID = Interlocked.Increment(ref stc_LastSessionID);
        private System.Guid m_SessionGuid = Guid.NewGuid();

        private deletage_Stream_Callback m_RTP_Callback = null;

        private BufferCircle m_buffercircle = new BufferCircle();

        /// <summary>
        /// Local port range for RTP/RTCP pairs, shared by all sessions; SetNetInfo steps the
        /// current port by two and wraps back to the start.
        /// </summary>
        private static int stc_RTP_Start_Port = 7000;
        private static int stc_RTP_Current_Port = 7000;
        private static int stc_RTP_End_Port = 8000;

        /// <summary>
        /// Keyed by SessionID; every static accessor below locks its SyncRoot.
        /// </summary>
        public static System.Collections.Hashtable m_sessionTable = new System.Collections.Hashtable();
        /// <summary>
        /// Session ids count up from the time (in ticks) the class is first used, so no two are alike.
        /// </summary>
        private static long stc_LastSessionID = System.DateTime.Now.Ticks;


        /// <summary>
        /// True only when a source is set and it streams from a web camera.
        /// </summary>
        public bool IsWebCamSession
        {
            get
            {
                if (m_source == null)
                    return false;
                else if (m_source.StreamKind == StreamKind.WEBCAMERA)
                {
                    return true;
                }
                else
                    return false;

            }
        }


        public RtpPortPair PortForVideo
        {
            get { return m_PortForVideo; }
        }
        public RtpPortPair PortForAudio
        {
            get { return m_PortForAudio; }
        }
        public bool SessionExit
        {
            get { return m_bSessionExit; }
        }
        public long SessionID
        {
            get { return m_SessionID; }
        }
        /// <summary>
        /// Reads the source directly, so it needs SetSource first.
        /// </summary>
        public double Duration
        {
            get { return m_source.Duration; }
        }

        /// <summary>
        /// Hashtable.Add throws on a duplicate key. Unique IDs keep distinct sessions apart, but
        /// adding the same session twice throws.
        /// </summary>
        public static void AddSession(RtspSession session)
        {
            lock (m_sessionTable.SyncRoot)
            {
                m_sessionTable.Add(session.SessionID, session);
            }
        }

        public static RtspSession GetSession(long sessionid)
        {
            lock (m_sessionTable.SyncRoot)
            {


                if (m_sessionTable.ContainsKey(sessionid))
                    return (RtspSession)m_sessionTable[sessionid];
            }
            return null;
        }
        /// <summary>
        /// Returns the first camera session met in Hashtable enumeration order, which the Hashtable
        /// leaves unspecified, or null if there is none.
        /// </summary>
        public static RtspSession GetWebCamSession()
        {
            RtspSession ret = null;
            lock (m_sessionTable.SyncRoot)
            {
                foreach (long id in m_sessionTable.Keys)
                {
                    RtspSession sess = (RtspSession)m_sessionTable[id];
                    if (sess.IsWebCamSession)
                    {
                        ret = sess;
                        break;
                    }

                }
            }
            return ret;

        }
        /// <summary>
        /// Closes and unregisters only a session that is in the table; Close runs while the table
        /// lock is held.
        /// </summary>
        public static void RemoveSession(RtspSession session)
        {
            lock (m_sessionTable.SyncRoot)
            {
                if (m_sessionTable.ContainsKey(session.SessionID))
                {
                    session.Close();
                    m_sessionTable.Remove(session.SessionID);
                }
            }
        }

        /// <summary>
        /// Stops the send thread first, then the source, then the four sockets. Any exception is
        /// swallowed so that base.Close still runs.
        /// </summary>
        public override void Close()
        {
            try
            {
                if (m_sendthreadmonitor != null)
                {
                    m_sendthreadmonitor.Delete();
                    m_sendthreadmonitor = null;
                }

                if (m_source != null)
                {
                    m_source.Close();
                    m_source = null;
                }

                if (m_RTPVSocket != null)
                {
                    m_RTPVSocket.Close();
                    m_RTPVSocket = null;
                }
                if (m_RTCPVSocket != null)
                {
                    m_RTCPVSocket.Close();
                    m_RTCPVSocket = null;
                }
                if (m_RTPASocket != null)
                {
                    m_RTPASocket.Close();
                    m_RTPASocket = null;
                }
                if (m_RTCPASocket != null)
                {
                    m_RTCPASocket.Close();
                    m_RTCPASocket = null;
                }
                m_queueForMediaUnit.Clear();
            }
            catch (Exception ex)
            {
            }
            base.Close();
        }

        /// <summary>
        /// The three values pass by reference to the source's StartOffsetTime, and stay as given
        /// when no source is set.
        /// </summary>
        public void SetStartTime(ref ulong timeByMiliSec, ref ulong videotime, ref ulong audiotime)
        {
            if (m_source != null)
            {
                m_source.StartOffsetTime(ref timeByMiliSec, ref videotime, ref audiotime);
            }

        }
        public string SourceFilePath
        {
            get
            {
                if (m_source != null)
                {
                    return m_source.SourceURLOrPath;
                }
                return "";
            }
        }

        /// <summary>
        /// The callback is set and the send thread started before the source begins reading, so no
        /// media unit arrives with no consumer. A shared (camera) session whose send thread runs
        /// starts no second one: that thread serves the client SetNetInfo handed over.
        /// </summary>
        public void Play()
        {
            // Clearing the flag lets a session that the RTCP timeout marked as exited play again.
            m_bSessionExit = false;

            m_source.SetCallback(new deletage_Stream_Callback(Callback_RTP));

            if (m_sendthreadmonitor == null || !m_sendthreadmonitor.IsActive)
            {
                System.Threading.Thread threadForSendClient = new System.Threading.Thread(new System.Threading.ThreadStart(ThreadForSendToClient));
                m_sendthreadmonitor = new ThreadMonitor();
                m_sendthreadmonitor.Create(threadForSendClient);
            }

            m_source.StartReceive();
        }
        /// <summary>
        /// The send thread is stopped before the queue is cleared and before the source pauses.
        /// </summary>
        public void Pause()
        {
            if (m_sendthreadmonitor != null)
            {
                m_sendthreadmonitor.Delete();
                m_sendthreadmonitor = null;
            }

            //thread를 delete하고 다른 스레드에서 queue를 정리하는 이유는, 해당스레드가 double operation되지 않도록 하기 위함이다.. (신뢰성제고위해...)
            m_queueForMediaUnit.Clear();

            if (m_source != null)
            {
                m_source.Pause();
            }
        }
        /// <summary>
        /// Only MediaUnit is handled: param1 is queued as is, and other statuses are ignored.
        /// </summary>
        private void Callback_RTP(RTSP_Callback_Status status, object param1, object param2)
        {
            switch (status)
            {
                case RTSP_Callback_Status.MediaUnit:
                    {
                        if (m_queueForMediaUnit != null)
                        {
                            lock (m_queueForMediaUnit.SyncRoot)
                            {
                                m_queueForMediaUnit.Enqueue(param1);
                            }
                            // Wakes the send thread; a unit that arrives after Pause or Close has
                            // cleared the monitor wakes none.
                            m_sendthreadmonitor?.SetEvent();
                        }
                    }
                    break;
            }
        }



        /// <summary>
        /// Runs until the monitor stops it. Each pass takes one media unit, cuts it into RTP
        /// packets, stamps each header and queues it on the track's socket, sleeping briefly when
        /// the queue is empty. The same loop polls the video RTCP socket for liveness.
        /// </summary>
        private void ThreadForSendToClient()
        {

            try
            {
                int PacketMaxSize = 1400;
                // Sequence numbers start at 0 each time the thread starts, and wrap through the
                // ushort cast after 65535.
                int seqforvideo = 0;
                int seqforaudio = 0;

                StreamMediaUnit msUnit = null;


                System.Collections.Generic.List<DataBuffer> packets = null;

                WriteLog("[ThreadForSendToStreamServer] Start");

                
                SolsaFen.CheckTimeSpane timespaneread = new SolsaFen.CheckTimeSpane();
                timespaneread.Start();


                while (m_sendthreadmonitor.IsContinue)
                {

                    msUnit = null;
                    if (m_queueForMediaUnit.Count > 0)
                    {
                        lock (m_queueForMediaUnit.SyncRoot)
                        {
                            msUnit = (StreamMediaUnit)m_queueForMediaUnit.Dequeue();
                        }
                        packets = null;
                        // H.264 goes out with payload type 96 and AAC with 97; a unit of any other
                        // codec yields no packets and is dropped.
                        if (msUnit.track.Codec == CodecKind.H264)
                        {
                            packets = RtpPacket.CreateStream(msUnit.MediaData, msUnit.MediaData.Length, PacketMaxSize, 96);
                        }
                        else if (msUnit.track.Codec == CodecKind.AAC)
                        {
                            packets = RtpPacket.CreateStreamOnAAC(msUnit.MediaData, msUnit.MediaData.Length, PacketMaxSize, 97);
                        }
                        if (packets != null)
                        {
                            for (int i = 0; i < packets.Count; i++)
                            {
                                DataBuffer buffer = packets[i];
                                RtspTrackKind packetkind = RtspTrackKind.video;

                                if (msUnit.track.Codec == CodecKind.H264)
                                {
                                    RtpPacket.SetHead_Seq(ref buffer.buffer, (ushort)seqforvideo);
                                    seqforvideo++;
                                    // All fragments of one video unit carry the same RenderTime
                                    // stamp.
                                    RtpPacket.SetHead_Timestamp(ref buffer.buffer, (uint)msUnit.RenderTime);
                                }
                                else if (msUnit.track.Codec == CodecKind.AAC)
                                {
                                    RtpPacket.SetHead_Seq(ref buffer.buffer, (ushort)seqforaudio);
                                    seqforaudio++;

                                    packetkind = RtspTrackKind.audio;

                                    // Each audio packet is 1024 ticks after the one before: the
                                    // third packet (i = 2) of a unit at RenderTime 9000 gets
                                    // 11048.
                                    RtpPacket.SetHead_Timestamp(ref buffer.buffer, (uint)((uint)msUnit.RenderTime + i * 1024));
                                }

                                RtpPacket.SetHead_SSRC(ref buffer.buffer, msUnit.track.StreamTrackID);
                                // The marker bit is set on the last packet of each media unit.
                                if (i + 1 == packets.Count)
                                {
                                    RtpPacket.SetHead_Marker(ref buffer.buffer, true);
                                }
                                // A packet for a track whose socket was never set up is dropped.
                                if (packetkind == RtspTrackKind.video && m_RTPVSocket != null)
                                {
                                    m_RTPVSocket.Append_SendPacket(buffer);
                                }
                                else if (packetkind == RtspTrackKind.audio && m_RTPASocket != null)
                                {
                                    m_RTPASocket.Append_SendPacket(buffer);
                                }

                            }
                            packets.Clear();
                        }
                    }
                    else
                    {
                        // When nothing is queued, the thread sleeps 10 ms, with the timer period
                        // calls paired around the sleep.
                        SolsaFen.UtilWINAPI.timeBeginPeriod(5);
                        System.Threading.Thread.Sleep(10);
                        SolsaFen.UtilWINAPI.timeEndPeriod(5);
                    }
                    //클라이언트로부터 RTCP정보를 읽는다.


                    if (m_RTCPVSocket != null)
                    {
                        // The datagram's content is discarded; any arrival restarts the silence
                        // timer.
                        if (m_RTCPVSocket.GetReceiveQueueCount() > 0)
                        {
                            m_RTCPVSocket.Dequeue_RecvData();

                            //rtcp 무제한 time span 120s동안 아무 RTCP command 가 없으면 세션아웃
                            timespaneread.Start();


                        }
                        // Elapsed time since the last RTCP datagram, or since the thread started
                        // if none came. It is only measured when the video RTCP socket exists.
                        long timespane = timespaneread.End();
                        if (timespane >= 120000)//120s견고성 강화를 위해서
                        {
                            // This only raises the flag for others to read; the loop keeps
                            // sending.
                            m_bSessionExit = true;
                        }

                    }

                }
            }
            catch (Exception ex)
            {
                WriteLog(ex);
            }

            WriteLog("[ThreadForSendToStreamServer] END");
            // Reached on both a normal stop and an exception: the queue is emptied and the monitor
            // is told the thread is done.
            m_queueForMediaUnit.Clear();
            m_sendthreadmonitor.ThreadExit();
        }

        /// <summary>
        /// Returns the previous source, so the caller can close it.
        /// </summary>
        public StreamSource SetSource(StreamSource source)
        {
            StreamSource before = m_source;
            m_source = source;
            return before;
        }
        public void SetClientIP(string clientip)
        {
            m_ClientIP = clientip;
        }
        public bool IsVideoSetup
        {
            get { return m_RTPVSocket != null; }
        }
        public bool IsAudioSetup
        {
            get { return m_RTPASocket != null; }
        }
        /// <summary>
        /// Needs SetClientIP first, since the sockets send to m_ClientIP. The shared port advances
        /// by two before use: the first call takes 7002/7003, and from 7998 a call takes 8000/8001.
        /// The next step, 8002, exceeds the end and wraps to 7000/7001.
        /// </summary>
        public void SetNetInfo(bool bVideo, int clientport, int clientrtcpport, string localip) //비디오, 오디오 클라이언트 포트, 로컬 IP
        {
            stc_RTP_Current_Port += 2;//port is dualyed! rtp/rtcp rtp has a port for data  rtcp ...
            if (stc_RTP_Current_Port > stc_RTP_End_Port)
            {
                stc_RTP_Current_Port = stc_RTP_Start_Port;
            }
            UDP rtpsocket = new UDP();
            UDP rtcpsocket = new UDP();


            RtpPortPair pair = new RtpPortPair();
            pair.RTP_Port = stc_RTP_Current_Port;
            pair.RTCP_Port = stc_RTP_Current_Port + 1;

            // The RTP socket pairs the client's RTP port with the even local port, and the RTCP
            // socket pairs the client's RTCP port with the odd one.
            rtpsocket.Open(m_ClientIP, clientport, localip, pair.RTP_Port, null);//rtp port

            rtcpsocket.Open(m_ClientIP, clientrtcpport, localip, pair.RTCP_Port, null);
            // A shared (camera) session hands over to its newest client: the sockets to the
            // client before it are closed, so their threads end.
            if (bVideo)
            {
                if (m_RTPVSocket != null) { m_RTPVSocket.Close(); m_RTCPVSocket.Close(); }
                m_RTPVSocket = rtpsocket;
                m_RTCPVSocket = rtcpsocket;
                m_PortForVideo = pair;
            }
            else
            {
                if (m_RTPASocket != null) { m_RTPASocket.Close(); m_RTCPASocket.Close(); }
                m_RTPASocket = rtpsocket;
                m_RTCPASocket = rtcpsocket;
                m_PortForAudio = pair;
            }

        }

    }
}
