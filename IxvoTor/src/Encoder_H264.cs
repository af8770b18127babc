/*
 * Wraps native libraries that turn raw frames into an H.264 bitstream. Open picks one of two
 * native encoders through bUseX264, creates a resampler when the target size differs from the
 * source size, and allocates the unmanaged output buffer and any resize buffer. Compress or
 * Compress2 then resample each frame into the resize buffer when one exists and encode into the
 * output buffer. Close releases the handles and buffers and then calls base.Close. The static
 * CheckNalUnitInfo is independent of this state: it walks a buffer of NAL units separated by 00 00
 * 00 01 start codes, can rewrite each start code as the unit's length, captures the first SPS and
 * PPS, and reports whether an IDR slice is present.
 */
using System;
using SolsaFen;
using System.Runtime.InteropServices;
namespace IxvoTor
{
    public class Encoder_H264 : StreamObject
    {
        #region H264 라이브러리!


        /// <summary>
        /// These entry points form the alternative encoder path, used only when bUseX264 is false;
        /// Open treats a returned handle of zero as failure.
        /// </summary>
        [DllImport(".\\lib\\FF_MPEG.DLL")]
        static extern UInt32 OpenLibAVCodecVideo(UInt32 pMuxerObject, int stream_index, string codec_name, int width, int height, int bitspixel, int fps, int bitrate, int keyframe_cycle);
        [DllImport(".\\lib\\FF_MPEG.DLL")]
        static extern Int32 CompressLibAVCodecVideo(UInt32 pObject, IntPtr inbuf, IntPtr outbuf, int outbuf_size, ref int pKeyFrame_Flag);
        [DllImport(".\\lib\\FF_MPEG.DLL")]
        static extern void CloseLibAVCodec(UInt32 pObject);

        //H264 인코더!
        [DllImport(".\\lib\\TG_MOVIE.dll")]
        static extern UInt32 Open_H264_Encoder(int width, int height, int fps, int bitrate, int keyframecycle, string ProfileName);
        [DllImport(".\\lib\\TG_MOVIE.dll")]
        static extern void Close_H264_Encoder(UInt32 pHandle);
        [DllImport(".\\lib\\TG_MOVIE.dll")]
        static extern int Run_H264_Encoder(UInt32 pHandle, IntPtr srcdata, IntPtr pOutBuffer);

        /// <summary>
        /// 리사이즈
        /// </summary>
        [DllImport(".\\lib\\TG_JPEGW.dll")]
        static extern UInt32 bitmap_resample_full_init(int out_width, int out_height, int in_width, int in_height, int topBand, int bottomBand, int leftBand, int rightBand, int padtop, int padbottom, int padleft, int padright);

