/*
 * Reads an RTP and RTCP port pair written as "5000-5001"; a string without '-' leaves both ports
 * unchanged.
 */
using System;

namespace IxvoTor
{
    public class RtpPortPair
    {
        public int RTP_Port = 0;
        public int RTCP_Port = 0;

        public void Set(string pairstring)
        {
            int start = pairstring.IndexOf('-');
            if (start >= 0)
            {
                RTP_Port = Convert.ToInt32(pairstring.Substring(0, start));
                RTCP_Port = Convert.ToInt32(pairstring.Substring(start + 1));
            }
        }
    }
}
