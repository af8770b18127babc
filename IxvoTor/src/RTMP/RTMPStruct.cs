/*
 * Models RTMP chunks as objects that are written to a Stream, and read from one, with every
 * multi-byte integer in big-endian order. RtmpParent provides the integer helpers and a Kind tag.
 * The four message-header classes each set Kind to their fmt number. RtmpChunk joins a basic
 * header, one message header, an optional extended timestamp and a payload, and writes them in
 * that order. RtmpChunk only writes; reading goes through each header's and payload's own Read.
 * The AMF0 command payload reads its whole body and then hands the bytes to RtmpAMF0.Parse, which
 * turns them into a list of .NET values.
 */
using System;
using System.IO;


namespace IxvoTor.RTMP
{
    /// <summary>
    /// Base of the message-header classes. Read and Write do nothing here, so a type-3 header,
    /// which overrides neither, adds zero bytes to a chunk.
    /// </summary>
    class RtmpParent
    {
        public virtual void Read(Stream stream)
        {
        }
        public virtual void Write(Stream stream)
        {
        }

        /// <summary>
        /// Each header constructor sets this to its fmt number, 0 to 3. RtmpChunk.Write switches on
        /// it to cast the header, so it must match the concrete class or the cast throws
        /// InvalidCastException.
        /// </summary>
        public byte Kind
        {
            get { return m_kind; }
        }

        protected byte m_kind = 0;

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked for. A return of zero means
        /// the stream ended before len bytes arrived, and EndOfStreamException is thrown. A len of
        /// 0 gives an empty array.
        /// </summary>
        static public byte[] ReadStream(Stream stream, int len)
        {
            if (len < 0) throw new ArgumentOutOfRangeException("len");
            byte[] buff = new byte[len];
            int index = 0;
            while (index < len)
            {
                int readlen = stream.Read(buff, index, len - index);
                if (readlen <= 0) throw new EndOfStreamException();
                index += readlen;
            }

            return buff;
        }

        /// <summary>
        /// Puts the first byte read in the most significant position, so the bytes 00 00 01 02 give
        /// 258.
        /// </summary>
        static public UInt32 ReadInteger4Byte(Stream stream)
        {
            int c1 = stream.ReadByte();
            int c2 = stream.ReadByte();
            int c3 = stream.ReadByte();
            int c4 = stream.ReadByte();

            return (UInt32)(c4 | (c3 << 8) | (c2 << 16) | (c1 << 24));
        }
        /// <summary>
        /// Works like ReadInteger4Byte but for three bytes, so the result is at most 0xFFFFFF.
        /// Timestamps, deltas and message lengths are read this way.
        /// </summary>
        static public UInt32 ReadInteger3Byte(Stream stream)
        {
            int c1 = stream.ReadByte();
            int c2 = stream.ReadByte();
            int c3 = stream.ReadByte();

            return (UInt32)(c3 | (c2 << 8) | (c1 << 16));
        }

        /// <summary>
        /// Writes the most significant byte first, so 2500000 (0x002625A0) goes out as 00 26 25 A0.
        /// </summary>
        static public void WriteInteger4Byte(Stream stream, UInt32 value)
        {
            stream.WriteByte((byte)((value >> 24) & 0xff));
            stream.WriteByte((byte)((value >> 16) & 0xff));
            stream.WriteByte((byte)((value >> 8) & 0xff));
            stream.WriteByte((byte)(value & 0xff));
        }

        /// <summary>
        /// Only the low 24 bits are written and higher bits are dropped, so 0x01000005 is sent as
        /// 00 00 05.
        /// </summary>
        static public void WriteInteger3Byte(Stream stream, UInt32 value)
        {
            stream.WriteByte((byte)((value >> 16) & 0xff));
            stream.WriteByte((byte)((value >> 8) & 0xff));
            stream.WriteByte((byte)(value & 0xff));
        }

    }

    /// <summary>
    /// Chunk basic header. The top two bits of the first byte are fmt, which chooses the
    /// message-header type that follows, and the rest carry the chunk stream id.
    /// </summary>
    class RtmpChunkBasicHeader
    {
        public byte m_fmt = 0;
        public int m_chunk_id = 2;

