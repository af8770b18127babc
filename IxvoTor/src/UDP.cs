/*
 * A UDP endpoint that runs one thread to receive and one to send. Open binds the local port and
 * creates both threads. The receive thread blocks in Receive, forwards each datagram to an
 * optional relay address or relay UDP, and queues it for Dequeue_RecvData. The send thread
 * resolves the remote host, then drains the send queue, which Append_SendPacket fills with byte[]
 * or DataBuffer items. Close closes the socket to unblock the receiver, then deletes both thread
 * monitors and clears the queues.
 */
using System;
using SolsaFen;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.Threading;


namespace IxvoTor
{
    /// <summary>
    /// A byte array plus a count of valid bytes. Send and the send thread transmit only the first
    /// Valid_Length bytes.
    /// </summary>
    public class DataBuffer
    {
        public DataBuffer(byte[] b)
        {
            buffer = b;
            
        }
        public DataBuffer(int size)
        {
            BufferSize(size);
        }
        public byte[] buffer = null;
        public int Valid_Length = 0;
        /// <summary>
        /// Keeps the current array when it is large enough and allocates a new one otherwise;
        /// either way it resets Valid_Length to 0. With a 1500-byte array, BufferSize(1000) keeps
        /// it and BufferSize(2000) replaces it. A kept array is not cleared.
        /// </summary>
        public void BufferSize(int size)
        {
            if(buffer != null && buffer.Length < size)
            {
                buffer = null;
            }
            if(buffer == null)
                buffer = new byte[size];
            Valid_Length = 0;
        }
    }
    public class BufferCircle
    {
        
        /// <summary>
        /// Always allocates a new DataBuffer; nothing is pooled.
        /// </summary>
        public DataBuffer GetBuffer(int size)
        {
                return new DataBuffer(size);
        }
        
    }

    public class UDP : StreamObject
    {
        UdpClient m_udpclientForRTP = null;
        IPEndPoint m_RemoteIpEndPointForRTP = null;
        IPEndPoint m_remotepointForSend = null;

        void WriteLog(object msg)
        {
            if (m_log != null)
            {
                m_log.write(msg);
            }
        }
#region PublicSet

        int m_LocalPort = 0;
        string m_RemoteIP = "";
        int m_RemotePort = 0;
        delegate_UDPRecvPacket RecvPacket = null;
        public string name = "";


        /// <summary>
        /// The receive thread reads these only once, when it starts. They must therefore be set
        /// before Open, and port 0 means no relay.
        /// </summary>
        public void SetRelay(string ip, int port)
        {
            m_RelayIP = ip;
            m_RelayPort = port;
        }
        /// <summary>
        /// Read on every received packet, so it can be set at any time. Each packet goes into that
        /// UDP's send queue and out to its remote endpoint.
        /// </summary>
        public void SetRelay(UDP udp)
        {
            m_relayUDP = udp;
        }


#endregion

#region PublicFunction

        /// <summary>
        /// 受信キューのデータ数を取得
        /// </summary>
        /// <returns></returns>
        public int GetReceiveQueueCount()
        {
            return m_queueForReceive.Count;
        }

        /// <summary>
        /// 送信キューにデータを追加
        /// スレッドセーフ化済み、他スレッドから使用可
        /// </summary>
        /// <param name="buffer"></param>
        public void Append_SendPacket(byte[] buffer)
        {
            // This lock is shared with the send thread's dequeue. Setting the event afterward
            // wakes the send thread if it is waiting on an empty queue.
            lock (m_queueForSend.SyncRoot)
            {
                m_queueForSend.Enqueue(buffer);
            }
            m_append_data_event.Set();
        }
        public void Append_SendPacket(DataBuffer buffer)
        {
            lock (m_queueForSend.SyncRoot)
            {
                m_queueForSend.Enqueue(buffer);
            }
            m_append_data_event.Set();
        }



