/*
 * Builds and parses MPEG-2 PES headers. SetPESHeader writes a start code, stream id, length and
 * optional PTS/DTS into a caller's buffer and advances the caller's offset past the header. An
 * instance rebuilds one elementary-stream chunk from transport packets, and the calls must come in
 * order. BeginAppend reads the header from the packet that starts the PES and records where its
 * payload begins. Append adds the packets that follow, and EndAppend checks the summed payload
 * against the header length and copies everything into ESStream.
 */
using System;
using System.Collections.Generic;

namespace IxvoTor
{
    public class PES_Packet
    {
        /// <summary>
        /// The buffer needs room for 9 bytes plus 5 for each nonzero time stamp. A time stamp of 0
        /// counts as absent, so a real time stamp of 0 cannot be written.
        /// </summary>
        public static void SetPESHeader(ref byte[] data, ref int offset, int streamid, int datalength, ulong PlayTime, ulong DecodeTime)
        {
            // These are the 00 00 01 start code and the stream id, which BeginAppend checks for
            // when parsing.
            data[offset] = 0x00;
            data[offset + 1] = 0x00;
            data[offset + 2] = 0x01;
            data[offset + 3] = (byte)streamid;

            // The length field counts everything after itself. For example, 1000 payload bytes
            // with both PTS and DTS give 1000+3+5+5 = 1013, written as 0x03 0xF5.
            datalength += 3;	// PES拡張ステータスバイトなどの３バイトを足すので。

            if (PlayTime != 0)
                datalength += 5;
            if (DecodeTime != 0)
                datalength += 5;
            // A length that does not fit in 16 bits is written as 0, unbounded, as video PES allow.
            if (datalength > 0xffff)
                datalength = 0;

            // The length is stored big-endian in two bytes.
            data[offset + 4] = (byte)(datalength >> 8);
            data[offset + 5] = (byte)(datalength & 0xff);

            // フレームサイズ・・・・？片側可変、こうしていたけど、問題があるのかも。
            data[offset + 6] = 0x80;


            // The flags byte is 0x80 for PTS only and 0xC0 for PTS and DTS.
            data[offset + 7] = (byte)((PlayTime > 0 ? 0x80 : 0) | (DecodeTime > 0 ? 0x40 : 0));		 // PTS・DTS Flag

            // The header data length is 0, 5 or 10, matching the time stamp bytes written below.
            data[offset + 8] = (byte)((PlayTime > 0 ? 5 : 0) + (DecodeTime > 0 ? 5 : 0));
            // The offset moves past the fixed nine bytes. On return it points just past the whole
            // header, where the payload goes.
            offset += 9;

            if (PlayTime != 0)
            {
                // The 33-bit value is split as 3+15+15 bits, each group ending in a 1 marker bit.
                // The prefix nibble is 0011 when a DTS follows and 0010 for PTS only. For example,
                // 90000 with no DTS gives 21 00 05 BF 21.
                data[offset] = (byte)((((PlayTime) >> 30) << 1) | (byte)(DecodeTime > 0 ? 0x31 : 0x21));
                data[offset + 1] = (byte)((((PlayTime) >> 22) & 0xff));
                data[offset + 2] = (byte)((((PlayTime) >> 14) & 0xfe) | 0x01);

                data[offset + 3] = (byte)((((PlayTime) >> 7) & 0xff));
                data[offset + 4] = (byte)((((PlayTime) << 1) & 0xfe) | 0x01);

                offset += 5;
            }

            if (DecodeTime != 0)
            {
                // DTS uses the same layout with prefix nibble 0001.
                data[offset] = (byte)((((DecodeTime) >> 30) << 1) | 0x11);
                data[offset + 1] = (byte)((((DecodeTime) >> 22) & 0xff));
                data[offset + 2] = (byte)((((DecodeTime) >> 14) & 0xfe) | 0x01);

                data[offset + 3] = (byte)((((DecodeTime) >> 7) & 0xff));
                data[offset + 4] = (byte)((((DecodeTime) << 1) & 0xfe) | 0x01);

                offset += 5;
            }
        }

        /// <summary>
        /// These fields are filled by BeginAppend from the first packet's PES header.
        /// </summary>
        public uint StreamID = 0;
        public ushort Packet_Length = 0;

        public byte Option_Marker = 0;
        public byte Option_ScramblingControl = 0;
        public bool Option_Priority = false;
        public bool Option_Data_Alignment_indicator = false;
        public bool Option_Copyright = false;
        public bool Option_Original = false;

        public bool Option_PTS = false;
        public bool Option_DTS = false;
        public bool Option_ESCR = false;
        public bool Option_ES_rate = false;
        public bool Option_DSM_trickmode = false;
        public bool Option_Add_copyinfo = false;
        public bool Option_CRC = false;
        public bool Option_Extension = false;
        /// <summary>
        /// This is the count of optional header bytes after this field. BeginAppend skips exactly
        /// this many to reach the payload, and EndAppend subtracts it from Packet_Length.
        /// </summary>
        public byte Option_Packet_Remainder_Header_Length = 0;

        /// <summary>
        /// These are 33-bit 90 kHz-style time stamps as decoded. When only PTS is present, DTS
        /// copies it.
        /// </summary>
        public ulong PTS = 0;
        public ulong DTS = 0;

        /// <summary>
        /// These are the packets making up this PES in arrival order, copied out by EndAppend.
        /// </summary>
        System.Collections.Generic.List<TsPacket> m_listTSPacket = new System.Collections.Generic.List<TsPacket>();
        public TS_PID_INFO m_pid_info = null;	// このPESストリームのPIDインフラ情報を指し示す。

        /// <summary>
        /// This is null until EndAppend runs. After a length mismatch it is allocated but left
        /// unfilled.
        /// </summary>
        public byte[] ESStream = null;

