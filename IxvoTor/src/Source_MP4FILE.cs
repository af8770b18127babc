/*
 * Plays an MP4 file through File_MP4. Open reads the H.264 and AAC info once and builds the tracks
 * and the SDP text. CheckData then reads samples into the tracks while keeping their buffers
 * short. StartOffsetTime moves the file's read position and drops buffered units so that playback
 * resumes from the new time. Close closes the file before the base releases the tracks and log.
 */
using System;



namespace IxvoTor
{
    class Source_MP4FILE : Source
    {
        File_MP4 m_mp4file = null;

        /// <summary>
        /// The file may adjust the requested offset through the ref argument, and it writes the
        /// resulting video and audio start times into the base fields. Buffered units are then
        /// cleared so none from before the seek get played. This needs a successful Open first.
        /// </summary>
        public override void StartOffsetTime(ref UInt64 offsettimeByMiliSec)
        {
            m_mp4file.SetPlayStartTime(ref offsettimeByMiliSec,ref m_VideoPlayStartTime, ref m_AudioPlayStartTime);
            if (m_VideoTrack != null)
                m_VideoTrack.ClearMediaUnitCollection();

            if (m_AudioTrack != null)
                m_AudioTrack.ClearMediaUnitCollection();
        }

        public override bool Open(string pathOrUrl, int port, bool bTCP, object extra0)
        {
            try
            {
                // Only the first call opens a file; later calls return true without reopening,
                // even with another path.
                if (m_mp4file == null)
                {                
                    m_mp4file = new File_MP4();
                    VideoInfo_H264 h264info = new VideoInfo_H264();
                    AudioInfo_AAC aacinfo = new AudioInfo_AAC();
                    if (m_mp4file.Open(pathOrUrl, ref h264info, ref aacinfo) == false)
                    {
                        m_mp4file = null;
                        return false;
                    }

                    // A video track is always created; an audio track is made only when the AAC
                    // info has a positive timescale.
                    m_VideoTrack = new StreamTrack(h264info.VideoTrackID, CodecKind.H264);
                    m_VideoTrack.ConfigCodecInfo(h264info, null);

                    if (aacinfo.Timescale > 0)
                    {
                        m_AudioTrack = new StreamTrack(aacinfo.AudioTrackID, CodecKind.AAC);
                        m_AudioTrack.ConfigCodecInfo(null, aacinfo);
                    }

                    UpdateSDPContent();
                }
            }
            catch (Exception e)
            {
                WriteLog(e);
                return false;
            }
            return true;
        }

        public override void Close()
        {
            if (m_mp4file != null)
            {
                m_mp4file.Close(true);
                m_mp4file = null;
            }

            base.Close();
        }


        /// <summary>
        /// Adds at most one video and one audio sample per call. Video is read while 30 or fewer
        /// units are buffered and audio while 60 or fewer, so the queues top out at 31 and 61
        /// units. Returns true if any sample was added; exceptions are logged.
        /// </summary>
        public override bool CheckData()
        {
            bool bret = false;
            try
            {
                UInt64 sampletime = 0;

                int size;
                StreamMediaUnit munit;
                if (m_VideoTrack != null && m_bVideoEnable == true)
                {
                    if (m_VideoTrack.BufferedUnitCount <= 30)
                    {
                        // The size is read first so the buffer can be allocated exactly; a size of
                        // zero or less adds nothing.
                        size = m_mp4file.GetNextVideoSamplesize();
                        if (size > 0)
                        {
                            munit = new StreamMediaUnit();
                            munit.MediaData = new byte[size];
                            munit.track = m_VideoTrack;
                            UInt64 offset = 0;
                            UInt64 renderingOffset = 0;
                            m_mp4file.GetNextVideoSample(munit.MediaData, ref sampletime, ref offset, ref renderingOffset);
                            munit.DecodeTime = sampletime;
                            // Render time adds the file's rendering offset to the decode time,
                            // e.g. decode time 3000 with offset 1500 gives 4500.
                            munit.RenderTime = munit.DecodeTime + renderingOffset;
                            sampletime = munit.DecodeTime;
                            bret = true;
                            m_VideoTrack.AddMediaUnit(ref munit);
                        }
                    }
                }
                if (m_AudioTrack != null && m_bAudioEnable == true)
                {
                    if (m_AudioTrack.BufferedUnitCount <= 60)
                    {
                        size = m_mp4file.GetNextAudioSamplesize();
                        if (size > 0)
                        {
                            munit = new StreamMediaUnit();
                            munit.MediaData = new byte[size];
                            munit.track = m_AudioTrack;
                            m_mp4file.GetNextAudioSample(munit.MediaData, ref sampletime);
                            munit.DecodeTime = sampletime;
                            // Audio gets no rendering offset, so its render time equals its decode
                            // time.
                            munit.RenderTime = munit.DecodeTime;
                            sampletime = munit.DecodeTime;
                            bret = true;
                            m_AudioTrack.AddMediaUnit(ref munit);

                        }
                    }
                }
            }
            catch (Exception e)
            {
                WriteLog(e);
            }
            return bret;
        }


        public override bool IsPlayPossible()
        {
            // True once a file is open, until Close.
            if (m_mp4file != null) return true;
            return false;
        }

    }

}
