/*
 * Reassembles RTP packets into whole media units, one per RTP timestamp: H.264 NAL units with
 * start codes, or AAC and MP4V frames. AddNalUnitFromPacket extends the sequence number and
 * appends the payload to the unit for its timestamp. It pushes the lowest-sequence pending unit
 * through FirstTmpBufferToCompleteBuffer when more than three timestamps are pending or, if
 * enabled, on a marker packet. Moved units join a completion list with non-decreasing play times,
 * can be written to an MP4 file and to numbered per-unit files, and are pulled by
 * GetMustPlayNalUnit. InitTimeLine must run first, since its SDP and clock rate are read
 * throughout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SolsaFen;
namespace IxvoTor
{
    public class RtpTimeLine : StreamObject
    {


        SortedList m_timelineForSorted = new SortedList();  //시간별로 patch 데이터
        /// <summary>
        /// Holds the same units as the time index, keyed by the extended sequence of the packet
        /// that created each one, so index 0 is the lowest-sequence unit and is the one moved out
        /// next.
        /// </summary>
        SortedList m_seqline = new SortedList();        //시퀀스별로 patch 데이터
        CodecKind m_codec = CodecKind.Unknown;
        ArrayList m_CompleteNalUnitList = new ArrayList(); //재생이 준비되어 있는 Nalunit List(재생순서별로 정렬되어 있음..)
        /// <summary>
        /// Counts only units that were complete when moved; FPS divides it by PlayDuration.
        /// </summary>
        public long m_CompletNalUnitCount = 0;


        int m_iTempBufferMaxLength = 3; //임시버퍼 최대 개수(임시버퍼내의 패킷을 완성버퍼로 옮기는 기준, 재생에 까다로운 특징때문에 여유를 두어 복제영상의 출력을 유지함)

        /// <summary>
        /// When false, a marker packet no longer finalizes its unit in AddNalUnitFromPacket, so
        /// units are finalized only when they are moved out.
        /// </summary>
        public void SetCheckPacketMarker(bool b)
        {
            m_bCheckPacketMarker = b;
        }

        /// <summary>
        /// Makes every marker packet also move the lowest-sequence pending unit out, in addition to
        /// the size-based moves.
        /// </summary>
        public void SetCompleteWhenMarkerPacket()
        {
            m_bMoveCompleteBufferWhenMarkerPacket = true;
        }

        bool m_bMoveCompleteBufferWhenMarkerPacket = false;

        /// <summary>
        /// Lowest and highest RTP timestamps seen, with zero meaning unset; m_StartTime is the
        /// origin of each unit's play time.
        /// </summary>
        public uint m_StartTime = 0;
        public uint m_EndTime = 0;

        uint m_LastPlayBufferTimeStamp = 0;//임시버퍼내에 패킷을 복제버퍼로 옮긴 마지막 시간


        //mp4파일로 저장하기 위해.
        byte[] spliterdata = new byte[] { 0x00, 0x00, 0x00, 0x01 };
        /// <summary>
        /// A non-empty path enables MP4 writing; the file itself is created lazily on the first
        /// completed unit.
        /// </summary>
        string m_savefilepath = "";
        File_MP4 m_mp4file = null;

        SDP m_sdp = null;

        double m_PlayDurationOnClockRate = 0;//재생된 CLOCKRATE

        /// <summary>
        /// Ticks per second of RTP timestamps; stays 90000 until InitTimeLine reads the SDP clock
        /// rate.
        /// </summary>
        double m_ClockRate = 90000;

        /// <summary>
        /// Sequence unwrap state: m_SeqOffset grows by 65536 per wrap, m_LastLongSeq is the highest
        /// extended sequence seen and m_LastSeq is its raw 16-bit value.
        /// </summary>
        ulong m_SeqOffset = 0;
        ulong m_LastLongSeq = 0;
        uint m_LastSeq = 0;
        uint m_SeqCycleCount = 0;

        public uint LastSeqence
        {
            get { return m_LastSeq; }
        }
        public uint SeqCycleCount
        { get { return m_SeqCycleCount; } }

        /// <summary>
        /// Completed units per second of accumulated duration, e.g. 300 units over 900000 ticks at
        /// 90000 Hz gives 300 / 10 = 30.
        /// </summary>
        public double FPS
        {
            get
            {
                if (m_CompletNalUnitCount == 0)
                {
                    return 0;
                }
                else
                    return m_CompletNalUnitCount / PlayDuration;
            }
        }
        /// <summary>
        /// When set, every moved unit's data is also written to its own file in m_pathByTGCAP,
        /// numbered by m_iFileCountByTGCAP.
        /// </summary>
        bool m_bPlayByTGCAP = true;
        string m_pathByTGCAP = "";
        uint m_iFileCountByTGCAP = 0;


        /// <summary>
        /// Number of distinct timestamps still pending in the temporary buffer.
        /// </summary>
        public int BufferCount
        {
            get { return m_timelineForSorted.Count; }
        }
        public int TimeScale
        {
            get { return (int)m_ClockRate; }
        }
        /// <summary>
        /// Read from the SDP's video section, so it needs a video SDP passed to InitTimeLine.
        /// </summary>
        public int Width
        {
            get { return m_sdp.m_video.m_framesize.width; }
        }
        public int Height
        {
            get { return m_sdp.m_video.m_framesize.height; }
        }
        /// <summary>
        /// Sum of the moved units' durations, converted from clock ticks to seconds.
        /// </summary>
        public double PlayDuration
        {
            get
            {
                return m_PlayDurationOnClockRate / m_ClockRate;
            }
        }
        bool m_bCheckPacketMarker = true;
        public bool m_bForAnnounceRecord = false;

        public long m_completepayloadlength = 0L;
        /// <summary>
        /// Picks the clock rate from the SDP's video or audio section according to the codec. When
        /// bPacketSaveMultiFile is set, it creates a directory named after clientguid under the
        /// current directory for the per-unit files. It clears no buffers; Clear does that.
        /// </summary>
        public void InitTimeLine(SDP sdp, Guid clientguid, bool bPacketSaveMultiFile, CodecKind codec)
        {
            m_sdp = sdp;

            if (Codec.IsVideo(codec))
			{
				m_ClockRate = m_sdp.m_video.m_rtpmatp.clockrate;
			}
			else
			{
				m_ClockRate = m_sdp.m_audio.m_rtpmatp.clockrate;
			}

            m_CompletNalUnitCount = 0;

            m_codec = codec;
            m_bPlayByTGCAP = bPacketSaveMultiFile;

            if (m_bPlayByTGCAP)
            {
                m_pathByTGCAP = string.Format("{0}\\{1}", System.Environment.CurrentDirectory, clientguid.ToString());
                System.IO.Directory.CreateDirectory(m_pathByTGCAP);
            }
        }

       
        /// <summary>
        /// 실시간으로 전송된 RTP패킷이 들어오면 이를 분석해 재생하기 직전 상태인 nalunit으로 만들어 LIST의 끝에 추가한다.
        /// </summary>
        /// <param name="packet">실시간 틀어지는 part nalunit을 가지고 있는 패킷</param>
        /// <returns></returns>
        public MediaUnit AddNalUnitFromPacket(RtpPacket packet)
        {
            MediaUnit nalunit = null;
            try
            {
                // Extends the 16-bit sequence number with the wrap offset so ordering holds past
                // 65535. A drop of 10000 or more below the highest value seen counts as a wrap,
                // e.g. highest 65530 and new 5 makes the offset 65536 and the extended value
                // 65541.
                packet.m_LongSequence = m_SeqOffset + (ulong)packet.m_head.m_sequencenumber;
                if (m_LastLongSeq > packet.m_LongSequence && m_LastLongSeq - packet.m_LongSequence >= 10000)
                {
                    m_SeqOffset += 0x10000; //sequence가 초과하면 +65536
                    packet.m_LongSequence = m_SeqOffset + (ulong)packet.m_head.m_sequencenumber;
                    m_SeqCycleCount++;
                }
                // A late packet from before the last wrap, 10000 or more above the highest seen,
                // belongs to the previous cycle, e.g. 65534 after 65536 + 3 is 65534.
                else if (m_SeqOffset > 0 && packet.m_LongSequence > m_LastLongSeq && packet.m_LongSequence - m_LastLongSeq >= 10000)
                    packet.m_LongSequence -= 0x10000;
                // Only a newer packet advances the highest-seen mark; reordered or late packets
                // leave it unchanged.
                if (packet.m_LongSequence > m_LastLongSeq)
                {
                    m_LastLongSeq = packet.m_LongSequence;
                    m_LastSeq = packet.m_head.m_sequencenumber;
                }

                // 이미 재생 버퍼로 옮긴 시간보다 이전의 패킷은 버린다.
                if (packet.m_head.m_timestamp < m_LastPlayBufferTimeStamp) return null;


                int offset = 0;
                byte[] data = packet.m_packetstream;
                offset = packet.m_iStartPosOfMediaData;
                int stepBy = packet.PayloadLength;

                if (m_StartTime == 0 || m_StartTime > packet.m_head.m_timestamp)
                    m_StartTime = packet.m_head.m_timestamp;

                if (m_EndTime == 0 || m_EndTime < packet.m_head.m_timestamp)
                    m_EndTime = packet.m_head.m_timestamp;

                // Scales by 1000 so the several chunks one packet adds get consecutive indices
                // below the next packet's range, e.g. packet 7 adds at 7000 and 7001 and packet 8
                // starts at 8000.
                ulong seqidx = packet.m_LongSequence * 1000;




                // AAC and MP4V payloads are appended raw to the unit for their timestamp. The
                // first packet of a timestamp creates the unit, registers it in both indexes and
                // sets the neighbouring durations.
                if (packet.CodecKind == CodecKind.AAC || packet.CodecKind == CodecKind.MP4V)
                {
                    nalunit = null;
                    if (m_timelineForSorted.ContainsKey(packet.m_head.m_timestamp))
                    {
                        nalunit = (MediaUnit)m_timelineForSorted[packet.m_head.m_timestamp];
                    }
                    else
                    {
                        nalunit = new MediaUnit();

                        nalunit.m_longSeq = packet.m_LongSequence;


                        m_timelineForSorted.Add(packet.m_head.m_timestamp, nalunit);
                        m_seqline.Add(packet.m_LongSequence, nalunit);
                        nalunit.BeginAddData(packet.m_head.m_timestamp, m_StartTime, m_ClockRate);

                        SetSampleDuration(nalunit);

                        nalunit.m_codec = packet.CodecKind;
                    }
                    nalunit.AddData(data, offset, stepBy, seqidx++);

                }
                else if (packet.CodecKind == CodecKind.H264)
                {
                    //1. 패킷을 넣을 nalunit을 시간으로 판단해서 찾아 옴.

                    RtpPacekt_H264 pack = (RtpPacekt_H264)packet;


                    H264NalUnit nu = null;
                    // Single NAL unit packet: types below STAP_A carry one whole NAL unit
                    // including its header, so only a start code is put in front.
                    if (pack.m_Type_nal_unit_type < H264NalType.STAP_A)
                    {
                        nu = null;
                        if (m_timelineForSorted.ContainsKey(packet.m_head.m_timestamp))
                        {
                            nu = (H264NalUnit)m_timelineForSorted[packet.m_head.m_timestamp];
                        }
                        else
                        {
                            nu = new H264NalUnit();
                            nu.m_longSeq = packet.m_LongSequence;


                            m_timelineForSorted.Add(packet.m_head.m_timestamp, nu);
                            m_seqline.Add(packet.m_LongSequence, nu);
                            nu.BeginAddData(packet.m_head.m_timestamp, m_StartTime, m_ClockRate);

                            SetSampleDuration(nu);

                            nu.m_codec = packet.CodecKind;

                        }
                        nu.AddData(spliterdata, 0, spliterdata.Length, seqidx++);
                        nu.AddData(data, offset, stepBy, seqidx++);

                    }
                    else if (pack.m_Type_nal_unit_type == H264NalType.STAP_A)
                    {
                        nu = null;
                        if (m_timelineForSorted.ContainsKey(packet.m_head.m_timestamp))
                        {
                            nu = (H264NalUnit)m_timelineForSorted[packet.m_head.m_timestamp];
                        }
                        else
                        {
                            nu = new H264NalUnit();
                            nu.m_longSeq = packet.m_LongSequence;


                            m_timelineForSorted.Add(packet.m_head.m_timestamp, nu);
                            m_seqline.Add(packet.m_LongSequence, nu);
                            nu.BeginAddData(packet.m_head.m_timestamp, m_StartTime, m_ClockRate);

                            SetSampleDuration(nu);

                            nu.m_codec = packet.CodecKind;

                        }


                        // Skips the one-byte STAP-A header. Each aggregated unit follows as a
                        // two-byte big-endian size and the unit itself, e.g. bytes 00 0A mean a
                        // 10-byte unit. The end is clamped to the buffer, and a size that runs
                        // past it ends the loop.
                        int stappos = offset + 1;
                        int stapend = offset + stepBy;
                        if (stapend > data.Length) stapend = data.Length;
                        while (stappos + 2 < stapend)
                        {
                            int nalUnitSize = (data[stappos]) << 8 | (data[stappos + 1]);
                            if (stappos + 2 + nalUnitSize > stapend)
                                break;
                            byte nalUnitType_ff = (byte)(data[stappos + 2] & 0x1f);

                            // SEI, SPS and PPS units are dropped here; the MP4 output takes SPS
                            // and PPS from the SDP instead.
                            if (nalUnitType_ff != (Byte)H264NalType.H264_NAL_TYPE_SEI
                                && nalUnitType_ff != (Byte)H264NalType.H264_NAL_TYPE_SEQ_PARAM
                                && nalUnitType_ff != (Byte)H264NalType.H264_NAL_TYPE_PIC_PARAM)
                            {
                                nu.AddData(spliterdata, 0, spliterdata.Length, seqidx++);
                                nu.AddData(data, stappos + 2, nalUnitSize, seqidx++);
                            }
                            stappos = stappos + 2 + nalUnitSize;               //다음 nal unit size필드 가리킴
                        }
                    }
                    else if (pack.m_Type_nal_unit_type == H264NalType.FU_A)
                    {
                        nu = null;
                        if (m_timelineForSorted.ContainsKey(packet.m_head.m_timestamp))
                        {
                            nu = (H264NalUnit)m_timelineForSorted[packet.m_head.m_timestamp];
                        }
                        else
                        {
                            nu = new H264NalUnit();
                            nu.m_longSeq = packet.m_LongSequence;


                            m_timelineForSorted.Add(packet.m_head.m_timestamp, nu);
                            m_seqline.Add(packet.m_LongSequence, nu);
                            nu.BeginAddData(packet.m_head.m_timestamp, m_StartTime, m_ClockRate);

                            SetSampleDuration(nu);

                            nu.m_codec = packet.CodecKind;

                        }

                        // The FU-A payload starts with the FU indicator and the FU header, so
                        // offset + 2 skips both.
                        RtpPacekt_H264_FU_A fu = (RtpPacekt_H264_FU_A)pack;
                        if (fu.m_bFragmentStart)
                        {
                            nu.AddData(spliterdata, 0, spliterdata.Length, seqidx++);
                            // The start fragment rebuilds the original NAL header from the
                            // indicator's F and NRI bits and the fragment's type, e.g. F 0, NRI 3
                            // and type 5 give 0x65. Later fragments append their data only.
                            byte fuheader = (byte)(pack.m_F_forbidden_zero_bit << 7 | pack.m_NRI_nal_ref_idc << 5 | (byte)fu.m_FragmentNaltype);
                            nu.AddData(fuheader, data, offset + 2, stepBy - 2, seqidx++);
                        }
                        else
                            nu.AddData(data, offset + 2, stepBy - 2, seqidx++);

                    }

                    nalunit = nu;
                    nalunit.m_codec = packet.CodecKind;
                }



                //마지막 패킷인 경우에만 move로 진행해야 하는데, nal unit이 complete되지 않은 problem때문에, 마지막 패킷만 점검한다.

                if (packet.m_head.m_marker == 1 && m_bCheckPacketMarker && nalunit != null)
                {
                    // A marker packet finalizes the unit for its timestamp with the SDP before
                    // that unit is moved out.
                    nalunit.EndAddData(m_sdp);
                }

                if (m_bMoveCompleteBufferWhenMarkerPacket)
                {
                    if (packet.m_head.m_marker == 1)
                    {
                        FirstTmpBufferToCompleteBuffer();
                    }

                }


                // Keeps at most m_iTempBufferMaxLength timestamps pending. A fourth distinct
                // timestamp pushes out the lowest-sequence unit, which leaves time for reordered
                // packets of the newer ones.
                while (m_timelineForSorted.Count > m_iTempBufferMaxLength)
                {
                    FirstTmpBufferToCompleteBuffer();
                }

            }
            catch (Exception ex)
            {
                // On any failure the unit at this packet's timestamp is dropped from the time
                // index and null is returned.
                if (m_timelineForSorted.ContainsKey(packet.m_head.m_timestamp))
                {
                    m_timelineForSorted.Remove(packet.m_head.m_timestamp);
                }

                nalunit = null;
            }

            return nalunit;
        }


        /// <summary>
        /// Dequeues the head unit only when its play time in milliseconds has been reached. For
        /// example, a head at 33.3 with playtime 40 is returned and removed, while with playtime 20
        /// null is returned and the head stays.
        /// </summary>
        public MediaUnit GetMustPlayNalUnit(double playtime)
        {
            if (m_CompleteNalUnitList.Count == 0) return null;

            MediaUnit nu = null;
            nu = (MediaUnit)m_CompleteNalUnitList[0];

            if (nu.m_playtime <= playtime)
            {

                m_CompleteNalUnitList.RemoveAt(0);
                return nu;
            }
            else
                return null;

        }

        /// <summary>
        /// Peeks without removing; the cast assumes an H.264 stream.
        /// </summary>
        public H264NalUnit GetFirstPlayNalUnit()
        {
            if (m_CompleteNalUnitList.Count == 0) return null;

            return ((H264NalUnit)m_CompleteNalUnitList[0]);
        }

        /// <summary>
        /// Returns null for an empty list or an index past the end, and removes nothing.
        /// </summary>
        public MediaUnit GetUnitByIndex(int index)
        {
            if (m_CompleteNalUnitList.Count == 0) return null;

            if (index >= m_CompleteNalUnitList.Count) return null;

            return (MediaUnit)m_CompleteNalUnitList[index];

        }

        public void RemoveUnitByIndex(int index)
        {
            if (m_CompleteNalUnitList.Count > index)
                m_CompleteNalUnitList.RemoveAt(index);
        }
        /// <summary>
        /// Moves the unit with the lowest extended sequence out of both pending indexes, finalizing
        /// it first if it is not yet complete.
        /// </summary>
        void FirstTmpBufferToCompleteBuffer()
        {
            MediaUnit movedunit = (MediaUnit)m_seqline.GetByIndex(0);

            if (!movedunit.IsComplete())
                movedunit.EndAddData(m_sdp);


            // Play time in milliseconds from the stream start, e.g. timestamp 93000 with start
            // 90000 at 90000 Hz gives 33.33.
            movedunit.m_playtime = ((double)movedunit.m_time - (double)m_StartTime) / m_ClockRate * 1000.0;

            if (movedunit.IsComplete())
            {
                lock (m_CompleteNalUnitList.SyncRoot)
                {


                    // Units stay in arrival order, but play times are swapped backward so they
                    // stay non-decreasing along the list. For example, tail times 0 and 66.6 with
                    // a new unit at 33.3 become 0, 33.3, 66.6, and the new unit takes 66.6.
                    for (int i = m_CompleteNalUnitList.Count - 1; i >= 0L; i--)
                    {
                        MediaUnit targetNalUnit = (MediaUnit)m_CompleteNalUnitList[i];
                        if (targetNalUnit.m_playtime >= movedunit.m_playtime)
                        {

                            double tmptime = targetNalUnit.m_playtime;
                            targetNalUnit.m_playtime = movedunit.m_playtime;
                            movedunit.m_playtime = tmptime;
                        }
                        else
                            break;


                    }

                    m_CompleteNalUnitList.Add(movedunit);


                    m_CompletNalUnitCount++;
                    m_completepayloadlength += movedunit.m_data.Length;
                }
            }

            // Incomplete units are not listed but still count toward duration and the drop
            // threshold, and they still leave both indexes.
            m_PlayDurationOnClockRate += movedunit.m_duration;
            // AddNalUnitFromPacket discards later packets whose timestamp is earlier than this
            // one.
            m_LastPlayBufferTimeStamp = movedunit.m_time;

            m_timelineForSorted.Remove(movedunit.m_time);
            m_seqline.RemoveAt(0);


            //MP4생성
            if (m_savefilepath.Length > 0 && movedunit.IsComplete())
            {
                //width height는 video일때만 받는다.

                if (m_mp4file != null && !m_mp4file.IsOpen && !m_mp4file.IsClose)
                {
                    // The file is created on the first completed unit, and decoder configuration
                    // is written ahead of any sample: SPS and PPS for H.264, config for MP4V, also
                    // to per-unit files when those are on. Audio-only streams use this stream's
                    // clock rate. A file that reports IsClose is never recreated.
                    if (m_sdp.m_video != null)
                    {

                        // These defaults apply only when the SDP lacks a section; the video one is
                        // always replaced because this branch requires video.
                        int videoclock = 9000;
                        uint audioclock = 44100;

                        if (m_sdp.m_video != null)
                        {
                            videoclock = m_sdp.m_video.m_rtpmatp.clockrate;
                        }
                        if (m_sdp.m_audio != null)
                        {
                            audioclock = (uint)m_sdp.m_audio.m_rtpmatp.clockrate;
                        }
                        m_mp4file.Create(m_savefilepath, (uint)m_sdp.m_video.m_framesize.width,
                            (uint)m_sdp.m_video.m_framesize.height, 0,
                            (uint)videoclock, 0, (uint)audioclock, 0);

                        //SPS, PPS, CONFIG
                        if (m_sdp.m_video.m_rtpmatp.codec == CodecKind.H264)
                        {
                            m_mp4file.WriteVideoSample(m_sdp.m_video.m_fmtp.SPS, 0, m_sdp.m_video.m_fmtp.SPS.Length, false, -1, m_sdp.m_video.m_rtpmatp.codec);
                            m_mp4file.WriteVideoSample(m_sdp.m_video.m_fmtp.PPS, 0, m_sdp.m_video.m_fmtp.PPS.Length, false, -1, m_sdp.m_video.m_rtpmatp.codec);

                            if (m_bPlayByTGCAP)
                            {
                                PlayByTGCAP(m_sdp.m_video.m_fmtp.SPS, m_sdp.m_video.m_fmtp.SPS.Length, false);
                                PlayByTGCAP(m_sdp.m_video.m_fmtp.PPS, m_sdp.m_video.m_fmtp.PPS.Length, false);
                            }

                        }

                        if (m_sdp.m_video.m_rtpmatp.codec == CodecKind.MP4V)
                        {
                            if (m_sdp.m_video.m_fmtp.config != null)
                            {
                                m_mp4file.WriteVideoSample(m_sdp.m_video.m_fmtp.config, 0, m_sdp.m_video.m_fmtp.config.Length, false, -1, m_sdp.m_video.m_rtpmatp.codec);
                                if (m_bPlayByTGCAP)
                                {
                                    PlayByTGCAP(m_sdp.m_video.m_fmtp.config, m_sdp.m_video.m_fmtp.config.Length, false);
                                }
                            }
                        }
                    }
                    else if (m_sdp.m_audio != null)
                    {

                        m_mp4file.Create(m_savefilepath, 0, 0, 0, 0, 0, (uint)m_ClockRate, 0);
                    }
                }

                // Video samples carry their timestamp-gap duration; audio samples are passed -1.
                if (m_mp4file != null && m_mp4file.IsOpen && !m_mp4file.IsClose)
                {
                    if (movedunit.m_codec == CodecKind.H264 || movedunit.m_codec == CodecKind.MP4V)
                        m_mp4file.WriteVideoSample(movedunit.m_data, 0, movedunit.m_data.Length, false, (int)movedunit.m_duration, movedunit.m_codec);
                    else if (movedunit.m_codec == CodecKind.AAC)
                    {
                        m_mp4file.WriteAudioSample(movedunit.m_data, 0, movedunit.m_data.Length, -1);
                    }
                }
            }

            // Per-unit files receive every moved unit, complete or not.
            if (m_bPlayByTGCAP)
            {
                if (movedunit.m_codec == CodecKind.H264 || movedunit.m_codec == CodecKind.MP4V)
                    PlayByTGCAP(movedunit.m_data, movedunit.m_data.Length, false);
                else if (movedunit.m_codec == CodecKind.AAC)
                    PlayByTGCAP(movedunit.m_data, movedunit.m_data.Length, false);
            }

            movedunit = null;
        }

        private void PlayByTGCAP(byte[] data, int len, bool bappendstartcode)
        {
            // The file name is the codec name plus an eight-digit counter, e.g. H264.00000007; the
            // counter advances even if the write fails.
            string path = string.Format("{0}\\{2}.{1:d8}", m_pathByTGCAP, m_iFileCountByTGCAP++, m_codec.ToString());

            //파일 구조 {코덱}.순차
            try
            {
                System.IO.FileStream stream = new System.IO.FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);
                // All calls shown pass false, so the four-byte start code is never prepended here.
                if (bappendstartcode)
                {
                    stream.WriteByte(0x00);
                    stream.WriteByte(0x00);
                    stream.WriteByte(0x00);
                    stream.WriteByte(0x01);
                }
                stream.Write(data, 0, len);




                stream.Close();
            }
            catch (Exception e)
            {
            }
        }


        /// <summary>
        /// Flushes every pending unit in sequence order; an exception stops the flush silently.
        /// </summary>
        public void AllMoveTmpBufferToCompleteBuffer()
        {
            try
            {
                while (m_seqline.Keys.Count > 0)
                {
                    FirstTmpBufferToCompleteBuffer();
                }
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Writes a standalone MP4 from the units still pending in the temporary buffer, in
        /// sequence order, after the SDP's SPS and PPS. Completed units are not included. The loop
        /// casts each pending unit to H264NalUnit, and any error abandons the file silently.
        /// </summary>
        public void SaveFile(string filepath, SDP sdp)
        {

            File_MP4 fp;
            try
            {
                fp = new File_MP4();

                fp.Create(filepath, (uint)sdp.m_video.m_framesize.width, (uint)sdp.m_video.m_framesize.height,
                    FPS, (uint)m_ClockRate, 0, 0, 0);

                if (sdp.m_video.m_fmtp.SPS != null)
                    fp.WriteVideoSample(sdp.m_video.m_fmtp.SPS, 0, sdp.m_video.m_fmtp.SPS.Length, true, -1, sdp.m_video.m_rtpmatp.codec);

                if (sdp.m_video.m_fmtp.PPS != null)
                    fp.WriteVideoSample(sdp.m_video.m_fmtp.PPS, 0, sdp.m_video.m_fmtp.PPS.Length, true, -1, sdp.m_video.m_rtpmatp.codec);




                foreach (H264NalUnit h264nalunit in m_seqline.Values)
                {
                    fp.WriteVideoSample(h264nalunit.m_data, 0, h264nalunit.m_data.Length, false, (int)h264nalunit.m_duration,sdp.m_video.m_rtpmatp.codec);

                }

                fp.Close(true);

            }
            catch (Exception)
            {
            }


        }

        /// <summary>
        /// Only records the target; FirstTmpBufferToCompleteBuffer creates the file on the next
        /// completed unit.
        /// </summary>
        public void BeginSaveToFile(string localfilepath, File_MP4 mp4)
        {
            m_savefilepath = localfilepath;
            m_mp4file = mp4;
        }

        /// <summary>
        /// Closes the file and disables MP4 writing. Passing the same closed File_MP4 to
        /// BeginSaveToFile again writes nothing, since closed files are skipped.
        /// </summary>
        public void EndSaveToFile()
        {
            m_savefilepath = "";
            if (m_mp4file != null)
                m_mp4file.Close(true);
            m_mp4file = null;
        }

        /// <summary>
        /// Resets the buffers, the time range and the duration, but keeps the sequence unwrap state
        /// and the completed-unit counters.
        /// </summary>
        public void Clear()
        {
            m_StartTime = 0;
            m_EndTime = 0;
            m_timelineForSorted.Clear();
            m_CompleteNalUnitList.Clear();
            m_seqline.Clear();
            m_PlayDurationOnClockRate = 0;
            m_LastPlayBufferTimeStamp = 0;
        }



        /// <summary>
        /// 앞뒤 유닛과의 시간 차이로 재생 길이(duration)를 설정한다.
        /// </summary>
        /// <param name="InssertedNalunit"></param>
        private void SetSampleDuration(MediaUnit InssertedNalunit)
        {


            // Runs right after the unit is added to the time index. The previous unit's duration
            // becomes the gap to this unit, and this unit's own duration becomes the gap to the
            // next. For example, units at 3000 and 9000 with 6000 inserted both get 3000. The
            // newest unit gets no duration here until a later timestamp arrives.
            int index = m_timelineForSorted.IndexOfKey(InssertedNalunit.m_time);

            int mindex = index - 1;
            int maxdex = index + 1;
            if (mindex >= 0)
            {
                uint minkey = (uint)m_timelineForSorted.GetKey(mindex);
                MediaUnit MinPart = (MediaUnit)m_timelineForSorted[minkey];

                MinPart.m_duration = InssertedNalunit.m_time - minkey;

            }


            if (maxdex < m_timelineForSorted.Count)
            {
                uint maxkey = (uint)m_timelineForSorted.GetKey(maxdex);

                InssertedNalunit.m_duration = maxkey - InssertedNalunit.m_time;
            }

        }

    }
}
