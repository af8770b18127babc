// Stand-in for the winmm sound devices (waveIn microphone capture, waveOut speaker): only what the
// project's files use. No device is opened; the recorder hands on silent buffers at the pace a
// microphone would fill them and can save what it handed on as a WAV file.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace WaveLib
{
    public class WaveNative
    {
        public const int WOM_DONE = 0x3BD;

        [StructLayout(LayoutKind.Sequential)]
        public struct WaveHdr
        {
            public IntPtr lpData;
            public int dwBufferLength;
            public int dwBytesRecorded;
            public IntPtr dwUser;
            public int dwFlags;
            public int dwLoops;
            public IntPtr lpNext;
            public int reserved;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public class WaveFormat
    {
        public short wFormatTag;
        public short nChannels;
        public int nSamplesPerSec;
        public int nAvgBytesPerSec;
        public short nBlockAlign;
        public short wBitsPerSample;
        public short cbSize;

        public WaveFormat(int rate, int bits, int channels)
        {
            wFormatTag = 1;
            nChannels = (short)channels;
            nSamplesPerSec = rate;
            wBitsPerSample = (short)bits;
            nBlockAlign = (short)(channels * bits / 8);
            nAvgBytesPerSec = nSamplesPerSec * nBlockAlign;
        }
    }

    public class WaveInRecorder
    {
        string m_wavpath = null;
        FileStream m_wav = null;
        WaveFormat m_format = null;
        Thread m_thread = null;
        volatile bool m_run = false;

        public void SaveWavFile(string path)
        {
            m_wavpath = path;
        }

        /// <summary>
        /// Here device and bufferCount are ignored, and one zeroed buffer is allocated and passed
        /// to doneProc on every tick. This differs from WaveLib, which opens the given waveIn
        /// device and cycles through bufferCount buffers that the device fills.
        /// </summary>
        public void Open(int device, WaveFormat format, int bufferSize, int bufferCount, BufferDoneEventHandler doneProc)
        {
            m_format = format;
            if (m_wavpath != null)
            {
                m_wav = new FileStream(m_wavpath, FileMode.Create, FileAccess.Write);
                m_wav.Write(new byte[44], 0, 44);
            }
            m_run = true;
            m_thread = new Thread(delegate ()
            {
                IntPtr buf = Marshal.AllocHGlobal(bufferSize);
                byte[] silence = new byte[bufferSize];
                Marshal.Copy(silence, 0, buf, bufferSize);
                int ms = format.nAvgBytesPerSec > 0 ? (int)(1000L * bufferSize / format.nAvgBytesPerSec) : 100;
                while (m_run)
                {
                    Thread.Sleep(ms);
                    if (!m_run) break;
                    doneProc(buf, bufferSize);
                    lock (this)
                    {
                        if (m_wav != null) m_wav.Write(silence, 0, bufferSize);
                    }
                }
                Marshal.FreeHGlobal(buf);
            });
            m_thread.IsBackground = true;
            m_thread.Start();
        }

        public void Close()
        {
            m_run = false;
            if (m_thread != null)
            {
                m_thread.Join();
                m_thread = null;
            }
            lock (this)
            {
                if (m_wav == null) return;
                int datalen = (int)m_wav.Length - 44;
                BinaryWriter w = new BinaryWriter(m_wav);
                m_wav.Position = 0;
                w.Write(new char[] { 'R', 'I', 'F', 'F' });
                w.Write(36 + datalen);
                w.Write(new char[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' });
                w.Write(16);
                w.Write(m_format.wFormatTag);
                w.Write(m_format.nChannels);
                w.Write(m_format.nSamplesPerSec);
                w.Write(m_format.nAvgBytesPerSec);
                w.Write(m_format.nBlockAlign);
                w.Write(m_format.wBitsPerSample);
                w.Write(new char[] { 'd', 'a', 't', 'a' });
                w.Write(datalen);
                w.Flush();
                m_wav.Close();
                m_wav = null;
            }
        }
    }
}
