/*
 * Sets up an RTSP session and receives its media. Requests run on the caller's thread and share
 * m_net, m_CSeq, m_session and m_digest, which Request updates. Connect must succeed before
 * StartPlayer, because StartPlayer needs m_sdp and m_net. StartAnnounceRecv needs only m_sdp set
 * by the owner. Both end in StartReceive, whose worker thread owns the sockets, timelines and
 * decoders until EndPlayer or its own exit, and reports everything through the single callback.
 * Decoded pictures are published by flag, optional shared memory and an optional named event for
 * DecodedImgData callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using LanveNia;
using SolsaFen;

namespace IxvoTor
{
    /// <summary>
    /// RTSP client. Connect sends OPTIONS and DESCRIBE, StartPlayer sets up every track and sends
    /// PLAY, then a worker receives RTP over UDP (or interleaved on the TCP connection), rebuilds
    /// the units on an RtpTimeLine and hands packets and units to the callback. When an image kind
    /// is asked for, the H.264 units are decoded and the picture is kept for DecodedImgData.
    /// StartAnnounceRecv receives a stream that a publisher pushes with ANNOUNCE and RECORD.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class RtspClient : StreamObject, IObderelRtspClient
    {
        /// <summary>
        /// StartAnnounceRecv expects the owner to have set this field to the announced description.
        /// </summary>
        public SDP m_sdp = null;

        RtspRequestUri m_uri = new RtspRequestUri();
        ObderelTcpNet m_net = null;
        /// <summary>
        /// The sequence number is incremented after every response is read, including the 401
        /// retry, so the retried request goes out with the next number.
        /// </summary>
        int m_CSeq = 1;
        /// <summary>
        /// This is empty until the first SETUP answers. Request adds the Session header only when
        /// it is non-empty.
        /// </summary>
        string m_session = "";
        /// <summary>
        /// This is the base for relative track control URLs and the target of PLAY and TEARDOWN.
        /// </summary>
        string m_ContentBase = "";
        /// <summary>
        /// This is created on the first 401. From then on every request carries an Authorization
        /// header.
        /// </summary>
        Digest_Access_Authentication m_digest = null;
        deletage_Stream_Callback m_callback = null;

        bool m_bCheckPacketMarker = false;
        bool m_bReceiveAudio = true;
        bool m_bTCP = false;
        bool m_bPlayByTime = false;
        RTSP_Callback_ImageDataKind m_imgkind = RTSP_Callback_ImageDataKind.NO;

        UDP m_RTPVSocket = null;
        UDP m_RTCPVSocket = null;
        UDP m_RTPASocket = null;
        UDP m_RTCPASocket = null;
        /// <summary>
        /// These are extra senders added by AddRelay, kept so EndPlayer can close them.
        /// </summary>
        List<UDP> m_RelaySockets = new List<UDP>();

        RtpTimeLine m_VideoTimeLine = null;
        RtpTimeLine m_AudioTimeLine = null;
        NetworkReport m_VideoReport = new NetworkReport();
        NetworkReport m_AudioReport = new NetworkReport();
        /// <summary>
        /// MaxValue means no packet has arrived yet. The first long sequence becomes the base for
        /// loss counting.
        /// </summary>
        ulong m_VideoStartSeq = ulong.MaxValue;
        ulong m_AudioStartSeq = ulong.MaxValue;
        /// <summary>
        /// These hold the sender SSRC last seen on each track, reported back in receiver reports.
        /// </summary>
        uint m_VideoSSRC = 0;
        uint m_AudioSSRC = 0;
        /// <summary>
        /// This is the SSRC this client uses as sender of its RTCP reports, chosen once per
        /// instance.
        /// </summary>
        uint m_MySSRC = (uint)new Random().Next();

        RtspThreadMonitor m_ThreadMonitor = null;
        Thread m_thread = null;
        /// <summary>
        /// This is set by StartReceive and cleared by EndPlayer or by the worker when it leaves its
        /// loop.
        /// </summary>
        bool m_bPlaying = false;
        RTSP_EXIT_CODE m_exitcode = RTSP_EXIT_CODE.UNKNOWN;

        Decoder_H264 m_decoder = null;
        Decoder_AAC m_AacDecoder = null;
        /// <summary>
        /// This is set after each decoded picture and cleared by DecodedImgData.
        /// </summary>
        bool m_bImgUpdate = false;
        string m_ImgUpdateEventName = "";
        /// <summary>
        /// An empty name means decoded pictures are not copied to shared memory.
        /// </summary>
        string m_ShareMemName = "";
        ShareMemory m_ShareMemory = null;
        File_MP4 m_SaveFile = null;

        /// <summary>
        /// Milliseconds to wait for a response, and for packets once playing, before giving up.
        /// </summary>
        const int TimeOut = 5000;

        public string RtspSession
        {
            get { return m_session; }
        }

        public void SerCheckPacketMarker(bool b)
        {
            m_bCheckPacketMarker = b;
        }

        public void Init_ReceiveAudioStream(bool b)
        {
            m_bReceiveAudio = b;
        }

        #region RTSP
        /// <summary>
        /// It returns true once OPTIONS and DESCRIBE succeed and the description holds at least one
        /// media. No track is set up yet.
        /// </summary>
        public bool Connect(string url, deletage_Stream_Callback callback)
        {
            try
            {
                m_callback = callback;
                m_uri.Set(url);
                // A URL without a host fails before any connection is made.
                if (m_uri.m_ServerIP_Domain.Length == 0)
                    return false;

                m_net = new ObderelTcpNet();
                if (!m_net.Connect(m_uri.m_ServerIP_Domain, m_uri.m_ServerPort))
                {
                    m_exitcode = RTSP_EXIT_CODE.NOPACKET;
                    return false;
                }
                // The read timeout keeps the blocking response reads in Request from waiting more
                // than TimeOut.
                m_net.m_NetStream.ReadTimeout = TimeOut;

                RtspParser res = Request("OPTIONS", RequestUrl, null, null);
                if (res == null || res.GetResponseStatus() != RtspResponseStatus.OK)
                    return false;
                // The owner gets the server's supported methods from the Public header.
                Callback(RTSP_Callback_Status.recv_RTSP_OPTIONS, res.GetHeadProperty(RtspHeaderProperty.Public), null);

                res = Request("DESCRIBE", RequestUrl, "Accept", "application/sdp");
                if (res == null || res.GetResponseStatus() != RtspResponseStatus.OK)
                    return false;

                int sdplen = Convert.ToInt32(res.GetHeadProperty(RtspHeaderProperty.Content_Length));
                // The SDP body follows the response head and is read only when a positive length
                // is announced.
                string sdpstr = sdplen > 0 ? m_net.Read(sdplen) : "";
                WriteLog(sdpstr);
                m_ContentBase = res.GetHeadProperty(RtspHeaderProperty.Content_Base);
                // Without Content-Base, relative control URLs resolve against the request URL
                // itself.
                if (m_ContentBase.Length == 0)
                    m_ContentBase = RequestUrl;

                m_sdp = new SDP();
                // A description without media (no such file) cannot be played.
                if (!m_sdp.Parse(sdpstr) || (m_sdp.m_video == null && m_sdp.m_audio == null))
                    return false;

                return true;
            }
            catch (Exception e)
            {
                WriteLog(e);
            }
            return false;
        }

        string RequestUrl
        {
            // The URL is rebuilt from the parsed parts, so it carries no credentials.
            get { return string.Format("rtsp://{0}:{1}{2}", m_uri.m_ServerIP_Domain, m_uri.m_ServerPort, m_uri.m_ContentSubUrl); }
        }

        /// <summary>
        /// Sends one request and reads its response head. A 401 is answered once with Digest
        /// credentials taken from the URL.
        /// </summary>
        RtspParser Request(string method, string url, string headname, string headvalue)
        {
            RtspParser parser = new RtspParser();
            parser.Method = method;
            parser.MethodTail = string.Format("{0} RTSP/1.0", url);
            // CSeq and, once known, Session go on every request.
            parser.SetHeadProperty(RtspHeaderProperty.CSeq, m_CSeq.ToString());
            if (m_session.Length > 0)
                parser.SetHeadProperty(RtspHeaderProperty.Session, m_session);
            if (headname != null)
                parser.SetHeadProperty(headname, headvalue);
            if (m_digest != null)
                parser.SetHeadProperty(RtspHeaderProperty.Authorization, m_digest.GetHTTPAuthorizationHeader(method));
            parser.SetHeadProperty("User-Agent", "IxvoTor RtspClient");

            string sendstring = parser.ToString();
            WriteLog(sendstring);
            if (!m_net.Write(sendstring))
                return null;

            // With -1 the response head is read. A body, if any, is left on the stream for the
            // caller.
            string recvstring = m_net.Read(-1);
            ++m_CSeq;
            if (recvstring == null || recvstring.Length == 0)
                return null;
            WriteLog(recvstring);

            RtspParser res = RtspParser.Parser(recvstring);
            // The retry happens only once, because m_digest is set before the recursive call. A
            // second 401 is returned to the caller as is.
            if (res != null && res.GetResponseStatus() == RtspResponseStatus.unauthorized
                && m_digest == null && res.m_WWWauthenticate != null)
            {
                m_digest = new Digest_Access_Authentication();
                m_digest.Init(res.m_WWWauthenticate.content, m_uri.m_authID, m_uri.m_authPWD, url);
                return Request(method, url, headname, headvalue);
            }
            return res;
        }

        bool Request_SETUP(SDP.PartMedia part, int port, int channel, ref UDP rtp, ref UDP rtcp)
        {
            string url = part.m_control.fullurl;
            if (!url.StartsWith("rtsp://"))
                url = m_ContentBase + (m_ContentBase.EndsWith("/") || url.Length == 0 ? "" : "/") + url;

            // With TCP, video uses channels 0-1 and audio 2-3. With UDP, the RTP and RTCP ports
            // are port and port+1.
            string transport = m_bTCP
                ? string.Format("RTP/AVP/TCP;unicast;interleaved={0}-{1}", channel, channel + 1)
                : string.Format("RTP/AVP;unicast;client_port={0}-{1}", port, port + 1);

            RtspParser res = Request("SETUP", url, RtspHeaderProperty.Transport, transport);
            if (res == null || res.GetResponseStatus() != RtspResponseStatus.OK)
                return false;
            // Each SETUP replaces the session with the one in its response.
            m_session = res.GetHeadProperty(RtspHeaderProperty.Session);

            if (!m_bTCP)
            {
                // The RTP socket only receives. The RTCP socket sends to the server's RTCP port
                // from the Transport header so receiver reports reach the server. In TCP mode both
                // references stay untouched.
                rtp = OpenUdp(null, 0, port);
                rtcp = OpenUdp(m_uri.m_ServerIP_Domain, res.Transport.portpair_server.RTCP_Port, port + 1);
            }
            return true;
        }

        /// <summary>
        /// A UDP socket on localport (0: any) that sends to ip:port.
        /// </summary>
        UDP OpenUdp(string ip, int port, int localport)
        {
            UDP udp = new UDP();
            // The log is bound before Open so that opening can already be logged.
            udp.BindingLog(m_log);
            udp.Open(ip, port, null, localport, null);
            return udp;
        }

        /// <summary>
        /// Sets up the tracks and starts playing from starttime (seconds). The video track
        /// receives on rtpport and rtpport+1, the audio track on rtpport+2 and rtpport+3.
        /// bPlayByTime hands units on at their play time instead of as soon as they are complete.
        /// </summary>
        public bool StartPlayer(int rtpport, double starttime, bool blog, bool bcreatemoviefile, bool bPacketSaveMultiFile,
            string sharememname, RTSP_Callback_ImageDataKind imgkind, bool bPlayByTime, bool bTCP)
        {
            try
            {
                // Connect must have succeeded first.
                if (m_sdp == null || m_net == null)
                    return false;

                // A log file named after ObjectID is created in the current directory only when no
                // log is set yet.
                if (blog && m_log == null)
                    SetLogPath(Path.Combine(Environment.CurrentDirectory, ObjectID.ToString() + ".txt"));

                m_bTCP = bTCP;
                m_imgkind = imgkind;
                m_bPlayByTime = bPlayByTime;
                m_ShareMemName = sharememname == null ? "" : sharememname;

                // The owner gets the description before the tracks are set up (StreamAnnounce
                // announces it onward first).
                Callback(RTSP_Callback_Status.RTSP_DESCRIPTION, m_sdp.m_sdpSourceFromServer, null);
                // Timelines are made before any SETUP, so they exist before the first packet can
                // arrive.
                InitTimeLines(bPacketSaveMultiFile);

                if (m_sdp.m_video != null)
                {
                    if (!Request_SETUP(m_sdp.m_video, rtpport, 0, ref m_RTPVSocket, ref m_RTCPVSocket))
                        return false;
                }
                // Audio is skipped entirely when Init_ReceiveAudioStream(false) was called, so it
                // then gets no socket, timeline or SETUP.
                if (m_sdp.m_audio != null && m_bReceiveAudio)
                {
                    if (!Request_SETUP(m_sdp.m_audio, rtpport + 2, 2, ref m_RTPASocket, ref m_RTCPASocket))
                        return false;
                }

                // PLAY goes to the aggregate URL and starts at starttime. For example, 12.5 gives
                // "npt=12.500-".
                RtspParser res = Request("PLAY", m_ContentBase, RtspHeaderProperty.Range, string.Format("npt={0:0.000}-", starttime));
                if (res == null || res.GetResponseStatus() != RtspResponseStatus.OK)
                    return false;

                // The file is started before receiving begins, so the first units are saved.
                if (bcreatemoviefile)
                    BeginSaveFile(Path.Combine(Environment.CurrentDirectory, ObjectID.ToString() + ".mp4"));

                StartReceive();
                return true;
            }
            catch (Exception e)
            {
                WriteLog(e);
            }
            return false;
        }

        /// <summary>
        /// Receives what a publisher announced to this server: video RTP on udpBase (RTCP on
        /// udpBase+1), audio on udpBase+2 and udpBase+3. m_sdp must hold the announced SDP. A
        /// second call for the same session (one SETUP a track) changes nothing.
        /// </summary>
        public bool StartAnnounceRecv(int udpBase, string session)
        {
            try
            {
                // A repeat call while receiving returns true and keeps the existing sockets and
                // session.
                if (m_bPlaying)
                    return true;
                if (m_sdp == null)
                    return false;
                m_session = session;
                InitTimeLines(false);
                if (m_sdp.m_video != null)
                {
                    // Every socket binds locally with no remote, so the publisher's packets are
                    // received on fixed ports.
                    m_RTPVSocket = OpenUdp(null, 0, udpBase);
                    m_RTCPVSocket = OpenUdp(null, 0, udpBase + 1);
                }
                if (m_sdp.m_audio != null && m_bReceiveAudio)
                {
                    m_RTPASocket = OpenUdp(null, 0, udpBase + 2);
                    m_RTCPASocket = OpenUdp(null, 0, udpBase + 3);
                }
                StartReceive();
                return true;
            }
            catch (Exception e)
            {
                WriteLog(e);
            }
            return false;
        }

        /// <summary>
        /// Sends what arrives on one track's RTP port on to ip:port as well (a player of an
        /// announced stream).
        /// </summary>
        public void AddRelay(RtspTrackKind kind, string ip, int port)
        {
            // A track that was not set up has no socket, and the relay is then not added.
            UDP rtp = kind == RtspTrackKind.video ? m_RTPVSocket : m_RTPASocket;
            if (rtp == null)
                return;
            // Local port 0 lets the system pick the sending port.
            UDP relay = OpenUdp(ip, port, 0);
            rtp.SetRelay(relay);
            m_RelaySockets.Add(relay);
        }

        void InitTimeLines(bool bPacketSaveMultiFile)
        {
            if (m_sdp.m_video != null)
                m_VideoTimeLine = NewTimeLine(m_sdp.m_video.m_rtpmatp.codec, bPacketSaveMultiFile);
            // The audio timeline exists only when audio is received, and a null timeline makes
            // OnRtpData and PlayUnits skip that track.
            if (m_sdp.m_audio != null && m_bReceiveAudio)
                m_AudioTimeLine = NewTimeLine(m_sdp.m_audio.m_rtpmatp.codec, bPacketSaveMultiFile);
        }

        RtpTimeLine NewTimeLine(CodecKind codec, bool bPacketSaveMultiFile)
        {
            RtpTimeLine timeline = new RtpTimeLine();
            timeline.BindingLog(m_log);
            timeline.InitTimeLine(m_sdp, ObjectID, bPacketSaveMultiFile, codec);
            timeline.SetCheckPacketMarker(m_bCheckPacketMarker);
            // With marker checking on, a unit counts as complete at its marker packet.
            if (m_bCheckPacketMarker)
                timeline.SetCompleteWhenMarkerPacket();
            return timeline;
        }

        void StartReceive()
        {
            // m_bPlaying is set before the thread is created, so IsPlaying is true as soon as
            // StartPlayer returns.
            m_bPlaying = true;
            m_exitcode = RTSP_EXIT_CODE.UNKNOWN;
            m_ThreadMonitor = new RtspThreadMonitor();
            m_thread = new Thread(ThreadForReceive);
            // The monitor owns the thread, and the worker loop polls its IsContinue.
            m_ThreadMonitor.Create(m_thread);
        }

        /// <summary>
        /// Stops receiving, sends TEARDOWN when bTearDown and releases everything. Safe to call
        /// more than once and from the End callback.
        /// </summary>
        public void EndPlayer(bool bTearDown)
        {
            try
            {
                // When called on the receive thread itself, as from the End callback, the monitor
                // is left alone because the thread is already past its loop.
                if (m_ThreadMonitor != null && m_thread != Thread.CurrentThread)
                {
                    m_ThreadMonitor.Delete(true);
                    m_ThreadMonitor = null;
                }
                // An exit code the worker already set, such as NOPACKET, is kept. Otherwise the
                // stop is recorded as STOP.
                if (m_exitcode == RTSP_EXIT_CODE.UNKNOWN)
                    m_exitcode = RTSP_EXIT_CODE.STOP;
                m_bPlaying = false;

                // TEARDOWN is sent only while the connection and a session exist, and before the
                // connection is closed.
                if (bTearDown && m_net != null && m_session.Length > 0)
                    Request("TEARDOWN", m_ContentBase, null, null);
                if (m_net != null)
                {
                    m_net.Close();
                    m_net = null;
                }

                // The save file is ended before the sockets close.
                EndSaveFile();
                CloseSocket(ref m_RTPVSocket);
                CloseSocket(ref m_RTCPVSocket);
                CloseSocket(ref m_RTPASocket);
                CloseSocket(ref m_RTCPASocket);
                foreach (UDP relay in m_RelaySockets)
                    relay.Close();
                m_RelaySockets.Clear();

                if (m_decoder != null)
                {
                    m_decoder.Close();
                    m_decoder = null;
                }
                if (m_AacDecoder != null)
                {
                    m_AacDecoder.Close();
                    m_AacDecoder = null;
                }
                if (m_ShareMemory != null)
                {
                    m_ShareMemory.Close();
                    m_ShareMemory = null;
                }
            }
            catch (Exception e)
            {
                WriteLog(e);
            }
        }

        /// <summary>
        /// The reference is taken by ref so the field itself becomes null, which makes a second
        /// EndPlayer skip it.
        /// </summary>
        void CloseSocket(ref UDP udp)
        {
            if (udp != null)
            {
                udp.Close();
                udp = null;
            }
        }
        #endregion

        #region receive
        void ThreadForReceive()
        {
            CheckTimeSpane lastpacket = new CheckTimeSpane();
            CheckTimeSpane lastreport = new CheckTimeSpane();
            // This clock starts at the first packet, so play-by-time measures from first arrival
            // rather than from PLAY.
            CheckTimeSpane playclock = null;
            lastpacket.Start();
            lastreport.Start();
            try
            {
                while (m_ThreadMonitor.IsContinue)
                {
                    bool bdata = false;
                    if (m_bTCP)
                    {
                        // In TCP mode one interleaved frame is read per pass. In UDP mode one
                        // datagram is taken from each socket.
                        bdata = ReceiveInterleaved();
                    }
                    else
                    {
                        bdata |= ReceivePacket(m_RTPVSocket, RtspTrackKind.video);
                        bdata |= ReceivePacket(m_RTPASocket, RtspTrackKind.audio);
                        ReceiveRtcp(m_RTCPVSocket);
                        ReceiveRtcp(m_RTCPASocket);
                    }

                    if (bdata)
                    {
                        lastpacket.Start();
                        if (playclock == null)
                        {
                            playclock = new CheckTimeSpane();
                            playclock.Start();
                        }
                    }
                    else if (lastpacket.End() > TimeOut)
                    {
                        m_exitcode = RTSP_EXIT_CODE.NOPACKET;
                        break;
                    }

                    if (playclock != null)
                    {
                        // Without play-by-time the limit is MaxValue, so every complete unit is
                        // handed on at once.
                        double playtime = m_bPlayByTime ? playclock.End() : double.MaxValue;
                        PlayUnits(m_VideoTimeLine, RtspTrackKind.video, playtime);
                        PlayUnits(m_AudioTimeLine, RtspTrackKind.audio, playtime);
                    }

                    // Receiver reports go out every 5000 ms.
                    if (lastreport.End() > 5000)
                    {
                        SendReceiverReport(m_RTCPVSocket, m_VideoTimeLine, m_VideoReport, m_VideoSSRC);
                        SendReceiverReport(m_RTCPASocket, m_AudioTimeLine, m_AudioReport, m_AudioSSRC);
                        lastreport.Start();
                    }

                    // The loop sleeps only when idle, so queued data is drained without delay.
                    if (!bdata)
                        Thread.Sleep(5);
                }
            }
            catch (Exception e)
            {
                WriteLog(e);
            }
            WriteLog(string.Format("[RtspClient] receive end: {0}, video packets {1} lost {2}",
                m_exitcode, m_VideoReport.m_iRecvPacketCount, m_VideoReport.m_iLosePacketCount));

            // IsContinue still being true means the loop ended by itself, through timeout or an
            // exception, rather than by EndPlayer.
            bool bEnd = m_ThreadMonitor.IsContinue;
            m_bPlaying = false;
            m_ThreadMonitor.ThreadExit();
            // The stream ended by itself (not by EndPlayer): the owner is told.
            if (bEnd)
                Callback(RTSP_Callback_Status.End, m_exitcode, null);
        }

        bool ReceivePacket(UDP udp, RtspTrackKind kind)
        {
            if (udp == null)
                return false;
            // Each call takes one queued datagram, and null means the queue is empty.
            byte[] data = udp.Dequeue_RecvData();
            if (data == null)
                return false;
            OnRtpData(data, kind);
            return true;
        }

        void ReceiveRtcp(UDP udp)
        {
            if (udp == null)
                return;
            byte[] data = udp.Dequeue_RecvData();
            if (data == null)
                return;
            foreach (RtcpPacket rtcp in RtcpPacket.Extraction(data))
                Callback(RTSP_Callback_Status.recv_RTCP, rtcp, null);
        }

        /// <summary>
        /// Reads one interleaved frame ('$', channel, 16-bit length) from the TCP connection.
        /// Channel 0 is video RTP and 2 audio RTP; RTCP channels are passed over.
        /// </summary>
        bool ReceiveInterleaved()
        {
            NetworkStream stream = m_net.m_NetStream;
            // It returns at once when nothing is buffered, so the loop never blocks here.
            if (!stream.DataAvailable)
                return false;
            int mark = stream.ReadByte();
            if (mark != '$')
            {
                // an RTSP message from the server between the frames
                m_net.Read(-1);
                return false;
            }
            // The three bytes are the channel and a big-endian length. For example, 00 05 DC is
            // channel 0 with 1500 bytes.
            byte[] head = ReadFully(stream, 3);
            int channel = head[0];
            byte[] data = ReadFully(stream, head[1] << 8 | head[2]);
            // Odd channels, which carry RTCP, are read and dropped.
            if (channel == 0)
                OnRtpData(data, RtspTrackKind.video);
            else if (channel == 2)
                OnRtpData(data, RtspTrackKind.audio);
            return true;
        }

        static byte[] ReadFully(NetworkStream stream, int len)
        {
            byte[] data = new byte[len];
            int pos = 0;
            while (pos < len)
            {
                int r = stream.Read(data, pos, len - pos);
                // A closed connection throws, which ends the receive loop through its catch.
                if (r <= 0)
                    throw new IOException("connection closed");
                pos += r;
            }
            return data;
        }

        void OnRtpData(byte[] data, RtspTrackKind kind)
        {
            // Anything shorter than the fixed 12-byte RTP header is ignored.
            if (data.Length < 12)
                return;
            RtpPacket packet = RtpPacket.Create(data, data.Length, m_sdp);
            if (packet == null)
                return;

            // The raw packet callback fires even for a track that has no timeline.
            Callback(RTSP_Callback_Status.recv_RTP, packet, kind);

            RtpTimeLine timeline = kind == RtspTrackKind.video ? m_VideoTimeLine : m_AudioTimeLine;
            if (timeline == null)
                return;
            timeline.AddNalUnitFromPacket(packet);

            if (kind == RtspTrackKind.video)
            {
                m_VideoSSRC = packet.m_head.m_SSRC;
                if (m_VideoStartSeq == ulong.MaxValue) m_VideoStartSeq = packet.m_LongSequence;
                m_VideoReport.LastPacketSeq(m_VideoStartSeq, packet.m_LongSequence, (uint)data.Length);
            }
            else
            {
                m_AudioSSRC = packet.m_head.m_SSRC;
                if (m_AudioStartSeq == ulong.MaxValue) m_AudioStartSeq = packet.m_LongSequence;
                m_AudioReport.LastPacketSeq(m_AudioStartSeq, packet.m_LongSequence, (uint)data.Length);
            }
        }

        void PlayUnits(RtpTimeLine timeline, RtspTrackKind kind, double playtime)
        {
            if (timeline == null)
                return;
            MediaUnit unit;
            // All units due by playtime are drained in one call.
            while ((unit = timeline.GetMustPlayNalUnit(playtime)) != null)
            {
                // Every unit reaches the callback before any decoding.
                Callback(RTSP_Callback_Status.Mediaunit_OLD, unit, kind);
                if (m_imgkind == RTSP_Callback_ImageDataKind.NO)
                    continue;
                if (unit.m_codec == CodecKind.H264)
                    DecodeVideo(unit);
                else if (unit.m_codec == CodecKind.AAC)
                    DecodeAudio(unit);
            }
        }

        void SendReceiverReport(UDP rtcp, RtpTimeLine timeline, NetworkReport report, uint ssrc)
        {
            // In TCP mode and for tracks not set up there is no RTCP socket, so no report is sent.
            if (rtcp == null || timeline == null)
                return;
            RtcpPacketReport block = new RtcpPacketReport();
            block.m_SSRCOfSource = ssrc;
            block.m_CNPL = (uint)report.m_iLosePacketCount;
            // The cycle count and last sequence are cut to 16 bits for the report block.
            block.m_SeqCycleCount = (ushort)timeline.SeqCycleCount;
            block.m_LastSeq = (ushort)timeline.LastSeqence;

            RtcpPacketRR rr = new RtcpPacketRR();
            rr.m_SSRCOfSender = m_MySSRC;
            rr.UpdateReport(block);
            RtcpPacketSDES sdes = new RtcpPacketSDES();
            sdes.InsertItem(m_MySSRC, RtcpSDESItemKind.CNAME, Environment.MachineName);

            // The report is sent as one compound packet, the receiver report followed by the SDES
            // carrying the machine name as CNAME.
            List<byte> packet = new List<byte>(rr.MakePacketStream());
            packet.AddRange(sdes.MakePacketStream());
            rtcp.Append_SendPacket(packet.ToArray());
        }
        #endregion

        #region decode
        void DecodeVideo(MediaUnit unit)
        {
            // The H.264 decoder is created lazily on the first video unit.
            if (m_decoder == null)
            {
                // The decoder learns the stream from a small movie file holding SPS, PPS and the
                // first unit.
                string temp = Path.GetTempFileName();
                SDP.PartMedia video = m_sdp.m_video;
                File_MP4 mp4 = new File_MP4();
                mp4.Create(temp, (uint)video.m_framesize.width, (uint)video.m_framesize.height, 0, (uint)video.m_rtpmatp.clockrate, 0, 0, 0);
                if (video.m_fmtp.SPS != null)
                    mp4.WriteVideoSample(video.m_fmtp.SPS, 0, video.m_fmtp.SPS.Length, false, -1, CodecKind.H264);
                if (video.m_fmtp.PPS != null)
                    mp4.WriteVideoSample(video.m_fmtp.PPS, 0, video.m_fmtp.PPS.Length, false, -1, CodecKind.H264);
                mp4.WriteVideoSample(unit.m_data, 0, unit.m_data.Length, false, -1, CodecKind.H264);
                mp4.Close(true);
                Decoder_H264 decoder = new Decoder_H264();
                bool bopen = decoder.Open(temp, m_imgkind == RTSP_Callback_ImageDataKind.BMP);
                // The temporary file is removed whether or not the decoder opened, and a failed
                // delete is ignored.
                try { File.Delete(temp); } catch (Exception) { }
                // m_decoder stays null on failure, so the next unit repeats the whole setup.
                if (!bopen)
                {
                    m_exitcode = RTSP_EXIT_CODE.FAILDECODE;
                    return;
                }
                m_decoder = decoder;
            }

            // Zero means no picture came out of this unit yet.
            IntPtr img = m_decoder.Decode(unit.m_data, unit.m_data.Length);
            if (img == IntPtr.Zero)
                return;

            if (m_ShareMemName.Length > 0)
            {
                // The shared memory is created on the first picture, sized to the decoder's image
                // buffer.
                if (m_ShareMemory == null)
                {
                    m_ShareMemory = new ShareMemory();
                    m_ShareMemory.Create(m_ShareMemName, m_decoder.ImgBufferLength);
                }
                m_ShareMemory.Write(img, m_decoder.ImgBufferLength, 0);
            }
            m_bImgUpdate = true;

            if (m_ImgUpdateEventName.Length > 0)
            {
                EventWaitHandle ev;
                // The named event is signalled only if another party has already created it. It is
                // opened and closed for each picture.
                if (EventWaitHandle.TryOpenExisting(m_ImgUpdateEventName, out ev))
                {
                    ev.Set();
                    ev.Close();
                }
            }
        }

        void DecodeAudio(MediaUnit unit)
        {
            if (m_AacDecoder == null)
            {
                m_AacDecoder = new Decoder_AAC();
                m_AacDecoder.Open();
            }
            // Decoded audio goes only to the callback and is not kept.
            WaveData wave = m_AacDecoder.Decode(unit.m_data, unit.m_data.Length);
            if (wave != null)
                Callback(RTSP_Callback_Status.Decoded, wave, RtspTrackKind.audio);
        }

        public IntPtr DecodedImgData(ref int datalen)
        {
            // The update flag is cleared even when no decoder exists yet.
            datalen = 0;
            m_bImgUpdate = false;
            if (m_decoder == null)
                return IntPtr.Zero;
            datalen = m_decoder.ImgBufferLength;
            return m_decoder.DecodedImgData;
        }
        #endregion

        #region save
        public void BeginSaveFile(string filepath)
        {
            // Any earlier save is ended first, and one File_MP4 is shared by both timelines.
            EndSaveFile();
            m_SaveFile = new File_MP4();
            if (m_VideoTimeLine != null)
                m_VideoTimeLine.BeginSaveToFile(filepath, m_SaveFile);
            if (m_AudioTimeLine != null)
                m_AudioTimeLine.BeginSaveToFile(filepath, m_SaveFile);
        }

        public void EndSaveFile()
        {
            if (m_SaveFile == null)
                return;
            if (m_VideoTimeLine != null)
                m_VideoTimeLine.EndSaveToFile();
            if (m_AudioTimeLine != null)
                m_AudioTimeLine.EndSaveToFile();
            m_SaveFile = null;
        }
        #endregion

        void Callback(RTSP_Callback_Status status, object param1, object param2)
        {
            // Exceptions thrown by the owner's callback are logged so they cannot end the receive
            // thread.
            try
            {
                if (m_callback != null)
                    m_callback(status, param1, param2);
            }
            catch (Exception e)
            {
                WriteLog(e);
            }
        }

        #region IObderelRtspClient
        public bool Play(string rtspurl, Int32 port, string sharememname, Int32 iDecodeDataKind, bool blog, bool bcreatemoviefile)
        {
            if (!Connect(rtspurl, null))
                return false;
            // This path uses no callback and starts at time 0 with play-by-time over UDP. The
            // integer kind is cast to the image-kind enum without checks.
            return StartPlayer(port, 0, blog, bcreatemoviefile, false, sharememname, (RTSP_Callback_ImageDataKind)iDecodeDataKind, true, false);
        }

        public void Stop()
        {
            // Stop always sends TEARDOWN when a session exists.
            EndPlayer(true);
        }

        public int Width()
        {
            // Without a video track, Width and Height return 0.
            if (m_sdp == null || m_sdp.m_video == null) return 0;
            return m_sdp.m_video.m_framesize.width;
        }

        public int Height()
        {
            if (m_sdp == null || m_sdp.m_video == null) return 0;
            return m_sdp.m_video.m_framesize.height;
        }

        public bool IsDecodeImageUpdate()
        {
            return m_bImgUpdate;
        }

        public bool IsPlaying()
        {
            return m_bPlaying;
        }

        public int GetExitCode()
        {
            return (int)m_exitcode;
        }

        public void SetStreamImgUpdateEvent(string eventname)
        {
            // Null or empty turns off event signalling.
            m_ImgUpdateEventName = eventname == null ? "" : eventname;
        }
        #endregion
    }
}