        /// <summary>
        /// index grows by the number of bytes consumed, which is 1, 2 or 3, so the caller can keep
        /// track of its position.
        /// </summary>
        public void Read(Stream stream, ref int index)
        {
            int first = stream.ReadByte();
            if (first < 0) throw new EndOfStreamException();
            byte c = (byte)first;
            // For example, a first byte of 0x43 gives fmt = 1 and chunk id = 3, and the header is
            // one byte long.
            this.m_fmt = (byte)(c >> 6);
            m_chunk_id = c & 0x3F;
            index++;
            // Low bits of 0 mean one more byte carries id − 64, which covers ids 64 to 319.
            if (m_chunk_id == 0)
            {
                m_chunk_id = 64 + stream.ReadByte();
                index++;
            }
            else if (m_chunk_id == 1)
            {
                // Low bits of 1 mean two more bytes hold id − 64, low byte first. For example,
                // 0x10 then 0x02 gives 64 + 16 + 512 = 592.
                byte c2 = ((byte)stream.ReadByte());
                byte c3 = ((byte)stream.ReadByte());

                m_chunk_id = 64 + c2 + 256 * c3;
                index += 2;
            }
        }
        /// <summary>
        /// Picks the shortest form the id allows, the reverse of Read. Ids 0, 1 and anything above
        /// 65599 match no branch and go out as a single byte whose low six bits are zero.
        /// </summary>
        public void Write(Stream stream)
        {
            byte b2 = 0;
            byte b3 = 0;
            byte b4 = 0;
            int l_writesize = 0;

            if (m_chunk_id == 2)
            {
                b2 = (byte)m_chunk_id;
                l_writesize++;
            }
            else if (2 < m_chunk_id && m_chunk_id <= 63)
            {
                b2 = (byte)m_chunk_id;
                l_writesize++;
            }
            else if (64 <= m_chunk_id && m_chunk_id <= 319)
            {
                // Ids 64 to 319 use marker 0 followed by id − 64 in one byte. With fmt 0, id 100
                // is written as 00 24.
                b2 = 0;
                b3 = (byte)(m_chunk_id - 64);
                l_writesize = l_writesize + 2;
            }
            else if (320 <= m_chunk_id && m_chunk_id <= 65599)
            {
                b2 = 1;
                // Ids 320 to 65599 use marker 1 followed by id − 64, low byte first. Id 400 gives
                // an offset of 336, so b3 = 80 (0x50) and b4 = 1.
                int l_idoffset = (m_chunk_id - 64);
                b3 = (byte)(l_idoffset % 256);
                b4 = (byte)((l_idoffset - b3) / 256);
                l_writesize = l_writesize + 3;
            }


            // fmt is merged into the top two bits after the id branch, so every form carries it.
            b2 = (byte)((m_fmt << 6) | b2);
            stream.WriteByte(b2);
            if (l_writesize >= 2) stream.WriteByte(b3);
            if (l_writesize >= 3) stream.WriteByte(b4);
        }


    }

    /// <summary>
    /// Full 11-byte message header: a 3-byte timestamp, a 3-byte length, a 1-byte type id and a
    /// 4-byte stream id. Read and Write use the same field order, and the stream id is big-endian
    /// in both.
    /// </summary>
    class RtmpChunkMessageHeaderType0 : RtmpParent
    {

        public int m_timestamp = 0;
        public int m_messagelength = 0;
        public RtmpMsgType m_messageTypeID = 0;
        public UInt32 m_messageStreamID = 0;

        public RtmpChunkMessageHeaderType0()
        {
            m_kind = 0;
        }
        public override void Read(Stream stream)
        {
            m_timestamp = (int)RtmpParent.ReadInteger3Byte(stream);
            m_messagelength = (int)RtmpParent.ReadInteger3Byte(stream);
            m_messageTypeID = (RtmpMsgType)stream.ReadByte();
            m_messageStreamID = RtmpParent.ReadInteger4Byte(stream);
        }
        public override void Write(Stream stream)
        {
            RtmpParent.WriteInteger3Byte(stream, (UInt32)m_timestamp);
            RtmpParent.WriteInteger3Byte(stream, (UInt32)m_messagelength);
            stream.WriteByte((byte)m_messageTypeID);
            RtmpParent.WriteInteger4Byte(stream, m_messageStreamID);
        }

    }

    /// <summary>
    /// 7-byte header with no stream id. Its first field is a timestamp delta rather than an
    /// absolute timestamp.
    /// </summary>
    class RtmpChunkMessageHeaderType1 : RtmpParent
    {

        public int m_timestamp_delta = 0;
        public int m_messagelength = 0;
        public RtmpMsgType m_messageTypeID = 0;

