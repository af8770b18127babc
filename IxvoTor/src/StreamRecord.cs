using System;
using System.Collections;
using System.Collections.Generic;

namespace IxvoTor
{
    /// <summary>
    /// Buffers incoming RTP data on a queue and has a background thread rebuild it into video and
    /// audio timelines that write straight into one shared MP4 file.
    /// </summary>
    class StreamRecord : StreamObject
    {
        #region Attributes

        File_MP4 m_mp4ForRecord = null;
        RtpTimeLine m_VideoTimeLine = null;
        RtpTimeLine m_AudioTimeLine = null;
        SDP m_sdp = null;
        String m_filepath = "";

        //기록용 저장큐
        Queue m_dataQueue = new Queue();
        //기록용 쓰레드
        RtspThreadMonitor m_threadForRecord = new RtspThreadMonitor();
        #endregion

        #region Functions

        public bool IsRecording
        {
            get
            {
                // Recording is reported from the video timeline alone, since Start always creates
                // it and Stop clears it.
                return (null != m_VideoTimeLine);
            }
        }

        public void SetFilePath(String filepath)
        {
            m_filepath = filepath;
        }

        public String FilePath
        {
            get
            {
                return m_filepath;
            }
        }

        public void Start(SDP sdp)
        {
            // Any earlier recording is finished and its file closed before a new one begins, so
            // repeated Start calls never leave two writers on the queue.
            Stop();

            if (null != sdp)
            {
                m_sdp = sdp;

                //mp4 저장 객체 생성
                m_mp4ForRecord = new File_MP4();

                m_VideoTimeLine = new RtpTimeLine();

                //[임시코드] TimeLine에 Source ID를 Guid.Empty로 줌
                m_VideoTimeLine.InitTimeLine(sdp, Guid.Empty, false, sdp.m_video.m_rtpmatp.codec);
                //[임시코드] packet을 mp4 파일에 직접 저장
                m_VideoTimeLine.BeginSaveToFile(m_filepath, m_mp4ForRecord);

                // The audio timeline exists only when the session description has an audio part;
                // packets not coded as H264 or MP4V reach it, and without it they are dropped.
                if (sdp.m_audio != null)
                {
                    m_AudioTimeLine = new RtpTimeLine();
                    m_AudioTimeLine.m_bForAnnounceRecord = true;

                    m_AudioTimeLine.InitTimeLine(sdp, Guid.Empty, false, sdp.m_audio.m_rtpmatp.codec);
                    m_AudioTimeLine.BeginSaveToFile(m_filepath, m_mp4ForRecord);

                    m_AudioTimeLine.BindingLog(m_log);
                }

                //저장큐에 넣어진 데이터를 처리하는 쓰레드 시작
                m_threadForRecord.Create(new System.Threading.Thread(ThreadForRecord));
            }
        }

        void ThreadForRecord()
        {
            object dataObj;
            Type type;

            try
            {
                while (m_threadForRecord.IsContinue)
                {
                    // Count is read outside the lock; this is fine only because this thread is the
                    // sole consumer, so a non-zero count cannot drop to zero before Dequeue.
                    if (m_dataQueue.Count > 0)
                    {
                        //1.dequeue & Unpack rtp Packet
                        lock (m_dataQueue.SyncRoot)
                        {
                            dataObj = m_dataQueue.Dequeue();
                        }

                        type = dataObj.GetType();
                        RtpPacket packet = null;
                        // A DataBuffer is parsed here; an RtpPacket comes parsed (as its codec's
                        // subclass).
                        if (typeof(DataBuffer) == type)
                        {
                            DataBuffer data = (DataBuffer)dataObj;
                            packet = RtpPacket.Create(data.buffer, data.Valid_Length, m_sdp);
                            data = null;
                        }
                        else if (dataObj is RtpPacket)
                        {
                            packet = (RtpPacket)dataObj;
                        }

                        if (null != packet)
                        {
                            if (packet.CodecKind == CodecKind.H264 || packet.CodecKind == CodecKind.MP4V)
                            {
                                //2.rtpPacket로 합성, REMOVE 처리
                                m_VideoTimeLine.AddNalUnitFromPacket(packet);
                                // Each packet's unit is removed right after being added, so the
                                // timeline never keeps a backlog once the unit has gone to the
                                // file.
                                m_VideoTimeLine.RemoveUnitByIndex(0);
                            } 
                            else if (null != m_AudioTimeLine)
                            {
                                //2.rtpPacket로 합성, REMOVE 처리
                                m_AudioTimeLine.AddNalUnitFromPacket(packet);
                                m_AudioTimeLine.RemoveUnitByIndex(0);
                            }
                        }

                        //SLEEP 처리하지 않으면 CPU 사용량 폭주.
                        // The short sleep comes only once the queue is drained, so the drain rate
                        // is not held to about 200 packets a second. The timer resolution is
                        // raised around it so that 5 ms is actually close to 5 ms.
                        if (m_dataQueue.Count == 0)
                        {
                            SolsaFen.UtilWINAPI.timeBeginPeriod(5);
                            System.Threading.Thread.Sleep(5);
                            SolsaFen.UtilWINAPI.timeEndPeriod(5);
                        }
                    }
                    else
                    {
                        //SLEEP 처리하지 않으면 CPU 사용량 폭주.
                        System.Threading.Thread.Sleep(100);
                    }
                }
            }
            catch (Exception)
            {
            }

            //쓰레드가 종료되었음을 알림
            m_threadForRecord.ThreadExit();
        }

        /// <summary>
        /// Stop is a no-op when nothing is recording, so it is safe to call from Start and more
        /// than once.
        /// </summary>
        public void Stop()
        {
            if (null == m_mp4ForRecord)
            {
                return;
            }

            //쓰레드 중단 명령
            m_threadForRecord.Delete(true);

            //mp4 토탈 트랙히스토리 저장.
            lock (m_mp4ForRecord)
            {
                // The worker is stopped before the timelines are closed, so no packet is written
                // while the track history is being finalised.
                if (null != m_VideoTimeLine)
                {
                    m_VideoTimeLine.EndSaveToFile();
                    //해제
                    m_VideoTimeLine.Clear();
                    m_VideoTimeLine = null;
                }

                if (null != m_AudioTimeLine)
                {
                    m_AudioTimeLine.EndSaveToFile();
                    //해제
                    m_AudioTimeLine.Clear();
                    m_AudioTimeLine.Close();
                    m_AudioTimeLine = null;
                }

                //MP4 파일 저장
                if (m_mp4ForRecord != null)
                    m_mp4ForRecord.Close(true);
            }

            //mp4 저장 객체 해제
            m_mp4ForRecord = null;

            //Clear dataQueue
            m_dataQueue.Clear();
        }

        public void AppendRtpPacket(DataBuffer buffer)
        {
            // Packets that arrive before Start or after Stop are dropped rather than queued, so
            // the queue cannot grow while no worker drains it.
            if (m_VideoTimeLine == null || m_mp4ForRecord == null || buffer == null) 
                return;
            
            //저장큐에 넣음
            lock (m_dataQueue.SyncRoot)
            {
                m_dataQueue.Enqueue(buffer);
            }
        }

        public void AppendRtpPacket(RtpPacket packet)
        {
            if (m_VideoTimeLine == null || m_mp4ForRecord == null || packet == null)
                return;

            //저장큐에 넣음
            lock (m_dataQueue.SyncRoot)
            {
                m_dataQueue.Enqueue(packet);
            }
        }
        #endregion
    }
}
