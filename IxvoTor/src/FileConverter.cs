/*
 * Runs an external converter process on a source file and turns its output into H.264 and AAC
 * samples for streaming. Open starts the process and a reader thread. The thread tails the
 * temporary file the process writes: an 8-byte total play time comes first, then records that each
 * begin with a state byte. Each video or audio sample is held until the next one of its kind
 * arrives, so its duration can be taken from the two render times. With no TS cut interval,
 * finished samples go into queues drained by GetNextVideoSample and GetNextAudioSample. Otherwise
 * they are written into a temporary MP4 that is cut at key frames into MPEG-2 TS pieces, which
 * GetTS2Piece hands out in order and can restart from a new start time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SolsaFen;
using System.IO;
using System.Diagnostics;

namespace IxvoTor
{
    /// <summary>
    /// Owns one conversion run at a time: Open starts it, Close stops it, and SetSeekForIPhone
    /// replaces it with a run from a new start time while keeping the same target settings.
    /// </summary>
    public class FileConverter : ObderelParentObj
    {
        [DllImport(".\\lib\\TG_MOVIE.dll")]
        static private extern uint  Movie_Open(string source_fnamew,
                    uint vFormat, uint aFormat, // 0: mp4 2: wmv
                    int decode_mode, 		// 0 : only video, 1: only audio 2:both
                    ref int pOpenErrorCode	//error code for open
                    );

        [DllImport(".\\lib\\TG_MOVIE.dll")]
        static private extern void Movie_Close(uint handle);

        [DllImport(".\\lib\\TG_MOVIE.dll")]
        static private extern int Movie_GetVideoData(uint pHandle,
              IntPtr pbuffV,
              int m_time,
              ref byte pStopOn,
              int max_delay_time // maximum delay time msec
             );
        [DllImport(".\\lib\\TG_MOVIE.dll")]
        static private extern int Movie_GetAudioData(uint pHandle,
            IntPtr pbuffA,
            int audio_need_asize,
            ref byte pStopOn,
            int max_delay_time, // maximum delay time msec

            ref int p_loaded_time); // decoded time msec
        /// <summary>
        /// Paths of temporary files that could not be deleted, shared by every instance; additions
        /// take its SyncRoot lock because both Close and the reader threads add to it.
        /// </summary>
        static ArrayList m_deltmpfilelist = new ArrayList();
        public static void AddDelFailFile(string filepath)
        {
            lock (m_deltmpfilelist.SyncRoot)
            {
                m_deltmpfilelist.Add(filepath);
            }
        }
        Encoder_H264 m_encoder = null;

        /// <summary>
        /// Set by the reader thread from the first video and audio samples, and reset to null
        /// before a reopen; Open waits for both to become non-null.
        /// </summary>
        public VideoInfo_H264 m_videoinfo = null;
        public AudioInfo_AAC m_audioinfo = null;

        /// <summary>
        /// Target encoding settings kept from Open so that SetSeekForIPhone can restart the
        /// converter with the same values.
        /// </summary>
        int m_desWidth = 0, m_desHeight = 0, m_desBitrate = 0, m_fps = 0, m_keyframe_cycle = 0;
        int m_aChannel = 0, m_aSamplerate = 0, m_aBits = 0, m_aAacBitrate = 0;
        /// <summary>
        /// Total play time read from the first 8 bytes of the converted file; the reader divides it
        /// by 1000 to get the video duration in seconds, so it is held in milliseconds.
        /// </summary>
        long m_PlayTotalTime = 0;
        string m_srcfilepath = "";
        /// <summary>
        /// Temporary file that the converter process writes and the reader thread tails; it is
        /// deleted when the thread ends.
        /// </summary>
        string m_outfilepath = "";
        bool m_usesmi = true;
        Process m_cvtprocess = null;
        uint m_HandleForDecoder = 0;

        int m_DecodedImgDataLength = 0, m_DecodedAuDataLength = 0;
        IntPtr m_DecodedImgDataPointer = IntPtr.Zero, m_DecodedAuDataPointer = IntPtr.Zero;
        int m_curDecodePosition = 0;

        ThreadMonitor m_monitorConvert = null;

        /// <summary>
        /// Finished samples for the queue path, filled by the reader thread and drained by
        /// GetNextVideoSample and GetNextAudioSample; both sides lock SyncRoot.
        /// </summary>
        Queue m_VideoQueue = new Queue();
        Queue m_AudioQueue = new Queue();

        /// <summary>
        /// Start times of the TS pieces a client is expected to ask for, in order;
        /// m_TimeIndexForIphone points at the one the next GetTS2Piece call should match.
        /// </summary>
        List<long> m_TimeListForIphone = new List<long>();
        int m_TimeIndexForIphone = 0;

        public void EnqueSeekTimeForIphone(long ltime)
        {
            m_TimeListForIphone.Add(ltime);
        }

        /// <summary>
        /// Length of a TS piece in milliseconds; zero keeps samples in the queues, and any value
        /// above zero sends them into TS pieces instead.
        /// </summary>
        int m_mpeg2ts_packet_interval = 0;
        /// <summary>
        /// Start time in milliseconds of the piece being built: first the start position given to
        /// Open, then each cut time.
        /// </summary>
        long m_mpeg2ts_save_begin_time = 0;

        long m_iTSSampleCount = 0;
        /// <summary>
        /// Starts at 1 and goes up by one for each piece GetTS2Piece hands out; a reopen does not
        /// reset it.
        /// </summary>
        long m_mpeg2ts_NextSequence = 1;
        /// <summary>
        /// Finished pieces in cut order; every access that changes the list locks on the list
        /// itself.
        /// </summary>
        List<TSPiece> m_mpeg2ts_piecebuffer = new List<TSPiece>();
        File_MP4 m_mp4ForTS = null;
        /// <summary>
        /// Restarted by Open and by each piece handed out, so LastGetTSStreamInterval measures the
        /// time since the later of these.
        /// </summary>
        CheckTimeSpane m_lastTime_GetTSStream = new CheckTimeSpane();

        public double SourceDuration
        {
            get
            {
                if (m_videoinfo == null) return 0;
                return m_videoinfo.Duration;
            }
        }

        public long TSNextSequence
        {
            get
            {
                return m_mpeg2ts_NextSequence;
            }
        }
        public void SetTSCutInterval(int interval)
        {
            m_mpeg2ts_packet_interval = interval;
        }
        public long PlayTotalTime
        {
            get
            {
                return m_PlayTotalTime;
            }
        }
        public bool IsConverting()
        {
            if (m_monitorConvert == null) return false;
            return m_monitorConvert.IsActive;
        }
        /// <summary>
        /// Returns null when nothing is queued; the count is checked before the lock is taken, so
        /// the lock is held only for the dequeue.
        /// </summary>
        public StreamMediaUnit GetNextVideoSample()
        {
            StreamMediaUnit unit = null;

            if (m_VideoQueue.Count > 0)
            {
                lock (m_VideoQueue.SyncRoot)
                {
                    unit = (StreamMediaUnit)m_VideoQueue.Dequeue();
                }
            }
            return unit;
        }
        public StreamMediaUnit GetNextAudioSample()
        {
            StreamMediaUnit unit = null;

            if (m_AudioQueue.Count > 0)
            {
                lock (m_AudioQueue.SyncRoot)
                {
                    unit = (StreamMediaUnit)m_AudioQueue.Dequeue();
                }
            }
            return unit;
        }
        /// <summary>
        /// Returns false only when an exception is thrown. The 30-second wait for stream info can
        /// run out and still yield true, which leaves m_videoinfo or m_audioinfo null.
        /// </summary>
        public bool Open(string srcfilepath, int deswidth, int desheight, int desbitrate, int fps, int deskeyframe_cycle,
            int achannel, int abits, int asamplerate, int abitrate, int starttime,
            bool usesmi
            )
        {
            try
            {
                m_desWidth = deswidth;
                m_desHeight = desheight;
                m_fps = fps;
                m_desBitrate = desbitrate;
                m_keyframe_cycle = deskeyframe_cycle;

                m_aChannel = achannel;
                m_aBits = abits;
                m_aSamplerate = asamplerate;
                m_aAacBitrate = abitrate;

                m_srcfilepath = srcfilepath;
                // GetTempFileName creates the file empty, so the reader thread finds it at once
                // and waits in ReadFromTempFile until the converter writes the play-time header.
                m_outfilepath = System.IO.Path.GetTempFileName();
                m_usesmi = usesmi;
                m_mpeg2ts_save_begin_time = starttime;


                // The source and output arguments are each quoted as a whole, so paths containing
                // spaces stay one argument; usesmi is passed as 1 or 0.
                string param = String.Format("width={0} height={1} bitrate={2} fps={3} channel={4} samplerate={5} bits={6} abitrate={7} keycycle={8} startpos={9} \"src={10}\" \"out={11}\" usesmi={12}",
                    m_desWidth, m_desHeight, m_desBitrate, m_fps, m_aChannel, m_aSamplerate, m_aBits, m_aAacBitrate, m_keyframe_cycle,
                    starttime, srcfilepath, m_outfilepath,
                    usesmi ? "1" : "0"
                    );
                WriteLog("[streamconvert] open " + param);

                // Trailing separators are trimmed so that Path.Combine gets a plain directory; the
                // converter executable is looked for beside the application.
                string basedir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = System.IO.Path.Combine(basedir, "syredex.exe");
                psi.Arguments = param;
                psi.WindowStyle = ProcessWindowStyle.Hidden;

                m_cvtprocess = Process.Start(psi);
                m_lastTime_GetTSStream.Start();

                // create thread
                m_monitorConvert = new ThreadMonitor();
                // The reader thread starts right after the process, so it can pick up the output
                // file as soon as the converter writes to it.
                m_monitorConvert.Create(new System.Threading.Thread(ThreadReadConvertedData));

                // wait until read info(video,audio)
                DateTime time1 = DateTime.Now;
                // Polls every 100 ms until the reader thread has built both stream infos from the
                // first video and audio samples, and gives up after 30 seconds.
                while (true)
                {
                    if (m_videoinfo != null && m_audioinfo != null) break;

                    if ((DateTime.Now - time1).TotalSeconds > 30) break;

                    System.Threading.Thread.Sleep(100);
                }
            }
            catch (Exception ex)
            {
                base.WriteLog(ex);
                // Close undoes whatever was started before the failure, such as the process
                // monitor or a partly built TS piece.
                Close();
                m_HandleForDecoder = 0;

                return false;
            }
            return true;
        }
        /// <summary>
        /// Tears down in this order: the reader thread's monitor, the encoder, the decoder handle
        /// and the native buffers, then pending samples and TS pieces. A failure in any step is
        /// logged, and base.Close still runs.
        /// </summary>
        public override void Close()
        {
            try
            {
                if (m_monitorConvert != null)
                {
                    m_monitorConvert.Delete(true, null, null);
                    m_monitorConvert = null;
                }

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

                StreamMediaUnit unit; int i;
                lock (m_VideoQueue.SyncRoot)
                {
                    if (m_VideoQueue.Count > 0)
                    {
                        unit = (StreamMediaUnit)m_VideoQueue.Dequeue();
                        unit.MediaData = null;
                        unit = null;
                    }
                }
                lock (m_AudioQueue.SyncRoot)
                {
                    if (m_AudioQueue.Count > 0)
                    {
                        unit = (StreamMediaUnit)m_AudioQueue.Dequeue();
                        unit.MediaData = null;
                        unit = null;
                    }
                }
                // Each piece's stream is dropped under the list lock before the list is cleared.
                lock (m_mpeg2ts_piecebuffer)
                {
                    for (i = 0; i < m_mpeg2ts_piecebuffer.Count; i++)
                    {
                        m_mpeg2ts_piecebuffer[i].m_tsstream = null;
                    }
                }
                m_mpeg2ts_piecebuffer.Clear();
                // A piece still being built has its MP4 closed and its temp file deleted; if the
                // delete fails, the path goes into the shared list of failed deletions.
                if (m_mp4ForTS != null)
                {
                    m_mp4ForTS.Close(true);
                    string fpath = m_mp4ForTS.m_filepath;
                    m_mp4ForTS = null;
                    try
                    {
                        System.IO.File.Delete(fpath);
                    }
                    catch (Exception ex)
                    {
                        base.WriteLog(ex);
                        AddDelFailFile(fpath);
                    }
                }
            }
            catch (Exception ex)
            {
                base.WriteLog(ex);
            }

            base.Close();
        }
        /// <summary>
        /// Fills the whole buffer, sleeping 30 ms whenever no bytes are available. The timer
        /// restarts on each read that returns data, so the method fails only when the timer passes
        /// 10000 since the last such read, not after 10000 in total. A zero-length buffer returns
        /// true at once.
        /// </summary>
        bool ReadFromTempFile(FileStream fs, byte[] buffer)
        {
            int readedbyte = 0;
            CheckTimeSpane timecheck = new CheckTimeSpane();
            timecheck.Start();

            while (readedbyte < buffer.Length && timecheck.End() < 10000)
            {
                int readbyte = fs.Read(buffer, readedbyte, buffer.Length - readedbyte);
                if (readbyte > 0)
                {
                    readedbyte += readbyte;
                    timecheck.Start();
                }
                else
                {
                    if (readedbyte >= buffer.Length) break;
                    System.Threading.Thread.Sleep(30);
                }
            }
            if (timecheck.End() >= 10000) return false;

            return true;
        }

        object m_GetTS2PieceSync = new object();
        /// <summary>
        /// Hands out the oldest finished TS piece, or null when none is ready or anything throws. A
        /// negative seektime just takes the next piece. Example: with an expected list of [0,
        /// 10000, 20000] and the index at 1, a request for 10000 takes the next piece and moves the
        /// index to 2. A request for 20000 instead reopens at 20000, sets the index to 2, waits for
        /// a piece and, if one comes, moves the index to 3. An index past the end of the list
        /// throws, and the call returns null.
        /// </summary>
        public byte[] GetTS2Piece(long seektime)
        {
            byte[] tsBuffer = null;
            TSPiece piece = null;

            try
            {
                lock (m_GetTS2PieceSync)
                {
                    if (seektime >= 0)
                    {
                        if (m_TimeListForIphone[m_TimeIndexForIphone] != seektime)
                        {
                            WriteLog("[StreamServer] Change SeekTime : " + m_TimeListForIphone[m_TimeIndexForIphone].ToString() + " to " + seektime.ToString());
                            SetSeekForIPhone(seektime);
                            // The index moves to the first entry equal to seektime; if no entry
                            // matches, it keeps its old value.
                            for (int i = 0; i < m_TimeListForIphone.Count; i++)
                            {
                                if (m_TimeListForIphone[i] == seektime)
                                {
                                    m_TimeIndexForIphone = i;
                                    break;
                                }
                            }
                            // SetSeekForIPhone emptied the piece buffer through Close, so this
                            // waits up to 30 seconds for the new run's first piece.
                            DateTime time1 = DateTime.Now;
                            while (m_mpeg2ts_piecebuffer.Count == 0)
                            {
                                if ((DateTime.Now - time1).TotalSeconds > 30) break;
                                System.Threading.Thread.Sleep(100);
                            }
                        }
                    }
                    if (m_mpeg2ts_piecebuffer.Count > 0)
                    {
                        lock (m_mpeg2ts_piecebuffer)
                        {
                            piece = m_mpeg2ts_piecebuffer[0];
                            tsBuffer = piece.m_tsstream;
                            piece.m_tsstream = null;
                            m_mpeg2ts_piecebuffer.RemoveAt(0);
                        }
                    }
                    if (tsBuffer != null)
                    {
                        m_lastTime_GetTSStream.Start();
                        m_mpeg2ts_NextSequence++;
                        WriteLog("[FileConverter] Deque : " + piece.m_starttime.ToString());
                        piece = null;
                    }
                    // The index advances only when a piece was actually returned, so a request
                    // that got nothing can be repeated with the same time.
                    if (seektime >= 0)
                    {
                        if (tsBuffer != null)
                            m_TimeIndexForIphone++;
                    }
                }
            }
            catch (Exception)
            {
            }
            return tsBuffer;
        }



        public long LastGetTSStreamInterval
        {
            get
            {
                return m_lastTime_GetTSStream.End();
            }
        }

        /// <summary>
        /// Stops the current run and starts a new one from seektime with the settings saved by
        /// Open. Clearing both infos first makes Open wait for the new run's first samples rather
        /// than return at once on the old values.
        /// </summary>
        public bool SetSeekForIPhone(long seektime)
        {
            try
            {
                Close();

                m_videoinfo = null;
                m_audioinfo = null;
                if (Open(m_srcfilepath, m_desWidth, m_desHeight, m_desBitrate, m_fps, m_keyframe_cycle,
                    m_aChannel, m_aBits, m_aSamplerate, m_aAacBitrate,
                    (int)seektime, m_usesmi
                    ) == false) return false;
            }
            catch (Exception ex)
            {
                base.WriteLog(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// One finished TS segment: its start time and duration in milliseconds, the running cut
        /// count as its index, and the TS bytes, which are set to null once handed out.
        /// </summary>
        class TSPiece
        {
            public long m_index = -1;
            public long m_starttime = 0;
            public long m_duration = 0;
            public byte[] m_tsstream = null;
        }
        /// <summary>
        /// Writes one sample into the temporary MP4 of the current piece. When a sample marked as a
        /// key frame arrives at least the cut interval after the piece's start, the piece is cut
        /// first.
        /// </summary>
        void ProcForMPEG2TS(bool bvideodata, StreamMediaUnit mediaunit)
        {
            try
            {
                if (mediaunit != null)
                {
                    long timescale = bvideodata ? m_videoinfo.VideoTimescale : m_audioinfo.Timescale;
                    // Converts the sample time to milliseconds. Example: at 30 fps the video
                    // timescale is 30000, so a RenderTime of 300300 gives 10010 ms; with a piece
                    // start of 0 and a 10000 ms interval, a key frame here cuts the first piece.
                    long curttime = (long)(mediaunit.RenderTime * 1000d / timescale);
                    long playtime = curttime - m_mpeg2ts_save_begin_time;

                    if (m_mp4ForTS != null && mediaunit.IsKeyFrame && playtime >= m_mpeg2ts_packet_interval)
                    {
                        CutTSPiece(curttime);
                    }
                    // After a cut, or for the first sample, a new temp MP4 is made with the target
                    // size, the frame rate and the video timescale.
                    if (m_mp4ForTS == null)
                    {
                        string fpath = System.IO.Path.GetTempFileName();
                        m_mp4ForTS = new File_MP4();
                        m_mp4ForTS.Create(fpath, (uint)m_desWidth, (uint)m_desHeight, m_fps, (uint)m_videoinfo.VideoTimescale, 0, 0, 0);
                    }
                    if (m_mp4ForTS != null)
                    {
                        // Video samples are written with their duration, and audio samples with -1
                        // in its place.
                        m_mp4ForTS.WriteSample(mediaunit.MediaData, 0, mediaunit.MediaData.Length,
                            bvideodata ? (int)mediaunit.Duration : -1, bvideodata ? 1001 : 1);
                    }
                }
            }
            catch (Exception ex)
            {
                base.WriteLog(ex);
            }
        }
        /// <summary>
        /// Converts the open MP4 to TS and queues it as one piece ending at curttime (ms).
        /// </summary>
        void CutTSPiece(long curttime)
        {
            // The MP4 is closed first so the file is complete before ConvertToTS reads it.
            m_mp4ForTS.Close(true);
            ConvertToTS convToTs = new ConvertToTS();
            convToTs.SaveTsFile(System.IO.Path.GetTempFileName());
            if (convToTs.Open(m_mp4ForTS.m_filepath, 0, -1, true))
            {
                FileStream fsTS = new FileStream(convToTs.TSFilePath, FileMode.Open, FileAccess.Read);
                TSPiece piece = new TSPiece();
                // Example: a begin time of 0 and a cut at 10010 give a piece that starts at 0 with
                // a duration of 10010; the next piece then starts at 10010.
                piece.m_index = m_iTSSampleCount;
                piece.m_starttime = m_mpeg2ts_save_begin_time;
                piece.m_duration = curttime - m_mpeg2ts_save_begin_time;
                piece.m_tsstream = new byte[fsTS.Length];
                fsTS.Read(piece.m_tsstream, 0, (int)fsTS.Length);
                fsTS.Close();
                lock (m_mpeg2ts_piecebuffer)
                {
                    m_mpeg2ts_piecebuffer.Add(piece);
                }
                WriteLog("[FileConverter] Enque : " + piece.m_starttime.ToString());
            }
            convToTs.Close();

            // The count and the begin time advance even when the conversion failed, so the piece
            // index can skip a value and no piece covers that span.
            m_iTSSampleCount++;
            m_mpeg2ts_save_begin_time = curttime;

            try
            {
                System.IO.File.Delete(m_mp4ForTS.m_filepath);
                System.IO.File.Delete(convToTs.TSFilePath);
            }
            catch (Exception ex) { base.WriteLog(ex); }
            // Clearing the field makes the next sample start a new MP4.
            m_mp4ForTS = null;
        }

        /// <summary>
        /// A sample whose duration is known goes into the TS pieces, or else into the queue the
        /// RTSP session reads.
        /// </summary>
        void HandOnSample(bool bvideodata, StreamMediaUnit unit)
        {
            // The path is chosen for each sample from the cut interval, so every sample takes the
            // same path only if SetTSCutInterval is called before samples flow.
            if (m_mpeg2ts_packet_interval > 0)
            {
                ProcForMPEG2TS(bvideodata, unit);
                return;
            }
            Queue queue = bvideodata ? m_VideoQueue : m_AudioQueue;
            lock (queue.SyncRoot)
            {
                queue.Enqueue(unit);
            }
        }

        /// <summary>
        /// Values of the state byte that begins each record. ReadByte returns -1 at the end of the
        /// stream, which maps to cannotread, so reaching the current end of the file means the
        /// converter has not written more yet.
        /// </summary>
        public enum FileConvertMsg { cannotread = -1, success, videodata, audiodata, seek, fail }
        /// <summary>
        /// Tails the converter output file until the thread is told to stop, a success or fail
        /// record arrives, or a read times out. It then kills the converter, deletes the file and
        /// signals its monitor.
        /// </summary>
        void ThreadReadConvertedData()
        {
            FileStream fsConverted = null;
            long convertedtime = 0;
            byte[] buffer8 = new byte[8];
            byte[] bufferLength = new byte[8];

            StreamMediaUnit vlaststreammedia = null;
            StreamMediaUnit alaststreammedia = null;

            while (m_monitorConvert.IsContinue)
            {
                try
                {
                    // The output file exists from Open onward; its first 8 bytes hold the total
                    // play time, and a timeout while reading them ends the loop.
                    if (fsConverted == null)
                    {
                        if (System.IO.File.Exists(m_outfilepath))
                        {
                            fsConverted = new FileStream(m_outfilepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                            if (ReadFromTempFile(fsConverted, buffer8) == false) break;
                            m_PlayTotalTime = BitConverter.ToInt64(buffer8, 0);
                        }
                    }
                    if (fsConverted != null)
                    {
                        if (m_mpeg2ts_packet_interval > 0)
                        {
                            // In TS mode, reading pauses while more than 10 finished pieces are
                            // waiting, so the buffer stays bounded until GetTS2Piece drains it;
                            // the converter keeps writing into the file meanwhile.
                            if (m_mpeg2ts_piecebuffer.Count > 10)
                            {
                                m_monitorConvert.Sleep(10);
                                continue;
                            }
                        }
                        // Any other byte value, including seek, is read and skipped without
                        // action.
                        FileConvertMsg curstate = (FileConvertMsg)fsConverted.ReadByte();
                        if (curstate == FileConvertMsg.fail)
                        {
                            break;
                        }
                        else if (curstate == FileConvertMsg.cannotread)
                        {
                            m_monitorConvert.Sleep(50);
                            continue;
                        }
                        else if (curstate == FileConvertMsg.success)
                        {
                            // The held last samples are handed on, each lasting as the one before
                            // it, and the open TS piece is cut where the video ends.
                            if (vlaststreammedia != null) HandOnSample(true, vlaststreammedia);
                            if (alaststreammedia != null) HandOnSample(false, alaststreammedia);
                            // Example: a last video sample at RenderTime 300000 that lasts 1001 at
                            // timescale 30000 ends at 10033 ms, and the final piece is cut there.
                            if (m_mp4ForTS != null && vlaststreammedia != null)
                                CutTSPiece((long)((vlaststreammedia.RenderTime + (ulong)vlaststreammedia.Duration) * 1000d / m_videoinfo.VideoTimescale));
                            break;
                        }
                        else if (curstate == FileConvertMsg.videodata || curstate == FileConvertMsg.audiodata)
                        {
                            // A data record is the state byte, an 8-byte render time, an 8-byte
                            // payload length and the payload; a timeout on any part ends the loop.
                            if (ReadFromTempFile(fsConverted, buffer8) == false) break;
                            if (ReadFromTempFile(fsConverted, bufferLength) == false) break;

                            long renderTime = BitConverter.ToInt64(buffer8, 0);
                            long datalen = BitConverter.ToInt64(bufferLength, 0);
                            byte[] databuffer = new byte[datalen];
                            if (ReadFromTempFile(fsConverted, databuffer) == false) break;

                            if (curstate == FileConvertMsg.videodata)
                            {
                                bool bKeyFrame = false;
                                // The first video sample sets the stream info. The timescale is
                                // fps × 1000, so 30 fps gives 30000, and the duration in seconds
                                // is the play time divided by 1000.
                                if (m_videoinfo == null)
                                {
                                    VideoInfo_H264 videoinfo = new VideoInfo_H264();
                                    Encoder_H264.CheckNalUnitInfo(databuffer, videoinfo, ref bKeyFrame, false);
                                    videoinfo.VideoTimescale = m_fps * 1000;
                                    videoinfo.VideoTrackID = 1;
                                    videoinfo.FPS = m_fps;
                                    videoinfo.Duration = m_PlayTotalTime / 1000d;
                                    m_videoinfo = videoinfo;
                                }
                                else
                                {
                                    // Later video samples are only checked for the key-frame flag.
                                    Encoder_H264.CheckNalUnitInfo(databuffer, null, ref bKeyFrame, false);
                                }
                                StreamMediaUnit videounit = new StreamMediaUnit();
                                videounit.MediaData = databuffer;
                                videounit.IsKeyFrame = bKeyFrame;
                                videounit.track = null;
                                videounit.DecodeTime = (ulong)renderTime;
                                videounit.RenderTime = videounit.DecodeTime;

                                // Each sample is held back until the next one arrives, because its
                                // duration is the difference between the two render times.
                                if (vlaststreammedia != null)
                                {
                                    // Example: render times of 30000 and then 31001 give the held
                                    // sample a duration of 1001. The new sample takes the same
                                    // value as a provisional duration, which it keeps if it turns
                                    // out to be the last one.
                                    vlaststreammedia.Duration = (long)(videounit.RenderTime - vlaststreammedia.RenderTime);
                                    videounit.Duration = vlaststreammedia.Duration;
                                    HandOnSample(true, vlaststreammedia);
                                }
                                vlaststreammedia = videounit;
                            }
                            else if (curstate == FileConvertMsg.audiodata)
                            {
                                // The first audio sample sets the audio info, with the requested
                                // sample rate as the timescale and the AAC configuration taken
                                // from that payload.
                                if (m_audioinfo == null)
                                {
                                    AudioInfo_AAC audioinfo = new AudioInfo_AAC();
                                    audioinfo.AudioTrackID = 2;
                                    audioinfo.Timescale = m_aSamplerate;

                                    File_MP4.GetAACConfigInfo(audioinfo, databuffer, databuffer.Length);
                                    m_audioinfo = audioinfo;
                                }
                                StreamMediaUnit audiounit = new StreamMediaUnit();
                                audiounit.MediaData = databuffer;
                                audiounit.track = null;
                                audiounit.DecodeTime = (ulong)renderTime;
                                audiounit.RenderTime = audiounit.DecodeTime;

                                if (alaststreammedia != null)
                                {
                                    alaststreammedia.Duration = (long)(audiounit.RenderTime - alaststreammedia.RenderTime);
                                    audiounit.Duration = alaststreammedia.Duration;
                                    HandOnSample(false, alaststreammedia);
                                }
                                alaststreammedia = audiounit;
                            }
                        }
                    }
                    continue;
                }
                catch (Exception ex)
                {
                    base.WriteLog(ex);
                    // A failed step is logged, and the loop retries after 100 ms instead of
                    // ending.
                    m_monitorConvert.Sleep(100);
                }
            }
            // The converter is killed if it is still running, so it no longer writes to the file
            // that is about to be deleted.
            if (m_cvtprocess != null)
            {
                try
                {
                    if (!m_cvtprocess.HasExited)
                    {
                        m_cvtprocess.Kill();
                        m_cvtprocess.WaitForExit();
                    }
                }
                catch (Exception ex) { base.WriteLog(ex); }
                m_cvtprocess = null;
            }
            try
            {
                buffer8 = null;
                bufferLength = null;
                if (fsConverted != null) fsConverted.Close();
                // If the output file cannot be deleted, its path is added to the shared list of
                // failed deletions.
                System.IO.File.Delete(m_outfilepath);
            }
            catch (Exception ex)
            {
                base.WriteLog(ex);
                AddDelFailFile(m_outfilepath);
            }

            if (m_monitorConvert != null)
                m_monitorConvert.ThreadExit();
        }
    }
}
