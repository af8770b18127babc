using System;

namespace IxvoTor
{
    #region RtspRequestUri
    public class RtspRequestUri
    {
        public String m_ContentUrl = "";
        public String m_ContentSubUrl = "";
        public String m_ContentID = "";


        public String m_ServerIP_Domain = "";
        /// <summary>
        /// Set falls back to this port when the URL names none.
        /// </summary>
        public int m_ServerPort = 554;
        public String m_authID = "";
        public String m_authPWD = "";

        public string m_RequestUrlWithoutPort
        {
            get
            {
                return String.Format("rtsp://{0}{1}", m_ServerIP_Domain, m_ContentSubUrl);
            }
        }

        public void Set(String url)
        {
            try
            {
                String u = url;
                String up = "";
                int s = u.IndexOf("://"); //min length 7,rtsp://a.b.c/d/e.sdp

                String urlheader = u.Substring(0, s);

                s = s + 3;
                int urldv = u.IndexOf('/', s);
                // A URL may end at the host and port, e.g. rtsp://a.b.c:554.
                if (urldv < 0) urldv = u.Length;

                String urlbody = u.Substring(s, urldv - s);

                int authpos = urlbody.IndexOf('@');

                if (authpos > 0) //exist authorization string
                {
                    string[] authuser = urlbody.Split(new char[] { ':', '@' });

                    // Credentials are taken only when splitting the host part on ':' and '@'
                    // yields three or more pieces, and the first two become user and password.
                    if (authuser.Length >= 3)
                    {
                        m_authID = authuser[0];
                        m_authPWD = authuser[1];
                        urlbody = urlbody.Substring(authpos + 1);
                    }
                }

                String IP = "";
                int Port = 554;
                s = urldv + 1;
                int portdv = urlbody.IndexOf(':');

                if (portdv > 0)
                {
                    IP = urlbody.Substring(0, portdv);
                    Port = Convert.ToInt32(urlbody.Substring(portdv + 1));
                }
                else
                    IP = urlbody;

                // s is one past the path slash, so this keeps the path from its '/'. With no path
                // the sub URL is empty.
                up = u.Substring(s - 1);

                m_ContentUrl = url;
                m_ContentID = Guid.NewGuid().ToString();
                m_ServerIP_Domain = IP;
                m_ServerPort = Port;
                m_ContentSubUrl = up;
                
                
            }
            catch (Exception e)
            {
                // An unreadable URL names no server, so callers do not go on to the last one.
                m_ServerIP_Domain = "";
            }
        }
    }
    #endregion
}