        public RtmpChunkMessageHeaderType1()
        {
            m_kind = 1;
        }

        public override void Read(Stream stream)
        {
            m_timestamp_delta = (int)RtmpParent.ReadInteger3Byte(stream);
            m_messagelength = (int)RtmpParent.ReadInteger3Byte(stream);
            m_messageTypeID = (RtmpMsgType)stream.ReadByte();
        }
        public override void Write(Stream stream)
        {
            RtmpParent.WriteInteger3Byte(stream, (UInt32)m_timestamp_delta);
            RtmpParent.WriteInteger3Byte(stream, (UInt32)m_messagelength);
            stream.WriteByte((byte)m_messageTypeID);
        }
    }

    /// <summary>
    /// 3-byte header that holds only the timestamp delta.
    /// </summary>
    class RtmpChunkMessageHeaderType2 : RtmpParent
    {

        public int m_timestamp_delta = 0;

        public RtmpChunkMessageHeaderType2()
        {
            m_kind = 2;
        }

        public override void Read(Stream stream)
        {
            m_timestamp_delta = (int)RtmpParent.ReadInteger3Byte(stream);
        }
        public override void Write(Stream stream)
        {
            RtmpParent.WriteInteger3Byte(stream, (UInt32)m_timestamp_delta);
        }
    }

    /// <summary>
    /// Zero-byte header that inherits the empty Read and Write, so only Kind = 3 sets it apart.
    /// </summary>
    class RtmpChunkMessageHeaderType3 : RtmpParent
    {
        public RtmpChunkMessageHeaderType3()
        {
            m_kind = 3;
        }
    }

    /// <summary>
    /// One outgoing chunk. Create stores the given parts as they are. Write needs both headers to
    /// be non-null, but a null payload is allowed.
    /// </summary>
    class RtmpChunk
    {
        RtmpChunkBasicHeader m_baseheader = null;
        RtmpParent m_msgheader = null;
        /// <summary>
        /// Extended timestamp. Zero means none, unless the header's 24-bit field holds the 0xFFFFFF
        /// marker.
        /// </summary>
        UInt32 m_extendedtime = 0;

        RtmpChunkPayload m_payload = null;

        static public RtmpChunk Create(RtmpChunkBasicHeader baseheader, RtmpParent msgheader, UInt32 extendedtime, RtmpChunkPayload payload)
        {
            RtmpChunk value = new RtmpChunk();
            value.m_baseheader = baseheader;
            value.m_msgheader = msgheader;
            value.m_extendedtime = extendedtime;
            value.m_payload = payload;
            return value;
        }
        /// <summary>
        /// Builds a fmt 0 chunk on chunk stream 2 with a message length of 4, which matches the
        /// 4-byte payload. The result is 1 + 11 + 4 = 16 bytes, because a zero timestamp adds no
        /// extended field.
        /// </summary>
        static public RtmpChunk CreateWindowAcknowledgementSize(int size)
        {
            RtmpChunkBasicHeader baseheader = new RtmpChunkBasicHeader();
            baseheader.m_fmt = 0;
            baseheader.m_chunk_id = 2;


            RtmpChunkMessageHeaderType0 l_msgheader = new RtmpChunkMessageHeaderType0();
            l_msgheader.m_timestamp = 0;
            l_msgheader.m_messagelength = 4;
            l_msgheader.m_messageTypeID = RtmpMsgType.WindowAcknowledgementSize;
            l_msgheader.m_messageStreamID = 0;

            RtmpChunkPayload_WindowAcknowledgementSize l_body = new RtmpChunkPayload_WindowAcknowledgementSize();
            l_body.m_WindowAcknowledgementSize = (UInt32)size;

            return Create(baseheader, l_msgheader, 0, l_body);

        }

