/*
 * Holds the parts of RTCP packets: a reception report block that writes itself in the 24-byte
 * big-endian wire layout, and the SDES chunk and item containers that RtcpPacketSDES fills and
 * serialises.
 */
namespace IxvoTor
{
    public class RtcpPacketReport
    {
        public uint m_SSRCOfSource = 0;
        public byte m_FactionLost = 0;
        /// <summary>
        /// Cumulative packets lost; only its low 24 bits reach the wire.
        /// </summary>
        public uint m_CNPL = 0;
        public ushort m_SeqCycleCount = 0;
        public ushort m_LastSeq = 0;
        public uint m_Jitter = 0;
        public byte[] m_LastSRTimestamp = new byte[4];
        public uint m_DelaySinceLastSR = 0;

        /// <summary>
        /// Writes each multi-byte field most significant byte first at a fixed offset: SSRC 0-3,
        /// fraction 4, lost 5-7, sequence 8-11, jitter 12-15, last SR 16-19 and delay 20-23.
        /// </summary>
        public byte[] ToArray()
        {
            byte[] reportbytes = new byte[24];

            reportbytes[0] = (byte)((m_SSRCOfSource >> 24) & 0xff);
            reportbytes[1] = (byte)((m_SSRCOfSource >> 16) & 0xff);
            reportbytes[2] = (byte)((m_SSRCOfSource >> 8) & 0xff);
            reportbytes[3] = (byte)(m_SSRCOfSource & 0xff);

            reportbytes[4] = m_FactionLost;

            reportbytes[5] = (byte)((m_CNPL >> 16) & 0xff);
            reportbytes[6] = (byte)((m_CNPL >> 8) & 0xff);
            reportbytes[7] = (byte)(m_CNPL & 0xff);

            reportbytes[8] = (byte)((m_SeqCycleCount >> 8) & 0xff);
            reportbytes[9] = (byte)(m_SeqCycleCount & 0xff);

            reportbytes[10] = (byte)((m_LastSeq >> 8) & 0xff);
            reportbytes[11] = (byte)(m_LastSeq & 0xff);

            reportbytes[12] = (byte)((m_Jitter >> 24) & 0xff);
            reportbytes[13] = (byte)((m_Jitter >> 16) & 0xff);
            reportbytes[14] = (byte)((m_Jitter >> 8) & 0xff);
            reportbytes[15] = (byte)(m_Jitter & 0xff);

            reportbytes[16] = m_LastSRTimestamp[0];
            reportbytes[17] = m_LastSRTimestamp[1];
            reportbytes[18] = m_LastSRTimestamp[2];
            reportbytes[19] = m_LastSRTimestamp[3];

            reportbytes[20] = (byte)((m_DelaySinceLastSR >> 24) & 0xff);
            reportbytes[21] = (byte)((m_DelaySinceLastSR >> 16) & 0xff);
            reportbytes[22] = (byte)((m_DelaySinceLastSR >> 8) & 0xff);
            reportbytes[23] = (byte)(m_DelaySinceLastSR & 0xff);

            return reportbytes;
        }
    }
    public class RtcpSDESItem
    {
        public RtcpSDESItemKind kind;
        /// <summary>
        /// The byte count of content as written on the wire; RtcpPacketSDES sets it from the UTF-8
        /// encoding.
        /// </summary>
        public byte length = 0;
        public string content = "";
    }
    public class RtcpSDESChunk
    {
        public uint m_csrc = 0;
        /// <summary>
        /// Items in insertion order, which is the order they are written out.
        /// </summary>
        public System.Collections.Generic.List<RtcpSDESItem> m_items = new System.Collections.Generic.List<RtcpSDESItem>();
    }
}
