/*
 * Builds the fixed 4-byte RTCP header from public fields that the caller sets.
 */
namespace IxvoTor
{
    /// <summary>
    /// RTCPパケット用ヘッダ
    /// </summary>
    public class RtcpPacketHead
    {

        public byte m_ver = 2;
        public byte m_padding = 0;
        public byte m_ReceptionReportCount = 0;
        public RtcpPacketKind m_packetType = RtcpPacketKind.Non;
        public ushort m_Length = 0;

        /// <summary>
        /// 配列に着替える
        /// </summary>
        /// <returns></returns>
        public byte[] ToArray()
        {
            byte[] header = new byte[4];
            // Version goes in the top two bits, padding at bit 5 and the report count in the low
            // five, so version 2 with count 1 gives 0x81. The length follows, high byte first.
            header[0] = (byte)((m_ver << 6) | (m_padding << 5) | (m_ReceptionReportCount));
            header[1] = (byte)m_packetType;
            header[2] = (byte)(m_Length >> 8);
            header[3] = (byte)(m_Length & 0xff);
            return header;
        }

    }

}
