/*
 * Parses an RTSP RTP-Info header into one RTPINFO per stream, holding its start sequence number
 * and RTP timestamp, kept in a SortedList by track id.
 */
using System;
using System.Collections.Generic;

namespace IxvoTor
{
    public class PlayInfo
    {
        public NptTimeRange timerange = null;


        public class RTPINFO
        {
            public int m_trackID = 0;
            public UInt32 m_iStartTime = 0;
            public UInt64 m_uStartLongSeq = 0;
        }


        public SortedList<int, RTPINFO> m_rtpinfo = new SortedList<int, RTPINFO>();

        public void SetFromRTPInfoString(String str)
        {

            // Splitting on both "," and "url=" separates the entries. "url=" is put back below so
            // each entry parses as key=value items.
            String[] rtpis = str.Split(new String[] { ",", "url=" }, StringSplitOptions.RemoveEmptyEntries);
            m_rtpinfo.Clear();
            foreach (String rtpi in rtpis)
            {
                if (rtpi.Trim() == "")
                    continue;
                String rtpientry = "url=" + rtpi;
                String[] items = rtpientry.Split(';');

                RTPINFO r = new RTPINFO();
                // An entry whose URL names no track id is keyed by its place in the header.
                r.m_trackID = m_rtpinfo.Count;

                foreach (String item in items)
                {
                    String[] pi = item.Split('=');
                    if (pi.Length < 2)
                        continue;
                    if (pi[0] == "seq")
                    {
                        r.m_uStartLongSeq = Convert.ToUInt64(pi[1]);
                    }
                    else if (pi[0] == "rtptime")
                    {
                        r.m_iStartTime = Convert.ToUInt32(pi[1]);
                    }
                    else if (pi[0] == "url" && pi.Length > 2)
                    {
                        if (pi[2] == "v")
                            r.m_trackID = 1;
                        else if (pi[2] == "a")
                            r.m_trackID = 2;
                        else if (!Int32.TryParse(pi[2], out r.m_trackID))
                            r.m_trackID = m_rtpinfo.Count;
                    }

                }

                // A repeated track id makes Add throw, since SortedList keys must be unique. A
                // non-numeric seq or rtptime also throws, as nothing here catches.
                m_rtpinfo.Add(r.m_trackID, r);
            }
        }
    }
}
