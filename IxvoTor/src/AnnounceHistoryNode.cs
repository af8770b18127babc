/*
 * Holds the session ID, request URI and optional digest credentials taken from an ANNOUNCE, and
 * uses them to end that session with a TEARDOWN. Request_TearDown builds the request and signs it
 * when credentials exist. It then opens a new TCP connection to the URI's host and port, sends the
 * request, reads one reply and reports whether its status is OK.
 */
using System;

namespace IxvoTor
{
    /*
     * DummyRTSP Server에서 Announce를 수신한 경우 기록되는 구조체
     * 
     */
    public class AnnounceHistoryNode
    {
        #region Attributes

        public String m_AnnounceSession = "";
        public RtspRequestUri m_AnnounceUri = null;
        public Digest_Access_Authentication m_digest = null;
        SolsaFen.LogMsg m_log = null;

        #endregion

        #region Functions

        /// <summary>
        /// Returns false on connection or write failure, a non-OK status, or any exception, such as
        /// a null m_AnnounceUri.
        /// </summary>
        public bool Request_TearDown(SolsaFen.LogMsg log)
        {
            RtspParser req = new RtspParser();
            // Stored first so that every WriteLog call below, including the one in the catch, uses
            // this logger.
            m_log = log;

            try
            {
                // Each call opens its own connection, so the sequence number starts at 1.
                int cseq = 1;

                req.Method = "TEARDOWN";
                req.MethodTail = String.Format("{0} RTSP/1.0", m_AnnounceUri.m_RequestUrlWithoutPort);
                req.SetHeadProperty(RtspHeaderProperty.CSeq, cseq.ToString());
                req.SetHeadProperty(RtspHeaderProperty.Session, m_AnnounceSession);

                //인증정보 있는 경우 TEARDOWN 요청 헤더 수정
                if (null != m_digest)
                {
                    // The digest is computed for the method name, so Method must be set before
                    // this point.
                    String digestString = m_digest.GetHTTPAuthorizationHeader(req.Method);
                    req.SetHeadProperty(RtspHeaderProperty.Authorization, digestString);
                }

                //TEARDOWN 요청 스트링 생성
                String request = req.ToString();

                //RTSP 메시지 로그
                WriteLog(request);

                //새로운 연결을 생성
                LanveNia.ObderelTcpNet tcp = new LanveNia.ObderelTcpNet();
                if (false == tcp.Connect(m_AnnounceUri.m_ServerIP_Domain, m_AnnounceUri.m_ServerPort))
                {
                    WriteLog("[AnnounceHistoryNode][Request_TearDown] Connection Fail");
                    return false;
                }

                //TEARDOWN 요청 메시지 전송
                if (false == tcp.Write(request))
                    return false;

                //응답메시지 수신
                String answer = tcp.Read(-1);

                //RTSP 메시지 로그
                WriteLog(answer);

                //응답메시지 파싱
                RtspParser ans = RtspParser.Parser(answer);

                //OK 요청 유무를 반환
                return (RtspResponseStatus.OK == ans.GetResponseStatus());
            }
            catch (Exception ex)
            {
                WriteLog(ex);
                return false;
            }
        }

        void WriteLog(object ob)
        {
            // With no logger bound, messages are dropped.
            if (null != m_log)
                m_log.write(ob);
        }
        #endregion
    }
}
