/*
 * Feeds timed media units into at most one video track and one audio track, and describes those
 * tracks as an SDP session. Subclasses open their input in Open, move pending input into the
 * tracks on each CheckData call and report readiness through IsPlayPossible. Readers then pull
 * units by decode time through GetMediaUnitByDecodeTime. UpdateSDPContent builds the session text
 * once from the tracks' codec info, and Close releases both tracks before the logging base closes.
 * After SetPacketPath, SavePack can append raw input to a file.
 */
using System;
using System.Text;
using System.IO;


namespace IxvoTor
{

    /// <summary>
    /// The enable flags decide which tracks subclasses fill and which media sections the SDP text
    /// gets.
    /// </summary>
    class Source : StreamObject
    {
        /// <summary>
        /// SavePack writes to this path, and it writes nothing while the path is empty.
        /// </summary>
        protected string m_strPacketPath = "";
        /// <summary>
        /// Source_MPEG2TS calls this once for each received transport packet; when it is null,
        /// nothing is notified.
        /// </summary>
        public deletage_Stream_Callback m_callback;

        /// <summary>
        /// Pauses each track that exists, so a source with no tracks does nothing.
        /// </summary>
        public void Pause()
        {
            if (m_VideoTrack != null) m_VideoTrack.Pause();
            if (m_AudioTrack != null) m_AudioTrack.Pause();
        }

        /// <summary>
        /// Filled by UpdateSDPContent. Once it is non-empty, later calls leave it unchanged, so it
        /// reflects the tracks as they were at the first successful build.
        /// </summary>
        public string m_SDPContent = "";
        
        public StreamTrack m_VideoTrack = null;
        public StreamTrack m_AudioTrack = null;
        
        protected bool m_bVideoEnable = true;
        protected bool m_bAudioEnable = true;

        /// <summary>
        /// Only Source_MP4FILE.StartOffsetTime fills these, from the file's seek result; other
        /// sources leave them at zero.
        /// </summary>
        protected ulong m_VideoPlayStartTime = 0;
        protected ulong m_AudioPlayStartTime = 0;
        protected Int64 m_PlayTotalTime = 0;
        public Int64 PlayTotalTime { get { return m_PlayTotalTime; } }

        public ulong VideoStartTime { get { return m_VideoPlayStartTime; } }
        public ulong AudioStartTime { get { return m_AudioPlayStartTime; } }

        /// <summary>
        /// The flags only affect later Open, CheckData and UpdateSDPContent calls, and
        /// Source_WebCam may force the audio flag off during Open.
        /// </summary>
        public void SetEnable(bool bvideo, bool baudio)
        {
            m_bVideoEnable = bvideo;
            m_bAudioEnable = baudio;
        }
        /// <summary>
        /// This version adds nothing and returns false; overrides move pending input into the
        /// tracks.
        /// </summary>
        public virtual bool CheckData() { return false; }

        /// <summary>
        /// This version opens nothing and reports failure.
        /// </summary>
        public virtual bool Open(string pathOrUrl, int port, bool bTCP, object extra0)
        {
            return false;
        }
        /// <summary>
        /// This version ignores the requested offset and leaves it unchanged.
        /// </summary>
        public virtual void StartOffsetTime(ref ulong offsettimeByMiliSec)
        {
        }
        /// <summary>
        /// Each track is closed and nulled, so a second Close skips them; base.Close then releases
        /// the log.
        /// </summary>
        public override void Close()
        {
            if (m_VideoTrack != null)
            {
                m_VideoTrack.Close();
                m_VideoTrack = null;
            }

            if (m_AudioTrack != null)
            {
                m_AudioTrack.Close();
                m_AudioTrack = null;
            }
            base.Close();
        }



        public virtual bool IsPlayPossible()
        {
            return false;
        }

