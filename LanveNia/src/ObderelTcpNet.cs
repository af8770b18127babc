/*
 * Wraps one TcpClient and its NetworkStream, obtained either by Connect or by Accept of an
 * existing client, and adds read and write helpers. Reads fill one growing buffer, m_readbuffer,
 * which is reused across calls and handed out directly, so callers must copy data before the next
 * read. A read either takes a fixed byte count or, with length -1, reads one byte at a time until
 * a terminator: the blank line ending an HTTP header, or the two-byte '==' exit code. Write
 * methods return false instead of throwing. Close releases the stream, the client and the buffer.
 */
using System;
using System.Net.Sockets;
using System.Net;

namespace LanveNia
{
    public class ObderelTcpNet
    {
        private TcpClient m_tcpclient = null;
        public NetworkStream m_NetStream = null;

        private byte[] m_readbuffer = null;
        private int m_iLastReadlLen = 0;
        /// <summary>
        /// Terminator used by the parameterless Read: two '=' bytes.
        /// </summary>
        private byte[] m_exitcode = new byte[] { (byte)'=', (byte)'=' };

        public string m_mark = "";

        public string LocalEndIP
        {
            get
            {
                if (m_tcpclient == null) return "";                
                string localPoint = m_tcpclient.Client.LocalEndPoint.ToString();
                int t = localPoint.IndexOf(':');
                if (t > 0) return localPoint.Substring(0, t);
                return "";                
            }
        }

        /// <summary>
        /// Returns the shared buffer itself, not a copy. idatalen is the length from the last
        /// string Read, and bytes past it are leftovers.
        /// </summary>
        public byte[] GetLastReadBuffer(ref int idatalen)
        {
            idatalen = m_iLastReadlLen;
            return m_readbuffer;
        }

        public int ReadByte()
        {
            return m_NetStream.ReadByte();
        }

        /// <summary>
        /// Needs a connected client from Connect or Accept.
        /// </summary>
        public string GetClientIP()
        {            
            IPEndPoint remoteEndPoint = (IPEndPoint)m_tcpclient.Client.RemoteEndPoint;
            return remoteEndPoint.Address.ToString();            
        }