        /// <summary>
        /// The order is fixed: basic header, message header, extended timestamp, then payload. The
        /// headers' Read methods take the same fields in the same order.
        /// </summary>
        public void Write(Stream stream)
        {
            m_baseheader.Write(stream);
            m_msgheader.Write(stream);
            // A non-zero extended time is always written, whatever the header kind, including type
            // 3.
            if (m_extendedtime != 0)
            {
                RtmpParent.WriteInteger4Byte(stream, m_extendedtime);
            }
            else
            {
                // With no extended time set, the 4-byte field is still written when the header's
                // 24-bit value is the 0xFFFFFF marker, and the value written is then 0.
                if (m_msgheader.Kind == 0)
                {
                    RtmpChunkMessageHeaderType0 l0 = (RtmpChunkMessageHeaderType0)m_msgheader;
                    if (l0.m_timestamp == 0x00FFFFFF)
                    {
                        RtmpParent.WriteInteger4Byte(stream, m_extendedtime);
                    }
                }
                else if (m_msgheader.Kind == 1)
                {
                    RtmpChunkMessageHeaderType1 l1 = (RtmpChunkMessageHeaderType1)m_msgheader;
                    if (l1.m_timestamp_delta == 0x00FFFFFF)
                    {
                        RtmpParent.WriteInteger4Byte(stream, m_extendedtime);
                    }
                }
                else if (m_msgheader.Kind == 2)
                {
                    RtmpChunkMessageHeaderType2 l2 = (RtmpChunkMessageHeaderType2)m_msgheader;
                    if (l2.m_timestamp_delta == 0x00FFFFFF)
                    {
                        RtmpParent.WriteInteger4Byte(stream, m_extendedtime);
                    }
                }
            }

            // A null payload gives a chunk made of headers only.
            if (m_payload != null)
            {
                m_payload.Write(stream);
            }

        }
    }


    //chunk body
    class RtmpChunkPayload
    {
        /// <summary>
        /// ireadsize is the number of body bytes the caller passes in. The base ignores it, reads
        /// nothing and reports size 0.
        /// </summary>
        public virtual void Read(Stream stream, int ireadsize)
        {
        }
        public virtual void Write(Stream stream)
        {
        }
        public virtual UInt32 GetSize()
        {
            return 0;
        }
    }
    /// <summary>
    /// Fixed 4-byte body holding a big-endian unsigned window size. Read ignores ireadsize and
    /// always takes exactly four bytes.
    /// </summary>
    class RtmpChunkPayload_WindowAcknowledgementSize : RtmpChunkPayload
    {
        public UInt32 m_WindowAcknowledgementSize = 0;
        public override UInt32 GetSize()
        {
            return 4;
        }
        public override void Read(Stream stream, int ireadsize)
        {
            this.m_WindowAcknowledgementSize = RtmpParent.ReadInteger4Byte(stream);
        }
        public override void Write(Stream stream)
        {
            RtmpParent.WriteInteger4Byte(stream, this.m_WindowAcknowledgementSize);
        }


    }
    #region amf0
    class RtmpAMF0
    {
        /// <summary>
        /// AMF0 type marker bytes. Parse decodes number, boolean, string, object and strict array,
        /// and it skips object-end, null and undefined.
        /// </summary>
        public enum AFM0type
        {
            number = 0x00,
            boolean = 0x01,
            strings = 0x02,
            objects = 0x03,
            movieclip = 0x04,
            nulls = 0x05,
            undefined = 0x06,
            reference = 0x07,
            ecmaarray = 0x08,
            objectend = 0x09,
            strictarray = 0x0a,
            date = 0x0b,
            longstring = 0x0c,
            unsupported = 0x0d,
            recordset = 0x0e,
            xmldocument = 0x0f,
            typedobject = 0x10
        };