        /// <summary>
        /// Converts the millisecond time into each track's own ticks, e.g. a TimeScale of 90000 and
        /// 40 ms give 90 * 40 = 3600, with the fraction truncated by the cast. Video is asked first
        /// and its unit is returned on success; audio is asked only otherwise. nextmunit holds what
        /// the last Playing call gave. Null is returned when neither track succeeds.
        /// </summary>
        public virtual StreamMediaUnit GetMediaUnitByDecodeTime(UInt64 DecodeTimeInMiliSec, ref StreamMediaUnit nextmunit)
        {
            StreamMediaUnit munit = null;
            IntPtr handle = IntPtr.Zero;
            RtspTrackPlayStatus status = RtspTrackPlayStatus.fail;
            bool bKeyFrame = false;
            Int64 decodeTimeSpan = 0;

            UInt64 DecodeTime = 0;
            //video.
            if (m_VideoTrack != null)
            {
                DecodeTime = (UInt64)((m_VideoTrack.TimeScale / 1000.0) * DecodeTimeInMiliSec);
                status = m_VideoTrack.Playing(RTSP_Callback_ImageDataKind.NO, DecodeTime, ref munit, ref handle, ref bKeyFrame, ref decodeTimeSpan, out nextmunit);
                if (status == RtspTrackPlayStatus.success) return munit;
            }

            //audio.
            if (m_AudioTrack != null)
            {
                DecodeTime = (UInt64)((m_AudioTrack.TimeScale / 1000.0) * DecodeTimeInMiliSec);
                status = m_AudioTrack.Playing(RTSP_Callback_ImageDataKind.NO, DecodeTime, ref munit, ref handle, ref bKeyFrame, ref decodeTimeSpan,out nextmunit);
                if (status == RtspTrackPlayStatus.success) return munit;
            }

            return null;
        }

       
        /// <summary>
        /// Opens the file, appends one chunk and closes it again on each call. With
        /// bAppendSize4Bytes, the chunk is preceded by its length as a 4-byte int in the machine's
        /// byte order, so 188 bytes of data take 4 + 188 bytes on disk. Errors are logged, not
        /// thrown.
        /// </summary>
        protected virtual void SavePack(byte[] data, bool bAppendSize4Bytes)
        {
            if (m_strPacketPath.Length == 0)
                return;
            try
            {

                FileStream fs = new FileStream(m_strPacketPath, FileMode.Append, FileAccess.Write);
                if (bAppendSize4Bytes)
                {
                    Byte[] BSize = BitConverter.GetBytes(data.Length);
                    fs.Write(BSize, 0, BSize.Length);
                }
                fs.Write(data, 0, data.Length);
                fs.Close();
            }
            catch (Exception e1)
            {
                WriteLog(e1);
            }
        }

        /// <summary>
        /// The path is kept even when creating its directory fails; that failure is only logged.
        /// </summary>
        public void SetPacketPath(string path)
        {
            m_strPacketPath = path;
            try
            {
                if (m_strPacketPath.Length > 0)
                    Directory.CreateDirectory(Path.GetDirectoryName(m_strPacketPath));
            }
            catch (Exception e)
            {
                WriteLog(e);
            }
        }

        public void SetCallback(deletage_Stream_Callback callback)
        {
            m_callback = callback;
        }

