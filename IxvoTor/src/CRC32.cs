using System;

namespace IxvoTor
{
    /// <summary>
    /// The CRC-32 of the MPEG-2 section tables (polynomial 0x04C11DB7, initial value 0xFFFFFFFF,
    /// most significant bit first, no final xor). A section followed by its CRC gives 0.
    /// </summary>
    public class CRC32
    {
        static uint[] m_table = null;

        static uint[] Table()
        {
            if (m_table == null)
            {
                uint[] table = new uint[256];
                for (uint i = 0; i < 256; i++)
                {
                    uint c = i << 24;
                    for (int bit = 0; bit < 8; bit++)
                        c = (c & 0x80000000) != 0 ? (c << 1) ^ 0x04C11DB7 : c << 1;
                    table[i] = c;
                }
                m_table = table;
            }
            return m_table;
        }

        /// <summary>
        /// The CRC of b[start] up to but not including b[end].
        /// </summary>
        public static uint calc_crc32(byte[] b, int start, int end)
        {
            uint[] table = Table();
            uint crc = 0xFFFFFFFF;
            for (int i = start; i < end; i++)
                crc = (crc << 8) ^ table[((crc >> 24) ^ b[i]) & 0xff];
            return crc;
        }
    }
}
