using System;

namespace IxvoTor
{
    /// <summary>
    /// The RTSP client: connects to a server, plays its stream and receives announced streams.
    /// Only the members its callers use are declared here; they do not yet talk to a server.
    /// </summary>
    public class RtspClient : StreamObject
    {
        public SDP m_sdp = new SDP();
        string m_session = "";

        public string RtspSession { get { return m_session; } }

        public bool Connect(string url, deletage_Stream_Callback callback)
        {
            return false;
        }

        public bool StartPlayer(int rtpport, double starttime, bool b0, bool b1, bool b2, string savepath, RTSP_Callback_ImageDataKind imgkind, bool b3, bool bTCP)
        {
            return false;
        }

        public void EndPlayer(bool bWait)
        {
        }

        public void SetStreamImgUpdateEvent(string eventname)
        {
        }

        public IntPtr DecodedImgData(ref int imgflag)
        {
            return IntPtr.Zero;
        }

        public bool IsPlaying()
        {
            return false;
        }

        public void BeginSaveFile(string filepath)
        {
        }

        public void EndSaveFile()
        {
        }

        public void SerCheckPacketMarker(bool bCheck)
        {
        }

        public void Init_ReceiveAudioStream(bool bAudio)
        {
        }

        public void StartAnnounceRecv(int udpbaseport, string session)
        {
            m_session = session;
        }
    }
}