        /// <summary>
        /// Sends at once, bypassing the queue. It needs m_remotepointForSend, which the send thread
        /// sets after resolving the remote host.
        /// </summary>
        public void Send(DataBuffer buffer)
        {
            if(m_udpclientForRTP != null)
                m_udpclientForRTP.Send(buffer.buffer, buffer.Valid_Length, this.m_remotepointForSend);
        }
        /// <summary>
        /// Calls Close first, so reopening stops any running threads and clears both queues before
        /// binding again.
        /// </summary>
        public void Open(string remoteip, int remoteport, string localip, int localport, delegate_UDPRecvPacket callback)
        {
            Close();

            m_RemoteIP = remoteip == null ? "" : remoteip;
            m_RemotePort = remoteport;
            m_LocalPort = localport;

            m_udpclientForRTP = null;
            m_RemoteIpEndPointForRTP = null;
            m_queueForSend.Clear();
            m_queueForReceive.Clear();

            RecvPacket = callback;


            if (m_udpclientForRTP == null)
            {
                if (localip != null)
                {
                    string[] iptable = localip.Split(new char[] { '.' });
                    byte[] addrbyte = new byte[iptable.Length];
                    for (int i = 0; i < iptable.Length; i++)
                    {
                        addrbyte[i] = Convert.ToByte(iptable[i]);
                    }
                    IPAddress localaddr = new IPAddress(addrbyte);
                    IPEndPoint localEPoint = new IPEndPoint(localaddr, localport);

                    addrbyte = null;
                    iptable = null;

                    m_udpclientForRTP = new UdpClient(localEPoint);
                }
                else
                {
                    m_udpclientForRTP = new UdpClient(localport);
                }

                m_udpclientForRTP.Client.ReceiveBufferSize = 60000000;
                m_udpclientForRTP.Client.SendBufferSize = 60000000;
            }

            // Both threads are created on each Open. The send thread ends at once when no remote
            // IP was given.
            m_ThreadMonitorForRecv.Create(new Thread(new ThreadStart(ThreadForReceiveProcess)));
            m_ThreadMonitorForSend.Create(new Thread(new ThreadStart(ThreadForSendProcess)));
        }

        /// <summary>
        /// The socket is closed and its field nulled before the receive monitor is deleted. The
        /// receive thread sits blocked in Receive, and closing the socket makes that call throw,
        /// which ends its loop. The second null check covers the case where the receive thread was
        /// not active.
        /// </summary>
        public void Close()
        {
            try
            {
                WriteLog("[UDP.Close] Start");
                if (m_ThreadMonitorForRecv.IsActive)
                {
                    if (m_udpclientForRTP != null)
                    {
                        UdpClient udp = m_udpclientForRTP;
                        m_udpclientForRTP = null;    //このm_udpclientForRTPを参照するスレッドがミューテックス待ち中で
                        udp.Close();
                        m_ThreadMonitorForRecv.Delete(true);
                    }
                }
                if (m_ThreadMonitorForSend.IsActive)
                {
                    m_ThreadMonitorForSend.Delete(true);
                }

                if (m_udpclientForRTP != null) m_udpclientForRTP.Close();
                m_udpclientForRTP = null;
                m_queueForSend.Clear();
                m_queueForReceive.Clear();

                m_RemoteIP = "";
                WriteLog("[UDP.Close] End");
            }
            catch (Exception exp)
            {
                WriteLog(exp);
            }

            base.Close();
        }
#endregion

        /// <summary>
        /// Unlike Send, this has no null check on the socket.
        /// </summary>
        public void SendBytes(byte[] buffer)
        {
            m_udpclientForRTP.Send(buffer, buffer.Length, m_remotepointForSend);
        }
        public void EnQueue_RecvData(ref byte[] buffer)
        {
            lock (m_queueForReceive.SyncRoot)
            {
                m_queueForReceive.Enqueue(buffer);
            }
        }
        /// <summary>
        /// Returns null when the queue is empty. It shares a lock with the receive thread's enqueue
        /// and final clear.
        /// </summary>
        public byte[] Dequeue_RecvData()
        {
            if (m_queueForReceive == null) return null;
            if (m_queueForReceive.Count == 0) return null;

            byte[] buffer = null;
            lock (m_queueForReceive.SyncRoot)
            {
                buffer = (byte[])m_queueForReceive.Dequeue();
            }

            return buffer;

        }

#region PrivateFunction
        Queue m_queueForSend = new Queue();
        Queue m_queueForReceive = new Queue();
        AutoResetEvent m_append_data_event = new AutoResetEvent(false);


        RtspThreadMonitor m_ThreadMonitorForRecv = new RtspThreadMonitor();



