/*
 * Receives an MPEG-2 transport stream on a socket and turns it into tracks. CheckData takes one
 * received chunk, buffers it and cuts out each complete 188-byte packet that starts with a sync
 * byte. It feeds each packet to the TS_DePacket, which gives back completed PES packets. The first
 * video PES and the first audio PES create the tracks. Each PES becomes a media unit, queued only
 * once the SDP text could be built. IsPlayPossible reports whether a PAT has been seen.
 */
using System;
using System.Collections.Generic;




namespace IxvoTor
{

    class Source_MPEG2TS : Source
    {
        StreamSocket m_socket;
        /// <summary>
        /// Keeps bytes between calls, so a packet split across two received chunks is completed by
        /// the later one.
        /// </summary>
        MemoryStreamForReadWrite m_recvStream;
        TS_DePacket DePacket;
        /// <summary>
        /// Open replaces this default with the port it is given.
        /// </summary>
        private int m_Port = 8803;

        /// <summary>
        /// pathOrUrl and extra0 are not used. The socket is opened on the given port with bTCP
        /// passed through, and Open fails if the socket cannot open.
        /// </summary>
        public override bool Open(string pathOrUrl, int port, bool bTCP, object extra0)
        {
            m_Port = port;
            m_socket = new StreamSocket();
            m_recvStream = new MemoryStreamForReadWrite();
            m_recvStream.Open();

            DePacket = new TS_DePacket();

            if (m_socket.Open("", 0, m_Port, bTCP) == false)
            {
                return false;
            }

            return true;
        }

        public override bool IsPlayPossible()
        {
            // Needs Open first, since the depacketizer is created there.
            return DePacket.IsPATExist;
        }

        /// <summary>
        /// Handles one received chunk per call and returns false when none is waiting. The raw
        /// chunk goes to the packet file without a length prefix. The result is set by each packet
        /// that gets synced and cleared by an exception.
        /// </summary>
        public override bool CheckData()
        {
            bool bret = false;
            byte[] data = m_socket.Dequeue_RecvData();
            if (data == null || data.Length ==0) return false;
            
            SavePack(data, false);

            m_recvStream.WriteStream(data);

        
             // Runs while a full packet's worth of bytes is buffered; bytes skipped while looking
             // for the sync byte are discarded.
             while (m_recvStream.GetReadable() >= 188)
             {
                try
                {
                    StreamTrack track = null;
                    StreamMediaUnit munit = null;

                    byte[] dataTSPack = new byte[188];
                    int cnt;
                    // Skips bytes until the 0x47 sync byte is found, then reads the other 187
                    // bytes of the packet. A packet not all received yet is left in the buffer.
                    while (true)
                    {
                        if (m_recvStream.GetReadable() < 188)
                        {
                            dataTSPack = null;
                            break;
                        }
                        cnt = m_recvStream.ReadStream(dataTSPack, 0, 1);
                        if (cnt == 1 && dataTSPack[0] == SmStreamDefine.TS_SYNCBYTE)
                        {
                            cnt = m_recvStream.ReadStream(dataTSPack, 1, 188 - 1);
                            break;
                        }
                        if (cnt != 1)
                        {
                            dataTSPack = null;
                            break;
                        }

                    }
                    if (dataTSPack != null)
                    {
                        
                        bret = true;

                        List<TsPacket> tsPackets = TsPacket.CreateFromData(dataTSPack, 0, dataTSPack.Length);

                        foreach (TsPacket pac in tsPackets)
                        {
                            track = null;
                            munit = null;

                            // A null result is logged and the callback is skipped for that packet;
                            // completed PES are checked either way.
                            TS_PID_INFO info = DePacket.AppendPacket(pac);
                            if (info == null)
                            {
                                WriteLog("[StreamReceiver] Faile PES Complete");
                            }
                            else if (m_callback != null)
                            {
                                m_callback.Invoke(RTSP_Callback_Status.recv_TS, pac, null);
                            }
                            PES_Packet pes = DePacket.GetCompletedPES();
                            if (pes != null)
                            {
                                // Tracks are created from the first video PES and the first audio
                                // PES, with its PID as the track ID. A PES of any other codec gets
                                // no track and is dropped.
                                CodecKind codec = pes.m_pid_info.GetCodec();
                                if (Codec.IsVideo(codec) == true)
                                {
                                    if (m_VideoTrack == null)
                                    {
                                        m_VideoTrack = new StreamTrack((uint)pes.m_pid_info.PID, pes.m_pid_info.GetCodec());

                                    }
                                    track = m_VideoTrack;
                                }
                                else if (Codec.IsAudio(codec) == true)
                                {
                                    if (m_AudioTrack == null)
                                        m_AudioTrack = new StreamTrack((uint)pes.m_pid_info.PID, pes.m_pid_info.GetCodec());
                                    track = m_AudioTrack;
                                }

                                if (track != null)
                                {
                                    munit = new StreamMediaUnit();
                                    munit.MediaData = pes.ESStream;
                                    // DTS becomes the decode time and PTS the render time.
                                    munit.DecodeTime = pes.DTS;
                                    munit.RenderTime = pes.PTS;
                                    munit.track = track;

                                    // Codec info is refreshed from every unit and SDP building is
                                    // retried until it succeeds. Units that arrive before then are
                                    // dropped instead of queued.
                                    track.ConfigCodecInfo(munit, 0 );
                                    UpdateSDPContent();
                                    if (m_SDPContent.Length > 0)
                                        track.AddMediaUnit(ref munit);
                                }

                            }
                        }
                    }
                    else
                    {
                        WriteLog("tsbuffer is null");
                    }

                }
                catch(Exception e)
                {
                    // After an exception is logged, the loop carries on with the remaining
                    // buffered bytes.
                    WriteLog(e);
                    bret = false;
                }
            }
            
            return bret;
        }

        public override void Close()
        {
            // Releases the socket and buffer and drops the depacketizer, then the base closes the
            // tracks and log.
            if (m_socket != null)
            {
                m_socket.Close();
                m_socket = null;
            }
            if (m_recvStream != null)
            {
                m_recvStream.Close();
                m_recvStream = null;
            }
            if (DePacket != null)
                DePacket = null;

            base.Close();
        }
    }

}
