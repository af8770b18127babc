/*
 * Parses a buffer holding one or more RTCP packets into typed objects, and serialises receiver
 * report, BYE and SDES packets for sending. Extraction walks the buffer packet by packet: it
 * decodes the common 4-byte head, bounds each packet by its word length, and dispatches on packet
 * type to per-type readers. Report blocks go through GetReportListFromStream, which moves a shared
 * offset by reference. Every parsed object keeps its head and a reference to the whole input
 * buffer. The RR and SDES builders keep the head's count and length in step with their contents
 * before MakePacketStream writes them out.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace IxvoTor
{
    public class RtcpPacket
    {
        /// <summary>
        /// Each subclass constructor sets the packet type here; Extraction replaces the whole head
        /// with the one it parsed.
        /// </summary>
        public RtcpPacketHead m_head = new RtcpPacketHead();
        /// <summary>
        /// Extraction stores a reference to the entire input buffer here, not a copy of this
        /// packet's bytes.
        /// </summary>
        public byte[] m_stream = null;
        public long UTCWhenReceive = 0;
        public int TimeDiffBetweenSendandReceive = 0;

        /// <summary>
        /// Returns the packets in buffer order. Packets of unknown type are skipped, and so are
        /// packets too short for their fixed fields. A packet that runs past the end of the buffer
        /// stops the walk.
        /// </summary>
        public static System.Collections.Generic.List<RtcpPacket> Extraction(byte[] netstream)
        {
            //rtcp 패킷을 파싱해서 RtcpPacket 객체 목록에 넣어준다.

            List<RtcpPacket> output = new List<RtcpPacket>();
            int streamOffset = 0;
            // A head needs four bytes, so a shorter tail is ignored.
            while (streamOffset + 4 <= netstream.Length) //StreamOffset은 원본 바이트스트림에서 현재 읽쳐있는 스트림이 어디인지 확인한다.
            {
                int packetStart = streamOffset;
                RtcpPacketHead head = new RtcpPacketHead();

                //read byte
                byte headbyte = netstream[streamOffset];
                // Version is the top two bits, padding the next one, and the low five a count:
                // report blocks for SR and RR, chunks for SDES. E.g. 0x81 gives version 2, no
                // padding and count 1.
                head.m_ver = (byte)((headbyte >> 6) & 0x3);
                head.m_padding = (byte)((headbyte >> 5) & 0x1);
                head.m_ReceptionReportCount = (byte)(headbyte & 0x1f);
                streamOffset = streamOffset + 1;

                head.m_packetType = (RtcpPacketKind)netstream[streamOffset];

                streamOffset = streamOffset + 1;

                // The length field is the packet's size in 32-bit words minus one.
                head.m_Length = RtspEdianConvert.ConvertToUInt16(netstream, streamOffset);
                streamOffset = streamOffset + 2;

                // E.g. an RR with one report has length 7, so it ends 4 + 7 * 4 = 32 bytes after
                // its start: 4 bytes of head, 4 of sender SSRC and one 24-byte report.
                int packetEnd = packetStart + 4 + head.m_Length * 4;
                // The truncated packet and everything after it are dropped; the packets already
                // parsed are still returned.
                if (packetEnd > netstream.Length)
                    break;

                if (head.m_packetType == RtcpPacketKind.SR)
                {
                    // After the head, an SR needs 24 bytes of sender info (SSRC, NTP time, RTP
                    // time, packet and octet counts) plus 24 per report block; a shorter one is
                    // skipped whole.
                    if (streamOffset + 24 + head.m_ReceptionReportCount * 24 > packetEnd)
                    {
                        streamOffset = packetEnd;
                        continue;
                    }
                    RtcpPacketSR rtcpsrPacket = new RtcpPacketSR();
                    rtcpsrPacket.m_head = head;
                    rtcpsrPacket.m_stream = netstream;

                    rtcpsrPacket.m_SSRCOfSender = RtspEdianConvert.ConvertToUInt32(netstream, streamOffset);
                    streamOffset = streamOffset + 4;

                    Buffer.BlockCopy(netstream, streamOffset, rtcpsrPacket.NTPTimestampStream, 0, 8); //버퍼를 복사한다.
                    // NTPTimestampStream keeps the wire bytes for the report echo.
                    rtcpsrPacket.m_NTPTime = RtspEdianConvert.ConvertToUInt64(netstream, streamOffset);
                    streamOffset = streamOffset + 8;

                    rtcpsrPacket.m_RTPTime = RtspEdianConvert.ConvertToUInt32(netstream, streamOffset);
                    streamOffset = streamOffset + 4;

                    rtcpsrPacket.m_PacketCount = RtspEdianConvert.ConvertToUInt32(netstream, streamOffset);
                    streamOffset = streamOffset + 4;

                    rtcpsrPacket.m_OctetCount = RtspEdianConvert.ConvertToUInt32(netstream, streamOffset);
                    streamOffset = streamOffset + 4;
                    rtcpsrPacket.m_reports = GetReportListFromStream(netstream, ref streamOffset, head.m_ReceptionReportCount);
                    output.Add(rtcpsrPacket);
                }
                else if (head.m_packetType == RtcpPacketKind.RR)
                {
                    // An RR needs the 4-byte sender SSRC plus 24 bytes per report block.
                    if (streamOffset + 4 + head.m_ReceptionReportCount * 24 > packetEnd)
                    {
                        streamOffset = packetEnd;
                        continue;
                    }
                    RtcpPacketRR rtcprrPacket = new RtcpPacketRR();
                    rtcprrPacket.m_head = head;
                    rtcprrPacket.m_stream = netstream;
                    rtcprrPacket.m_SSRCOfSender = RtspEdianConvert.ConvertToUInt32(netstream, streamOffset);
                    streamOffset = streamOffset + 4;
                    rtcprrPacket.m_reports = GetReportListFromStream(netstream, ref streamOffset, head.m_ReceptionReportCount);
                    output.Add(rtcprrPacket);
                }
                else if (head.m_packetType == RtcpPacketKind.Application)
                {
                    // The SSRC and the four-character name take 8 bytes, which also keeps applen
                    // below from going negative.
                    if (streamOffset + 8 > packetEnd)
                    {
                        streamOffset = packetEnd;
                        continue;
                    }
                    RtcpPacketApplication appPacket = new RtcpPacketApplication();
                    appPacket.m_head = head;
                    appPacket.m_stream = netstream;
                    appPacket.m_csrc = RtspEdianConvert.ConvertToUInt32(netstream, streamOffset);
                    streamOffset = streamOffset + 4;
                    appPacket.name = System.Text.Encoding.ASCII.GetString(netstream, streamOffset, 4);
                    streamOffset = streamOffset + 4;

                    // The length counts the SSRC and name as two words, and the rest is
                    // application data. E.g. length 4 gives 8 data bytes.
                    int applen = (head.m_Length - 2) * 4;
                    if (applen > 0)
                    {
                        appPacket.appdata = new byte[applen];
                        Buffer.BlockCopy(netstream, streamOffset, appPacket.appdata, 0, applen);
                        streamOffset = streamOffset + applen;
                    }

                    output.Add(appPacket);
                }
                else if (head.m_packetType == RtcpPacketKind.SDES)
                {
                    RtcpPacketSDES SDESPacket = new RtcpPacketSDES();
                    SDESPacket.m_head = head;
                    SDESPacket.m_stream = netstream;

                    // The count field gives the number of chunks; reading also stops when fewer
                    // than 4 bytes remain for a chunk's SSRC.
                    while (SDESPacket.m_chunks.Count < head.m_ReceptionReportCount && streamOffset + 4 <= packetEnd)
                    {
                        RtcpSDESChunk chunk = new RtcpSDESChunk();
                        chunk.m_csrc = RtspEdianConvert.ConvertToUInt32(netstream, streamOffset);
                        SDESPacket.m_chunks.Add(chunk);
                        streamOffset = streamOffset + 4;

                        while (streamOffset < packetEnd)
                        {
                            RtcpSDESItem item = new RtcpSDESItem();
                            item.kind = (RtcpSDESItemKind)netstream[streamOffset];
                            streamOffset = streamOffset + 1;
                            // A kind outside CNAME..PRIV ends the chunk if it is END, whose byte
                            // has already been consumed. Any other kind throws out of Extraction,
                            // so the caller gets the exception instead of a list.
                            if (item.kind < RtcpSDESItemKind.CNAME || item.kind > RtcpSDESItemKind.PRIV)
                            {
                                if (item.kind == RtcpSDESItemKind.END)
                                {
                                    break; //END
                                }
                                throw new Exception("unknown SDES item kind");
                            }
                            // An item cut off by the packet end closes the chunk without being
                            // added.
                            if (streamOffset >= packetEnd)
                                break;
                            item.length = netstream[streamOffset];
                            streamOffset = streamOffset + 1;
                            if (streamOffset + item.length > packetEnd)
                                break;

                            item.content = Encoding.UTF8.GetString(netstream, streamOffset, item.length);
                            streamOffset = streamOffset + item.length;

                            chunk.m_items.Add(item);
                        }
                        // Skips to the next 32-bit boundary after END. Buffer offsets have the
                        // same alignment as packet offsets, because the first packet starts at 0
                        // and each packet spans whole words. E.g. a chunk at offset 4 with one
                        // CNAME item "cam": the SSRC brings it to 8, kind and length to 10, the
                        // text to 13, END to 14, and padding to 16.
                        int remain = streamOffset % 4;
                        if (remain > 0)
                            streamOffset += (4 - remain);
                    }

                    output.Add(SDESPacket);
                }
                else if (head.m_packetType == RtcpPacketKind.BYE)
                {
                    RtcpBacketBye byepacket = new RtcpBacketBye();
                    byepacket.m_head = head;
                    byepacket.m_stream = netstream;
                    // Only the first SSRC is read; any further sources are passed over by the jump
                    // to packetEnd.
                    if (streamOffset + 4 <= packetEnd)
                    {
                        byepacket.m_csrc = RtspEdianConvert.ConvertToUInt32(netstream, streamOffset); streamOffset = streamOffset + 4;
                    }
                    if (streamOffset < packetEnd) //reason for leaving
                    {
                        byte len = netstream[streamOffset];
                        streamOffset = streamOffset + 1;
                        if (streamOffset + len <= packetEnd)
                        {
                            string reason = Encoding.UTF8.GetString(netstream, streamOffset, len);
                        }
                    }

                    output.Add(byepacket);
                }
                // Jumping to the bound from the length field passes over padding, unread fields
                // and unknown types alike, whatever the branch consumed.
                streamOffset = packetEnd;
            }
            return output;
        }
        /// <summary>
        /// Reads count consecutive 24-byte report blocks starting at offset, with no bounds checks,
        /// so callers must verify the space first. Afterwards, offset is left just past the last
        /// block.
        /// </summary>
        private static System.Collections.Generic.List<RtcpPacketReport> GetReportListFromStream(byte[] netstream, ref int offset, int count)
        {
            System.Collections.Generic.List<RtcpPacketReport> reports = new List<RtcpPacketReport>();
            while (reports.Count < count)
            {
                RtcpPacketReport report = new RtcpPacketReport();
                report.m_SSRCOfSource = RtspEdianConvert.ConvertToUInt32(netstream, offset);
                offset = offset + 4;

                // Fraction lost is one byte, followed by the 24-bit cumulative lost count.
                report.m_FactionLost = netstream[offset];
                offset = offset + 1;

                byte[] b = new byte[4];
                // The 24-bit lost count goes into the low three bytes of a 4-byte buffer for the
                // big-endian read.
                Array.Copy(netstream, offset, b, 1, 3);
                report.m_CNPL = RtspEdianConvert.ConvertToUInt32(b, 0);
                offset = offset + 3;

                // These two 16-bit values are the high and low halves of the extended highest
                // sequence number: the cycle count, then the last sequence.
                report.m_SeqCycleCount = RtspEdianConvert.ConvertToUInt16(netstream, offset);
                offset = offset + 2;

                report.m_LastSeq = RtspEdianConvert.ConvertToUInt16(netstream, offset);
                offset = offset + 2;

                report.m_Jitter = RtspEdianConvert.ConvertToUInt32(netstream, offset);
                offset = offset + 4;

                // The last-SR stamp is kept as raw bytes in wire order, so ToArray can write it
                // back unchanged.
                report.m_LastSRTimestamp[0] = netstream[offset]; offset = offset + 1;
                report.m_LastSRTimestamp[1] = netstream[offset]; offset = offset + 1;
                report.m_LastSRTimestamp[2] = netstream[offset]; offset = offset + 1;
                report.m_LastSRTimestamp[3] = netstream[offset]; offset = offset + 1;

                report.m_DelaySinceLastSR = RtspEdianConvert.ConvertToUInt32(netstream, offset);
                offset = offset + 4;

                reports.Add(report);
            }
            return reports;

        }
    }
    public class RtcpPacketSR : RtcpPacket
    {
        public uint m_SSRCOfSender = 0;
        public UInt64 m_NTPTime = 0;
        public uint m_RTPTime = 0;
        public uint m_PacketCount = 0;
        public uint m_OctetCount = 0;
        public byte[] NTPTimestampStream = new byte[8];
        public System.Collections.Generic.List<RtcpPacketReport> m_reports = null;
        public RtcpPacketSR()
        {
            m_head.m_packetType = RtcpPacketKind.SR;
        }
        /// <summary>
        /// Copies bytes 2 to 5 of the raw 8-byte NTP stamp. These are the middle 32 bits (the low
        /// half of the seconds and the high half of the fraction), the form a reception report
        /// echoes as its last-SR value. buffer must hold at least four bytes.
        /// </summary>
        public void GetNTPTimeMiddle32bit(ref byte[] buffer) //NTPTimestamp 중간 datastamp 뽑아서 add
        {
            buffer[0] = NTPTimestampStream[2];
            buffer[1] = NTPTimestampStream[3];
            buffer[2] = NTPTimestampStream[4];
            buffer[3] = NTPTimestampStream[5];
        }
    }
    public class RtcpPacketRR : RtcpPacket
    {
        public uint m_SSRCOfSender = 0;
        public System.Collections.Generic.List<RtcpPacketReport> m_reports = new List<RtcpPacketReport>();

        /// <summary>
        /// Writes the head, then the sender SSRC, then each report's 24 bytes in list order. The
        /// ArrayList boxes each byte, and the loop unboxes them into the result array.
        /// </summary>
        public byte[] MakePacketStream()
        {
            System.Collections.ArrayList bytearray = new System.Collections.ArrayList();
            bytearray.AddRange(m_head.ToArray());
            bytearray.AddRange(RtspEdianConvert.ConvertToOtherEdianStream(m_SSRCOfSender));
            foreach (RtcpPacketReport report in m_reports)
            {
                bytearray.AddRange(report.ToArray());
            }

            byte[] buffer = new byte[bytearray.Count];
            for (int i = 0; i < buffer.Length; i++)
                buffer[i] = (byte)bytearray[i];
            return buffer;
        }
        public RtcpPacketRR()
        {
            m_head.m_packetType = RtcpPacketKind.RR;
        }
        /// <summary>
        /// Keeps a single report: the first call adds it and later calls replace it, and the head's
        /// count and length follow.
        /// </summary>
        public void UpdateReport(RtcpPacketReport report)
        {
            if (m_reports.Count == 0)
            {
                m_reports.Add(report);
            }
            else
                m_reports[0] = report;
            m_head.m_ReceptionReportCount = (byte)m_reports.Count;
            // The length is six words per report plus one for the sender SSRC: one report gives 7,
            // i.e. 32 bytes, matching what Extraction expects.
            m_head.m_Length = (ushort)(6 * m_head.m_ReceptionReportCount + 1);
        }

    }
    public class RtcpPacketApplication : RtcpPacket
    {
        public uint m_csrc = 0;
        public string name = "";
        public byte[] appdata = null;
        public RtcpPacketApplication()
        {
            m_head.m_packetType = RtcpPacketKind.Application;
        }
    }
    public class RtcpBacketBye : RtcpPacket
    {
        public uint m_csrc = 0;
        public string m_reason = "";
        public RtcpBacketBye()
        {
            m_head.m_packetType = RtcpPacketKind.BYE;
        }
        public byte[] MakePacketStream()
        {
            System.Collections.ArrayList bytearray = new System.Collections.ArrayList();
            bytearray.AddRange(m_head.ToArray());
            bytearray.AddRange(RtspEdianConvert.ConvertToOtherEdianStream(m_csrc));

            byte[] buffer = new byte[bytearray.Count];
            for (int i = 0; i < buffer.Length; i++)
                buffer[i] = (byte)bytearray[i];
            return buffer;
        }
    }

    public class RtcpPacketSDES : RtcpPacket
    {
        public System.Collections.Generic.List<RtcpSDESChunk> m_chunks = new List<RtcpSDESChunk>();
        public RtcpPacketSDES()
        {
            m_head.m_packetType = RtcpPacketKind.SDES;
        }
        /// <summary>
        /// Adds an item to the chunk for csrc, creating the chunk if none has that csrc. The head's
        /// count changes only for a new chunk, so repeat calls for one csrc just lengthen its item
        /// list.
        /// </summary>
        public void InsertItem(uint csrc, RtcpSDESItemKind kind, string cname)
        {
            RtcpSDESChunk chunk = null;
            foreach (RtcpSDESChunk c in m_chunks)
            {
                if (c.m_csrc == csrc)
                {
                    chunk = c;
                    break;
                }
            }
            if (chunk == null)
            {
                chunk = new RtcpSDESChunk();
                chunk.m_csrc = csrc;
                m_chunks.Add(chunk);
                m_head.m_ReceptionReportCount = (byte)m_chunks.Count;
            }

            RtcpSDESItem item = new RtcpSDESItem();
            item.kind = kind;
            item.content = cname;
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(item.content);
            // The length is the UTF-8 byte count, not the character count: "é" gives 2.
            item.length = (byte)buffer.Length;

            chunk.m_items.Add(item);
        }
        /// <summary>
        /// Serialises the head, then for each chunk its SSRC, each item's kind, length and text,
        /// and the trailing zero bytes. The head's length is patched in last, once the size is
        /// known. Returns null if anything throws.
        /// </summary>
        public byte[] MakePacketStream() //SDES SEND STREAM
        {

            try
            {
                int len = 0;

                System.Collections.ArrayList bytearray = new System.Collections.ArrayList();
                bytearray.AddRange(m_head.ToArray());
                len += 4;

                foreach (RtcpSDESChunk chunk in m_chunks)
                {
                    bytearray.AddRange(RtspEdianConvert.ConvertToOtherEdianStream(chunk.m_csrc));
                    len += 4;

                    foreach (RtcpSDESItem item in chunk.m_items)
                    {
                        bytearray.Add((byte)item.kind);len += 1;
                        bytearray.Add(item.length);len += 1;
                        byte[] itembuffer = System.Text.Encoding.UTF8.GetBytes(item.content);
                        bytearray.AddRange(itembuffer);
                        len += itembuffer.Length;
                    }
                    // Each chunk's item list ends with a null octet (END), and more null octets
                    // pad the chunk to a 32-bit boundary.
                    int remain = bytearray.Count % 4;
                    // Adds 1 to 4 zeros, never none, so an END byte is always present. E.g. 4 head
                    // + 4 SSRC + 5 for a 3-byte CNAME is 13 bytes: remain is 1, and three zeros
                    // bring the total to 16. At an exact multiple of four, four zeros are added.
                    for(int i=(4-remain);i>0;--i)
                    {
                        bytearray.Add((byte)0); 
                        len += 1;
                    }
                }
                // The head's four bytes are not counted: 16 bytes in all gives 12, so the length
                // is 3, matching Extraction's 4 + 3 * 4.
                int streamLen = bytearray.Count - 4;

                m_head.m_Length = (ushort)(streamLen / 4);
                byte[] lenbuffer = RtspEdianConvert.ConvertToOtherEdianStream(m_head.m_Length);

                // This relies on the head serialising to four bytes with the length in its last
                // two.
                bytearray[2] = lenbuffer[0];
                bytearray[3] = lenbuffer[1];


                byte[] buffer = new byte[bytearray.Count];
                for (int i = 0; i < bytearray.Count; i++)
                    buffer[i] = (byte)bytearray[i];
                return buffer;
            }
            catch (Exception ex)
            {
            }
            return null;
        }
    }
}
