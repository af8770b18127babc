/*
 * Shares one static camera among all instances. The first Open or OpenForMPEG2TS opens it, and it
 * is closed when the count of opened instances falls to zero. Open serves camera samples through
 * the tracks, and CheckData stamps them with time elapsed since Open. OpenForMPEG2TS instead
 * registers the instance by ObjectID and starts ThreadForTS. That thread keeps the newest
 * transport-stream chunks for DequeTSStream and closes the source when no one dequeues for a
 * while. The lock on m_ActiveWebCam.SyncRoot is held while opening, counting and closing the
 * camera and while the registry changes.
 */
using System;
using SolsaFen;
using System.Collections.Generic;

using System.Collections;
using System.IO;

using System.Threading;

namespace IxvoTor
{

    class Source_WebCam : Source
    {
        /// <summary>
        /// Started when Open succeeds; CheckData derives decode times from its elapsed value.
        /// </summary>
        CheckTimeSpane m_playtime = new CheckTimeSpane();
        /// <summary>
        /// Read positions passed by ref to the camera's sample calls; Open resets them to 0 after
        /// its startup probe.
        /// </summary>
        UInt64 m_NextVideoIndex = 0;
        UInt64 m_NextAudioIndex = 0;

        RtspThreadMonitor m_ThreadMonitorForTS;
        Queue m_tsqueue;
        bool m_bCounted = false;   // this instance is in m_UseCount
        /// <summary>
        /// Restarted when the thread starts and on every DequeTSStream call; ThreadForTS ends once
        /// End exceeds 9000.
        /// </summary>
        CheckTimeSpane m_TSStreamDequeTime = new CheckTimeSpane();
        /// <summary>
        /// Starts at 1 and rises by one for each dequeued chunk, so it reads 3 after two dequeues.
        /// </summary>
        UInt64 m_TSStreamSequenceNumber = 1;
        public UInt64 TSSequenceNumber { get { return m_TSStreamSequenceNumber; } }


        static WebCam m_camera = null;
        static int m_UseCount = 0;
        /// <summary>
        /// Maps ObjectID to instances opened by OpenForMPEG2TS; Open does not add to it.
        /// </summary>
        static Hashtable m_ActiveWebCam = new Hashtable();
      
        /// <summary>
        /// Returns null for an unknown ID or once the instance's Close has removed it.
        /// </summary>
        public static Source_WebCam GetActiveWebCamSource(Guid id)
        {
            if (m_ActiveWebCam.ContainsKey(id))
            {
                return (Source_WebCam)m_ActiveWebCam[id];
            }
            return null;
        }

        /// <summary>
        /// The count is checked outside the lock, while the dequeue happens inside it. The queue
        /// is there only while ThreadForTS runs, so there is no data before it starts or after it
        /// ends. Every call, with or without data, restarts the idle timer used by ThreadForTS.
        /// </summary>
        public byte[] DequeTSStream()
        {
            byte[] ret = null;
            // The local copy keeps one reference for the whole call while ThreadForTS may set the
            // field to null.
            Queue tsqueue = m_tsqueue;
            if (tsqueue != null && tsqueue.Count > 0)
            {
                lock (tsqueue.SyncRoot)
                {
                    ret = (byte[])tsqueue.Dequeue();
                    m_TSStreamSequenceNumber++;
                }
            }
            m_TSStreamDequeTime.Start();
            return ret;
        }