        /// <summary>
        /// Call this with the packet whose payload starts the PES. Packets without the 00 00 01
        /// start code leave the object unchanged.
        /// </summary>
        public bool BeginAppend(TsPacket ts, TS_PID_INFO pidinfo)
        {
            if (ts.m_data[ts.m_PayloadOffset + 0] == 0 &&
                ts.m_data[ts.m_PayloadOffset + 1] == 0 &&
                ts.m_data[ts.m_PayloadOffset + 2] == 1)
            {
                // The stream id is the fourth start-code byte, and the 16-bit length follows it.
                StreamID = ts.m_data[ts.m_PayloadOffset + 3];

                Packet_Length = (ushort)((ts.m_data[ts.m_PayloadOffset + 4] << 8) |
                    ts.m_data[ts.m_PayloadOffset + 5]);

                // オプション情報
                int option_offset = ts.m_PayloadOffset + 6;

                // The first option byte holds a 2-bit marker, scrambling control and four
                // single-bit flags, read from the high bit down.
                Option_Marker = (byte)(ts.m_data[option_offset] >> 6);

                Option_ScramblingControl = (byte)((ts.m_data[option_offset] >> 4) & 0x03);
                Option_Priority = ((ts.m_data[option_offset] >> 3) & 0x01) == 1;
                Option_Data_Alignment_indicator = ((ts.m_data[option_offset] >> 2) & 0x01) == 1;
                Option_Copyright = ((ts.m_data[option_offset] >> 1) & 0x01) == 1;
                Option_Original = ((ts.m_data[option_offset] >> 0) & 0x01) == 1;

                option_offset++;
                Option_PTS = ((ts.m_data[option_offset] >> 7) & 0x01) == 1;
                Option_DTS = ((ts.m_data[option_offset] >> 6) & 0x01) == 1;
                Option_ESCR = ((ts.m_data[option_offset] >> 5) & 0x01) == 1;
                Option_ES_rate = ((ts.m_data[option_offset] >> 4) & 0x01) == 1;
                Option_DSM_trickmode = ((ts.m_data[option_offset] >> 3) & 0x01) == 1;
                Option_Add_copyinfo = ((ts.m_data[option_offset] >> 2) & 0x01) == 1;
                Option_CRC = ((ts.m_data[option_offset] >> 1) & 0x01) == 1;
                Option_Extension = ((ts.m_data[option_offset] >> 0) & 0x01) == 1;

                option_offset++;
                Option_Packet_Remainder_Header_Length = ts.m_data[option_offset];

                option_offset++;
                if (Option_PTS)
                {
                    // The bits are reassembled as the inverse of SetPESHeader. For example, 21 00
                    // 05 BF 21 gives 0 + 0 + 4<<14 + 0xBF<<7 + 16 = 90000.
                    PTS = (ulong)(((long)(ts.m_data[option_offset] & 0x0E) << 29) |
                                (ts.m_data[option_offset + 1] << 22) |
                                ((ts.m_data[option_offset + 2] & 254) << 14) |
                                ((ts.m_data[option_offset + 3]) << 7) |
                                ((ts.m_data[option_offset + 4] >> 1) & 0xff));

                    DTS = PTS;
                }

                // The DTS is read from the five bytes after the PTS.
                if (Option_DTS)
                {
                    // なんで、これが必要になるの・・・・不思議だ。
                    DTS = (ulong)(((long)(ts.m_data[option_offset + 5] & 0x0E) << 29) |
                                (ts.m_data[option_offset + 6] << 22) |
                                ((ts.m_data[option_offset + 7] & 254) << 14) |
                                ((ts.m_data[option_offset + 8]) << 7) |
                                ((ts.m_data[option_offset + 9] >> 1) & 0xff));
                }

                // Every optional field is skipped by the declared length, so fields that are not
                // parsed, such as ESCR, are passed over too.
                option_offset += Option_Packet_Remainder_Header_Length;

                // The payload runs from here to the end of the packet buffer. These values on the
                // packet are what Append and EndAppend use.
                ts.m_ESOffset = option_offset;
                ts.m_ESLength = ts.m_data.Length - ts.m_ESOffset;

                m_pid_info = pidinfo;

                this.Append(ts);
            }
            return false;
        }

        /// <summary>
        /// This is the sum of m_ESLength over the appended packets, and it sizes ESStream.
        /// </summary>
        int m_TotalESLength = 0;
        /// <summary>
        /// Continuation packets are added as they are, so their m_ESOffset and m_ESLength must
        /// already describe their payload.
        /// </summary>
        public void Append(TsPacket ts)
        {
            m_TotalESLength += ts.m_ESLength;

            m_listTSPacket.Add(ts);
        }

        /// <summary>
        /// It returns false when the collected payload does not match the header's length. A
        /// Packet_Length of 0 (unbounded) accepts any total.
        /// </summary>
        public bool EndAppend()
        {
            ESStream = new byte[m_TotalESLength];

            int offset = 0;

            // The 3 covers the two flag bytes and the header-length byte. For example, a length of
            // 1013 with 10 header bytes expects 1000 payload bytes.
            int ExpectedStreamLength = Packet_Length - 3 - Option_Packet_Remainder_Header_Length;

            if (this.Packet_Length != 0)
            {
                if (ExpectedStreamLength != m_TotalESLength)
                    return false;
            }

            foreach (TsPacket ts in m_listTSPacket)
            {
                // Payloads are joined in append order with no gaps.
                System.Buffer.BlockCopy(ts.m_data, ts.m_ESOffset, ESStream, offset, ts.m_ESLength);
                offset += ts.m_ESLength;
            }

            return true;
        }
    }
}
