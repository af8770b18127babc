/*
 * Numeric codes used in RTMP messages: the message type ids carried in chunk headers, and the
 * limit type (hard, soft or dynamic) sent with a Set Peer Bandwidth message.
 */
namespace IxvoTor.RTMP
{
    internal enum RtmpMsgType
    {
        SetChunkSize = 1,
        AbortMessage = 2,
        Acknowledgement = 3,
        UserControl_Message = 4,
        WindowAcknowledgementSize = 5,
        SetPeerBandwidth = 6,
        audiodata = 8,
        videodata = 9,
        datamsg_amf3 = 15,
        sharedmsg_amf3 = 16,
        cmdmsg_amf3 = 17,
        datamsg_amf0 = 18,
        sharedmsg_amf0 = 19,
        cmdmsg_amf0 = 20,
        aggregatemsg = 22,
    }

    internal enum RtmpSetPeerBandwidthKind
    {
        hard = 0,
        soft = 1,
        @dynamic = 2,
    }
}
