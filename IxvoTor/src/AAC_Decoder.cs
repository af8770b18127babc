/*
 * Decodes AAC audio through a native decoder library, one input block per call, and reads ADTS
 * header fields with static helpers. Open must run first to get the native handle. Decode reuses
 * that handle and sets Channel and Samplerate from the decoder on its first call. Close releases
 * the handle.
 */
using System;
using System.Runtime.InteropServices;
using WaveLib;

namespace IxvoTor
{
    public class WaveData
    {
        /// <summary>
        /// Decode sizes this buffer to OUT_BUFFER_MAX; only the first Length bytes hold decoded
        /// output.
        /// </summary>
        public byte[] data = null;
        public int Length = 0;
    }

    public class Decoder_AAC
    {
        [DllImport(@".\lib\TG_FAAD.dll", EntryPoint = "CloseAacDecoder")]
        static extern void CloseAacDecoder(uint obj);

        [DllImport(@".\lib\TG_FAAD.dll", EntryPoint = "OpenAacDecoder")]
        static extern uint OpenAacDecoder(string fname, int out_buffer_max);

        [DllImport(@".\lib\TG_FAAD.dll", EntryPoint = "RunAacDecoder")]
        static extern int RunAacDecoder(uint obj,
                                        byte[] inbuffer, int in_size,
                                        byte[] out_buffer, int out_size);

        [DllImport(@".\lib\TG_FAAD.dll", EntryPoint = "GetAacFormat")]
        static extern int GetAacFormat(uint obj);

        //-----------------

        private uint m_handle = 0;
        public int Channel = 0;
        public int Samplerate = 0;
        private int m_waveout = 0;
        /// <summary>
        /// Open reads this for the native maximum and each Decode reads it again for the buffer
        /// size, so changing it after Open makes the two differ.
        /// </summary>
        public static int OUT_BUFFER_MAX = 19000;

        // ------------------------------------------------
        public static int AdtsGetFrameSize(byte[] data, int offset)
        {
            // Reads the 13-bit ADTS frame length spread over bytes 3 to 5: bytes 0x01, 0x02, 0x20
            // give 1<<11 | 2<<3 | 1 = 2065.
            return ((data[offset + 3] & 3) << 11) | (data[offset + 4] << 3) | (data[offset + 5] >> 5);
        }

        public static int AdtsGetHeaderBitSize(byte[] pHdr, int offset)
        {
            // The low bit of byte 1 is protection_absent; zero means a 2-byte CRC follows the
            // 7-byte fixed header, giving 72 bits instead of 56.
            int hasCrc = ((pHdr[offset + 1] & 0x1) == 0) ? 1 : 0;

            int bitSize = 7 * 8;
            if (hasCrc == 1)
            {
                bitSize += 2 * 8;
            }

            return bitSize;
        }

        public static int MP4AV_AdtsGetHeaderByteSize(byte[] pHdr, int offset)
        {
            // Rounds bits up to bytes, so 56 gives 7 and 72 gives 9.
            return (AdtsGetHeaderBitSize(pHdr, offset) + 7) / 8;
        }
        // ------------------------------------------------
        public void Open()
        {
            m_handle = OpenAacDecoder(null, OUT_BUFFER_MAX);
        }

        RtspThreadMonitor m_ThreadMonitor = null;

        private void ThreadPlaySound()
        {
            try
            {
            }
            catch (Exception e)
            {
            }
        }

        void WaveOutProc(IntPtr hdrvr, int uMsg, int dwUser, ref WaveNative.WaveHdr wavhdr, int dwParam2)
        {
            if (uMsg == WaveNative.WOM_DONE)
            {
                try
                {
                    GCHandle h = (GCHandle)wavhdr.dwUser;
                }
                catch
                {
                }
            }
        }

        public WaveData Decode(byte[] inbuffer, int insize)
        {
            WaveData wavedata = null;

            if (m_handle != 0)
            {
                wavedata = new WaveData();
                wavedata.data = new byte[OUT_BUFFER_MAX];
                // Each call allocates a fresh buffer, so returned WaveData objects share no
                // storage; the native call returns the byte count written.
                wavedata.Length = RunAacDecoder(m_handle, inbuffer, insize, wavedata.data, OUT_BUFFER_MAX);

                // An empty decode yields null, yet the format query below still runs.
                if (wavedata.Length == 0) wavedata = null;

                // The format is fetched only while both fields are zero, normally on the first
                // Decode; 0x0200AC44 would give Channel 2 and Samplerate 44100.
                if (Channel == 0 && Samplerate == 0)
                {
                    int fmt = GetAacFormat(m_handle);
                    Channel = ((fmt >> 24) & 0xffff);
                    Samplerate = (fmt) & 0xffff;
                }
            }
            return wavedata;
        }

        public void Close()
        {
            if (m_handle != 0)
            {
                CloseAacDecoder(m_handle);
            }
            // Clearing the handle makes Decode return null and lets a second Close skip the native
            // call.
            m_handle = 0;

            if (m_ThreadMonitor != null)
            {
                m_ThreadMonitor.Delete(true);
            }
        }
        //---------------------------------------------------------------------------------
    }
}
