/*
 * Holds an SDP session description as used with RTSP, parses one from text, and writes one back
 * out. Parse splits the text into CRLF lines and stores session-level lines in Description until
 * the first m= line. After that, each a= attribute goes to the current PartMedia. That part keeps
 * the raw name and value for output and decodes fmtp, rtpmap, framesize and control into typed
 * fields. ToString writes the session description, then the video part, then the audio part.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace IxvoTor
{
   public class SDP
    {
        /// <summary>
        /// Session-level fields; their defaults apply when an SDP is built rather than parsed.
        /// </summary>
        public class Description
        {
           

            /// <summary>
            /// 버전결정 기본적으로 0
            /// </summary>
            public string m_Version = "0";
            /// <summary>
            /// 누가 만들었나!
            /// </summary>
            public class Origin
            {
                /// <summary>
                /// Produces the o= value in the order username, session id, version, network type,
                /// address type, address.
                /// </summary>
                public override string ToString()
                {
                    return string.Format("{0} {1} {2} {3} {4} {5}", m_username, m_sessionid, m_version, m_NetworkType, m_AddressType, m_address);
                }
                public string m_username = "ObderelStreamingServer";
                /// <summary>
                /// The default session id is the clock tick count at construction time.
                /// </summary>
                public string m_sessionid = DateTime.Now.Ticks.ToString();
                public string m_version = "200909031451";
                public string m_NetworkType = "IN";
                public string m_AddressType = "IP4";
                public string m_address = "0.0.0.0";
            }
            public Origin m_Origin = new Origin();
            /// <summary>
            /// 세션 이름!
            /// </summary>
            public string m_SessionName = @"\sample_50kbit.3gp";
            /// <summary>
            /// 서비스 URL
            /// </summary>
            public string m_url = "http://";
            /// <summary>
            /// 관리자!
            /// </summary>
            public string m_emaile = "admin@";
            public class ConnectionData
            {
                /// <summary>
                /// Produces the c= value.
                /// </summary>
                public override string ToString()
                {
                    return string.Format("{0} {1} {2}", m_NetworkType, m_AddressType, m_address);
                }
                public string m_NetworkType = "IN";
                public string m_AddressType = "IP4";
                public string m_address = "0.0.0.0";
            }
            public ConnectionData m_ConnectionData = new ConnectionData();
            public class Bandwidth
            {
                public override string ToString()
                {
                    return string.Format("{0}:{1}", m_modifier, m_bandwidth);

                }
                /// <summary>
                /// Splits a value such as "AS:50" into modifier and bandwidth; anything without
                /// exactly one colon leaves both unchanged.
                /// </summary>
                public void Set(string s)
                {
                    string[] j = s.Split(':');
                    if (j.Length == 2)
                    {
                        m_modifier = j[0];
                        m_bandwidth = j[1];
                    }
                }
                public string m_modifier = "AS";
                public string m_bandwidth = "50";
            }
            public Bandwidth m_BandWidth = new Bandwidth();
            /// <summary>
            /// extra information!
            /// </summary>
            public Hashtable m_Attributes = new Hashtable();
            /// <summary>
            /// Replaces the value of an existing key or adds a new one. Because this is a
            /// Hashtable, ToString writes the keys in no fixed order.
            /// </summary>
            public void SetAttributes(string name, string value)
            {
                if (m_Attributes.Contains(name))
                    m_Attributes[name] = value;
                else
                    m_Attributes.Add(name, value);
            }
            /// <summary>
            /// Returns an empty string when the name is absent.
            /// </summary>
            public string GetAttributes(string name)
            {
                if (m_Attributes.Contains(name))
                    return (string)m_Attributes[name];
                return "";
            }
            /// <summary>
            /// 시간!
            /// </summary>
            public NptTimeRange m_TimeRange = null;
            /// <summary>
            /// Only placeholders 0, 1, 2 and 5 appear in the format, so the output holds v=, o=, s=
            /// and c= lines plus a fixed t=0 0. There is no trailing CRLF.
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(string.Format("v={0}\r\no={1}\r\ns={2}\r\nc={5}\r\nt=0 0", m_Version, m_Origin.ToString(), m_SessionName, m_url, m_emaile, m_ConnectionData.ToString(),m_BandWidth.ToString()));
                foreach (string key in m_Attributes.Keys)
                {
                    // Empty keys are skipped; each other key becomes an a=key:value line.
                    if (key.Length > 0)
                    {
                        sb.Append("\r\n");
                        sb.Append(string.Format("a={0}:{1}", key, m_Attributes[key]));
                    }
                }
                // Parse stores a session range here, while SetDescription stores it as a "range"
                // entry in m_Attributes. Either one produces an a=range line.
                if (m_TimeRange != null)
                {
                    sb.Append("\r\n");
                    sb.Append(string.Format("a=range:{0}", m_TimeRange.ToString()));
                }
                return sb.ToString();
            }
        }
        public Description m_discription = new Description();
        /// <summary>
        /// Uses invariant culture so the decimal separator is a dot: a duration of 12.5 gives
        /// "npt=0-12.5".
        /// </summary>
        public void SetDescription(double duration)
        {
            m_discription.SetAttributes("range", string.Format(System.Globalization.CultureInfo.InvariantCulture, "npt=0-{0}", duration));
        }
        public class PartMedia
        {
            /// <summary>
            /// 비디오 파트 하나!
            /// </summary>
            public class m
            {
                /// <summary>
                /// Produces the m= value, for example "video 0 RTP/AVP 96".
                /// </summary>
                public override string ToString()
                {
                    return string.Format("{0} {1} {2} {3}", m_media, m_port, m_trasnprotocol, m_format);
                }
                public string m_media = "";
                public int m_port = 0;
                public string m_trasnprotocol = "RTP/AVP";
                public int m_format = 31;
            }
            public m m_medianame = new m();
            /// <summary>
            /// Parse sets this from the fourth m= field, the same value as m_format.
            /// </summary>
            public int m_TypeID = 0;
            public class a_fmtp
            {
                /// <summary>
                /// Splits on ';' and on spaces, so "a=1; b=2" also yields an empty item that
                /// matches no name. Names are lowercased but values are not. Values set by an
                /// earlier call stay unless overwritten.
                /// </summary>
                public void Set(string value)
                {
                    string[] ss =value.Split(new char[]{';',' '});
                    foreach (string s in ss)
                    {
                        int nIndex = s.IndexOf('=');
                        string attname = "";
                        string attvalue = "";
                        // An item without '=', or one that starts with it, becomes a name with an
                        // empty value.
                        if (nIndex > 0)
                        {
                            attname = s.Substring(0, nIndex);
                            attvalue = s.Substring(nIndex + 1);
                        }
                        else
                            attname = s;

                        attname = attname.ToLower();
                        if (attname == "sprop-parameter-sets")// sps , pps base64 encoded
                        {
                            // Each comma-separated base64 set is decoded and given a 00 00 00 01
                            // prefix. The first goes to SPS only while SPS is still null; every
                            // later set overwrites PPS.
                            string[] items = attvalue.Split(new char[] { ',' });
                            sprop_parameter_sets = attvalue;
                            foreach (string item in items)
                            {
                                byte[] buffer = Convert.FromBase64String(item);
                                byte[] buffer2 = new byte[buffer.Length + 4];
                                buffer2[0] = 0; buffer2[1] = 0; buffer2[2] = 0; buffer2[3] = 1;
                                Buffer.BlockCopy(buffer, 0, buffer2, 4, buffer.Length);
                                if (SPS == null)
                                    SPS = buffer2;
                                else
                                    PPS = buffer2;
                            }
                        }
                        else if (attname == "profile-level-id")// 66/64/1
                        {

                            profile_level_id = attvalue;
                            // Six hex digits are read as three bytes: "42e01f" gives 66, 224 and
                            // 31. Any other length keeps the previous numbers.
                            if (attvalue.Length == 6)
                            {
                                profile_indication = Convert.ToInt32(attvalue.Substring(0, 2),16);
                                profile_compatibility = Convert.ToInt32(attvalue.Substring(2, 2), 16);
                                level_indication = Convert.ToInt32(attvalue.Substring(4, 2), 16);
                            }

                

                        }
                        else if (attname == "packetization-mode")// 0 -> single NAL mode (default), 1 -> non-interleaved mode, 2 -> interleaved mode
                        {

                            // A value that is not a number throws, which makes Parse return false.
                            packetization_mode = Convert.ToInt32(attvalue);   
                        }
                        else if (attname == "config")
                        {
                            // Splits the hex text at the literal "00000001". The first piece
                            // becomes SPS and the second becomes PPS, each decoded two digits per
                            // byte after a 00 00 00 01 prefix. For example, "0000000167420a" gives
                            // SPS 00 00 00 01 67 42 0a.
                            string[] items = attvalue.Split(new string[]{"00000001"}, StringSplitOptions.RemoveEmptyEntries);
                            if (items.Length >= 1)
                            {
                                SPS = new byte[4 + items[0].Length / 2];
                                 SPS[0] = 0;
                                 SPS[1] = 0;
                                 SPS[2] = 0;
                                 SPS[3] = 1;
                                for (int i = 0; i < items[0].Length / 2; i++)
                                {
                                    string temp = items[0].Substring(i * 2, 2);
                                    SPS[i+4] = Convert.ToByte(temp, 16);

                                }
                                
                            }
                            if (items.Length >= 2)
                            {   PPS = new byte[4 + items[1].Length / 2];
                                PPS[0] = 0;
                                PPS[1] = 0;
                                PPS[2] = 0;
                                PPS[3] = 1;
                                for (int i = 0; i < items[1].Length / 2; i++)
                                {
                                    PPS[i + 4] = Convert.ToByte(items[1].Substring(i * 2, 2), 16);
                                   
                                }
                            }

                            // config holds the whole hex value as bytes, so "1210" gives 0x12 and
                            // 0x10. An odd trailing digit is dropped by the division.
                            config = new byte[attvalue.Length / 2];
                            for (int i = 0; i < attvalue.Length / 2; i++)
                            {
                                string temp = attvalue.Substring(i * 2, 2);
                                   config[i] = Convert.ToByte(temp, 16);
                        
                            }
                      
                        }
                       
                        else if (attname == "sizelength")
                        {

                            // This and the two following lengths are plain decimal integers; a bad
                            // value throws and Parse fails.
                            sizeLength= Convert.ToInt32(attvalue);
                            }
                        else if (attname == "indexdeltalength")
                        {

                            indexDeltaLength = Convert.ToInt32(attvalue);
                            }
                        else if (attname == "indexlength")
                        {

                            indexLength = Convert.ToInt32(attvalue);
                            }

                    }

                  
                }
                public int packetization_mode = 0;
                public string profile_level_id = "";
                public string sprop_parameter_sets="";

                public byte[] SPS = null;
               public byte[] PPS = null;

                public int profile_indication=66;//dec
                public int profile_compatibility = 64;//dec
                public int level_indication = 1;//dec
                public byte[] config = null;
                public int sizeLength = 0;
                public int indexLength = 0;
                public int indexDeltaLength = 0;
                
            }
            public class a_rtpmap
            {
                /// <summary>
                /// For "96 H264/90000" this gives format 96, codec H264 and clock rate 90000. An
                /// unrecognized encoding name keeps the previous codec, and a missing "/rate"
                /// throws.
                /// </summary>
                public void Set(string value)
                {
                    string[] ss =value.Split(' '); 
                    if(ss.Length>=1)
                        format = Convert.ToInt32(ss[0]);
                    if (ss.Length >= 2)
                    {
                        ss = ss[1].Split('/');
                        if (string.Compare(ss[0], "h264",true) == 0)
                            codec = CodecKind.H264;
                        else if (string.Compare(ss[0], "mpeg4-generic", true) == 0 || string.Compare(ss[0], "MP4A-LATM", true) == 0)
                            codec = CodecKind.AAC;
                        else if (string.Compare(ss[0], "mp4v-es", true) == 0)
                            codec = CodecKind.MP4V;
                        clockrate = Convert.ToInt32(ss[1]);
                    }
                  
                }
                public int format = 0;
                public CodecKind codec = CodecKind.Unknown;
                public int clockrate = 90000;
            }
            public class a_framesize
            {
                /// <summary>
                /// Splits on spaces and dashes: "96 320-240" gives mediaid 96, width 320 and height
                /// 240.
                /// </summary>
                public void Set(string value)
                {
                    string[] ss =value.Split(new char[]{' ','-'});
                    if (ss.Length >= 1)
                        mediaid = Convert.ToInt32(ss[0]);
                    if (ss.Length >= 2)
                        width = Convert.ToInt32(ss[1]);
                    if (ss.Length >= 3)
                        height = Convert.ToInt32(ss[2]);
                }
                public int mediaid = 0;
                public int width = 0;
                public int height = 0;
            }
            public class a_control
            {
                /// <summary>
                /// fullurl keeps the whole value. The text after the first '=' becomes the track
                /// id: "trackID=3" gives 3, "v" gives 1 and "a" gives 2. Without any '=', m_trackID
                /// keeps its previous value.
                /// </summary>
                public void Set(string value)
                {
                    fullurl = value;
                    string[] ss =value.Split(new char[]{'='});
                    if (ss.Length >= 2)
                    {
                        if (ss[1] == "v")
                            m_trackID = 1;
                        else if (ss[1] == "a")
                            m_trackID = 2;
                        else
                            m_trackID = Convert.ToInt32(ss[1]);
                    }


                }
                public int m_trackID = 0;
                /// <summary>
                /// 목적지 전체 url
                /// </summary>
                public string fullurl = "";
               
            }
            public a_fmtp m_fmtp = new a_fmtp();
            public a_rtpmap m_rtpmatp = new a_rtpmap();
            public a_framesize m_framesize = new a_framesize();
            /// <summary>
            /// SETUP 주소!
            /// </summary>
            public a_control m_control = new a_control();

            /// <summary>
            /// MUSIC  처럼 extraString 인경우! 
            /// </summary>
            public Hashtable m_Attributes = new Hashtable();
            /// <summary>
            /// Records the order in which keys were first added, because the Hashtable does not
            /// keep one.
            /// </summary>
            public List<string> m_AttributeKey = new List<string>();
            /// <summary>
            /// A repeated name updates its value but keeps its original position, so two a=fmtp
            /// lines produce a single output line carrying the last value.
            /// </summary>
            public void SetAttributes(string name, string value)
            {
                if (m_Attributes.Contains(name))
                    m_Attributes[name] = value;
                else
                {
                    m_Attributes.Add(name, value);
                    m_AttributeKey.Add(name);
                }


            }
            public string GetAttributes(string name)
            {
                if (m_Attributes.Contains(name))
                    return (string)m_Attributes[name];
                return "";
            }
            /// <summary>
            /// Writes the m= line and then each stored attribute in insertion order. Typed fields
            /// such as m_fmtp are not written; only the raw attributes are.
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(string.Format("m={0}", m_medianame.ToString()));
                foreach (string key in m_AttributeKey)
                {
                    sb.Append("\r\n");
                    sb.Append(string.Format("a={0}:{1}", key, m_Attributes[key]));

                }

                return sb.ToString();
            }
        }
        /// <summary>
        /// Both stay null until SetVideoInfo, SetAudioInfo or Parse creates them; ToString skips a
        /// null part.
        /// </summary>
        public PartMedia m_video = null;
        public PartMedia m_audio = null;
        /// <summary>
        /// Creates the part on first use and sets only the media type and payload format of its m=
        /// line.
        /// </summary>
        public void SetVideoInfo(int port, int width, int height, int format)
        {
            if (m_video == null)
                m_video = new PartMedia();
            m_video.m_medianame.m_media = "video";
            m_video.m_medianame.m_format = format;
        }
        public void SetAudioInfo(int port, int format)
        {
            if (m_audio == null)
                m_audio = new PartMedia();
            m_audio.m_medianame.m_media = "audio";
            m_audio.m_medianame.m_format = format;
        }
        /// <summary>
        /// C1-320x240-60k-8k.3gp 파일에서 얻어온 SDP!
        /// </summary>
        public string m_sdpSourceFromServer = "";
        /// <summary>
        /// Returns false on any exception or on a malformed o= or m= line. Whatever was parsed
        /// before the failure stays in the fields.
        /// </summary>
        public bool Parse(string content)
        {
            try
            {
                m_sdpSourceFromServer = content;
                int readstate = -1;
                PartMedia part = null;
                // Blank lines are dropped. Lines separated only by LF are not split and stay
                // together as one item.
                string[] items = content.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < items.Length; i++)
                {

                    string s = items[i];
                    // Each line is treated as "x=value": the type is the first character and the
                    // value starts at the third. A line shorter than two characters throws.
                    char ch = s[0];
                    string info = s.Substring(2);
                    if (ch == 'v')
                    {
                        readstate = 0;
                        m_discription.m_Version = info;
                    }
                    else if (ch == 'm')// 새로운 미디어가 나왔다.
                    {

                        // Exactly four space-separated fields are accepted, so an m= line listing
                        // several formats makes Parse return false. A media type other than video
                        // or audio still opens a new part, but its attributes are stored nowhere.
                        string[] mitems = info.Split(new char[] { ' ' });
                        if (mitems.Length != 4) return false;
                        part = new PartMedia();
                        // A second video or audio m= line replaces the earlier part.
                        if (mitems[0] == "video")
                            m_video = part;
                        else if (mitems[0] == "audio")
                            m_audio = part;
                        else
                            continue;
                        part.m_TypeID = Convert.ToInt32(mitems[3]);
                        part.m_medianame.m_media = mitems[0];
                        part.m_medianame.m_port = Convert.ToInt32(mitems[1]);
                        part.m_medianame.m_trasnprotocol = mitems[2];
                        part.m_medianame.m_format = Convert.ToInt32(mitems[3]);

                    }
                    else if (part == null)
                    {
                        // o=, b= and s= are read only before the first m= line; after that they
                        // are ignored.
                        if (ch == 'o')
                        {
                            string[] originfields = info.Split(new char[] { ' ' });
                            // The o= line must have exactly six fields, matching the order
                            // Origin.ToString writes.
                            if (originfields.Length != 6) return false;
                            m_discription.m_Origin.m_username = originfields[0];
                            m_discription.m_Origin.m_sessionid = originfields[1];
                            m_discription.m_Origin.m_version = originfields[2];
                            m_discription.m_Origin.m_NetworkType = originfields[3];
                            m_discription.m_Origin.m_AddressType = originfields[4];
                            m_discription.m_Origin.m_address = originfields[5];

                        }
                        else if (ch == 'b')
                        {
                            m_discription.m_BandWidth.Set(info);
                        }
                        else if (ch == 's') // session name
                        {
                            m_discription.m_SessionName = info;

                        }
                        else if (ch == 't')// time
                        {

                        }

                    }
                    // Attributes without a colon, such as "a=recvonly", are skipped.
                    if (ch == 'a')//format attribute!
                    {
                        int nmedialocation = info.IndexOf(':');
                        if (nmedialocation < 0) continue;
                        string attname = info.Substring(0, nmedialocation);
                        string attValue = info.Substring(nmedialocation + 1);
                        if (part == null)
                        {
                            // A session-level range is parsed into m_TimeRange; every other
                            // session attribute goes into m_Attributes.
                            if (attname == "range")
                            {
                                m_discription.m_TimeRange = new NptTimeRange(attValue);
                            }
                            else
                           m_discription.SetAttributes(info.Substring(0, nmedialocation), info.Substring(nmedialocation + 1));
                        }
                       
                     
                        else // part
                        {

                            // The raw value is stored for output first, and then the recognized
                            // names are decoded into typed fields.
                            part.SetAttributes(attname,attValue);
                            if (attname == "fmtp")
                            {
                              
                                part.m_fmtp.Set(attValue);
                            }     
                            else if (attname == "rtpmap")
                            {
                                part.m_rtpmatp.Set(attValue);
                            }
                            else if (attname == "framesize")
                            {
                                part.m_framesize.Set(attValue);
                            }  
                            else if (attname == "control")
                            {
                                part.m_control.Set(attValue);
                            }  
                        }
                      
                    }


                }

            }
            catch(Exception )
            {
                // m_sdpSourceFromServer still holds the input text after a failure.
                return false;
            }
            return true;
        }
        /// <summary>
        /// Returns 0 when no session-level a=range line was parsed.
        /// </summary>
        public double GetDuration()
        {
            if (m_discription.m_TimeRange == null) return 0;
            return m_discription.m_TimeRange.Duration;
        }
        /// <summary>
        /// Joins the session description, video part and audio part with CRLF and ends with a final
        /// CRLF.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            // 1. Description!
            sb.Append(m_discription.ToString());
            // 2. VIDEO!
            if (m_video != null)
            {
                sb.Append("\r\n");
                sb.Append(m_video.ToString());
            }
            // 3. AUDIO!

            if (m_audio != null)
            {
                sb.Append("\r\n");
                sb.Append(m_audio.ToString());
            }
            sb.Append("\r\n");


            return sb.ToString();
        }

    }
}