        /// <summary>
        /// Builds the SDP text only once the codec info it needs exists. If video is enabled but
        /// the video track or its H.264 info is missing, it returns without storing anything, so a
        /// later call can try again. With audio enabled, a missing audio track stores a session
        /// without audio, while an audio track lacking AAC info stores nothing. An exception is
        /// logged and leaves m_SDPContent empty.
        /// </summary>
        public void UpdateSDPContent()
        {
            string sdpcontent = "";
            if (m_SDPContent.Length > 0)
                return;

            try
            {
                // Session-level lines; the session name field is filled with an empty string.
                sdpcontent += string.Format("v=0\r\n" +
                    "o=StreamingServer 3465274485 1256118833000 IN IP4 192.168.0.165\r\n" +
                    "s={0}\r\n" +
                    "c=IN IP4 0.0.0.0\r\n" +
                    "t=0 0\r\n" +
                        ""
                        , "");
                
                if (m_bVideoEnable)
                {
                    if (m_VideoTrack == null) return;
                    if (m_VideoTrack.m_h264info == null) return;
                    // The range end is the H.264 duration when it is positive and is left open
                    // otherwise.
                    sdpcontent += string.Format("a=range:npt=now-{0}\r\n",
                        m_VideoTrack.m_h264info.Duration > 0 ? m_VideoTrack.m_h264info.Duration.ToString() : "");

                    // The profile-level-id is the first three bytes of VideoProfileID as six hex
                    // digits, e.g. bytes 0x42, 0xC0, 0x1E give 42C01E.
                    String profileID =
                               m_VideoTrack.m_h264info.VideoProfileID == null ?
                               "" :
                               String.Format("{0:X2}{1:X2}{2:X2}",
                                   m_VideoTrack.m_h264info.VideoProfileID[0],
                                   m_VideoTrack.m_h264info.VideoProfileID[1],
                                   m_VideoTrack.m_h264info.VideoProfileID[2]);

                    string spropParamSets = "";
                    int cxSize = 0;
                    int cySize = 0;
                    // The 00 00 00 01 start code is put before the SPS so the resolution parser
                    // gets a start-code-prefixed NAL unit; it fills cxSize and cySize, which start
                    // at 0.
                    byte[] seqwithprefix = new byte[m_VideoTrack.m_h264info.SeqParam.Length + 4];
                    seqwithprefix[0] = 0x00;
                    seqwithprefix[1] = 0x00;
                    seqwithprefix[2] = 0x00;
                    seqwithprefix[3] = 0x01;
                    Buffer.BlockCopy(m_VideoTrack.m_h264info.SeqParam, 0, seqwithprefix, 4, m_VideoTrack.m_h264info.SeqParam.Length);
                    File_MP4.MP4_GetResolutionFromH264SeqParameter(seqwithprefix, seqwithprefix.Length, ref cxSize, ref cySize);

                    // Arguments 0 and 1 are empty and not referenced. {2} is the track ID, {3} the
                    // clock rate, {5} and {6} the Base64 SPS and PPS, {7} the height and {8} the
                    // width. So cliprect lists height then width, and framesize reads
                    // width-height.
                    sdpcontent += string.Format("m=video 0 RTP/AVP 96\r\n" +
                        "a=rtpmap:96 H264/{3}\r\n" +
                        "a=fmtp:96 profile-level-id={4}; sprop-parameter-sets={5},{6}; packetization-mode=1\r\n" +
                        "a=cliprect:0,0,{7},{8}\r\n" +
                        "a=framesize:96 {8}-{7}\r\n" +
                        "a=control:trackid={2}\r\n" +
                        "", "", "",
                        m_VideoTrack.StreamTrackID, 
                        m_VideoTrack.TimeScale, 
                        profileID,
                        m_VideoTrack.m_h264info.SeqParam == null ? "" : System.Convert.ToBase64String(m_VideoTrack.m_h264info.SeqParam, 0, m_VideoTrack.m_h264info.SeqParam.Length),
                        m_VideoTrack.m_h264info.PicParam == null ? "" : System.Convert.ToBase64String(m_VideoTrack.m_h264info.PicParam, 0, m_VideoTrack.m_h264info.PicParam.Length),
                        cySize, cxSize);
                }

                if (m_bAudioEnable)
                {
                    if (m_AudioTrack == null)
                    {
                        m_SDPContent = sdpcontent;
                        return;
                    }
                    if (m_AudioTrack.m_aacinfo == null) return;
                    // The rtpmap line always declares two channels; the profile and config values
                    // come from the AAC info as they stand.
                    sdpcontent += string.Format("m=audio 0 RTP/AVP 97\r\n" +
                        "a=rtpmap:97 mpeg4-generic/{0}/2\r\n" +
                        "a=fmtp:97 profile-level-id={1};mode=AAC-hbr;sizelength=13;indexlength=3;indexdeltalength=3;config={2}\r\n" +
                        "a=control:trackid={3}\r\n" +
                        "", 
                        m_AudioTrack.TimeScale, 
                        m_AudioTrack.m_aacinfo.ProfileLevelID,
                        m_AudioTrack.m_aacinfo.ConfigString,
                        m_AudioTrack.StreamTrackID);
                }
            }
            catch (Exception e)
            {
                WriteLog(e);
                m_SDPContent = "";
                return;
            }
            // Reached when audio is disabled or when the audio section was added.
            m_SDPContent = sdpcontent;
        }

    }

}
