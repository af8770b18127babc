using System;

namespace LanveNia
{
    public class HttpRequestUri
    {
        public string m_ContentUrl = "";
        public string m_ContentSubUrl = "";
        public string m_ContentID = "";
        public string m_RequestUrlWithoutPort { get { return string.Format("http://{0}{1}", m_ServerIP_Domain, m_ContentSubUrl); } }
        public string m_ServerIP_Domain = "";
        public int m_ServerPort = 80;

        public void Set(string url)
        {
            try
            {
                string path = "";
                int pos = url.IndexOf("://");
                string head = url.Substring(0, pos);
                pos = pos + 3;
                int next = url.IndexOf('/', pos);
                string server_and_port = url.Substring(pos, next - pos);
                string server = "";
                int port = 80;
                pos = next + 1;

                next = server_and_port.IndexOf(':');
                // next > 0 ignores a colon in the first position. A port that is not a number
                // makes ToInt32 throw and aborts the whole Set.
                if (next > 0)
                {
                    server = server_and_port.Substring(0, next);
                    port = Convert.ToInt32(server_and_port.Substring(next + 1));
                }
                else server = server_and_port;

                // pos - 1 points at the slash after the host, so the path keeps its leading '/'.
                path = url.Substring(pos - 1);

                // Fields are assigned only after all parsing has succeeded, so a failed parse
                // never leaves them half updated.
                m_ContentUrl = url;
                m_ContentID = Guid.NewGuid().ToString();
                m_ServerIP_Domain = server;
                m_ServerPort = port;
                m_ContentSubUrl = path;
            }
            catch (Exception)
            {

            }
        }

    }
}