        /// <summary>
        /// Creates a new client on every call and returns false on any connection failure.
        /// </summary>
        public bool Connect(String address, int port)
        {
            try
            {                
                m_tcpclient = new TcpClient();
                m_tcpclient.Connect(address, port);
                m_NetStream = m_tcpclient.GetStream();

            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }


        public void Accept(TcpClient cl)
        {
            m_tcpclient = cl;
            // Enlarges the socket send buffer before taking the stream.
            m_tcpclient.SendBufferSize = 3932160;
            m_NetStream = m_tcpclient.GetStream();
        }
        /* 
         *  return string output stream;
         */
        public string Read(int StreamLen)
        {
            // A positive StreamLen reads up to that many bytes, fewer if the stream keeps coming
            // back empty. -1 reads up to the blank line that ends HTTP headers. Returns null on
            // failure.
            int readlen = 0;
            return Read(StreamLen, ref readlen, null);
        }

        /// <summary>
        /// Reads until '==' arrives and returns a copy of the bytes, including the terminator. When
        /// the terminator matches, the inner Read returns null but has already set readlen, and
        /// m_readbuffer still holds the data. That is why the copy is taken from the field. Returns
        /// null if nothing was read.
        /// </summary>
        public byte[] Read()
        {
            int readlen = 0;
            byte[] data = null;
            Read(-1, ref readlen, m_exitcode);

            if (readlen > 0)
            {
                data = new byte[readlen];
                Buffer.BlockCopy(m_readbuffer, 0, data, 0, readlen);
            }
            return data;
        }

        // ireadlen : output varient;
        public byte[] Read(int StreamLen, ref int ireadlen, byte[] exitcode, bool bTempBuffrClear)
        {
            // Reads into m_readbuffer from offset 0 until StreamLen bytes arrive, the terminator
            // matches at the end of the data, ten zero-length reads occur, or the stream throws,
            // which yields null. With an exit code and StreamLen -1, a match returns null and
            // reports the length only through ireadlen. Otherwise the buffer is returned with
            // ireadlen set to the number of bytes read.
            try
            {
                if (m_NetStream == null) return null;

                int istart = 0;
                int read_total = 0;

                // The starting size is at least 1024 bytes. bTempBuffrClear instead forces a new
                // buffer of exactly StreamLen bytes, so it needs a positive StreamLen.
                int buffer_len = StreamLen > 1024 ? StreamLen : 1024;

                if (bTempBuffrClear == true)
                {
                    m_readbuffer = null;
                    buffer_len = StreamLen;
                }

                if (m_readbuffer == null) m_readbuffer = new byte[buffer_len];
                if (m_readbuffer.Length < buffer_len) m_readbuffer = new byte[buffer_len];

                int emptycount = 0;
                while (true)
                {
                    int result = 0;
                    // Fixed-length reads ask only for the bytes still missing, so no more than
                    // StreamLen bytes are taken. Length -1 reads single bytes, so nothing past the
                    // terminator is consumed from the stream.
                    if (StreamLen > 0) result = m_NetStream.Read(m_readbuffer, istart, StreamLen - istart);
                    else
                    {
                        result = m_NetStream.Read(m_readbuffer, istart, 1);
                    }

                    if (result < 0) break;
                    // emptycount is never reset, so ten zero-length reads in total, with about 20
                    // ms of sleeps, end the read with whatever has arrived.
                    if (result == 0)
                    {
                        emptycount++;
                        System.Threading.Thread.Sleep(2);
                        if (emptycount >= 10) break;
                    }
                    else
                    {
                        read_total = read_total + result;

                        // Only a fixed-length read can end here, because -1 never equals a
                        // positive total.
                        if (StreamLen == read_total)
                        {
                            break;
                        }
                        if (exitcode != null)
                        {
                            // The exit code is matched only in terminator mode, against the last
                            // exitcode.Length bytes received.
                            if (StreamLen == -1 && read_total >= exitcode.Length)
                            {
                                int pos = read_total - exitcode.Length;
                                bool mismatch = false;
                                for (int i = 0; i < exitcode.Length; i++)
                                {
                                    if (m_readbuffer[pos + i] != exitcode[i])
                                    {
                                        mismatch = true;
                                        break;
                                    }
                                }
                                if (mismatch == false)
                                {
                                    ireadlen = read_total;
                                    return null;
                                }
                            }
                        }
                        else
                        {
                            // if end of http            
                            if (StreamLen == -1 && read_total >= 4)
                            {
                                // Checks that the last four bytes are CR LF CR LF, the blank line
                                // that ends HTTP headers.
                                if (m_readbuffer[read_total - 4] == 13
                                    && m_readbuffer[read_total - 2] == 13
                                    && m_readbuffer[read_total - 3] == 10
                                    && m_readbuffer[read_total - 1] == 10
                                    )
                                {
                                    break;
                                }
                            }
                        }

                        istart = read_total;
                        if (bTempBuffrClear == false)
                        {
                            //신호가오는방식을 알수가 없어서 여유분을 항상 1024 바이트이상은 덥덥히 비워둔다.
                            int empty = m_readbuffer.Length - read_total;
                            // Trace: with buffer_len 1024 and a 1024-byte buffer, the first byte
                            // read leaves 1023 free, so the buffer grows by 1 to 1025. Each later
                            // byte grows it by one more and copies the whole buffer.
                            if (empty < buffer_len)
                            {
                                int gap = buffer_len - empty;
                                byte[] buffer_new = new byte[m_readbuffer.Length + gap];
                                m_readbuffer.CopyTo(buffer_new, 0);
                                m_readbuffer = buffer_new;
                            }
                        }
                    }
                }
                ireadlen = read_total;
                return m_readbuffer;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Decodes the bytes as UTF-8 and records the length for GetLastReadBuffer. When the byte
        /// Read returns null, after an exit-code match or an error, GetString throws and null is
        /// returned.
        /// </summary>
        public string Read(int StreamLen, ref int ireadlen, byte[] exitcode)
        {
            try
            {
                byte[] datas = Read(StreamLen, ref ireadlen, exitcode, false);
                m_iLastReadlLen = ireadlen;                

                return System.Text.Encoding.UTF8.GetString(datas, 0, ireadlen);
            }
            catch (Exception)
            {
                return null;
            }
        } 

        /// <summary>
        /// Encodes as UTF-8 and writes synchronously. Returns false when there is no stream or on
        /// any write error.
        /// </summary>
        public bool Write(String msg)
        {
            try
            {
                if (m_NetStream == null) return false;

                Byte[] data = System.Text.Encoding.UTF8.GetBytes(msg);
                m_NetStream.Write(data, 0, data.Length);                
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        private void proc_AsyncCallback(IAsyncResult ar)
        {
            int bytes = m_NetStream.EndRead(ar);
            if (bytes > 0)
            {
                
            }
        }

        /// <summary>
        /// Writes len bytes from offset. Returns false when there is no stream or the write throws.
        /// </summary>
        public bool Write(byte[] buffer, int offset, int len)
        {

            try
            {
                if (m_NetStream == null) return false;
                m_NetStream.Write(buffer, offset, len);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public bool WriteByte(byte data)
        {
            try
            {
                if (m_NetStream == null) return false;
                m_NetStream.WriteByte(data);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Can be called more than once, since each call nulls the references. Afterwards writes
        /// return false and byte reads return null until Connect or Accept runs again.
        /// </summary>
        public void Close()
        {
            try
            {
                if (m_NetStream != null)
                    m_NetStream.Close();
                m_NetStream = null;
                if (m_tcpclient != null)
                    m_tcpclient.Close();
                m_tcpclient = null;
                if (m_readbuffer != null)
                    m_readbuffer = null;
            }
            catch (Exception)
            {
            }
        }        
    }

}
