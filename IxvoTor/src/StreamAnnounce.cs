/*
 * Publishes media from one of several inputs (an MPEG-2 TS receive port, an RTSP URL, a web
 * camera, an MP4 file, or a live feed configured by an INI file) to an RTSP server. It announces
 * the stream, sets up each track, sends RECORD, then pushes RTP over UDP. Each start method builds
 * a fresh IN_SOURCE, points the source's callback at Callback_RTP and sets the announce URI and
 * status. The StreamSource-based starts also launch a send thread. Callback_RTP is the hub: on the
 * stream description it parses the SDP and runs ANNOUNCE, SETUP video, SETUP audio and RECORD in
 * that order over one TCP connection, then opens UDP sockets. Media units go into a locked queue
 * that the send thread packetizes and returns as recv_RTP, which writes them to the sockets and,
 * when asked, to a StreamRecord. A static Hashtable shared by all instances maps announced content
 * URLs to their sessions, so a repeat ANNOUNCE to the same URL first tears the earlier one down.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

using System.Runtime;
using System.Runtime.InteropServices;		// need this. a lib for interfacing with MSCOM

using SolsaFen;
using LanveNia;
using System.IO;

using System.Net;
using System.Net.Sockets;

namespace IxvoTor
{
    /// <summary>
    /// With ClassInterfaceType.None no class interface is generated, so COM clients reach this
    /// object only through the interfaces it implements, such as IObderelStreamAnnounce.
    /// </summary>
    [Guid("A4C05F47-5BB2-4933-9367-6598D36BCE31")]
    [ClassInterface(ClassInterfaceType.None)]
    public class StreamAnnounce : StreamObject, IObderelStreamAnnounce
    {
        public enum StreamAnnounceMethod
        {
            OncePlay,
            Repeat
        }
        /// <summary>
        /// Announcing is the only state in which recv_RTP packets are forwarded and AddVideoOnLive
        /// accepts data. The Error_ values are set by ExitByError when a handshake step fails, and
        /// Closing and Exit are what Close checks to avoid running twice.
        /// </summary>
        public enum StreamAnnounceStatus
        {
            Nothing, // not announcement
            Announcing,

            Error_Fail_RequestAnnounce,
            Error_Fail_RequestSetup,
            Error_Fail_RequestRecord,

            Closing,
            Exit
        }

        /*
         * static Data
         * 
         * */
        static private Hashtable m_AnnounceHistory = new Hashtable();

        /**
         * 
         * member
         */
        #region public
        public StreamAnnounceStatus m_status = StreamAnnounceStatus.Nothing;
        #endregion

        #region protected
        /// <summary>
        /// Holds the one active input. Each start method creates a new instance and fills only the
        /// field for its path: m_rtspclient for OpenInRTSP, m_live for StartAnnounceOnLive, and
        /// m_streamsource for the TS, RTSP, web camera and file starts. Close closes whichever
        /// fields are set.
        /// </summary>
        protected class IN_SOURCE
        {
            public RtspClient m_rtspclient = null;
            public RtspSource m_file = null;
            public RtspSource m_live = null;
            public StreamSource m_streamsource = null;
        }
        #endregion
        #region private

        #region General
        /// <summary>
        /// Set by each start method, replaced by CONVERT in CheckConvert when a convert option
        /// exists, and reset to UNKNOWN in Close. Callback_RTP builds its RelayInfo only when this
        /// is RTSP.
        /// </summary>
        StreamKind m_InKind = StreamKind.UNKNOWN;

        /// <summary>
        /// Created on the first RTSP_DESCRIPTION. Its text is the ANNOUNCE body, its track control
        /// attributes form the SETUP URLs, and whether m_video and m_audio are present decides
        /// which tracks are set up and which UDP sockets are opened. It is also handed to
        /// StreamRecord.Start.
        /// </summary>
        SDP m_sdpOfSource = null;

        /// <summary>
        /// Parsed from the announce URL. m_ContentUrl keys the static history, m_ContentSubUrl is
        /// used by ANNOUNCE and the digest setup, m_RequestUrlWithoutPort is used by SETUP, RECORD
        /// and TEARDOWN, and the server host and port serve the TCP connection and the UDP
        /// destinations.
        /// </summary>
        RtspRequestUri m_AnnounceUri = new RtspRequestUri();               // target of announce
        /// <summary>
        /// Shared by every request on the announce connection and incremented after each response
        /// is read, so requests are numbered in order. For example ANNOUNCE 1, SETUP video 2, SETUP
        /// audio 3, RECORD 4 and TEARDOWN 5; if the first ANNOUNCE gets a 401, its retry goes out
        /// as 2 and the rest shift by one.
        /// </summary>
        int            m_CSeq = 1;                 // 명령 시퀀스
        /// <summary>
        /// Starts at -1 and is only stored and returned through DatabaseID.
        /// </summary>
        long           m_BindingDBID = -1;

        /// <summary>
        /// Base local port for the four UDP sockets: video RTP uses the base, video RTCP base+1,
        /// audio RTP base+2 and audio RTCP base+3. A base of 5000 sends client_port=5000-5001 for
        /// video and 5002-5003 for audio, so base+3 has to stay within 65535.
        /// </summary>
        int       m_AnnounceRtpPort = 0;          // announce server 에 보내는 rtp 시작 포트
        /// <summary>
        /// Filled from the server_port pair in the video SETUP response, where "6970-6971" gives
        /// RTP 6970 and RTCP 6971. These become the destinations of the video UDP sockets.
        /// </summary>
        int       m_AnnounceServerRtpVPort = 0;       // setup 을 통해서 받은 서버의 수신 포트
        int       m_AnnounceServerRtcpVPort = 0;       // setup 을 통해서 받은 서버의 수신 포트

        /// <summary>
        /// Same as the video pair, taken from the audio SETUP response and used as the audio UDP
        /// destinations.
        /// </summary>
        int       m_AnnounceServerRtpAPort = 0;       // setup 을 통해서 받은 서버의 수신 포트
        int       m_AnnounceServerRtcpAPort = 0;       // setup 을 통해서 받은 서버의 수신 포트
        
        /// <summary>
        /// Parsed as hexadecimal from the SETUP Transport ssrc, or 0 when the server sends none or
        /// the SETUP fails. The send thread stamps packets with the track's StreamTrackID, not with
        /// these values.
        /// </summary>
        uint      m_AnnounceVideoSSRC = 0;          // my announce result : setup
        uint      m_AnnounceAudioSSRC = 0;          // my announce result : setup

        StringBuilder m_logString = new StringBuilder();

        // announce 요청한것에 대한 응답. 전송하는 패킷은 포트 rtp 포트  + rtcp port 이다.
        ObderelTcpNet     m_netForAnnounce = null;
        /// <summary>
        /// Empty until the first successful SETUP. SETUP adds a Session header only when this is
        /// non-empty, so the first SETUP opens the session and the second joins it; RECORD and
        /// TEARDOWN always send it.
        /// </summary>
        string        m_AnnounceSession = "";                 // announce:setup's  결과 SESSION 값
        /// <summary>
        /// The four UDP sockets are created only after RECORD succeeds, bound to the local ports
        /// base to base+3 and aimed at the server ports from SETUP. recv_RTP writes to the RTP
        /// sockets; Close closes all four.
        /// </summary>
        UDP           m_AnnounceRTPVSocket = null;
        UDP           m_AnnounceRTCPVSocket = null;
        UDP           m_AnnounceRTPASocket = null;
        UDP           m_AnnounceRTCPASocket = null;

        // authorizationn

        bool   m_bAudioEnable = false;      // 레코드할때에 audio 기록할지
        /// <summary>
        /// Both flags are passed to the source when a start method creates it, so SetMediaEnable
        /// must run before starting. Audio off also strips the audio track from the SDP, skips the
        /// audio SETUP and sockets, and drops AAC units in the send thread.
        /// </summary>
        bool   m_bVideoEnable = true;       // 레코드할때에 video 기록할지

        /// <summary>
        /// The credentials are used only after the server answers an ANNOUNCE with 401, when they
        /// seed the digest authenticator.
        /// </summary>
        string         m_AuthorizationID = "";
        string         m_AuthorizationPWD = "";
        /// <summary>
        /// Turns true on the first 401. From then on ANNOUNCE, SETUP, RECORD and TEARDOWN each add
        /// an Authorization header built for their method name. It also stops the retry loop,
        /// because a second 401 finds the flag set and RequestAnnounce returns false.
        /// </summary>
        bool           m_bNeedDigest_Auth = false;
        /// <summary>
        /// Also stored in the history node so that a later ANNOUNCE to the same URL, even from
        /// another instance, can tear this session down with authentication.
        /// </summary>
        Digest_Access_Authentication m_DigestAuth = null;

        /// <summary>
        /// Non-null only between StartRecord and StopRecord. If the SDP was unknown when recording
        /// was asked for, recv_RTP starts the recorder on the first forwarded packet.
        /// </summary>
        StreamRecord   m_record = null;             // 저장기능

        #endregion
        #region Thread
        /// <summary>
        /// Created by the StreamSource-based start methods after the source opens. Its IsContinue
        /// ends the send loop, and Close deletes it.
        /// </summary>
        RtspThreadMonitor         m_SendThreadMonitor = null;
        RtspThreadMonitor         m_ThreadMonitor_ReadMP4File = null;     // 파일을 읽어서 전송
        #endregion

        #region source part
        /// <summary>
        /// Null until a start method runs; Close closes the held sources and sets it back to null.
        /// </summary>
        StreamAnnounce.IN_SOURCE  m_source = null;                // kind is decide only when push open
        #endregion
        #region convert part
        /// <summary>
        /// Set by SetConvertVideo, which must come before a start method because the option is read
        /// by CheckConvert and passed to StreamSource.Open. Close clears it, so each new session
        /// has to set it again.
        /// </summary>
        VideoConvertOption m_VideoConvertOption = null;        // 컨버트 분석에 의해 값이 설정된다. 이 값이 있으면 StreamKind kind 값은 CONVERT로  바뀐다.
        #endregion

        #region media queue
        /// <summary>
        /// Callback_RTP enqueues media units on the source's thread and only the send thread
        /// dequeues them. Both sides lock SyncRoot around Enqueue and Dequeue. The send thread
        /// reads Count without the lock, but because no other code dequeues, a positive count is
        /// still positive when it dequeues.
        /// </summary>
        Queue                    m_queueForMediaUnit = new Queue();         // media data queue
        #endregion


        #endregion

        /**
         *  constructor
         * 
         */
        public StreamAnnounce()
        {
        }

        // 뮤직비디오 서비스때문에 음성을 전송하지 못하게한다.
        public void SetMediaEnable(bool video, bool audio)
        {
            // The flags take effect at the next start method. Changing audio after a start still
            // changes SDP stripping and AAC dropping, because those read the field when they run.
            m_bAudioEnable = audio;
            m_bVideoEnable = video;
        }

        public long DatabaseID
        {
            // Only stored and returned; nothing in this class reads it.
            get { return m_BindingDBID; }
            set { m_BindingDBID = value; }
        }

        public void SetLogDir(string dir)
        {
            // The log file is named after ObjectID and joined to the folder with a backslash, so a
            // folder "logs" gives logs\ followed by the ObjectID and ".txt".
            SetLogPath(dir + "\\" + ObjectID.ToString() + ".txt");
        }


        // send에 필요한 auth 정보 : 출처가 내꺼다 라는것을 보여주기 위함.
        public void SetAuthorInfo(
            string id,
            string pwd)
        {
            // Only stored. Set these before a start method, because the handshake can run as soon
            // as the source delivers its description.
            m_AuthorizationID = id;
            m_AuthorizationPWD = pwd;
        }

        public string GetRtspClientSessiong()
        {
            // Only the OpenInRTSP path fills m_rtspclient, so the other paths return null here.
            if (m_source.m_rtspclient != null)
                return m_source.m_rtspclient.RtspSession;
            return null;
        }


        // record
        public void StartRecord(string filepath)
        {
            // Stopping first closes any earlier recording file before the new recorder replaces
            // it.
            StopRecord();
            m_record = new StreamRecord();
            // The recorder writes to the same log as this object.
            m_record.BindingLog(m_log);
            m_record.SetFilePath(filepath);
            // When no SDP has arrived yet, the recorder is left unstarted, and the recv_RTP
            // handler starts it with the SDP on the first forwarded packet.
            if (m_sdpOfSource != null)
            {
                m_record.Start(m_sdpOfSource);
            }
        }

        public string GetRecordFilePath()
        {
            // Returns an empty string, not null, when no recorder exists.
            if (m_record == null)
                return "";
            return m_record.FilePath;
        }

        public void StopRecord()
        {
            if (m_record != null)
            {
                // Stop, then Close, then dropping the reference means the recv_RTP handler no
                // longer appends packets.
                m_record.Stop();
                m_record.Close();
                m_record = null;
            }

        }


        // announce 서버의 ip와 port를 알아야 한다.
        public bool StartAnnounceFromMPEG2TS(
            int ts_recvport,
            string announceUrl,
            int announceRtpPort)
        {
            // This kind is set before CheckConvert, which may replace it with CONVERT.
            m_InKind = StreamKind.MPEG2_TS;

            // url parsing
            m_source = new StreamAnnounce.IN_SOURCE();

            // The StreamSource receives the TS on ts_recvport. Its callback delivers the
            // description and media units to Callback_RTP.
            m_source.m_streamsource = new StreamSource();
            m_source.m_streamsource.SetEnable(m_bVideoEnable, m_bAudioEnable);
            m_source.m_streamsource.BindingLog(m_log);
            m_source.m_streamsource.SetCallback(new deletage_Stream_Callback(Callback_RTP));

            // Base port for the four outgoing UDP sockets.
            m_AnnounceRtpPort = announceRtpPort;

            m_AnnounceUri.Set(announceUrl);
            // Status is set before Open, so callbacks fired while the source opens already see
            // Announcing.
            m_status = StreamAnnounceStatus.Announcing;
            // Turns MPEG2_TS into CONVERT when SetConvertVideo was called. Open below still
            // receives MPEG2_TS explicitly.
            CheckConvert();

            // On failure Close releases the half-built source and leaves status at Exit.
            if (!m_source.m_streamsource.Open("", StreamKind.MPEG2_TS, false, ts_recvport, m_VideoConvertOption, true, true))
            {
                Close();
                return false;
            }

            // The send thread starts only after Open succeeds. It polls the source's SDP, runs the
            // RTSP handshake from its own thread, then packetizes queued media.
            m_SendThreadMonitor = new RtspThreadMonitor();
            m_SendThreadMonitor.Create(new System.Threading.Thread(this.ThreadForSendToStreamServer));

            return true;
        }

        /// <summary>
        /// Reads every setting from the INI file through GetPrivateProfileString, with an empty
        /// default for each key. A missing or non-numeric rtpport, timescale or fps makes Convert
        /// throw; the catch logs it and the method returns -1. It returns 0 once the live source
        /// has started.
        /// </summary>
        public int StartAnnounceOnLive(string inipath)
        {
            try
            {
                // Each value is read into a new 255-character buffer; longer values come back
                // truncated to fit.
                StringBuilder sb = new StringBuilder(255);
                // stream_server
                UtilWINAPI.GetPrivateProfileString("streaming server", "address", "", sb, 255, inipath);
                string strIP = sb.ToString();

                sb = new StringBuilder(255);
                UtilWINAPI.GetPrivateProfileString("streaming server", "subpath", "", sb, 255, inipath);
                string strSubPath = sb.ToString();

                // announcer
                sb = new StringBuilder(255);
                UtilWINAPI.GetPrivateProfileString("announcer", "rtpport", "", sb, 255, inipath);
                // rtpport becomes the base local port, so it must be an integer. An empty value
                // throws FormatException here.
                int rtp_port = Convert.ToInt32(sb.ToString());

                // source
                sb = new StringBuilder(255);
                UtilWINAPI.GetPrivateProfileString("source", "timescale", "", sb, 255, inipath);
                int timescale = Convert.ToInt32(sb.ToString());

                sb = new StringBuilder(255);
                UtilWINAPI.GetPrivateProfileString("source", "fps", "", sb, 255, inipath);
                // Convert.ToSingle uses the current culture, so the decimal separator in fps must
                // match it.
                float fps = Convert.ToSingle(sb.ToString());

                //
                sb = new StringBuilder(255);
                UtilWINAPI.GetPrivateProfileString("announcer", "logpath", "", sb, 255, inipath);
                string LogPath = sb.ToString();
                // An empty logpath leaves the current log destination unchanged.
                if (LogPath.Length > 0)
                    this.SetLogDir(LogPath);

                sb = new StringBuilder(255);
                UtilWINAPI.GetPrivateProfileString("streaming server", "publishid", "", sb, 255, inipath);
                string id = sb.ToString();

                sb = new StringBuilder(255);
                UtilWINAPI.GetPrivateProfileString("streaming server", "publishpwd", "", sb, 255, inipath);
                string pwd = sb.ToString();
                // publishid and publishpwd become the digest credentials used if the server
                // demands authentication.
                this.SetAuthorInfo(id, pwd);

                // target url
                m_InKind = StreamKind.LIVE;
                m_source = new StreamAnnounce.IN_SOURCE();

                // The live source is built from the same INI file.
                m_source.m_live = RtspSource.GetStreamSource(inipath, null, true);
                m_source.m_live.SetMediaEnable(m_bVideoEnable, m_bAudioEnable);

                // A null source returns -1 before anything is bound to it.
                if (m_source.m_live == null)
                    return -1;

                m_source.m_live.BindingLog(m_log);
                m_source.m_live.SetCallback(new deletage_Stream_Callback(Callback_RTP));

                if (m_source.m_live == null)
                    return -1;

                // Base local port for the four outgoing UDP sockets.
                m_AnnounceRtpPort = rtp_port;            // 나의 포트를 지정한다. ( 0 ~ 65535 )

                m_AnnounceUri.Set("rtsp://" + strIP + "/" + strSubPath);

                // stream이 정해졌으니, 새로운 stream parameter가 결정된다.
                ((RtspSource_Live)m_source.m_live).SetDetailInfo(timescale, fps);

                // announce!
                m_status = StreamAnnounceStatus.Announcing;
                // No send thread is created on this path. Data reaches the server only through the
                // callbacks the live source makes to Callback_RTP.
                m_source.m_live.Start();
            }
            catch (System.Exception e)
            {
                // Any failure while reading or starting returns -1, and status may already be
                // Announcing if the failure came after it was set.
                WriteLog(e);
                // err
                return -1;
            }

            return 0;
        }

        public int AddVideoOnLive(
            uint pData,
            int length)
        {
            // After ExitByError or Close the status is no longer Announcing, so frames are refused
            // with -1.
            if (m_status != StreamAnnounceStatus.Announcing)
                return -1;

            // exception
            if (m_InKind != StreamKind.LIVE)
                return -1;


            (m_source.m_live as RtspSource_Live).AddVideoOnLive(pData, length);

            // Send  --> 이벤트에 의해 자동으로 이루어지므로 보내기만 한다.
            return 0;
        }

        /// <summary>
        /// Reads the input with an RtspClient instead of a StreamSource, so no send thread and no
        /// conversion check are involved; the client's callback gives Callback_RTP the description
        /// and RtpPacket objects. A failed Connect or StartPlayer returns false without calling
        /// Close.
        /// </summary>
        public bool OpenInRTSP(string InRtspUrl, int InPort,
            string AnnounceUrl, int OutPort)
        {
            // Set directly to RTSP; CheckConvert is not called on this path.
            m_InKind = StreamKind.RTSP;

            // url parsing
            m_source = new StreamAnnounce.IN_SOURCE();

            m_source.m_rtspclient = new RtspClient();
            // Audio is received only when audio was enabled before this call.
            m_source.m_rtspclient.SerCheckPacketMarker(true);
            m_source.m_rtspclient.Init_ReceiveAudioStream(m_bAudioEnable);
            // Base local port for the four outgoing UDP sockets.
            m_AnnounceRtpPort = OutPort;            // 나의 포트를 지정한다. ( 0 ~ 65535 )

            // rtsp connect 진행
            if (!m_source.m_rtspclient.Connect(InRtspUrl, new deletage_Stream_Callback(Callback_RTP)))
                return false;

            // The announce URI is set only after Connect succeeds, before StartPlayer starts the
            // data flow that leads to the handshake.
            m_AnnounceUri.Set(AnnounceUrl);

            if (!m_source.m_rtspclient.StartPlayer(InPort, 0, false, false, false, "",
                RTSP_Callback_ImageDataKind.NO, false, false))
            {
                return false;       // setup만 해서 스트리밍 한다. play를 하지 않는다.
            }
            // Status turns Announcing only after StartPlayer succeeds. Until then recv_RTP drops
            // packets.
            m_status = StreamAnnounceStatus.Announcing;
            return true;
        }

        // announce 서버의 ip와 port를 알아야 한다.
        public bool StartAnnounceFromRTSP(string InRtspUrl, int InPort, bool OnTCP,
            string AnnounceUrl, int OutPort)
        {
            // Same flow as the TS start, reading an RTSP URL through StreamSource, with OnTCP and
            // InPort passed to Open. If Open fails the method returns false without calling Close,
            // so the StreamSource and the Announcing status stay until the caller closes.
            m_InKind = StreamKind.RTSP;

            // url parsing
            m_source = new StreamAnnounce.IN_SOURCE();

            m_source.m_streamsource = new StreamSource();
            m_source.m_streamsource.SetEnable(m_bVideoEnable, m_bAudioEnable);
            m_source.m_streamsource.BindingLog(m_log);
            m_source.m_streamsource.SetCallback(new deletage_Stream_Callback(Callback_RTP));

            m_AnnounceRtpPort = OutPort;            // 나의 포트를 지정한다. ( 0 ~ 65535 )

            m_AnnounceUri.Set(AnnounceUrl);
            m_status = StreamAnnounceStatus.Announcing;
            CheckConvert();

            // CheckConvert above may have made m_InKind CONVERT; Open still receives RTSP.
            if (!m_source.m_streamsource.Open(InRtspUrl, StreamKind.RTSP, OnTCP, InPort, m_VideoConvertOption, true, true))
            {
                return false;       // setup만 해서 스트리밍 한다. play를 하지 않는다.
            }

            // The send thread runs the handshake once the source's SDP string becomes available.
            m_SendThreadMonitor = new RtspThreadMonitor();
            m_SendThreadMonitor.Create(new System.Threading.Thread(this.ThreadForSendToStreamServer));

            return true;
        }

        public void SetConvertVideo(int width, int height, int bitrate, int keyframe_cycle)
        {
            // Takes effect only for a start method called afterwards, through CheckConvert and the
            // Open argument.
            m_VideoConvertOption = new VideoConvertOption();
            m_VideoConvertOption.Set(width, height, bitrate, keyframe_cycle);
        }
        private void CheckConvert()
        {
            // Only m_InKind changes. One effect is that Callback_RTP skips its RTSP-only RelayInfo
            // block for converted RTSP inputs.
            if (m_VideoConvertOption != null)
            {
                m_InKind = StreamKind.CONVERT;
            }
        }

        // announce 서버의 ip와 port를 알아야 한다.
        public bool StartAnnounceFromWebCamera(
            int deviceindex,
            string AnnounceUrl, int OutPort)
        {
            // Same flow as the file start, except Open gets an empty path and port 0 with the
            // WEBCAMERA kind.
            m_InKind = StreamKind.WEBCAMERA;

            // url parsing
            m_source = new StreamAnnounce.IN_SOURCE();

            m_source.m_streamsource = new StreamSource();
            m_source.m_streamsource.SetEnable(m_bVideoEnable, m_bAudioEnable);
            m_source.m_streamsource.BindingLog(m_log);
            m_source.m_streamsource.SetCallback(new deletage_Stream_Callback(Callback_RTP));

            m_AnnounceRtpPort = OutPort;            // 나의 포트를 지정한다. ( 0 ~ 65535 )

            m_AnnounceUri.Set(AnnounceUrl);
            m_status = StreamAnnounceStatus.Announcing;
            CheckConvert();

            // On failure Close releases the source and leaves status at Exit.
            if (!m_source.m_streamsource.Open("", StreamKind.WEBCAMERA, false, 0, m_VideoConvertOption, true, true))
            {
                Close();
                return false;       // setup만 해서 스트리밍 한다. play를 하지 않는다.
            }

            // The send thread runs the handshake once the camera source reports its SDP.
            m_SendThreadMonitor = new RtspThreadMonitor();
            m_SendThreadMonitor.Create(new System.Threading.Thread(this.ThreadForSendToStreamServer));

            return true;
        }

        public bool StartAnnounceFromFile(
            string filepath,
            string AnnounceUrl, int OutPort)
        {
            // Opens an MP4 file through StreamSource. The send thread then announces its SDP and
            // streams the queued media units.
            m_InKind = StreamKind.MP4FILE;

            // url parsing
            m_source = new StreamAnnounce.IN_SOURCE();

            m_source.m_streamsource = new StreamSource();
            m_source.m_streamsource.SetEnable(m_bVideoEnable, m_bAudioEnable);
            m_source.m_streamsource.BindingLog(m_log);
            m_source.m_streamsource.SetCallback(new deletage_Stream_Callback(Callback_RTP));

            m_AnnounceRtpPort = OutPort;            // 나의 포트를 지정한다. ( 0 ~ 65535 )

            m_AnnounceUri.Set(AnnounceUrl);
            m_status = StreamAnnounceStatus.Announcing;
            CheckConvert();

            // The file path goes to Open as the source location. On failure Close releases the
            // source and leaves status at Exit.
            if (!m_source.m_streamsource.Open(filepath, StreamKind.MP4FILE, false, 0, m_VideoConvertOption, true, true))
            {
                Close();
                return false;
            }

            // source 
            m_SendThreadMonitor = new RtspThreadMonitor();
            // The send thread starts only after the file opened.
            m_SendThreadMonitor.Create(new System.Threading.Thread(this.ThreadForSendToStreamServer));

            return true;
        }

        public void Close()
        {
            try
            {
                // Returning early while Closing stops a nested Close, such as one from an End
                // callback fired during teardown, from running the teardown twice.
                if (m_status == StreamAnnounceStatus.Closing)
                {
                    return;
                }

                WriteLog("[StreamAnnounce][Close] Start");

                // 나에 대한 close는 여러번이 되어서는 안된다. 더구나 close 이면서 death close가 일어나지 않게 한다.
                if (m_status == StreamAnnounceStatus.Exit)
                {
                    // Exit means a full Close has already finished, so nothing is released a
                    // second time.
                    return;
                }

                // Recording stops before the status change, so the recorder is gone before packet
                // flow stops.
                StopRecord();

                // Once status leaves Announcing, recv_RTP stops forwarding, and the End callback
                // sees Closing and does not call Close again.
                m_status = StreamAnnounceStatus.Closing;
                // thread 종료
                if (m_SendThreadMonitor != null)
                {
                    // The send thread goes first so it stops feeding packets before its source and
                    // sockets close.
                    m_SendThreadMonitor.Delete(true);
                    m_SendThreadMonitor = null;
                }

                if (m_ThreadMonitor_ReadMP4File != null)
                {
                    if (m_ThreadMonitor_ReadMP4File.IsActive)
                    {
                        m_ThreadMonitor_ReadMP4File.Delete(true);
                        m_ThreadMonitor_ReadMP4File = null;
                    }
                }

                // Each input that the start method filled is closed, then the holder is dropped.
                if (m_source != null)
                {
                    if (m_source.m_rtspclient != null)
                    {
                        WriteLog("[StreamAnnounce][Close] m_source.m_rtspclient.EndPlayer");
                        m_source.m_rtspclient.EndPlayer(true);
                        m_source.m_rtspclient = null;
                    }
                    if (m_source.m_file != null)
                    {
                        m_source.m_file.Close();
                    }
                    if (m_source.m_live != null)
                    {
                        m_source.m_live.Close();
                    }

                    if (m_source.m_streamsource != null)
                    {
                        m_source.m_streamsource.Close();
                    }
                    m_source = null;
                }

                // The UDP sockets close before TEARDOWN so no more RTP is sent to the ending
                // session.
                if (m_AnnounceRTPVSocket != null)
                {
                    WriteLog("[StreamAnnounce][Close] m_AnnounceRTPVSocket");
                    m_AnnounceRTPVSocket.Close();
                    m_AnnounceRTPVSocket = null;
                }

                if (m_AnnounceRTCPVSocket != null)
                {
                    WriteLog("[StreamAnnounce][Close] m_AnnounceRTCPVSocket");
                    m_AnnounceRTCPVSocket.Close();
                    m_AnnounceRTCPVSocket = null;
                }

                if (m_AnnounceRTPASocket != null)
                {
                    WriteLog("[StreamAnnounce][Close] m_AnnounceRTPASocket");
                    m_AnnounceRTPASocket.Close();
                    m_AnnounceRTPASocket = null;
                }

                if (m_AnnounceRTCPASocket != null)
                {
                    WriteLog("[StreamAnnounce][Close] m_AnnounceRTCPASocket");
                    m_AnnounceRTCPASocket.Close();
                    m_AnnounceRTCPASocket = null;
                }

                // source and socket close
                Request_TearDown();

                // The TEARDOWN just above needs the announce connection, so it runs before that
                // connection closes below. If no connection was ever made, Request_TearDown logs
                // the exception itself and returns false, and Close goes on.
                m_InKind = StreamKind.UNKNOWN;

                // net
                if (m_netForAnnounce != null)
                {
                    // The TCP connection closes last, after TEARDOWN has used it.
                    m_netForAnnounce.Close();
                    m_netForAnnounce = null;
                }

                // A later session has to call SetConvertVideo again to convert.
                m_VideoConvertOption = null;

                WriteLog("Close");
            }
            catch (System.Exception e)
            {
                // An exception anywhere in the teardown is logged, and the lines below still mark
                // Exit and close the base.
                WriteLog(e);
            }

            // Exit is set even after an exception, so later Close calls return early.
            m_status = StreamAnnounceStatus.Exit;
            base.Close();
        }

        #region RTSP
        /// <summary>
        /// Before announcing, any history entry for the same content URL is torn down with that
        /// entry's own URI, session and digest, then removed. The TCP connection is made once and
        /// reused. The header, with CSeq, content type, byte length and optional Authorization, is
        /// sent in one write together with the SDP body. A first 401 sets up digest authentication
        /// and retries once; an OK is recorded in the history.
        /// </summary>
        private bool RequestAnnounce()
        {
            RtspParser parser = new RtspParser();

            try
            {
                // 이미 announce한것이 있는지 조사한다. 발견되면 tear down
                if (m_AnnounceHistory.ContainsKey(m_AnnounceUri.m_ContentUrl))
                {
                    WriteLog("[RequestAnnounce] TearDown Old Announce");

                    AnnounceHistoryNode node = m_AnnounceHistory[m_AnnounceUri.m_ContentUrl] as AnnounceHistoryNode;
                    // The old session is torn down through the node's own data and this object's
                    // log.
                    node.Request_TearDown(m_log);
                    m_AnnounceHistory.Remove(m_AnnounceUri.m_ContentUrl);
                }

                // The connection is opened only once per session. The 401 retry and every later
                // SETUP, RECORD and TEARDOWN reuse it, and a failed connect returns false.
                if (m_netForAnnounce == null)
                {
                    m_netForAnnounce = new ObderelTcpNet();
                    if (!m_netForAnnounce.Connect(m_AnnounceUri.m_ServerIP_Domain, m_AnnounceUri.m_ServerPort))
                    {
                        return false;
                    }
                }

                // send packet
                parser.Method = "ANNOUNCE";

                // ANNOUNCE uses the content sub-URL, while SETUP, RECORD and TEARDOWN use
                // m_RequestUrlWithoutPort.
                parser.MethodTail = string.Format("{0} RTSP/1.0", m_AnnounceUri.m_ContentSubUrl);

                // Authorization
                if (m_bNeedDigest_Auth)
                {
                    // The authorization header is computed for the method name of this request.
                    string authHeaderString = m_DigestAuth.GetHTTPAuthorizationHeader(parser.Method);
                    parser.SetHeadProperty(RtspHeaderProperty.Authorization, authHeaderString);
                }

                // other
                parser.SetHeadProperty(RtspHeaderProperty.CSeq, m_CSeq.ToString());
                parser.SetHeadProperty(RtspHeaderProperty.Content_Type, "application/sdp");

                // Called from the description handler after parsing, so the SDP exists here.
                string sdpStr = m_sdpOfSource.ToString();
                byte[] sdpBytes = Encoding.UTF8.GetBytes(sdpStr);

                // Content-Length counts UTF-8 bytes, not characters; a two-byte character such as
                // "é" adds 2.
                parser.SetHeadProperty(RtspHeaderProperty.Content_Length, sdpBytes.Length.ToString());

                string sendstring = parser.ToString();
                WriteLog(sendstring);

                byte[] headBytes = Encoding.UTF8.GetBytes(sendstring);
                // Header and body are joined into one buffer so a single Write sends the whole
                // request.
                byte[] packet = new byte[sdpBytes.Length + headBytes.Length];
                Buffer.BlockCopy(headBytes, 0, packet, 0, headBytes.Length);
                Buffer.BlockCopy(sdpBytes, 0, packet, headBytes.Length, sdpBytes.Length);
                WriteLog(sdpStr);

                // The Write result is not checked here; a broken connection shows up when the
                // response is read or parsed.
                m_netForAnnounce.Write(packet, 0, packet.Length);

                // recv packet
                string recvstring = m_netForAnnounce.Read(-1);
                WriteLog(recvstring);
                // CSeq advances only after a response is read, so the 401 retry carries the next
                // number.
                ++m_CSeq;

                // parse 해당 비번을 처리한다.
                RtspParser resParser = RtspParser.Parser(recvstring);

                // 
                if (resParser.GetResponseStatus() == RtspResponseStatus.unauthorized)
                {
                    // auth를 요청하면 처리하고, 다시 시작
                    if (!m_bNeedDigest_Auth)
                    {
                        // Runs on the first 401 only. The challenge from WWW-Authenticate is
                        // combined with the stored credentials and the sub-URL, and the flag stops
                        // a second 401 from recursing again.
                        m_DigestAuth = new Digest_Access_Authentication();
                        m_DigestAuth.Init(resParser.m_WWWauthenticate.content,
                            m_AuthorizationID, m_AuthorizationPWD, m_AnnounceUri.m_ContentSubUrl);
                        m_bNeedDigest_Auth = true;

                        // 재 announce 요청
                        return RequestAnnounce();
                    }
                }
                else if (resParser.GetResponseStatus() == RtspResponseStatus.OK)
                {
                    // announce를 성공했으므로, 기억해둔다 --> teardown 할 때에 사용함.
                    AnnounceHistoryNode node = new AnnounceHistoryNode();

                    // m_AnnounceSession is copied here before any SETUP has run. Request_SETUP
                    // puts the session the server gives into this node.
                    node.m_AnnounceSession = m_AnnounceSession;
                    node.m_AnnounceUri = m_AnnounceUri;
                    node.m_digest = m_DigestAuth;
                    // Any earlier entry for this key was removed at the top of this call, so Add
                    // does not meet a duplicate left by an earlier announce.
                    m_AnnounceHistory.Add(m_AnnounceUri.m_ContentUrl, node);
                }

                // Any status other than OK, including a second 401, returns false.
                return resParser.GetResponseStatus() == RtspResponseStatus.OK;

            }
            catch (Exception e)
            {
                // Connection, parse and history errors are logged and reported as false.
                WriteLog(e);
            }

            return false;

        }
        /// <summary>
        /// Sends TEARDOWN with the current session, CSeq and optional Authorization, then drops
        /// this URL from the static history once a response has been read. It returns true only for
        /// an OK response.
        /// </summary>
        private bool Request_TearDown()
        {
            RtspParser parser = new RtspParser();

            try
            {
                // send packet
                parser.Method = "TEARDOWN";
                // TEARDOWN uses m_RequestUrlWithoutPort, like SETUP and RECORD.
                parser.MethodTail = string.Format("{0} RTSP/1.0", m_AnnounceUri.m_RequestUrlWithoutPort);

                // other
                parser.SetHeadProperty(RtspHeaderProperty.CSeq, m_CSeq.ToString());
                // The session is still empty if no SETUP succeeded, and it is sent as it is.
                parser.SetHeadProperty(RtspHeaderProperty.Session, m_AnnounceSession);

                // Authorization : 인증된 핸들을 teardown할때에도 인증을 해야한다.
                if (m_bNeedDigest_Auth)
                {
                    string authHeaderString = m_DigestAuth.GetHTTPAuthorizationHeader(parser.Method);

                    parser.SetHeadProperty(RtspHeaderProperty.Authorization, authHeaderString);
                }

                string sendstring = parser.ToString();
                WriteLog(sendstring);
                // send & recv
                if (!m_netForAnnounce.Write(sendstring))
                    return false;

                // A failed Write returns before this point, which leaves the history entry in
                // place; the next ANNOUNCE to the same URL then tears it down through the node.
                string recvstring = m_netForAnnounce.Read(-1);
                WriteLog(recvstring);

                ++m_CSeq;

                RtspParser resParser = RtspParser.Parser(recvstring);
                // The entry is removed whatever the response status, so a rejected TEARDOWN is not
                // retried from the history.
                if (m_AnnounceHistory.ContainsKey(m_AnnounceUri.m_ContentUrl))
                {
                    m_AnnounceHistory.Remove(m_AnnounceUri.m_ContentUrl);
                }

                return resParser.GetResponseStatus() == RtspResponseStatus.OK;
            }
            catch (Exception e)
            {
                WriteLog(e);
            }

            return false;
        }

        /// <summary>
        /// Sent after all SETUPs, with the session they produced. An OK lets Callback_RTP open the
        /// UDP sockets and start forwarding.
        /// </summary>
        private bool Request_RECORD()
        {
            RtspParser parser = new RtspParser();

            try
            {
                // send data
                parser.Method = "RECORD";
                // The request line uses m_RequestUrlWithoutPort with the session from SETUP.
                parser.MethodTail = string.Format("{0} RTSP/1.0", m_AnnounceUri.m_RequestUrlWithoutPort);

                // other
                parser.SetHeadProperty(RtspHeaderProperty.CSeq, m_CSeq.ToString());
                parser.SetHeadProperty(RtspHeaderProperty.Session, m_AnnounceSession);

                // Authorization
                if (m_bNeedDigest_Auth)
                {
                    string authHeaderString = m_DigestAuth.GetHTTPAuthorizationHeader(parser.Method);

                    parser.SetHeadProperty(RtspHeaderProperty.Authorization, authHeaderString);
                }

                // send & recv
                string sendstring = parser.ToString();
                WriteLog(sendstring);

                if (!m_netForAnnounce.Write(sendstring))
                    return false;

                string recvstring = m_netForAnnounce.Read(-1);
                WriteLog(recvstring);
                // CSeq advances only after the reply is read, keeping numbering in step with the
                // replies.
                ++m_CSeq;

                RtspParser resParser = RtspParser.Parser(recvstring);

                return resParser.GetResponseStatus() == RtspResponseStatus.OK;
            }
            catch (Exception e)
            {
                WriteLog(e);
            }

            return false;
        }

        /// <summary>
        /// Builds SETUP for one track from the SDP control attribute and its client port pair. On
        /// OK it stores the session, copies it into the history node, and parses the server port
        /// pair and the hexadecimal SSRC. It returns true only for OK.
        /// </summary>
        private bool Request_SETUP(RtspTrackKind track)
        {
            RtspParser parser = new RtspParser();

            try
            {
                string control = "";
                string client_port = "";
                // track id를 가져온다.

                if (track == RtspTrackKind.video)
                {
                    // Returns false when the SDP has no such track; Callback_RTP checks the track
                    // first, so this is only a guard.
                    if (m_sdpOfSource.m_video == null)
                        return false;

                    control = m_sdpOfSource.m_video.GetAttributes("control");
                    // Video uses the base pair, so a base of 5000 gives "5000-5001".
                    client_port = string.Format("{0}-{1}", m_AnnounceRtpPort, m_AnnounceRtpPort + 1);
                }
                else if (track == RtspTrackKind.audio)
                {
                    if (m_sdpOfSource.m_audio == null)
                        return false;
                    control = m_sdpOfSource.m_audio.GetAttributes("control");
                    // Audio uses the next pair, so a base of 5000 gives "5002-5003".
                    client_port = string.Format("{0}-{1}", m_AnnounceRtpPort + 2, m_AnnounceRtpPort + 3);
                }
                // send packet
                parser.Method = "SETUP";
                // content 에 control 을 부속으로 붙인다.
                parser.MethodTail = string.Format("{0}/{1} RTSP/1.0", m_AnnounceUri.m_RequestUrlWithoutPort, control);

                // other
                parser.SetHeadProperty(RtspHeaderProperty.CSeq, m_CSeq.ToString());
                // Only the first SETUP goes without a Session header; the second joins the session
                // the first created.
                if (m_AnnounceSession.Length > 0)
                        parser.SetHeadProperty(RtspHeaderProperty.Session, m_AnnounceSession);

                // Transport
                string PackTransport = string.Format("RTP/AVP;unicast;client_port={0};mode=record", client_port);
                // Mode record tells the server that this client will send RTP to it, for example
                // "RTP/AVP;unicast;client_port=5000-5001;mode=record".
                parser.SetHeadProperty(RtspHeaderProperty.Transport, PackTransport);

                // Authorization
                if (m_bNeedDigest_Auth)
                {
                    string authHeaderString = m_DigestAuth.GetHTTPAuthorizationHeader(parser.Method);

                    parser.SetHeadProperty(RtspHeaderProperty.Authorization, authHeaderString);
                }


                // send
                string sendstring = parser.ToString();
                WriteLog(sendstring);

                if (!m_netForAnnounce.Write(sendstring))
                    return false;

                // recv
                string recvstring = m_netForAnnounce.Read(-1);
                WriteLog(recvstring);
                // CSeq advances after the reply, as with every request on this connection.
                ++m_CSeq;

                RtspParser resParser = RtspParser.Parser(recvstring);

                // ssrc를 받은 것으로 SourceState객체를 생성한다. 
                // UDP 패킷이 오기 시작하면 , SN == 0 이되어 RTP Packet은 sync 를 갖게 된다.
                uint ssrc = 0;
                RtspTrack track_state = new RtspTrack();       // 받기만 하므로,

                if (resParser.GetResponseStatus() == RtspResponseStatus.OK)
                {
                    m_AnnounceSession = resParser.GetHeadProperty(RtspHeaderProperty.Session);
                    // The Hashtable indexer returns null for a missing key, so a SETUP with no
                    // recorded ANNOUNCE node only skips the copy.
                    AnnounceHistoryNode node = m_AnnounceHistory[m_AnnounceUri.m_ContentUrl] as AnnounceHistoryNode;
                    if (node != null) node.m_AnnounceSession = m_AnnounceSession;
                    
                    // "6970-6971" splits into "6970" and "6971". A server_port with no dash leaves
                    // only one element, so datas[1] throws, which is caught and returns false.
                    string[] datas = resParser.Transport.server_port.Split(new char[] { '-' });
                    if (track == RtspTrackKind.video)
                    {
                        m_AnnounceServerRtpVPort = Convert.ToInt32(datas[0]);
                        m_AnnounceServerRtcpVPort = Convert.ToInt32(datas[1]);
                    }
                    else if (track == RtspTrackKind.audio)
                    {
                        m_AnnounceServerRtpAPort = Convert.ToInt32(datas[0]);
                        m_AnnounceServerRtcpAPort = Convert.ToInt32(datas[1]);
                    }

                    if (resParser.Transport.ssrc.Length > 0)
                    {
                        // Parses hexadecimal, so "1A2B3C4D" becomes 439041101.
                        ssrc = Convert.ToUInt32(resParser.Transport.ssrc, 16);  // 16진수 값. 앞에 0x는 붙지 않는다. 
                    }
                }
                track_state.SetSSRCOnServerSide(ssrc);      // 레포트를 보낼때에 필요한값

                // 최종결과 내 ssrc는 출력용 맴버변수에 저장한다.
                if (track == RtspTrackKind.video)
                {
                    // The track's SSRC is overwritten on every call, with 0 when the response was
                    // not OK.
                    m_AnnounceVideoSSRC = ssrc;
                }
                else
                {
                    m_AnnounceAudioSSRC = ssrc;
                }
                return resParser.GetResponseStatus() == RtspResponseStatus.OK;
            }
            catch (Exception e)
            {
                WriteLog(e);
            }

            return false;
        }
        #endregion

        /// <summary>
        /// Only sets the status and logs it; threads, sources and sockets stay open until Close.
        /// Because status leaves Announcing, recv_RTP stops forwarding and AddVideoOnLive refuses
        /// input.
        /// </summary>
        private void ExitByError(StreamAnnounceStatus err)
        {
            m_status = err;
            WriteLog("[ExitByError]" + err.ToString());
        }
        /// <summary>
        /// Runs in two phases while the monitor allows. First it polls the source's SDP string
        /// every 100 ms and, once it is non-empty, calls the description handler on this thread,
        /// which runs the whole RTSP handshake here. After that it dequeues media units, splits
        /// H264 or AAC into RTP packets, stamps sequence number, timestamp, SSRC and marker, and
        /// passes each packet to Callback_RTP as recv_RTP. It is started only by the
        /// StreamSource-based start methods.
        /// </summary>
        private void ThreadForSendToStreamServer()
        {
            try
            {
                // Payload size limit passed to the packetizers for every media unit.
                int MTU = 1400;
                int video_seq = 0;
                int audio_seq = 0;
                StreamMediaUnit mediaUnit = null;

                List<DataBuffer> packetList = null;
               
                string sdpstr = "";
                
                WriteLog("[ThreadForSendToStreamServer] Start");

                while (m_SendThreadMonitor.IsContinue)
                {
                    mediaUnit = null;

                    // The SDP is fetched only until it is first non-empty. If the handshake then
                    // fails, the loop still drains the queue, but recv_RTP drops the packets
                    // because status is no longer Announcing.
                    if (sdpstr.Length == 0)
                    {
                        sdpstr = m_source.m_streamsource.SDP_string;
                        if (sdpstr.Length > 0)
                            Callback_RTP(RTSP_Callback_Status.RTSP_DESCRIPTION, sdpstr, null);
                        else
                        {
                            System.Threading.Thread.Sleep(100);
                        }
                    }
                    else if (m_queueForMediaUnit.Count > 0)
                    {
                        // The lock matches the one in the MediaUnit callback that enqueues.
                        lock (m_queueForMediaUnit.SyncRoot)
                        {
                            mediaUnit = (StreamMediaUnit)m_queueForMediaUnit.Dequeue();
                        }

                        packetList = null;

                        try
                        {
                            if (mediaUnit.track.Codec == CodecKind.H264)
                            {
                                // 96 for H264 and 97 for AAC are dynamic RTP payload type numbers.
                                packetList = RtpPacket.CreateStream(mediaUnit.MediaData, mediaUnit.MediaData.Length, MTU, 96);
                            }
                            else if (mediaUnit.track.Codec == CodecKind.AAC)
                            {
                                // With audio disabled, AAC units are dequeued and dropped before
                                // packetizing.
                                if (m_bAudioEnable == false)    // audio가 불필요하면 중단 한다.
                                    continue;

                                packetList = RtpPacket.CreateStreamOnAAC(mediaUnit.MediaData, mediaUnit.MediaData.Length, MTU, 97);
                            }
                        }
                        catch (System.Exception e)
                        {
                            WriteLog(e);
                            // A packetizing failure drops that one unit and the loop continues.
                            packetList = null;
                        }

                        if (packetList != null)
                        {
                            for (int i = 0; i < packetList.Count; i++)
                            {
                                DataBuffer rtpPacket = packetList[i];
                                RtspTrackKind kind = RtspTrackKind.video;

                                if (mediaUnit.track.Codec == CodecKind.H264)
                                {
                                    // Video and audio keep separate sequence counters, and the
                                    // ushort cast wraps them, so 65536 becomes 0 and 65537 becomes
                                    // 1.
                                    RtpPacket.SetHead_Seq(ref rtpPacket.buffer, (ushort)video_seq);
                                    ++video_seq;

                                    // Every fragment of one H264 unit carries the same timestamp,
                                    // taken from the unit's RenderTime.
                                    RtpPacket.SetHead_Timestamp(ref rtpPacket.buffer, (uint)mediaUnit.RenderTime);
                                }
                                else if (mediaUnit.track.Codec == CodecKind.AAC)
                                {
                                    if (m_bAudioEnable == false)    // audio가 불필요하면 중단 한다.
                                        continue;

                                    RtpPacket.SetHead_Seq(ref rtpPacket.buffer, (ushort)audio_seq);
                                    ++audio_seq;
                                    kind = RtspTrackKind.audio;

                                    // Packet i of an AAC unit gets RenderTime plus i*1024, so a
                                    // RenderTime of 48000 gives 48000, 49024 and 50048 for three
                                    // packets.
                                    RtpPacket.SetHead_Timestamp(ref rtpPacket.buffer, (uint)mediaUnit.RenderTime + (uint)i * 1024);
                                }

                                // The SSRC comes from the source track's StreamTrackID, not from
                                // the value the server returned in SETUP.
                                RtpPacket.SetHead_SSRC(ref rtpPacket.buffer, mediaUnit.track.StreamTrackID);
                                if (i + 1 == packetList.Count)
                                {
                                    // Only the last packet of a unit gets the marker bit.
                                    RtpPacket.SetHead_Marker(ref rtpPacket.buffer, true);
                                }
                                // The callback runs synchronously on this thread and queues the
                                // packet on the matching UDP socket.
                                Callback_RTP(RTSP_Callback_Status.recv_RTP, rtpPacket, kind);
                            }
                            packetList.Clear();
                        }
                    }
                    else
                    {
                        // Raising the timer resolution to 5 ms around the 10 ms idle sleep keeps
                        // the sleep close to its nominal length; every Begin is paired with an
                        // End.
                        UtilWINAPI.timeBeginPeriod(5);
                        System.Threading.Thread.Sleep(10);
                        UtilWINAPI.timeEndPeriod(5);
                    }
                }
            }
            catch (System.Exception e)
            {
                WriteLog(e);
            }
            WriteLog("[ThreadForSendToStreamServer] END");

            // Units still queued when the loop ends are discarded.
            m_queueForMediaUnit.Clear();
            m_SendThreadMonitor.ThreadExit();
        }
        
        /// <summary>
        /// Dispatches source events. The description starts the handshake and the sockets,
        /// MediaUnit feeds the send queue, recv_RTP forwards and records packets, End closes this
        /// object, and the remaining events are ignored. It is called from the source's threads and
        /// from the send thread, and any exception is logged here instead of reaching the caller.
        /// </summary>
        private void Callback_RTP(RTSP_Callback_Status status, object param1, object param2)
        {
            try
            {
                RelayInfo info;

                // announce method의 select 에서 발생하는 callback을 처리한다.
                switch (status)
                {
                    case RTSP_Callback_Status.RTSP_DESCRIPTION:
                        {
                            // An existing SDP object is reused and parsed again if another
                            // description arrives.
                            if (m_sdpOfSource == null) m_sdpOfSource = new SDP();
                            m_sdpOfSource.Parse((string)param1);
                            // These description fields are replaced before the SDP is sent in
                            // ANNOUNCE; the connection address becomes the announce server's host.
                            m_sdpOfSource.m_discription.m_SessionName = "ObderelAnnounce";
                            m_sdpOfSource.m_discription.m_TimeRange = new NptTimeRange("npt=now-");
                            m_sdpOfSource.m_discription.m_ConnectionData.m_address = m_AnnounceUri.m_ServerIP_Domain;
                            m_sdpOfSource.m_discription.m_Origin.m_address = "127.0.0.0";

                            // Removing the audio track here keeps it out of the ANNOUNCE body,
                            // skips its SETUP and sockets, and makes recv_RTP drop audio packets
                            // because no audio socket exists.
                            if (m_bAudioEnable == false)
                                m_sdpOfSource.m_audio = null;
                            // icecast에 announce

                            if (!RequestAnnounce())
                            {
                                // Each failed step sets an error status and stops the sequence; no
                                // socket has been opened yet at that point.
                                ExitByError(StreamAnnounceStatus.Error_Fail_RequestAnnounce);
                                return;
                            }

                            // 모든 스트림에 대하여 setup을 해준다.
                            if (m_sdpOfSource.m_video != null)
                            {
                                // Video is set up before audio, so the audio SETUP carries the
                                // session the video SETUP created. With no video track the audio
                                // SETUP creates the session.
                                if (!Request_SETUP(RtspTrackKind.video))
                                {
                                    ExitByError(StreamAnnounceStatus.Error_Fail_RequestSetup);
                                    return;
                                }
                            }
                            if (m_sdpOfSource.m_audio != null && m_bAudioEnable)
                            {
                                if (!Request_SETUP(RtspTrackKind.audio))
                                {
                                    ExitByError(StreamAnnounceStatus.Error_Fail_RequestSetup);
                                    return;
                                }
                            }

                            // record
                            if (!Request_RECORD())
                            {
                                // RECORD runs only after every present track is set up.
                                ExitByError(StreamAnnounceStatus.Error_Fail_RequestRecord);
                                return;
                            }

                            // announce 모든 설정이 완료 되었으면,  RelayInfo 준비 등 시작 준비 
                            if (m_sdpOfSource.m_video != null)
                            {
                                // Sockets open only after RECORD succeeds. Each binds its local
                                // port (base to base+3) and targets the server port that SETUP
                                // returned for that track.
                                m_AnnounceRTPVSocket = new UDP();
                                WriteLog(string.Format("Port : RtpSrcPort={0},RtpDesPort={1}",
                                    m_AnnounceRtpPort, m_AnnounceServerRtpVPort));
                                m_AnnounceRTPVSocket.BindingLog(m_log);
                                m_AnnounceRTPVSocket.Open(m_AnnounceUri.m_ServerIP_Domain, m_AnnounceServerRtpVPort, null, m_AnnounceRtpPort, null);

                                m_AnnounceRTCPVSocket = new UDP();
                                m_AnnounceRTCPVSocket.BindingLog(m_log);
                                m_AnnounceRTCPVSocket.Open(m_AnnounceUri.m_ServerIP_Domain, m_AnnounceServerRtcpVPort, null, m_AnnounceRtpPort + 1, null);
                            }

                            if (m_sdpOfSource.m_audio != null)
                            {
                                m_AnnounceRTPASocket = new UDP();
                                WriteLog(string.Format("Port : RtpSrcPort={0},RtpDesPort={1}",
                                    m_AnnounceRtpPort + 2, m_AnnounceServerRtpAPort));
                                m_AnnounceRTPASocket.BindingLog(m_log);
                                m_AnnounceRTPASocket.Open(m_AnnounceUri.m_ServerIP_Domain, m_AnnounceServerRtpAPort, null, m_AnnounceRtpPort + 2, null);

                                m_AnnounceRTCPASocket = new UDP();
                                m_AnnounceRTCPASocket.BindingLog(m_log);
                                m_AnnounceRTCPASocket.Open(m_AnnounceUri.m_ServerIP_Domain, m_AnnounceServerRtcpAPort, null, m_AnnounceRtpPort + 3, null);
                            }

                            // This RelayInfo is built only for an RTSP input kind and is kept in a
                            // local variable.
                            if (m_InKind == StreamKind.RTSP)
                            {
                                info = new RelayInfo();
                                info.m_A_rtcp = m_AnnounceRTCPASocket;
                                info.m_A_rtp = m_AnnounceRTPASocket;
                                info.m_V_rtcp = m_AnnounceRTCPVSocket;
                                info.m_V_rtp = m_AnnounceRTPVSocket;
                            }
                            break;
                        }
                    // Units from a StreamSource are queued for the send thread, which does the
                    // packetizing.
                    case RTSP_Callback_Status.MediaUnit:
                        {
                            // queue 에 들어간다.
                            if (m_queueForMediaUnit != null)
                            {
                                lock (m_queueForMediaUnit.SyncRoot)
                                {
                                    m_queueForMediaUnit.Enqueue(param1);
                                }
                            }
                            break;
                        }
                    case RTSP_Callback_Status.recv_RTP:
                        {
                            // Packets arriving before the handshake completes or after an error or
                            // Close are dropped.
                            if (m_status == StreamAnnounceStatus.Announcing)
                            {
                                // announce 소켓으로 전송한다.
                                Type t = param1.GetType();

                                // RtpPacket objects come from the RtspClient path and their
                                // m_packetstream is sent; DataBuffer objects come from the send
                                // thread. The type check against DataBuffer is an exact match, so
                                // subclasses are not forwarded.
                                if (param1 is RtpPacket)
                                {
                                    RtpPacket rtpPacket = (RtpPacket)param1;

                                    // param2 picks the track; a null param2 sends nothing.
                                    if (param2 != null && (RtspTrackKind)param2 == RtspTrackKind.video)
                                    {
                                        m_AnnounceRTPVSocket.Append_SendPacket(rtpPacket.m_packetstream);
                                    }
                                    else if (param2 != null && (RtspTrackKind)param2 == RtspTrackKind.audio)
                                    {
                                        // The audio socket is null when audio was disabled or
                                        // absent, so audio packets are dropped then.
                                        if (m_AnnounceRTPASocket != null)
                                            m_AnnounceRTPASocket.Append_SendPacket(rtpPacket.m_packetstream);
                                    }
                                }
                                else if (t == typeof(DataBuffer))
                                {
                                    if (param2 != null && (RtspTrackKind)param2 == RtspTrackKind.video)
                                    {
                                        m_AnnounceRTPVSocket.Append_SendPacket((DataBuffer)param1);
                                    }
                                    else if (param2 != null && (RtspTrackKind)param2 == RtspTrackKind.audio)
                                    {
                                        if (m_AnnounceRTPASocket != null)
                                            m_AnnounceRTPASocket.Append_SendPacket((DataBuffer)param1);
                                    }
                                }

                                // 레코드 객체가 생성되어 있다는 것은 저장하기 위함이다.
                                if (m_sdpOfSource != null)
                                {
                                    // Only packets forwarded while Announcing are recorded. A
                                    // recorder created before the SDP existed is started here with
                                    // the SDP on its first packet.
                                    if (m_record != null)
                                    {
                                        if (m_record.IsRecording)
                                        {

                                        }
                                        else
                                        {
                                            // sdp의 정보는 계속 필요하므로, 별도로 보존하여 놓는다.
                                            m_record.Start(m_sdpOfSource);
                                        }

                                        if (param1 is RtpPacket)
                                        {
                                            RtpPacket rtpPacket = (RtpPacket)param1;
                                            m_record.AppendRtpPacket(rtpPacket);
                                        }
                                        else if (t == typeof(DataBuffer))
                                        {
                                            m_record.AppendRtpPacket((DataBuffer)param1);
                                        }
                                    }
                                }
                            }

                            break;

                        }
                    case RTSP_Callback_Status.recv_RTCP:
                        {
                            // RTCP from the source is not forwarded.
                            if (m_status == StreamAnnounceStatus.Announcing)
                            {

                            }
                            break;
                        }
                    case RTSP_Callback_Status.End:
                        {
                            // An End from the source closes this object unless a Close is already
                            // running; Close also returns early once Exit is reached.
                            if (m_status != StreamAnnounceStatus.Closing)
                            {
                                Close();
                            }
                            break;
                        }
                    // These events need no handling here.
                    case RTSP_Callback_Status.send_RTP:
                    case RTSP_Callback_Status.recv_RTSP_OPTIONS:
                        break;
                }
            }
            catch (System.Exception e)
            {
                // Exceptions are logged so they do not reach the source's or send thread's loop.
                WriteLog(e);
            }
        }
    }
}
