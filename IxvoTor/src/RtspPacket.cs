/*
 * Builds outgoing RTP packets from H.264 and AAC frames, and turns received RTP datagrams into
 * typed packet objects. The static SetHead_ helpers write single fields of the 12-byte fixed RTP
 * header into a byte buffer in network byte order. CreateStream and CreateStreamOnAAC call them to
 * build a list of DataBuffer packets per frame, splitting large H.264 NAL units into FU-A
 * fragments and wrapping each ADTS frame behind an AU header. Create reads the fixed header, CSRCs
 * and extension, picks a subclass by matching the payload type against the SDP video or audio
 * entry, and then calls that subclass's Parse. The H.264 subclasses decode the NAL header or the
 * FU header, or walk the aggregated units of a STAP-A packet.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Collections;  // ArrayList


namespace IxvoTor
{
    /// <summary>
    /// Decoded fields of the fixed RTP header, filled only by RtpPacket.Create; each byte field
    /// holds just its own bits, so m_ver is 0–3 and m_payloadtype is 0–127.
    /// </summary>
    public class RtpPacketHead
    {
        public byte m_ver = 0;
        public byte m_padding = 0;
        public byte m_extension = 0;
        
        public byte m_csrc_count = 0;
        public byte m_marker = 0;
        public byte m_payloadtype = 0;

        /// <summary>
        /// Holds the 16-bit sequence number read from bytes 2–3, so Create never stores a value
        /// above 65535 here.
        /// </summary>
        public uint m_sequencenumber = 0;
        public uint m_timestamp = 0;
        public uint m_SSRC = 0;
        
        /// <summary>
        /// Stays null when the CSRC count is zero; otherwise it is sized to the count, and any
        /// entry whose 4 bytes do not fit inside the stream is left at 0.
        /// </summary>
        public uint[] m_CSRC_list;
    }

    /// <summary>
    /// Base packet type; Create returns it as is for a video codec other than H.264 and MP4V, and
    /// subclasses override Parse and GetNalUnitTypes.
    /// </summary>
    public class RtpPacket
    {        
        public RtpPacketHead m_head;
        public byte[] m_packetstream;  // rtp 패킷 스트림이다.. 코덱에 따라서 파싱 할수가 있다..         
        public ulong m_LongSequence=0;

        /// <summary>
        /// Index in m_packetstream just past the fixed header, CSRC list and any extension; every
        /// Parse override reads its NAL or FU bytes from here.
        /// </summary>
        public int m_iStartPosOfMediaData = 0;
        /// <summary>
        /// Set by Create to the received length minus m_iStartPosOfMediaData, so it counts payload
        /// bytes, not the size of the array.
        /// </summary>
        public int PayloadLength = 0;

        public uint TimeOffset = 0;  // 실시간 쓰리가 아니여서 스케줄타임 * 타임스감프 시간으로된 것이다. 미디어 타입에 따라서 가변이다..
        public CodecKind CodecKind = CodecKind.Unknown;

        public static void SetHead_Ver(ref byte[] buffer, int ver)  // 그냥 넣어주자.
        {
            // Shifts ver into the top two bits and keeps the low six (mask 63); ver is not masked,
            // so it must be 0–3. Example: ver 2 on a zeroed byte gives 0x80.
            buffer[0] = (byte)((ver << ((6))) | (buffer[0] & 63));   // 0011 1111 
        }
        public static void SetHead_Padding(ref byte[] buffer, bool b) // 그냥 넣어주자.
        {
            // Subtraction binds tighter than &, so the mask is 255 - 32 = 223: bit 5 is first
            // cleared, then set again when b is true. Example: 0x80 with true becomes 0xA0.
            buffer[0] = (byte)(b ? (buffer[0] & 255 - (1 << 5)) | (1 << 5) : (buffer[0] & 255 - (1 << 5)));
        }
        public static void SetHead_Extension(ref byte[] buffer, bool b) // 그냥 넣어주자.
        {
            // Same pattern on bit 4 with mask 239: 0x80 with true becomes 0x90, with false stays
            // 0x80.
            buffer[0] = (byte)(b ? (buffer[0] & 255 - (1 << 4)) | (1 << 4) : (buffer[0] & 255 - (1 << 4)));
        }

        public static void SetHead_Marker(ref byte[] buffer, bool b) // 그냥 넣어주자.
        {
            // The marker is the top bit of byte 1; clearing uses mask 127, so the payload type
            // bits below it are kept.
            buffer[1] = (byte)(b ? (buffer[1] & 255 - (1 << 7)) | (1 << 7) : (buffer[1] & 255 - (1 << 7)));
        }

        public static void SetHead_PayloadType(ref byte[] buffer, byte type) // 그냥 넣어주자.
        {
            // Keeps only the marker bit and ORs in type, so type must be below 128 or it would set
            // the marker too. Example: marker set and type 96 give 0xE0.
            buffer[1] = (byte)((buffer[1] & 128) | type);   // 1000 0000
        }

        /// <summary>
        /// Writes the sequence number big-endian into bytes 2–3: 0x1234 becomes 0x12 then 0x34.
        /// </summary>
        public static void SetHead_Seq(ref byte[] buffer, ushort seq) // 그냥 넣어주자.
        {    buffer[2] = (byte)((seq >> 8) & 255);
             buffer[3] = (byte)((seq & 255));
        }

        public static void SetHead_Timestamp(ref byte[] buffer, uint timestamp) // 그냥 넣어주자.
        {
            // Network byte order into bytes 4–7, most significant byte first; the top byte needs
            // no mask because a uint shifted by 24 is already below 256.
            buffer[4] = (byte)((timestamp >> 24));
            buffer[5] = (byte)((timestamp >> 16) & 255);
            buffer[6] = (byte)((timestamp >> 8) & 255);
            buffer[7] = (byte)((timestamp  & 255));
        }

        public static void SetHead_SSRC(ref byte[] buffer,uint SSRC) // 그냥 넣어주자.
        {
            // Same big-endian layout for the SSRC in bytes 8–11.
            buffer[8] = (byte)((SSRC >> 24));
            buffer[9] = (byte)((SSRC >> 16) & 255);
            buffer[10] = (byte)((SSRC >> 8) & 255);
            buffer[11] = (byte)((SSRC & 255));
        }


        /// <summary>
        /// Writes the two FU-A bytes right after the fixed header. Byte 12 is the FU indicator,
        /// carrying the original F and NRI with the type FU_A. Byte 13 is the FU header, holding
        /// start, end and the original NAL type. NRI must be 0–3 and NalType 0–31, because neither
        /// is masked before the OR.
        /// </summary>
        public static void SetHead_FU_indicator_And_FU_Type(ref byte[] buffer,
            bool F ,byte NRI,bool S,bool E , byte NalType    // FU_Header
            )
        {
            buffer[12] = (byte)( (   F ? (1 << 7): 0) | (NRI << 5) | (int)H264NalType.FU_A);
            buffer[13] = (byte)( (S ? (1<<7) : 0 ) | (E ? (1<<6):0) | NalType);
        }

        /// <summary>
        /// Packs each ADTS frame of unitframedata into its own packet. Each packet holds a 12-byte
        /// RTP header, a 2-byte AU-headers-length, and one 2-byte AU header whose top 13 bits give
        /// the raw frame size. The frame follows without its ADTS header. Packets are allocated at
        /// maxPacketLen, so each raw frame must fit in maxPacketLen - 16 bytes.
        /// </summary>
        public static System.Collections.Generic.List<DataBuffer> CreateStreamOnAAC(byte[] unitframedata, int datalen, int maxPacketLen, byte payloadtype)
        {
            System.Collections.Generic.List<DataBuffer> packetstreamlist = new List<DataBuffer>();


            // Read position in unitframedata; it advances by one whole ADTS frame per pass of the
            // loop.
            int memcpyoffset = 0;  // 읽기도 쓰기도 포함 
            int adtsheaderlen = 0;

            // Starts as the whole input, so a buffer that does not begin with a recognised ADTS
            // header is copied as a single frame with header length 0.
            int adtsframelen = datalen; // contain aac 7 byte header.

            while (memcpyoffset < datalen)
            {

                if (unitframedata
                [memcpyoffset] == 0xFF)  // eeror bits , exception mode. . adts frame 도입 검사는 노발만.
                {
                    // Mask 0xF6 keeps the low sync nibble and the two layer bits, and ignores the
                    // ID and protection-absent bits; equality with 0xF0 requires the nibble all
                    // ones and layer 00.
                    if (
                    ((unitframedata[memcpyoffset + 1] & 0xF6) == 0xF0)   // AAC OFFFFF | 0 00 0 AA 0 (여기서 A는 '0' 가르킴) -- > 11111 0 0 A A 0  == 0xF8
                    )
                    {
                        // Both sizes come from Decoder_AAC, read at the current offset; the frame
                        // size includes the header, which is why the header length is subtracted
                        // when copying.
                        adtsheaderlen = IxvoTor.Decoder_AAC.MP4AV_AdtsGetHeaderByteSize(unitframedata, memcpyoffset);

                        adtsframelen = IxvoTor.Decoder_AAC.AdtsGetFrameSize(unitframedata, memcpyoffset);
                    }
                }
                else
                    adtsheaderlen = 0;


                              

                {
                    //increase size
                    DataBuffer packetbuffer = new DataBuffer(maxPacketLen);  // 보내는 양에 고려

                    IxvoTor.RtpPacket.SetHead_Ver(ref packetbuffer.buffer, 2);
                    IxvoTor.RtpPacket.SetHead_Padding(ref packetbuffer.buffer, false);
                    IxvoTor.RtpPacket.SetHead_Extension(ref packetbuffer.buffer, false);
                    IxvoTor.RtpPacket.SetHead_Marker(ref packetbuffer.buffer, false);

                    IxvoTor.RtpPacket.SetHead_PayloadType(ref packetbuffer.buffer, payloadtype);


                    // AU-headers-length counts bits: one AU header of 16 bits, written big-endian
                    // into bytes 12–13.
                    UInt16 headerlen = (2 * 8);
                    packetbuffer.buffer[(12 + 0)] = (byte)(headerlen >> 8 & 255);
                    packetbuffer.buffer[(12 + 1)] = (byte)(headerlen & 255);

                    // Writes the 13-bit AU size starting at bit 112 (byte 14); the remaining 3
                    // bits of that AU header are not written here. Example: a 200-byte ADTS frame
                    // with a 7-byte header gives size 193.
                    MediaUnit.WriteIntegerInBitStream(packetbuffer.buffer, (12 + 2) * 8, 13, adtsframelen - adtsheaderlen);

                    

                    Buffer.BlockCopy(unitframedata, memcpyoffset + adtsheaderlen, packetbuffer.buffer, 12 + 2 + 2, adtsframelen - adtsheaderlen);
                    // For that example Valid_Length is 12 + 2 + 2 + 193 = 209.
                    packetbuffer.Valid_Length = 12 + 2 + 2 + adtsframelen - adtsheaderlen;

                    packetstreamlist.Add(packetbuffer);

                }

                // Steps to the next ADTS frame by the full frame length, header included.
                memcpyoffset += adtsframelen;

            }

            return packetstreamlist;
        }

        /// <summary>
        /// Splits an H.264 access unit into RTP packets, reading units as a 4-byte length followed
        /// by the NAL. A unit shorter than maxPacketLen - 12 goes whole into one single-NAL packet;
        /// a longer one is split into FU-A fragments. The marker bit is left clear on every packet.
        /// Any exception, such as a length that runs past the buffer, ends the loop and returns the
        /// packets built so far.
        /// </summary>
        public static System.Collections.Generic.List<DataBuffer> CreateStream(
            byte[] unitframedata, int datalen,
            int maxPacketLen, byte payloadtype)
        {
            System.Collections.Generic.List<DataBuffer> packetstreamlist  = new List<DataBuffer>();


            // A leading 00 00 00 01 start code is passed by ref to
            // Decoder_H264.Change00000001ToSize before parsing, because the loop below reads every
            // unit as a 4-byte size prefix.
            if(unitframedata[0] == 0 && unitframedata[1] == 0 && unitframedata[2] == 0 && unitframedata[3] == 1)
            {
                IxvoTor.Decoder_H264.Change00000001ToSize(ref unitframedata, datalen);
            }
           
			int startpos = 0;
            while(startpos < datalen)
            {
                try
                {
                    // Reads the unit length at startpos with RtspEdianConvert.ConvertToUInt32,
                    // then skips those four bytes to reach the NAL header.
                    int appendlen = (int)RtspEdianConvert.ConvertToUInt32(unitframedata, startpos);

                    startpos += 4;

                    //NALUNIT 套表琶단위는 4byte 사이즈로 이루어져 지는게 주요하고. read 해 들어 하는거에.. 사이즈가 12 보다 크다고 자르지는
                    //않는다..
                    //또는 이 4바이트 사이즈 단위를 12로 먼저 쪼개는게 아니라.. 12로 MTU 가능길이여도.. 첫바이트uint 만 readposer떤다..
                    if (!(maxPacketLen -12 > appendlen))
                    {
                        // The original NAL header byte is split into F, NRI and type for the FU
                        // indicator and header, then skipped. FU-A fragments carry it only in
                        // those two bytes, so one byte less of payload is sent.
                        bool F_forbidden_bit = ((unitframedata[startpos] >> 7 & 1) == 1) ? true : false;
                        byte NRI = (byte)(unitframedata[startpos] >> 5 & 3); ////...0000 0011 ㅁ .. 나리값은 뒤로 0,1,2,4 등이 있으며 송신 데이터의 행상 활용 우선 순위
                        byte NAL_Type = (byte)(unitframedata[startpos] & 31);
                        startpos += 1;
                        appendlen -= 1;

                        int appendpostion = 0;
                        // Each fragment spends 12 + 2 bytes on headers. Example: maxPacketLen 1400
                        // and a 3000-byte NAL leave 2999 bytes after the header byte, sent as
                        // 1386, 1386 and 227 bytes.
                        int iFragmentDataMax = maxPacketLen - (12 + 2);
                        while (appendpostion < appendlen)
                        {
                            int remainForNewPacket = appendlen - appendpostion;
                            int memcopystart = startpos + appendpostion;
                            DataBuffer sendbuffer = new DataBuffer(maxPacketLen);

                            IxvoTor.RtpPacket.SetHead_Ver(ref sendbuffer.buffer, 2);
                            IxvoTor.RtpPacket.SetHead_Padding(ref sendbuffer.buffer, false);
                            IxvoTor.RtpPacket.SetHead_Extension(ref sendbuffer.buffer, false);

                            IxvoTor.RtpPacket.SetHead_Marker(ref sendbuffer.buffer, false);

                            IxvoTor.RtpPacket.SetHead_PayloadType(ref sendbuffer.buffer, payloadtype);

                            // The start flag is set only on the first fragment. The end flag is
                            // set when the remainder fits in maxPacketLen - 14, which in the
                            // example is the 227-byte fragment.
                            IxvoTor.RtpPacket.SetHead_FU_indicator_And_FU_Type(
                                    ref sendbuffer.buffer, F_forbidden_bit, NRI, (appendpostion == 0), (maxPacketLen - 14 >= remainForNewPacket), NAL_Type);

                            // Strictly greater: a remainder of exactly iFragmentDataMax goes
                            // through the else branch, which copies the same number of bytes and
                            // finishes the unit.
                            if (iFragmentDataMax > remainForNewPacket)
                            {
                                Buffer.BlockCopy(
                                    unitframedata, memcopystart,
                                    sendbuffer.buffer, 12 + 2, remainForNewPacket);

                                sendbuffer.Valid_Length = (12 + 2) + remainForNewPacket;
                                appendpostion += remainForNewPacket;
                            }
                            else
                            {
                                try
                                {
                                    Buffer.BlockCopy(
                                        unitframedata, memcopystart,
                                        sendbuffer.buffer, 12 + 2, iFragmentDataMax);

                                    sendbuffer.Valid_Length = 12 + 2 + iFragmentDataMax;
                                    appendpostion += iFragmentDataMax;
                                }
                                catch (System.Exception)
                                {
                                    // The NAL claims more bytes than the frame holds.
                                    break;
                                }
                            }

                            packetstreamlist.Add(sendbuffer);

                        }

                        // Moves past the whole NAL payload (the header byte was already skipped)
                        // to the next 4-byte length.
                        startpos += appendlen;

                    }
                    else
                    {
                        DataBuffer sendbuffer = new DataBuffer(maxPacketLen);

                        IxvoTor.RtpPacket.SetHead_Ver(ref sendbuffer.buffer, 2);
                        IxvoTor.RtpPacket.SetHead_Padding(ref sendbuffer.buffer, false);
                        IxvoTor.RtpPacket.SetHead_Extension(ref sendbuffer.buffer, false);

                        IxvoTor.RtpPacket.SetHead_Marker(ref sendbuffer.buffer, false);

                        IxvoTor.RtpPacket.SetHead_PayloadType(ref sendbuffer.buffer, payloadtype);



                        // Single-NAL packet: the NAL, header byte included, follows the 12-byte
                        // RTP header directly, with no FU bytes.
                        Buffer.BlockCopy(
                                    unitframedata, startpos,
                                    sendbuffer.buffer, 12, appendlen);
                        sendbuffer.Valid_Length = 12 + appendlen;

                        startpos += appendlen;

                        packetstreamlist.Add(sendbuffer);

                    }


                }
                catch (System.Exception)
                {
                    break;
                }

            }

            return packetstreamlist; 
            
        }

        /// <summary>
        /// Parses a received datagram into a packet object. It returns null when the payload type
        /// matches neither SDP media or an audio stream is not AAC. It also returns null when an
        /// H.264 payload is SPS, PPS, or any type other than a single NAL, STAP-A or FU-A.
        /// </summary>
        public static RtpPacket Create(byte[] stream, int streamlength, SDP sdp)
        {
            RtpPacketHead head = new RtpPacketHead();
            byte temp;
            // First byte: 2-bit version, padding bit, extension bit and 4-bit CSRC count.
            temp = stream[0];
            head.m_ver = (byte)((temp >> (6)) & (3)); //1100 
            head.m_padding = (byte)((temp >> (5)) & (1));
            head.m_extension = (byte)((temp >> (4)) & (1));
            head.m_csrc_count = (byte)(temp & (0xf));

            temp = stream[1];
            head.m_marker = (byte)((temp >> (7)) & (1));
            head.m_payloadtype = (byte)(temp & (0x7f));
            head.m_sequencenumber = (uint)((stream[2] << (8)) + stream[3]);
            // Each byte is promoted to int, and a shift by 24 can give a negative int. The uint
            // cast keeps the bit pattern in the default unchecked context, so 0x80 in byte 4 still
            // gives 0x80000000.
            head.m_timestamp = (uint)((stream[4] << (24)) + (stream[5] << (16)) + (stream[6] << (8)) + stream[7]);
            head.m_SSRC = (uint)((stream[8] << (24)) + (stream[9] << (16)) + (stream[10] << (8)) + stream[11]);

            // Offset of the first byte after the fixed 12-byte header; it is advanced past each
            // CSRC and any extension to reach the payload.
            int readnext = 12;
            if (head.m_csrc_count > 0)
            {
                head.m_CSRC_list = new uint[head.m_csrc_count];

                for (int n = 0; n < head.m_csrc_count; n++)
                {
                    // Each CSRC is 4 bytes; an entry that would not fit leaves readnext where it
                    // is.
                    if (readnext + 4 < stream.Length)
                    {
                        head.m_CSRC_list[n] = (uint)((stream[readnext + 0] << (24)) + (stream[readnext + 1] << (16)) + (stream[readnext + 2] << (8)) + stream[readnext + 3]);
                        readnext += 4;
                    }
                }
            }
            // A header extension (X bit) is a 4-byte head, whose low half counts the 32-bit words
            // that follow, before the payload.
            if (head.m_extension == 1)
                readnext += 4 + 4 * RtspEdianConvert.ConvertToUInt16(stream, readnext + 2);

            RtpPacket output_packet = null;
            // Video is tried first and audio only in the else branch, so if both payload types
            // match, the packet is treated as video.
            if (sdp.m_video != null && sdp.m_video.m_TypeID == head.m_payloadtype)
            {
                if (sdp.m_video.m_rtpmatp.codec == IxvoTor.CodecKind.H264)
                {
                    // The low 5 bits of the first payload byte decide whether this is a single
                    // NAL, FU-A or STAP-A packet.
                    H264NalType nalunittype = RtpPacekt_H264.GetNalType(stream[readnext]);
                    if (nalunittype < H264NalType.STAP_A)  //normal nal unit
                    {
                        // sps pps 를 경우에에 따라서 에러를 무음.. >~ 
                        if (
                            nalunittype == H264NalType.H264_NAL_TYPE_SEQ_PARAM
                            || nalunittype == H264NalType.H264_NAL_TYPE_PIC_PARAM)
                            return null;

                        output_packet = new RtpPacekt_H264();
                    }
                    else if (nalunittype == H264NalType.FU_A)
                    {
                        output_packet = new RtpPacekt_H264_FU_A();
                    }
                    else if (nalunittype == H264NalType.STAP_A)
                    {
                        output_packet = new RtpPacket_H264_STAT_A();
                    }

                    if (output_packet != null)
                        output_packet.CodecKind = CodecKind.H264;
                }
                else if (sdp.m_video.m_rtpmatp.codec == IxvoTor.CodecKind.MP4V)
                {
                    // CodecKind is set by the RtpPacket_MP4V constructor; the plain RtpPacket
                    // fallback keeps Unknown.
                    output_packet = new RtpPacket_MP4V();
                }
                else
                    output_packet = new RtpPacket();

            }
            else if (sdp.m_audio != null && sdp.m_audio.m_TypeID == head.m_payloadtype)
            {
                if (sdp.m_audio.m_rtpmatp.codec == IxvoTor.CodecKind.AAC)
                {
                    output_packet = new RtpPacket_AAC();
                    output_packet.CodecKind = CodecKind.AAC;
                }
            }

            if (output_packet != null)
            {
                // Uses streamlength rather than stream.Length, so a larger receive buffer still
                // yields only the received payload size.
                output_packet.PayloadLength = streamlength - readnext;

                output_packet.m_head = head;
                output_packet.m_packetstream = stream;
                output_packet.m_iStartPosOfMediaData = readnext;

                // Parse runs last because the overrides read m_packetstream at
                // m_iStartPosOfMediaData, both set just above.
                output_packet.Parse();
            }



            return output_packet;
        }

        public virtual void Parse()
        {
        }

        /// <summary>
        /// The base returns an empty string; the H.264 subclasses return NAL type names.
        /// </summary>
        public virtual string GetNalUnitTypes()
        {
            return "";
        }
    }

    /// <summary>
    /// Carries AAC payloads; Parse is not overridden, so only the header fields and offsets set by
    /// Create are available.
    /// </summary>
    public class RtpPacket_AAC : RtpPacket
    {
        public RtpPacket_AAC()
        {
        }
    }

    public class RtpPacket_MP4V : RtpPacket
    {
        public RtpPacket_MP4V()
            : base()
        {
            CodecKind = IxvoTor.CodecKind.MP4V;
        }
    }

    public class RtpPacekt_H264 : RtpPacket
    {
        public byte m_F_forbidden_zero_bit = 0;
        public byte m_NRI_nal_ref_idc = 0;
        public H264NalType m_Type_nal_unit_type;

        public override void Parse()
        {
            // The NAL header byte: F in bit 7, the 2-bit NRI in bits 5–6, and the 5-bit type
            // below.
            byte temp = m_packetstream[m_iStartPosOfMediaData];
            m_F_forbidden_zero_bit = (byte)(temp >> 7);
            m_NRI_nal_ref_idc = (byte)((temp >> 5) & 3);
            m_Type_nal_unit_type = (H264NalType)(byte)(temp & (byte)(32 - 1));
        }
        /// <summary>
        /// Masks the low 5 bits, the NAL type field; Create uses this to choose a subclass before
        /// any packet object exists.
        /// </summary>
        public static H264NalType GetNalType(byte Nal_unit_octet)
        {
            return (H264NalType)(byte)(Nal_unit_octet & (byte)(32 - 1));
        }

        public override string GetNalUnitTypes()
        {
            // Aggregation and fragment types report nothing here, because their own subclasses
            // override this method.
            if (m_Type_nal_unit_type < H264NalType.STAP_A)
            {
                return m_Type_nal_unit_type.ToString();
            }
            return "";
        }
    }

    public class RtpPacekt_H264_FU_A : RtpPacekt_H264
    {
        public bool m_bFragmentStart = false;
        public bool m_bFragmentEnd = false;

        public H264NalType m_FragmentNaltype;
        public override void Parse()
        {
            // base.Parse decodes the first payload byte, the FU indicator, so m_Type_nal_unit_type
            // holds FU_A and the real type comes from the FU header read next.
            base.Parse();

            // FU header: S in bit 7, E in bit 6, original NAL type in bits 0–4; since temp is a
            // byte, temp >> 7 is 1 only when bit 7 is set.
            byte temp = m_packetstream[m_iStartPosOfMediaData+1];
            m_bFragmentStart = ((temp >> 7) == 1);
            m_bFragmentEnd =  ((((temp >> 6) & 1)) == 1);
            m_FragmentNaltype = (H264NalType)(byte)(temp & (byte)(32 - 1));


        }

        public override string GetNalUnitTypes()
        {
            // Only the starting fragment reports a type, so each fragmented NAL is named once.
            if(m_bFragmentStart)
                return m_FragmentNaltype.ToString();
            return "";
        }
    }

    public class RtpPacket_H264_STAT_A : RtpPacekt_H264
    {
        /// <summary>
        /// Cursor shared by GetFirstNalUnitOffset and GetNextNalUnitOffset. GetFirstNalUnitOffset
        /// must be called first, to reset it past the one-byte STAP-A header.
        /// </summary>
        private int NextNalUnitOffset = 0;

        public int GetFirstNalUnitOffset( ref int nalunitlen)
        {
            NextNalUnitOffset  = m_iStartPosOfMediaData + 1;
            return GetNextNalUnitOffset(ref nalunitlen);
        }

        /// <summary>
        /// Reads the 16-bit big-endian size at the cursor, returns the offset of the NAL behind it,
        /// and moves the cursor past that NAL. It returns -1 when the size bytes or the NAL would
        /// run past the array. Example: payload at 12 with size bytes 00 0A at 13–14 returns 15,
        /// sets nalunitlen to 10, and moves the cursor to 25.
        /// </summary>
        public int GetNextNalUnitOffset(ref int nalunitlen)
        {
            if (NextNalUnitOffset + 1 >= m_packetstream.Length)
                return -1;

            int reval = NextNalUnitOffset + 2;
            nalunitlen = (m_packetstream[NextNalUnitOffset]<<8) + (m_packetstream[NextNalUnitOffset+1]);

            // Bounds are checked against m_packetstream.Length, not PayloadLength.
            if (reval + nalunitlen > m_packetstream.Length)
                return -1;

            NextNalUnitOffset = NextNalUnitOffset+2 + nalunitlen;

            return reval;
        }

        /// <summary>
        /// Joins the NAL type name of each aggregated unit with " , ", stopping at the first unit
        /// whose size runs past the array.
        /// </summary>
        public override string GetNalUnitTypes()
        {
            string AppendStr = "";

            int nalunitlen = 0;

            int PositionOffset = GetFirstNalUnitOffset(ref nalunitlen);

            while (PositionOffset >= 0)
            {
                if (PositionOffset >= m_packetstream.Length)
                    break;

                if (AppendStr.Length > 0)
                    AppendStr += " , ";

                AppendStr += RtpPacekt_H264.GetNalType(m_packetstream[PositionOffset]).ToString();


                PositionOffset = GetNextNalUnitOffset(ref nalunitlen);
            }

            return AppendStr;
        }

        /// <summary>
        /// Returns copies of each aggregated unit, each still prefixed with its 2-byte size. It
        /// stops at the first size that overruns the array and does not move NextNalUnitOffset.
        /// </summary>
        public System.Collections.Generic.List<byte[]> GetNalUnites()
        {
            int nalOffset = m_iStartPosOfMediaData + 1;

            System.Collections.Generic.List<byte[]> reval = new List<byte[]>();

            while (nalOffset + 1 < m_packetstream.Length)
            {
                int length = (m_packetstream[nalOffset] << 8) + (m_packetstream[nalOffset + 1]);
                if (nalOffset + 2 + length > m_packetstream.Length)
                    break;

                byte[] stream = new byte[length + 2];

                stream[0] = m_packetstream[nalOffset];
                stream[1] = m_packetstream[nalOffset+1];

                Buffer.BlockCopy(m_packetstream, nalOffset+2,   stream, 2, length);
                
                nalOffset = nalOffset + 2 + length;

                reval.Add(stream);
            }

            return reval;
        }
    }

   
    /// <summary>
    /// Holder for H.264 track parameters: SPS and PPS bytes, profile bytes, timescale (default
    /// 90000), duration, track id, size and frame rate.
    /// </summary>
    public class VideoInfo_H264
    {
        public byte[] SeqParam= null;
        public byte[] PicParam = null;
        public byte[] VideoProfileID = null; 
        
        public int VideoTimescale = 90000;
        public double Duration = 0;
        public UInt32 VideoTrackID = 1;
        public int Width=0;
        public int Height=0;
        public int FPS=0;
        public int CodecType = -1;

        /// <summary>
        /// Dispose only drops the array references; the null checks before each assignment change
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            if (SeqParam != null)
                SeqParam = null;
            if (PicParam != null)
                PicParam = null;
            if (VideoProfileID != null)
                VideoProfileID = null;
        }
    }
    /// <summary>
    /// Holder for AAC track parameters: track id, profile level, config bytes and timescale.
    /// </summary>
    public class AudioInfo_AAC
    {
        public UInt32 AudioTrackID = 0;
        public byte ProfileLevelID =0;
        public byte[] Config=null;
        public int Timescale = 90000;
        
        public int CodecType = -1;

        /// <summary>
        /// Hex form of Config, two uppercase digits per byte, so { 0x0A, 0xFF } gives "0AFF"; it
        /// throws NullReferenceException when Config is null, since foreach needs the array.
        /// </summary>
        public string ConfigString
        {
            get
            {
                StringBuilder reval = new StringBuilder();
                foreach (byte each in Config)
                {
                    reval.Append(String.Format("{0:X2}", each));
                }

                return reval.ToString();
            }
        }

        public void Dispose()
        {        
            Config = null;
        }

    }

}