        /// <summary>
        /// Unlike Open, this does not wait for first samples. The audio flag is forced off only
        /// when this call opens the camera. Hashtable.Add throws on an ObjectID already present
        /// after the count was taken, and m_bCounted still lets Close give that count back.
        /// </summary>
        public bool OpenForMPEG2TS()
        {
            // The camera is opened and counted under the lock Close takes, so no Close can
            // drop it in between.
            lock (m_ActiveWebCam.SyncRoot)
            {
                if (m_camera == null)
                {
                    m_camera = new WebCam();
                    m_bAudioEnable = false;
                    if (m_camera.Open(0, null, m_bAudioEnable) == false)
                    {
                        m_camera = null;
                        return false;
                    }
                }

                m_ThreadMonitorForTS = new RtspThreadMonitor();
                m_ThreadMonitorForTS.Create(new Thread(ThreadForTS));
                m_UseCount++;
                m_bCounted = true;
                m_ActiveWebCam.Add(this.ObjectID, this);
                return true;
            }
        }
        /// <summary>
        /// Runs for one instance in TS mode. It creates the queue, then keeps fetching the next
        /// transport-stream chunk and sleeps 500 ms whenever none is ready.
        /// </summary>
        void ThreadForTS()
        {
            bool bexit = false;
            try
            {
                UInt64 timestamp = 0;

                m_tsqueue = new Queue();
                m_TSStreamDequeTime.Start();
                
                while (m_ThreadMonitorForTS.IsContinue)
                {
                    byte[] data = m_camera.GetNextMPEG2TS(ref timestamp);
                    if (data != null)
                    {
                        lock (m_tsqueue.SyncRoot)
                        {
                            // Trims the queue to one chunk before adding, so at most the two
                            // newest chunks wait and older ones are discarded when the reader
                            // falls behind.
                            while (m_tsqueue.Count > 1)
                                m_tsqueue.Dequeue();
                            m_tsqueue.Enqueue(data);
                        }
                    }
                    else
                        Thread.Sleep(500);

                    // The loop ends once the timer shows more than 9000 since its last start,
                    // which DequeTSStream renews; the source is then closed.
                    if (m_TSStreamDequeTime.End() > 9000)
                    {
                        bexit = true;
                        break;
                    }
                }

                // Removing the queue makes later DequeTSStream calls return null.
                m_tsqueue.Clear();
                m_tsqueue = null;

            }
            catch (Exception e)
            {
                WriteLog(e);
            }
            m_ThreadMonitorForTS.ThreadExit();
            if (bexit == true)
            {
                // The monitor reference is dropped first, so the Close called from this thread
                // does not call Delete on the monitor of the thread it runs on.
                m_ThreadMonitorForTS = null;
                Close();
            }
        }

        /// <summary>
        /// If the camera is not open yet, Open opens it with audio disabled and waits up to 10
        /// seconds for a first video sample. Those probe samples are discarded and the read indexes
        /// reset. With video disabled as well, the wait ends after the first try. An instance that
        /// finds the camera already open skips the probe and keeps its own audio flag.
        /// </summary>
        public override bool Open(string pathOrUrl, int port, bool bTCP, object extra0)
        {
            byte[] videoSample = null;
            byte[] audioSample = null;

            // The camera is opened and counted under the lock Close takes, so no Close can
            // drop it in between.
            lock (m_ActiveWebCam.SyncRoot)
            {
                if (m_camera == null)
                {
                    m_camera = new WebCam();
                    m_bAudioEnable = false;
                    if (m_camera.Open(0, null, m_bAudioEnable) == false)
                    {
                        m_camera = null;
                        return false;
                    }

                    DateTime curTime = DateTime.Now;
                    while (true)
                    {
                        videoSample = m_camera.GetNextVideoSample(ref m_NextVideoIndex);
                        audioSample = m_camera.GetNextAudioSample(ref m_NextAudioIndex);
                        if (videoSample == null || audioSample == null)
                        {
                            TimeSpan ETime = DateTime.Now - curTime;
                            // A clock going backwards also counts as a timeout; on timeout the
                            // camera is closed and Open fails without taking a count.
                            if (ETime.TotalSeconds < 0 || ETime.TotalSeconds >= 10)
                            {
                                m_camera.Close();
                                m_camera = null;
                                return false;
                            }
                        }
                        if (m_bVideoEnable && videoSample == null)
                            continue;
                        if (m_bAudioEnable && audioSample == null)
                            continue;
                        break;
                    }
                    TimeSpan wait = DateTime.Now - curTime;


                    m_NextVideoIndex = 0;
                    m_NextAudioIndex = 0;
                }
                // Every opening instance builds its own tracks from the shared camera's info.
                if (m_camera.m_videinfo != null)
                {
                    m_VideoTrack = new StreamTrack(m_camera.m_videinfo.VideoTrackID, CodecKind.H264);
                    m_VideoTrack.ConfigCodecInfo(m_camera.m_videinfo, null);
                }
                if (m_camera.m_audioinfo != null)
                {
                    m_AudioTrack = new StreamTrack(m_camera.m_audioinfo.AudioTrackID, CodecKind.AAC);
                    m_AudioTrack.ConfigCodecInfo(null, m_camera.m_audioinfo);
                }

                UpdateSDPContent();
            
                // Decode times in CheckData count from this point.
                m_playtime.Start();
                m_UseCount++;
                m_bCounted = true;
                return true;
            }
        }

