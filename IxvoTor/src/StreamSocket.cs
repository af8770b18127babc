/*
 * Runs one TCP or UDP socket with a receive thread and a send thread, joined to callers through
 * two queues locked on SyncRoot. Open records the endpoints, creates the socket bound to the local
 * port, and starts both threads under RtspThreadMonitor. The receive thread blocks on the socket
 * and enqueues each datagram or TCP chunk as a byte array, which callers take with
 * Dequeue_RecvData. The send thread resolves the remote host and writes the DataBuffer or byte[]
 * items from m_queueForSend, waiting on m_append_data_event when the queue is empty. Close shuts
 * the socket first, so the blocked receive returns, then stops the threads and empties both
 * queues.
 */
using System;
using SolsaFen;
using System.Collections.Generic;

using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;  // ArrayList

namespace IxvoTor
{
    public class StreamSocket
    {
        /// <summary>
        /// Returns the oldest received byte array, one per call, or null when the queue is missing
        /// or empty.
        /// </summary>
        public byte[] Dequeue_RecvData( )
        {
            if (m_queueForReceive == null)
                return null;

            if(m_queueForReceive.Count == 0)
                return null;

            byte[] poptarget_buff = null;

            lock(m_queueForReceive.SyncRoot)
            {
                poptarget_buff = (byte[])m_queueForReceive.Dequeue();
            }

            return poptarget_buff;
        }

