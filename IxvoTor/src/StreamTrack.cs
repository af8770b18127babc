/*
 * Buffers one media track's compressed units in decode-time order and hands them out for playback.
 * AddMediaUnit rebases times to the first accepted unit, so index 0 is always the earliest.
 * Playing pops that head once the play clock reaches it. Codec details come from an SDP or from
 * given info objects, or are sniffed from units. For H.264, Buffering writes units to a temporary
 * MP4, EndBuffering opens a decoder on it, DecodedImgData exposes its output and Close releases
 * it.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace IxvoTor
{
    /// <summary>
    /// One compressed frame or sample with its timing; DecodeTime and RenderTime are rebased when
    /// the unit is added to a track.
    /// </summary>
    public class StreamMediaUnit
    {
        public Boolean IsKeyFrame = false;
        public UInt64 DecodeTime = 0;
        public UInt64 RenderTime = 0;
        public Int64 Duration = 0;
        public Byte[] MediaData = null;

        public StreamTrack track = null;

    }

    public class StreamTrack
    {
        public UInt32 StreamTrackID = 0;

        /// <summary>
        /// Video info wins over audio info. With neither it is 0, which AddMediaUnit turns into a
        /// collision step of 1.
        /// </summary>
        public UInt64 TimeScale
        {
            get
            {
                if (m_h264info != null)
                    return (UInt64)m_h264info.VideoTimescale;
                else if (m_aacinfo != null)
                    return (UInt64)m_aacinfo.Timescale;
                else
                    return 0;
            }
        }

        /// <summary>
        /// -1 means no anchor yet, and the next AddMediaUnit takes its decode time as time zero.
        /// </summary>
        Int64 InitPlayTime = -1;

        public void ClearMediaUnitCollection()
        {
            // Locks SyncRoot like RemoveFirstMediaUnit and Playing, so clearing does not
            // interleave with their removals.
            lock (m_listMediaUnit.SyncRoot)
            {
                m_listMediaUnit.Clear();
            }
        }

        public bool IsVideoTrack()
        {
            return m_h264info != null;
        }

        public bool IsAudioTrack()
        {
            return m_aacinfo != null;
        }


        public CodecKind Codec = CodecKind.Unknown;

        /// <summary>
        /// Keyed by UInt64 decode time, so GetByIndex walks units in ascending decode order and
        /// duplicate times must be shifted before adding.
        /// </summary>
        SortedList m_listMediaUnit = new SortedList();

        File_MP4 m_mp4fileForDecode = null;
        Decoder_H264 m_DecoderForH264 = null;
        /// <summary>
        /// Index of the next unit Buffering writes. It is only ever incremented, and units stay in
        /// the list after being written.
        /// </summary>
        int m_bufferingIndex = 0;
        public UInt64 LastPlayTime = 0;

        public VideoInfo_H264 m_h264info = null;
        public AudioInfo_AAC m_aacinfo = null;

        public StreamTrack(UInt32 TrackID, CodecKind codec)
        {
            StreamTrackID = TrackID;
            Codec = codec;
        }

        /// <summary>
        /// Dropping the anchor makes the first unit added afterwards start again at time zero.
        /// </summary>
        public void Pause()
        {
            InitPlayTime = -1;
        }

        public void SetInitPlayTime(Int64 initplaytime)
        {
            InitPlayTime = initplaytime;
        }

        /// <summary>
        /// Example: a first unit at decode time 900000 anchors the track and is stored at key 0,
        /// one at 903000 goes to key 3000, and one at 899000 is dropped.
        /// </summary>
        public void AddMediaUnit(ref StreamMediaUnit mediaunit)
        {
            if (InitPlayTime == -1)
            {
                InitPlayTime = (Int64)mediaunit.DecodeTime;
            }
            if (InitPlayTime > (Int64)mediaunit.DecodeTime)
            {
                return;
            }

            mediaunit.DecodeTime = mediaunit.DecodeTime - (UInt64)InitPlayTime;
            mediaunit.RenderTime = mediaunit.RenderTime - (UInt64)InitPlayTime;
            // A taken key pushes the unit later by TimeScale/30/5, at least 1. With TimeScale
            // 90000 that is 600 per step, repeated until a free key is found.
            while (m_listMediaUnit.ContainsKey(mediaunit.DecodeTime))
            {
                mediaunit.DecodeTime = mediaunit.DecodeTime + Math.Max(TimeScale / 30 / 5, 1);
            }
            m_listMediaUnit.Add(mediaunit.DecodeTime, mediaunit);
        }

        /// <summary>
        /// Takes both info objects as given, so a null clears that side. When video info lacks a
        /// width but has an SPS, the SPS is copied behind a four-byte start code into a buffer of
        /// at least 100 bytes, and File_MP4 returns width and height through its ref arguments.
        /// </summary>
        public void ConfigCodecInfo(VideoInfo_H264 video, AudioInfo_AAC audio)
        {
            m_h264info = video;
            m_aacinfo = audio;
            if (m_h264info != null)
            {
                if (m_h264info.Width == 0 && m_h264info.SeqParam != null)
                {
                    Byte[] mediaData = new Byte[Math.Max(100, m_h264info.SeqParam.Length + 4)];
                    mediaData[0] = 0;
                    mediaData[1] = 0;
                    mediaData[2] = 0;
                    mediaData[3] = 1;
                    int width = 0;
                    int height = 0;
                    Buffer.BlockCopy(m_h264info.SeqParam, 0, mediaData, 4, m_h264info.SeqParam.Length);
                    File_MP4.MP4_GetResolutionFromH264SeqParameter(mediaData, m_h264info.SeqParam.Length, ref width, ref height);
                    m_h264info.Width = width;
                    m_h264info.Height = height;
                    mediaData = null;
                }
            }
        }

        /// <summary>
        /// Fills codec info only while none is set and the SDP has the matching media section. The
        /// SDP SPS and PPS carry four leading bytes that are stripped, so both must be longer than
        /// four bytes, and the SPS needs at least eight for the profile bytes at offset 5.
        /// </summary>
        public void ConfigCodecInfo(SDP sdp)
        {
            if (this.Codec == CodecKind.H264)
            {
                if (m_h264info == null&&sdp.m_video!=null)
                {
                    m_h264info = new VideoInfo_H264();
                    m_h264info.SeqParam = new byte[sdp.m_video.m_fmtp.SPS.Length - 4];
                    m_h264info.PicParam = new byte[sdp.m_video.m_fmtp.PPS.Length - 4];
                    m_h264info.VideoProfileID = new byte[3];
                    Buffer.BlockCopy(sdp.m_video.m_fmtp.SPS, 5, m_h264info.VideoProfileID, 0, 3);
                    Buffer.BlockCopy(sdp.m_video.m_fmtp.SPS, 4, m_h264info.SeqParam, 0, sdp.m_video.m_fmtp.SPS.Length - 4);
                    Buffer.BlockCopy(sdp.m_video.m_fmtp.PPS, 4, m_h264info.PicParam, 0, sdp.m_video.m_fmtp.PPS.Length - 4);

                    Byte[] mediaData = new Byte[Math.Max(100, m_h264info.SeqParam.Length + 4)];
                    mediaData[0] = 0;
                    mediaData[1] = 0;
                    mediaData[2] = 0;
                    mediaData[3] = 1;
                    int width = 0;
                    int height = 0;
                    Buffer.BlockCopy(m_h264info.SeqParam, 0, mediaData, 4, m_h264info.SeqParam.Length);
                    File_MP4.MP4_GetResolutionFromH264SeqParameter(mediaData, m_h264info.SeqParam.Length, ref width, ref height);
                    m_h264info.Width = width;
                    m_h264info.Height = height;
                    m_h264info.VideoTimescale = sdp.m_video.m_rtpmatp.clockrate;
                }
            }
            else if (this.Codec == CodecKind.AAC)
            {
                if (m_aacinfo == null && sdp.m_audio != null)
                {
                    m_aacinfo = new AudioInfo_AAC();
                    m_aacinfo.Config = new byte[sdp.m_audio.m_fmtp.config.Length];
                    Buffer.BlockCopy(sdp.m_audio.m_fmtp.config, 0, m_aacinfo.Config, 0, m_aacinfo.Config.Length);
                    m_aacinfo.Timescale = sdp.m_audio.m_rtpmatp.clockrate;
                    // profile_level_id is read as a decimal byte, so non-digits or a value above
                    // 255 throw.
                    m_aacinfo.ProfileLevelID = Convert.ToByte(sdp.m_audio.m_fmtp.profile_level_id, 10);

                }
            }
        }

        /// <summary>
        /// Sniffs codec info from a unit's data when none is set yet, and nTimeScale 0 leaves the
        /// timescale unset here. Playing calls this for every played unit, so clearing the info on
        /// failure lets the next unit try again.
        /// </summary>
        public void ConfigCodecInfo(StreamMediaUnit mu, int nTimeScale)
        {
            if (this.Codec == CodecKind.H264)
            {
                if (m_h264info == null)
                {

                    int width = 0;
                    int height = 0;
                    m_h264info = new VideoInfo_H264();
                    m_h264info.Width = width;
                    m_h264info.Height = height;
                    if (nTimeScale != 0)
                        m_h264info.VideoTimescale = nTimeScale;

                    Byte[] seq = new Byte[100];
                    Byte[] pic = new Byte[100];
                    m_h264info.VideoProfileID = new Byte[3];
                    int seqlen = 0;
                    int piclen = 0;
                    // seq and pic are 100-byte buffers filled from the unit, with their lengths
                    // returned by reference. Bytes 1 to 3 of seq become the profile id, matching
                    // offset 5 of an SDP SPS whose four leading bytes are stripped.
                    File_MP4.MP4_GetSeqPicParames(mu.MediaData, mu.MediaData.Length, seq, ref seqlen, pic, ref piclen);
                    m_h264info.SeqParam = new Byte[seqlen];
                    m_h264info.PicParam = new Byte[piclen];
                    Buffer.BlockCopy(seq, 1, m_h264info.VideoProfileID, 0, 3);
                    Buffer.BlockCopy(seq, 0, m_h264info.SeqParam, 0, seqlen);
                    Buffer.BlockCopy(pic, 0, m_h264info.PicParam, 0, piclen);

                    if (seqlen > 0)
                    {
                        if (seq.Length < seqlen + 4)
                            seq = new Byte[seqlen + 4];
                        seq[0] = 0;
                        seq[1] = 0;
                        seq[2] = 0;
                        seq[3] = 1;

                        Buffer.BlockCopy(m_h264info.SeqParam, 0, seq, 4, seqlen);
                        File_MP4.MP4_GetResolutionFromH264SeqParameter(seq, seqlen + 1, ref width, ref height);
                        m_h264info.Width = width;
                        m_h264info.Height = height;
                    }

                    seq = null;
                    pic = null;

                    // Without both width and height the sniffed info is discarded, so IsVideoTrack
                    // stays false.
                    if (width == 0 || height == 0)
                        m_h264info = null;
                }
            }
            else if (this.Codec == CodecKind.AAC)
            {
                if (m_aacinfo == null)
                {
                    m_aacinfo = new AudioInfo_AAC();
                    if (nTimeScale != 0)
                        m_aacinfo.Timescale = nTimeScale;

                    // AAC info is kept only when File_MP4 can read a config from the unit.
                    if (!File_MP4.GetAACConfigInfo(m_aacinfo, mu.MediaData, mu.MediaData.Length))
                    {
                        m_aacinfo = null;
                    }
                }
            }
        }

        public StreamMediaUnit GetMediaunitByIndex(int index)
        {
            if (m_listMediaUnit.Count <= index)
                return null;
            return (StreamMediaUnit)m_listMediaUnit.GetByIndex(index);
        }

        /// <summary>
        /// The list must not be empty, since SortedList.RemoveAt(0) throws otherwise.
        /// </summary>
        public void RemoveFirstMediaUnit()
        {
            lock (m_listMediaUnit.SyncRoot)
            {
                m_listMediaUnit.RemoveAt(0);
            }
        }

        /// <summary>
        /// Handles at most one unit per call, the one at m_bufferingIndex, and does nothing until
        /// that many units have arrived. Only H.264 units are written and advance the index; for
        /// other codecs each call revisits the same unit. The first write creates the MP4 at a
        /// fresh temporary file path.
        /// </summary>
        public void Buffering(RTSP_Callback_ImageDataKind outformat)
        {
            if (m_listMediaUnit.Count < m_bufferingIndex + 1)
                return;
            StreamMediaUnit mediaunit = (StreamMediaUnit)m_listMediaUnit.GetByIndex(m_bufferingIndex);
            ConfigCodecInfo(mediaunit, 90000);
            if (this.Codec == CodecKind.H264)
            {
                if (m_mp4fileForDecode == null)
                {
                    m_mp4fileForDecode = new File_MP4();
                    string tempfilepath = System.IO.Path.GetTempFileName();
                    m_mp4fileForDecode.Create(tempfilepath, 0, 0, 30, 9000, 0, 0, 0);
                }
                m_mp4fileForDecode.WriteSample(mediaunit.MediaData, 0, mediaunit.MediaData.Length, 30, 1001);
                m_bufferingIndex++;
            }
        }

        /// <summary>
        /// Acts only after Buffering has created the MP4. It closes the file so it is complete,
        /// then opens the decoder on that path, asking for BMP output when outformat is BMP.
        /// </summary>
        public void EndBuffering(RTSP_Callback_ImageDataKind outformat)
        {
            if (m_mp4fileForDecode != null)
            {
                m_mp4fileForDecode.Close(true);
                Boolean isok = false;
                m_DecoderForH264 = new Decoder_H264();
                isok = m_DecoderForH264.Open(m_mp4fileForDecode.m_filepath, outformat == RTSP_Callback_ImageDataKind.BMP);
            }

        }
        public int BufferedUnitCount
        {
            get
            {
                return m_listMediaUnit.Count;
            }
        }
        /// <summary>
        /// Pops the earliest unit only when its decode time is at or before playtime; otherwise
        /// playunit comes back null with notpacket. Example: at playtime 3000 a head at 3000 is
        /// returned, while a head at 3600 stays and is handed back as nextunit, showing when the
        /// next unit is due.
        /// </summary>
        public RtspTrackPlayStatus Playing(RTSP_Callback_ImageDataKind imgkind, ulong playtime, ref StreamMediaUnit playunit, ref IntPtr imgdata, ref Boolean iskeyframe, ref Int64 decodetimespan, out StreamMediaUnit nextunit)
        {
            nextunit = null;
            if (m_listMediaUnit.Count == 0)
                return RtspTrackPlayStatus.notpacket;
            else
            {
                lock (m_listMediaUnit.SyncRoot)
                {
                    playunit = (StreamMediaUnit)m_listMediaUnit.GetByIndex(0);

                    if (playunit != null)
                    {
                        if (playunit.DecodeTime <= playtime)
                        {
                            m_listMediaUnit.RemoveAt(0);
                            ConfigCodecInfo(playunit, 0);
                        }
                        else
                        {
                            playunit = null;
                        }
                    }
                }

                if (m_listMediaUnit.Count > 0)
                {
                    nextunit = (StreamMediaUnit)m_listMediaUnit.GetByIndex(0);
                }
            }
            return playunit != null ? RtspTrackPlayStatus.success : RtspTrackPlayStatus.notpacket;
        }
        /// <summary>
        /// Releases only the decoder; buffered units and codec info stay.
        /// </summary>
        public void Close()
        {
            if (m_DecoderForH264 != null)
                m_DecoderForH264.Close();
            m_DecoderForH264 = null;
        }
        /// <summary>
        /// Gives zero length and IntPtr.Zero until EndBuffering has opened a decoder, and again
        /// after Close.
        /// </summary>
        public IntPtr DecodedImgData(ref int datalen)
        {
            datalen = 0;
            if (m_DecoderForH264 == null)
                return IntPtr.Zero;
            datalen = m_DecoderForH264.ImgBufferLength;
            return m_DecoderForH264.DecodedImgData;
        }
    }
}
