/*
 * Reads RTMP chunks from a stream in an endless loop. Each chunk's basic header chooses one of the
 * four message-header types, and the extended timestamp is read when the 24-bit field is 0xFFFFFF.
 * Message lengths from type 0 and 1 headers are remembered per chunk stream so type 2 and 3 chunks
 * can be sized. Only a Window Acknowledgement Size message becomes an RtmpChunk, which procMsg
 * writes to the bound write stream. Other payloads are read and dropped.
 */
using System;
using System.IO;

namespace IxvoTor.RTMP
{
    class RtmpClient
    {
        /// <summary>
        /// These streams are set by Binding. Write does nothing while the write stream is null.
        /// </summary>
        private Stream m_streamForRead = null;
        private Stream m_streamForWrite = null;
        byte[] buffer4 = new byte[4];
        System.Collections.Generic.Dictionary<int, int> m_messagelength = new System.Collections.Generic.Dictionary<int, int>();  // chunk stream id -> length of its last message, which type 2 and 3 headers reuse


        /// <summary>
        /// Read takes its stream as an argument, so reading does not depend on this binding, but
        /// replies do.
        /// </summary>
        public void Binding(Stream readstream, Stream writestream)
        {
            m_streamForRead = readstream;
            m_streamForWrite = writestream;
        }

        /// <summary>
        /// A null chunk, meaning no reply was built for this message, is ignored.
        /// </summary>
        private void procMsg(RtmpChunk chunk)
        {
            if (chunk == null) return;
            Write(chunk);
        }


        public void Write(RtmpChunk chunk)
        {
            if (m_streamForWrite == null) return;
            chunk.Write(m_streamForWrite);
        }
        public void Read(Stream stream)
        {
            // index is handed by reference to each basic-header read and persists across chunks.
            int index = 0;
            while (true)
            {
                RtmpChunk l_chunk = null;//处理单个chunk

                RtmpChunkBasicHeader l_baseheader = new RtmpChunkBasicHeader();
                RtmpParent l_msgheader = null;
                UInt32 l_extendedtime = 0;

                l_baseheader.Read(stream, ref index);

                // Type 0 carries a full header, and its length is stored for later type 2 and 3
                // chunks on the same chunk stream.
                if (l_baseheader.m_fmt == 0)
                {
                    RtmpChunkMessageHeaderType0 l_msgheader0 = new RtmpChunkMessageHeaderType0();
                    l_msgheader0.Read(stream);
                    l_msgheader = l_msgheader0;
                    m_messagelength[l_baseheader.m_chunk_id] = l_msgheader0.m_messagelength;

                    // 0xFFFFFF in the 24-bit timestamp means a 4-byte extended timestamp follows
                    // the message header.
                    if (l_msgheader0.m_timestamp == 0x00FFFFFF)
                    {
                        l_extendedtime = RtmpParent.ReadInteger4Byte(stream);
                    }


                    // An AMF0 command body is parsed, but no reply chunk is built for it.
                    if (l_msgheader0.m_messageTypeID == RtmpMsgType.cmdmsg_amf0)
                    {
                        RtmpChunkPayload_cmdmsg_amf0 l_body = new RtmpChunkPayload_cmdmsg_amf0();
                        l_body.Read(stream, l_msgheader0.m_messagelength);
                    }
                    else if (l_msgheader0.m_messageTypeID == RtmpMsgType.WindowAcknowledgementSize)
                    {
                        RtmpChunkPayload_WindowAcknowledgementSize l_body = new RtmpChunkPayload_WindowAcknowledgementSize();
                        // The acknowledgement window is always read as 4 bytes.
                        l_body.Read(stream, 4);
                        // This is the only case that produces a chunk, so it is the only message
                        // answered through procMsg.
                        l_chunk = RtmpChunk.Create(l_baseheader, l_msgheader, l_extendedtime, l_body);
                    }
                    else
                    {
                        // The payload of any other message type is consumed so the stream stays
                        // aligned on the next chunk.
                        RtmpParent.ReadStream(stream, l_msgheader0.m_messagelength);
                    }


                }
                else if (l_baseheader.m_fmt == 1)
                {
                    RtmpChunkMessageHeaderType1 l_msgheader1 = new RtmpChunkMessageHeaderType1();
                    l_msgheader1.Read(stream);
                    m_messagelength[l_baseheader.m_chunk_id] = l_msgheader1.m_messagelength;

                    if (l_msgheader1.m_timestamp_delta == 0x00FFFFFF)
                    {
                        l_extendedtime = RtmpParent.ReadInteger4Byte(stream);
                    }
                    // A type 1 header has its own length, but its payload is always skipped.
                    RtmpParent.ReadStream(stream, l_msgheader1.m_messagelength);

                }
                else if (l_baseheader.m_fmt == 2)
                {
                    RtmpChunkMessageHeaderType2 l_msgheader2 = new RtmpChunkMessageHeaderType2();
                    l_msgheader2.Read(stream);

                    if (l_msgheader2.m_timestamp_delta == 0x00FFFFFF)
                    {
                        l_extendedtime = RtmpParent.ReadInteger4Byte(stream);
                    }
                    // A type 2 header has no length, so the stored one is used. A chunk stream id
                    // never seen in a type 0 or 1 header throws KeyNotFoundException from the
                    // dictionary.
                    RtmpParent.ReadStream(stream, m_messagelength[l_baseheader.m_chunk_id]);
                }
                else if (l_baseheader.m_fmt == 3)
                {
                    // A type 3 chunk has no message header, so only the stored length sizes the
                    // payload.
                    RtmpParent.ReadStream(stream, m_messagelength[l_baseheader.m_chunk_id]);
                }


                procMsg(l_chunk);

            }

        }

    }
}
