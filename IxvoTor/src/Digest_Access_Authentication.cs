/*
 * Builds Digest Authorization header values from a server's challenge, using MD5 hashes over
 * colon-joined fields. Init must run first. It parses the challenge text, picks a qop, draws a
 * fresh client nonce, and stores the credentials and URL in fields. Each
 * GetHTTPAuthorizationHeader call then runs Digest, which advances the nonce count and computes
 * HA1, HA2 and the response into m_Response. The header is then formatted from those same fields.
 * The static GetResponse and Hash pair computes a simpler three-hash response that uses no
 * instance state.
 */
using System;
using System.Text;
using System.Security.Cryptography;


//
// http://www.voip-info.org/wiki/view/ReSIProcate+DigestAuthentication
//
namespace IxvoTor
{
    public class Digest_Access_Authentication
    {

        private string m_realm = null;
        private string m_domain = null;
        private string m_nonce = null;
        private string m_opaque = null;
        private string m_stale = null;

        private string m_algorithm = null;

        private string m_qop = null;

        private string m_cnonce = null;
        /// <summary>
        /// Nonce count sent as nc. Digest increments it before hashing, so the first request after
        /// Init sends 00000001 and the second sends 00000002.
        /// </summary>
        private int m_i_nonce = 0;//0자체가 none

        private string m_Response = "";
        private string m_username = "";
        private string m_userpwd = "";
        private string m_url = "";

        /// <summary>
        /// Each call advances the nonce count and recomputes the response, so build one header per
        /// request. The method must be the one on the request line, because Digest hashes it into
        /// HA2.
        /// </summary>
        public string GetHTTPAuthorizationHeader(string method)
        {
            Digest(method);
            string header = string.Format("Digest username=\"{0}\", realm=\"{1}\", nonce=\"{2}\", uri=\"{3}\", response=\"{4}\"",
                        m_username,
                        m_realm,
                        m_nonce,
                        m_url,
                        m_Response);
            // The server checks the response against the qop, nc and cnonce it was made with.
            if (m_qop == "auth" || m_qop == "auth-int")
                header += string.Format(", qop={0}, nc={1}, cnonce=\"{2}\"", m_qop, m_i_nonce.ToString("x8"), m_cnonce);
            if (m_opaque != null)
                header += string.Format(", opaque=\"{0}\"", m_opaque);
            return header;
        }
        private void Digest(string method)
        {
            m_i_nonce++;
            StringBuilder HA1 = new StringBuilder();
            HA1.Append(m_username);
            HA1.Append(":");
            HA1.Append(m_realm);
            HA1.Append(":");
            HA1.Append(m_userpwd);
            // HA1 is the hash of "username:realm:password", e.g. "user:cam:pw".
            string HA1h = ToHash(HA1);


            // MD5-sess rehashes HA1 with nonce and cnonce.
            if (m_algorithm != null && m_algorithm == "MD5-sess")
            {
                StringBuilder sb_ha1 = new StringBuilder();
                sb_ha1.Append(HA1h);
                sb_ha1.Append(":");
                sb_ha1.Append(m_nonce);
                sb_ha1.Append(":");
                sb_ha1.Append(m_cnonce);
                HA1h = ToHash(sb_ha1);
            }
            // HA2 is the hash of "method:uri", e.g. "DESCRIBE:/stream". A null URL stands as "/",
            // and a null method leaves only the colon before the URI.
            StringBuilder HA2 = new StringBuilder();
            if (method != null)
                HA2.Append(method);
            HA2.Append(":");
            if (m_url != null)
                HA2.Append(m_url);
            else
                HA2.Append("/");
            if (m_qop != null && m_qop == "auth-int")
            {
                // For auth-int, HA2 also covers a hash of the entity body, which here is always
                // taken over an empty body.
                StringBuilder auth_int = new StringBuilder();
                auth_int.Append("");
                string authint = ToHash(auth_int);
                HA2.Append(":");
                HA2.Append(authint);
            }
            string HA2h = ToHash(HA2);

            StringBuilder response = new StringBuilder();
            response.Append(HA1h);
            response.Append(":");
            response.Append(m_nonce);
            response.Append(":");
            // With qop, the response hashes "HA1:nonce:nc:cnonce:qop:HA2"; without it, the shorter
            // "HA1:nonce:HA2".
            if (m_qop != null && (m_qop == "auth" || m_qop == "auth-int"))
            {
                // Formatted as eight lowercase hex digits, e.g. 26 gives "0000001a", the same way
                // the header prints it, so client and server hash the same text.
                string nc = m_i_nonce.ToString("x8");
                response.Append(nc);
                response.Append(":");
                response.Append(m_cnonce);
                response.Append(":");
                response.Append(m_qop);
                response.Append(":");
            }
            response.Append(HA2h);
            m_Response = ToHash(response);
        }