        /// <summary>
        /// Returns false if any step throws, for example when the local port is already bound or
        /// the TCP connect fails; the threads are started only after the socket exists.
        /// </summary>
        public bool Open(string remoteip,int remoteport,int localport,bool bTcp)
        {
            try
            {
                m_RemoteIP = remoteip == null ? "" : remoteip;   // 클라이언트측에서 사용되는 것이다>~
                m_RemotePort = remoteport;
                m_LocalPort = localport;

                // Created before the threads start, because the send thread waits on it.
                m_append_data_event = new AutoResetEvent(false);

                if (bTcp)
                {
                    IPAddress address = IPAddress.Any;
                    IPEndPoint ep = new IPEndPoint(address,localport);
                    // TcpClient is bound to localport on all interfaces before Connect, so the
                    // local port is fixed; Connect blocks until connected or throws.
                    m_tcpclient = new TcpClient(ep);
                    // Asks the OS for a 60,000,000-byte receive buffer; the UDP branch sets the
                    // same size.
                    m_tcpclient.Client.ReceiveBufferSize = 60 * 1000 * 1000;
                    m_tcpclient.Connect(remoteip,remoteport);
                    m_tcpnetstream = m_tcpclient.GetStream();
                }
                else  // udp
                {
                    // UDP only binds localport; the remote endpoint is applied to each send in
                    // ThreadForSendProcess.
                    m_udpclient = new UdpClient(m_LocalPort);  //udp는 리스틍이 되야한다.. 단.. rtp ap 에서는 sender 역활을하지만 socket 상에서는 리스닝소캣이다..
                    m_udpclient.Client.ReceiveBufferSize = 60 * 1000 * 1000;
                }

                //client socket 은 tcp udp 상에서 리스닝 하거나 하지 않거나로

                m_ThreadMonitorForRecv.Create(new Thread(ThreadForReceiveProcess));
                m_ThreadMonitorForSend.Create(new Thread(ThreadForSendProcess));
                

            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The socket is closed before the receive monitor is deleted, because the receive thread
        /// is blocked in Receive or Read and returns only once the socket closes. Every exception
        /// is swallowed, so Close never throws.
        /// </summary>
        public void Close()
        {
            try
            {
                if (m_ThreadMonitorForRecv.IsActive)
                {
                    if (m_udpclient != null)
                    {
                        m_udpclient.Close();  //stream 방식에서는 아래 read 에서 멈춰 있으블로.. 
                        m_ThreadMonitorForRecv.Delete(false);
                    }
                    if (m_tcpclient != null)
                    {
                        m_tcpclient.Close();  //stream 방식에서는 아래 read 에서 멈춰 있으블로.. 
                        m_ThreadMonitorForRecv.Delete(false);
                    }
                }

                if (m_ThreadMonitorForSend.IsActive)
                {
                    m_ThreadMonitorForSend.Delete(true);
                }

                // Any items still queued in either direction are dropped, including packets not
                // yet sent.
                m_queueForSend.Clear();
                m_queueForReceive.Clear();

                m_RemoteIP = "";

                // Closed only after both threads are stopped, since the send thread waits on this
                // event.
                if (m_append_data_event != null)
                    m_append_data_event.Close();

                m_append_data_event = null;

            }
            catch (Exception)
            {
            }


        }

        int m_LocalPort = 0;
        string m_RemoteIP = "";
        int m_RemotePort = 0;

        /// <summary>
        /// Untyped queue; each item is a DataBuffer or a byte[], taken by the send thread under the
        /// SyncRoot lock.
        /// </summary>
        Queue m_queueForSend = new Queue();
        /// <summary>
        /// Filled only by the receive thread with byte arrays, under the SyncRoot lock.
        /// </summary>
        Queue m_queueForReceive = new Queue();

        UdpClient m_udpclient = null;
        TcpClient m_tcpclient = null;
        NetworkStream m_tcpnetstream = null;

        RtspThreadMonitor m_ThreadMonitorForRecv = new RtspThreadMonitor();
        RtspThreadMonitor m_ThreadMonitorForSend = new RtspThreadMonitor();

        AutoResetEvent m_append_data_event = null;

        void ThreadForSendProcess()
        {
            try
            {

                // With no remote host the thread returns at once, so nothing queued is ever sent.
                if (m_RemoteIP.Length == 0)
                    return;
              
                // Picks the first IPv4 address. If there is none, address is null and the
                // IPEndPoint constructor throws, ending the thread through the catch.
                IPAddress address = Array.Find(Dns.GetHostAddresses(m_RemoteIP), a => a.AddressFamily == AddressFamily.InterNetwork);  //client 클라이언트는 약속된 서버ip 까지 차단. .
                IPEndPoint ep = new IPEndPoint(address, m_RemotePort);

                CheckTimeSpane sinceLastSend = new CheckTimeSpane();
                sinceLastSend.Start();

                while (true)
                {
                    // Checked once per pass, so a stop request takes effect after the current
                    // send, or after a wait of up to 500 ms.
                    if (!m_ThreadMonitorForSend.IsContinue)
                    {
                        break;
                    }

                    object sendtarget = null;

                    if (m_queueForSend.Count > 0)
                    {
                        lock (m_queueForSend.SyncRoot)
                        {
                            sendtarget = m_queueForSend.Dequeue();
                        }
                    }
                    
                    if (sendtarget!= null)
                    {
                        Type rttiValue = sendtarget.GetType(); // 오브젝트 넣었다.. dataBuffer 또는 byte[]
                        if (m_udpclient != null)
                        {
                            long sendGap = sinceLastSend.End();  // back up. 
                        }

                        // A DataBuffer sends only its first Valid_Length bytes; any other item is
                        // cast to byte[] and sent whole.
                        if (rttiValue == typeof(DataBuffer))
                        {
                            DataBuffer sendtarget_data = (DataBuffer)sendtarget;

                            // UDP takes precedence and sends each item as one datagram to ep; TCP
                            // writes into the stream with no framing between items.
                            if (m_udpclient != null)
                                m_udpclient.Send(sendtarget_data.buffer, sendtarget_data.Valid_Length, ep);
                            else if (m_tcpnetstream != null)
                                m_tcpnetstream.Write(sendtarget_data.buffer, 0, sendtarget_data.Valid_Length);
                        }
                        else
                        {
                            byte[] sendtarget_data = (byte[])sendtarget;

                            if (m_udpclient != null)
                                m_udpclient.Send(sendtarget_data, sendtarget_data.Length, ep);
                            else if (m_tcpnetstream != null)
                                m_tcpnetstream.Write(sendtarget_data, 0, sendtarget_data.Length);
                        }
                        sinceLastSend.Start();
                    }
                    else
                    {
                        // Waits up to 500 ms when the queue is empty; setting the event wakes the
                        // loop early.
                        m_append_data_event.WaitOne(500, false);
                    }
                }


            }
            catch (Exception)
            {
            }
            finally
            {
                m_ThreadMonitorForSend.ThreadExit();
            }

        }

        void ThreadForReceiveProcess()
        {
            try
            {
                IPEndPoint ep = null;

                // An any-address endpoint that UdpClient.Receive overwrites with each sender; it
                // is not used otherwise.
                ep = new IPEndPoint(IPAddress.Any, 0);

                while (true)
                {
                    if (!m_ThreadMonitorForRecv.IsContinue)
                    {
                        break;
                    }

                    byte[] recdata = null;
                    if (m_udpclient != null)
                    {
                        // UDP delivers one whole datagram per array.
                        recdata = m_udpclient.Receive(ref ep);
                    }
                    else if ( m_tcpnetstream != null )
                    {
                        // TCP is read in chunks of at most 188 bytes, so queued blocks follow the
                        // stream reads, not any message boundaries.
                        recdata = new byte[188];  //실제 write 한것 만을 read 한다.
                        int readlen = m_tcpnetstream.Read(recdata, 0, recdata.Length);
                        // A read of 0 means the peer closed the connection, and the loop ends.
                        if (readlen <= 0)
                            break;
                        else if (readlen < recdata.Length)
                        {
                            // Short reads are copied into an exact-size array, so callers can rely
                            // on Length.
                            byte[] minidata = new byte[readlen];
                            Buffer.BlockCopy(recdata, 0, minidata, 0, readlen);
                            recdata = null; recdata = minidata; minidata = null;
                        }
                        
                    }

                    if (recdata != null)
                    {
                        lock (m_queueForReceive.SyncRoot)
                        {
                            m_queueForReceive.Enqueue(recdata);
                        }
                    }
                }


            }
            catch (Exception)
            {
            }
            finally
            {
                // However the loop ends, both sockets are closed and ThreadExit notifies the
                // monitor; only m_udpclient is set to null.
                if (m_udpclient != null) m_udpclient.Close();
                if (m_tcpclient != null) m_tcpclient.Close();
                m_udpclient = null;  //socket thread 가 끈긴것이지 내가 문을 닫아 주는 usual udp 에서만.. 
                m_ThreadMonitorForRecv.ThreadExit();
            }

        }

    }

}
