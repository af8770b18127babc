/*
 * Counts received packets, lost packets and received bytes from the extended sequence number of
 * each arriving packet.
 */
using System;

namespace IxvoTor
{
    public class NetworkReport
    {
        public UInt64 m_iRecvPacketCount = 0;
        public UInt64 m_iLosePacketCount = 0;
        UInt64 m_iLastPacketLongSeq = 0;
        public UInt64 m_ulRecvBytesLength = 0;

        public void init()
        {
            m_iRecvPacketCount = 0;
            m_iLosePacketCount = 0;
            m_ulRecvBytesLength = 0;
        }

        public void LastPacketSeq(UInt64 startseq, UInt64 longseq, UInt32 size)
        {
            // The received count is the inclusive span from startseq to this packet, not the
            // number of calls.
            m_iRecvPacketCount = longseq - startseq + 1;
            // Zero means no packet seen yet. A jump from 10 to 13 adds 2 lost, an older number
            // counts as a late arrival and takes one back, and a repeat changes nothing.
            if (m_iLastPacketLongSeq == 0)
                m_iLastPacketLongSeq = longseq;
            else
            {
                if (m_iLastPacketLongSeq > longseq)
                {
                    m_iLosePacketCount--;
                }
                else if (m_iLastPacketLongSeq < longseq)
                {
                    m_iLosePacketCount = m_iLosePacketCount + longseq - m_iLastPacketLongSeq - 1;
                    m_iLastPacketLongSeq = longseq;
                }
            }
            m_ulRecvBytesLength += size;
        }

    }
}
