/*
 * Builds and parses MPEG transport stream packets. The static setters OR bits into the header of
 * the caller's packet, so Set_Init zeroes the packet first and then applies the sync byte, the
 * start flag, the PID, the field flags and the counter. CreateFromData scans for sync bytes,
 * copies up to 188 bytes per packet, decodes the header and adaptation flags, and records where
 * the payload begins. GetPacketesFromStream walks a buffer in 188-byte windows and passes each
 * window to CreateFromData. GetByte then reads bytes relative to the recorded payload offset.
 */
using System;
using System.Collections.Generic;

namespace IxvoTor
{
    public class TsPacket
    {
        /// <summary>
        /// The packet's own copy of its bytes: 188 bytes, or fewer for a packet cut off at the end
        /// of the data.
        /// </summary>
        public byte[] m_data = null;

        #region TS PACKET Interface
        public static void Set_SyncByte(ref byte[] packet)
        {
            packet[0] = SmStreamDefine.TS_SYNCBYTE;
        }
         // b = true--> A starts of a PES packet() or PSI section.
        public static void Set_PayloadStartIndicator(ref byte[] packet, bool bstart)
        {
            // Only sets bit 6 of byte 1 and never clears it; e.g. true ORs in 0x40.
            packet[1] = (byte)(packet[1] | ((bstart == true ? 1 : 0) << 6));
        }
        public static void Set_PID(ref byte[] packet, int id)
        {
            // The low 8 bits go to byte 2 and the higher bits are ORed into byte 1; e.g. PID
            // 0x1011 gives byte 2 = 0x11 and byte 1 |= 0x10.
            packet[2] = (byte)(id & 0xff);
            packet[1] = (byte)(packet[1] | (id >> 8));
        }
        public static void Set_AdaptationField(ref byte[] packet, bool AdaptationFieldExist, bool PayloadFieldExist)
        {
            // b3 : adaptation field present
            // b2 : payload present
            packet[3] = (byte)(packet[3] | ((AdaptationFieldExist == true ? 1 : 0) << 5 | (PayloadFieldExist == true ? 1 : 0) << 4));
        }
        public static void Set_ContinuityCounter(ref byte[] packet, int count)
        {
            // The count is ORed in without a mask; Set_Init reduces it modulo 16 first, so counter
            // 17 becomes 1.
            packet[3] = (byte)(packet[3] | (count));
        }
        public static void Set_Init(ref byte[] packet, bool PayloadStart, int PID, bool AdaptField, bool PayloadField, int counter)
        {
			//모든 바이트를 0으로 초기화 해 주어야 한다
			for (int i = 0; i < packet.Length; i++)
            {
                // Needed because every setter below ORs into bytes and would otherwise mix with
                // old contents.
                packet[i] = 0;
            }
            Set_SyncByte(ref packet);
            Set_PayloadStartIndicator(ref packet, PayloadStart);
            Set_PID(ref packet, PID);
            Set_AdaptationField(ref packet, AdaptField, PayloadField);
            Set_ContinuityCounter(ref packet, counter%16);
        }
        // AdaptationField 길이를 기록하고 나머지 바이트는 0xFF로 채워준다
        public static void Set_AdaptationField(ref byte[] packet, int offset,int ff_length)
        {
            // Writes the length byte, then a zero flags byte, then 0xFF from offset + 2 through
            // offset + ff_length; e.g. offset 4 and length 5 fill bytes 6 to 9. A length of 0
            // writes only the length byte.
            packet[offset] = (byte)ff_length;
            if (ff_length > 0)
            {
                packet[offset + 1] = 0;
                for (int i = offset + ff_length, j = offset + 2; j <= i; j++)
                {
                    packet[j] = 0xff;
                }
            }
        }
        public static void Set_AdaptationFieldForPCR(ref byte[] packet, ref int offset, ulong time)
        {
            // Writes 8 bytes in all: length 7, flags with only the PCR bit set, the 33-bit base
            // across the next bytes, reserved bits, and a zero last byte; offset then moves past
            // them.
            packet[offset] = 7;                // AD length
            packet[offset + 1] = 0x10;                // 8bit(ES_PRIORITY_INDICATOR) + b'PCR flag
            packet[offset + 2] = (byte)((time >> 25) & 0xff);  // 8bit
            packet[offset + 3] = (byte)((time >> 17) & 0xff);  // 8bit
            packet[offset + 4] = (byte)((time >> 9) & 0xff);  // 8bit
            packet[offset + 5] = (byte)((time >> 1) & 0xff);  // 8bit
            // The lowest base bit goes to the top of this byte under 0x7e; e.g. time 1 gives zero
            // in the four bytes before it and 0xFE here.
            packet[offset + 6] = (byte)(((time & 1) << 7) | 0x7e);  // 1bit PCR + 6bit reserved
            packet[offset + 7] = 0;
            offset = offset + 8;
        }
        #endregion
        /// <summary>
        /// 파일버퍼로부터 TsPacket를 여러개 생성함
        /// </summary>
        public static List<TsPacket> CreateFromData(byte[] data,int offset,int datalen)
        {
            // datalen is an end index into data, not a count from offset; GetPacketesFromStream
            // passes offset + 188 as that end.
            List<TsPacket> list = new List<TsPacket>();
            while (true)
            {
                // Skips bytes until a sync byte; if none remains, the loop ends with the packets
                // found so far.
                while (offset < datalen)
                {
                    if (data[offset] == SmStreamDefine.TS_SYNCBYTE) break;
                    offset++;
                }
                if (offset == datalen) break;

                // 1개의 패킷을 할당함
                TsPacket ts = new TsPacket();
                int count = datalen - offset;
                // Fewer than 4 bytes left cannot hold a header, so the scan stops.
                if (count < 4) break;
                ts.m_data = new byte[count >= 188 ? 188 : count];
                Buffer.BlockCopy(data, offset, ts.m_data, 0, ts.m_data.Length);

                ts.m_TransportError = (byte)((ts.m_data[1] >> 7) & 0x01); // TEI : Tdansport Error Indicator
                ts.m_PayloadUnitStart = (byte)((ts.m_data[1] >> 6) & 0x01); // PUSI : Payload Unit Start Indicator
                ts.m_TransportPriority = (byte)((ts.m_data[1] >> 5) & 0x01);  // Transport Priority
                // 13-bit PID: the low five bits of byte 1 and all of byte 2.
                ts.m_PID = ((ts.m_data[1] & 0x1f) << 8) | ts.m_data[2];
                ts.m_TrasportScramblingCtrl = (byte)((ts.m_data[3] >> 6) & 0x03);
                ts.m_AdaptationFieldExist = ((ts.m_data[3] >> 5) & 0x01) == 1;
                ts.m_PayloadFieldExist = ((ts.m_data[3] >> 4) & 0x01) == 1;
                ts.ContinuityCounter = (byte)(ts.m_data[3] & 0x0F);

                int PayloadOffset = 4;
                // The adaptation length and flags are read only when the copied bytes reach them,
                // which protects short trailing packets.
                if (ts.m_AdaptationFieldExist == true && PayloadOffset < ts.m_data.Length)
                {
                    ts.m_AdaptationLength = ts.m_data[PayloadOffset];
                    if (PayloadOffset + 1 < ts.m_data.Length)
                    {
                        ts.m_adaptation = new TS_Adaptation(ts.m_data[PayloadOffset + 1]);
                    }
                    if (ts.m_adaptation != null && ts.m_adaptation.PCR_flag == true && PayloadOffset + 6 < ts.m_data.Length)
                    {
                        long PCR_base = ((long)ts.m_data[PayloadOffset + 2] << 25)
                            | ((long)ts.m_data[PayloadOffset + 3] << 17)
                            | ((long)ts.m_data[PayloadOffset + 4] << 9)
                            | ((long)ts.m_data[PayloadOffset + 5] << 1)
                            | ((long)ts.m_data[PayloadOffset + 6] >> 7);
                        long PCR_ext = 0;
                        PCR_ext = PCR_base + PCR_ext;
                    }
                    // The payload starts past the length byte and the adaptation bytes; e.g.
                    // length 7 gives 4 + 7 + 1 = 12.
                    PayloadOffset += ts.m_data[PayloadOffset] + 1;
                }
                // PES packet를 구했는지 체크
                if (ts.m_PayloadUnitStart == 1)
                {
                    // 프로그램테이블의 처음을 표시한다
                    if (ts.m_PID == 0)
                    {
                        // For PID 0 with the start flag, one more byte is skipped at the pointer
                        // field position; its value is not read.
                        PayloadOffset++;
                    }
                }
                // Clamped so that a large adaptation length cannot push the offset past the data
                // and make the ES length negative.
                ts.m_PayloadOffset = Math.Min(PayloadOffset, ts.m_data.Length);
                ts.m_ESOffset = ts.m_PayloadOffset;
                ts.m_ESLength = ts.m_data.Length - ts.m_PayloadOffset;
                list.Add(ts);

                // Moves past the copied bytes; the next pass resyncs on the following sync byte.
                offset += ts.m_data.Length;
            }
            return list;
        }