        /// <summary>
        /// Takes an opened instance out of the shared use count, once however often it is called.
        /// The camera closes when the count reaches zero or below.
        /// </summary>
        public override void Close()
        {
            // Stops the TS thread first; when ThreadForTS itself calls Close, this field is
            // already null.
            if (m_ThreadMonitorForTS != null)
            {
                m_ThreadMonitorForTS.Delete(true);
                m_ThreadMonitorForTS = null;
            }

            if (m_ActiveWebCam.ContainsKey(ObjectID))
            {
                lock (m_ActiveWebCam.SyncRoot)
                {
                    m_ActiveWebCam.Remove(ObjectID);
                }
            }
            lock (m_ActiveWebCam.SyncRoot)
            {
                if (m_bCounted)
                {
                    m_bCounted = false;
                    m_UseCount--;
                }
                // Also runs for an instance that was never counted, so such a Close still closes
                // the camera when the count is already zero or below.
                if (m_UseCount <= 0)
                {
                    if (m_camera != null)
                    {
                        m_camera.Close();
                        m_camera = null;
                    }
                }
            }

            base.Close();
        }


        public override bool IsPlayPossible()
        {
            if (m_camera == null) return false;
            return true;
        }

        /// <summary>
        /// Pulls at most one video sample and one audio sample per call and returns true if either
        /// was queued.
        /// </summary>
        public override bool CheckData()
        {
            if (m_camera == null) return false;

            bool bret = false;
            if (m_VideoTrack != null && m_bVideoEnable == true)
            {
                byte[] data = m_camera.GetNextVideoSample(ref m_NextVideoIndex);
                if (data != null)
                {
                    StreamMediaUnit munit = new StreamMediaUnit();
                    munit.MediaData = data;
                    munit.track = m_VideoTrack;
                    // Decode time is the timer's elapsed value times TimeScale/100, then divided
                    // by 10. With TimeScale 90000 and End() at 2000, that gives 2000 * 900 / 10 =
                    // 180000. The cast truncates TimeScale/100, so 22050 counts as 220.
                    munit.DecodeTime = (UInt64)(m_playtime.End() * (Int64)(m_VideoTrack.TimeScale / 100)) / 10;
                    WriteLog("[source_webcam]" + munit.DecodeTime.ToString());
                    munit.RenderTime = munit.DecodeTime;
                    m_VideoTrack.AddMediaUnit(ref munit);
                    bret = true;
                }
            }

            if (m_AudioTrack != null && m_bAudioEnable == true)
            {
                byte[] data = m_camera.GetNextAudioSample(ref m_NextAudioIndex);
                if (data != null)
                {                    
                    StreamMediaUnit munit = new StreamMediaUnit();
                    munit.MediaData = data;
                    munit.track = m_AudioTrack;
                    // Uses the same stamping as video, with the audio clock rate.
                    munit.DecodeTime = (UInt64)(m_playtime.End() * (Int64)(m_AudioTrack.TimeScale / 100)) / 10;
                    munit.RenderTime = munit.DecodeTime;                    
                    m_AudioTrack.AddMediaUnit(ref munit);
                    bret = true;
                }
            }
            return bret;
        }


    }
}
