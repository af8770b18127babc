/*
 * Runs a TCP accept loop on a thread handed to a ThreadMonitor, and gives each accepted connection
 * its own background thread. A connection goes to the caller's listen handler if one is set.
 * Otherwise it goes to LanveNiaPacket.socket_response together with the inherited
 * Handle_socket_message, which routes packets to static methods bound by type name. Create must
 * run first: it stores the log delegate, binds the handlers and sets up the listen thread. SetPort
 * can move the listener later, because the loop compares the bound port on each pass and rebinds
 * when it differs.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Net;
using SolsaFen;

namespace LanveNia
{
    public class LanveNiaListen:LanveNiaObject
    {
        private ThreadMonitor m_monitor_listenthread = null;
        private TcpListener m_listener = null;

        private int m_port = 8010;
        /// <summary>
        /// Stop, Init, Listen and Error are the real values. The other names are aliases that share
        /// them, so Ready equals Stop and Runing equals Listen.
        /// </summary>
        public enum LanveNiaListenStatus
        {
            Stop, Init, Listen, Error,
            STOP = Stop, Ready = Stop, Runing = Listen, PortError = Error
        };
        
        /// <summary>
        /// Written by Create and by the listen thread, and read through Status. Error means the
        /// last bind attempt failed and another attempt follows after a one-second wait.
        /// </summary>
        private LanveNiaListenStatus m_status = LanveNiaListenStatus.Init;

        public LanveNiaListenStatus Status { get { return m_status; } }
        // Listening delegate
        private delegate_listenhandler m_listenhandler;

        /// <summary>
        /// ThreadForClient reads this field once for each connection, so a handler set later
        /// applies only to clients that arrive afterwards.
        /// </summary>
        public void SetHandler(delegate_listenhandler listenhandler)
        {
            m_listenhandler = listenhandler;
        }

        /// <summary>
        /// The handler table is cleared before rebinding, so a repeated Create with a null type
        /// leaves no handlers bound. Any exception is only logged.
        /// </summary>
        public void Create(int port,delegate_writelog writelog,Type MsgHandlerType)
        {
            m_writelog = writelog;
            try
            {
                m_port = port;
                
                m_HashForMsgHandler.Clear();
                if (MsgHandlerType != null)
                    BindingMsgHandler(MsgHandlerType);
                m_monitor_listenthread = new ThreadMonitor();
                m_status = LanveNiaListenStatus.Init;
                Thread listenthread = new Thread(new ThreadStart(ThreadForListen));
                m_monitor_listenthread.Create(listenthread);
            }
            catch (Exception e)
            {
                WriteLog(e);
            }
        }

        public void SetPort(int port)
        {
            m_port = port;
        }

        /// <summary>
        /// Hands the listener to the monitor's Delete and then drops both references. Create must
        /// run again before this object listens.
        /// </summary>
        public void Delete()
        {
            if (m_monitor_listenthread != null)
            {
                m_monitor_listenthread.Delete( true,null,m_listener);
                m_monitor_listenthread = null;
                m_listener = null;
            }
        }

        /// <summary>
        /// Runs on its own background thread for each accepted client. The handler, or
        /// socket_response, runs to completion before the client is closed, and any exception is
        /// logged.
        /// </summary>
        private void ThreadForClient(Object ob)
        {
            TcpClient tcpclient = (TcpClient)ob;
            
            try
            {
                if (m_listenhandler != null)
                {
                    m_listenhandler(tcpclient);
                }
                else LanveNiaPacket.socket_response(tcpclient, Handle_socket_message);
                tcpclient.Close();                
                tcpclient.Close();
            }
            catch (Exception e)
            {
                
                WriteLog(e);

            }
            finally
            {                
            }
        }

        /// <summary>
        /// Each pass checks the monitor's continue flag, rebinds if the port changed, binds if
        /// nothing is bound, and then blocks in AcceptTcpClient. Because the accept call blocks, a
        /// port change or stop request takes effect only after the next client arrives or the
        /// listener is stopped, which makes the accept call throw into the inner catch.
        /// </summary>
        private void ThreadForListen()
        {            
            WriteLog("[ServerSocketForListen] Start Thread");
            long starttick = DateTime.Now.Ticks;
            m_status = LanveNiaListenStatus.Init;            
            try
            {
                while (true)
                {
                    if (m_monitor_listenthread.IsContinue == false) break;
                   
                    try
                    {
                        if (m_listener != null)
                        {
                            // Example: a listener on 8010 after SetPort(8020) fails this test, so
                            // it is stopped, and the block below binds 8020.
                            if (((IPEndPoint)m_listener.LocalEndpoint).Port != m_port)
                            {
                                WriteLog("[ThreadForListen] Listen Stop");
                                m_listener.Stop();
                                m_listener = null;
                            }
                        }

                        if (m_listener == null)
                        {
                            // TcpListener(int) binds all local addresses. Start(100) sets a
                            // backlog of 100 pending connections.
                            m_listener = new TcpListener(m_port);                        
                            try
                            {
                                m_listener.Start(100);
                            }
                            catch (Exception)
                            {
                                // A failed bind, such as a port already in use, sets Error and
                                // retries once a second until the bind succeeds or the monitor
                                // says stop.
                                m_listener = null;
                                m_status = LanveNiaListenStatus.Error;
                                m_monitor_listenthread.Sleep(1000);
                                continue;
                            }                        
                        }                        

                        if (m_listener != null)
                        {
                            m_status = LanveNiaListenStatus.Listen;
                            TcpClient newclient = m_listener.AcceptTcpClient();
                            if (newclient != null)
                            {
                                if (newclient.Connected)
                                {
                                    // Each client gets its own thread so a slow client does not
                                    // hold up the accept loop. Background threads do not keep the
                                    // process alive.
                                    Thread thread = new Thread(new ParameterizedThreadStart(ThreadForClient));
                                    thread.IsBackground = true;
                                    thread.Start(newclient);
                                }
                            }
                        }
                    }
                    catch (Exception ie)
                    {
                        // Any failure while accepting discards the listener, so the next pass
                        // rebinds from scratch.
                        WriteLog(ie);
                        if (m_listener != null) m_listener.Stop();
                        m_listener = null;
                    }
                }
                if (m_listener != null)
                {
                    m_listener.Stop();
                    m_listener = null;
                }
            }
            catch (Exception e)
            {
                WriteLog(e);
            }
            finally
            {
                
            }
            WriteLog("[ServerSocketForListen][ThreadForListen] Exit");
            // Reached on every exit path, including after an exception in the outer try, so the
            // monitor always learns that the thread has ended.
            m_monitor_listenthread.ThreadExit();
        }
    }

}
