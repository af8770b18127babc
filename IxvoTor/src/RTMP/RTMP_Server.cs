/*
 * Accepts RTMP connections on a TCP port. Each accepted client goes through the plain handshake
 * (C0/S0, C1/S1, S2/C2) inline in the handler. The connection is then handed to an RtmpClient that
 * reads chunks from the same network stream it writes replies to. Open starts listening and Close
 * stops it.
 */
using System.Net.Sockets;
using LanveNia;

namespace IxvoTor.RTMP
{
	/// <summary>
    /// Rtmp服务器
	/// </summary>
    public class RTMP_Server : SolsaFen.ObderelParentObj
	{

        #region Server动作
        /// <summary>
        /// A failure to create the listener is only logged, so callers get no error from Open.
        /// </summary>
        public void Open(int port)
        {
            m_port = port;
            try
            {

                m_listen = new LanveNiaListen();
                // listenhandler is called with each accepted TcpClient.
                m_listen.SetHandler(new delegate_listenhandler(listenhandler));
                m_listen.Create(this.m_port, new delegate_writelog(this.WriteLog), null);
            }
            catch (System.Exception e1)
            {
                WriteLog(e1);
            }

        }

        public void Close()
        {
            try
            {
                // The listener is nulled after Delete, so calling Close again does nothing. Errors
                // while closing are swallowed.
                if (m_listen != null)
                {
                    m_listen.Delete();
                    m_listen = null;
                }
            }
            catch (System.Exception)
            {

            }
        }

        //处理Client请求的socket的子程序

        private void listenhandler(TcpClient client)
        {
            try
            {
                ObderelTcpNet netstream = new ObderelTcpNet();
                netstream.Accept(client);

                // This reads the client's C0 version byte.
                int clientC0 = netstream.ReadByte();

                //S0SI
                RtmpC1S1 serverS1 = new RtmpC1S1();
                serverS1.Create();

                // S0 announces version 3, and S1 follows at once without waiting for C1.
                netstream.WriteByte(3);
                netstream.Write(serverS1.Stream, 0, serverS1.Stream.Length);

                int readlen = 0;
                // C1 and C2 are each read as a fixed 1536-byte block.
                byte[] bufc1 = netstream.Read(1536, ref readlen, null, false);
                RtmpC1S1 clientC1 = new RtmpC1S1();
                clientC1.Binding(bufc1);

                //创建s2
                RtmpC1S1 serverS2 = new RtmpC1S1();
                serverS2.Create();
                // S2 echoes C1's time and carries S1's time as the second field.
                serverS2.Time = clientC1.Time;
                serverS2.ZeroOrTime2 = serverS1.Time;
                netstream.Write(serverS2.Stream, 0, serverS2.Stream.Length);


                byte[] bufc2 = netstream.Read(1536, ref readlen, null, false);
                RtmpC1S1 clientC2 = new RtmpC1S1();
                clientC2.Binding(bufc2);



                RtmpClient rtmp = new RtmpClient();
                // The same network stream serves for reading chunks and writing replies.
                rtmp.Binding(netstream.m_NetStream, netstream.m_NetStream);
                // RtmpClient.Read loops with no exit condition of its own, so this call blocks for
                // the life of the connection.
                rtmp.Read(netstream.m_NetStream);


                clientC0 = 0;
                netstream.Close();






            }
            catch (System.Exception e)
            {
                WriteLog(e);
            }

        }
        #endregion












        private LanveNiaListen m_listen = null;
        /// <summary>
        /// This is the default port, which Open overwrites.
        /// </summary>
        private int m_port = 1936;
    }
}
