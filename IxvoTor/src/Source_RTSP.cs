/*
 * Relays a remote RTSP stream through an RtspClient. Open connects with Stream_Callback as the
 * handler and then starts the player, after which the client drives this class through callbacks.
 * A description callback creates the video and audio tracks and builds the SDP, and each
 * media-unit callback wraps the unit and queues it on the track that matches its codec. CheckData
 * and IsPlayPossible only inspect the tracks the callback has filled, and Close stops the client
 * before the base class closes the tracks.
 */
using System;


namespace IxvoTor
{
    /// <summary>
    /// Relays a remote RTSP stream. Tracks come from the DESCRIBE SDP, and media units arrive
    /// through the callback.
    /// </summary>
    class Source_RTSP : Source
    {
        RtspClient m_rtspClient = null;


        /// <summary>
        /// Each status carries its own argument types. param1 and param2 are cast without checks,
        /// so a payload of another type throws InvalidCastException out of the callback.
        /// </summary>
        private void Stream_Callback(RTSP_Callback_Status status, object param1, object param2)
        {
            switch (status)
            {
                case RTSP_Callback_Status.RTSP_DESCRIPTION:
                    {
                        SDP sdp = new SDP();
                        sdp.Parse((string)param1);
                        if (sdp.m_video != null)
                        {
                            // Tracks are created only once, so a repeated DESCRIBE does not
                            // replace the existing ones.
                            if (m_VideoTrack == null)
                            {
                                m_VideoTrack = new StreamTrack((uint)sdp.m_video.m_TypeID, sdp.m_video.m_rtpmatp.codec);
                                m_VideoTrack.ConfigCodecInfo(sdp);
                            }
                        }
                        if (sdp.m_audio != null)
                        {
                            if (m_AudioTrack == null)
                            {
                                m_AudioTrack = new StreamTrack( (uint)sdp.m_audio.m_TypeID, sdp.m_audio.m_rtpmatp.codec);
                                m_AudioTrack.ConfigCodecInfo(sdp);
                            }
                        }
                        // Runs after every DESCRIBE. UpdateSDPContent keeps its first non-empty
                        // result, so this only builds an SDP that is not built yet. Media units
                        // never trigger a rebuild, so only a later DESCRIBE can retry.
                        UpdateSDPContent();
                    }
                    break;
                case RTSP_Callback_Status.Mediaunit_OLD:
                    {
                        MediaUnit munit = (MediaUnit)param1;
                        StreamMediaUnit ms_munit = new StreamMediaUnit();
                        ms_munit.MediaData = munit.m_data;
                        // The incoming unit has a single timestamp, so decode and render times are
                        // equal and the unit carries no reordering offset.
                        ms_munit.DecodeTime = munit.m_time;
                        ms_munit.RenderTime = munit.m_time;

                        
                        // A unit whose codec is neither video nor audio, or one that arrives
                        // before its track exists, leaves track null and is dropped.
                        if (Codec.IsVideo(munit.m_codec) == true)
                            ms_munit.track = m_VideoTrack;
                        else if (Codec.IsAudio(munit.m_codec) == true)
                        {
                            ms_munit.track = m_AudioTrack;
                        }
                        if (ms_munit.track != null)
                            ms_munit.track.AddMediaUnit(ref ms_munit);
                    }
                    break;
                case RTSP_Callback_Status.recv_RTP:
                    {
                        RtpPacket packet = (RtpPacket)param1;
                        RtspTrackKind track = (RtspTrackKind)param2;
                        if (track == RtspTrackKind.audio)
                        { 
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Connect must succeed first because it registers Stream_Callback. Only after that does
        /// StartPlayer start streaming on the given port, with bTCP passed through.
        /// </summary>
        public override bool Open(string pathOrUrl, int port, bool bTCP, object extra0)
        {
            m_rtspClient = new RtspClient();
            m_rtspClient.BindingLog(m_log);
            if (m_rtspClient.Connect(pathOrUrl, new deletage_Stream_Callback(Stream_Callback)) == false)
                return false;
            if (m_rtspClient.StartPlayer(port, 0, false,false,false , "", RTSP_Callback_ImageDataKind.NO, false, bTCP) == false)
            {
                return false;
            }

            return true;
        }



        public override void Close()
        {
            if (m_rtspClient != null)
            {
                // The client is ended first, and then base.Close closes both tracks and sets them
                // to null.
                m_rtspClient.EndPlayer(true);
                m_rtspClient = null;
            }
            base.Close();
        }

        /// <summary>
        /// Adds no data of its own. It only reports whether the callback has already buffered any
        /// units.
        /// </summary>
        public override bool CheckData()
        {
            bool bret = false;
            try
            {
                if (m_VideoTrack != null && m_bVideoEnable == true)
                {
                    if (m_VideoTrack.BufferedUnitCount > 0)
                        bret = true;
                }
                if (m_AudioTrack != null && m_bAudioEnable == true)
                {
                    if (m_AudioTrack.BufferedUnitCount > 0)
                        bret = true;
                }
            }
            catch (Exception e)
            {
                WriteLog(e);
            }
            return bret;
        }


        /// <summary>
        /// Becomes true as soon as a DESCRIBE has produced either track, even if the SDP could not
        /// be built yet.
        /// </summary>
        public override bool IsPlayPossible()
        {
            if (m_VideoTrack != null || m_AudioTrack != null)
                return true;
            return false;
        }
    }

}
