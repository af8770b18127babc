/*
 * Holds one Program Map Table section: the header fields, the optional program descriptors, and a
 * map from elementary PID to TS_PMT_StreamInfo. Set parses section bytes beginning at the table ID
 * and copies descriptor blocks into new arrays. WriteToStream emits a zero pointer byte, the same
 * layout, and a trailing big-endian CRC32. TS_DePacket parses each PMT once and uses its stream
 * entries to register PES PIDs, which keep the StreamInfo objects as their tables.
 */
using System;
using System.Text;
using System.Collections;

namespace IxvoTor
{
    public class TS_PMT
    {
        // PMTセクション
        public byte TableID = 0;
        public bool SectionSyntaxIndicator = false;
        public bool Zero = false;
        public int reserved0 = 0;
        public int SectionLength = 0;
        public int ProgramNumber = 0;
        public int reserved1 = 0;
        public int VersionNumber = 0;
        public bool CurrentNextIndicator = false;
        public byte SectionNumber = 0;
        public byte LastSectionNumber = 0;
        public byte reserved2 = 0;
        public int PCR_pid = 0;
        public byte reserved3 = 0;
        public int ProgramInfoLength = 0;
        public byte[] ProgramInfoData = null;

        /// <summary>
        /// One elementary stream entry: its stream type, its 13-bit PID, and its raw ES descriptor
        /// bytes.
        /// </summary>
        public class TS_PMT_StreamInfo
        {
            public byte StreamType = 0;
            public int reserved0 = 0;
            public int Element_PID = 0;
            public int reserved1 = 0;
            public int ES_info_length = 0;
            public byte[] ESInfoData = null;
        }

        /// <summary>
        /// Keyed by Element_PID as a boxed int; Set uses Add, so a PID repeated within one section
        /// throws ArgumentException.
        /// </summary>
        public Hashtable m_hash_element = new Hashtable();

        // === ストリームにデータを書き込みます===
        public void WriteToStream(byte[] stream, ref int offset)
        {
            // The zero pointer byte comes before the section and is left out of the CRC range.
            stream[offset] = 0;
            offset++;
            int start_offset = offset;	// CRCを計算する開始オフセット
            // ------------------------------------------
            stream[offset] = TableID;
            offset++;
            // Header bytes are built with |=, so they must already be zero in the buffer.
            stream[offset] |= (byte)((SectionSyntaxIndicator ? 1 : 0) << 7);
            stream[offset] |= (byte)((Zero ? 1 : 0) << 6);
            stream[offset] |= (byte)((reserved0 & 0x03) << 4);
            stream[offset] |= (byte)((SectionLength >> 8) & 0x0f);
            stream[offset + 1] = (byte)(SectionLength & 0xff);
            offset += 2;
            // ------------------------------------------
            stream[offset] = (byte)(ProgramNumber >> 8);
            stream[offset + 1] = (byte)(ProgramNumber & 0xff);
            offset += 2;
            // ------------------------------------------
            stream[offset] |= (byte)((reserved1 & 0x03) << 6);
            stream[offset] |= (byte)((VersionNumber & 0x1f) << 1);
            stream[offset] |= (byte)(CurrentNextIndicator ? 0x01 : 0);
            offset++;
            // ------------------------------------------
            stream[offset] = SectionNumber;
            // ------------------------------------------
            offset++;
            stream[offset] = LastSectionNumber;
            // ------------------------------------------
            offset++;
            // ------------------------------------------
            stream[offset] |= (byte)((reserved2 & 0x07) << 5);
            stream[offset] |= (byte)(PCR_pid >> 8);
            stream[offset + 1] = (byte)(PCR_pid & 0xff);
            offset += 2;
            // ------------------------------------------
            stream[offset] |= (byte)(reserved3 << 4);
            stream[offset] |= (byte)(ProgramInfoLength >> 8);
            stream[offset + 1] = (byte)(ProgramInfoLength & 0xff);
            offset += 2;
            // When the length is positive, ProgramInfoData must hold at least ProgramInfoLength
            // bytes.
            if (ProgramInfoLength > 0)
            {
                Buffer.BlockCopy(ProgramInfoData, 0, stream, offset, ProgramInfoLength);
                offset += ProgramInfoLength;
            }

            foreach (int pid in this.m_hash_element.Keys)
            {
                TS_PMT_StreamInfo st = (TS_PMT_StreamInfo)this.m_hash_element[pid];

                stream[offset] = st.StreamType;
                offset++;

                // Reserved bits are written as 1: PID 0x0100 becomes 0xE1 0x00, and an info length
                // of 6 becomes 0xF0 0x06.
                stream[offset] = (byte)((st.Element_PID >> 8) | 0xE0);
                stream[offset + 1] = (byte)(st.Element_PID & 0xff);
                offset += 2;

                stream[offset] = (byte)((st.ES_info_length >> 8) | 0xF0);
                stream[offset + 1] = (byte)(st.ES_info_length & 0xff);
                offset += 2;
                if (st.ES_info_length > 0)
                {
                    Buffer.BlockCopy(st.ESInfoData, 0, stream, offset, st.ES_info_length);
                    offset += st.ES_info_length;
                }
            }

            // The CRC spans from the table ID through the last stream entry and, as in TS_PAT, is
            // stored most significant byte first.
            uint crc = CRC32.calc_crc32(stream, start_offset, offset);

            byte[] bytes = System.BitConverter.GetBytes(crc);
            stream[offset] = bytes[3];
            stream[offset + 1] = bytes[2];
            stream[offset + 2] = bytes[1];
            stream[offset + 3] = bytes[0];

            offset += 4;
        }

