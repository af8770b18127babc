using System;
using System.Threading;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace SolsaFen
{
    /// <summary>
    /// Runs a worker thread that polls IsContinue and waits through Sleep, so a stop request can
    /// wake it early.
    /// </summary>
    public class ThreadMonitor
    {
        Thread m_thread = null;
        AutoResetEvent m_exitevent = null;
        AutoResetEvent m_sleepevent = null;
        bool m_bIsContinue = false;

        public void Create(Thread th)
        {
            m_thread = th;
            m_bIsContinue = true;

            m_thread.Start();
        }

        /// <summary>
        /// Called by the worker as it exits: signals a waiting Delete, then drops the sleep event
        /// and the thread reference. It holds the lock, so Delete never sets an event it closes.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void ThreadExit()
        {
            if (m_exitevent != null)
            {
                m_exitevent.Set();
            }

            if (m_sleepevent != null)
            {
                m_sleepevent.Close();
                m_sleepevent = null;
            }

            if (m_thread != null)
            {
                m_thread = null;
            }
        }

        public bool IsActive
        {
            get
            {
                Thread th = m_thread;
                if (th == null) return false;
                return th.IsAlive;
            }
        }

        public bool IsContinue
        {
            get
            {
                return m_bIsContinue;
            }
        }

        /// <summary>
        /// Clears IsContinue, wakes a sleeping worker and closes the given sockets so blocking
        /// receive or accept calls return. When wait is true it blocks until the worker calls
        /// ThreadExit or ends; otherwise it waits at most 1000 ms.
        /// </summary>
        public void Delete(bool wait, UdpClient udp, TcpListener listener)
        {
            m_bIsContinue = false;
            Thread th = m_thread;

            if (IsActive)
            {
                m_exitevent = new AutoResetEvent(false);

                SetEvent();

                try
                {
                    if (udp != null)
                    {
                        udp.Close();
                    }

                    if (listener != null)
                    {
                        listener.Stop();
                    }
                }
                catch (Exception ex)
                {

                }

                // The wait also ends when the worker has ended: one that called ThreadExit just
                // before the event was made has nobody left to set it.
                if (wait)
                    while (!m_exitevent.WaitOne(100, false) && th.IsAlive) ;
                else
                    m_exitevent.WaitOne(1000, false);

                lock (this)
                {
                    m_exitevent.Close();
                    m_exitevent = null;
                }
            }  
        }

        public void Delete()
        {
            Delete(true, null, null);
        }

        /// <summary>
        /// Clears IsContinue, wakes the worker and gives it waittime ms to call ThreadExit before
        /// aborting it.
        /// </summary>
        public void Delete(int waittime)
        {
            m_bIsContinue = false;

            if (IsActive)
            {
                try
                {
                    m_exitevent = new AutoResetEvent(false);

                    SetEvent();

                    if (m_exitevent.WaitOne(waittime, false) == false)
                    {
                        m_thread.Abort();
                    }

                    lock (this)
                    {
                        m_exitevent.Close();
                        m_exitevent = null;
                    }
                }
                catch (Exception e)
                {
                }
            }  
        }

        /// <summary>
        /// Returns early when SetEvent or Delete signals the event; otherwise it waits milisec ms.
        /// </summary>
        public void Sleep(int milisec)
        {
            if (m_sleepevent == null)
                m_sleepevent = new AutoResetEvent(false);

            m_sleepevent.WaitOne(milisec, false);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SetEvent()
        {
            if (m_sleepevent != null)
                m_sleepevent.Set();
        }
    }
}