        public byte GetByte(int payloadindex)
        {
            // Returns 0 when no data is held; the index counts from the payload start, not from
            // the packet start.
            if (m_data == null) return 0x00;
            return m_data[payloadindex + m_PayloadOffset];
        }
        #region TS Adaptation field
        public byte m_TransportError = 0;
        public byte m_PayloadUnitStart = 0;
        public byte m_TransportPriority = 0;
        public int m_PID = 0;
        public byte m_TrasportScramblingCtrl = 0;
        public bool m_AdaptationFieldExist = false;
        public bool m_PayloadFieldExist = false;
        public byte ContinuityCounter = 0;
        /// <summary>
        /// Where the payload starts in m_data, after the header, the adaptation field and any PSI
        /// pointer byte.
        /// </summary>
        public int m_PayloadOffset = 0;
        public int m_AdaptationLength = 0;
        public TS_PID_INFO m_pidInfo = null;
        public TS_Adaptation m_adaptation = null;
        /// <summary>
        /// Set equal to the payload offset, with the ES length covering the rest of m_data.
        /// </summary>
        public int m_ESOffset = 0;
        public int m_ESLength = 0;

        public class TS_Adaptation
        {// TS packet의 Adaptation Field의 bit구성을 표시함
            public bool Discontinuity_indicator = false;
            public bool Random_Access_indicator = false;
            public bool Eelementary_stream_priority_indicator = false;
            public bool PCR_flag = false;
            public bool OPCR_flag = false;
            public bool Splicing_point_flag = false;
            public bool Transport_private_data_flag = false;
            public bool Adaption_field_extension_flag = false;
            /// <summary>
            /// Decodes the adaptation flags byte, from bit 7 (discontinuity) down to bit 0
            /// (extension).
            /// </summary>
            public TS_Adaptation(byte data)
            {
                Discontinuity_indicator = (data & 0x80) == 0x80;
                Random_Access_indicator = (data & 0x40) == 0x40;
                Eelementary_stream_priority_indicator = (data & 0x20) == 0x20;
                PCR_flag = (data & 0x10) == 0x10;
                OPCR_flag = (data & 0x08) == 0x08;
                Splicing_point_flag = (data & 0x04) == 0x04;
                Transport_private_data_flag = (data & 0x02) == 0x02;
                Adaption_field_extension_flag = (data & 0x01) == 0x01;
            }
        };
        #endregion
        // TS컨텐츠의 데이터로부터 TsPacket의 목록을 추출함
        public static List<TsPacket> GetPacketesFromStream(byte[] data, int datalen)
        {
            List<TsPacket> list = new List<TsPacket>();
            int offset = 0;
            int count = 188;
            // Each window starting at a sync byte gives one packet if it holds at least 4 bytes,
            // and none otherwise; between windows, a missing sync byte makes the scan step one
            // byte at a time.
            while (offset < datalen)
            {
                // ts stream의 시작인지 체크
                if (data[offset] == SmStreamDefine.TS_SYNCBYTE)
                {
                    // The window end is capped at datalen, so the last packet can be shorter than
                    // 188 bytes.
                    List<TsPacket> packets = TsPacket.CreateFromData(data, offset, Math.Min(offset + count, datalen));
                    offset += count;
                    foreach (TsPacket pk in packets)
                    {
                        list.Add(pk);
                    }
                }
                else offset++;
            }
            return list;
        }
    }
}
