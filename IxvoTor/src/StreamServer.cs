/*
 * Serves RTSP and HTTP streaming from one TCP port. A listener thread accepts connections and
 * gives each one its own thread, which reads requests in a loop and sends each to a handler by
 * protocol and method. RTSP requests are answered locally from movie files, a webcam or a stream
 * that another connection announced. When relay mode is on, they are instead rewritten and
 * forwarded to a real server, and a relay thread receives its RTP/RTCP. HTTP requests get HLS
 * playlists and MPEG-TS segments, cut from files or made by live converters kept in a table, while
 * a second thread closes finished RTSP sessions and idle converters every three seconds; Start
 * must run first, and Close stops both threads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using LanveNia;
using SolsaFen;
using System.IO;
using System.Xml.Serialization;
using System.Net;
using System.Web;
using System.Windows.Forms;

namespace IxvoTor
{
    /// <summary>
    /// Shared state across all connection threads: m_ClientTable holds open connections and is used
    /// to find announced streams, m_TsStreamHash holds live converters by id, and m_relay is one
    /// relay setup used by every connection.
    /// </summary>
    public class StreamServer : ObderelParentObj
    {
        /// <summary>
        /// Movie root, domain and port. Start fills it, and the listener compares RtspPort with its
        /// bound port on every pass, so a changed port makes it rebind.
        /// </summary>
        private StreamServerOption m_option = new StreamServerOption();
        /// <summary>
        /// Open connections keyed by their Guid. Each connection thread adds itself when it starts
        /// and removes itself in its finally block, and FindAnnounce scans the table under the same
        /// SyncRoot lock.
        /// </summary>
        private Hashtable m_ClientTable = new Hashtable();
        /// <summary>
        /// Receives relay_RTCP reports from ThreadForRelay. When it is null, RTCP arriving at the
        /// relay is still read off the sockets but not reported.
        /// </summary>
        private deletage_Stream_Callback m_rtp_callback = null;
        private RtspSource m_camera_source;

        /// <summary>
        /// Commas inside a 'path' query value travel as this token, and DESCRIBE and SETUP turn it
        /// back into ',' before using the path.
        /// </summary>
        public static String stcObderelReplaceCommaForRTSP = "obderelReplaceComma";
        /// <summary>
        /// Sent as the Public header in OPTIONS replies and local TEARDOWN replies.
        /// </summary>
        private String Methods = "DESCRIBE, SETUP, TEARDOWN, OPTIONS, PLAY, PAUSE, ANNOUNCE, RECORD";
        private bool m_bSaveRTSPPacket = true;
        /// <summary>
        /// Base UDP port that announced streams are received on. The video track uses this port and
        /// the next one, and the audio track uses the pair two above, so 8100-8101 and 8102-8103
        /// with the default.
        /// </summary>
        private int m_AnnounceStartUDPPort = 8100;
        /// <summary>
        /// Live FileConverter objects keyed by Guid. The HTTP playlist handler adds them, and
        /// ThreadForCheckSession closes any that nobody has read from for over 20000.
        /// </summary>
        private Hashtable m_TsStreamHash = new Hashtable();
        /// <summary>
        /// Program folder with trailing slashes removed, set by Start; the log path appends its own
        /// separator.
        /// </summary>
        public static string ProgramPath = "";

        // seeking 가능여부 : 아이폰의 경우 현재 시간까지만 스트리밍이 가능했으나, pc 가상서버 이후 seek 범위를 늘릴수 있었음
        //                     만약, 전체 구간을 seek이 가능하지 않다면, false로 해야한다.
        public static bool bPossibleSeekingLive = true; 

        // 아이폰의 버퍼 스트림 시간(초)
        public static int iIphoneBufferTimeOnSec = 3;

        // 라이브 웹캠 또는 변환시 컨버팅 크리를 정능할수 있다
        public static int LiveConvertWidth = 400;
        public static int LiveConvertHeight = 240;
        /// <summary>
        /// Kilobits per second; the live-convert path multiplies it by 1000 before handing bits per
        /// second to FileConverter.Open, together with the width and height above.
        /// </summary>
        public static int LIveConvertBitrate = 500; // kbit

        /// <summary>
        /// Passed to every File_MP4.PossibelPlayOnSmartPhone check and to FileConverter.Open.
        /// </summary>
        public static bool UseSMI = true;

        /// <summary>
        /// Settings supplied by Start. Domain can change later through SetDomain, and it is written
        /// into SETUP source fields and PLAY RTP-Info URLs.
        /// </summary>
        public class StreamServerOption
        {
            public String MoviePath = "";
            public String Domain = "";
            public int RtspPort = 543;
        }

        /// <summary>
        /// Bound by ThreadForRtstListen and recreated whenever RtspPort differs from its local
        /// port; Close hands it to the monitor and clears it.
        /// </summary>
        TcpListener m_listen = null;
        /// <summary>
        /// Monitor of the accept loop. ThreadForRelay also runs only while this field is non-null,
        /// so Close ends that loop too.
        /// </summary>
        ThreadMonitor m_monitor_listen = null;
        ThreadMonitor m_monitor_check = null;


        /// <summary>
        /// Changes the host name used in replies without a restart; it takes effect on the next
        /// SETUP or PLAY.
        /// </summary>
        public void SetDomain(String domain)
        {
            m_option.Domain = domain;
        }

        /// <summary>
        /// Whether a file a request names lies in the movie folder. An empty movie folder maps the
        /// request paths from the disk's root, so it keeps every path.
        /// </summary>
        bool IsUnderMoviePath(String path)
        {
            if (m_option.MoviePath.Length == 0) return true;
            // Both paths get their backslashes turned into the platform separator first, so a
            // request path written with either separator compares against the root.
            return ObderelMiniWebServer.IsPathUnderFolder(path.Replace('\\', Path.DirectorySeparatorChar), m_option.MoviePath.Replace('\\', Path.DirectorySeparatorChar));
        }
        /// <summary>
        /// Stores the settings, optionally recreates the log, and starts the accept and cleanup
        /// threads. It returns false only when one of these steps throws, after logging the
        /// exception. Relay settings come separately from SetRelay.
        /// </summary>
        public bool Start(String MovieRootPath, String Domain, int RtspPort, deletage_Stream_Callback callback, bool bLogAutoCreate) 
        {
            try
            {
                m_option.MoviePath = MovieRootPath;
                m_option.Domain = Domain;
                m_option.RtspPort = RtspPort;
                m_rtp_callback = callback;


                // Trimmed so that the log name below adds exactly one separator.
                StreamServer.ProgramPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');

                if (bLogAutoCreate == true)
                {
                    String strLogPath = ProgramPath + "\\server.log";
                    // 동일한 log 파일이 존재하면 삭제, 실패해도 걍 넘김
                    try
                    {
                        // An old log is deleted so each run starts a new file; a failed delete is
                        // ignored and startup goes on.
                        if (File.Exists(strLogPath)) File.Delete(strLogPath);
                    }
                    catch (Exception){}
                    SetLogPath(strLogPath);
                }

                WriteLog("RTST Server Start");
                m_monitor_listen = new ThreadMonitor();
                // Connections can only arrive once the listen thread runs; the check thread then
                // cleans up the sessions and converters they leave behind.
                m_monitor_listen.Create(new System.Threading.Thread(ThreadForRtstListen));

                m_monitor_check = new ThreadMonitor();
                m_monitor_check.Create( new System.Threading.Thread(ThreadForCheckSession));
              }
            catch(Exception ex)
            {
                WriteLog(ex);
                return false;
            }
            return true;
        }



        /// <summary>
        /// Per-connection state. m_session is the session id this connection was given in SETUP,
        /// and PLAY, PAUSE and TEARDOWN compare the request's Session header with it. m_sdp,
        /// m_AnnounceClient and m_AnnouncePath are set only by ANNOUNCE, and they mark the
        /// connection as a publisher that FindAnnounce can return.
        /// </summary>
        class RtspAcceptClient
        {
            public ObderelTcpNet m_net = new ObderelTcpNet();
            public Guid m_keyid = Guid.NewGuid();
            public String m_session = "";
            public SDP m_sdp = null;
            public RtspClient m_AnnounceClient = null;
            public String m_AnnouncePath = "";
        }

        /// <summary>
        /// Relay configuration shared by every connection: one real server, one player address and
        /// one set of ports. SetRelay and the relayed SETUP fill it in.
        /// </summary>
        class RelayInfo
        {
            public bool ActiveRelay = false;
            public String RealServerIP = "";
            public int RealServerPort = 554;
            public String m_ClientIP = "";
            public ObderelTcpNet m_net = null;
            /// <summary>
            /// m_RelayPortForServer is where the real server is asked to send (the client_port of
            /// the forwarded SETUP). m_RelayPortForClient is what the player is told the
            /// server_port is. m_ClientPort and m_ServerPort hold the two far ends.
            /// </summary>
            public RtpPortPair m_RelayPortForClient = new RtpPortPair();
            public RtpPortPair m_RelayPortForServer = new RtpPortPair();
            public RtpPortPair m_ClientPort = new RtpPortPair();
            public RtpPortPair m_ServerPort = new RtpPortPair();
            public Thread m_thread = null;
        }

        private RelayInfo m_relay = new RelayInfo();

        /// <summary>
        /// Serves one connection until it closes, sends TEARDOWN or fails. An empty read sleeps 100
        /// ms and tries again. An HTTP request gets one reply and then the connection closes; an
        /// RTSP request goes to the Response_ handler for its method. Any exception ends the loop,
        /// and the finally block drops the connection from m_ClientTable and ends its announce
        /// receiver, so other connections stop finding a publisher that has gone.
        /// </summary>
        void ThreadForAcceptClient(object clientsocket)
        {
            RtspAcceptClient client = (RtspAcceptClient)clientsocket;

            try
            {
                WriteLog("Start RTSP Session");

                // 클라이언트 리스트에 등록
                lock (m_ClientTable.SyncRoot)
                {
                    // Registered before the first request, so FindAnnounce can see a publisher as
                    // soon as its ANNOUNCE has been handled.
                    m_ClientTable.Add(client.m_keyid, client);
                }

                bool bSpecialRequest = false;
                
                while (true)
                {
                    // rtsp 요청 처리
                    string strRequest = "";
                    if (bSpecialRequest == true)
                    {
                        // After a POST, every read returns raw bytes, which are decoded from
                        // base64 into the request text.
                        byte[] arrRequest = client.m_net.Read();
                        strRequest = ConvertQuickTimeRequest(arrRequest);
                    }
                    else
                        strRequest = client.m_net.Read(-1);

                    if (strRequest == "")
                    {
                        Thread.Sleep(100);
                        continue;
                    }

                    WriteLog(strRequest);

                    RtspParser requestParser = RtspParser.Parser(strRequest);

                    if (requestParser.m_protocal == RtspParser.enumProtocal.HTTP)
                    {
                        // An HTTP request is served once and the connection is closed right after,
                        // so each playlist or segment fetch uses a new connection.
                        Response_HTTP(client, requestParser);
                        client.m_net.Close();
                        break;
                    }
                    else if (requestParser.m_protocal == RtspParser.enumProtocal.RTSP)
                    {
                        // In relay mode the connection to the real server is opened on the first
                        // RTSP request and then shared by all connections through m_relay.
                        if (m_relay.ActiveRelay == true)
                        {
                            if (m_relay.m_net == null)
                            {
                                m_relay.m_net = new ObderelTcpNet();
                                m_relay.m_net.Connect(m_relay.RealServerIP, m_relay.RealServerPort);
                            }
                        }

                        if (requestParser.Method == "GET")
                        {
                            // Answered with the RTSP-over-HTTP tunnel content type, or passed to
                            // the real server in relay mode.
                            Response_GET(client, requestParser);
                        }
                        else if (requestParser.Method == "OPTIONS")
                        {
                            Response_OPTIONS(client, requestParser);
                        }
                        else if (requestParser.Method == "DESCRIBE")
                        {
                            Response_DESCRIBE(client, requestParser);
                        }
                        else if (requestParser.Method == "SETUP")
                        {
                            Response_SETUP(client, requestParser);
                        }
                        else if (requestParser.Method == "PLAY")
                        {
                            Response_PLAY(client, requestParser);
                        }
                        else if (requestParser.Method == "PAUSE")
                        {
                            Response_Pause(client, requestParser);
                        }
                        else if (requestParser.Method == "ANNOUNCE")
                        {
                            Response_ANNOUNCE(client, requestParser);
                        }
                        else if (requestParser.Method == "RECORD")
                        {
                            Response_RECORD(client, requestParser);
                        }
                        else if (requestParser.Method == "TEARDOWN")
                        {
                            // TEARDOWN is the only RTSP method that leaves the loop; the finally
                            // block then unregisters the connection.
                            Response_TEARDOWN(client, requestParser);
                            break;
                        }
                        else if (requestParser.Method == "POST")
                        {
                            // No reply is sent; from here on every read on this connection is
                            // treated as a base64-encoded request.
                            bSpecialRequest = true;
                        }
                        else
                        {
                            // Any other method is written to the real server in relay mode and the
                            // reply is read there; outside relay mode such a request gets no
                            // answer.
                            if (m_relay.ActiveRelay == true)
                            {
                                m_relay.m_net.Write(strRequest);
                                String strResponse = m_relay.m_net.Read(-1);
                            }
                        }
                    }
                }
                
            }
            catch (Exception ex)
            {
                WriteLog(ex);
            }
            finally
            {
                lock (m_ClientTable.SyncRoot)
                {
                    m_ClientTable.Remove(client.m_keyid);
                }
                // Ends the receiver that ANNOUNCE created, so a closed publisher stops taking in
                // data.
                if (client.m_AnnounceClient != null)
                    client.m_AnnounceClient.EndPlayer(false);
            }

            WriteLog("End RTSP Session");

            client = null;
        }


        /// <summary>
        /// Sets the real server and lays out four consecutive relay ports from RelayRTPPort. For
        /// 6000, the real server is asked to send RTP to 6000 and RTCP to 6001, and the player is
        /// told the server ports are 6002-6003. Turning relay on takes effect on the next RTSP
        /// request, which opens the connection.
        /// </summary>
        public void SetRelay(bool bactive, string serverip, int serverport, int RelayRTPPort)
        {
            m_relay.ActiveRelay = bactive;
            m_relay.RealServerIP = serverip;
            m_relay.RealServerPort = serverport;
            m_relay.m_RelayPortForServer.RTP_Port = RelayRTPPort;
            m_relay.m_RelayPortForServer.RTCP_Port = RelayRTPPort + 1;
            m_relay.m_RelayPortForClient.RTP_Port = RelayRTPPort + 2;
            m_relay.m_RelayPortForClient.RTCP_Port = RelayRTPPort + 3;
        }

        /// <summary>
        /// Runs the UDP side of relay mode on one background thread, started by a relayed SETUP,
        /// using the m_relay ports as they are at that moment. Each pass takes one datagram from
        /// each socket. RTCP from either side is split into packets, and each packet goes to the
        /// callback as relay_RTCP. A pass that finds no data sleeps 30 ms, and any exception ends
        /// the thread without logging.
        /// </summary>
        void ThreadForRelay()
        {
            try
            {
                UDP udpListen_ServerToRelay = new UDP();
                UDP udpListen_ServerToRelayRTCP = new UDP();
                UDP udpForward_RelayToClientRTCP = new UDP();
                // The real server's RTP goes on to the client's RTP port; RTCP is read on both sides.
                udpListen_ServerToRelay.SetRelay(m_relay.m_ClientIP, m_relay.m_ClientPort.RTP_Port);
                udpListen_ServerToRelay.Open(null, 0, null, m_relay.m_RelayPortForServer.RTP_Port, null);
                // Bound to the server-side RTCP port and aimed at the real server's RTCP port
                // taken from its SETUP reply.
                udpListen_ServerToRelayRTCP.Open(m_relay.RealServerIP, m_relay.m_ServerPort.RTCP_Port, null, m_relay.m_RelayPortForServer.RTCP_Port, null);
                // Bound to the client-facing RTCP port and aimed at the player's RTCP port, so
                // RTCP the player sends arrives here.
                udpForward_RelayToClientRTCP.Open(m_relay.m_ClientIP, m_relay.m_ClientPort.RTCP_Port, null, m_relay.m_RelayPortForClient.RTCP_Port, null);

                bool bdata;
                // Runs until the server closes; the relay ports stay bound by this one thread.
                while (m_monitor_listen != null)
                {
                    byte[] dump = null;

                    bdata = false;

                    // RTCP from the player's side.
                    dump = udpForward_RelayToClientRTCP.Dequeue_RecvData();
                    if (dump != null)
                    {
                        if (m_rtp_callback != null)
                        {
                            List<RtcpPacket> rtcplist = RtcpPacket.Extraction(dump);
                           
                            foreach (RtcpPacket rtcp in rtcplist)
                            {
                                m_rtp_callback(RTSP_Callback_Status.relay_RTCP, rtcp, null);
                            }
                        }
                        bdata = true;
                    }
                    // RTCP from the real server.
                    dump = udpListen_ServerToRelayRTCP.Dequeue_RecvData();
                    if (dump != null)
                    {
                        if (m_rtp_callback != null)
                        {
                            List<RtcpPacket> rtcplist = RtcpPacket.Extraction(dump);
                            foreach (RtcpPacket rtcp in rtcplist)
                            {
                                m_rtp_callback(RTSP_Callback_Status.relay_RTCP, rtcp, null);
                            }
                        }
                        bdata = true;
                    }
                    // RTP is only taken off the queue here, which keeps the queue from growing; it
                    // counts as data so the loop does not sleep.
                    dump = udpListen_ServerToRelay.Dequeue_RecvData();
                    if (dump != null)
                    {
                        bdata = true;
                    }
                    // The loop sleeps only when all three queues were empty, so it polls without
                    // pause while packets keep arriving.
                    if (bdata == false)
                    {
                        Thread.Sleep(30);
                    }
                }
                // Reached once Close clears m_monitor_listen; closing releases the relay ports for
                // a later SETUP.
                udpListen_ServerToRelay.Close();
                udpListen_ServerToRelayRTCP.Close();
                udpForward_RelayToClientRTCP.Close();
            }
            catch (Exception)
            {
            }
        }

        #region 요청 처리 함수
        void Response_GET(RtspAcceptClient client, RtspParser requestParser)
        {

            // Relay mode forwards the request unchanged and passes the reply back. Otherwise the
            // reply is a fixed HTTP header with the tunnel content type and no body.
            if (m_relay.ActiveRelay == true)
            {
                m_relay.m_net.Write(requestParser.Original);
                String strResponse = m_relay.m_net.Read(-1);
                WriteLog(strResponse);
                client.m_net.Write(strResponse);
            }
            else
            {
                String strResponse =
                    "HTTP/1.0 200 OK\r\n" +
                    "Server: DSS/5.5.5 (Build/489.16; Platform/Win32; Release/Darwin; state/beta; )\r\n" +
                    "Connection: close\r\n" +
                    "Date: Thu, 19 Aug 1982 18:30:00 GMT\r\n" +
                    "Cache-Control: no-store\r\n" +
                    "Pragma: no-cache\r\n" +
                    "Content-Type: application/x-rtsp-tunnelled\r\n" +
                    "\r\n";
                WriteLog(strResponse);
                client.m_net.Write(strResponse);
            }
        }

        void Response_OPTIONS(RtspAcceptClient client, RtspParser requestParser)
        {
            // Relay mode rewrites the request line to point at the real server, keeping the
            // player's CSeq and path, and returns the real server's reply as it is. Locally, it
            // answers 200 with the same CSeq and the Methods list.
            if (m_relay.ActiveRelay == true)
            {
                string request =
                    String.Format(
                    "OPTIONS rtsp://{0}:{1}{3} RTSP/1.0\r\nCSeq: {2}\r\nUser-Agent: VLC media player (LIVE555 Streaming Media v2009.07.09)\r\n\r\n",
                    m_relay.RealServerIP,
                    m_relay.RealServerPort,
                    requestParser.GetHeadProperty(RtspHeaderProperty.CSeq),
                    requestParser.RequestUri.m_ContentSubUrl);
                WriteLog(request);
                bool bwrite = m_relay.m_net.Write(request);
                string strResponse = m_relay.m_net.Read(-1);
                WriteLog(strResponse);

                client.m_net.Write(strResponse);
            }
            else
            {
                RtspParser responseParser = new RtspParser();
                responseParser.SetFirstLine("RTSP/1.0", "200 OK");

                string strCSeq = requestParser.GetHeadProperty(RtspHeaderProperty.CSeq);
                responseParser.SetHeadProperty(RtspHeaderProperty.CSeq, strCSeq);

                String strMethods = Methods;
                responseParser.SetHeadProperty(RtspHeaderProperty.Public, strMethods);


                String strMessage = responseParser.ToString();
                client.m_net.Write(strMessage);
                WriteLog(strMessage);
            }
        }

        /// <summary>
        /// Decodes a base64 request: the bytes are read as ASCII text, base64-decoded, and the
        /// result is read as UTF-8. The overload below does the reverse; for example "OPTIONS"
        /// becomes "T1BUSU9OUw==" and back again.
        /// </summary>
        string ConvertQuickTimeRequest(byte[] request)
        {
            String strRequest = System.Text.Encoding.ASCII.GetString(request);
            byte[] decArray = System.Convert.FromBase64String(strRequest);
            return System.Text.Encoding.UTF8.GetString(decArray);
        }
        byte[] ConvertQuickTimeRequest(string s)
        {
            byte[] bytesToEncode = System.Text.Encoding.UTF8.GetBytes(s);
            string encString = Convert.ToBase64String(bytesToEncode);
            return System.Text.Encoding.ASCII.GetBytes(encString);
        }
        /// <summary>
        /// Relay-mode handling of a base64 POST. It decodes and logs the body, then sends the POST
        /// line and a fixed encoded DESCRIBE to the real server, reads one byte, and then reads its
        /// reply. Outside relay mode it does nothing.
        /// </summary>
        void Response_POST(RtspAcceptClient client, RtspParser requestParser)
        {
            if (m_relay.ActiveRelay == true)
            {
                byte[] body = client.m_net.Read();
                string strBody = ConvertQuickTimeRequest(body);
                WriteLog(strBody);

                string describe = "DESCRIBE rtsp://192.168.0.165:554/h_test.mp4 RTSP/1.0\r\nCSeq: 1\r\nAccept: application/sdp\r\nBandwidth: 384000\r\nAccept-Language: de-DE\r\nUser-Agent: QuickTime/7.2 (qtver=7.2;os=Windows NT 5.1Service Pack 2)\r\n\r\n";

                byte[] bodyNew = ConvertQuickTimeRequest(describe);

                describe = ConvertQuickTimeRequest(bodyNew);
                WriteLog(requestParser.Original);
                WriteLog(describe);

                m_relay.m_net.Write(requestParser.Original);
                m_relay.m_net.Write(bodyNew, 0, bodyNew.Length);
                int firstByte = m_relay.m_net.ReadByte();
                String strResponse = m_relay.m_net.Read(-1);
            }
        }

        /// <summary>
        /// Relay mode forwards TEARDOWN with the player's session id and returns the reply.
        /// Locally, the session is removed only when this connection owns it: another connection's
        /// id gets 400, and an unknown id still gets 200. An empty or non-numeric Session header
        /// makes Convert.ToInt64 throw, which ends the connection through the request loop's catch.
        /// </summary>
        void Response_TEARDOWN(RtspAcceptClient client, RtspParser requestParser)
        {
            if (m_relay.ActiveRelay == true)
            {
                string request =
                    String.Format(
                    "TEARDOWN rtsp://{0}:{1}{3} RTSP/1.0\r\nCSeq: {2}\r\nSession: {4}\r\nUser-Agent: VLC media player (LIVE555 Streaming Media v2009.07.09)\r\n\r\n",
                    m_relay.RealServerIP,
                    m_relay.RealServerPort,
                    requestParser.GetHeadProperty(RtspHeaderProperty.CSeq),
                    requestParser.RequestUri.m_ContentSubUrl,
                    requestParser.GetHeadProperty(RtspHeaderProperty.Session));
                WriteLog(request);
                bool bwrite = m_relay.m_net.Write(request);
                String strResponse = m_relay.m_net.Read(-1);
                WriteLog(strResponse);

                client.m_net.Write(strResponse);
            }
            else
            {
                RtspParser responseParser = new RtspParser();

                String sessid = requestParser.GetHeadProperty(RtspHeaderProperty.Session);
                RtspSession session = RtspSession.GetSession(Convert.ToInt64(sessid));

                responseParser.SetFirstLine("RTSP/1.0", "200 OK");
                if (session != null)
                {
                    // Ids are compared as strings, so the header has to match exactly the text
                    // that SETUP sent.
                    if (sessid != client.m_session)
                    {
                        responseParser.SetFirstLine("RTSP/1.0", "400 BadRequest");
                    }
                    else
                    {
                        RtspSession.RemoveSession(session);
                    }
                }

                string strCSeq = requestParser.GetHeadProperty(RtspHeaderProperty.CSeq);
                responseParser.SetHeadProperty(RtspHeaderProperty.CSeq, strCSeq);

                String strMethods = Methods;
                responseParser.SetHeadProperty(RtspHeaderProperty.Public, strMethods);

                String strMessage = responseParser.ToString();

                client.m_net.Write(strMessage);
                WriteLog(strMessage);
            }
        }

        /// <summary>
        /// Returns the SDP for the requested stream. In relay mode the real server's reply header
        /// is read first, then exactly Content-Length bytes of SDP. A new header is then written
        /// whose Content-Base points at this server's host, port and path, so the player sends its
        /// SETUPs here.
        /// </summary>
        void Response_DESCRIBE(RtspAcceptClient client, RtspParser requestParser)
        {
            if (m_relay.ActiveRelay == true)
            {
                string request =
                    String.Format(
                    "DESCRIBE rtsp://{0}:{1}{3} RTSP/1.0\r\nCSeq: {2}\r\nAccept: application/sdp\r\nUser-Agent: VLC media player (LIVE555 Streaming Media v2009.07.09)\r\n\r\n",
                    m_relay.RealServerIP,
                    m_relay.RealServerPort,
                    requestParser.GetHeadProperty(RtspHeaderProperty.CSeq),
                    requestParser.RequestUri.m_ContentSubUrl);
                WriteLog(request);
                bool bwrite = m_relay.m_net.Write(request);
                string strResponse = m_relay.m_net.Read(-1);
                WriteLog(strResponse);

                RtspParser responseParser = RtspParser.Parser(strResponse);
                String strLength = responseParser.GetHeadProperty(RtspHeaderProperty.Content_Length);
                // The body is read by this byte count, because the connection stays open after it
                // and nothing else marks where the SDP ends.
                int nbytes = Convert.ToInt32(strLength);
                String SDPBody = m_relay.m_net.Read(nbytes);
                WriteLog(SDPBody);
                // Index {5} fills both Date and Expires. The length is the real server's byte
                // count, and the SDP text is forwarded unchanged.
                String outString = "RTSP/1.0 200 OK\r\nServer: DSS/5.5.5 (Build/489.16; Platform/Win32; Release/Darwin; state/beta; )\r\nCseq: {0}\r\nLast-Modified: {6}\r\nCache-Control: must-revalidate\r\nContent-length: {4}\r\nDate: {5}\r\nExpires: {5}\r\nContent-Type: application/sdp\r\nx-Accept-Retransmit: our-retransmit\r\nx-Accept-Dynamic-Rate: 1\r\nContent-Base: rtsp://{1}:{2}{3}/\r\n\r\n";
                String uri = String.Format(outString,
                    responseParser.GetHeadProperty(RtspHeaderProperty.CSeq),
                    requestParser.RequestUri.m_ServerIP_Domain,
                    requestParser.RequestUri.m_ServerPort,
                    requestParser.RequestUri.m_ContentSubUrl,
                    nbytes,
                    responseParser.GetHeadProperty("Date"),
                    responseParser.GetHeadProperty("Last-Modified"));
                client.m_net.Write(uri);
                byte[] arrSDP = System.Text.Encoding.UTF8.GetBytes(SDPBody);
                client.m_net.Write(arrSDP, 0, arrSDP.Length);
            }
            else
            {
                // Locally, the SDP comes from one of these, in order: the webcam when the path
                // ends in "camera", an announced stream whose path matches, or a file under the
                // movie folder. If none applies, the SDP stays empty and the reply carries
                // Content-Length 0.
                RtspParser responseParser = new RtspParser();
                responseParser.SetFirstLine("RTSP/1.0", "200 OK");

                String strCSeq = requestParser.GetHeadProperty(RtspHeaderProperty.CSeq);
                responseParser.SetHeadProperty(RtspHeaderProperty.CSeq, strCSeq);

                responseParser.SetHeadProperty(RtspHeaderProperty.Content_Type, "application/sdp");
                responseParser.SetHeadProperty(RtspHeaderProperty.Content_Base, requestParser.RequestUri.m_ContentUrl + "/");

                string mp4filename = "";
                string fullpathfilename = "";

                // A 'path' query names the file directly. Otherwise the URI path is appended to
                // the movie folder with slashes turned into backslashes, so root C:\movies and
                // /a/b.mp4 give C:\movies\a\b.mp4.
                if (requestParser.m_HttpQueryString.ContainsKey("path"))
                {
                    fullpathfilename = (String)requestParser.m_HttpQueryString["path"];
                    fullpathfilename = fullpathfilename.Replace(stcObderelReplaceCommaForRTSP, ",");
                }
                else
                    fullpathfilename = m_option.MoviePath + requestParser.RequestUri.m_ContentSubUrl.Replace('/', '\\');

                bool bCamera = false;
                // Compares the last six characters without regard to case. A path of exactly six
                // characters is not tested, so only longer ones such as "/camera" count.
                if (fullpathfilename.Length > 6)
                {
                    if (fullpathfilename.Substring(fullpathfilename.Length - 6).ToLower() == "camera")
                    {
                        bCamera = true;
                    }
                }

                StreamSource source = null;
                String sdp = "";
                if (bCamera)
                {
                    // An existing webcam session supplies its SDP. Otherwise a webcam source is
                    // opened only long enough to read its SDP, then closed.
                    RtspSession ses = RtspSession.GetWebCamSession();
                    if (ses == null)
                    {
                        source = new StreamSource();
                        if (source.Open("", StreamKind.WEBCAMERA, false, 0, null, true, false))
                        {
                            sdp = source.SDP_string;
                            source.Close();
                            source = null;
                        }
                    }
                    else
                    {
                        sdp = ses.m_source.SDP_string;
                    }
                }
                else if (FindAnnounce(requestParser) is RtspAcceptClient announced)
                {
                    sdp = announced.m_sdp.ToString();
                }
                else if (IsUnderMoviePath(fullpathfilename))
                {

                    source = new StreamSource();
                    source.BindingLog(m_log);

                    // QT타입의 Live Streaming을 지원한다 : H.264 + AAC 
                    bool bsmartphonePlay = File_MP4.PossibelPlayOnSmartPhone(fullpathfilename, UseSMI);

                    // Files the smartphone check accepts are opened as MP4 files and others as
                    // general video files. The source is closed once its SDP has been read,
                    // because SETUP opens its own.
                    if(bsmartphonePlay)
                        source.Open(fullpathfilename, StreamKind.MP4FILE, false, 0, null, true, false);
                    else
                        source.Open(fullpathfilename, StreamKind.VIDEOFILE, false, 0, null, true, false);

                    sdp = source.SDP_string;
                    source.Close();
                }
                // Content-Length counts the UTF-8 bytes of the SDP, which is more than its
                // character count when it holds non-ASCII text.
                byte[] arrMp4Header = System.Text.Encoding.UTF8.GetBytes(sdp);
                responseParser.SetHeadProperty(RtspHeaderProperty.Content_Length, arrMp4Header.Length.ToString());
                String strResponse = responseParser.ToString() + sdp;

                client.m_net.Write(strResponse);



                WriteLog(strResponse);

            }
        }

        /// <summary>
        /// Answers a track SETUP. In relay mode it records the player's address and ports in the
        /// shared m_relay and asks the real server to send to the relay's server-side ports. It
        /// keeps the server ports from the real server's reply and tells the player the relay's
        /// client-side ports. ThreadForRelay is started after these fields are set, because it
        /// reads them once when it opens its sockets.
        /// </summary>
        void Response_SETUP(RtspAcceptClient client, RtspParser requestParser)
        {
            if (m_relay.ActiveRelay == true)
            {
                String strClientIP = client.m_net.GetClientIP();

                // server와 러일레이 연결
                m_relay.m_ClientIP = strClientIP;
                m_relay.m_ClientPort = requestParser.Transport.portpair_client;

                string request =
                    String.Format(
                    "SETUP rtsp://{0}:{1}{3} RTSP/1.0\r\nCSeq: {2}\r\nTransport: RTP/AVP;unicast;client_port={4}-{5}\r\nUser-Agent: VLC media player (LIVE555 Streaming Media v2009.07.09)\r\n\r\n",
                    m_relay.RealServerIP,
                    m_relay.RealServerPort,
                    requestParser.GetHeadProperty(RtspHeaderProperty.CSeq),
                    requestParser.RequestUri.m_ContentSubUrl,
                    m_relay.m_RelayPortForServer.RTP_Port,
                    m_relay.m_RelayPortForServer.RTCP_Port);
                WriteLog(request);

                bool bwrite = m_relay.m_net.Write(request);
                String strResponse = m_relay.m_net.Read(-1);
                WriteLog(strResponse);

                RtspParser responseParser = RtspParser.Parser(strResponse);
                m_relay.m_ServerPort.Set(responseParser.Transport.server_port);
                String Response = "RTSP/1.0 200 OK\r\nCSeq: {0}\r\nLast-Modified: {8}\r\nCache-Control: {9}\r\nSession: {1}\r\nDate: {10}\r\nExpires: {11}\r\nTransport: RTP/AVP;unicast;source={2};client_port={3}-{4};server_port={5}-{6};ssrc={7}\r\n\r\n";

                String strdump = String.Format(Response,
                    responseParser.GetHeadProperty(RtspHeaderProperty.CSeq),
                    responseParser.GetHeadProperty(RtspHeaderProperty.Session),
                    responseParser.Transport.source,
                    m_relay.m_ClientPort.RTP_Port,          // 클라이언트 통신 포트
                    m_relay.m_ClientPort.RTCP_Port,         // 클라이언트 통신 포트
                    m_relay.m_RelayPortForClient.RTP_Port,  // 서버 통신 포트
                    m_relay.m_RelayPortForClient.RTCP_Port, // 서버 통신 포트
                    responseParser.Transport.ssrc,
                    responseParser.GetHeadProperty("Last-Modified"),
                    responseParser.GetHeadProperty("Cache-Control"),
                    responseParser.GetHeadProperty("Date"),
                    responseParser.GetHeadProperty("Expires"));
                // Started only when no relay thread is alive. A thread that is already running
                // keeps the ports it read when it started.
                if (m_relay.m_thread == null || !m_relay.m_thread.IsAlive)
                {
                    m_relay.m_thread = new Thread(ThreadForRelay);
                    m_relay.m_thread.IsBackground = true;
                    m_relay.m_thread.Start();
                }

                WriteLog(strdump);
                client.m_net.Write(strdump);
            }
            else
            {
                RtspParser responseParser = new RtspParser();
                responseParser.SetFirstLine("RTSP/1.0", "200 OK");

                string strCSeq = requestParser.GetHeadProperty(RtspHeaderProperty.CSeq);
                responseParser.SetHeadProperty(RtspHeaderProperty.CSeq, strCSeq);

                // A track of an announced stream: the publisher sends its RTP to the announce
                // ports (video, then audio), and a player gets it relayed from there.
                RtspAcceptClient publisher = client.m_AnnounceClient != null ? client : FindAnnounce(requestParser);
                // The publisher's own SETUP makes its session id from its key, masked to a
                // non-negative int so that PAUSE and TEARDOWN can parse it, and starts receiving
                // on the base announce port. A player's SETUP takes the publisher's session id and
                // is added as a relay target for the track named at the end of its URL.
                if (publisher != null)
                {
                    // The track is audio when the URL ends with '/' plus the audio control name
                    // from the announced SDP; anything else counts as video. With the default
                    // base, video gets server ports 8100-8101 and audio gets 8102-8103.
                    bool bAudio = publisher.m_sdp.m_audio != null && requestParser.RequestUri.m_ContentSubUrl.EndsWith("/" + publisher.m_sdp.m_audio.m_control.fullurl);
                    int port = m_AnnounceStartUDPPort + (bAudio ? 2 : 0);
                    if (publisher == client)
                    {
                        if (client.m_session == "") client.m_session = (client.m_keyid.GetHashCode() & 0x7fffffff).ToString();
                        client.m_AnnounceClient.StartAnnounceRecv(m_AnnounceStartUDPPort, client.m_session);
                    }
                    else
                    {
                        client.m_session = publisher.m_session;
                        publisher.m_AnnounceClient.AddRelay(bAudio ? RtspTrackKind.audio : RtspTrackKind.video, client.m_net.GetClientIP(), requestParser.Transport.portpair_client.RTP_Port);
                    }
                    responseParser.SetHeadProperty(RtspHeaderProperty.Transport, String.Format("RTP/AVP;unicast;client_port={0};server_port={1}-{2}", requestParser.Transport.client_port, port, port + 1));
                    responseParser.SetHeadProperty(RtspHeaderProperty.Session, client.m_session);
                    client.m_net.Write(responseParser.ToString());
                    return;
                }

                int idx = 0;

                string fullpathfilename = "";
                string folder = "";
                string filename = "";
                bool bCamera = false;
                if (requestParser.m_HttpQueryString.ContainsKey("path"))
                {
                    fullpathfilename = (String)requestParser.m_HttpQueryString["path"];
                    fullpathfilename = fullpathfilename.Replace(stcObderelReplaceCommaForRTSP, ",");
                    // A 'path' query holds the full file path, with the track segment after its
                    // last '/'.
                    idx = fullpathfilename.LastIndexOf('/');
                    folder = fullpathfilename.Remove(idx);
                    filename = fullpathfilename.Substring(idx + 1);
                }
                else
                {
                    // SETUP rtsp://192.168.0.100:543/Normal/T.MP4/trackid=0                    
                    idx = requestParser.RequestUri.m_ContentSubUrl.LastIndexOf('/');
                    // The last URL segment names the track and the rest names the file, so
                    // "/Normal/T.MP4/trackid=0" gives folder "/Normal/T.MP4" and filename
                    // "trackid=0". A path with no '/' makes Remove(-1) throw, which ends the
                    // connection.
                    folder = requestParser.RequestUri.m_ContentSubUrl.Remove(idx);
                    filename = requestParser.RequestUri.m_ContentSubUrl.Substring(idx + 1);
                    // Slashes become spaces and the result is trimmed, so only the single segment
                    // "/camera" (in any case) selects the webcam. "/x/camera" becomes "x camera"
                    // and is treated as a file under the movie folder.
                    String strFolder = folder.ToLower().Replace('/', ' ');
                    strFolder = strFolder.Trim();
                    if (strFolder != "camera")
                        folder = m_option.MoviePath + folder;
                    else
                        bCamera = true;
                }

                // The track id is the number after the first '=', so "trackid=0" gives 0. With no
                // '=' it stays -1, and the track then counts as audio unless VideoTrackID is also
                // -1.
                idx = filename.IndexOf('=');
                folder = folder.Replace('/', '\\');
                int trackid = -1;
                if (idx > 0)
                {
                    filename = filename.Substring(idx + 1);
                    trackid = Convert.ToInt32(filename);
                }
                bool bVideoStream = false;

                RtspSession session = null;
                String sessionid = requestParser.GetHeadProperty(RtspHeaderProperty.Session);
                // A Session header means an earlier SETUP on this session has already opened the
                // source, so the second track reuses it. Only a SETUP without the header creates a
                // session, or joins the webcam session, and opens a source.
                if (sessionid != "")
                {
                    session = RtspSession.GetSession(Convert.ToInt64(sessionid));
                }
                else
                {
                    if (bCamera)
                    {
                        session = RtspSession.GetWebCamSession();
                    }

                    if (session == null)
                    {
                        session = new RtspSession();
                        RtspSession.AddSession(session);
                    }

                    session.SetClientIP(client.m_net.GetClientIP());

                    session.BindingLog(m_log);

                    // A joined webcam session already has a source. For a new session, a path
                    // outside the movie folder leaves the new source unopened, but it is still set
                    // on the session.
                    if (session.m_source == null)
                    {
                        StreamSource source = new StreamSource();
                        source.BindingLog(m_log);
                        if (bCamera)
                        {
                            source.Open("", StreamKind.WEBCAMERA, false, 0, null, false, true);
                        }
                        else if (IsUnderMoviePath(folder))
                        {
                            // QT타입의 Live Streaming을 지원한다 : H.264 + AAC 
                            bool bPossibleQTLiveStreaming = File_MP4.PossibelPlayOnSmartPhone(folder, UseSMI);
                            source.Open(folder, bPossibleQTLiveStreaming ? StreamKind.MP4FILE : StreamKind.VIDEOFILE, false, 0, null, false, true);
                        }
                        
                        session.SetSource(source);
                    }
                }
                // The track is video when its id equals the source's video track id. SetNetInfo
                // stores the player's RTP/RTCP ports for that track, the reply's server_port is
                // the session's matching port pair, and the ssrc field carries the track id.
                bVideoStream = session.m_source.VideoTrackID == trackid ? true : false;
                session.SetNetInfo(bVideoStream, requestParser.Transport.portpair_client.RTP_Port, requestParser.Transport.portpair_client.RTCP_Port, client.m_net.LocalEndIP);
                RtpPortPair ServerNetPort = bVideoStream ? session.PortForVideo : session.PortForAudio;
                responseParser.SetHeadProperty(RtspHeaderProperty.Transport, String.Format("RTP/AVP;unicast;source={3};client_port={2};server_port={0}-{1};ssrc={4}"
                    , ServerNetPort.RTP_Port
                    , ServerNetPort.RTCP_Port
                    , requestParser.Transport.client_port
                    , m_option.Domain
                    , trackid));

                // Stored on the connection so that later PLAY, PAUSE and TEARDOWN can check that
                // the session belongs to it.
                client.m_session = session.SessionID.ToString();
                responseParser.SetHeadProperty(RtspHeaderProperty.Session, client.m_session);

                String strMessage = responseParser.ToString();
                client.m_net.Write(strMessage);
                WriteLog(strMessage);
            }
        }

        /// <summary>
        /// Replies 454 for an unknown session and 400 when the session belongs to another
        /// connection; otherwise it pauses the session and echoes its id. An empty Session header
        /// makes Convert.ToInt64 throw and ends the connection.
        /// </summary>
        void Response_Pause(RtspAcceptClient client, RtspParser requestParser)
        {
            RtspParser responseParser = new RtspParser();

            string strCSeq = requestParser.GetHeadProperty(RtspHeaderProperty.CSeq);
            responseParser.SetHeadProperty(RtspHeaderProperty.CSeq, strCSeq);

            String sessid = requestParser.GetHeadProperty(RtspHeaderProperty.Session);
            RtspSession session = RtspSession.GetSession(Convert.ToInt64(sessid));
            if (session != null)
            {
                if (sessid != client.m_session)
                {
                    responseParser.SetFirstLine("RTSP/1.0", "400 BadRequest");
                }
                else
                {
                    session.Pause();
                    responseParser.SetFirstLine("RTSP/1.0", "200 OK");
                    responseParser.SetHeadProperty(RtspHeaderProperty.Session, sessid);
                }
            }
            else
                responseParser.SetFirstLine("RTSP/1.0", "454 Session Not Found");




            String strMessage = responseParser.ToString();
            client.m_net.Write(strMessage);
            WriteLog(strMessage);
        }

        /// <summary>
        /// Relay mode forwards PLAY to the real server from position 0 with the player's session,
        /// and returns the reply unchanged. For an announced stream only a 200 with the
        /// connection's session is sent, since players were added as relay targets at SETUP.
        /// Otherwise the file or webcam is reopened at the Range start and swapped into the session
        /// before play resumes.
        /// </summary>
        void Response_PLAY(RtspAcceptClient client, RtspParser requestParser)
        {
            if (m_relay.ActiveRelay == true)
            {
                string request =
                    String.Format(
                    "PLAY rtsp://{0}:{1}{2} RTSP/1.0\r\nCSeq: {3}\r\nRange: npt=0.000-\r\nSession: {4}\r\nUser-Agent: VLC media player (LIVE555 Streaming Media v2009.07.09)\r\n\r\n",
                    m_relay.RealServerIP,
                    m_relay.RealServerPort,
                    requestParser.RequestUri.m_ContentSubUrl,
                    requestParser.GetHeadProperty(RtspHeaderProperty.CSeq),
                    requestParser.GetHeadProperty(RtspHeaderProperty.Session));
                WriteLog(request);
                m_relay.m_net.Write(request);
                string strResponse = m_relay.m_net.Read(-1);
                WriteLog(strResponse);

                RtspParser responseParser = RtspParser.Parser(strResponse);
                client.m_net.Write(strResponse);
            }
            else if (FindAnnounce(requestParser) != null)
            {
                RtspParser responseParser = new RtspParser();
                responseParser.SetFirstLine("RTSP/1.0", "200 OK");
                responseParser.SetHeadProperty(RtspHeaderProperty.CSeq, requestParser.GetHeadProperty(RtspHeaderProperty.CSeq));
                responseParser.SetHeadProperty(RtspHeaderProperty.Session, client.m_session);
                client.m_net.Write(responseParser.ToString());
            }
            else
            {
                RtspParser responseParser = new RtspParser();

                string strCSeq = requestParser.GetHeadProperty(RtspHeaderProperty.CSeq);
                responseParser.SetHeadProperty(RtspHeaderProperty.CSeq, strCSeq);

                String sessid = requestParser.GetHeadProperty(RtspHeaderProperty.Session);
                RtspSession session = RtspSession.GetSession(Convert.ToInt64(sessid));

                if (session != null)
                {
                    if (sessid != client.m_session)
                    {
                        responseParser.SetFirstLine("RTSP/1.0", "400 BadRequest");
                    }
                    else
                    {
                        responseParser.SetFirstLine("RTSP/1.0", "200 OK");
                        responseParser.SetHeadProperty(RtspHeaderProperty.Session, sessid);

                        String sRange = requestParser.GetHeadProperty(RtspHeaderProperty.Range);
                        NptTimeRange range = new NptTimeRange(sRange);

                        ulong audiortp = 0;
                        ulong videortp = 0;

                        // The Range start in seconds becomes milliseconds: "npt=12.5-" gives
                        // 12500. The reply reports "npt=12.5-" followed by the session's duration,
                        // or nothing after the dash when the duration is 0.
                        long requestSeek = (long)(range.StartTime * 1000);

                        // Seek를 위해 스트림을 다시 연다                    
                        StreamSource source = new StreamSource();
                        // A new source is opened at the seek position instead of seeking the one
                        // that is running. The session's file path and webcam flag pick the kind,
                        // the same way SETUP did.
                        source.BindingLog(m_log);

                        bool bsmartphonePlay = File_MP4.PossibelPlayOnSmartPhone(session.SourceFilePath, UseSMI);
                        source.Open(session.SourceFilePath, session.IsWebCamSession ? StreamKind.WEBCAMERA : bsmartphonePlay ? StreamKind.MP4FILE : StreamKind.VIDEOFILE, false, (int)requestSeek, null, false, true);

                        responseParser.SetHeadProperty(RtspHeaderProperty.Range, String.Format(System.Globalization.CultureInfo.InvariantCulture, "npt={0}-{1}", requestSeek / 1000.0, session.Duration == 0 ? "" : session.Duration.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                        String RTP_Info = "";
                        // RTP-Info lists one url for each track that was set up, joined by a
                        // comma, each with seq 0.
                        if (session.IsVideoSetup)
                        {
                            RTP_Info += String.Format("url=rtsp://{0}:{5}{1}/trackid={2};seq={3};rtptime={4}"
                                , m_option.Domain
                                , requestParser.RequestUri.m_ContentSubUrl
                                , session.m_source.VideoTrackID, 0, (requestSeek == 0 ? 0 : videortp)
                                , m_option.RtspPort);
                        }
                        if (session.IsAudioSetup)
                        {
                            if (RTP_Info.Length > 0)
                                RTP_Info += ",";
                            RTP_Info += String.Format("url=rtsp://{0}:{5}{1}/trackid={2};seq={3};rtptime={4}"
                                , m_option.Domain
                                , requestParser.RequestUri.m_ContentSubUrl
                                , session.m_source.AudioTrackID, 0, (requestSeek == 0 ? 0 : audiortp)
                                , m_option.RtspPort);
                        }

                        responseParser.SetHeadProperty(RtspHeaderProperty.RTP_Info, RTP_Info);

                        // 스트림 소스를 바꾼다
                        StreamSource old = session.SetSource(source);
                        // SetSource returns the source it replaced, which is closed here so that
                        // only the new one stays open.
                        if (old != null)
                        {
                            old.Close();
                        }
                    }


                    String strMessage = responseParser.ToString();
                    client.m_net.Write(strMessage);
                    WriteLog(strMessage);

                    // Play starts only for the owning connection, and only after the reply has
                    // been written, with a one-second pause in between.
                    if (sessid == client.m_session)
                    {
                        Thread.Sleep(1000);
                        session.Play();
                    }
                }
                else
                {
                    responseParser.SetFirstLine("RTSP/1.0", "454 Session Not Found");
                    client.m_net.Write(responseParser.ToString());
                }
            }
        }

        /// <summary>
        /// Reads exactly Content-Length bytes of SDP after the header and replies 200. It then
        /// turns the connection into a publisher: the parsed SDP is kept and shared with a new
        /// RtspClient, which starts receiving once the publisher's SETUP calls StartAnnounceRecv.
        /// </summary>
        void Response_ANNOUNCE(RtspAcceptClient client, RtspParser requestParser)
        {
            String strLength = requestParser.GetHeadProperty(RtspHeaderProperty.Content_Length);
            String SDPBody = client.m_net.Read(Convert.ToInt32(strLength));

            RtspParser responseParser = new RtspParser();
            responseParser.SetFirstLine("RTSP/1.0", "200 OK");
            String strCSeq = requestParser.GetHeadProperty(RtspHeaderProperty.CSeq);
            responseParser.SetHeadProperty(RtspHeaderProperty.CSeq, strCSeq);

            String strMessage = responseParser.ToString();
            client.m_net.Write(strMessage);
            WriteLog(strMessage);

            client.m_sdp = new SDP();
            client.m_sdp.Parse(SDPBody);
            // StreamAnnounce names the stream by its path alone, other publishers by the whole URL.
            client.m_AnnouncePath = requestParser.RequestUri.m_ContentSubUrl.Length > 0 ? requestParser.RequestUri.m_ContentSubUrl : requestParser.MethodMid;
            client.m_AnnounceClient = new RtspClient();
            client.m_AnnounceClient.BindingLog(m_log);
            client.m_AnnounceClient.m_sdp = client.m_sdp;
        }

        /// <summary>
        /// The publisher whose announced stream the request names (the path, or a track under it).
        /// </summary>
        RtspAcceptClient FindAnnounce(RtspParser requestParser)
        {
            // A trailing '/' is dropped. A match is the announced path itself or a path under it:
            // with "/live/a" announced, "/live/a/trackID=1" matches but "/live/ab" does not. The
            // first match found in the table wins.
            string path = requestParser.RequestUri.m_ContentSubUrl.TrimEnd('/');
            lock (m_ClientTable.SyncRoot)
            {
                foreach (RtspAcceptClient c in m_ClientTable.Values)
                {
                    if (c.m_AnnounceClient != null && c.m_AnnouncePath.Length > 0
                        && (path == c.m_AnnouncePath || path.StartsWith(c.m_AnnouncePath + "/")))
                        return c;
                }
            }
            return null;
        }

        /// <summary>
        /// Accepts RECORD with 200, echoing CSeq and Session. The stream itself arrives through the
        /// announce receiver that SETUP started.
        /// </summary>
        void Response_RECORD(RtspAcceptClient client, RtspParser requestParser)
        {

            RtspParser responseParser = new RtspParser();
            responseParser.SetFirstLine("RTSP/1.0", "200 OK");
            string strCSeq = requestParser.GetHeadProperty(RtspHeaderProperty.CSeq);
            string session = requestParser.GetHeadProperty(RtspHeaderProperty.Session);
            responseParser.SetHeadProperty(RtspHeaderProperty.CSeq, strCSeq);
            responseParser.SetHeadProperty(RtspHeaderProperty.Session, session);

            String strMessage = responseParser.ToString();
            client.m_net.Write(strMessage);
            WriteLog(strMessage);
        }

       #endregion

        #region 기타 HTTP 함수처리
        /// <summary>
        /// Serves HLS over HTTP. A .m3u8 request gets a playlist: a VOD list cut from the MP4's own
        /// sample table when the file can be played as it is, otherwise a list for a live
        /// FileConverter, and "camera.mp4" gets a one-entry webcam list. A .ts request gets one
        /// segment, cut from a file by sample range, taken from a converter by time, or taken from
        /// the webcam queue. Exceptions are logged here, and the caller closes the connection
        /// afterwards.
        /// </summary>
        void Response_HTTP(RtspAcceptClient client, RtspParser requestParser)
        {
            try
            {
                StringBuilder sbResponse = new System.Text.StringBuilder();

                //Method: GET
                //Path: /movie_B1/baseball1.mp4
                //Path: /movie_B1/m3u8.slist

                String path = m_option.MoviePath + requestParser.MethodMid;
                String ext = Path.GetExtension(path).ToLower();

                bool bSmartphone = false;
                bool bCameraLive = false;
                // /m3u8.slist carries the file's full path in its query. bSmartphone then makes
                // every segment URL carry that path as well, so the .ts requests can find the file
                // without the movie folder.
                if (requestParser.MethodMid == "/m3u8.slist")
                {
                    if (requestParser.m_HttpQueryString.ContainsKey("path"))
                    {
                        path = (String)requestParser.m_HttpQueryString["path"];
                        ext = ".m3u8";
                        bSmartphone = true;
                    }
                }

                if (ext == ".m3u8")
                {
                    // Segment URLs are named after the requested file without its extension; for
                    // example, movie.m3u8 gives /movie.ts?... entries.
                    string strReqName = Path.GetFileNameWithoutExtension(path);

                    //■ CASE#1. smart phone
                    // SMI(QT) 컨버팅할 필요 없이 그대로 스트리밍이 가능한 경우
                    bool bsmartphonePlay = IsUnderMoviePath(path) && File_MP4.PossibelPlayOnSmartPhone(path, UseSMI);
                    // The playlist is built only from the video samples' durations and I-frame
                    // flags in the file's index, without reading the media data.
                    if (bsmartphonePlay)
                    {
                        if (File.Exists(path))
                        {
                            sbResponse.Append("HTTP/1.1 200 OK\r\n");
                            sbResponse.Append("Server: Microsoft-IIS/5.1\r\n");
                            sbResponse.Append("Content-Type: application/x-mpegURL\r\n");
                            // RFC 1123 date in UTC, used for both Date and Last-Modified.
                            String datestr = DateTime.Now.ToUniversalTime().ToString("r", System.Globalization.DateTimeFormatInfo.InvariantInfo);
                            sbResponse.Append("Date: " + datestr + "\r\n");
                            sbResponse.Append("Last-Modified: " + datestr + "\r\n");

                            File_MP4 file = new File_MP4();
                            VideoInfo_H264 video = new VideoInfo_H264();
                            AudioInfo_AAC audio = new AudioInfo_AAC();

                            #region 제장된 파일을 읽어 HLS용 m3u8 구성

                            // 파일에 Movie_moov 에 모든 정보가 들어있기 때문에
                            // HLS 구성을 위한 IFrame 샘플의 위치와 길이 정보 추출 가능
                            if (file.Open(path, ref video, ref audio))
                            {
                                int sampleID = 0;
                                ulong offset = 0;
                                ulong rtpStamp = 0;
                                ulong length = 0;
                                bool bIFrame = false;

                                ulong totalstamp = 0;
                                ulong appendstamp = 0;
                                
                                StringBuilder sbData = new StringBuilder();
                                int start = -1;

                                // A segment ends at the first I-frame after at least 10 seconds
                                // have built up, measured before that frame's own duration is
                                // added. With timescale 1000, 40-unit frames and an I-frame every
                                // 100 frames, the I-frames at 4 s and 8 s pass, and the one at 12
                                // s closes segment id=0 eid=299 with EXTINF 12. The next segment
                                // starts at sample 300.
                                while (file.GetVideoSampleInfo(sampleID, ref offset, ref rtpStamp, ref length, ref bIFrame) > 0)
                                {
                                    double second = (double)appendstamp / video.VideoTimescale;
                                    if (bIFrame == true)
                                    {
                                        if (second >= 10)
                                        {
                                            sbData.Append(String.Format(System.Globalization.CultureInfo.InvariantCulture, "#EXTINF:{0},\r\n", second ));
                                            // Segment URLs carry the sample range as id and eid,
                                            // plus the URL-encoded file path when the playlist
                                            // came from /m3u8.slist.
                                            if (bSmartphone)
                                                sbData.Append(String.Format("/{0}.ts?rtc=0&id={1}&eid={2}&path={3}\r\n", HttpUtility.UrlPathEncode(strReqName), start, sampleID - 1, HttpUtility.UrlPathEncode(path)));
                                            else
                                                sbData.Append(String.Format("/{0}.ts?rtc=0&id={1}&eid={2}\r\n", HttpUtility.UrlPathEncode(strReqName), start, sampleID - 1));
                                            start = -1;
                                        }

                                        // A new segment always begins at an I-frame and resets its
                                        // duration count.
                                        if (start == -1)
                                        {
                                            start = sampleID;
                                            appendstamp = 0;
                                        }
                                    }

                                    totalstamp += rtpStamp;
                                    appendstamp += rtpStamp;
                                    sampleID++;
                                }
                                // Whatever is left after the last cut becomes the final segment,
                                // however short it is.
                                if (appendstamp > 0)
                                {
                                    sbData.Append(String.Format(System.Globalization.CultureInfo.InvariantCulture, "#EXTINF:{0},\r\n", (double)appendstamp / video.VideoTimescale));
                                    if (bSmartphone)
                                        sbData.Append(String.Format("/{0}.ts?rtc=0&id={1}&eid={2}&path={3}\r\n", HttpUtility.UrlPathEncode(strReqName), start, sampleID - 1, HttpUtility.UrlPathEncode(path)));
                                    else
                                        sbData.Append(String.Format("/{0}.ts?rtc=0&id={1}&eid={2}\r\n", HttpUtility.UrlPathEncode(strReqName), start, sampleID - 1));
                                }
                                String strbody =
                                    "#EXTM3U\r\n" +
                                    "#EXT-X-TARGETDURATION:{0}\r\n" +
                                    "#EXT-X-MEDIA-SEQUENCE:1\r\n" +
                                    "{1}" +
                                    "#EXT-X-ENDLIST\r\n";
                                String bodystr = String.Format(strbody, 10, sbData.ToString());

                                byte[] body = Encoding.UTF8.GetBytes(bodystr);
                                // The three extra bytes are the BOM bytes written before the body.
                                sbResponse.Append(String.Format("Content-Length: {0}\r\n", body.Length + 3));
                                sbResponse.Append("Accept-Ranges: bytes\r\n");
                                sbResponse.Append("\r\n");
                                WriteLog(sbResponse.ToString());
                                WriteLog(bodystr);
                                byte[] BOM = { 0xEF, 0xBB, 0xBF };
                                client.m_net.Write(sbResponse.ToString());
                                client.m_net.Write(BOM, 0, 3);
                                client.m_net.Write(body, 0, body.Length);
                                client.m_net.Close();

                                file.Close(true);
                                file = null;
                            }

                            #endregion

                            audio.Dispose();
                            video.Dispose();
                        }
                    }

                    //■ CASE#2 Live 컨버팅이 필요한 경우 : 파일의 컨텐츠를 받아서 TS 구문 자르기로 세션을 관리한다
                    //    아이폰의 경우 해당 자원 파일명에 "file.ts"를 담지 않으면 재생하지 않음
                    else
                    {
                        // Case 2 converts the file live. A converter is looked up in
                        // m_TsStreamHash by the X-Playback-Session-Id header. A new one is opened
                        // and stored only when that header is present, with its segment length set
                        // to the buffer seconds in milliseconds.
                        if (File.Exists(path) && IsUnderMoviePath(path))
                        {
                            StringBuilder sbData = new StringBuilder();

                            FileConverter converter = null;
                            String strSessionID = requestParser.GetHeadProperty("X-Playback-Session-Id");
                            String useragent = requestParser.GetHeadProperty("User-Agent");
                            Guid newGuid;
                            bool bClient = false;
                            // Without a session id a new Guid is used. The request still counts as
                            // a player when its User-Agent contains the token tested below.
                            if (strSessionID == "")
                            {
                                newGuid = Guid.NewGuid();
                                if (useragent.IndexOf("AppleCoreMedia") >= 0)
                                {
                                    bClient = true;
                                }
                            }
                            else
                            {
                                bClient = true;
                                // A session id that is not a Guid makes this throw; the catch at
                                // the end logs it, and the connection closes with no reply.
                                newGuid = new Guid(strSessionID);
                            }

                            if (m_TsStreamHash.ContainsKey(newGuid))
                            {
                                converter = (FileConverter)m_TsStreamHash[newGuid];
                            }

                            if (converter == null)
                            {
                                converter = new FileConverter();
                                if (strSessionID.Length > 0)
                                {
                                    converter.SetID(strSessionID);
                                }
                                converter.BindingLog(m_log);
                                if (strSessionID.Length > 0)
                                {
                                    //■ Seek이 아니라 Live일때의 처리
                                    converter.SetTSCutInterval(iIphoneBufferTimeOnSec * 1000);

                                    // Open takes the live size and bitrate settings. A failed Open
                                    // closes the converter and sets it to null, which leads to the
                                    // plain-text reply below.
                                    if (converter.Open(path
                                        , LiveConvertWidth
                                        , LiveConvertHeight
                                        , LIveConvertBitrate * 1000 /*500 kbps*/
                                        , 15
                                        , 15 * iIphoneBufferTimeOnSec
                                        , 2
                                        , 16
                                        , 22050
                                        , 48000
                                        , 0
                                        , UseSMI))
                                    {
                                        lock (m_TsStreamHash.SyncRoot)
                                        {
                                            m_TsStreamHash.Add(converter.ObjectID, converter);
                                        }
                                    }
                                    else
                                    {
                                        converter.Close();
                                        converter = null;
                                    }
                                }
                            }

                            String body = "";
                            if(converter != null)
                            {
                                sbResponse.Append("HTTP/1.1 200 OK\r\n");
                                sbResponse.Append("Server: Velmerel Mini Stream Server\r\n");
                                sbResponse.Append("Content-Type: application/x-mpegURL\r\n");
                                sbResponse.Append("Accept-Ranges: bytes\r\n");
                                String datestr = DateTime.Now.ToUniversalTime().ToString("r", System.Globalization.DateTimeFormatInfo.InvariantInfo);
                                sbResponse.Append("Last-Modified: " + datestr + "\r\n");

                                // Without a session id, with an unknown duration, or with seeking
                                // turned off, the playlist has one entry at the converter's next
                                // TS sequence and no end tag, so the player keeps reloading it as
                                // a live list. Otherwise the whole duration is listed at once.
                                if (strSessionID.Length == 0 || converter.SourceDuration <= 0 || bPossibleSeekingLive == false)
                                {
                                    String strbody =
                                        "#EXTINF:{1},\r\n" +
                                        "/file.ts?rtc=1&id={0}&seq={2}\r\n";
                                    sbData.Append(String.Format(strbody, HttpUtility.UrlPathEncode(converter.ObjectID.ToString()),1, converter.TSNextSequence));
                                    body =
                                        "#EXTM3U\r\n" +
                                        "#EXT-X-TARGETDURATION:{0}\r\n" +
                                        "#EXT-X-MEDIA-SEQUENCE:{1}\r\n" +
                                        "{2}";
                                    body = String.Format(body, 1,converter.TSNextSequence, sbData.ToString());
                                }
                                else
                                {
                                    // VOD삼을 지원하기 위해서 안드로이드와 동일한 관리방식을 명시한것
                                    long littstime = 0;
                                    // Segments are cut every buffer interval from 0 up to the
                                    // duration in milliseconds, and each start time is also queued
                                    // on the converter. With 3-second segments and a duration of
                                    // 7: entries at 0, 3000 and 6000 with EXTINF 3, 3 and 1, and a
                                    // target duration of 6.
                                    long ltotaltime = (long)converter.SourceDuration * 1000;
                                    while (littstime < ltotaltime)
                                    {
                                        sbData.Append(String.Format(System.Globalization.CultureInfo.InvariantCulture, "#EXTINF:{0},\r\n", (float)(ltotaltime - littstime >= iIphoneBufferTimeOnSec * 1000 ? iIphoneBufferTimeOnSec * 1000 : ltotaltime - littstime) / 1000));
                                        sbData.Append(String.Format("/file.ts?rtc=1&id={0}&time={1}\r\n", HttpUtility.UrlPathEncode(converter.ObjectID.ToString()), littstime.ToString()));
                                        converter.EnqueSeekTimeForIphone(littstime);

                                        littstime += iIphoneBufferTimeOnSec * 1000;
                                    }
                                    sbData.Append("#EXT-X-ENDLIST\r\n");
                                    body = "#EXTM3U\r\n"
                                        + "#EXT-X-TARGETDURATION:{0}\r\n"
                                        + "#EXT-X-MEDIA-SEQUENCE:{1}\r\n"
                                        + "{2}";
                                    body = String.Format(body, iIphoneBufferTimeOnSec * 2, 1, sbData.ToString());
                                }
                                if (bClient == false)
                                    sbData.Append("#EXT-X-ENDLIST\r\n");
                            }
                            else
                            {
                                sbResponse.Append("HTTP/1.1 200 OK\r\n");
                                sbResponse.Append("Server: Velmerel Mini Stream Server\r\n");
                                sbResponse.Append("Content-Type: text/plain\r\n");
                                sbResponse.Append("Accept-Ranges: bytes\r\n");
                                body = "지원하지 않는 형식입니다 ";
                            }
                            byte[] outdata = Encoding.UTF8.GetBytes(body);
                            // Plus three for the BOM bytes written ahead of the body.
                            sbResponse.Append(String.Format("Content-Length: {0}\r\n", outdata.Length + 3));
                            sbResponse.Append("\r\n");
                            client.m_net.Write(sbResponse.ToString());
                            WriteLog(sbResponse.ToString());
                            byte[] BOM = { 0xEF, 0xBB, 0xBF };
                            client.m_net.Write(BOM, 0, 3);
                            client.m_net.Write(outdata, 0, outdata.Length);
                            if (bClient == false)
                            {
                                converter = null;
                            }
                        }


                    }

                    // 카메라 oem 일 경우 live로 변환?
                    if (Path.GetFileName(path) == "camera.mp4")
                    {
                        // A webcam playlist is keyed by session id or a new Guid, like the
                        // converters. An existing webcam source for that id is reused, otherwise a
                        // new one is opened for MPEG-TS output, and the list has one 3-second
                        // entry at the source's current TS sequence.
                        StringBuilder sbData = new StringBuilder();
                        String strSessionID = requestParser.GetHeadProperty("X-Playback-Session-Id");
                        Guid newGuid;
                        if (strSessionID == "")
                            newGuid = Guid.NewGuid();
                        else
                            newGuid = new Guid(strSessionID);

                        
                        Source_WebCam converter = Source_WebCam.GetActiveWebCamSource(newGuid);
                        if (converter == null)
                        {
                            converter = new Source_WebCam();
                            if (strSessionID.Length > 0)
                            {
                                converter.SetID(strSessionID);
                            }
                            converter.OpenForMPEG2TS();
                        }
                        if (converter != null)
                        {
                            sbResponse.Append("HTTP/1.1 200 OK\r\n");
                            sbResponse.Append("Server: Velmerel Mini Stream Server\r\n");
                            sbResponse.Append("Content-Type: application/x-mpegURL\r\n");

                            sbData.Append(String.Format("#EXTINF:{0},\r\n", 3));
                            sbData.Append(String.Format("/camera.ts?camid={0}&seq={1}\r\n", HttpUtility.UrlPathEncode(converter.ObjectID.ToString()),converter.TSSequenceNumber));

                            String body = "#EXTM3U\r\n"
                                + "#EXT-X-TARGETDURATION:{0}\r\n"
                                + "#EXT-X-MEDIA-SEQUENCE:{1}\r\n"
                                + "{2}\r\n";
                            body = String.Format(body, 3,converter.TSSequenceNumber, sbData.ToString());

                            byte[] outdata = Encoding.UTF8.GetBytes(body);
                            sbResponse.Append(String.Format("Content-Length: {0}\r\n", outdata.Length + 3));
                            sbResponse.Append("\r\n");
                            client.m_net.Write(sbResponse.ToString());
                            WriteLog(sbResponse.ToString());
                            WriteLog(body);
                            byte[] BOM = { 0xEF, 0xBB, 0xBF };
                            client.m_net.Write(BOM, 0, 3);
                            client.m_net.Write(outdata, 0, outdata.Length);

                        }

                    }
                    else
                    {
                        sbResponse.Append("HTTP/1.1 400 OK\r\n");                        
                    }

                }
                // 아이폰에서 Live 모드에서 컨버팅된 ts 전송
                else if (ext == ".ts")
                {
                    int sampleid = 0;
                    long time = -1;

                    bool bSpecialView = false;

                    // rtc=1 means the 'id' query holds a converter's Guid. Otherwise 'path' holds
                    // a file path, 'camid' holds a webcam source's Guid, and with none of these
                    // the .ts name is mapped back to the .mp4 beside it.
                    if (requestParser.m_HttpQueryString.ContainsKey("rtc"))
                    {
                        bSpecialView = (String)requestParser.m_HttpQueryString["rtc"] == "1";
                    }

                    if (requestParser.m_HttpQueryString.ContainsKey(bSpecialView ? "id" : "path"))
                    {
                        path = (String)requestParser.m_HttpQueryString[bSpecialView ? "id" : "path"];
                        bSmartphone = true;
                    }
                    else if (requestParser.m_HttpQueryString.ContainsKey("camid"))
                    {
                        path = (String)requestParser.m_HttpQueryString["camid"];
                        bSmartphone = true;
                        bCameraLive = true;
                    }
                    else
                        path = Path.GetDirectoryName(path) + "\\" + Path.GetFileNameWithoutExtension(path) + ".mp4";

                    if (requestParser.m_HttpQueryString.ContainsKey("seq"))
                    {
                        sampleid =  Convert.ToInt32((String)requestParser.m_HttpQueryString["seq"]);
                    }
                    // 'time' is the segment start in milliseconds from the VOD playlist; without
                    // it, -1 is passed to GetTS2Piece.
                    if (requestParser.m_HttpQueryString.ContainsKey("time"))
                    {
                        time = Convert.ToInt64(requestParser.m_HttpQueryString["time"]);
                    }

                    // 웹캠 라이브 - 순차적으로 실행되면 문제가 되지만, 번호가 뒤엉켜 들어오면 live로 한번 이용해보자
                    if (bCameraLive)
                    {
                        // Waits up to 15 seconds for the webcam's next TS chunk, checking every
                        // 300 ms. If none arrives, or the Guid names no source, nothing is written
                        // and the caller just closes the connection.
                        Guid clientid = new Guid(path);
                        Source_WebCam converter = Source_WebCam.GetActiveWebCamSource(clientid);
                        if (converter != null)
                        {
                            CheckTimeSpane check = new CheckTimeSpane();
                            check.Start();

                            while (check.End() < 15000)
                            {
                                byte[] arrTS = converter.DequeTSStream();
                                if (arrTS != null)
                                {
                                    TransferTSFile(client, null, 0, 0, arrTS);
                                    break;
                                }
                                Thread.Sleep(300);
                            }
                        }
                    }
                    else
                    {
                        // Live Converting
                        if (bSpecialView)
                        {
                            // The converter is polled every 50 ms, for up to 15 seconds, for the
                            // piece that starts at 'time'.
                            Guid clientid = new Guid(path);
                            FileConverter converter = null;
                            if (m_TsStreamHash.ContainsKey(clientid))
                            {
                                converter = (FileConverter)m_TsStreamHash[clientid];
                            }



                            if (converter != null)
                            {
                                CheckTimeSpane check = new CheckTimeSpane();
                                check.Start();

                                while (check.End() < 15000)
                                {
                                    byte[] arrTS = converter.GetTS2Piece(time);
                                    if (arrTS != null)
                                    {
                                        TransferTSFile(client, null, 0, 0, arrTS);
                                        break;
                                    }
                                    Thread.Sleep(50);
                                }
                            }
                        }
                        // 조각 파일을 얻는 방식
                        else
                        {
                            // 'id' and 'eid' are the first and last sample of the segment, as case
                            // 1 wrote them into the playlist; eid is -1 when it is absent.
                            int startid = 0;
                            int endid = -1;

                            if (requestParser.m_HttpQueryString.ContainsKey("id"))
                            {
                                startid = Convert.ToInt32((String)requestParser.m_HttpQueryString["id"]);
                            }
                            if (requestParser.m_HttpQueryString.ContainsKey("eid"))
                            {
                                endid = Convert.ToInt32((String)requestParser.m_HttpQueryString["eid"]);
                            }

                            // Paths outside the movie folder get no reply.
                            if (IsUnderMoviePath(path))
                                TransferTSFile(client, path, startid, endid, null);
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                WriteLog(ex);
            }
        }

        #endregion

        /// <summary>
        /// Sends one MPEG-TS segment as an HTTP reply. Callers pass either mp4filename with a
        /// sample range, which is converted into a temporary .ts file in the startup folder, or TS
        /// bytes that are ready to send. Both are sent in chunks of at most 8192 bytes and stop at
        /// the first failed write.
        /// </summary>
        void TransferTSFile(RtspAcceptClient client, String mp4filename, int startid, int endid, byte[] tsstream)
        {
            StringBuilder sbResponse = new System.Text.StringBuilder();
            sbResponse.Append("HTTP/1.1 200 OK\r\n");
            sbResponse.Append("Server: Velmerel Mini Stream Server\r\n");
            sbResponse.Append("Content-Type: video/MP2T\r\n");
            sbResponse.Append("Accept-Ranges: bytes\r\n");

            FileInfo info = null;
            if (mp4filename != null)
            {
                // A new Guid name gives each concurrent request its own temporary file.
                String tsfile = Application.StartupPath + "/" + Guid.NewGuid() + ".ts";

                ConvertToTS Converter = new ConvertToTS();

                // The output file is set before Open, which converts samples startid through
                // endid.
                Converter.SaveTsFile(tsfile);

                Converter.Open(mp4filename, startid, endid, true);
                Converter.Close();

                info = new FileInfo(tsfile);
                // The size is taken from the converted file once Close has finished writing it.
                sbResponse.Append(String.Format("Content-Length: {0}\r\n", info.Length));
            }
            else
            {
                if (tsstream != null)
                {
                    sbResponse.Append(String.Format("Content-Length: {0}\r\n", tsstream.Length));
                }
            }
            sbResponse.Append("\r\n");


            client.m_net.Write(sbResponse.ToString());
            WriteLog(sbResponse.ToString());
            int readnet = 0;
            if (mp4filename != null)
            {
                FileStream fs = info.Open(FileMode.Open, FileAccess.Read);
                byte[] tsbyte = new byte[8192];
                while (readnet < info.Length)
                {
                    int readbyte = fs.Read(tsbyte, 0, tsbyte.Length);

                    if (readbyte > 0)
                    {
                        if (client.m_net.Write(tsbyte, 0, readbyte) == false)
                        {
                            WriteLog("[Response_HTTP] ts 파일  전송오류");
                            break;
                        }
                    }
                    readnet += readbyte;
                }
                fs.Close();
                fs.Dispose();
                // The temporary file is removed even when sending stopped early.
                info.Delete();
                tsbyte = null;
            }
            else
            {
                while (readnet < tsstream.Length)
                {
                    // Chunk sizes for 20000 bytes are 8192, 8192 and 3616.
                    int readbyte = tsstream.Length - readnet > 8192 ? 8192 : tsstream.Length - readnet;
                    if (client.m_net.Write(tsstream, readnet, readbyte) == false)
                    {
                        WriteLog("[Response_HTTP] ts 파일  전송오류");
                        break;
                    }
                    readnet += readbyte;
                }
            }
            WriteLog("[Response_HTTP] 전송 종료");
        }

        /// <summary>
        /// Every 3 seconds, removes one session whose SessionExit flag is set, and closes and
        /// removes one converter that has gone more than 20000 without a read. Each scan stops
        /// after its first change, because a Hashtable cannot be changed while a foreach over it is
        /// running. On shutdown it closes every session, then closes and removes converters one at
        /// a time until the table is empty.
        /// </summary>
        void ThreadForCheckSession()
        {
            try
            {
                while (m_monitor_check.IsContinue)
                {
                    m_monitor_check.Sleep(3000);

                    lock (RtspSession.m_sessionTable.SyncRoot)
                    {
                        foreach (object o in RtspSession.m_sessionTable.Values)
                        {
                            RtspSession session = (RtspSession)o;
                            long sessionid = session.SessionID;
                            if (session.SessionExit == true)
                            {
                                RtspSession.RemoveSession(session);
                                break;
                            }
                        }
                    }
                    lock (m_TsStreamHash.SyncRoot)
                    {
                        foreach (object o in m_TsStreamHash.Values)
                        {
                            FileConverter converter = (FileConverter)o;
                            if (converter.LastGetTSStreamInterval > 20000)  // 20초간 get 이 발생하지 않으면
                            {
                                WriteLog("[ThreadForCheckSession] Too Long Deque : " + converter.LastGetTSStreamInterval);
                                converter.Close();
                                lock (m_TsStreamHash.SyncRoot)
                                {
                                    m_TsStreamHash.Remove(converter.ObjectID);
                                }
                                break;
                            }
                        }
                    }
                }
                lock (RtspSession.m_sessionTable.SyncRoot)
                foreach (object o in RtspSession.m_sessionTable.Values)
                {
                    RtspSession session = (RtspSession)o;
                    session.Close();
                }
                // One converter is taken per pass and removed after the enumeration ends, so the
                // table is never changed while it is being enumerated.
                while (m_TsStreamHash.Count > 0)
                {
                    Guid guid = Guid.Empty;
                    foreach (object o in m_TsStreamHash.Values)
                    {
                        FileConverter s = (FileConverter)o;

                        guid = s.ObjectID;
                        s.Close();
                        break;
                    }
                    lock (m_TsStreamHash.SyncRoot)
                    {
                        m_TsStreamHash.Remove(guid);
                    }
                }
                m_TsStreamHash.Clear();
            }
            catch (Exception ex)
            {
                WriteLog(ex);
            }
            m_monitor_check.ThreadExit();
        }

        /// <summary>
        /// Accept loop. It binds the listener on RtspPort, rebinds when the option no longer
        /// matches the bound port, and retries every 2 seconds when binding fails. Each accepted
        /// connection gets an RtspAcceptClient and its own background thread running
        /// ThreadForAcceptClient, so the loop returns to accepting at once.
        /// </summary>
        void ThreadForRtstListen()
        {
            try
            {
                while (m_monitor_listen.IsContinue)
                {
                    if (m_listen != null)
                    {
                        if (((IPEndPoint)m_listen.LocalEndpoint).Port != m_option.RtspPort)
                        {
                            WriteLog("포트변경 리슨 소켓 초기화함");
                            m_listen.Stop();
                            m_listen = null;
                        }
                    }
                    if (m_listen == null)
                    {
                        m_listen = new TcpListener(m_option.RtspPort);
                        WriteLog("시슨 소켓 새성 : port = " + m_option.RtspPort);
                        try
                        {
                            m_listen.Start();
                        }
                        catch (Exception ex)
                        {
                            WriteLog(ex);
                            m_listen = null;
                            m_monitor_listen.Sleep(2000);
                        }
                    }
                    if (m_listen != null)
                    {
                        // Blocks until a client connects, so the loop condition is checked again
                        // only after that.
                        TcpClient tcpClient = m_listen.AcceptTcpClient();
                        if (tcpClient != null && tcpClient.Connected == true)
                        {
                            RtspAcceptClient acceptedClient = new RtspAcceptClient();
                            acceptedClient.m_net.Accept(tcpClient);
                            WriteLog("사용자 접속: " + tcpClient.Client.RemoteEndPoint.ToString());

                            Thread t = new Thread(ThreadForAcceptClient);
                            t.IsBackground = true;
                            t.Start(acceptedClient);
                        }
                        else
                        {
                            m_monitor_listen.Sleep(2000);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog(ex);
            }
            m_monitor_listen.ThreadExit();
        }
        /// <summary>
        /// Stops the accept and cleanup threads through their monitors. Clearing m_monitor_listen
        /// also ends the ThreadForRelay loop. Connection threads are background threads and are not
        /// stopped here.
        /// </summary>
        public override void Close()
        {
            try
            {
                if (m_monitor_listen != null)
                {
                    m_monitor_listen.Delete(true, null, m_listen);
                    m_monitor_listen = null;
                    m_listen = null;
                }
                if (m_monitor_check != null)
                {
                    m_monitor_check.Delete(true, null, null);
                    m_monitor_check = null;
                }
            }
            catch (Exception ex)
            {
                WriteLog(ex);
            }
            base.Close();
        }
    }
}
