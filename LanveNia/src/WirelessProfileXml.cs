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
            int a = xml.IndexOf(string.Format("<{0}>", fieldname));
            if (a < 0) return "";
            // Searching from a + fieldname.Length is enough to skip the opening tag; returns ""
            // when either tag is missing, so callers never see null.
            int a2 = xml.IndexOf(string.Format("</{0}>", fieldname), a + fieldname.Length);
            if (a2 < 0) return "";
            // Skip the name plus '<' and '>'; e.g. "connectionType" (14 chars) at 0 gives content
            // start 16.
            a = a + fieldname.Length + 2;
            return xml.Substring(a, a2 - a);
        }
    }
}
