/*
 * Parses a raw RTSP or HTTP message header into its first line, a header table and, for HTTP
 * request lines, a decoded path and query table, and can rebuild header text from these fields.
 * Parser is the entry point: it reads tokens from the first line into Method, MethodTail,
 * RequestUri, m_protocal and ResponseStatusCode, then fills m_PropertyTable from each "Name:
 * value" line. GetHeadProperty, SetHeadProperty and ToString all work on that same table.
 * HEAD_WWW_Authenticate separately splits a challenge value into named parameters, and Parser
 * leaves m_WWWauthenticate unset.
 */
using System;
using System.Collections.Generic;
using System.Text;
namespace LanveNia {
    public class ObderelHttpParser {
        /// <summary>
        /// ToString writes Method, a space and MethodTail as the first line; Parser fills
        /// MethodTail with the second and third tokens joined by a space.
        /// </summary>
        public string Method = "";
        public string MethodTail = "";
        /// <summary>
        /// Set by Parser only when the protocol token is http; it then holds the URL-decoded path,
        /// without the query when one is present.
        /// </summary>
        public string MethodMid = "";
        /// <summary>
        /// Stays at RTSP when the protocol token is neither http nor rtsp, or when it cannot be
        /// read.
        /// </summary>
        public enumProtocal m_protocal = enumProtocal.RTSP;

        /// <summary>
        /// Parser sets this only when the second token of the first line converts to an integer;
        /// for a request line it stays 0.
        /// </summary>
        public int ResponseStatusCode = 0;//Http响应状态码
        public HttpRequestUri RequestUri = new HttpRequestUri();//Http请求URI
        
        public string Original = "";
        /// <summary>
        /// Hashtable keys compare case-sensitively, and enumeration does not follow insertion
        /// order, so ToString may emit headers in a different order than they were added.
        /// </summary>
        System.Collections.Hashtable m_PropertyTable = new System.Collections.Hashtable();//Http请求头信息表
        public System.Collections.Hashtable m_HttpQueryString = new System.Collections.Hashtable();//http get command

        public HEAD_WWW_Authenticate m_WWWauthenticate = null;

        /// <summary>
        /// 获得Http头属性
        /// </summary>
        /// <param name="headname">Http头名</param>
        /// <returns>Http头属性</returns>
        public string GetHeadProperty(string headname) {
            // Tries an exact match first, then a case-insensitive scan, so a stored "CSeq" is
            // found for "cseq"; an absent header yields "".
            if (m_PropertyTable.Contains(headname))
                return (string)m_PropertyTable[headname];
            else {
                foreach (string mkey in m_PropertyTable.Keys) {
                    if (string.Compare(mkey, headname, true) == 0) {
                        return (string)m_PropertyTable[mkey];
                    }
                }
                return "";
            }

        }
        public void SetHeadProperty(string headname, string value) {
            // Matching is exact-case, so setting "cseq" when "CSeq" exists adds a second entry and
            // ToString emits both.
            if (!m_PropertyTable.Contains(headname))
                m_PropertyTable.Add(headname, value);
            else
                m_PropertyTable[headname] = value;
        }
        /// <summary>
        /// Only changes the first-line text that ToString writes; RequestUri, MethodMid and
        /// m_protocal are left as they were.
        /// </summary>
        public void SetFirstLine(string method, string value) {
            Method = method;
            MethodTail = value;
        }
        /// <summary>
        /// Only 200 and 401 are mapped; any other code, including the 0 left by a request line,
        /// gives UNKNOWNERR.
        /// </summary>
        public HttpResponseStatus GetResponseStatus() {
            if (ResponseStatusCode == 200)
                return HttpResponseStatus.OK;
            else if (ResponseStatusCode == 401)
                return HttpResponseStatus.unauthorized;
            return HttpResponseStatus.UNKNOWNERR;
        }
        /// <summary>
        /// 返回Http请求头字符串
        /// </summary>
        /// <returns></returns>
        public override string ToString() {

            StringBuilder strRtn = new StringBuilder();
            strRtn.Append(Method);
            strRtn.Append(" ");
            strRtn.Append(MethodTail);
            strRtn.Append("\r\n");
            foreach (string key in m_PropertyTable.Keys) {
                strRtn.Append(key);
                strRtn.Append(": ");
                strRtn.Append(m_PropertyTable[key]);
                strRtn.Append("\r\n");
            }
            // The extra CRLF forms the blank line that ends the header block; no body is written.
            strRtn.Append("\r\n");

            return strRtn.ToString();
        }

