/*
 * Converts a source movie into an output file of H.264 video and AAC audio records, driven by
 * key=value command-line arguments. Main parses the arguments, opens the decoder, and loads a
 * matching .smi subtitle file when one exists. It then opens the H.264 encoder and allocates the
 * unmanaged frame and PCM buffers, all held in static fields. ConvertMovie loops once per output
 * frame: it decodes a frame or reuses the prefilled one, overlays subtitle images, encodes and
 * writes a video record, then reads and AAC-encodes enough PCM to reach that frame's time. After
 * conversion, or after an open failure, Main writes a status byte; Close then releases the
 * encoder, decoder and buffers, and Main frees the subtitle resources last.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;
using System.Text;
using IxvoTor;
using SolsaFen;
using System.Diagnostics;

namespace SyreDex
{

    /// <summary>
    /// Every piece of state lives in static fields, so CheckParam must run before Main builds the
    /// format words and buffer sizes from them, and the buffers must exist before ConvertMovie
    /// runs.
    /// </summary>
    unsafe static class Program
    {
        static LogMsg m_log = null;
        /// <summary>
        /// Decoder handle from Movie_Open; 0 means the movie isn't open, and Close resets it to 0.
        /// </summary>
        static uint m_HandleForDecoder = 0;
        /// <summary>
        /// Byte size of the I420 frame buffer that the decoder fills, the subtitle overlay rewrites
        /// and the encoder reads.
        /// </summary>
        static int m_DecodedImgDataLength = 0;
        static int m_DecodedAuDataLength = 0;
        /// <summary>
        /// Frame buffer, prefilled with black before conversion so that sources without video still
        /// encode a black picture.
        /// </summary>
        static IntPtr m_DecodedImgDataPointer = IntPtr.Zero;
        /// <summary>
        /// PCM buffer, sized for two frames' worth of audio.
        /// </summary>
        static IntPtr m_DecodedAuDataPointer = IntPtr.Zero;
        static Encoder_H264 m_encoder = null;
        static int m_desWidth = 0;
        static int m_desHeight = 0;
        static int m_desBitrate = 0;
        static int m_fps = 0;
        static int m_aChannel = 0;
        static int m_aSamplerate = 0;
        static int m_aBits = 0;
        static int m_aAacBitrate = 0;
        static int m_keyframe_cycle = 0;
        /// <summary>
        /// Requested start position in ms, from the startpos argument; zero or less means no seek.
        /// </summary>
        static int m_startpos = 0;
        /// <summary>
        /// Position the seek actually reached; both stream clocks and the audio byte count start
        /// from it.
        /// </summary>
        static int m_decodeOffsetTime = 0;
        /// <summary>
        /// Subtitles are looked for unless the usesmi argument is present with a value other than
        /// "1".
        /// </summary>
        static bool m_usesmi = true;
        static bool m_blog = false;

        static string m_srcfile = "";
        static string m_tempfile = "";
        static int m_PlayLength = 0;

        static bool m_bDebug = false;

        /// <summary>
        /// Subtitle handle; 0 means no overlay is applied in the frame loop.
        /// </summary>
        static uint m_handleForSmi = 0;

        /// <summary>
        /// Two 32-bit bitmaps of equal size: the subtitle image and the RGB copy of the movie frame
        /// it is blended onto.
        /// </summary>
        static IntPtr m_SmiBitmapDataPointer = IntPtr.Zero;
        static IntPtr m_MovBitmapDataPointer = IntPtr.Zero;
        /// <summary>
        /// Output file; Main creates it before opening the decoder, so a status byte can be written
        /// even when the open fails.
        /// </summary>
        static FileIO m_tempfs = null;
        /// <summary>
        /// The handle from Movie_Open (0 on failure, as Main checks) is passed to every other
        /// TG_MOVIE function and released by Movie_Close.
        /// </summary>
        [DllImport(@".\lib\TG_MOVIE.dll", EntryPoint = "Movie_Open")]
        static extern uint Movie_Open(string source_fnamew, uint vFormat,
            uint aFormat, int decode_mode, ref int pOpenErrorCode);
        [DllImport(@".\lib\TG_MOVIE.dll", EntryPoint = "Movie_Close")]
        static extern void Movie_Close(uint handle);
        [DllImport(@".\lib\TG_MOVIE.dll", EntryPoint = "Movie_SetLogfile")]
        static extern void Movie_SetLogfile(string logfilepath);
        [DllImport(@".\lib\TG_MOVIE.dll", EntryPoint = "Movie_GetVideoData")]
        static extern int Movie_GetVideoData(uint pHandle, System.IntPtr pbuffV, int m_time,
            ref byte pStopOn, int max_delay_time);
        [DllImport(@".\lib\TG_MOVIE.dll", EntryPoint = "Movie_GetAudioData")]
        static extern int Movie_GetAudioData(uint pHandle, System.IntPtr pbuffA, int
            audio_need_asize, ref byte pStopOn, int max_delay_time, ref int p_loaded_time);
        [DllImport(@".\lib\TG_MOVIE.dll", EntryPoint = "Movie_GetLength")]
        static extern int Movie_GetLength(uint pHandle);
        [DllImport(@".\lib\TG_MOVIE.dll", EntryPoint = "Movie_Info")]
        static extern void Movie_Info(uint pHandle, ref int pVideoBitrate,
                                                                        ref int pVideoFps, ref int pAudioBitrate);
        [DllImport(@".\lib\TG_MOVIE.dll", EntryPoint = "Movie_Seek")]
        static extern int Movie_Seek(uint pHandle, int start_pos);

        /// <summary>
        /// These conversions are used only by the subtitle overlay: I420 to 32-bit RGB, blit, then
        /// back into the same I420 buffer.
        /// </summary>
        [DllImport(@".\lib\TG_JPEGW.dll", EntryPoint = "I420toRGB")]
        static extern void I420toRGB(IntPtr yptr, bool uv_flip, IntPtr bptr, int width, int height,
                        int bitspixel, short brightness);
        [DllImport(@".\lib\TG_JPEGW.dll", EntryPoint = "RGBtoI420")]
        static extern int RGBtoI420(IntPtr bptr, int width, int height, int bitspixel,
                           IntPtr yptr, bool uv_flip);
        [DllImport(@".\lib\TG_JPEGW.dll", EntryPoint = "MemBitBltSrcKeyColor")]
        static extern void MemBitBltSrcKeyColor(IntPtr dest, int dwidth, int dheight, int dbitspixel,
            int x, int y, int xlen, int ylen, IntPtr src,
            int swidth, int sheight, int sbitspixel, int sx, int sy, int kcolor);


        [DllImport(@".\lib\SmiImg.dll", EntryPoint = "SMIMG_LoadFile")]
        static extern uint SMIMG_LoadFile(string pFileName, float fFrameRate, uint ulMovieLength);
        [DllImport(@".\lib\SmiImg.dll", EntryPoint = "SMIIMG_Free")]
        static extern void SMIIMG_Free(uint smihandle);
        [DllImport(@".\lib\SmiImg.dll", EntryPoint = "SMIIMG_GetImage32")]
        static extern Int64 SMIIMG_GetImage32(uint pobj, Int64 dwTime, int wi, int he, IntPtr pBMPdata, ref uint KeyColor);
        [DllImport(@".\lib\SmiImg.dll", EntryPoint = "SMIIMG_SetFillTransparentColor")]
        static extern void SMIIMG_SetFillTransparentColor(uint pobj, bool bfill);
        static void WriteLog(string msg)
        {
        }
        /// <summary>
        /// If anything throws, the cleanup steps inside the try are skipped, and only the finally
        /// block runs.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                CheckParam();
                WriteLog("End Check parameter");
                m_bDebug = false;
                // Packs width into the low 12 bits and height from bit 12 upward, so width must
                // stay below 4096. Example: 1280x720 gives (3<<26) + (720<<12) + 1280 = 204276992.
                uint vFormat = (uint)((3 << 26) | (m_desHeight << 12) | m_desWidth);
                // Samplerate fills the low 16 bits, bits per sample bits 16 to 23, and channels
                // bit 24 up. Example: 2 channels, 16 bits, 44100 Hz give 33554432 + 1048576 +
                // 44100 = 34647108.
                uint aFormat = (uint)(m_aChannel << 24 | m_aBits << 16 | m_aSamplerate);
                int openErrorCode = 0;
                int mode = 1;
                m_tempfs = new FileIO();
                m_tempfs.Create(m_tempfile);

                // The decode mode depends only on the extension, compared case-insensitively
                // through ToLower.
                if (Path.GetExtension(m_srcfile).ToLower() == ".mov")
                {
                    mode = 3;
                }
                

                m_HandleForDecoder = Movie_Open(m_srcfile, vFormat, aFormat, mode, ref openErrorCode);
                WriteLog("Movie_Open : " + m_HandleForDecoder.ToString());
                // A failed open is retried once with mode -1; if that also returns 0, status 4 is
                // written.
                if (m_HandleForDecoder == 0)
                {
                    mode = -1;
                    m_HandleForDecoder = Movie_Open(m_srcfile, vFormat, aFormat, mode, ref openErrorCode);
                }
                if (m_HandleForDecoder != 0)
                {
                    m_PlayLength = Movie_GetLength(m_HandleForDecoder);

                    if (m_startpos > 0)
                    {
                        // The seek returns the position actually reached. That position becomes
                        // the starting point for the audio byte count and both streams' timestamps.
                        m_decodeOffsetTime = Movie_Seek(m_HandleForDecoder, m_startpos);
                    }
                    if (m_usesmi)
                    {
                        // The subtitle file must sit beside the source, with the same base name
                        // and a .smi extension.
                        string smifilename = Path.GetDirectoryName(m_srcfile) + "\\" + Path.GetFileNameWithoutExtension(m_srcfile) + ".smi";
                        if (File.Exists(smifilename))
                        {

                            try
                            {
                                // The subtitle file is loaded with a fixed 15 fps and the movie
                                // length. If loading throws, the bitmaps are never allocated, and
                                // the frame loop still runs without overlay because it checks the
                                // handle.
                                m_handleForSmi = SMIMG_LoadFile(smifilename, 15, (uint)m_PlayLength);
                                int stride = Decoder_H264.GetBMPStride(m_desWidth, 32);
                                m_SmiBitmapDataPointer = Marshal.AllocHGlobal(stride * m_desHeight);
                                m_MovBitmapDataPointer = Marshal.AllocHGlobal(stride * m_desHeight);
                            }
                            catch (Exception ee)
                            {
                            }
                        }
                    }
                    m_encoder = new Encoder_H264();
                    if (m_encoder.Open(m_desWidth, m_desHeight, m_fps, m_desBitrate, m_keyframe_cycle, m_desWidth, m_desHeight))
                    {

                        // Rounds width up to a multiple of 4 by masking. Example: width 1278 and
                        // height 720 give yuv_w 1280, Y 921600 bytes, each chroma plane 640*360 =
                        // 230400, total 1382400. An odd height such as 721 gives (721+1)/2 = 361
                        // chroma rows.
                        long yuv_w = (m_desWidth + 3) & (~3);
                        long yuvUVsize = (yuv_w / 2) * ((m_desHeight + 1) / 2);
                        m_DecodedImgDataLength = (int)(yuv_w * m_desHeight + yuvUVsize + yuvUVsize);
                        m_DecodedImgDataPointer = Marshal.AllocHGlobal(m_DecodedImgDataLength);
                        // Y = 16 with U = V = 128 is black in video-range YUV. Without this fill,
                        // frames from sources with no video would encode whatever bytes
                        // AllocHGlobal returned.
                        for (int i = 0; i < yuv_w * m_desHeight; i++)
                        {
                            Marshal.WriteByte(m_DecodedImgDataPointer, i, 16);
                        }
                        for (int i = (int)(yuv_w * m_desHeight); i < yuv_w * m_desHeight + yuvUVsize + yuvUVsize; i++)
                        {
                            Marshal.WriteByte(m_DecodedImgDataPointer, i, 128);
                        }
                        // Bytes per second divided by fps, doubled, so fps must be nonzero.
                        // Example: 2 channels, 16 bits, 44100 Hz, 30 fps give 1411200/8 = 176400,
                        // /30 = 5880, *2 = 11760.
                        m_DecodedAuDataLength = (m_aChannel * m_aBits * m_aSamplerate / 8 / m_fps) * 2;
                        m_DecodedAuDataPointer = Marshal.AllocHGlobal(m_DecodedAuDataLength);

                        ConvertMovie();
                        // Written whenever ConvertMovie returns, including when its loop ended on
                        // a caught exception.
                        m_tempfs.Write((byte)0);
                    }
                    else
                    {
                        Console.WriteLine("m_encoder.Open : Fail");
                        // Status 4 is written without the length header that ConvertMovie writes
                        // first.
                        m_tempfs.Write((byte)4);
                    }
                }
                else
                {
                    Console.WriteLine("Movie Open Fail");
                    m_tempfs.Write((byte)4);
                }
                m_tempfs.Close();
                Close();
                if (m_handleForSmi != 0)
                {
                    SMIIMG_Free(m_handleForSmi);
                    m_handleForSmi = 0;
                }
                if (m_SmiBitmapDataPointer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(m_SmiBitmapDataPointer);
                    m_SmiBitmapDataPointer = IntPtr.Zero;
                }
                if (m_MovBitmapDataPointer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(m_MovBitmapDataPointer);
                    m_MovBitmapDataPointer = IntPtr.Zero;
                }
            }
            catch (Exception ee)
            {
                WriteLog(ee.Message + "\r\n" + ee.Source + ee.StackTrace);
            }
            finally
            {
                if (m_log != null)
                    m_log.Close();
            }
        }
        /// <summary>
        /// The output clocks run from the seek offset: video in ticks of fps*1000 per second, audio
        /// in ticks of samplerate per second.
        /// </summary>
        static void ConvertMovie()
        {
            File_MP4 mp4 = null;
            int nextAllTime = 0;
            int allTime = m_decodeOffsetTime;
            // First frame index from the offset, truncated. Example: an offset of 1000 ms at 30
            // fps gives 30.
            int nextFrameMediaCnt = (int)((m_decodeOffsetTime * m_fps) / 1000.0);
            int cnt = nextFrameMediaCnt;
            long nextAudioTime = m_decodeOffsetTime;

            Encoder_AAC aac = new Encoder_AAC();
            aac.Open((uint)m_aSamplerate, (uint)m_aChannel, (uint)m_aAacBitrate);

            long totalPlayedAudioFrameSample = 0;
            int old_loadedTime = 0;
            UInt64 timestampms = 0;
            CheckTimeSpane lastReadTime = new CheckTimeSpane();
            lastReadTime.FakeTime(m_decodeOffsetTime);
            lastReadTime.Start();
            ulong audioTime = 0;
            ulong videoTime = 0;
            if (m_bDebug)
                mp4 = new File_MP4();
            if (mp4 != null)
                mp4.Create(@"c:\tmp.mp4", (uint)m_desWidth, (uint)m_desHeight, m_fps, (uint)(m_fps * 1000), 0, 0, 0);
            StreamMediaUnit su = null;
            int framesize = 0;
            long first_media_cnt = 0;
            long ms1000 = m_fps * 1000;
            long written_size = 0;
            // File header: the movie length as 8 bytes from BitConverter, written before any
            // record.
            byte[] lengthBytes = BitConverter.GetBytes((UInt64)m_PlayLength);
            m_tempfs.Write(lengthBytes, lengthBytes.Length);

            // Audio is read in blocks of this many bytes. The bitmask rounding below and in the
            // loop is exact only when this is a power of two.
            int au_need_asize = (int)(aac.InputSize * 2);
            long bytesPerSampleFrame = m_aChannel * (m_aBits / 8);
            if (m_decodeOffsetTime > 0)
            {
                // Counts the bytes, not samples, that lie before the offset, rounded up to whole
                // read blocks. Example: 1000 ms at 176400 bytes/s gives 176400; with 4096-byte
                // blocks this becomes 180224.
                totalPlayedAudioFrameSample = (m_decodeOffsetTime * (m_aSamplerate * bytesPerSampleFrame) / 1000);
                totalPlayedAudioFrameSample = (totalPlayedAudioFrameSample + au_need_asize - 1) & ~(au_need_asize - 1);

            }

            CheckTimeSpane sw = new CheckTimeSpane();
            sw.Start();
            int desVideoBitrate = 0, desFps = 0, desAudioBitRate = 0;
            // If both the video bitrate and fps come back zero, the loop treats the source as
            // having no video.
            Movie_Info(m_HandleForDecoder, ref desVideoBitrate, ref desFps, ref desAudioBitRate);
            long laststopcnt = 0;
            long lastSmiTime = 0;
            uint lastKeyColor = 0;
            Random r = new Random();
            while (true)
            {
                try
                {
                    if (mp4 != null && (old_loadedTime >= 600))
                        break;
                    byte stopOn = 0;
                    byte[] timeBytes = null;
                    byte[] sizeBytes = null;
                    // With video, each pass decodes one frame into the frame buffer, and a
                    // negative return ends the conversion.
                    if (desVideoBitrate > 0 || desFps > 0)
                    {
                        framesize = Movie_GetVideoData(m_HandleForDecoder, m_DecodedImgDataPointer, -1, ref stopOn, 1000);
                        if (framesize < 0)
                            break;
                    }
                    else
                    {
                        // In this branch framesize holds a time in ms, not a size. Example at 30
                        // fps: pass 0 gives 33 ms, and the loop ends once this passes the movie
                        // length.
                        framesize = (int)((first_media_cnt + 1) * 1000 / m_fps);
                        if (framesize > m_PlayLength)
                            break;
                    }

                    first_media_cnt++;

                    int sz = 0;
                    #region " Read Video "
                    {
                        IntPtr imgptr = IntPtr.Zero;
                        if (m_handleForSmi != 0)
                        {
                            try
                            {
                            
                                // A new subtitle image is fetched only once allTime reaches the
                                // time returned by the previous fetch, or while that value is
                                // negative. Otherwise the stored bitmap and key color are reused.
                                if (allTime >= lastSmiTime || lastSmiTime < 0)
                                {
                                    lastSmiTime = SMIIMG_GetImage32(m_handleForSmi, allTime, m_desWidth, m_desHeight, m_SmiBitmapDataPointer, ref lastKeyColor);
                                }

                                I420toRGB(m_DecodedImgDataPointer, false, m_MovBitmapDataPointer, m_desWidth, m_desHeight, 32, 0);

                                // A key color of 0 is replaced by opaque black before the blit.
                                if (lastKeyColor == 0)
                                    lastKeyColor = 0xFF000000;
                                MemBitBltSrcKeyColor(m_MovBitmapDataPointer, m_desWidth, m_desHeight, 32, 0, 0,
                                    m_desWidth, m_desHeight, m_SmiBitmapDataPointer, m_desWidth, m_desHeight, 32, 0, 0, (int)lastKeyColor);
                                // Writing back into the decode buffer makes the encoder see the
                                // composited frame. An exception anywhere in the overlay leaves
                                // the buffer as it stands, and the frame is still encoded.
                                RGBtoI420(m_MovBitmapDataPointer, m_desWidth, m_desHeight, 32, m_DecodedImgDataPointer, false);
                            }
                            catch (Exception ee)
                            {
                            }
                        }
                        imgptr = m_encoder.Compress2(m_DecodedImgDataPointer, ref sz);
                        // Equals allTime * fps, in ticks of fps*1000 per second. Example: allTime
                        // 33 at 30 fps gives 33 * 300 / 10 = 990.
                        videoTime = (UInt64)(allTime * (ms1000 / 100) / 10);
                        timeBytes = BitConverter.GetBytes(videoTime);
                        sizeBytes = BitConverter.GetBytes((UInt64)sz);
                        // Record layout: tag byte (1 video, 2 audio), 8-byte timestamp, 8-byte
                        // payload size, then the payload.
                        m_tempfs.Write((byte)1);
                        m_tempfs.Write(timeBytes, timeBytes.Length);
                        m_tempfs.Write(sizeBytes, sizeBytes.Length);
                        m_tempfs.Write(imgptr, sz);
                        m_tempfs.Flush();
                        // 17 is the record header: 1 tag byte plus two 8-byte values.
                        written_size += (17 + sz);
                        if (mp4 != null)
                        {
                            bool bBFrame = false;
                            byte[] encdata = new byte[sz];
                            System.Runtime.InteropServices.Marshal.Copy(imgptr, encdata, 0, sz);
                            Encoder_H264.CheckNalUnitInfo(encdata, null, ref bBFrame, false);
                            if (bBFrame)
                            {
                                bBFrame = true;
                            }

                            mp4.WriteSample(encdata, 0, encdata.Length, -1, 1001);
                            encdata = null;
                        }
                    }
                    timeBytes = null;
                    sizeBytes = null;
                    cnt++;
                    int oldAllTime = allTime;
                    // Frame time is recomputed from the frame count instead of being accumulated,
                    // so truncation doesn't drift. Example at 30 fps: cnt 31 gives 1033 ms and cnt
                    // 32 gives 1066 ms.
                    allTime = (int)((1000.0 * cnt) / m_fps);
                    // Target audio bytes up to the new frame time, rounded up to whole read
                    // blocks. Example: 33 ms at 176400 bytes/s gives 5821, which becomes 8192 with
                    // 4096-byte blocks.
                    long auNeedSample = (allTime * (m_aSamplerate * bytesPerSampleFrame) / 1000);
                    auNeedSample = (auNeedSample + au_need_asize - 1) & ~(au_need_asize - 1);
                    // Bytes still missing. This is zero or negative when earlier block rounding
                    // has already read past the target.
                    long loopcnt = auNeedSample - totalPlayedAudioFrameSample;
                    // Rounds up to whole sample frames, again by bitmask, so bytesPerSampleFrame must be a
                    // power of two. When block rounding has already read past the target, the
                    // count is zero or negative and this frame reads no audio.
                    int userloopcnt = (int)(loopcnt + bytesPerSampleFrame - 1) & ~((int)bytesPerSampleFrame - 1);
                    int loopedcnt = 0;
                    int loaded_time = 0;
                    #region "Read Audio"
                    // Reads whole blocks until the frame's share is covered. A read returning 0 or
                    // less ends only this audio pass; the totals are left unchanged.
                    while (loopedcnt < userloopcnt)
                    {
                        int au_rsize = Movie_GetAudioData(m_HandleForDecoder, m_DecodedAuDataPointer, au_need_asize, ref stopOn, 10000, ref loaded_time);
                        if (au_rsize <= 0)
                            break;
                        totalPlayedAudioFrameSample += au_rsize;
                        loopedcnt += au_rsize;

                        #region " AAC Encoding "
                        int aac_encsize = 0;
                        // The encoder may return no output for a block. The bytes are already
                        // counted, so the next audio timestamp still covers all PCM consumed.
                        IntPtr aacresult = aac.Encode2(m_DecodedAuDataPointer, au_rsize, ref aac_encsize);
                        if (aac_encsize > 0)
                        {
                            // The timestamp is taken from nextAudioTime before it is advanced, so
                            // it marks the start of the data just encoded. Example: 1000 ms at
                            // 44100 Hz gives 44100 ticks.
                            audioTime = (UInt64)(nextAudioTime * (m_aSamplerate / 10.0) / 100.0);
                            // Milliseconds of PCM consumed so far, offset included. Example:
                            // 180224 bytes at 176400 bytes/s gives 1021 ms.
                            nextAudioTime = (totalPlayedAudioFrameSample * 1000) / (m_aSamplerate * bytesPerSampleFrame);
                            timeBytes = BitConverter.GetBytes(audioTime);
                            sizeBytes = BitConverter.GetBytes((UInt64)aac_encsize);
                            m_tempfs.Write((byte)2);
                            m_tempfs.Write(timeBytes, timeBytes.Length);
                            m_tempfs.Write(sizeBytes, sizeBytes.Length);
                            m_tempfs.Write(aacresult, aac_encsize);
                            m_tempfs.Flush();
                            if (mp4 != null)
                            {
                                byte[] encdata = new byte[aac_encsize];
                                System.Runtime.InteropServices.Marshal.Copy(aacresult, encdata, 0, aac_encsize);
                                mp4.WriteAudioSample(encdata, 0, encdata.Length, -1);
                                encdata = null;
                            }
                            written_size += (17 + aac_encsize);
                            timeBytes = null;
                            sizeBytes = null;
                        }
                        #endregion
                    }
                    #endregion
                    #endregion
                    if (allTime >= nextAllTime && allTime < nextAllTime || (nextAllTime > allTime))
                    {
                        nextAllTime = old_loadedTime;
                        long totalMs = lastReadTime.End();

                        // Compares nextAllTime with the elapsed ms from lastReadTime. When ahead
                        // by no more than 30000, or in the debug path, the loop sleeps 20 ms
                        // between timeBeginPeriod(5) and timeEndPeriod(5).
                        if (nextAllTime > totalMs || mp4 != null)
                        {
                            if (nextAllTime - totalMs > 30000)
                            {
                            }
                            else
                            {
                                UtilWINAPI.timeBeginPeriod(5);
                                
                               
                                Thread.Sleep(20);
                                UtilWINAPI.timeEndPeriod(5);
                            }
                        }
                    }
                }
                catch (Exception ee)
                {
                    // Any exception in a pass ends the whole conversion, and Main then writes
                    // status 0.
                    Console.WriteLine(ee.Message);
                    break;
                }

            }
            long playTime = sw.End();
            if (mp4 != null)
                mp4.Close(true);
        }
        /// <summary>
        /// Each resource is released only if present and then reset, so a second call skips it.
        /// Exceptions are swallowed.
        /// </summary>
        static void Close()
        {
            try
            {
                if (m_encoder != null)
                {
                    m_encoder.Close();
                    m_encoder = null;
                }
                if (m_HandleForDecoder != 0)
                {
                    Movie_Close(m_HandleForDecoder);
                    m_HandleForDecoder = 0;
                }
                if (m_DecodedImgDataPointer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(m_DecodedImgDataPointer);
                    m_DecodedImgDataPointer = IntPtr.Zero;
                }
                if (m_DecodedAuDataPointer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(m_DecodedAuDataPointer);
                    m_DecodedAuDataPointer = IntPtr.Zero;
                }
            }
            catch (Exception ee)
            { }
        }
        /// <summary>
        /// Arguments have the form key=value with case-insensitive keys. The executable path at
        /// index 0, arguments without '=' and unknown keys match nothing, and a later duplicate key
        /// overwrites an earlier one.
        /// </summary>
        static void CheckParam()
        {
            try
            {

                string[] input = Environment.GetCommandLineArgs();
                for (int i = 0; i < input.Length; i++)
                {
                    string key = "";
                    string value = "";

                    // The pieces after the first are joined without the separator. Example:
                    // src=a=b.mp4 yields key "src" and value "ab.mp4".
                    string[] keyValue = input[i].Split(new char[] { '=' });
                    if (keyValue.Length >= 2)
                    {
                        key = keyValue[0].ToLower();
                        for (int j = 1; j < keyValue.Length; j++)
                        {
                            value += keyValue[j];
                        }
                    }
                    // Convert.ToInt32 throws on a non-numeric value, and the single outer catch
                    // then stops parsing every later argument. Fields already set keep their
                    // values.
                    if (key == "width")
                        m_desWidth = Convert.ToInt32(value);
                    else if (key == "height")
                        m_desHeight = Convert.ToInt32(value);
                    else if (key == "bitrate")
                        m_desBitrate = Convert.ToInt32(value);
                    else if (key == "fps")
                        m_fps = Convert.ToInt32(value);
                    else if (key == "channel")
                        m_aChannel = Convert.ToInt32(value);
                    else if (key == "samplerate")
                        m_aSamplerate = Convert.ToInt32(value);
                    else if (key == "abitrate")
                        m_aAacBitrate = Convert.ToInt32(value);
                    else if (key == "bits")
                        m_aBits = Convert.ToInt32(value);
                    else if (key == "keycycle")
                        m_keyframe_cycle = Convert.ToInt32(value);
                    else if (key == "src")
                        m_srcfile = value;
                    else if (key == "out")
                        m_tempfile = value;
                    else if (key == "startpos")
                        m_startpos = Convert.ToInt32(value);
                    else if (key == "usesmi")
                        m_usesmi = value == "1";
                    else if (key == "log")
                        m_blog = value == "1";
                }

            }
            catch (Exception ee)
            {
            }
        }
    }
}