        public void Init(string content, string username, string password, string url)
        {
            // nc counts the requests answered with this nonce, so a new challenge starts it again.
            m_i_nonce = 0;
            // realm, domain, nonce, opaque and qop are read as quoted values, and stale and
            // algorithm as bare ones; a parameter missing from the challenge stays null.
            m_realm = GetParam(content, "realm", false);
            m_domain = GetParam(content, "domain", false);
            m_nonce = GetParam(content, "nonce", false);
            m_opaque = GetParam(content, "opaque", false);
            m_stale = GetParam(content, "stale", true);
            m_algorithm = GetParam(content, "algorithm", true);
            m_qop = GetParam(content, "qop", false);
            // A list such as "auth,auth-int" offers either; auth is taken.
            if (m_qop != null && Array.IndexOf(m_qop.Replace(" ", "").Split(','), "auth") >= 0)
                m_qop = "auth";
            // The client nonce is the client's own choice; a challenge never carries one.
            m_cnonce = Guid.NewGuid().ToString("N");

            m_username = username;
            m_userpwd = password;
            m_url = url;
        }
        /// <summary>
        /// Finds the first occurrence of the name followed by = and returns what follows. With
        /// bQuote true it expects a bare value ending at the next comma; with false, a quoted value
        /// ending at the closing quote. E.g. in algorithm=MD5-sess, qop="auth", ("algorithm", true)
        /// gives "MD5-sess" and ("qop", false) gives "auth". No terminator yields the rest of the
        /// string; no match yields null.
        /// </summary>
        private string GetParam(string con, string paramname, bool bQuote)
        {
            string ret = null;
            paramname += bQuote ? "=" : "=\"";
            int first = con.IndexOf(paramname);
            if (first >= 0)
            {
                first += paramname.Length;
                int last = con.IndexOf(bQuote ? ',' : '"', first);
                if (last >= 0)
                {
                    ret = con.Substring(first, last - first);
                }
                else
                {
                    ret = con.Substring(first);
                }
            }
            return ret;
        }
        /// <summary>
        /// Hashes the ASCII bytes of the text, where characters outside ASCII become '?', and
        /// returns the 16-byte MD5 as 32 lowercase hex digits.
        /// </summary>
        private string ToHash(StringBuilder sb)
        {
            //md5
            byte[] buffer = Encoding.ASCII.GetBytes(sb.ToString());

            MD5 md5 = new MD5CryptoServiceProvider();
            md5.Initialize();
            byte[] hashvalue = md5.ComputeHash(buffer, 0, buffer.Length);

            StringBuilder s = new StringBuilder();
            for (int i = 0; i < hashvalue.Length; i++)
            {
                s.Append(hashvalue[i].ToString("x2"));
            }
            return s.ToString();
        }
  
        /// <summary>
        /// Computes HA1 over "UserName:ServiceName:Password", with ServiceName in the realm's
        /// place, and HA2 over a fixed method-and-URI string. It returns the hash of
        /// "HA1:Token:HA2", with Token standing as the nonce; no qop, nonce count or client nonce
        /// enter it.
        /// </summary>
        public static string GetResponse(string UserName, string Password, string ServiceName, string Token)
        {
            string _ha1 = "";
            string _ha2 = "";
            string temp;
            temp = UserName + ":" + ServiceName + ":" + Password;
            _ha1 = Hash(temp);

            temp = "POST:rtsp://192.168.0.99/an.sdp";
            _ha2 = Hash(temp);

            temp = string.Format("{0}:{1}:{2}", _ha1, Token, _ha2);
            return Hash(temp);
        }

        /// <summary>
        /// convert to md5
        /// </summary>
        /// <param name="ToHash"></param>
        /// <returns></returns>
        private static string Hash(string ToHash)
        {

            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] data = md5.ComputeHash(Encoding.ASCII.GetBytes(ToHash));

            StringBuilder hexbuilder = new StringBuilder();
            foreach (byte x in data)
                hexbuilder.Append(x.ToString("x2"));
            return hexbuilder.ToString();
        }
    }
}