        RtspThreadMonitor m_ThreadMonitorForSend = new RtspThreadMonitor();
        //送信キューのパケットを送信するスレッド
        void ThreadForSendProcess()
        {
            try
            {
                WriteLog("[UDP ThreadForSendProcess] Start");
                //送信先が設定されていない場合、終了する
                if (m_RemoteIP.Length == 0)
                    return;
                if (m_RemoteIP == "localhost")
                    m_RemoteIP = "127.0.0.1";
 

                IPAddress[] addresslist = Dns.GetHostAddresses(m_RemoteIP);
                IPAddress ipadr = addresslist[0];

                m_remotepointForSend = new IPEndPoint(ipadr, m_RemotePort);


                CheckTimeSpane watch = new CheckTimeSpane();
                watch.Start();
                while (true)
                {

                    if (!m_ThreadMonitorForSend.IsContinue)
                    {
                        break;
                    }

                    // While Close has nulled the socket, the loop sleeps in 300 ms steps instead
                    // of sending.
                    if (m_udpclientForRTP == null)
                    {
                        Thread.Sleep(300);
                        continue;
                    }

                    object senddata = null;
                    if (m_queueForSend.Count > 0)
                    {
                        lock (m_queueForSend.SyncRoot)
                        {
                            senddata = m_queueForSend.Dequeue();
                        }
                    }
                    if (senddata != null)
                    {
                        // Items are dispatched by exact runtime type. A DataBuffer sends
                        // Valid_Length bytes, and anything else is cast to byte[] and sent whole.
                        Type datatype = senddata.GetType();
                        long spantime = watch.End();
                        {
                            if (datatype == typeof(DataBuffer))
                            {
                                DataBuffer dbuf = (DataBuffer)senddata;
                                m_udpclientForRTP.Send(dbuf.buffer, dbuf.Valid_Length, m_remotepointForSend);
                            }
                            else
                            {
                                byte[] sendbytes = (byte[])senddata;
                                int r = m_udpclientForRTP.Send(sendbytes, sendbytes.Length, m_remotepointForSend);
                            }
                            watch.Start();
                        }
                    }
                    else
                    {
                        // Waits up to 500 ms for Append_SendPacket to signal, so IsContinue is
                        // checked at least that often while idle.
                        if (m_queueForSend.Count == 0) m_append_data_event.WaitOne(500, false);
                    }

                }


            }
            catch (Exception expout)
            {
                WriteLog(expout);
            }
            WriteLog("[UDP ThreadForSendProcess] End");
            m_ThreadMonitorForSend.ThreadExit();
        }
        //受信したパケットを受信キューに追加スレッド
        void ThreadForReceiveProcess()
        {

            // Creates a connected relay client only when a relay port was set, so its Send needs
            // no endpoint.
            try
            {
                WriteLog("[UDP ThreadForReceiveProcess] Start");


                UdpClient relayclient = null;
                if (m_RelayPort != 0)
                {
                    relayclient = new UdpClient(m_RelayIP, m_RelayPort);
                }



                while (true)
                {
                    if (!m_ThreadMonitorForRecv.IsContinue)
                    {
                        break;
                    }


                    // Receive overwrites this with each sender's address; Any with port 0 accepts
                    // any source.
                    if (m_RemoteIpEndPointForRTP == null)
                        m_RemoteIpEndPointForRTP = new IPEndPoint(IPAddress.Any, 0);

                    byte[] buffer;
                    buffer = this.m_udpclientForRTP.Receive(ref m_RemoteIpEndPointForRTP);

                    if (relayclient != null)
                    {
                        relayclient.Send(buffer, buffer.Length);
                    }
                    if (m_relayUDP != null)
                    {
                        // The same array is referenced by both this queue and the relay's send
                        // queue.
                        m_relayUDP.Append_SendPacket(buffer);
                    }


                    // Decoding runs on another thread; this one only receives and queues the packet.
                    EnQueue_RecvData(ref buffer);

                }
                // Reached only when the monitor stops the loop, not when Receive throws.
                if (m_udpclientForRTP != null) m_udpclientForRTP.Close();


            }
            catch (Exception exp)
            {
                WriteLog(exp);
            }


            WriteLog("[UDP ThreadForReceiveProcess] End");
            // After the loop, packets still queued are dropped and the sender endpoint is reset.
            this.m_RemoteIpEndPointForRTP = null;

            lock (m_queueForReceive.SyncRoot)
            {
                m_queueForReceive.Clear();
            }

            m_ThreadMonitorForRecv.ThreadExit();
        }
        #endregion

        /// <summary>
        /// Relay targets set through SetRelay; an empty IP with port 0 means no relay address.
        /// </summary>
        UDP m_relayUDP = null;
        string m_RelayIP = "";
        int m_RelayPort = 0;


    }
}
