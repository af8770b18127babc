/*
 * Plays an RTSP stream into a window. The caller binds a window handle and draw area, sets the URL
 * and receiver port, then calls Play. Play connects an RtspClient, creates a named auto-reset
 * event and passes its name to the client, hands a play thread to a monitor, and starts the
 * client. The thread waits on the event, copies each decoded frame into its own Bitmap and invokes
 * UpdateImage on the UI thread, which draws the frame and updates m_PlayStatus. Stop tears these
 * down in reverse.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace IxvoTor
{
    public class RtspPlayer
    {
        IntPtr m_ViewerHandle = IntPtr.Zero;
        string m_url = "";
        RtspClient m_client = null;
        int m_receiverport = 8110;
        System.Threading.EventWaitHandle m_imgupdateevent = null;
        RtspThreadMonitor m_ThreadMonitor = new RtspThreadMonitor();
        Bitmap DecodedBitmap = null;
        System.Windows.Forms.Control m_viewcontrol = null;
        /// <summary>
        /// Play sets this to Start, UpdateImage sets it to Playing after each draw or to End once
        /// the client stops, and Stop sets it to End. The play thread reads it on each timeout.
        /// </summary>
        public RtspPlayerStatus m_PlayStatus = RtspPlayerStatus.End;
        System.Drawing.Rectangle m_viewarea = new Rectangle();

        delegate void delegate_UpdateImage();

        /// <summary>
        /// Must be called before Play, since the play thread invokes on m_viewcontrol.
        /// Control.FromHandle returns null for a handle that is not a control of this process.
        /// </summary>
        public void BindViewHandle(IntPtr ViewHandle, System.Drawing.Rectangle drawarea)
        {
            m_ViewerHandle = ViewHandle;
            m_viewcontrol = System.Windows.Forms.Control.FromHandle(ViewHandle);
            m_viewarea = drawarea;
        }

        public void SetRTSPUrl(string url)
        {
            m_url = url;
        }

        public void SetReceiverPort(int iport)
        {
            m_receiverport = iport;
        }
        /// <summary>
        /// 生データストリームの録画
        /// </summary>
        /// <param name="filepath">生データストリーム保存ファイルローカルパス</param>
        public void StartRecord(string filepath)
        {
            if (m_client != null)
            {
                m_client.BeginSaveFile(filepath);
            }
        }
        /// <summary>
        /// 生データストリームの録画終了
        /// </summary>
        public void EndRecord()
        {
            if (m_client != null)
            {
                m_client.EndSaveFile();
            }
        }




        public ObderelRtspStaus Play()
        {
            try
            {
                m_PlayStatus = RtspPlayerStatus.Start;

                if (m_client != null)
                {
                    return ObderelRtspStaus.alreadyrun;
                }

                m_client = new RtspClient();
                // A failed connect clears m_client, so a later Play call is not refused as already
                // running.
                if (!m_client.Connect(m_url, null))
                {
                    m_client = null;
                    return ObderelRtspStaus.cannottostreamserver;
                }

                // The name is taken from the tick count and handed to the client. Because the
                // event is auto-reset, each successful WaitOne in the play thread consumes one
                // signal.
                string eventname = Environment.TickCount.ToString();
                m_imgupdateevent = new EventWaitHandle(false, EventResetMode.AutoReset, eventname);
                m_client.SetStreamImgUpdateEvent(eventname);

                m_ThreadMonitor = new RtspThreadMonitor();
                m_ThreadMonitor.Create(new Thread(new ThreadStart(ThreadForPlay)));

                // If the client cannot start, Stop deletes the monitor and its thread, ends the
                // client and closes the event. This leaves the player ready for another Play.
                if (!m_client.StartPlayer(m_receiverport, 0d, false, false, false, "", RTSP_Callback_ImageDataKind.BMP, true, false))
                {
                    Stop();
                    return ObderelRtspStaus.cannotplay;
                }
            }
            catch (Exception exp)
            {
                return ObderelRtspStaus.unknownerr;
            }

            return ObderelRtspStaus.success;
        }

        public void Stop()
        {
            try
            {
                m_PlayStatus = RtspPlayerStatus.End;

                // The monitor is deleted before the client and the event that its thread reads are
                // released.
                if (m_ThreadMonitor != null)
                {
                    m_ThreadMonitor.Delete(true);
                    m_ThreadMonitor = null;
                }
                if (m_client != null)
                {
                    m_client.EndPlayer(true);
                    m_client = null;
                }

                if (m_imgupdateevent != null)
                {
                    m_imgupdateevent.Close();
                    m_imgupdateevent = null;
                }

                // The player's copy of the frames is released together with the session. Refresh
                // then repaints over the last drawn frame.
                if (DecodedBitmap != null)
                {
                    DecodedBitmap.Dispose();
                    DecodedBitmap = null;
                }

                if (m_viewcontrol != null) m_viewcontrol.Refresh();
            }
            catch (Exception exp)
            {
            }
            return;
        }

        /// <summary>
        /// Waits up to 1000 ms per pass for a frame signal. On a timeout, if the client is no
        /// longer playing while the status is Playing, it still invokes UpdateImage so the status
        /// becomes End. Any exception ends the loop, and ThreadExit runs in every case.
        /// </summary>
        void ThreadForPlay()
        {
            try
            {
                int imglen = 0;
                while (true)
                {
                    if (!m_ThreadMonitor.IsContinue)
                    {
                        break;
                    }
                    if (m_imgupdateevent.WaitOne(1000, false))
                    {
                        // Each decoded frame is copied into the player's own Bitmap of the frame
                        // size, built on the first frame: a Bitmap over the client's buffer draws
                        // nothing under Mono.
                        IntPtr bitmapdata = IntPtr.Zero;
                        int stride = 0;
                        int width = 0;
                        int height = 0; ;

                        if (m_client != null)
                        {
                            bitmapdata = m_client.DecodedImgData(ref imglen);
                            // These come from the client's SDP frame size, with the stride for
                            // 24-bit rows of that width. Without a client all stay 0 and nothing
                            // is built or copied.
                            stride = Decoder_H264.GetBMPStride(m_client.m_sdp.m_video.m_framesize.width, 24);
                            width = m_client.m_sdp.m_video.m_framesize.width;
                            height = m_client.m_sdp.m_video.m_framesize.height;
                        }
                        // Built only once, while null, from the first frame size that is nonzero.
                        if (DecodedBitmap == null && stride != 0 && width != 0 && height != 0)
                        {
                            DecodedBitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
                        }
                        if (DecodedBitmap != null && bitmapdata != IntPtr.Zero)
                        {
                            CopyFrame(bitmapdata, stride);
                        }
                        // Invoke blocks until UpdateImage finishes on the UI thread. The recheck
                        // skips it once the monitor has been told to stop.
                        if (m_ThreadMonitor.IsContinue) m_viewcontrol.Invoke(new delegate_UpdateImage(UpdateImage));
                    }
                    else
                    {
                        if (m_ThreadMonitor.IsContinue && !m_client.IsPlaying() && m_PlayStatus == RtspPlayerStatus.Playing)
                            m_viewcontrol.Invoke(new delegate_UpdateImage(UpdateImage));
                    }
                }

            }
            catch (Exception exp)
            {
            }

            m_ThreadMonitor.ThreadExit();
        }
        /// <summary>
        /// Copies the client's decoded frame, its rows stride bytes apart, into DecodedBitmap.
        /// </summary>
        void CopyFrame(IntPtr bitmapdata, int stride)
        {
            BitmapData data = DecodedBitmap.LockBits(new Rectangle(0, 0, DecodedBitmap.Width, DecodedBitmap.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            byte[] row = new byte[DecodedBitmap.Width * 3];
            for (int y = 0; y < DecodedBitmap.Height; y++)
            {
                Marshal.Copy(bitmapdata + y * stride, row, 0, row.Length);
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }
            DecodedBitmap.UnlockBits(data);
        }

        /// <summary>
        /// Runs on the UI thread and draws DecodedBitmap scaled into m_viewarea on a Graphics made
        /// from the stored handle. If no frame exists yet, DrawImage throws on the null bitmap and
        /// the catch leaves the status unchanged.
        /// </summary>
        void UpdateImage()
        {
            try
            {
                Graphics viewgraphics;
                viewgraphics = System.Drawing.Graphics.FromHwnd(m_ViewerHandle);
                viewgraphics.DrawImage(
                    DecodedBitmap,
                    m_viewarea.Left,
                    m_viewarea.Top,
                    m_viewarea.Width,
                    m_viewarea.Height
                    );
                viewgraphics.Dispose();
                m_PlayStatus = RtspPlayerStatus.Playing;
                if (m_client != null)
                {
                    if (!m_client.IsPlaying())
                    {
                        m_PlayStatus = RtspPlayerStatus.End;
                    }
                }
            }
            catch (Exception expp)
            {
            }
        }
    }
}
