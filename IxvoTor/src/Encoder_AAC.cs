/*
 * Wraps a native AAC encoder reached through P/Invoke. Open creates the encoder handle, configures
 * it, and allocates an unmanaged output buffer. Close releases everything that Open and
 * SystemSoundRecord created. Callers can encode raw 16-bit PCM blocks themselves with Encode or
 * Encode2. Or they can call SystemSoundRecord, which starts a wave-in recorder whose callback
 * encodes each captured block, queues it for DequeEnData and appends it to a file. Open must run
 * first, because every encode passes m_Handle and the recorder uses m_InputSize and the stored
 * format.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Collections;
using WaveLib;


namespace IxvoTor
{
    public class Encoder_AAC
    {
        /// <summary>
        /// A value of 0 means the encoder is not open. Close sets it back to 0 after releasing it.
        /// </summary>
        uint m_Handle = 0;
        /// <summary>
        /// faacEncOpen fills this through ref as its inputSamples value. It fills m_OutputSize as
        /// its maxOutputBytes value. Close zeroes both.
        /// </summary>
        uint m_InputSize = 0;
        uint m_OutputSize = 0;
        uint m_samplecount = 0;

        WaveLib.WaveInRecorder m_WaveRecorder;
        uint m_samplerate = 0;
        uint m_channel = 0;     //1 or 2
        uint m_bitrate = 0;

        private System.IO.FileStream m_aacfs = null;

        private byte[] m_tempbuffer = new byte[7000];
        /// <summary>
        /// Holds one byte[] per encoded block. The recorder callback fills it and DequeEnData
        /// drains it, both under SyncRoot.
        /// </summary>
        private Queue m_queue = new Queue();
        private IntPtr m_EncodedDataBuffer = IntPtr.Zero;
        private int m_EncodedDataBufferLen = 0;
        /// <summary>
        ///生データブロックの格納プリマリィ１ブロックのバイト数
        /// </summary>
        public uint InputSize { get { return m_InputSize; } }

        /// <summary>
        /// 初期化
        /// </summary>
        /// <param name="samplerate">サンプリングレート</param>
        /// <param name="channel">チャンネル１：モノラル、２：ステレオ</param>
        /// <param name="bitrate">ビットレート、通常、６４ｋｂｐｓ</param>
        /// <returns>成功時はtrue</returns>
        public bool Open(uint samplerate, uint channel, uint bitrate)
        {

            m_samplerate = samplerate;
            m_channel = channel;
            m_bitrate = bitrate;

            // The configuration call that follows gives the encoder bitrate / channel, the
            // per-channel rate. For example, 64000 in stereo becomes 32000.
            m_Handle = faacEncOpen(samplerate, channel, ref m_InputSize, ref m_OutputSize); // with RAW I/O
            if (m_Handle == 0)
                return false;

            //Block Size  is 'm_InputSize * 2'  Byte 
            int config = faacEncSetConfiguration(m_Handle,
                1, // MPEG-4
                1, // LowComplexity
                1, // joint_mid_side : YES
                0, // TNS : NO
                1, // ADTS : STREAM
                18000,
                bitrate / channel);
            // A zero result means the configuration was not applied. Close then releases the
            // handle and zeroes the sizes, so the object returns to its unopened state.
            if (config == 0)
            {
                Close();
                return false;
            }
            // Output buffer for Encode2, sized at 200 times the encoder's maximum output per call.
            // With m_OutputSize 768 that is 153600 bytes. It is unmanaged memory, freed only by
            // Close or when Encode2 replaces it.
            m_EncodedDataBufferLen = (int)m_OutputSize * 2 * 100;
            m_EncodedDataBuffer = Marshal.AllocHGlobal(m_EncodedDataBufferLen);
            return true;
        }


        /// <summary>
        /// Recorder callback, run for each filled capture block; null or empty blocks are ignored.
        /// Each call gets its own output array of twice the input byte size. Only a positive
        /// encoder result is copied into an exactly sized block. The enqueue and the file write
        /// share one lock, so queue order matches file order.
        /// </summary>
        private void BufferDoneEventHandler(IntPtr data, int size)
        {

            if (data != IntPtr.Zero && size > 0)
            {
                m_samplecount++;
                byte[] encbuffer = new byte[size * 2];
                // size is in bytes and samples are 16-bit, so the encoder is given size / 2 samples.
                int sz = faacEncEncode(this.m_Handle, data, (uint)size / 2, encbuffer, (uint)encbuffer.Length);


                // A result of 0 or less queues and writes nothing for this block.
                if (sz > 0)
                {
                    byte[] block = new byte[sz];
                    Buffer.BlockCopy(encbuffer, 0, block, 0, sz);
                    lock (m_queue.SyncRoot)
                    {
                        m_queue.Enqueue(block);
                        m_aacfs.Write(block, 0, block.Length);
                    }
                }
                encbuffer = null;

            }

        }
        /// <summary>
        /// 生データ１ブロックを圧縮し、格納領域のポインタを返す
        /// </summary>
        /// <param name="data">入力生データの格納領域ポインタ、領域のサイズはInputsize</param>
        /// <param name="size">生データのbyト数Inputsize</param>
        /// <param name="datasize">復帰戻り値　圧縮データの有効長</param>
        /// <returns>圧縮済みデータを含む領域のポインタ、nullは失敗を示す</returns>
        public byte[] Encode(IntPtr data, int size, ref int datasize)
        {
            // Reuses m_tempbuffer, grown to twice the input byte size when it is smaller. With
            // size 8192 it becomes 16384 bytes, above the initial 7000. The result is copied into
            // a new array of exactly datalen bytes that the caller owns. Any exception returns
            // null.
            try
            {
                if (m_tempbuffer.Length < size * 2)
                {
                    m_tempbuffer = null;
                    m_tempbuffer = new byte[size * 2];
                }
                int datalen = faacEncEncode(this.m_Handle, data, (uint)size/2, m_tempbuffer, (uint)m_tempbuffer.Length);

                datasize = datalen;
                byte[] block = new byte[datasize];
                Buffer.BlockCopy(m_tempbuffer, 0, block,0, datasize);
                return block;
            }
            catch (Exception exp)
            {
            }
            return null;
        }

        /// <summary>
        /// 生データ１ブロックを圧縮し、格納領域のポインタを返す
        /// </summary>
        /// <param name="data">入力生データの格納領域ポインタ、領域のサイズはInputsize</param>
        /// <param name="size">生データのbyト数Inputsize</param>
        /// <param name="datasize">復帰戻り値　圧縮データの有効長</param>
        /// <returns>圧縮済みデータを含む領域のポインタ、nullは失敗を示す</returns>
        public IntPtr Encode2(IntPtr data, int size, ref int datasize)
        {
            // Unlike Encode, this returns m_EncodedDataBuffer itself. Its contents hold only until
            // the next Encode2 call or Close, and the caller must not free it. A zero result, or
            // an exception, returns IntPtr.Zero and leaves datasize as it was passed in.
            try
            {
                if (size * 2 < m_EncodedDataBufferLen)
                {
                    if (m_EncodedDataBuffer != IntPtr.Zero) Marshal.FreeHGlobal(m_EncodedDataBuffer);
                    m_EncodedDataBufferLen = size * 2 * 100;
                    m_EncodedDataBuffer = Marshal.AllocHGlobal(m_EncodedDataBufferLen);
                }

                int datalen = faacEncEncode(this.m_Handle, data, (uint)size / 2, m_EncodedDataBuffer, (uint)m_EncodedDataBufferLen);


                if (datalen == 0)
                {
                    return IntPtr.Zero;

                }
                datasize = datalen;
                return m_EncodedDataBuffer;
            }
            catch (Exception exp)
            {
            }
            return IntPtr.Zero;
        }


        #region PublicFunction
        /// <summary>
        /// 新しいAAC圧縮済みデータ１ブロックを取得
        /// </summary>
        /// <returns>圧縮済みデータ１ブロック</returns>
        public byte[] DequeEnData()
        {
            // Returns null when nothing is queued, so callers poll. Blocks come out in capture
            // order.
            if (m_queue.Count > 0)
            {
                lock (m_queue.SyncRoot)
                {
                    return (byte[])m_queue.Dequeue();
                }
            }
            else { return null; }
        }
        /// <summary>
        /// システムサウンドをキャプチャし、ＡＡＣ圧縮を始める
        /// 圧縮済みデータはデキューから取得
        /// </summary>
        /// <param name="wavefilepath">WAVファイル保存パス（空の場合は保存しない）</param>
        /// <returns></returns>
        public bool SystemSoundRecord(string wavefilepath)
        {
            // The output file is opened before the recorder, since the callback writes every block
            // to it. Capture is 16-bit PCM at the rate and channel count given to Open. Any
            // exception returns false, and whatever was already created is left for Close to
            // release.
            try
            {
                // Every captured block is also written to this file in the temporary folder, which
                // is replaced on each call.
                m_aacfs = new System.IO.FileStream(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "a.aac"), System.IO.FileMode.Create, System.IO.FileAccess.Write);
                WaveFormat wf = new WaveFormat((int)m_samplerate, 16, (int)m_channel);
                m_WaveRecorder = new WaveInRecorder();
                // A WAV copy is requested only for a non-empty path.
                if(wavefilepath != null && wavefilepath.Length > 0)
                {
                    m_WaveRecorder.SaveWavFile(wavefilepath);
                }
                m_WaveRecorder.Open(0, wf, (int)m_InputSize, 5,
                                    new BufferDoneEventHandler(BufferDoneEventHandler));


            }
            catch (Exception ec)
            {
                return false;
            }

            return true;
        }
        #endregion

        /// <summary>
        /// リソース解放
        /// </summary>
        public void Close()
        {

            // Each resource is released only if it is present, so Close can follow a failed Open
            // or run twice. The recorder is closed before the encoder handle and file that its
            // callback uses. The unmanaged output buffer is freed last.
            if (this.m_WaveRecorder != null)
            {
                this.m_WaveRecorder.Close();
                this.m_WaveRecorder = null;
            }
            if (this.m_Handle != 0)
            {
                faacEncClose(this.m_Handle);
                this.m_Handle = 0;
            }
            this.m_InputSize = 0;
            this.m_OutputSize = 0;
            lock (this.m_queue.SyncRoot)
            {
                m_queue.Clear();
            }
            if (this.m_tempbuffer != null) m_tempbuffer = null;

            if (m_aacfs != null)
            {
                m_aacfs.Close();
                m_aacfs = null;
            }

            if (m_EncodedDataBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(m_EncodedDataBuffer);
                m_EncodedDataBuffer = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Every native call goes through this library, loaded by a path relative to the working
        /// directory. The encoder handle crosses the boundary as a 32-bit value.
        /// </summary>
        [DllImport(@".\lib\TG_AAC.dll", CharSet = CharSet.Ansi, ExactSpelling = false)]
        private static extern uint faacEncOpen(uint sampleRate,
                                       uint numChannels,
                                       ref uint inputSamples,
                                       ref uint maxOutputBytes);
        [DllImport(@".\lib\TG_AAC.dll", CharSet = CharSet.Ansi, ExactSpelling = false)]
        private static extern int faacEncSetConfiguration(uint hEncoder,
                                              uint mpegVersion,
                                              uint objectType,
                                              uint useMidSide,
                                              uint useTns,
                                              uint useAdts,
                                              uint cutOff,
                                              uint bitRate);
        /// <summary>
        /// The same entry point is declared twice. This overload marshals a managed byte[] as the
        /// output, for the callback and Encode. The next one takes an unmanaged pointer, for
        /// Encode2.
        /// </summary>
        [DllImport(@".\lib\TG_AAC.dll", CharSet = CharSet.Ansi, ExactSpelling = false)]
        private static extern int faacEncEncode(uint hEncoder,
                                    IntPtr inputBuffer,
                                    uint inputSamples,
                                    byte[] /*unsigned char** */outputBuffer,
                                    uint outputBufferSize);
        [DllImport(@".\lib\TG_AAC.dll", CharSet = CharSet.Ansi, ExactSpelling = false)]
        private static extern int faacEncEncode(uint hEncoder,
                                    IntPtr inputBuffer,
                                    uint inputSamples,
                                    IntPtr /*unsigned char** */outputBuffer,
                                    uint outputBufferSize);

        [DllImport(@".\lib\TG_AAC.dll", CharSet = CharSet.Ansi, ExactSpelling = false)]
        private static extern int faacEncClose(uint hEncoder);

    }

}
