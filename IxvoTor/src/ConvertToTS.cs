/*
 * Converts an MP4 file with H.264 video and AAC audio into 188-byte MPEG-2 transport stream
 * packets, and separately copies an existing TS file while dropping its audio. For conversion,
 * Open parses the MP4, sets the sample range and runs ThreadConvert either on the caller's thread
 * or on a worker. ThreadConvert writes one PAT and one PMT, then alternates ReadVideoData and
 * ReadAudioData so audio is written until it reaches the current video time. Media packets go to
 * the file named by SaveTsFile (skipped when that path is empty) and, after
 * SetUsePacketQueue(true), to a locked queue drained by DequeueTSPacket. OpenForRemoveAudio
 * instead starts ThreadForRemoveAudio, which filters packets from the source file into the target
 * at TSFilePath.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Threading;

namespace IxvoTor
{
    public class ConvertToTS{
    
          /// <summary>
          /// Fixed PIDs: the PAT points at pmt_pid, the PMT lists video_pid and audio_pid, and each
          /// media packet header carries one of them. ThreadForRemoveAudio keeps the PIDs already
          /// present in its input instead.
          /// </summary>
          int pmt_pid = 0x0042;
        int	video_pid = 0x0044;
	    int audio_pid = 0x0045;
	    /// <summary>
	    /// Stream IDs written into the PES headers of the video and audio packets.
	    /// </summary>
	    int	video_streamid = 0xE0;
	    int	audio_streamid = 0xC0;
		/// <summary>
		/// Sample range handed to SetReadSampleRange by Open; MP4ToTS passes 0 and -1.
		/// </summary>
		int iStartID=0;
		int iEndID=-1;
        /// <summary>
        /// Continuity counters, reset by Open. ReadVideoData and ReadAudioData give each packet
        /// they build the next value, while ThreadConvert sets the PAT and PMT headers with 0.
        /// </summary>
        int iPatCounter=1;
	    int iPmtCounter=1;
	    int iAudioCounter=0;
	    int iVideoCounter=0;
        /// <summary>
        /// True when Open runs ThreadConvert on the caller's thread; the conversion loop then keeps
        /// going without checking the thread monitor.
        /// </summary>
        bool m_OnSyncMode = false;
        /// <summary>
        /// When false, ThreadConvert leaves the audio entry out of the PMT and never calls
        /// ReadAudioData.
        /// </summary>
        bool m_bAudioEnable = true;
        File_MP4 source_mp4 = null;
		VideoInfo_H264 vinfo = null;
        AudioInfo_AAC ainfo = null;
        /// <summary>
        /// Complete 188-byte PAT and PMT packets built at the start of ThreadConvert.
        /// </summary>
        byte[] m_PAT = null;
        byte[] m_PMT = null;
        /// <summary>
        /// Non-generic queue of 188-byte packets, or null when queueing is off. Producers and
        /// DequeueTSPacket lock its SyncRoot around Enqueue and Dequeue. Only media packets are
        /// queued; the PAT and PMT go to the file alone.
        /// </summary>
        Queue m_PacketQueue = null;
        string m_tsfilepath = "";
        public string TSFilePath {
            get { return m_tsfilepath; }
        }
        RtspThreadMonitor m_threadMonitor=null;		
        string m_sourceFilePath="";
        public string MP4SourcePath
        {
            get { return m_sourceFilePath; }
        }
        /// <summary>
        /// The source stream is used only by the remove-audio path. The target is the output for
        /// both paths and stays null when the TS path is empty at ThreadConvert, so every write
        /// there is skipped.
        /// </summary>
        FileStream m_srcstream = null;
        FileStream m_trgstream = null;

        public void SaveTsFile(string tsfile){
            m_tsfilepath = tsfile;
        }
        /// <summary>
        /// Call before Open, since packets are queued only while the queue exists; passing false
        /// drops the queue and anything still in it.
        /// </summary>
        public void SetUsePacketQueue(bool buse) {
            if (buse) m_PacketQueue = new Queue();
            else m_PacketQueue = null;
        }
        /// <summary>
        /// Returns the oldest packet, or null when the queue is disabled or empty.
        /// </summary>
        public byte[] DequeueTSPacket(){
            byte[] buffer = null;
            if(m_PacketQueue==null) return null;
            if(m_PacketQueue.Count>0){
                lock(m_PacketQueue.SyncRoot){
                    buffer = (byte[])m_PacketQueue.Dequeue();
                }
            }
            return buffer;
        }
        /// <summary>
        /// Reports the thread monitor's IsActive; false before either open method has run.
        /// </summary>
        public bool IsConverting(){
			if(m_threadMonitor==null)return false;
			if(m_threadMonitor.IsActive)return true;
            return false;
        }
        /// <summary>
        /// The target is created or truncated at TSFilePath, so SaveTsFile must come first. Returns
        /// false only when the source file is missing; the copy itself runs on a worker thread.
        /// </summary>
        public bool OpenForRemoveAudio(string tsfile) {
            if (!File.Exists(tsfile)) return false;
            m_sourceFilePath = tsfile;
            m_srcstream = new FileStream(tsfile, FileMode.Open, FileAccess.Read);
            m_trgstream = new FileStream(m_tsfilepath, FileMode.Create, FileAccess.Write);
            m_threadMonitor = new RtspThreadMonitor();
            m_threadMonitor.Create(new Thread(ThreadForRemoveAudio));
            return true;
        }
        /// <summary>
        /// Runs a whole conversion synchronously: bsync is true, so Open returns only after
        /// ThreadConvert finishes, and Close then releases the MP4 reader.
        /// </summary>
        public static void MP4ToTS(string src, string des) {
            try {
                ConvertToTS tsconvert = new ConvertToTS();
                tsconvert.SaveTsFile(des);
                tsconvert.Open(src, 0, -1, true);
                tsconvert.Close();
            }
            catch (Exception e1) {
                e1 = null;
            }
        }
        /// <summary>
        /// Reads the source 188 bytes at a time, so packets must be aligned to the start of the
        /// file. PID 0 packets pass through unchanged. Other packets are written only when
        /// TS_DePacket returns info for them.
        /// </summary>
        private void ThreadForRemoveAudio() {
            try {
                TS_DePacket tsdepack = new TS_DePacket();
                byte[] buffer = new byte[188];
                while (m_threadMonitor.IsContinue) {
                    int len = m_srcstream.Read(buffer, 0, 188);
                    if (len <= 0) break;
                    List<TsPacket> list = TsPacket.CreateFromData(buffer, 0, buffer.Length);
                    foreach (TsPacket packet in list) {
                        TS_PID_INFO info = tsdepack.AppendPacket(packet);
                        if (packet.m_PID == 0x0000) {
                            m_trgstream.Write(packet.m_data, 0, 188);
                        }
                        else {
                            if (info == null) continue;
                            if (info.PID_KIND == TS_PID_INFO.TS_PID_KIND.PMT) {
                                TS_PMT pmt = (TS_PMT)info.Table;
                                // Only the first entry with stream type 0xC0 or 0x0F is removed.
                                // The break ends the enumeration right after Remove, so the keys
                                // are not walked while the collection changes.
                                foreach (object obj in pmt.m_hash_element.Keys) {
                                    TS_PMT.TS_PMT_StreamInfo pinfo = (TS_PMT.TS_PMT_StreamInfo)pmt.m_hash_element[obj];
                                    if (pinfo.StreamType == 0xC0 || pinfo.StreamType == 0x0F) {
                                        pmt.m_hash_element.Remove(obj);
                                        // Each PMT stream entry takes 5 bytes (type, PID, ES info
                                        // length) and its descriptors, so removing one entry
                                        // shortens the section by as much.
                                        pmt.SectionLength -= 5 + pinfo.ES_info_length;
                                        break;
                                    }
                                }
                                int iaddr;
                                int i;
                                // The section is rewritten in place after the 4-byte TS header.
                                // The payload is zeroed, WriteToStream advances iaddr past what it
                                // wrote, and the rest is filled with 0xFF up to byte 188.
                                iaddr = 4;
                                for (i = iaddr; i < packet.m_data.Length; i++) {
                                    packet.m_data[i] = 0x00;
                                }
                                pmt.WriteToStream(packet.m_data, ref iaddr);
                                for (i = iaddr; i < packet.m_data.Length; i++) {
                                    packet.m_data[i] =0xFF;
                                }
                                m_trgstream.Write(packet.m_data, 0, 188);
                            }
                            else {
                                // For non-PMT packets the codec of the PID decides: audio is
                                // dropped and everything else is copied unchanged. The break
                                // leaves the loop over the packets parsed from this 188-byte read,
                                // so any later packet in that list is dropped too.
                                CodecKind codec =info.GetCodec();
                                if (Codec.IsAudio(codec)) {
                                    break;
                                }
                                m_trgstream.Write(packet.m_data, 0, 188);
                            }
                        }
                    }
                }
                // The streams are closed only after the read loop ends, and ThreadExit follows on
                // both the normal and the exception path.
                m_trgstream.Close();
                m_trgstream = null;
                m_srcstream.Close();
                m_srcstream = null;
            }
            catch (Exception) {
            }
                m_threadMonitor.ThreadExit();
        }
		/// <summary>
		/// Returns false when the file is missing or File_MP4.Open fails, leaving the parsed state
		/// null. With bsync true the whole conversion runs here before true is returned; otherwise
		/// it runs on a worker thread.
		/// </summary>
		public bool Open(string mp4file,int startid,int endid,bool bsync){
            if (!File.Exists(mp4file)) return false;
            m_sourceFilePath = mp4file;
            source_mp4 = new File_MP4();
            vinfo = new VideoInfo_H264();
            ainfo = new AudioInfo_AAC();
            if (!source_mp4.Open(mp4file,ref vinfo,ref ainfo)) {
                source_mp4 = null;
                vinfo = null;
                ainfo = null;
                return false;
            }
            // Counters restart with each conversion, so the first video and audio packets carry
            // counter 0.
            iPatCounter=1;
		    iPmtCounter=1;
		    iAudioCounter=0;
		    iVideoCounter=0;
			iStartID=startid;
			iEndID=endid;
			source_mp4.SetReadSampleRange(startid,endid);
            m_OnSyncMode = bsync;
			m_threadMonitor = new RtspThreadMonitor();
            if (m_OnSyncMode)
            {
                ThreadConvert();
            }
            else
            {
                m_threadMonitor.Create(new Thread(ThreadConvert));
            }
            return true;
        }

        public void Close()
        {
            try
            {
                if (m_threadMonitor != null)
                {
                    m_threadMonitor.Delete(true);
                    m_threadMonitor = null;
                }
                if (source_mp4 != null)
                {
                    source_mp4.Close(true);
                    source_mp4 = null;
                }
                vinfo = null;
                ainfo = null;
                if (m_srcstream != null)
                {
                    m_srcstream.Close();
                    m_srcstream = null;
                }
                if (m_PacketQueue != null)
                {
                    m_PacketQueue.Clear();
                    m_PacketQueue = null;
                }
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// Reads the next AAC sample and writes it as one PES packet split across as many TS
        /// packets as needed. Returns the sample time in milliseconds, or ulong.MaxValue when no
        /// sample is left, which stops ThreadConvert's audio loop.
        /// </summary>
        private ulong ReadAudioData(){
            int samplesize = source_mp4.GetNextAudioSamplesize();
            if (samplesize == 0) return ulong.MaxValue;
			
			// Seven bytes are reserved at the front for the ADTS header. The sample is read at
			// offset 7, and MP4_FillAdtsHeader then fills the header for the full buffer length.
			samplesize += 7;

            byte[] buffer = new byte[samplesize];
            ulong	time=0;
            source_mp4.GetNextAudioSample2(buffer,7,ref time);
			File_MP4.MP4_FillAdtsHeader(buffer,buffer.Length,ainfo.Config,0);			

			int buflen = 0;
			byte[] tsbuffer = new byte[188];
			TsPacket.Set_Init(ref tsbuffer,true,audio_pid,false,true,iAudioCounter++);	
			int iaddr=4;
			
			// Sample time is rescaled to the 90 kHz MPEG clock, then divided by 90 to give
			// milliseconds for comparison with video. Example: timescale 44100 and time 88200 give
			// 180000 ticks and 2000 ms.
			ulong cal_result = (ulong)((double)time*((double)90000/(double)ainfo.Timescale));
			time = cal_result /90;

			// A first packet holds 170 bytes of payload here: 188 minus the 4-byte header minus 14
			// bytes of PES header with PTS. A shorter sample is padded with an adaptation field so
			// that the single packet still ends exactly at byte 188.
			if(170>samplesize)
			{
				// Rewrites the header with the adaptation-field flag set and reuses the counter
				// value that the first Set_Init already took.
				TsPacket.Set_Init(ref tsbuffer,true,audio_pid, true,true,iAudioCounter-1);			
				// The extra byte subtracted is the adaptation-field length byte. The payload then
				// starts at 5 + iapaddinglen.
				int iapaddinglen = 170-samplesize-1;
				// Example: a 120-byte sample (ADTS header included) gives iapaddinglen 49. The PES
				// header then starts at byte 54 and the payload at 68, and 120 bytes fill exactly
				// to 188.
				TsPacket.Set_AdaptationField(ref tsbuffer, 4, iapaddinglen);				
				iaddr = 5+iapaddinglen;
			}
			// The PTS is the 90 kHz time shifted by 3000 ticks, and 0 is passed for the second
			// timestamp. samplesize, which includes the ADTS header, sets the PES length.
			PES_Packet.SetPESHeader(ref tsbuffer,ref iaddr,audio_streamid,samplesize, cal_result+3000, 0);
			
			// Copies what fits after the PES header. For a short sample that is the whole buffer;
			// for 170 bytes or more it is 170 bytes, and the loop below sends the rest.
			int rest = 188-iaddr;
			try{
				Buffer.BlockCopy(buffer,buflen,tsbuffer,iaddr,rest);
				buflen +=rest;
			}catch(Exception){
				int aaa=0;aaa++;
			}
            if (m_PacketQueue!=null){
                lock(m_PacketQueue.SyncRoot){
                    m_PacketQueue.Enqueue(tsbuffer);
                }           
            }
            if(m_trgstream!=null){
                m_trgstream.Write(tsbuffer,0,tsbuffer.Length);
            }
			// Continuation packets carry up to 184 bytes after the 4-byte header. A shorter final
			// chunk of n bytes gets an adaptation field of 184 - n - 1 stuffing bytes plus its
			// length byte, so the chunk ends at byte 188. Example: 100 remaining bytes give
			// paddinglen 83 and a payload at bytes 88 to 187.
			while(buflen < buffer.Length)
			{
				tsbuffer = new byte[188];
				int rest2 = buffer.Length - buflen;
				int wanttowrite2=0;
				if(rest2 > 184)
				{
					wanttowrite2 = 184;
				}
				else
				{
					wanttowrite2 = rest2;
				}
				
				if(wanttowrite2 < 184)
				{
					int paddinglen = 184-wanttowrite2-1;
					TsPacket.Set_Init(ref tsbuffer, false, audio_pid, true, true, iAudioCounter++);
					TsPacket.Set_AdaptationField(ref tsbuffer, 4,paddinglen );			
					Buffer.BlockCopy(buffer, buflen, tsbuffer, paddinglen+5, wanttowrite2);
				}
				else
				{
					TsPacket.Set_Init(ref tsbuffer, false, audio_pid, false, true, iAudioCounter++);
					Buffer.BlockCopy(buffer, buflen, tsbuffer, 4, wanttowrite2);
				}

                if (m_PacketQueue != null) {                  
                    lock(m_PacketQueue.SyncRoot){               
                        m_PacketQueue.Enqueue(tsbuffer);
                    }
                }
				buflen += wanttowrite2;
                if(m_trgstream!=null){
                    m_trgstream.Write(tsbuffer,0,tsbuffer.Length);
                }                
				tsbuffer= null;
            }
            buffer = null;
            return time;
        }

        /// <summary>
        /// Reads the next H.264 sample into a buffer laid out as 6 prefix bytes, then 8 + SPS + PPS
        /// header bytes, then the sample, and sends it as one PES packet. time comes back in
        /// milliseconds. A false return means no video sample is left, which ends ThreadConvert.
        /// </summary>
        private bool ReadVideoData(ref ulong time)
        {
            ulong decodetime = 0;
            ulong comptime = 0;
            bool first = false;
            int samplesize = source_mp4.GetNextVideoSamplesize();
            if (samplesize == 0) return false;
            int headersize = 8 + vinfo.SeqParam.Length + vinfo.PicParam.Length;
            int startaddr = 6;
            int tempaddr =0;
            byte[] buffer = new byte[samplesize + headersize+startaddr];
            // From here samplesize is the whole buffer length, not the MP4 sample size.
            samplesize = buffer.Length;
            source_mp4.GetNextVideoSample2(buffer, (headersize + startaddr), ref time, ref decodetime, ref comptime, ref first);
            int len = 0;
            // When first is set the whole buffer is sent: a 6-byte unit behind a 00 00 00 01 start
            // code, then SPS and PPS each behind a start code, then the sample. Otherwise only a
            // 6-byte start-code unit is placed right before the sample at offset headersize, and
            // len is the buffer length minus headersize.
            if (first)
            {
                buffer[0] = 0;
                buffer[1] = 0;
                buffer[2] = 0;
                buffer[3] = 0x01;
                buffer[4] = 0x09;
                buffer[5] = 0x10;
                tempaddr = startaddr;
                buffer[tempaddr] = 0;
                buffer[tempaddr + 1] = 0;
                buffer[tempaddr + 2] = 0;
                buffer[tempaddr + 3] = 1;
                Buffer.BlockCopy(vinfo.SeqParam, 0, buffer, 4 + tempaddr, vinfo.SeqParam.Length);

                buffer[vinfo.SeqParam.Length + 4 + tempaddr] = 0;
                buffer[vinfo.SeqParam.Length + 5 + tempaddr] = 0;
                buffer[vinfo.SeqParam.Length + 6 + tempaddr] = 0;
                buffer[vinfo.SeqParam.Length + 7 + tempaddr] = 1;
                Buffer.BlockCopy(vinfo.PicParam, 0, buffer, vinfo.SeqParam.Length + 8 + tempaddr, vinfo.PicParam.Length);
                len = buffer.Length;
                tempaddr = 0;
            }
            else
            {
                tempaddr = 8 + vinfo.SeqParam.Length + vinfo.PicParam.Length;
                buffer[tempaddr] = 0;
                buffer[tempaddr + 1] = 0;
                buffer[tempaddr + 2] = 0;
                buffer[tempaddr + 3] = 1;
                buffer[tempaddr + 4] = 0x09;
                buffer[tempaddr + 5] = 0x30;
                // Example: with SPS of 20 bytes, PPS of 4 and a 1000-byte sample, headersize is 32
                // and the buffer is 1038 bytes; a later sample is sent from offset 32 with len
                // 1006.
                len = samplesize - headersize;
            }
            // Receives the offset where the MP4 sample data begins, headersize + startaddr, so the
            // prefix bytes written above lie before it.
            Decoder_H264.ChangeSizeTo00000001(ref buffer, buffer.Length, headersize + startaddr);

            byte[] tsbuffer = new byte[188];
            // Each video PES starts with a packet whose adaptation field carries a PCR taken from
            // the decode time; the PMT names video_pid as the PCR PID.
            TsPacket.Set_Init(ref tsbuffer, true, video_pid, true, true, iVideoCounter++);
                int iaddr = 4;
                // vtime is the decode time and vctime the decode time plus comptime, both rescaled
                // to 90 kHz. Both go into the PES header shifted by 3000 ticks, the same offset as
                // audio. time is then cut to milliseconds for ThreadConvert's comparison.
                ulong vtime = (ulong)((double)time * ((double)90000 / (double)vinfo.VideoTimescale));
                ulong vctime = (ulong)((double)(time + comptime) * ((double)90000 / (double)vinfo.VideoTimescale));
                TsPacket.Set_AdaptationFieldForPCR(ref tsbuffer, ref iaddr, vtime);

                time = vtime / 90;

                PES_Packet.SetPESHeader(ref tsbuffer, ref iaddr, video_streamid,len , vctime + 3000, vtime + 3000);
            //-------------------------------------------
            int writecount = tsbuffer.Length - iaddr;
            if (writecount > len) writecount = len;

            try
            {
                Buffer.BlockCopy(buffer, tempaddr, tsbuffer, iaddr, writecount);
                tempaddr += writecount;
            }
            catch (Exception)
            {
            }
            if (m_PacketQueue != null)
            {
                lock (m_PacketQueue.SyncRoot)
                {
                    m_PacketQueue.Enqueue(tsbuffer);
                }
            }
            if (m_trgstream != null)
            {
                m_trgstream.Write(tsbuffer, 0, tsbuffer.Length);
            }
            // The remaining bytes use the same 184-byte chunking and final-chunk padding as
            // ReadAudioData.
            while (tempaddr < buffer.Length)
            {
                tsbuffer = new byte[188];

                int rest = buffer.Length - tempaddr;
                int wanttowrite=0;
                if (rest > (184))
                {
                    wanttowrite = 184;
                }
                else
                {
                    wanttowrite = rest;
                }

                if (wanttowrite < (184))
                {
                    int paddinglen = 184 - wanttowrite-1;
                    TsPacket.Set_Init(ref tsbuffer, false, video_pid, true, true, iVideoCounter++);
                    TsPacket.Set_AdaptationField(ref tsbuffer, 4, paddinglen);
                    Buffer.BlockCopy(buffer, tempaddr, tsbuffer, 5 + paddinglen, wanttowrite);
                }
                else
                {
                    TsPacket.Set_Init(ref tsbuffer, false, video_pid, false, true, iVideoCounter++);
                    Buffer.BlockCopy(buffer, tempaddr, tsbuffer, 4, wanttowrite);
                }

                tempaddr += wanttowrite;
                if (m_PacketQueue != null)
                {
                    lock (m_PacketQueue.SyncRoot)
                    {
                        m_PacketQueue.Enqueue(tsbuffer);
                    }
                }
                if (m_trgstream != null)
                {
                    m_trgstream.Write(tsbuffer, 0, tsbuffer.Length);
                }
                tsbuffer = null;
            }
            buffer = null;
            return true;
        }

        /// <summary>
        /// Builds the PAT and PMT and writes them to the target. It then loops, writing one video
        /// sample per pass followed by audio samples until an audio time reaches or passes that
        /// video time. The loop ends when video runs out or, on a worker thread, when the monitor
        /// stops it.
        /// </summary>
        private void ThreadConvert()
        {
            try
            {
                if (m_tsfilepath.Length > 0)
                {
                    m_trgstream = new FileStream(m_tsfilepath, FileMode.Create, FileAccess.Write);
                }
                byte[] buffer = new byte[188];
                for (int i = 0; i < buffer.Length; i++) buffer[i] = 0;


                TS_PAT pat = new TS_PAT();

                pat.TableID = 0x00;
                pat.SectionSyntaxIndicator = true;
                pat.TS_id = 0x16DD;
                pat.CurrentNextIndicator = true;
                pat.reserved0 = 0x03;
                pat.reserved1 = 0x03;
                pat.Zero = false;
                pat.VersionNumber = 4;
                pat.SectionNumber = 0x00;
                pat.LastSectionNumber = 0x00;
                // 13 bytes after the length field: 5 of fixed fields, 4 for the single program
                // entry and 4 for the CRC.
                pat.SectionLength = 13;
                pat.m_hash.Add(1, pmt_pid);
                int addr = 4;
                pat.WriteStream(buffer, ref addr);

                // The unused payload after the section is stuffed with 0xFF. The 4-byte header is
                // then set for PID 0, payload only, counter 0.
                for (int i = addr; i < buffer.Length; i++)
                {
                    buffer[i] = 0xff;
                }
                m_PAT = buffer;
                TsPacket.Set_SyncByte(ref m_PAT);
                TsPacket.Set_PayloadStartIndicator(ref m_PAT,true);
                TsPacket.Set_PID(ref m_PAT,0);
                TsPacket.Set_AdaptationField(ref m_PAT,false,true);
                TsPacket.Set_ContinuityCounter(ref m_PAT,0);

                buffer = new byte[188];
                for (int i = 0; i < buffer.Length; i++) buffer[i] = 0;
                TS_PMT pmt = new TS_PMT();

                pmt.TableID = 0x02;
                pmt.SectionSyntaxIndicator = true;
                pmt.Zero = false;
                pmt.reserved0 = 0x03;
                pmt.ProgramNumber = 1;
                pmt.VersionNumber = 8;
                // 23 bytes assumes two 5-byte stream entries: 9 bytes of fixed fields, 10 of
                // entries and 4 of CRC. Each stream left out below subtracts 5, so a video-only
                // PMT has 18.
                pmt.SectionLength = 23;
                pmt.reserved1 = 0x03;
                pmt.CurrentNextIndicator = true;
                pmt.SectionNumber = 0x00;
                pmt.LastSectionNumber = 0x00;
                // The PCR PID is video_pid even when no video entry is added.
                pmt.PCR_pid = video_pid;
                pmt.reserved2 = 0x07;
                pmt.reserved3 = 0x0F;
                pmt.ProgramInfoLength = 0;
                

                // A zero timescale is treated as no such track in the MP4.
                if (vinfo.VideoTimescale != 0)
                {
                    TS_PMT.TS_PMT_StreamInfo streaminfo;
                    streaminfo = new TS_PMT.TS_PMT_StreamInfo();
                    streaminfo.StreamType = 0x1B; //H264
                    streaminfo.Element_PID = video_pid;
                    streaminfo.ES_info_length = 0;
                    pmt.m_hash_element.Add(streaminfo.Element_PID,streaminfo);

                }
                else
                {
                    pmt.SectionLength -= 5;
                }
                if (m_bAudioEnable&&ainfo.Timescale != 0)
                {
                    TS_PMT.TS_PMT_StreamInfo streaminfo;
                    streaminfo = new TS_PMT.TS_PMT_StreamInfo();
                    // Audio is listed with stream type 0x0F, which marks ADTS AAC in MPEG-2
                    // systems, matching the ADTS headers that ReadAudioData writes.
                    streaminfo.StreamType = 0x0F;
                    streaminfo.Element_PID = audio_pid;
                    streaminfo.ES_info_length = 0;
                    pmt.m_hash_element.Add(streaminfo.Element_PID,streaminfo);
                }
                else
                {
                    pmt.SectionLength -= 5;
                }
                
                addr = 4; // tsheader is 4
                pmt.WriteToStream(buffer, ref addr);


                for (int i = addr; i < buffer.Length; i++)
                {
                    buffer[i] = 0xff;
                }
                m_PMT = buffer;

                TsPacket.Set_SyncByte(ref m_PMT);
                TsPacket.Set_PayloadStartIndicator(ref m_PMT,true);
                TsPacket.Set_PID(ref m_PMT,pmt_pid);
                TsPacket.Set_AdaptationField(ref m_PMT,false,true);
                TsPacket.Set_ContinuityCounter(ref m_PMT,0);
                //-------------------------------------------------------
                if(m_trgstream!=null){
                    m_trgstream.Write(m_PAT,0,m_PAT.Length);
                    m_trgstream.Write(m_PMT,0,m_PMT.Length);                
                }
                //-------------------------------------------------------

                ulong videoSampleTime = 0;
                // In sync mode the loop ignores the monitor, so only running out of video ends it.
                while(m_threadMonitor.IsContinue || m_OnSyncMode)
                {
                    videoSampleTime = 0;

			        if(!ReadVideoData(ref videoSampleTime))
			        {
				        break;
			        }
			        // Audio catches up with video: each ReadAudioData call writes one sample, and
			        // the loop stops at the first sample whose time is at or after the video time.
			        // ulong.MaxValue from an exhausted audio track also stops it. Example: with
			        // video at 1000 ms and audio frames about 23 ms apart, audio is written until
			        // a frame at 1000 ms or later.
			        while(m_bAudioEnable && ainfo.Timescale != 0)
			        {
                        ulong audioSampleTime = ReadAudioData();
				        if(videoSampleTime <= audioSampleTime)
				        {
					        break;
				        }
			        }
		        }
                if (m_trgstream != null) m_trgstream.Close();
            }
            catch (Exception)
            {
            }
            m_threadMonitor.ThreadExit();
		}

    }
}
