/*
 * Wraps a 1536-byte RTMP handshake block. It reads and writes the block's first two 32-bit fields,
 * at offsets 0 and 4, through BitConverter in host byte order.
 */
using System;
using System.IO;


namespace IxvoTor.RTMP
{
    class RtmpC1S1
    {
        private byte[] m_data = null;


        ~RtmpC1S1()
        {
            m_data = null;
        }


        /// <summary>
        /// Keeps a reference to the caller's array rather than a copy, so the setters change that
        /// array.
        /// </summary>
        public void Binding(byte[] stream)
        {
            m_data = stream;
        }
        public void Create()
        {
            m_data = new byte[1536];
            //不需要做什么
        }
        /// <summary>
        /// Binding or Create must run first; on a null buffer, BitConverter throws.
        /// </summary>
        public int Time
        {
            get
            {
                return BitConverter.ToInt32(m_data, 0);
            }
            set
            {
                byte[] l = BitConverter.GetBytes(value);
                Buffer.BlockCopy(l, 0, m_data, 0, l.Length);
            }
        }
        public int ZeroOrTime2
        {
            get
            {
                return BitConverter.ToInt32(m_data, 4);
            }
            set
            {

                byte[] l = BitConverter.GetBytes(value);
                Buffer.BlockCopy(l, 0, m_data, 4, l.Length);
            }
        }
        public byte[] Stream
        {
            get
            {
                return m_data;
            }
        }
    }
}
