/*
 * Reassembles RTP payloads into media frames and runs worker threads for client connections.
 * MediaUnit collects packet payloads keyed by sequence number and joins them in sequence order
 * when EndAddData is called. For AAC, it then splits the mpeg4-generic AU header section into
 * access units and puts a 7-byte ADTS header in front of each. H264NalUnit also flags IDR frames.
 * RtspThreadMonitor starts a worker thread and lets Delete stop it cooperatively; StreamClient
 * uses one for each accepted TCP connection.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using LanveNia;
using System.IO;

namespace IxvoTor
{
    /// <summary>
    /// Holds one accepted TCP connection and a worker thread for it. Close stops the worker,
    /// waiting for it to end, before it closes the connection.
    /// </summary>
    class StreamClient : StreamObject
    {
        ObderelTcpNet m_net = null;
        Guid m_ClientID = Guid.NewGuid();
        RtspThreadMonitor m_threadmonitor = null;

        public void ConnectBinding(TcpClient cl)
        {

            m_net = new ObderelTcpNet();
            m_net.Accept(cl);
           
            m_threadmonitor = new RtspThreadMonitor();
            m_threadmonitor.Create(new System.Threading.Thread(ThreadForNetwork));
        }

        private void ThreadForNetwork()
        {
            try
            {
                while (m_threadmonitor.IsContinue)
                {

                }

            }
            catch (Exception ex)
            {
                WriteLog(ex);
            }
            m_threadmonitor.ThreadExit();
        }

        public override  void Close()
        {
            try
            {
                if (m_threadmonitor != null)
                {
                    m_threadmonitor.Delete(true);
                    m_threadmonitor = null;
                }
                if (m_net != null)
                {
                    m_net.Close();
                    m_net = null;
                }
            }
            catch (Exception ex) { WriteLog(ex); }

            base.Close();
        }
    }
    /// <summary>
    /// Reassembles one media frame: BeginAddData resets it, AddData stores each payload under its
    /// sequence number, and EndAddData joins them in sequence order into m_data, after which
    /// further AddData calls are ignored.
    /// </summary>
    public class MediaUnit
    {
        protected bool m_bAddComplete = false;
        public byte[] m_data;
        public uint m_time;
        public uint m_duration = 0;
        public double m_playtime = 0;
        public ulong m_longSeq = 0;

        protected SortedList<ulong, byte[]> m_DataList = null;

        protected int iAddDataTotalLength = 0;
        /// <summary>
        /// m_playtime is the timestamp's offset from StartTime in milliseconds. Example: a time of
        /// 180000, a start of 90000 and a clock rate of 90000 give 1000 ms.
        /// </summary>
        public void BeginAddData(uint time, double StartTime, double ClockRate)
        {
            iAddDataTotalLength = 0;
            m_DataList = new SortedList<ulong, byte[]>();
            m_time = time;
            m_bAddComplete = false;
            m_playtime = (m_time - StartTime) / ClockRate * 1000;
        }

        /// <summary>
        /// Copies the payload so the caller can reuse its buffer; a sequence number that is already
        /// present makes SortedList.Add throw.
        /// </summary>
        public void AddData(byte[] data, int offset, int len, ulong seq)
        {
            if (m_bAddComplete) return;
            byte[] pushData = new byte[len];
            Array.Copy(data, offset, pushData, 0, len);
            m_DataList.Add(seq, pushData);
            iAddDataTotalLength += len;
        }

        /// <summary>
        /// Puts the given NAL header byte first, so both the stored fragment and the total length
        /// are one byte longer than len.
        /// </summary>
        public void AddData(byte nalhead, byte[] data, int offset, int len, ulong seq)
        {
            if (m_bAddComplete) return;
            byte[] pushData = new byte[len + 1];
            pushData[0] = nalhead;
            Array.Copy(data, offset, pushData, 1, len);
            m_DataList.Add(seq, pushData);
            iAddDataTotalLength += len + 1;
        }

        /// <summary>
        /// Reads bits most significant first, starting from bit 7 of each byte. Example: for the
        /// byte 0xB0 (10110000), offset 0 and length 3 read 1, 0 and 1, which gives 5.
        /// </summary>
        private int ReadIntegerInBitStream(byte[] datastream, int bitoffset, int bitlength)
        {
            int val = 0;

            for (int i = 0; i < bitlength; i++, bitoffset++)
            {
                int bitPos = bitoffset / 8;
                byte offset = (byte)(bitoffset % 8);

                byte mask = (byte)(7 - offset);
                byte bit = (byte)((datastream[bitPos] >> mask) & 1);

                val = (val << 1) | bit;
            }

            return val;
        }
        /// <summary>
        /// Writes the low bitlength bits of value, most significant first, by OR-ing them in, so
        /// the target bits must already be zero for the result to equal value.
        /// </summary>
        public static void WriteIntegerInBitStream(byte[] datastream, int bitoffset, int bitlength, int value)
        {
            for (int i = 0; i < bitlength; i++, bitoffset++)
            {
                byte curdata = (byte)((value >> (bitlength - i - 1)) & 1);
                int bitPos = bitoffset / 8;

                byte offset = (byte)(bitoffset % 8);
                byte nShift = (byte)(7 - offset);

                datastream[bitPos] = (byte)((curdata << nShift) | datastream[bitPos]);
            }
        }

        /// <summary>
        /// Returns false if BeginAddData was never called or the AAC section does not fit the data;
        /// m_bAddComplete is set only on success.
        /// </summary>
        public virtual bool EndAddData(SDP sdp)
        {
            if (m_DataList == null) return false;

            int curLen = 0;
            m_data = new byte[iAddDataTotalLength];

            byte[] data;
            foreach (byte[] dlist in m_DataList.Values)
            {
                data = dlist;
                Array.Copy(data, 0, m_data, curLen, data.Length);
                curLen += data.Length;
            }

            if (m_codec == CodecKind.AAC)
            {
                if (m_data.Length < 2) return false;
                // The first two bytes give the length of the AU header section in bits, rounded up
                // to whole bytes for the data offset. Example: 16 bits make 2 header bytes, so the
                // payload starts at byte 4 and the header bits run from 16 to 32.
                ushort auheadbits = (ushort)(m_data[0] << 8 | m_data[1]);
                int auheadbytes = 0;
                if (auheadbits % 8 == 0) auheadbytes = auheadbits / 8;
                else auheadbytes = (auheadbits / 8) + 1;
                int curdataoffset = 2 + auheadbytes;
                int curauheadoffset = 16;
                int auheadendoffset = curauheadoffset + auheadbits;
                if (curdataoffset > m_data.Length || (long)auheadendoffset > (long)m_data.Length * 8) return false;

                List<byte[]> newdata = new List<byte[]>();
                int curdataoffset2 = curdataoffset;
                iAddDataTotalLength = 0;
                try
                {
                    int auindex = 0;
                    // Each AU header gives a size, read with the SDP sizeLength. That many payload
                    // bytes are copied after a 7-byte gap, which MP4_FillAdtsHeader fills from the
                    // SDP config. Each header field and each payload size is checked against the
                    // data before it is used.
                    while (curauheadoffset < auheadendoffset)
                    {
                        if (curauheadoffset + sdp.m_audio.m_fmtp.sizeLength > auheadendoffset) return false;
                        int auSize = ReadIntegerInBitStream(m_data, curauheadoffset, sdp.m_audio.m_fmtp.sizeLength);
                        curauheadoffset += sdp.m_audio.m_fmtp.sizeLength;
                        auindex = 0;
                        if (curauheadoffset == 16)
                        {
                            if (curauheadoffset + sdp.m_audio.m_fmtp.indexLength > auheadendoffset) return false;
                            auindex = ReadIntegerInBitStream(m_data, curauheadoffset, sdp.m_audio.m_fmtp.indexLength);
                            curauheadoffset += sdp.m_audio.m_fmtp.indexLength;
                        }
                        else
                        {
                            if (curauheadoffset + sdp.m_audio.m_fmtp.indexDeltaLength > auheadendoffset) return false;
                            auindex = ReadIntegerInBitStream(m_data, curauheadoffset, sdp.m_audio.m_fmtp.indexDeltaLength);
                            curauheadoffset += sdp.m_audio.m_fmtp.indexDeltaLength;
                        }
                        if (auSize < 0 || auSize > m_data.Length - curdataoffset2) return false;
                        byte[] adtsdata = new byte[7 + auSize];
                        Buffer.BlockCopy(m_data, curdataoffset2, adtsdata, 7, auSize);

                        File_MP4.MP4_FillAdtsHeader(adtsdata, 7 + auSize,
                            sdp.m_audio.m_fmtp.config,
                            0);

                        curdataoffset2 += auSize;
                        iAddDataTotalLength += auSize + 7;
                        newdata.Add(adtsdata);
                    }
                }
                catch (Exception ex) { throw ex; }
                // m_data is rebuilt as the ADTS frames laid end to end.
                m_data = null;
                m_data = new byte[iAddDataTotalLength];
                curLen = 0;
                foreach (byte[] dlist in newdata)
                {
                    data = dlist;
                    Array.Copy(data, 0, m_data, curLen, data.Length);
                    curLen += data.Length;
                }

            }
            m_bAddComplete = true;
            return true;
        }
        public bool IsComplete()
        {
            return m_bAddComplete;
        }
        public CodecKind m_codec = CodecKind.Unknown;

    }
    /// <summary>
    /// An H.264 frame. EndAddData also marks it as a key frame when the NAL type in the fifth
    /// joined byte is an IDR slice.
    /// </summary>
    public class H264NalUnit : MediaUnit
    {
        /* nal_type == 5표시가 있는 nal_unit은 비디오에서는 키 프레임을 표시합니다. */
        public string GetAllNalType()
        {
            // Lists the NAL type of each stored fragment, taken from its byte at index 4, in
            // sequence order and separated by commas; BeginAddData must have been called first.
            string strall = "";
            foreach (byte[] dlist in m_DataList.Values)
            {
                if (strall.Length > 0) strall += " , ";
                strall += RtpPacekt_H264.GetNalType(dlist[4]).ToString();
            }
            return strall;
        }
        public bool EndAddData(SDP sdp)
        {
            if (base.EndAddData(sdp))
            {
                if (m_data.Length > 4 && (H264NalType)(m_data[4] & 0x1F) == H264NalType.H264_NAL_TYPE_IDR_SLICE)
                {
                    IsKeyFrame = true;
                }
                return true;
            }
            return false;
        }
        public bool IsKeyFrame = false;
    }
    /// <summary>
    /// Runs one worker thread and stops it cooperatively: the worker loops while IsContinue is
    /// true, Delete makes it false by setting m_exitevent, and the worker's ThreadExit sets that
    /// event to release Delete.
    /// </summary>
    public class RtspThreadMonitor
    {
        Thread m_thread = null;
        AutoResetEvent m_exitevent = null;

        public void Create(Thread th)
        {
            m_thread = th;
            m_thread.Start();
        }
        public void ThreadExit()
        {
            if (m_exitevent != null)
            {
                m_exitevent.Set();
                m_exitevent = null;
            }
        }

        public bool IsActive
        {
            get
            {
                if (m_thread == null) return false;
                return m_thread.IsAlive;
            }
        }
        public bool IsContinue
        {
            get
            {
                if (m_exitevent == null)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Does nothing unless the thread is alive and wait is true. After a stop, m_thread is
        /// null, so IsActive reports false.
        /// </summary>
        public void Delete(bool wait)
        {
            if (IsActive && wait)
            {
                // wait thread exit
                AutoResetEvent exitevent = new AutoResetEvent(false);
                m_exitevent = exitevent;

                // The wait also ends when the worker has ended: one that called ThreadExit just
                // before the event was made has nobody left to set it. The event is held here, as
                // ThreadExit clears the field.
                if (wait) while (!exitevent.WaitOne(100, false) && m_thread.IsAlive) ;
                else exitevent.WaitOne(1000, false);

                m_thread = null;
            }
        }
    }
}
