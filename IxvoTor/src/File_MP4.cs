/*
 * Writes and reads MP4 files through a native library that hands back an unsigned handle, where
 * zero means no file is open. Create or Open sets that handle, and every instance method after
 * that passes it to the native calls. The write methods add samples under a lock on the instance.
 * Close takes the same lock and either closes the file in place or passes the handle to a
 * background thread and clears it at once. Open fills the caller's video and audio info objects
 * from the native stream description and format queries. Static helpers check slice types,
 * playability on a smartphone and AAC configuration.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;
using System.Threading;

namespace IxvoTor
{
    // tg core lib(TG_SMST8.DLL)를 이용하여 vide/audio 쓰기/읽기를 제공 
    // it provide video/audio write and read api using tg core lib(TG_SMST8.DLL) 
    public class File_MP4
    {
        [DllImport(@".\lib\TG_SMST8.DLL")]
        private static extern uint MP4_Create(string chFileName, uint videoWidth, uint videoHeight, uint videoTimeScale, double dFPS, uint audioBitratePerSample, uint audioSamplePerSec, uint audioChannel, string chLogFile);
        [DllImport(@".\lib\TG_SMST8.DLL")]
        private static extern bool MP4_AddH264Track(uint hfile, uint AVCProfileIndication, uint profile_compat, uint AVCLevelIndication, uint sampleLenFieldSizeMinusOne, byte[] SequenceParameterSet, int SequenceParameterSetLen, byte[] PictureParameterSet, int PictureParameterSetLen);
        [DllImport(@".\lib\TG_SMST8.DLL")]
        private static extern int MP4_GetVideoFormat(uint hfile, byte[] pdata, uint uilen, ref uint BlockCount, ref uint pCodec, ref uint Bitrate, ref uint FPS);
        [DllImport(@".\lib\TG_SMST8.DLL")]
        private static extern int MP4_GetAudioFormat(uint hfile, byte[] pdata, uint uilen, ref uint BlockCount, ref uint pCodec, ref uint Bitrate);
        [DllImport(@".\lib\TG_SMST8.DLL")]
        private static extern string MP4_FileInfo(string chfilename);
        [DllImport(@".\lib\TG_SMST8.DLL")]
        private static extern bool MP4_GetH264ProfileLevel(string chmp4file, ref int profile, ref int level);
        [DllImport(@".\lib\TG_SMST8.DLL")]
        private static extern void MP4_WriteVideoSample(uint hfile, byte[] pdata, int offset, int datalen, bool bSync);
        [DllImport(@".\lib\TG_SMST8.DLL")]
        private static extern bool MP4_Close(uint hmp4, string p);
        [DllImport(@".\lib\TG_SMST8.DLL")]
        private static extern bool MP4_AddV(uint hmp4, byte[] pdata, uint lsize, int vcodec);
        [DllImport(@".\lib\TG_SMST8.DLL")]
        private static extern bool MP4_AddVWithDur(uint hmp4, byte[] pdata, uint lsize, int vcodec,int dur);
        [DllImport(@".\lib\TG_SMST8.DLL")]
        private static extern bool MP4_AddAWithDur(uint hmp4, byte[] pdata, uint lsize, int acodec, int dur);
        [DllImport(@".\lib\TG_SMST8.DLL")]
        private static extern uint MP4_Open(string filepath);
        [DllImport(@".\lib\TG_SMST8.DLL")]
        private static extern void MP4_SetReadSampleRange(uint hfile, int istartid, int iendid);
        [DllImport(@".\lib\TG_SMST8.DLL")]
        private static extern void MP4_SetPlayStartTime(uint hfile,ref ulong StartTimeByMiliSec, ref ulong videoPlayTime, ref ulong audioPlayTime);
        [DllImport(@".\lib\TG_SMST8.DLL")]
        private static extern int MP4_GetNextVideoSample(uint hmp4, byte[] pbuffer, int bufferlen, ref ulong timestamp,ref ulong timedur,ref ulong timeoffset);
        [DllImport(@".\lib\TG_SMST8.DLL")]
        private static extern int MP4_GetNextVideoSample2(uint hmp4, byte[] pbuffer, int offset, int bufferlen, ref ulong timestamp, ref ulong timedur, ref ulong timeoffset,ref bool issync);

        [DllImport(@".\lib\TG_SMST8.DLL")]
        private static extern int MP4_GetNextAudioSample(uint hmp4, byte[] pbuffer, int bufferlen, ref ulong timestamp);
        [DllImport(@".\lib\TG_SMST8.DLL")]
        private static extern int MP4_GetNextAudioSample2(uint hmp4, byte[] pbuffer, int offset, int bufferlen, ref ulong timestamp);
        [DllImport(@".\lib\TG_SMST8.DLL")]
        private static extern int MP4_GetSampleInfo(uint hfile, bool bvideo, int index, ref ulong timestamp, ref ulong timedur, ref ulong timeoffset, ref bool issync);
        [DllImport(@".\lib\TG_SMST8.DLL")]
        private static extern int MP4_GetH264SliceType(byte[] buffer, int offset, int bufferlen);

        /// <summary>
        /// This import gives the bare DLL name, while the other imports give the path under the lib
        /// subfolder.
        /// </summary>
        [DllImport("TG_SMST8.DLL")]
        public static extern bool MP4_GetSDPInfo(uint hmp4, ref double dur,
            ref int videoTrackID, ref int videoTimeScale, byte[] videoProfileLevelID,
            byte[] squencetset, ref int squsetlen, byte[] pictureset, ref int picsetlen,
            ref int audioTrackID, ref int audioTimeScale, ref byte audioProfileLevelID, byte[] audionconfig, ref int audioconfiglen,
            ref int width, ref int height);

        [DllImport(@".\lib\TG_SMST8.DLL")]
        public static extern bool MP4_GetAACInfo(byte[] pdata, uint iDataLength, ref byte ProfileLevelID, byte[] config, ref int configlen);
        [DllImport(@".\lib\TG_SMST8.DLL")]
        private static extern void MP4_GetMovieInfo(uint hmp4, ref double dur, ref int videotimescale);
        [DllImport(@".\lib\TG_SMST8.DLL")]
        public static extern void MP4_GetSeqPicParames(byte[] pdata, int datalen,byte[] pSeqParameter,ref int seqparamlen,byte[] pPicParameter,ref int picparamlen);
        [DllImport(@".\lib\TG_SMST8.DLL")]
        public static extern void MP4_GetResolutionFromH264SeqParameter(byte[] data, int datalen, ref int width,ref int height);
        [DllImport(@".\lib\TG_SMST8.DLL")]
        public static extern void MP4_GetResolutionFromMP4VStreamData(byte[] data, int datalen,ref int width,ref int height);
        [DllImport(@".\lib\TG_SMST8.DLL")]
        public static extern void MP4_FillAdtsHeader(byte[] adtsstream, int streamlen, byte[] aac_config,int audiotype);

        // member variable
        uint m_hMP4Handle = 0;

        /// <summary>
        /// Set by both Create and Open before their native call, so it holds the path even when
        /// that call fails.
        /// </summary>
        public string m_filepath = "";

        /// <summary>
        /// Scratch buffer used only when WriteVideoSample prepends a start code; it grows to len +
        /// 4 when a sample does not fit and never shrinks.
        /// </summary>
        byte[] m_TmpDataBuffer = new byte[1024]; // 매번 buffer를 다시 할당하는 것을 방지하기 위해 미리 할당한 것임

        double m_duration = 0;

        #region properties
        public bool IsOpen
        {
            get { return m_hMP4Handle != 0; }
        }

        /// <summary>
        /// Set only by Close, and only when a handle was open; nothing resets it, so it stays true
        /// after a later Create or Open.
        /// </summary>
        bool m_bClose = false;
        public bool IsClose
        {
            get { return m_bClose; }
        }
        #endregion
        /// <summary>
        /// Open has a parameter with the same name, so Open fills the caller's object and not this
        /// field.
        /// </summary>
        public VideoInfo_H264 VideoInfo = null;
        // 데이터 파일에 몇바이트 썼는지를 알려줌
        public long WritedLength = 0;
        #region methods

        /// <summary>
        /// Returns false when the native create gives a zero handle; IsOpen then stays false.
        /// </summary>
        public bool Create(string filepath, uint width, uint height, double fps, uint timescale, uint audioBitratePerSample, uint audioSamplePerSec, uint audioChannel)
        {
            // mp4파일의 기본 를 설정 - 최초 생성시에 한번 해줌
            
            string folderpath = Path.GetDirectoryName(filepath);
            // Creates any missing parent folders before the native call; a bare file name gives an
            // empty folder path, and this step is skipped.
            if (folderpath.Length > 0) Directory.CreateDirectory(folderpath);

            m_filepath = filepath;

            // The last argument, the log file name, is passed as null.
            m_hMP4Handle = MP4_Create(filepath, width, height, timescale, fps, audioBitratePerSample, audioSamplePerSec, audioChannel, null);

            if (m_hMP4Handle == 0) return false;
            return true;
        }

        /// <summary>
        /// The native call reads from offset to the end of buffer, so offset must lie inside
        /// buffer; the result is true only when it returns slice type 3.
        /// </summary>
        public static bool IsIFrapme(byte[] buffer, int offset)
        {
            // I 프레임인지 체크
            int slicetype = MP4_GetH264SliceType(buffer, offset, buffer.Length - offset);
            return slicetype == 3;
        }
        /// <summary>
        /// Returns false on any exception, on a matching .smi file, or on a file that fails the
        /// codec and size checks; true needs all of them to pass.
        /// </summary>
        public static bool PossibelPlayOnSmartPhone(string filepath,bool checksmi)
        {
            // 스마트폰에서 호환가능 파일인지 체크
            bool retval = false;
            try
            {
                if (checksmi)
                {
                    // 이벤트파일인 여부 체크
                    string smifilepath = Path.GetDirectoryName(filepath) + "\\" + Path.GetFileNameWithoutExtension(filepath) + ".smi";
                    if (File.Exists(smifilepath))
                    {
                        return false;
                    }
                }
                File_MP4 f = new File_MP4();
                VideoInfo_H264 v = new VideoInfo_H264();
                AudioInfo_AAC a = new AudioInfo_AAC();
                // A failed open returns false without Close, because the handle is still zero.
                if (f.Open(filepath, ref v, ref a))
                {
                    // 코덱이 h264/aac이고 해상도가 640x480을 넘지 않는 파일은 스마트폰 호환 가능
                    // H264 &AAC 인지 체크 및 해상도 체크
                    if (v.Width <= 640 && v.Height <= 480 && v.CodecType == 1 )
                    {
                        // 오디오가 aac이고 640x480 이하면 스마트폰에서 재생됨
                        if (a.Timescale > 0 && a.CodecType == 1)
                        {
                            retval = true;
                        }
                    }
                    // Close(false) hands the native close to a background thread, so this method
                    // can return before the file is fully closed.
                    f.Close(false);
                }
            }
            catch (Exception )
            {
                retval = false;
            }
            return retval;
        }
        /// <summary>
        /// VideoInfo and AudioInfo must be non-null, because their fields are written in place;
        /// returns false only when the native open gives a zero handle.
        /// </summary>
        public bool Open(string filepath, ref VideoInfo_H264 VideoInfo,ref AudioInfo_AAC AudioInfo)
        {
            m_filepath = filepath;
            m_hMP4Handle = MP4_Open(filepath);
            if (m_hMP4Handle == 0)
                return false;


            int VideoTrackId=0;
            int AudioTrackId = 0;
            // The parameter sets and the AAC config are read into fixed 500, 500 and 100 byte
            // buffers, and the native call reports the lengths it wrote.
            byte[] seqbuffer = new byte[500];
            byte[] picbuffer = new byte[500];
            byte[] aacbuffer = new byte[100];
            // Allocated before the call because the native code writes the profile bytes into this
            // array.
            VideoInfo.VideoProfileID = new byte[3];
            int seqsize = 0;
            int picsize = 0;
            int aacsize = 0;
            int width = 0;
            int height = 0;
            // One native call fills duration, timescales, track IDs, profile bytes, both parameter
            // sets, the AAC config and the frame size.
            MP4_GetSDPInfo(m_hMP4Handle, ref VideoInfo.Duration,
                ref VideoTrackId, ref VideoInfo.VideoTimescale, VideoInfo.VideoProfileID, seqbuffer, ref seqsize,
                picbuffer, ref picsize, ref AudioTrackId, ref AudioInfo.Timescale, ref AudioInfo.ProfileLevelID, aacbuffer,
                ref aacsize, ref width, ref height);

            VideoInfo.VideoTrackID = (uint)VideoTrackId;
            // The arrays are sized to the exact lengths reported, then filled from the scratch
            // buffers below.
            VideoInfo.SeqParam = new byte[seqsize];
            VideoInfo.PicParam = new byte[picsize];
            // A nonzero AAC config length is taken to mean an audio track exists; otherwise
            // AudioTrackID and Config keep whatever the caller set.
            if (aacsize > 0)
            {
                AudioInfo.AudioTrackID = (uint)AudioTrackId;
                AudioInfo.Config = new byte[aacsize];
                Buffer.BlockCopy(aacbuffer, 0, AudioInfo.Config, 0, aacsize);
            }

            Buffer.BlockCopy(seqbuffer, 0, VideoInfo.SeqParam, 0, seqsize);
            Buffer.BlockCopy(picbuffer, 0, VideoInfo.PicParam, 0, picsize);
           
            VideoInfo.Width = width;
            VideoInfo.Height = height;

            // These out variables are shared by the audio and video format queries, so codectype
            // ends up holding the video value after the second call.
            uint BlockCount = 0; uint codectype = 0; uint bitratepersec = 0;
            uint FPS = 0;

            // A 200-byte scratch block for the format queries; its contents are not used
            // afterwards.
            byte[] buffer = new byte[200];
           
            if (aacsize > 0)
            {
                MP4_GetAudioFormat(m_hMP4Handle, buffer, (uint)buffer.Length, ref BlockCount, ref codectype, ref bitratepersec);
                AudioInfo.CodecType = (int)codectype;
            }
            // Runs after the audio query, so its codectype overwrites the audio value before
            // VideoInfo.CodecType is set.
            MP4_GetVideoFormat(m_hMP4Handle, buffer, (uint)buffer.Length, ref BlockCount, ref codectype, ref bitratepersec, ref FPS);
            VideoInfo.CodecType = (int)codectype;
            VideoInfo.FPS = (int)FPS;
            buffer = null;
            return true;
        }

        public void SetPlayStartTime(ref ulong starttimeByMiliSec,ref ulong videotime,ref ulong audiotime)
        {
            if(starttimeByMiliSec!=0)
            {
                int debug=0;
                debug++;
            }
            // All three values are passed by reference, so anything the native call writes back
            // reaches the caller.
            MP4_SetPlayStartTime(m_hMP4Handle,ref starttimeByMiliSec,ref videotime, ref audiotime);
        }
        public void SetReadSampleRange(int istartid, int iendid)
        {
            // Forwards the start and end sample indexes unchanged to the native reader.
            MP4_SetReadSampleRange(m_hMP4Handle, istartid, iendid);
        }

        /// <summary>
        /// Returns the native byte count, or 0 if the call throws; the caller's timestamp changes
        /// only after the call returns, because it goes through the local t.
        /// </summary>
        public int GetNextVideoSample(byte[] buffer, ref ulong timestamp, ref ulong dur, ref ulong offsettime)
        {
            int count = 0;
            try
            {
                ulong t = 0;
                // The whole buffer length is given as the capacity.
                count = MP4_GetNextVideoSample(m_hMP4Handle, buffer, buffer.Length, ref t,ref dur,ref offsettime);
                timestamp = t;
                
            }
            catch (Exception )
            {
            }
            return count;
        }
        /// <summary>
        /// Same as GetNextVideoSample, but it writes at offset and also reports whether the sample
        /// is a sync sample; it passes the full array length together with offset.
        /// </summary>
        public int GetNextVideoSample2(byte[] buffer,int offset, ref ulong timestamp, ref ulong dur, ref ulong offsettime,ref bool issync)
        {
            int count = 0;
            try
            {
                ulong t = 0;
                count = MP4_GetNextVideoSample2(m_hMP4Handle, buffer,offset, buffer.Length, ref t, ref dur, ref offsettime, ref issync);
                timestamp = t;

            }
            catch (Exception )
            {
            }
            return count;
        }
        // 다음 비디오 샘플 1개의 크기를 구함
        public int GetNextVideoSamplesize()
        {
            ulong t = 0;
            ulong dur = 0;
            ulong offsettime = 0;
            // A null buffer with length 0 asks the native reader for the next sample's size;
            // unlike the reading methods, it has no exception handling.
            return MP4_GetNextVideoSample(m_hMP4Handle, null, 0, ref t, ref dur, ref offsettime);
        }
        /// <summary>
        /// Returns the native byte count, or 0 if the call throws; the timestamp is updated only
        /// after the call returns.
        /// </summary>
        public int GetNextAudioSample(byte[] buffer, ref ulong timestamp)
        {
            int count = 0;
            try
            {
                ulong t=0;
                count = MP4_GetNextAudioSample(m_hMP4Handle, buffer, buffer.Length, ref t);
                timestamp = t;
            }
            catch (Exception )
            {
            }
            return count;
        }
        /// <summary>
        /// Writes at offset in buffer and passes the full array length.
        /// </summary>
        public int GetNextAudioSample2(byte[] buffer, int offset, ref ulong timestamp)
        {
            int count = 0;
            try
            {
                ulong t = 0;
                count = MP4_GetNextAudioSample2(m_hMP4Handle, buffer, offset, buffer.Length, ref t);
                timestamp = t;
            }
            catch (Exception )
            {
            }
            return count;
        }
        public int GetNextAudioSamplesize()
        {
            int count = 0;
            ulong timestamp = 0;
            try
            {
                // Same size query as for video: a null buffer and zero length.
                count = MP4_GetNextAudioSample(m_hMP4Handle, null, 0, ref timestamp);
            }
            catch (Exception )
            {
            }
            return count;
        }

        public int GetVideoSampleInfo(int index, ref ulong timestamp, ref ulong timedur, ref ulong timeoffset, ref bool issync)
        {
            // The flag true selects the video track; GetAudioSampleInfo passes false for the audio
            // track.
            return MP4_GetSampleInfo(m_hMP4Handle, true, index, ref timestamp, ref timedur, ref timeoffset, ref issync);
        }
        public int GetAudioSampleInfo(int index, ref ulong timestamp, ref ulong timedur, ref ulong timeoffset, ref bool issync)
        {
            return MP4_GetSampleInfo(m_hMP4Handle, false, index, ref timestamp, ref timedur, ref timeoffset, ref issync);
        }

        public void AddH264Track(uint AVCProfileIndication, uint profile_compat, uint AVCLevelIndication, uint sampleLenFieldSizeMinusOne, byte[] SequenceParameterSet, byte[] PictureParameterSet)
        {
            // The lengths come from the arrays, so both parameter sets must be non-null; the
            // native result is not acted on.
            bool ret=MP4_AddH264Track(m_hMP4Handle, AVCProfileIndication, profile_compat, AVCLevelIndication, sampleLenFieldSizeMinusOne, SequenceParameterSet, SequenceParameterSet.Length, PictureParameterSet, PictureParameterSet.Length);
            int k = 34;
        }
		
		
        /// <summary>
        /// The len bytes at offset, as an array of their own when offset isn't 0: the native
        /// calls and the unit split read from the start of the array they are given.
        /// </summary>
        static byte[] SampleAt(byte[] pdata, int offset, int len)
        {
            // When offset is 0 the whole array is returned, which can be longer than len, so
            // callers keep passing len separately.
            if (offset == 0) return pdata;
            byte[] sample = new byte[len];
            Array.Copy(pdata, offset, sample, 0, len);
            return sample;
        }

		public void WriteVideoSample(byte[] pdata,int offset,int len,bool bAppendStartCode,int samdur,CodecKind codec)
        {
            // Counted before the lock and before any write, so it includes neither the 4 prepended
            // bytes nor the drop of SEI units.
            WritedLength += len;
            bool ret; 
            lock (this)
            {
                // Writes 00 00 00 01 and then the sample into the shared buffer as one sample of
                // len + 4 bytes.
                if (bAppendStartCode)
                {
                    // E.g. len 2000 does not fit the initial 1024-byte buffer, so a 2004-byte
                    // buffer replaces it and is kept for later calls.
                    if (len + 4 > m_TmpDataBuffer.Length)
                    {
                        m_TmpDataBuffer = null;
                        m_TmpDataBuffer = new byte[len + 4];
                    }
                    m_TmpDataBuffer[0] = 0;
                    m_TmpDataBuffer[1] = 0;
                    m_TmpDataBuffer[2] = 0;
                    m_TmpDataBuffer[3] = 1;

                    Array.Copy(pdata, offset, m_TmpDataBuffer, 4,len);
                    ret=MP4_AddVWithDur(m_hMP4Handle, m_TmpDataBuffer, (uint)(len + 4), (int)codec,samdur);
                }
                else
                {
                    // Otherwise the len bytes at offset are split into units, and each unit is
                    // written as its own sample with the same duration.
                    pdata = SampleAt(pdata, offset, len);
                    // The units that come back are each read at byte 4 for their type, so each
                    // must be at least five bytes long.
                    List<byte[]> mem = Decoder_H264.Change(ref pdata, len);
                    if (mem.Count > 0)
                    {
                        for (int i = 0; i < mem.Count; i++)
                        {
                            int len1 = mem[i].Length;

                            // The low five bits of that byte are the H.264 nal_unit_type.
                            H264NalType type = (H264NalType)(mem[i][4] & 0x1f);
                            // SEI units are dropped and are not written to the file.
                            if (type != H264NalType.H264_NAL_TYPE_SEI)
                            {
                                MP4_AddVWithDur(m_hMP4Handle, mem[i], (uint)mem[i].Length, (int)codec, samdur);
                            }
                            // Releases each unit once written, then empties the list.
                            mem[i] = null;
                        }
                        mem.Clear();
                    }
                }
            }
        }

        // 오디오 샘플 1개를 mp4파일에 기록, 오디오는 샘플간 시간차를 넣어준다 (ex 96000/1024)
        public void WriteAudioSample(byte[] pdata,int offset,int len,int samdur)
        {
            // Always writes to the audio track with codec value 1; native failures and exceptions
            // are swallowed, so the caller gets no error.
            bool ret; 
            try
            {
				// Counted before the write, so it grows even when the write fails.
				WritedLength += len;
                lock (this)
                {
                    // Copies the len bytes to a new array when offset is not zero, because the
                    // native call reads from index 0.
                    pdata = SampleAt(pdata, offset, len);
                    ret = MP4_AddAWithDur(m_hMP4Handle, pdata, (uint)len, 1,samdur);
                    if (ret == false)
                    {
                        int k = 0;
                        k++;
                    }
                }
            }
            catch (Exception )
            {
                int debug=0;
                debug += 2;
            }
        }
        // 샘플 1개를 mp4파일에 기록, 샘플간 시간차를 넣어준다 (ex 96000/1024)
        public void WriteSample(byte[] pdata, int offset, int len,int samdur,int codec)
        {
            try
            {
				// Counted before the write, as in the other write methods.
				WritedLength += len;
                lock (this)
                {
                    pdata = SampleAt(pdata, offset, len);
                    // Codec values 0 and 1 go to the audio add call; any other value goes to the
                    // video add call.
                    if (codec == 1 || codec == 0)
                        MP4_AddAWithDur(m_hMP4Handle, pdata, (uint)len, codec, samdur);
                    else
                        MP4_AddVWithDur(m_hMP4Handle, pdata, (uint)len, codec, samdur);
                    
                }
            }
            catch (Exception )
            {
            }
        }

        // 파일생성완료
        public void Close(bool bWaitComplete)
        {
            // With no open handle, Close does nothing, and IsClose keeps its previous value.
            if (m_hMP4Handle != 0)
            {
                if (bWaitComplete)
                {
                    // Waits for any write in progress to finish, then closes on the calling
                    // thread.
                    lock (this)
                    {
                        MP4_Close(m_hMP4Handle, null);
                        m_hMP4Handle = 0;
                    }
                }
                else
                {
                    Thread t;
                    lock (this)
                    {
                        // The thread starts under the same lock as the writers, so it cannot start
                        // while a write is in progress, and the handle is cleared before the lock
                        // is let go, so no later write reaches the handle being closed.
                        t = new Thread(ThreadForFileClose);
                        t.Start(m_hMP4Handle);
                        m_hMP4Handle = 0;
                    }
                }
                // Set as soon as the close is started, before a background close has finished.
                m_bClose = true;
            }
        }
        /// <summary>
        /// Receives the handle as a boxed uint, so the argument must be exactly that type for the
        /// unbox to succeed.
        /// </summary>
        private static void ThreadForFileClose(object h)
        {
            uint handle = (uint)h;
            // Exceptions are caught here because an unhandled exception on a worker thread would
            // end the process.
            try
            {
                MP4_Close(handle, null);
            }
            catch (Exception )
            {
                int k=1;
                k++;
            }
            int debug = 0; debug = 1; ;
        }

        #endregion



        /// <summary>
        /// aacinfo must be non-null; the native call writes its ProfileLevelID in place, even when
        /// it returns false.
        /// </summary>
        public static bool GetAACConfigInfo(AudioInfo_AAC aacinfo, byte[] aacbuffer, int aacbufferlen)
        {
            byte[] config=new byte[100];
            int configlen=0;
            // The config is read into a 100-byte scratch buffer, and Config is then sized to the
            // exact length reported.
            if (MP4_GetAACInfo(aacbuffer, (uint)aacbufferlen, ref aacinfo.ProfileLevelID, config, ref configlen) == true)
            {
                aacinfo.Config = new byte[configlen];
                Buffer.BlockCopy(config, 0, aacinfo.Config, 0, configlen);
                config = null;
                return true;
            }
            else
            {
                config = null;
                return false;
            }
        }
    }
}
