/*
 * Parses and formats the npt time range of an RTSP Range header, holding start and end as doubles
 * read and written with the invariant culture.
 */
using System;

namespace IxvoTor
{
    public class NptTimeRange
    {
        public double StartTime = 0.0;
        public double EndTime = 0.0;
        public double Duration { get { return EndTime - StartTime; } }

        /// <summary>
        /// Example: "Range: npt=0-54.6" gives 0 and 54.6. Any parse failure is swallowed, so fields
        /// already set stay. "npt=5-" sets StartTime to 5 and leaves EndTime at 0, because the
        /// empty end fails to convert.
        /// </summary>
        public NptTimeRange(String nptstring)
        {
            try
            {
                int nptpos = nptstring.IndexOf("npt=");
                if (nptpos >= 0)
                {
                    String npts = nptstring.Substring(nptpos + 4);
                    String[] tss = npts.Split('-');
                    if (tss.Length == 2)
                    {
                        StartTime = Convert.ToDouble(tss[0], System.Globalization.CultureInfo.InvariantCulture);
                        EndTime = Convert.ToDouble(tss[1], System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// time range convert to like "npt=0-54.60";
        /// <para>if time range is 0-0,convert to "npt=now-"</para>
        /// </summary>
        public String ToString()
        {
            if (StartTime == 0 && EndTime == 0)
            {
                return "npt=now-";
            }
            else
                return String.Format(System.Globalization.CultureInfo.InvariantCulture, "npt={0}-{1}", StartTime, EndTime);
        }
    }
}