        /// <summary>
        /// Decodes AMF0 values from buff starting at i and leaves i after the last byte consumed,
        /// so a caller can continue from there. With bSingleValue it stops after one marker;
        /// otherwise it runs to the end of buff. Any exception, such as an index past the end, ends
        /// parsing, and the values gathered so far are returned.
        /// </summary>
        static public System.Collections.ArrayList Parse(byte[] buff, ref int i, bool bSingleValue)
        {
            System.Collections.ArrayList datalist = new System.Collections.ArrayList();
            try
            {

                while (i < buff.Length)
                {
                    // Every value begins with a one-byte type marker.
                    AFM0type type = (AFM0type)buff[i++];
                    if (type == AFM0type.number)
                    {
                        // AMF0 numbers are big-endian doubles. The bytes are reversed so that
                        // BitConverter on a little-endian machine reads them correctly; for
                        // example, 40 59 00 00 00 00 00 00 gives 100.0.
                        Byte[] newbuff = new Byte[8];
                        newbuff[0] = buff[i + 7];
                        newbuff[1] = buff[i + 6];
                        newbuff[2] = buff[i + 5];
                        newbuff[3] = buff[i + 4];
                        newbuff[4] = buff[i + 3];
                        newbuff[5] = buff[i + 2];
                        newbuff[6] = buff[i + 1];
                        newbuff[7] = buff[i];


                        double data = BitConverter.ToDouble(newbuff, 0);
                        datalist.Add(data);
                        newbuff = null;
                        i = i + 8;
                    }
                    else if (type == AFM0type.boolean)
                    {
                        // Any non-zero byte is read as true.
                        datalist.Add(buff[i] != 0);
                        i = i + 1;
                    }
                    else if (type == AFM0type.strings)
                    {
                        // A string is a two-byte big-endian length followed by that many UTF-8
                        // bytes; for example, 00 05 followed by hello.
                        Int16 len = (Int16)((buff[i + 1] | (buff[i] << 8)));
                        i = i + 2;
                        datalist.Add(System.Text.Encoding.UTF8.GetString(buff, i, len));
                        i = i + len;
                    }
                    else if (type == AFM0type.objects)
                    {
                        // An object is a series of pairs, each a 2-byte key length, the key, then
                        // one value parsed by a recursive single-value call. A key length of zero
                        // ends the object.
                        AMFObject obj = new AMFObject();
                        while (i < buff.Length)
                        {
                            Int16 keylen = (Int16)((buff[i + 1] | (buff[i] << 8)));
                            i = i + 2;
                            if (keylen > 0)
                            {
                                string key = System.Text.Encoding.UTF8.GetString(buff, i, keylen);
                                i = i + keylen;

                                System.Collections.ArrayList value = Parse(buff, ref i, true);
                                // A value that produces nothing, such as null or undefined, leaves
                                // its key out. A repeated key makes Hashtable.Add throw, and the
                                // catch then ends the whole parse without adding this object.
                                if (value.Count > 0) obj.Add(key, value[0]);

                            }
                            else
                            {
                                break;
                            }
                        }

                        datalist.Add(obj);
                        // Skips the object-end marker 09 that follows the empty key 00 00.
                        i = i + 1;
                    }
                    else if (type == AFM0type.objectend)
                    {
                        //ignore
                    }
                    else if (type == AFM0type.nulls || type == AFM0type.undefined)
                    {
                        //ignore
                    }
                    else if (type == AFM0type.strictarray)
                    {
                        // A strict array is a 4-byte big-endian count followed by that many
                        // values. Each value is added as its own entry of datalist, not as one
                        // nested list.
                        int arraycount = (buff[i + 3] | (buff[i + 2] << 8) | (buff[i + 1] << 16)) | (buff[i] << 24);
                        i = i + 4;

                        for (int j = 0; j < arraycount; j++)
                        {
                            System.Collections.ArrayList list = Parse(buff, ref i, true);
                            datalist.Add(list[0]);
                        }

                    }
                    else
                    {
                        //不支持
                        Int16 len = (Int16)((buff[i + 1] | (buff[i] << 8)));
                        i = i + 2;
                        i = i + 1;
                    }

                    // A null or undefined value still counts as the single value, so the list
                    // returned for it is empty.
                    if (bSingleValue)
                    {
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
            return datalist;
        }



        /// <summary>
        /// Holds an object's properties in a Hashtable keyed by property name. Add throws
        /// ArgumentException for a key that is already present.
        /// </summary>
        public class AMFObject
        {
            public System.Collections.Hashtable m_KeyValuePairs = new System.Collections.Hashtable();
            public void Add(string key, object value)
            {
                m_KeyValuePairs.Add(key, value);
            }
        }

    }
    #endregion

    #region cmdmsg_amf0 response

    /// <summary>
    /// Command message body. Read takes exactly ireadsize bytes from the stream and decodes every
    /// AMF0 value in them into m_datalist. GetSize returns 0 and Write writes nothing.
    /// </summary>
    class RtmpChunkPayload_cmdmsg_amf0 : RtmpChunkPayload
    {
        public override UInt32 GetSize()
        {
            return 0;
        }
        public override void Read(Stream stream, int ireadsize)
        {
            //需要将它读出来
            Byte[] buff = RtmpParent.ReadStream(stream, ireadsize);
            // The whole body is read before parsing, so the stream sits at the next chunk even
            // when Parse stops early.
            int i = 0;

            m_datalist = RtmpAMF0.Parse(buff, ref i, false);
            buff = null;


        }
        public override void Write(Stream stream)
        {
        }

        /// <summary>
        /// Decoded values in the order they appear; null until Read has run.
        /// </summary>
        private System.Collections.ArrayList m_datalist = null;

    }

    #endregion
}
