/*
 * Wraps another Source and swaps its video for a re-encoded copy while handing its audio track
 * through as is. SetConvertOption has to run before Open, which pushes this wrapper's log, packet
 * path, enable flags and callback into the inner source and then opens it. Each CheckData call
 * lets the inner source gather data, then drains its video track unit by unit into Convert.
 * Convert builds the decoder and encoder once, on the first unit that allows it, and appends every
 * re-encoded frame to this source's own m_VideoTrack, which it creates once the encoder output has
 * filled SeqParam and PicParam. Close tears down the inner source, both codecs and the temporary
 * file.
 */
using System;
using System.IO;

namespace IxvoTor
{
    /// <summary>
    /// Re-encodes the video of an inner source with the size, bitrate and key frame cycle of a
    /// VideoConvertOption. The inner source comes to Open as extra0 and is opened there; its audio
    /// track is passed on unchanged.
    /// </summary>
    class Source_convert : Source
    {
        /// <summary>
        /// Holds size, bitrate and key frame cycle for the encoder; Open returns false while it is
        /// null, so SetConvertOption must be called first.
        /// </summary>
        VideoConvertOption m_option = null;
        /// <summary>
        /// The source handed to Open as extra0; Close closes it and drops the reference.
        /// </summary>
        Source m_inner = null;
        /// <summary>
        /// Path from Path.GetTempFileName holding the one-sample MP4 the decoder is opened on;
        /// Close deletes it.
        /// </summary>
        string m_tempmp4path = null;
        /// <summary>
        /// Assigned only after the decoder and the encoder have both opened, so a null value means
        /// setup is still pending and Convert retries it on the next unit.
        /// </summary>
        Decoder_H264 m_decoder = null;
        Encoder_H264 m_encoder = null;
        /// <summary>
        /// Starts with the source's timescale, track ID and duration; CheckNalUnitInfo fills in
        /// SeqParam and PicParam from the encoder output.
        /// </summary>
        VideoInfo_H264 m_cvtinfo = null;

        public void SetConvertOption(VideoConvertOption option)
        {
            m_option = option;
        }

        public override bool Open(string pathOrUrl, int port, bool bTCP, object extra0)
        {
            m_inner = extra0 as Source;
            if (m_inner == null || m_option == null) return false;
            m_inner.BindingLog(m_log);
            m_inner.SetPacketPath(m_strPacketPath);
            m_inner.SetEnable(m_bVideoEnable, m_bAudioEnable);
            m_inner.SetCallback(m_callback);
            // The inner source is opened with a null extra0, so it cannot chain to yet another
            // source through this call.
            if (!m_inner.Open(pathOrUrl, port, bTCP, null)) return false;
            // Total play time comes from the inner source, because re-encoding keeps each unit's
            // timing.
            m_PlayTotalTime = m_inner.PlayTotalTime;
            return true;
        }

        public override bool IsPlayPossible()
        {
            return m_inner != null && m_inner.IsPlayPossible();
        }

        /// <summary>
        /// Takes every video unit the inner source has gathered, decodes it and adds its
        /// re-encoded frame to this source's video track.
        /// </summary>
        public override bool CheckData()
        {
            if (m_inner == null) return false;
            bool bret = m_inner.CheckData();
            // The inner audio track object itself is shared on every call, so audio units reach
            // consumers exactly as the inner source stored them.
            m_AudioTrack = m_inner.m_AudioTrack;

            StreamTrack src = m_inner.m_VideoTrack;
            if (src != null && m_bVideoEnable)
            {
                StreamMediaUnit unit = null;
                StreamMediaUnit next;
                IntPtr img = IntPtr.Zero;
                bool key = false;
                long span = 0;
                // Pulls units with no image kind and an unlimited time bound until Playing reports
                // anything but success; the image, key flag and span it returns are not used here.
                while (src.Playing(RTSP_Callback_ImageDataKind.NO, ulong.MaxValue, ref unit, ref img, ref key, ref span, out next) == RtspTrackPlayStatus.success)
                {
                    Convert(src, unit);
                    // unit goes back to null so each call to Playing starts as the first one did.
                    unit = null;
                }
            }
            UpdateSDPContent();
            return bret;
        }

