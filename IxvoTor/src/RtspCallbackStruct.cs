/*
 * Shared enums and delegate signatures for the RTSP, RTP/RTCP, MPEG-2 TS and decoding code: status
 * and result codes, source, stream, track and codec kinds, and callback shapes for stream events,
 * captured frames and received UDP packets.
 */
using System;


namespace IxvoTor
{
    /// <summary>
    /// The negative value stands for failures that have no RTSP status; the other values match RTSP
    /// response codes.
    /// </summary>
    public enum RtspResponseStatus
    {
        UNKNOWNERR = -1,
        OK = 200,
        unauthorized = 401,
        NotFound = 404
    }

    public enum RtspSourceKind
    {
        No = 0,
        packetfile = 1,
        mp4file = 2,
        camera = 3,
        live = 4,
    }
    public enum RtspTrackKind
    {
        video = 0,
        audio = 1,
    }
    public enum RtspPlayerStatus
    {
        Start = 0,
        Playing = 1,
        End = 2,
    }
    /// <summary>
    /// Declared out of numeric order, the values group by range: below 20 for RTSP, RTP and RTCP
    /// events, the 20s for decoded images, the 30s for transport-stream data, and 100 for errors.
    /// </summary>
    public enum RTSP_Callback_Status
    {
        recv_RTP = 0,
        recv_RTSP_OPTIONS = 4,
        recv_RTCP = 1,
        send_RTP = 3,
        RTSP_DESCRIPTION = 5, End = 2, session_recv_RTCP = 10, relay_RTP = 11, relay_RTCP = 12,

        Decoded = 20, DecodedBmpImg = 21, DecodedBmpImgTest = 22,

        recv_TS = 30, TS_Complete_PES = 31, MediaUnit = 32, Mediaunit_OLD = 33,
        Error = 100
    };

    public enum RTSP_Callback_ImageDataKind
    {
        NO=0,
        I420=1,
        BMP=2,
    }


    public enum RTSP_EXIT_CODE
    {
        UNKNOWN = 0,
        STOP = 1,
        NOPACKET = 2,
        FAILDECODE = 3,
    }

    public enum ObderelRtspStaus
    {
        success = 0,
        unknownerr = 1,
        alreadyrun = 2,
        cannottostreamserver = 3,
        cannotplay = 4,
    }
    public enum RtspTrackPlayStatus
    {
        success = 0,
        notpacket = 1,
        faildecode = 2,
        fail = 3,
    }
    public enum StreamKind
    {
        UNKNOWN = 0,

        RTSP = 1,

        MPEG2_TS = 2,

        MP4FILE = 3,

        LIVE = 4,

        CONVERT = 5,

        WEBCAMERA = 6,

        VIDEOFILE = 7,
    }

    /// <summary>
    /// Audio codecs are numbered below 1000 and video codecs from 1000 upward.
    /// </summary>
    public enum CodecKind
    {
        Unknown = -1,
        MP4A = 0,
        AAC = 1,
        MP4V = 1000,
        H264 = 1001,
    }

    /// <summary>
    /// Values are the RTCP packet type numbers carried in each packet header; Non marks no packet
    /// type.
    /// </summary>
    public enum RtcpPacketKind
    {
        Non = 0,
        SR = 200,
        RR = 201,
        SDES = 202,
        BYE = 203,
        Application = 204,
    }

    /// <summary>
    /// SDES item type codes as they appear in RTCP SDES chunks; END terminates an item list.
    /// </summary>
    public enum RtcpSDESItemKind
    {
        END = 0,
        CNAME = 1,
        NAME = 2,
        EMAIL = 3,
        PHONE = 4,
        LOC = 5,
        TOOL = 6,
        NOTE = 7,
        PRIV = 8,
    }

    public enum WaveFormats
    {
        Pcm = 1,
        Float = 3,
    }

    /// <summary>
    /// Values of the two-bit adaptation field control in an MPEG-2 TS packet header.
    /// </summary>
    internal enum enumMPEG2TS_AdaptationField
    {
        Reserved = 0,
        OnlyPayload = 1,
        OnlyAdaptation = 2,
        AdaptationAndPayload = 3,
    }

    public delegate void LPFN_VCAPTURE_CALLBACK_PROC(IntPtr pData, int datalen, int width, int height);

    public delegate void delegate_UDPRecvPacket(byte[] data);

    public delegate void deletage_Stream_Callback(RTSP_Callback_Status status, object param1, object param2);
}
