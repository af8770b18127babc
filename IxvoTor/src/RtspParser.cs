/*
 * Parses an RTSP or HTTP message into its start line and a header table. It also decodes the
 * Transport, RTP-Info, Session and WWW-Authenticate headers, and ToString rebuilds the message
 * text. Parser splits the text into lines. The first line fills Method, MethodTail, the response
 * status and, for requests, the path and query string. Each later line is a header whose value is
 * stored, and the named headers are also handed to the nested helper classes. An exception
 * anywhere in Parser makes it return null, except failures in the protocol/query step and in the
 * status conversion, which are caught on the spot.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.Web;


namespace IxvoTor
{
	public class RtspParser
	{
        public string Method = "";
        /// <summary>
        /// For a request this is the URI and the version joined by a space. For a response it is
        /// the status code and only the first word of the reason.
        /// </summary>
        public string MethodTail = "";
        /// <summary>
        /// URL-decoded request path with the query string cut off. It stays empty when the third
        /// token of the start line has no '/'.
        /// </summary>
        public string MethodMid = "";

        public enum enumProtocal
        {
            RTSP,
            HTTP
        }
        /// <summary>
        /// Defaults to RTSP and changes only when the version token, before its '/', reads http.
        /// </summary>
        public enumProtocal m_protocal = enumProtocal.RTSP;
		/// <summary>
		/// Stays 0 unless the second token of the first line is an integer, so requests keep 0.
		/// </summary>
		public int ResponseStatusCode = 0;
        public RtspRequestUri RequestUri = new RtspRequestUri();
        public  string Original = "";

        /// <summary>
        /// Maps each header name to its value as received, after leading blanks are trimmed.
        /// Hashtable keys are case-sensitive, so GetHeadProperty adds a case-insensitive scan.
        /// </summary>
        private Hashtable m_PropertyTable = new Hashtable();
        /// <summary>
        /// One entry for each RTP-Info entry, in the order they appear in the header.
        /// </summary>
        public List<RtpInfoHead> RTP_InfoList = new List<RtpInfoHead>();
        /// <summary>
        /// Query parameters of the request URI, with the values URL-decoded.
        /// </summary>
        public Hashtable m_HttpQueryString = new Hashtable();

        //WWW-Authenticate
        public class HEAD_WWW_Authenticate
        {
            /// <summary>
            /// The full header value as given to Set, before any splitting.
            /// </summary>
            public string content="";

            public string Title = "";
            public string realm="";
            public string nonce="";

            private Hashtable hash = new Hashtable();

            /// <summary>
            /// Strips every leading and trailing double quote, so "abc" becomes abc, then refreshes
            /// realm and nonce. A parameter name seen twice makes Hashtable.Add throw.
            /// </summary>
            private void AddValue(string name ,string value)
            {
                //禁用双引号
                while (value.Length >0 && value[0] == '"')
                {
                    value=value.Remove(0, 1);
                }
                while (value.Length >0 && value[value.Length-1] == '"')
                {
                    value=value.Remove(value.Length - 1);
                }

                hash.Add(name, value);
                if (hash.ContainsKey("realm")) realm = (string)hash["realm"];
                if (hash.ContainsKey("nonce")) nonce = (string)hash["nonce"];
            }
            /// <summary>
            /// Splits a challenge such as Digest realm="x", nonce="y" into the Title Digest and the
            /// parameters realm=x and nonce=y.
            /// </summary>
            public void Set(string value)
            {
                content = value;

                //分解

                value = value.Trim();
                // Title is the text before the first space. A value with no space leaves i at −1,
                // so Substring throws and Parser returns null.
                int i = value.IndexOf(' ');
                if (i > 0)
                {
                    this.Title = value.Substring(0, i);
                    i++;
                }

                value = value.Substring(i);


                string l_name = "";
                string l_value = "";

                bool isName = true;


                //开始分解
                for (i = 0; i < value.Length; i++)
                {
                    // Names are collected up to '=' with spaces dropped, so the space after a
                    // comma does not become part of the next name. Values run up to the next ','
                    // and keep all their characters.
                    if (isName)
                    {
                        if (value[i] == '=')
                        {
                            isName = false;
                        }
                        else
                        {
                            if (value[i] == ' ')
                            {
                                continue;
                            }
                            l_name = l_name + value[i];
                        }
                    }
                    else
                    {
                        if (value[i] == ',')
                        {
                            isName = true;
                            AddValue(l_name, l_value);
                            l_name = "";
                            l_value = "";

                        }
                        else l_value = l_value + value[i];
                    }
                }

                // The last pair has no trailing comma, so it is added here.
                AddValue(l_name, l_value);

            }
        }
        /// <summary>
        /// Null until a WWW-Authenticate header is parsed.
        /// </summary>
        public HEAD_WWW_Authenticate m_WWWauthenticate = null;

        //Transport
        public class HEAD_Transport
        {
            public string source = "";
            public string client_port = "";
            public string server_port = "";
            public string ssrc = "";

            public RtpPortPair portpair_client = new RtpPortPair();
            public RtpPortPair portpair_server = new RtpPortPair();

            /// <summary>
            /// Splits the value on ';' and keeps only items of the form key=value whose key
            /// matches, ignoring case. Bare items such as unicast, and items with more than one
            /// '=', are skipped. Exceptions, including any from RtpPortPair.Set, are swallowed, and
            /// the fields set so far are kept.
            /// </summary>
            public void Set(string value)
            {
                try
                {
                    string[] l_items = value.Split(';');
                    foreach (string item in l_items)
                    {
                        string[] l_value = item.Split('=');
                        if (l_value.Length == 2)
                        {
                            if (string.Compare(l_value[0], "source", true) == 0) source = l_value[1];

                            else if (string.Compare(l_value[0], "client_port", true) == 0)
                            {
                                client_port = l_value[1];
                                portpair_client.Set(client_port);
                            }
                            else if (string.Compare(l_value[0], "server_port", true) == 0)
                            {
                                server_port = l_value[1];
                                portpair_server.Set(server_port);
                            }
                            else if (string.Compare(l_value[0], "ssrc", true) == 0) ssrc = l_value[1];
                        }
                    }

                }
                catch (Exception)
                { 
                
                }
            }
        }
        /// <summary>
        /// Always present; its fields stay empty when no Transport header arrives.
        /// </summary>
        public HEAD_Transport Transport = new HEAD_Transport();

        /// <summary>
        /// Tries the exact name first, then any key that is equal when case is ignored. A missing
        /// header gives an empty string, never null.
        /// </summary>
        public string GetHeadProperty(string headname)
        {
            if (m_PropertyTable.Contains(headname)) return (string)m_PropertyTable[headname];

            //优能无视大小写
            foreach (string key in m_PropertyTable.Keys)
            {
                if (string.Compare(key, headname, true) == 0) return (string)m_PropertyTable[key];
            }

           
                return "";
        }
        /// <summary>
        /// Adds or overwrites the value under the exact name given. A name that differs only in
        /// case becomes a second entry.
        /// </summary>
        public void SetHeadProperty(string headname,string value)
        {
            if (!m_PropertyTable.Contains(headname))
            {
                m_PropertyTable.Add(headname, value);
            }
            else m_PropertyTable[headname]=value;
        }
		public void SetFirstLine(string method,string value)
		{
			Method=method;
			MethodTail=value;
		}
		/// <summary>
		/// Only 200 and 401 are mapped; every other code, including 0 for a request, gives
		/// UNKNOWNERR.
		/// </summary>
		public RtspResponseStatus GetResponseStatus()
		{
			if(ResponseStatusCode==200) return RtspResponseStatus.OK;
            else if(ResponseStatusCode==401) return RtspResponseStatus.unauthorized;
			return RtspResponseStatus.UNKNOWNERR;
		}
		/// <summary>
		/// Rebuilds the message as the start line, one "name: value" line per header and a closing
		/// blank line. Headers come out in Hashtable order, not in the order they were received.
		/// </summary>
		public override string ToString()
		{
			StringBuilder str=new StringBuilder();
			str.Append(Method);
			str.Append(" ");
			str.Append(MethodTail);
			str.Append("\r\n");

			foreach(string key in m_PropertyTable.Keys)
			{
				str.Append(key);
				str.Append(": ");
				str.Append(m_PropertyTable[key]);
				str.Append("\r\n");
			}
			str.Append("\r\n");
			return str.ToString();
		}
		public static RtspParser Parser(string msg)
		{
			try
			{

                RtspParser parser = new RtspParser();
                parser.Original = msg;

				// Empty entries are removed, so the blank line after the headers disappears, and
				// any body lines are parsed as headers too.
				string[] strs=msg.Split(new string[]{"\r\n"},StringSplitOptions.RemoveEmptyEntries);
				for(int i=0;i<strs.Length;i++)
				{
					string line=strs[i];
					int j=0;
					//表示第一个行
					if(i==0)
					{
						// A start line with fewer than three space-separated tokens makes items[2]
						// throw, so Parser returns null.
						string[] items=line.Split(' ');
						parser.Method=items[0];
                        parser.MethodTail = items[1] + " " + items[2];

                        parser.RequestUri.Set(items[1]);



                        //Http 与 rtsp 的区别
                        try
                        {
                            // For a request, items[2] is a version such as RTSP/1.0, which gives
                            // rtsp. For a response it is a reason word, and if that has no '/'
                            // then Substring throws and the rest of this block is skipped.
                            int l_posi = items[2].IndexOf('/');
                            string l_protocal = items[2].Substring(0, l_posi).ToLower();
                            if (l_protocal == "http")
                            {
                                parser.m_protocal = RtspParser.enumProtocal.HTTP;
                            }
                            else if (l_protocal == "rtsp")
                            {
                                parser.m_protocal = RtspParser.enumProtocal.RTSP;
                            }



                            parser.MethodMid = items[1];
                            parser.MethodMid = HttpUtility.UrlDecode(parser.MethodMid);

                            //处理queryString
                            int l_posi2 = parser.MethodMid.IndexOf('?');
                            // A position above 0 means a path comes before the '?'. For example,
                            // /live?a=1&b=2 leaves MethodMid as /live and adds a=1 and b=2. Items
                            // without '=' are dropped, and a repeated key makes Add throw, which
                            // ends query parsing there.
                            if (l_posi2 > 0)
                            {
                                string[] l_queryitems = parser.MethodMid.Split(new char[] { '?', '&' });
                                for (int k = 0; k < l_queryitems.Length; k++)
                                {
                                    if (k == 0) parser.MethodMid = l_queryitems[k];
                                    else
                                    {
                                        //再分解
                                        int n = l_queryitems[k].IndexOf('=');
                                        if (n >= 0)
                                        {
                                            string l_querykey = l_queryitems[k].Substring(0, n);
                                            string l_queryvalue = l_queryitems[k].Substring(n+1);
                                            l_queryvalue = HttpUtility.UrlDecode(l_queryvalue);
                                            parser.m_HttpQueryString.Add(l_querykey, l_queryvalue);
                                        }
                                        
                                    }

                                }
                            }

                        }
                        catch (Exception)
                        {
                        }

						try
						{
							// This succeeds only for a response such as RTSP/1.0 200 OK. A request
							// URI does not convert, so the code stays 0.
							parser.ResponseStatusCode=Convert.ToInt32(items[1]);
						}
						catch(Exception)
						{
						}
					}
					else
					{
						// The line is split at the first ':', so values such as URLs keep their
						// own colons. A line with no ':' makes Substring throw, and Parser returns
						// null.
						j=line.IndexOf(':');
						string head=line.Substring(0,j);
						string cont=line.Substring(j+1);

                        // Only leading spaces and tabs are removed; trailing ones stay in the
                        // value.
                        while (cont.Length > 0)
                        {
                            //如果是空格或者tab，就移下去
                            if (cont[0] == ' ' || cont[0] == '\t') cont = cont.Remove(0, 1);
                            else break;
                        }

                        if (string.Compare("Transport", head, true) == 0)
                        {
                            parser.Transport.Set(cont);
                        }
                        else if (string.Compare("RTP-Info", head, true) == 0)
                        {
                            // The split also removes the url= that starts each entry, so it is
                            // added back. For example, url=a;seq=1,url=b;seq=2 gives url=a;seq=1
                            // and url=b;seq=2.
                            string[] items = cont.Split(new string[]{",", "url="}, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string item in items)
                            {
                                RtpInfoHead l_head = new RtpInfoHead();
                                l_head.Set("url=" + item);
                                parser.RTP_InfoList.Add(l_head);
                            }
                        }
                        else if (string.Compare("Session", head, true) == 0)
                        {
                            // Only the session id before ';' is kept, so 12345;timeout=60 is
                            // stored as 12345.
                            string[] items = cont.Split(';');
                            cont = items[0];
                        }
                        else if (string.Compare("WWW-Authenticate", head, true) == 0)
                        {
                            // Of several challenges the Digest one is kept, as that is the one
                            // answered.
                            if (parser.m_WWWauthenticate == null || string.Compare("Digest", parser.m_WWWauthenticate.Title, true) != 0)
                            {
                                parser.m_WWWauthenticate = new HEAD_WWW_Authenticate();
                                parser.m_WWWauthenticate.Set(cont);
                            }
                        }

                        // A repeated header keeps its last value.
                        parser.m_PropertyTable[head] = cont;
					}
				}

                return parser;
			}
			catch(Exception)
			{
			}
			return null;
		}
	}



}