        void Convert(StreamTrack src, StreamMediaUnit unit)
        {
            try
            {
                if (m_decoder == null)
                {
                    // The decoder learns the stream from a one-sample MP4, as StreamTrack.Buffering
                    // makes it.
                    if (src.m_h264info == null || src.m_h264info.Width == 0) return;
                    m_tempmp4path = Path.GetTempFileName();
                    File_MP4 mp4 = new File_MP4();
                    mp4.Create(m_tempmp4path, 0, 0, 30, 9000, 0, 0, 0);
                    // The current unit becomes the only sample, so the decoder sees the stream's
                    // own first data.
                    mp4.WriteSample(unit.MediaData, 0, unit.MediaData.Length, 30, 1001);
                    mp4.Close(true);
                    Decoder_H264 decoder = new Decoder_H264();
                    // On failure m_decoder stays null and the whole setup, including a new temp
                    // file, runs again with the next unit.
                    if (!decoder.Open(m_tempmp4path, false)) return;
                    m_encoder = new Encoder_H264();
                    m_encoder.BindingLog(m_log);
                    // Output size, bitrate and key frame cycle come from the option; the source
                    // width and height give the input picture size.
                    if (!m_encoder.Open(m_option.width, m_option.height, 15, m_option.bitrate, m_option.keyframe_cycle, src.m_h264info.Width, src.m_h264info.Height))
                    {
                        // The opened decoder is closed so a failed encoder start leaves nothing
                        // half set up for the next attempt.
                        decoder.Close();
                        return;
                    }
                    m_decoder = decoder;
                    m_cvtinfo = new VideoInfo_H264();
                    m_cvtinfo.VideoTimescale = src.m_h264info.VideoTimescale;
                    m_cvtinfo.VideoTrackID = src.StreamTrackID;
                    m_cvtinfo.Duration = src.m_h264info.Duration;
                }

                // A zero pointer means no picture came out for this unit, and the unit is dropped.
                IntPtr img = m_decoder.Decode(unit.MediaData, unit.MediaData.Length);
                if (img == IntPtr.Zero) return;
                byte[] data = m_encoder.Compress(img);
                if (data == null) return;

                bool bKeyFrame = false;
                // Sets bKeyFrame for this output and stores any parameter sets found in it into
                // m_cvtinfo.
                Encoder_H264.CheckNalUnitInfo(data, m_cvtinfo, ref bKeyFrame, false);
                if (m_VideoTrack == null)
                {
                    // Encoded frames produced before both parameter sets are known are dropped,
                    // since the track cannot be configured without them.
                    if (m_cvtinfo.SeqParam == null || m_cvtinfo.PicParam == null) return;
                    m_VideoTrack = new StreamTrack(src.StreamTrackID, CodecKind.H264);
                    m_VideoTrack.ConfigCodecInfo(m_cvtinfo, null);
                }

                StreamMediaUnit cvtunit = new StreamMediaUnit();
                cvtunit.MediaData = data;
                cvtunit.IsKeyFrame = bKeyFrame;
                // Decode, render and duration times are copied from the source unit, so the
                // converted track keeps the original timeline.
                cvtunit.DecodeTime = unit.DecodeTime;
                cvtunit.RenderTime = unit.RenderTime;
                cvtunit.Duration = unit.Duration;
                cvtunit.track = m_VideoTrack;
                m_VideoTrack.AddMediaUnit(ref cvtunit);
            }
            catch (Exception e)
            {
                // Any exception is logged and only this unit is lost; CheckData keeps draining the
                // source.
                WriteLog(e);
            }
        }

        public override void Close()
        {
            // The inner source is closed before the codecs, and the audio track it shared is
            // dropped right after.
            if (m_inner != null)
            {
                m_inner.Close();
                m_inner = null;
            }
            m_AudioTrack = null;
            if (m_encoder != null)
            {
                m_encoder.Close();
                m_encoder = null;
            }
            if (m_decoder != null)
            {
                m_decoder.Close();
                m_decoder = null;
            }
            if (m_tempmp4path != null)
            {
                // A failed delete is ignored so Close still reaches base.Close.
                try { File.Delete(m_tempmp4path); }
                catch (Exception) { }
                m_tempmp4path = null;
            }
            base.Close();
        }
    }
}
