using System;

namespace LanveNia
{
    public class WirelessProfileXml
    {
        public string connectionType = "";

        public void Parse(string xml)
        {
            connectionType = getvalue("connectionType", xml);
        }

        internal static string getvalue(string fieldname, string xml)
        {
            int start = xml.IndexOf(string.Format("<{0}>", fieldname));
            if (start < 0) return "";
            // Searching from start + fieldname.Length is enough to skip the opening tag; returns ""
            // when either tag is missing, so callers never see null.
            int end = xml.IndexOf(string.Format("</{0}>", fieldname), start + fieldname.Length);
            if (end < 0) return "";
            // Skip the name plus '<' and '>'; e.g. "connectionType" (14 chars) at 0 gives content
            // start 16.
            start = start + fieldname.Length + 2;
            return xml.Substring(start, end - start);
        }
    }
}
