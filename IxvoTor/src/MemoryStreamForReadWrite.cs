/*
 * Keeps a byte queue in one fixed-size array wrapped by a MemoryStream. WriteStream appends at the
 * write position and ReadStream consumes from the read position, both under a lock on the stream.
 * Open must be called before either, and Close or a new Open drops all unread bytes. When an
 * append would run past the array end, the unread bytes are first moved to the front.
 */
using System;
using System.IO;

namespace IxvoTor
{
    #region MemoryStreamForReadWrite
    public class MemoryStreamForReadWrite
    {
        byte[] Buffer = null;
        MemoryStream m_RecvStream = null;

        /// <summary>
        /// Unread bytes lie between m_readpos and m_writepos, so GetReadable is their count.
        /// </summary>
        long m_writepos = 0;
        long m_readpos = 0;

        /// <summary>
        /// return readable length of m_RecvStream buffer
        /// </summary>
        /// <returns></returns>
        public long GetReadable()
        {
            return m_writepos - m_readpos;
        }

        public bool IsOpen()
        {
            return Buffer != null;
        }

        public void Open()
        {
            Close();
            Buffer = new byte[62914560];
            m_RecvStream = new MemoryStream(Buffer);
        }

        public void Close()
        {
            if (m_RecvStream != null)
                m_RecvStream.Close();
            m_RecvStream = null;
            Buffer = null;

            m_writepos = 0;
            m_readpos = 0;
        }


        public void WriteStream(byte[] buffer)
        {
            // Needs an earlier Open, since a lock on a null stream throws ArgumentNullException.
            lock (m_RecvStream)
            {
                // Example with a 100-byte array: with read at 70 and write at 90, appending 20
                // would reach 110. So the 20 unread bytes move to offset 0, and the append lands
                // at 20 and ends at 40.
                if (m_writepos + buffer.Length > Buffer.Length)
                {
                    long lft = m_writepos - m_readpos;
                    byte[] fill = new byte[lft];
                    m_RecvStream.Seek(m_readpos, SeekOrigin.Begin);
                    m_RecvStream.Read(fill, 0, fill.Length);

                    m_RecvStream.Seek(0, SeekOrigin.Begin);
                    m_RecvStream.Write(fill, 0, fill.Length);
                    m_writepos = lft;
                    m_readpos = 0;
                }
                m_RecvStream.Seek(m_writepos, SeekOrigin.Begin);
                m_RecvStream.Write(buffer, 0, buffer.Length);
                m_writepos += buffer.Length;
            }
        }


        public int ReadStream(byte[] buffer, int ioffset, int length)
        {
            int readlen = 0;

            lock (m_RecvStream)
            {
                m_RecvStream.Seek(m_readpos, SeekOrigin.Begin);
                // The count is capped at the unread bytes, so a read never passes m_writepos and
                // returns 0 when the queue is empty.
                readlen = m_RecvStream.Read(buffer, ioffset, (int)Math.Min(length, m_writepos - m_readpos));
                m_readpos += readlen;
            }

            return readlen;
        }

    }
    #endregion
}
