/*
 * Decodes H.264 video through a native codec library into one unmanaged image buffer, and converts
 * NAL units between 4-byte big-endian length prefixes and 00 00 00 01 start codes. Open starts the
 * codec, reads the picture size and allocates the buffer. Decode splits its input with Change and
 * passes each unit that is not SEI, SPS or PPS to the codec, then returns the buffer pointer.
 * Close releases both the codec and the buffer.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace IxvoTor
{
    public class Decoder_H264
    {
        [DllImport(@".\lib\FF_MPEG.DLL", EntryPoint = "LibAVCodec_Open")]
        static extern uint LibAVCodec_Open(string file,
                    int aFormat,      // itable, for Audio output format
                    int vFormat);       // Video output format

        [DllImport(@".\lib\FF_MPEG.DLL", EntryPoint = "LibAVCodec_Close")]
        static extern void LibAVCodec_Close(uint pObject);

        [DllImport(@".\lib\FF_MPEG.DLL", EntryPoint = "LibAVCodec_GetVideoFormat")]
        static extern int LibAVCodec_GetVideoFormat(uint pObject);

        [DllImport(@".\lib\FF_MPEG.DLL", EntryPoint = "LibAVCodec_GetVideoData")]
        static extern int LibAVCodec_GetVideoData(uint pObject,
                        IntPtr vbuff,   // receives the buffer
                        int msec,
                        byte[] pStopOn);

        [DllImport(@".\lib\FF_MPEG.DLL", EntryPoint = "LibAVCodec_GetVideoDataEx")]
        static extern int LibAVCodec_GetVideoDataEx(uint pObject,
                        IntPtr vbuff,   // receives the buffer
                        ref int vbuffsize,
                        int msec,
                        byte[] buff,
                        ref int buffsize);

        [DllImport(@".\lib\FF_MPEG.DLL", EntryPoint = "LibAVCodec_GetVideoDataEx")]
        static extern int LibAVCodec_GetVideoDataExOnBuffer(uint pObject,
                            byte[] vbuff,   // receives the buffer
                            ref int vbuffsize,
                            int msec,
                            byte[] buff,
                            ref int buffsize);
        //------------------------------------------------------------

        uint m_hCodecHandle = 0;
        int m_iwidth = 0;
        int m_iheight = 0;

        /// <summary>
        /// This instance owns the unmanaged output image: Open allocates it, every Decode refills
        /// it and Close frees it, so callers must copy the data before the next Decode or Close.
        /// </summary>
        IntPtr m_DecodedImgDataPointer = IntPtr.Zero;
        int m_DecodedImgDataLength = 0;
        /// <summary>
        /// Counts completed Decode calls; at zero the native call gets msec 0, and every later call
        /// passes -1.
        /// </summary>
        long m_iDecodeCount = 0;

        public long DecodeCount { get { return m_iDecodeCount; } }
        public IntPtr DecodedImgData { get { return m_DecodedImgDataPointer; } }
        public int ImgBufferLength { get { return m_DecodedImgDataLength; } }
        /// <summary>
        /// Row size in bytes for w pixels of b bits, rounded up to a multiple of 4; w 101 with b 24
        /// gives 303, padded to 304.
        /// </summary>
        public static int GetBMPStride(int w, int b) { return w * (b >> 3) % 4 == 0 ? w * (b >> 3) : w * (b >> 3) + (4 - (w * (b >> 3) % 4)); }
        /// <summary>
        /// Open overwrites the handle and the buffer pointer without releasing them, so Close must
        /// run before reopening.
        /// </summary>
        public bool Open(string tempmp4file, bool bmp)
        {         
            m_DecodedImgDataPointer = IntPtr.Zero;
            m_DecodedImgDataLength = 0;
            m_iDecodeCount = 0;

            int vFormat = bmp ? 0 : 0xC000000;

            m_hCodecHandle = LibAVCodec_Open(tempmp4file, -1, vFormat);	// 解碼器准備...
            if (m_hCodecHandle == 0) return false;
            int vfmt = LibAVCodec_GetVideoFormat(m_hCodecHandle);				// 查詢影像尺寸
            // A zero format returns false while the codec handle stays set, so Close still has to
            // release it.
            if (vfmt != 0)
            {
                // The packed size holds height in bits 12 to 23 and width in bits 0 to 11;
                // 0x2D0500 gives 720 by 1280.
                m_iheight = (vfmt >> 12) & 0xFFF;
                m_iwidth = vfmt & 0xFFF;

                // Luma width is rounded up to a multiple of 4, and each chroma plane is half that
                // width by half the height rounded up: 1280x720 gives 921600 + 2 * 230400 =
                // 1382400 bytes.
                long nw = (m_iwidth + 3) & ~3;
                long nw2 = nw / 2;
                // YUV420P ---------------
                long bytebufferSize = nw2 * ((m_iheight + 1) / 2);
                long outsz = (nw * m_iheight) + bytebufferSize + bytebufferSize;

                if (bmp)
                {
                    int stride = GetBMPStride(m_iwidth, 24);
                    outsz = stride * m_iheight;
                }
                m_DecodedImgDataLength = (int)outsz;
                m_DecodedImgDataPointer = Marshal.AllocHGlobal(m_DecodedImgDataLength);
                return true;
            }
            return false;
        }
        public void Close()
        {
            if (m_hCodecHandle != 0) LibAVCodec_Close(m_hCodecHandle);
            m_hCodecHandle = 0;

            if (m_DecodedImgDataPointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(m_DecodedImgDataPointer);
                m_DecodedImgDataPointer = IntPtr.Zero;
            }
            m_DecodedImgDataLength = 0;

            m_iwidth = 0;
            m_iheight = 0;
            m_iDecodeCount = 0;
        }
        //--------------------------------------

        static public void ChangeSizeTo00000001(ref byte[] data, int datalen, int offset)
        {
            if (datalen > data.Length) datalen = data.Length;
            int framePos = offset;
            while (framePos >= 0 && framePos <= datalen - 4)
            {
                int framesize = (data[framePos + 3] | data[framePos + 2] << 8 | data[framePos + 1] << 16 | data[framePos] << 24);
                // Stops at a length that runs past datalen or has the high bit set (negative),
                // leaving the rest unchanged.
                if (framesize < 0 || framesize > datalen - framePos - 4) break;
                data[framePos] = 0;
                data[framePos + 1] = 0;
                data[framePos + 2] = 0;
                data[framePos + 3] = 1;
                framePos += 4 + framesize;
            }
        }
        /// <summary>
        /// The inverse rewrite in place: each start code becomes the big-endian distance to the
        /// next one minus 4, and the last one the distance to datalen minus 4; start codes at 0 and
        /// 9 with datalen 15 get 5 and 2.
        /// </summary>
        static public void Change00000001ToSize(ref byte[] data, int datalen)
        {
            int _pos = 0;
            int _p = -1;
            int _end = datalen - 4;

            for (int j = _pos; j < _end; j++)
            {
                if (data[j] == 0 && data[j + 1] == 0 && data[j + 2] == 0 && data[j + 3] == 1)
                {
                    if (_p >= 0)
                    {
                        // On a little-endian host BitConverter puts the low byte first, so writing
                        // bytes[3] first yields a big-endian prefix.
                        byte[] bytes = BitConverter.GetBytes(j - _p - 4);
                        data[_p] = bytes[3];
                        data[_p + 1] = bytes[2];
                        data[_p + 2] = bytes[1];
                        data[_p + 3] = bytes[0];
                    }
                    _p = j;
                    j += 3;
                }
            }
            if (_p >= 0)
            {
                byte[] bytes = BitConverter.GetBytes(datalen - _p - 4);
                data[_p] = bytes[3];
                data[_p + 1] = bytes[2];
                data[_p + 2] = bytes[1];
                data[_p + 3] = bytes[0];
            }
        }

        /// <summary>
        /// Splits data into NAL units that each begin with a 00 00 00 01 start code and returns
        /// copies, leaving data untouched; fewer than 4 bytes gives an empty list.
        /// </summary>
        static public List<byte[]> Change(ref byte[] data, int datalen)
        {
            int _pos = 0;

            List<byte[]> nalunits = new List<byte[]>();
            int start_pos = 0;
            int Len = 0;

            if (datalen > data.Length) datalen = data.Length;
            if (datalen < 4) return nalunits;

            // Start-code input: each unit runs from one start code to the byte before the next,
            // and a start code in the last 4 bytes is not detected, so it stays in the preceding
            // unit.
            if (data[0] == 0 && data[1] == 0 && data[2] == 0 && data[3] == 1)
            {
                while (_pos < datalen)
                {
                    if ((_pos < datalen - 4) && data[_pos] == 0 && data[_pos + 1] == 0 && data[_pos + 2] == 0 && data[_pos + 3] == 1)
                    {
                        if (Len > 0)
                        {
                            byte[] c = new byte[Len];
                            Array.Copy(data, start_pos, c, 0, Len);
                            nalunits.Add(c);
                        }
                        start_pos = _pos;
                        Len = 1;
                    }
                    else
                    {
                        Len++;
                    }

                    _pos++;
                }
                if (Len > 0)
                {
                    byte[] c = new byte[Len];
                    Array.Copy(data, start_pos, c, 0, Len);
                    nalunits.Add(c);
                }
            }
            else
            {
                // Length-prefixed input: each unit is copied with a start code in place of its
                // prefix, and a bad length ends the loop, dropping the remaining bytes.
                while (_pos <= datalen - 4)
                {
                    int sz = data[_pos] << 24 | data[_pos + 1] << 16 | data[_pos + 2] << 8 | data[_pos + 3];
                    if (sz < 0 || sz > datalen - _pos - 4) break;

                    byte[] c = new byte[sz + 4];
                    c[0] = 0;
                    c[1] = 0;
                    c[2] = 0;
                    c[3] = 1;
                    Array.Copy(data, _pos + 4, c, 4, sz);

                    nalunits.Add(c);
                    _pos += sz + 4;
                }
            }
            return nalunits;
        }

        /// <summary>
        /// Returns a copy from the first start code whose NAL type is neither SPS nor PPS through
        /// datalen, or null if there is none; with SPS at 0, PPS at 15 and a slice at 23 it returns
        /// bytes 23 onward.
        /// </summary>
        static public byte[] CutSeqAndPicParameter(ref byte[] data, int datalen)
        {
            int _pos = 0;
            int start_pos = 0;
            byte[] key = null;

            while (_pos < datalen - 5)
            {
                if (data[_pos] == 0 && data[_pos + 1] == 0 && data[_pos + 2] == 0 && data[_pos + 3] == 1)
                {
                    H264NalType type = (H264NalType)(data[_pos + 4] & 0x1f);
                    if (type != H264NalType.H264_NAL_TYPE_SEQ_PARAM && type != H264NalType.H264_NAL_TYPE_PIC_PARAM)
                    {
                        start_pos = _pos;
                        key = new byte[datalen - _pos];
                        Buffer.BlockCopy(data, _pos, key, 0, key.Length);
                        break;
                    }
                }
                _pos++;
            }
            return key;
        }
        //--------------------------------------

        public IntPtr Decode(byte[] data, int datalen)
        {
            if (m_hCodecHandle == 0) return IntPtr.Zero;

            try
            {
                int sz = m_DecodedImgDataLength;

                if (data != null)
                {
                    List<byte[]> nalunits = Change(ref data, datalen);

                    for (int i = 0; i < nalunits.Count; i++)
                    {
                        int datasize = nalunits[i].Length;
                        // Byte 4 follows the start code and its low 5 bits are the NAL type; a
                        // unit of only 4 bytes makes this index throw, which the catch turns into
                        // IntPtr.Zero.
                        H264NalType type = (H264NalType)(nalunits[i][4] & 0x1f);

                        // 이전 데이터 건너뛰기. h.264코덱에서 Duration값을 지원하지 않아서 
                        // 3번째 데이터만 가지고 화면을 만들어내야한다. 그래서 SPS와 PPS는 건너뛴다.
                        if (!(type == H264NalType.H264_NAL_TYPE_SEI
                            || type == H264NalType.H264_NAL_TYPE_SEQ_PARAM
                            || type == H264NalType.H264_NAL_TYPE_PIC_PARAM))
                        {
                            // sz starts as the buffer size and passes by reference through every
                            // unit of this call; a zero result returns at once without
                            // incrementing the count.
                            int r = LibAVCodec_GetVideoDataEx(m_hCodecHandle, m_DecodedImgDataPointer, ref sz, m_iDecodeCount == 0 ? 0 : -1, nalunits[i], ref datasize);

                            if (r == 0) return IntPtr.Zero;
                        }

                        nalunits[i] = null;
                    }
                    nalunits.Clear();
                }
                else
                {
                    // With null data the native call gets no input and its result is ignored, yet
                    // the count still advances.
                    LibAVCodec_GetVideoDataEx(m_hCodecHandle, m_DecodedImgDataPointer, ref sz, m_iDecodeCount == 0 ? 0 : -1, null, ref datalen);
                }
                m_iDecodeCount++;
            }
            catch (Exception ex)
            {
                return IntPtr.Zero;
            }
            // Every success returns the same pointer, and the next Decode overwrites what it
            // points to.
            return m_DecodedImgDataPointer;
        }
    }
}