        [DllImport(".\\lib\\TG_JPEGW.dll")]
        static extern bool bitmap_resample(UInt32 pHandle, IntPtr src_bitmap, IntPtr dest_bitmap);
        [DllImport(".\\lib\\TG_JPEGW.dll")]
        static extern void bitmap_resample_close(UInt32 pHandle);
        [DllImport(".\\lib\\TG_JPEGW.dll")]
        static extern void Write_BMP16Over(string fname, IntPtr ptr, short width, short height, short bitspixel);
        #endregion
        /// <summary>
        /// 인코딩 시작 초기화
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="fps"></param>
        /// <param name="bitrate"></param>
        /// <param name="keyfream_cycle"></param>
        /// <returns></returns>
        bool bUseX264 = true;
        /// <summary>
        /// Holds the handle from whichever open function ran; zero means no encoder is open.
        /// </summary>
        UInt32 m_handleOfLib = 0;
        /// <summary>
        /// width and height are the encoded size, while srcwidth and srcheight describe the frames
        /// that Compress will receive. Returns false only when the encoder handle comes back as
        /// zero.
        /// </summary>
        public bool Open(int width, int height, int fps, int bitrate, int keyfream_cycle, int srcwidth, int srcheight)
        {
            // The same flag selects the matching compress and close calls, so it must not change
            // between Open and Close. The alternative path clears the low bit of height, so a
            // height of 241 becomes 240.
            if (bUseX264)
                m_handleOfLib = Open_H264_Encoder(width, height, fps, bitrate, keyfream_cycle, "BASELINE");
            else
                m_handleOfLib = OpenLibAVCodecVideo(0, 0, "H264", width, height & ~1, 12, fps, bitrate, keyfream_cycle);
            // Failure returns before any buffer is allocated, so there is nothing to free in that
            // case.
            if (m_handleOfLib == 0)
                return false;
            // A nonzero resampler handle later makes Compress resample every frame before encoding
            // it.
            if (width != srcwidth || height != srcheight)
            {
                m_handleOfResize = bitmap_resample_full_init(width, height, srcwidth, srcheight, 0, 0, 0, 0, 0, 0, 0, 0);
            }
            // Luma bytes, with each row padded to a multiple of 4: for 318x240 this is 320*240 =
            // 76800.
            int y = ((width + 0x00000003) & ~0x00000003) * height;
            // Each chroma plane is half size in both directions, rounded up: for 318x240 this is
            // 159*120 = 19080, so imgsize is 76800 + 2*19080 = 114960.
            int u = ((width + 1) / 2) * ((height + 1) / 2);
            int v = u;
            int imgsize = y + u + v;
            // The buffer holds 8 bytes plus two planar frames, 8 + 2*114960 = 229928 bytes for
            // 318x240. It receives the encoded output, and the resize buffer uses the same length.
            m_EncodedImgDataPointerLen = 8 + imgsize + imgsize;
            m_EncodedImgDataPointer = Marshal.AllocHGlobal(m_EncodedImgDataPointerLen);
            // Compress and Compress2 test this pointer against IntPtr.Zero to decide whether to
            // encode the resized image or the caller's frame.
            if (m_handleOfResize != 0)
                m_ReSizeImgPointer = Marshal.AllocHGlobal(m_EncodedImgDataPointerLen);



            return true;
        }
        byte[] m_tempBuffer = null;
        /// <summary>
        /// Byte count returned by the most recent encode call.
        /// </summary>
        int m_CompressLen = 0;
        IntPtr m_EncodedImgDataPointer = IntPtr.Zero;
        IntPtr m_ReSizeImgPointer = IntPtr.Zero;
        int m_EncodedImgDataPointerLen;
        UInt32 m_handleOfResize = 0;
        /// <summary>
        /// Encodes one frame from inbuf and returns a managed copy of the encoded bytes, or null
        /// when the encoder reports zero bytes.
        /// </summary>
        public byte[] Compress(IntPtr inbuf)
        {

        
            uint keyflag = 1;
            if (m_handleOfResize != 0)
            {
                // Times the resampling step and writes the elapsed time to the log.
                CheckTimeSpane span = new CheckTimeSpane();
                span.Start();
                bitmap_resample(m_handleOfResize, inbuf, m_ReSizeImgPointer);

                WriteLog("bitmap_resample Spane : "+span.End());
                span.Start();
            }

            // The encoder reads from the resize buffer when one was allocated, otherwise from
            // inbuf. Only the alternative call is given the output buffer length; the other relies
            // on the size chosen in Open.
            if (bUseX264)
                m_CompressLen = Run_H264_Encoder(m_handleOfLib, m_ReSizeImgPointer== IntPtr.Zero  ? inbuf: m_ReSizeImgPointer, m_EncodedImgDataPointer);
            else
            {
                int keyframeFlag = 0;
                m_CompressLen = CompressLibAVCodecVideo(m_handleOfLib, m_ReSizeImgPointer == IntPtr.Zero ? inbuf : m_ReSizeImgPointer, m_EncodedImgDataPointer, m_EncodedImgDataPointerLen, ref keyframeFlag);

            }

                if (m_CompressLen == 0) return null;
            byte[] rtn = new byte[m_CompressLen];
            // The bytes are copied because the next Compress or Compress2 call reuses
            // m_EncodedImgDataPointer.
            Marshal.Copy(m_EncodedImgDataPointer, rtn, 0, m_CompressLen);
            return rtn;
        }
        /// <summary>
        /// Same steps as Compress, but it always calls Run_H264_Encoder and skips timing. It
        /// returns the internal unmanaged buffer with its length in datalen, so the caller must
        /// copy the data before the next call or Close.
        /// </summary>
        public IntPtr Compress2(IntPtr inbuf,ref int datalen)
        {
         
            if (m_handleOfResize != 0)
            {
              
                bitmap_resample(m_handleOfResize, inbuf, m_ReSizeImgPointer);

              
            }
            m_CompressLen = Run_H264_Encoder(m_handleOfLib, m_ReSizeImgPointer == IntPtr.Zero ? inbuf : m_ReSizeImgPointer, m_EncodedImgDataPointer);
            datalen = m_CompressLen;

          
            return m_EncodedImgDataPointer;
        }
        /// <summary>
        /// Closes the encoder with the function that matches bUseX264. Each buffer and the
        /// resampler are released only when set and are zeroed afterwards.
        /// </summary>
        public void Close()
        {

            if (bUseX264)
                Close_H264_Encoder(m_handleOfLib);
            else
                CloseLibAVCodec(m_handleOfLib);
            m_handleOfLib = 0;
            if (m_EncodedImgDataPointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(m_EncodedImgDataPointer);
                m_EncodedImgDataPointer = IntPtr.Zero;
            }
            if (m_handleOfResize != 0)
            {
                bitmap_resample_close(m_handleOfResize);
                m_handleOfResize = 0;
            }
            if (m_ReSizeImgPointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(m_ReSizeImgPointer);
                m_ReSizeImgPointer = IntPtr.Zero;
            }
            base.Close();
        }
        /// <summary>
        /// Expects the buffer to begin with a 4-byte start code; the first unit is taken to start
        /// at offset 0. The buffer is modified in place when head4byteToSize is true. Any exception
        /// is caught and ignored, which can leave the outputs partly filled.
        /// </summary>
        public static void CheckNalUnitInfo(byte[] buffer, VideoInfo_H264 h264info, ref bool isexistkeyframe, bool head4byteToSize)
        {
            try
            {

                // i starts after the leading start code, and lasti marks where the unit currently
                // being measured begins.
                int i = 4;
                int lasti = 0;
                // Stopping 4 bytes short keeps buffer[i + 3] inside the array.
                int len = buffer.Length - 4;
                isexistkeyframe = false;
                while (i < len)
                {
                    // Tests for the pattern 00 00 00 01. On a mismatch, the index advances past
                    // the bytes already compared.
                    if (buffer[i] == 0)
                    {
                        if (buffer[i + 1] == 0)
                        {
                            if (buffer[i + 2] == 0)
                            {
                                if (buffer[i + 3] == 1)
                                {
                                    // The previous unit's size is the distance to this start code
                                    // minus its 4-byte prefix. For example, lasti = 0 and i = 30
                                    // give 26.
                                    uint nNalSize = (uint)(i - lasti - 4);
                                    byte[] BigEdiannalsize = RtspEdianConvert.ConvertToOtherEdianStream(nNalSize);
                                    // Writes the four bytes from ConvertToOtherEdianStream over
                                    // the previous unit's start code, turning it into a length
                                    // prefix.
                                    if (head4byteToSize)
                                    {
                                        buffer[lasti] = BigEdiannalsize[0];
                                        buffer[lasti + 1] = BigEdiannalsize[1];
                                        buffer[lasti + 2] = BigEdiannalsize[2];
                                        buffer[lasti + 3] = BigEdiannalsize[3];
                                    }
                                    // The NAL type is the low 5 bits of the first byte after the
                                    // prefix.
                                    H264NalType nal_unit_type = (H264NalType)(buffer[lasti + 4] & 0x1f);
                                    if (h264info != null)
                                    {
                                        // Only the first SPS is kept. The profile ID is SPS bytes
                                        // 1 to 3 (profile_idc, constraint flags, level_idc), and
                                        // the width and height are decoded from the SPS.
                                        if (h264info.SeqParam == null && nal_unit_type == H264NalType.H264_NAL_TYPE_SEQ_PARAM)
                                        {
                                            h264info.SeqParam = new byte[nNalSize];
                                            Buffer.BlockCopy(buffer, lasti + 4, h264info.SeqParam, 0, h264info.SeqParam.Length);
                                            h264info.VideoProfileID = new byte[3];
                                            h264info.VideoProfileID[0] = h264info.SeqParam[1];
                                            h264info.VideoProfileID[1] = h264info.SeqParam[2];
                                            h264info.VideoProfileID[2] = h264info.SeqParam[3];
                                            IxvoTor.File_MP4.MP4_GetResolutionFromH264SeqParameter(h264info.SeqParam, h264info.SeqParam.Length, ref h264info.Width, ref h264info.Height);
                                        }
                                        if (h264info.PicParam == null && nal_unit_type == H264NalType.H264_NAL_TYPE_PIC_PARAM)
                                        {
                                            h264info.PicParam = new byte[nNalSize];
                                            Buffer.BlockCopy(buffer, lasti + 4, h264info.PicParam, 0, h264info.PicParam.Length);
                                        }
                                    }
                                    if (nal_unit_type == H264NalType.H264_NAL_TYPE_IDR_SLICE)
                                    {
                                        isexistkeyframe = true;
                                    }
                                    // The start code just found begins the next unit, and i moves
                                    // past it.
                                    lasti = i;
                                    i += 4;
                                }
                                else
                                    i += 4;
                            }
                            else
                                i += 3;
                        }
                        else
                            i += 2;
                    }
                    else
                        i++;
                }
                // The last unit runs to the end of the buffer: length 100 with lasti 60 gives 36.
                // It is handled here because the loop measures a unit only when it finds the next
                // start code.
                uint nLastNalSize = (uint)(buffer.Length - lasti - 4);
                byte[] LastBigEdiannalsize = RtspEdianConvert.ConvertToOtherEdianStream(nLastNalSize);
                if (head4byteToSize)
                {
                    buffer[lasti] = LastBigEdiannalsize[0];
                    buffer[lasti + 1] = LastBigEdiannalsize[1];
                    buffer[lasti + 2] = LastBigEdiannalsize[2];
                    buffer[lasti + 3] = LastBigEdiannalsize[3];
                }
                {
                    H264NalType nCheckType = (H264NalType)(buffer[lasti + 4] & 0x1f);
                    if (nCheckType == H264NalType.H264_NAL_TYPE_IDR_SLICE)
                    {

                        isexistkeyframe = true;
                    }
                }


            }
            catch (Exception)
            {

            }
        }

    }
}
