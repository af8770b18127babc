/*
 * Holds one Program Association Table section. Set parses section bytes starting at the table ID
 * into the header fields and into a map from program number to PMT PID. WriteStream serializes the
 * same fields, preceded by a zero pointer byte and followed by a big-endian CRC32. TS_DePacket
 * keeps the first parsed instance and looks up PMT PIDs among m_hash's values.
 */
using System;
using System.Text;
using System.Collections;

namespace IxvoTor
{
    public class TS_PAT
    {
        // PATセクション
        public byte TableID = 0;
        public bool SectionSyntaxIndicator = false;
        public bool Zero = false;
        public int reserved0 = 0;
        public int SectionLength = 0;
        public int TS_id = 0;
        public int reserved1 = 0;
        public int VersionNumber = 0;
        public bool CurrentNextIndicator = false;
        public byte SectionNumber = 0;
        public byte LastSectionNumber = 0;

        // key: ID
        // value: PMT pid
        public Hashtable m_hash = new Hashtable();

        // === 配列を元にストリーム要素を書き込み ===
        public void WriteStream(byte[] stream, ref int offset)
        {
            // A zero pointer byte is written before the section, so the CRC range starts one byte
            // later, at the table ID.
            stream[offset] = 0;
            offset++;
            int start_offset = offset;	// CRCを計算する
            stream[offset] = TableID;
            offset++;
            // These |= writes merge bits into whatever the buffer already holds, so the header
            // bytes must be zero before writing.
            stream[offset] |= (byte)((SectionSyntaxIndicator ? 1 : 0) << 7);
            stream[offset] |= (byte)((Zero ? 1 : 0) << 6);
            stream[offset] |= (byte)((reserved0 & 0x03) << 4);
            stream[offset] |= (byte)(SectionLength >> 8);
            stream[offset + 1] = (byte)(SectionLength & 0xff);
            offset += 2;
            // -------------
            stream[offset] = (byte)(TS_id >> 8);
            stream[offset + 1] = (byte)(TS_id & 0xff);
            offset += 2;
            // -------------
            stream[offset] |= (byte)((reserved1 & 0x03) << 6);
            stream[offset] |= (byte)((VersionNumber & 0x1f) << 1);
            stream[offset] |= (byte)(CurrentNextIndicator ? 0x01 : 0);
            offset++;
            // -------------
            stream[offset] = SectionNumber;
            offset++;
            // -------------
            stream[offset] = LastSectionNumber;
            offset++;

            foreach (int id in this.m_hash.Keys)
            {
                int pmt_pid = (int)this.m_hash[id];

                stream[offset] = (byte)(id >> 8);
                stream[offset + 1] = (byte)(id & 0xff);
                // The three bits above the 13-bit PID are written as 1; PID 0x100 becomes the
                // bytes 0xE1 0x00.
                stream[offset + 2] = (byte)((pmt_pid >> 8) | 0xE0);
                stream[offset + 3] = (byte)(pmt_pid & 0xff);
                offset += 4;
            }

            // The CRC covers the table ID through the last entry; on a little-endian machine
            // bytes[3] is the most significant byte, so the CRC is stored big-endian.
            uint crc = CRC32.calc_crc32(stream, start_offset, offset);

            byte[] bytes = System.BitConverter.GetBytes(crc);
            stream[offset] = bytes[3];
            stream[offset + 1] = bytes[2];
            stream[offset + 2] = bytes[1];
            stream[offset + 3] = bytes[0];

            offset += 4;
        }

        // テーブル IDとPIDの一覧にブレークダウン。
        public void Set(byte[] stream, int offset)
        {
            int start_offset = offset;	// CRCを計算する
            // ------------------------
            TableID = stream[offset];
            offset++;
            // ------------------------
            SectionSyntaxIndicator = (stream[offset] >> 7) == 1;
            Zero = ((stream[offset] >> 6) & 0x01) == 1;
            reserved0 = (stream[offset] >> 4) & 0x03;
            // Section length is 12 bits: the low nibble of this byte followed by all of the next
            // byte.
            SectionLength = ((stream[offset] & 0x0f) << 8) | stream[offset + 1];
            // ------------------------
            offset += 2;
            TS_id = (stream[offset] << 8) | stream[offset + 1];
            // ------------------------
            offset += 2;
            reserved1 = (stream[offset] >> 6) & 0x03;
            VersionNumber = (stream[offset] >> 1) & 0x1f;
            CurrentNextIndicator = ((stream[offset]) & 0x01) == 1;
            // ------------------------
            offset++;
            SectionNumber = (stream[offset]);
            // ------------------------
            offset++;
            LastSectionNumber = (stream[offset]);
            // ------------------------
            offset++;

            //-----------------
            // ここから：チャンネルとPMT情報のリスト....
            // 4バイト*n(nはチャンネルの数-1???)
            // チャンネルは複数で使えるのだ。
            //-------

            if (this.CurrentNextIndicator == true)
            {
                // Entries are 4 bytes each, and the count comes from SectionLength minus 12.
                // SectionLength 13 reads one entry (i = 0), and 17 reads two (i = 0 and 4). The
                // loop also stops before running past the buffer, and a section with the
                // current_next flag clear adds no entries.
                for (int i = 0; (i < (SectionLength - 12)) && ((offset + i + 4) <= stream.Length); i += 4)
                {
                    int id = stream[offset + i] << 8 | stream[offset + i + 1];
                    if (id == 0)
                    {
                        // NITのPID 16。ここではカット。
                    }
                    else
                    {
                        // The PMT PID is 13 bits, so the three reserved bits above it are masked
                        // off.
                        int PMT_PID = (stream[offset + i + 2] & 0x1f) << 8 | stream[offset + i + 3];

                        // A repeated program number keeps its first PMT PID rather than making
                        // Hashtable.Add throw.
                        if (m_hash.ContainsKey(id) == false)
                        {
                            m_hash.Add(id, PMT_PID);
                        }
                    }
                }
            }

            // テーブル一つ前にずれる。ので以下は意味がなし。
            uint crc = CRC32.calc_crc32(stream, start_offset, offset);
            offset++;
        }
    }
}
