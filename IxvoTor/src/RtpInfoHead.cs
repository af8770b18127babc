/*
 * Parses one RTP-Info entry of url, seq and rtptime items separated by ';', handing the url to
 * RtspRequestUri.Set.
 */
using System;

namespace IxvoTor
{
    public class RtpInfoHead//url=;seq=;rtptime=
    {
        public RtspRequestUri url = new RtspRequestUri();
        public UInt64 seq = 0;
        public UInt32 rtptime = 0;

        public void Set(string rtp_infohead_value)
        {
            String[] infoitems = rtp_infohead_value.Split(';');
            String[] infoparam;
            foreach (String item in infoitems)
            {
                infoparam = new String[2];
                int dv = item.IndexOf('=');
                if (dv > 0)
                {
                    infoparam[0] = item.Substring(0, dv);
                    infoparam[1] = item.Substring(dv + 1);
                    if (infoparam[0] == "seq")
                        seq = Convert.ToUInt64(infoparam[1]);
                    else if (infoparam[0] == "rtptime")
                        rtptime = Convert.ToUInt32(infoparam[1]);
                    else if (infoparam[0] == "url")
                        url.Set(infoparam[1]);
                }
            }
        }
    }
}