        /// <summary>
        /// 解析Http请求头
        /// </summary>
        /// <param name="msg">收到的RTSP请求包原始数据</param>
        /// <returns>包解析类实例</returns>
        public static ObderelHttpParser Parser(string msg) {
            // An empty msg gives no lines and returns a parser with defaults; a first line with
            // fewer than three space-separated tokens, or a header line without ':', throws here
            // and makes Parser return null.
            try {
                ObderelHttpParser parser = new ObderelHttpParser();
                parser.Original = msg;
                // Only the header block, up to the blank line, is read; a body after it is left
                // in Original. Empty entries are dropped, so a trailing CRLF does not give an
                // empty key.
                string[] lines = msg.Split(new string[] { "\r\n\r\n" }, 2, StringSplitOptions.None)[0].Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);//切片Http请求头
                for (int i = 0; i < lines.Length; i++) {
                    string line = lines[i];
                    int index = 0;
                    if (i == 0) {
                        // For "RTSP/1.0 200 OK" the tokens are "RTSP/1.0", "200", "OK"; the third
                        // token has no '/', so the Substring below throws and the inner catch
                        // leaves m_protocal unchanged.
                        string[] tokens = line.Split(' ');
                        parser.Method = tokens[0];
                        parser.MethodTail = tokens[1] + " " + tokens[2];
                        parser.RequestUri.Set(tokens[1]);
                        //解析URI.
                        try {
                            // The protocol name is the lowercased text before '/' in the third
                            // token: "HTTP/1.1" gives "http".
                            int endindex = tokens[2].IndexOf('/');
                            string protocal = tokens[2].Substring(0, endindex).ToLower();
                            if (protocal == "http") {
                                parser.m_protocal = enumProtocal.HTTP;
                                parser.MethodMid = System.Web.HttpUtility.UrlDecode(tokens[1]);

                                //get属性转为hash
                                int queryIndex = tokens[1].IndexOf('?');
                                // A '?' at index 0 is not treated as the start of a query.
                                if (queryIndex > 0) {
                                    // The query is split before it is decoded, so an encoded '&'
                                    // or '=' stays inside its value. For "/a?x=1&y=2", MethodMid
                                    // becomes "/a" and the table gets x="1", y="2".
                                    string[] queryParts = tokens[1].Split(new char[2] { '?', '&' });
                                    for (int j = 0; j < queryParts.Length; j++) {
                                        if (j == 0) parser.MethodMid = System.Web.HttpUtility.UrlDecode(queryParts[j]);
                                        else {
                                            // A pair without '=' makes kv[1] throw; the inner
                                            // catch keeps the pairs already added and skips the
                                            // rest, and a repeated name also throws from Add in
                                            // the same way.
                                            string[] kv = queryParts[j].Split(new char[1] { '=' });
                                            //强制做转义字符解析
                                            kv[1] = System.Web.HttpUtility.UrlDecode(kv[1]);
                                            parser.m_HttpQueryString.Add(System.Web.HttpUtility.UrlDecode(kv[0]), kv[1]);
                                        }
                                    }
                                }
                            }
                            else if (protocal == "rtsp")
                                parser.m_protocal = enumProtocal.RTSP;
                        }
                        catch (Exception e) {
                        }
                        try {
                            // Runs in its own try, so a failed URI or query parse above does not
                            // prevent reading a status code.
                            parser.ResponseStatusCode = Convert.ToInt32(tokens[1]);
                        }
                        catch (Exception er) {
                        }
                    }
                    else {
                        // The key is the text before the first ':'; leading spaces and tabs are
                        // stripped from the value, so "CSeq:\t 3" gives "3", while trailing
                        // whitespace and spaces around the key stay.
                        index = line.IndexOf(':');
                        string key = line.Substring(0, index);
                        string value = line.Substring(index + 1);
                        while (value.Length > 0) {
                            if (value[0] == ' ' || value[0] == '\t')
                                value = value.Remove(0, 1);
                            else
                                break;
                        }
                        // A repeated header name, such as a second challenge, keeps the first value.
                        if (!parser.m_PropertyTable.Contains(key))
                            parser.m_PropertyTable.Add(key, value);
                    }
                }

                return parser;
            }
            catch (Exception e) {
                return null;
            }
        }
        public enum enumProtocal {
            RTSP,
            HTTP
        }
        /// <summary>
        /// For a value like Digest realm="cam", nonce="abc", Title becomes "Digest", each
        /// name=value pair goes into hash, and realm and nonce are copied into fields.
        /// </summary>
        public class HEAD_WWW_Authenticate {
            public string content = "";
            public string Title = "";
            public string realm = "";
            public string nonce = "";
            System.Collections.Hashtable hash = new System.Collections.Hashtable();
            /// <summary>
            /// Every leading and trailing double quote is stripped, but spaces are kept; hash.Add
            /// throws if a parameter name repeats.
            /// </summary>
            private void AddValue(string name, string value) {
                while (value.Length > 0 && value[0] == '\x22')
                    value = value.Remove(0, 1);
                while (value.Length > 0 && value[value.Length - 1] == '\x22')
                    value = value.Remove(value.Length - 1);
                hash.Add(name, value);
                if (hash.ContainsKey("realm"))
                    this.realm = (string)hash["realm"];
                if (hash.ContainsKey("nonce"))
                    this.nonce = (string)hash["nonce"];
            }
            public void Set(string value) {
                this.content = value;
                value = value.Trim();
                int index = value.IndexOf(' ');
                if (index > 0) {
                    this.Title = value.Substring(0, index);
                    index++;
                }
                value = value.Substring(index);//去掉value头的空格
                string name = "";
                string pairValue = "";
                bool readingName = true;
                bool quoted = false;
                // Spaces inside names are skipped; everything after '=' up to an unquoted ','
                // becomes the value, so realm="cam" yields name "realm" and value "cam" after
                // AddValue.
                for (int i = 0; i < value.Length; i++) {
                    if (readingName) {
                        if (value[i] == '=') {
                            readingName = false;
                        }
                        else {
                            if (value[i] == ' ')
                                continue;
                            name += value[i];
                        }
                    }
                    else {
                        // A ',' inside a quoted value, such as qop="auth,auth-int", does not end it.
                        if (value[i] == '\x22')
                            quoted = !quoted;
                        if (value[i] == ',' && !quoted) {
                            readingName = true;
                            AddValue(name, pairValue);
                            name = "";
                            pairValue = "";
                        }
                        else
                            pairValue += value[i];
                    }

                }
                // The last pair has no trailing comma, so it is added here after the loop.
                AddValue(name, pairValue);
            }
        }
    }
}