        // === 配列をストリーム要素に設定します===
        public void Set(byte[] stream, int offset)
        {
            int start_offset = offset;	// CRCを計算する開始オフセット
            TableID = stream[offset];
            offset++;
            // ------------------------------------------
            SectionSyntaxIndicator = (stream[offset] >> 7) == 1;
            Zero = ((stream[offset] >> 6) & 0x01) == 1;
            reserved0 = (stream[offset] >> 4) & 0x03;
            // Section length is 12 bits: the low nibble of this byte and the whole next byte.
            SectionLength = ((stream[offset] & 0x0f) << 8) | stream[offset + 1];
            // ------------------------------------------
            offset += 2;
            ProgramNumber = (stream[offset] << 8) | stream[offset + 1];
            // ------------------------------------------
            offset += 2;
            reserved1 = (stream[offset] >> 6) & 0x03;
            VersionNumber = (stream[offset] >> 1) & 0x1f;
            CurrentNextIndicator = ((stream[offset]) & 0x01) == 1;
            // ------------------------------------------
            offset++;
            SectionNumber = (stream[offset]);
            // ------------------------------------------
            offset++;
            LastSectionNumber = (stream[offset]);
            // ------------------------------------------
            offset++;
            reserved2 = (byte)(stream[offset] >> 5);
            // The PCR PID drops the three reserved bits above its 13 bits, and the program info
            // length below keeps 12 bits.
            PCR_pid = ((stream[offset] & 0x1f) << 8) | stream[offset + 1];
            // ------------------------------------------
            offset += 2;
            reserved3 = (byte)(stream[offset] >> 4);
            ProgramInfoLength = ((stream[offset] & 0x0f) << 8) | stream[offset + 1];
            // ------------------------------------------
            offset += 2;
            // CRCはまだ……。

            if (ProgramInfoLength > stream.Length - offset)
                return;

            // A program info length running past the buffer returns early above, which leaves the
            // stream map empty; otherwise the descriptors are copied out.
            if (ProgramInfoLength > 0)
            {
                ProgramInfoData = new byte[ProgramInfoLength];
                for (int i = 0; i < ProgramInfoLength; i++)
                {
                    ProgramInfoData[i] = stream[offset + i];
                }
                offset += ProgramInfoLength;
            }

            // Grows by 5 for each parsed entry and is added to offset after the loop.
            int formeroffset = 0;

            // 残りはエレメントリストとCRCとなる (4バイトがcrcだけど、これが抜けてるのかも)
            for (int i = 0; (i < (SectionLength - 13 - ProgramInfoLength)) && ((offset + i) < 183) && ((offset + i + 5) <= stream.Length); i += 5)
            {
                // Each pass reads one 5-byte entry header and skips that entry's descriptors by
                // adding ES_info_length to i on top of the loop's 5. The loop stops at the
                // remaining section length, the 183 offset bound, or the buffer end. With
                // SectionLength 18 and no program info, 18 - 13 = 5 allows exactly one entry, at i
                // = 0.
                TS_PMT_StreamInfo st = new TS_PMT_StreamInfo();
                st.StreamType = stream[offset + i + 0];
                // The element PID keeps 13 bits and the info length 12, dropping the reserved
                // bits.
                st.Element_PID = ((stream[offset + i + 1] & 0x1f) << 8) | stream[offset + i + 2];
                st.ES_info_length = ((stream[offset + i + 3] & 0x0f) << 8) | stream[offset + i + 4];

                // An entry whose descriptors would run past the buffer ends the parse, and the
                // entries read so far are kept.
                if (st.ES_info_length > stream.Length - (offset + i + 5))
                    break;

                if (st.ES_info_length > 0)
                {
                    st.ESInfoData = new byte[st.ES_info_length];
                    for (int j = 0; j < st.ES_info_length; j++)
                    {
                        st.ESInfoData[j] = stream[offset + i + 5 + j];
                    }
                    i += st.ES_info_length;
                }

                formeroffset += 5;

                m_hash_element.Add(st.Element_PID, st);
            }

            offset += formeroffset;

            uint crc = CRC32.calc_crc32(stream, start_offset, offset);
            crc++;
        }
    }
}
