/*
 * Reads media through a FileConverter set up from the cvt_ options. Open starts the converter with
 * those options and waits for its stream info. It then builds a required H.264 video track, an
 * optional AAC audio track and the SDP text. Each CheckData call moves at most one video sample
 * and one audio sample from the converter into the tracks. Seek requests are ignored, and Close
 * shuts the converter before the base releases the tracks and log.
 */
using System;


namespace IxvoTor
{
    class Source_File : Source
    {
        /// <summary>
        /// Created by Open and released by Close; CheckData and IsPlayPossible test it for null.
        /// </summary>
        FileConverter m_cvter = null;
 
        /// <summary>
        /// Open passes these settings to the converter as they stand. They must be set through
        /// SetConvertOption before Open; otherwise zeros and usesmi true are passed.
        /// </summary>
        public int cvt_width = 0; 
        public int cvt_height = 0; 
        public int cvt_bitrate = 0; 
        public int cvt_fps = 0; 
        public int cvt_key_cycle = 0; 
        public int cvt_achannel = 0; 
        public int cvt_abits = 0;
        public int cvt_asamplerate = 0; 
        public int cvt_abitrate = 0; 
        public int cvt_starttime = 0; 
        public bool cvt_usesmi = true;



        /// <summary>
        /// Leaves the offset untouched, so playback start cannot be moved for this source.
        /// </summary>
        public override void StartOffsetTime(ref ulong offsettimeByMiliSec)
        {

        }

        public void SetConvertOption(  
           int width,
           int height,
           int bitrate,
           int fps,
           int key_cycle ,
            int achannel,
            int abits,
            int asamplerate,
            int abitrate,
            int starttime,
            bool usesmi)
        {
            cvt_width = width;
            cvt_height = height;
            cvt_bitrate = bitrate;
            cvt_fps = fps;
            cvt_key_cycle = key_cycle;
            cvt_achannel = achannel;
            cvt_abits = abits;
            cvt_asamplerate = asamplerate;
            cvt_abitrate = abitrate;
            cvt_starttime = starttime;
            cvt_usesmi= usesmi;
        }

        public override bool Open(string pathOrUrl, int port, bool bTCP, object extra0)
        {
            // The converter writes to this source's log.
            m_cvter = new FileConverter();
            m_cvter.BindingLog(m_log);
            if (m_cvter.Open(pathOrUrl, cvt_width, cvt_height, cvt_bitrate, cvt_fps, cvt_key_cycle, cvt_achannel, cvt_abits, cvt_asamplerate, cvt_abitrate, cvt_starttime, cvt_usesmi) == false)
                return false;
            
            DateTime curTime = DateTime.Now;
            // Polls until the info the enabled tracks need appears. After 3 seconds, or if the
            // clock goes backwards, it proceeds if video info exists and otherwise closes the
            // converter and fails. Example: with audio enabled, video info at 1 s and no audio
            // info by 3 s, the result is a source with video only.
            while (true)
            {
                if (m_cvter.m_videoinfo == null || m_cvter.m_audioinfo == null)
                {
                    TimeSpan ETime = DateTime.Now - curTime;
                    if (ETime.TotalSeconds < 0 || ETime.TotalSeconds >= 3)
                    {
                        if (m_cvter.m_videoinfo != null)
                            break;
                        m_cvter.Close();
                        m_cvter = null;
                        return false;
                    }
                }
                if (m_bVideoEnable && m_cvter.m_videoinfo == null)
                    continue;
                if (m_bAudioEnable && m_cvter.m_audioinfo == null)
                    continue;
                break;
            }
            m_PlayTotalTime = m_cvter.PlayTotalTime;

            //make_track
            if (m_cvter.m_videoinfo != null)
            {
                // Video info is required, and Open fails without it even when audio info exists.
                m_VideoTrack = new StreamTrack(m_cvter.m_videoinfo.VideoTrackID, CodecKind.H264);
                m_VideoTrack.ConfigCodecInfo(m_cvter.m_videoinfo, null);
            }
            else
                return false;
            // Audio is optional, so a converter without audio info still gives a playable source.
            if (m_cvter.m_audioinfo != null)
            {
                m_AudioTrack = new StreamTrack(m_cvter.m_audioinfo.AudioTrackID, CodecKind.AAC);
                m_AudioTrack.ConfigCodecInfo(null, m_cvter.m_audioinfo);
            }


            UpdateSDPContent();
           
            return true;
        }
        /// <summary>
        /// Queues at most one sample per enabled track on each call and returns true if any was
        /// queued. Exceptions are swallowed, and the result then reflects what was queued before
        /// the failure.
        /// </summary>
        public override bool CheckData()
        {
            if (m_cvter == null) return false;

            bool bret = false;
            try
            {
                if (m_VideoTrack != null && m_bVideoEnable == true)
                {
                    StreamMediaUnit munit = m_cvter.GetNextVideoSample();
                    if (munit != null)
                    {
                        munit.track = m_VideoTrack;
                        m_VideoTrack.AddMediaUnit(ref munit);
                        bret = true;
                    }
                }

                if (m_AudioTrack != null && m_bAudioEnable == true)
                {
                    StreamMediaUnit munit = m_cvter.GetNextAudioSample();
                    if (munit != null)
                    {
                        munit.track = m_AudioTrack;
                        m_AudioTrack.AddMediaUnit(ref munit);
                        bret = true;
                    }
                }
            }
            catch (Exception) { }
            return bret;
        }

        public override void Close()
        {
            if (m_cvter != null)
            {
                m_cvter.Close();
                m_cvter = null;
            }

            base.Close();
        }

        public override bool IsPlayPossible()
        {
            // True whenever a converter is held, until Close clears it.
            if (m_cvter == null) return false;
            return true;
        }
    }
}
