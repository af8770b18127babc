/*
 * Loads configuration either from an ini file or from an XML file read into a DataSet, and exposes
 * it through three section classes. Load picks the mode by extension. For .ini it keeps the file
 * text in m_INIContent; a non-null value there later makes ConfigKoreanFreeWay read keys straight
 * from the file through GetPrivateProfileString. Otherwise it reads the XML and binds
 * ConfigServer, ConfigClient and ConfigKoreanFreeWay to the tables server, client and
 * korea_free_way. Each section works on row 0 of its table, and every setter saves the whole
 * DataSet back to the same path.
 */
using System;
using System.Text;
using System.Data;
using System.Runtime.InteropServices;

namespace IxvoTor
{
    public class Option
    {
        public DataSet m_configxml = new DataSet();
        public string m_configFilePath = "";

        public ConfigServer Server = null;
        public ConfigClient Client =null;
        public ConfigKoreanFreeWay KoreanFreeWay = null;
        public string m_INIContent = null;

        /// <summary>
        /// Writes the whole DataSet over the loaded file, including any columns that getters added
        /// with default values.
        /// </summary>
        public void SaveConfigXml()
        {
            m_configxml.WriteXml(this.m_configFilePath);
        }

        /// <summary>
        /// Any error, such as a missing file or invalid XML, is swallowed, and sections not reached
        /// keep their previous value, which is null on a first load. In ini mode Server and Client
        /// are never set. The extension check ignores case, so .INI also selects ini mode.
        /// </summary>
        public void Load(string path)
        {
            try
            {
                string ext = System.IO.Path.GetExtension(path);

                m_configFilePath = path;


                if (ext.ToLower() == ".ini")
                {
                    System.IO.TextReader textReader = new System.IO.StreamReader(path);
                    m_INIContent = textReader.ReadToEnd();
                    textReader.Close();

                    this.KoreanFreeWay = new ConfigKoreanFreeWay(this, "korea_free_way");
                }
                else
                {
                    // Clear empties the existing tables before reading, so a repeated Load does
                    // not mix rows from the previous file with the new ones.
                    m_configxml.Clear();
                    m_configxml.ReadXml(m_configFilePath);

                    this.Server = new ConfigServer(this, "server");
                    this.Client = new ConfigClient(this, "client");
                    this.KoreanFreeWay = new ConfigKoreanFreeWay(this, "korea_free_way");
                }
            }
            catch (Exception)
            {
            }
        }
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, System.Text.StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// Reads one value into a 255-character buffer, so longer values come back truncated, and a
        /// missing key yields the empty default. The Win32 call looks for a path without a
        /// directory in the Windows directory.
        /// </summary>
        public static string IniReadValue(string path, string Section, string Key)
        {
            System.Text.StringBuilder temp = new System.Text.StringBuilder(255);
            int i = GetPrivateProfileString(Section, Key, "", temp, 255, path);
            return temp.ToString();
        }

        /// <summary>
        /// Typed access to row 0 of the server table; the table must exist and have a row,
        /// otherwise every property throws.
        /// </summary>
        public class ConfigServer
        {
            private DataTable m_table = null;
            private Option op = null;

            public ConfigServer(Option o, string tablename)
            {
                op = o;
                m_table = op.m_configxml.Tables[tablename];
            }

            /// <summary>
            /// When the rtspport column is missing, the getter adds it with the default 554 in
            /// memory only; the default reaches the file with the next save.
            /// </summary>
            public int RtspPort
            {
                get
                {
                    if (!m_table.Columns.Contains("rtspport"))
                    {
                        m_table.Columns.Add("rtspport", typeof(System.String));
                        m_table.Rows[0]["rtspport"] = "554";
                    }
                    return Convert.ToInt32(m_table.Rows[0]["rtspport"]);
                }
                set
                {
                    if (!m_table.Columns.Contains("rtspport"))
                    {
                        m_table.Columns.Add("rtspport", typeof(System.String));
                    }
                    m_table.Rows[0]["rtspport"] = value.ToString();
                    op.SaveConfigXml();
                }
            }
            /// <summary>
            /// Follows the same pattern as RtspPort with an empty-string default; the string cast
            /// throws if a loaded row holds no value in this column.
            /// </summary>
            public string LogPath
            {
                get
                {
                    if (!m_table.Columns.Contains("logfile"))
                    {
                        m_table.Columns.Add("logfile", typeof(System.String));
                        m_table.Rows[0]["logfile"] = "";
                    }
                    return (string)m_table.Rows[0]["logfile"];
                }
                set
                {
                    if (!m_table.Columns.Contains("logfile"))
                    {
                        m_table.Columns.Add("logfile", typeof(System.String));
                    }
                    m_table.Rows[0]["logfile"] = value.ToString();
                    op.SaveConfigXml();
                }
            }
            public string MoviePath
            {
                get
                {
                    if (!m_table.Columns.Contains("MoviePath"))
                    {
                        m_table.Columns.Add("MoviePath", typeof(System.String));
                        m_table.Rows[0]["MoviePath"] = "";
                    }
                    return (string)m_table.Rows[0]["MoviePath"];
                }
                set
                {
                    if (!m_table.Columns.Contains("MoviePath"))
                    {
                        m_table.Columns.Add("MoviePath", typeof(System.String));
                    }
                    m_table.Rows[0]["MoviePath"] = value.ToString();
                    op.SaveConfigXml();
                }
            }

            public string Domain
            {
                get
                {
                    if (!m_table.Columns.Contains("Domain"))
                    {
                        m_table.Columns.Add("Domain", typeof(System.String));
                        m_table.Rows[0]["Domain"] = "";
                    }
                    return (string)m_table.Rows[0]["Domain"];
                }
                set
                {
                    if (!m_table.Columns.Contains("Domain"))
                    {
                        m_table.Columns.Add("Domain", typeof(System.String));
                    }
                    m_table.Rows[0]["Domain"] = value.ToString();
                    op.SaveConfigXml();
                }
            }
        }
        /// <summary>
        /// Row 0 of the client table; RtpPort defaults to 8100 when the column is missing.
        /// </summary>
        public class ConfigClient
        {
            private DataTable m_table = null;
            private Option op = null;

            public ConfigClient(Option o, string tablename)
            {
                op = o;
                m_table = op.m_configxml.Tables[tablename];
            }

            public int RtpPort
            {
                get
                {
                    if (!m_table.Columns.Contains("RtpPort"))
                    {
                        m_table.Columns.Add("RtpPort", typeof(System.String));
                        m_table.Rows[0]["RtpPort"] = "8100";
                    }
                    return Convert.ToInt32(m_table.Rows[0]["RtpPort"]);
                }
                set
                {
                    if (!m_table.Columns.Contains("RtpPort"))
                    {
                        m_table.Columns.Add("RtpPort", typeof(System.String));
                    }
                    m_table.Rows[0]["RtpPort"] = value.ToString();
                    op.SaveConfigXml();
                }
            }
        }
        /// <summary>
        /// Per-view RTSP settings. In ini mode each access rereads the file by path; in XML mode it
        /// reads columns of row 0 of korea_free_way.
        /// </summary>
        public class ConfigKoreanFreeWay
        {
            private DataTable m_table = null;
            private Option op = null;

            /// <summary>
            /// In ini mode m_table stays null, and only the file path is used.
            /// </summary>
            public ConfigKoreanFreeWay(Option o, string tablename)
            {
                op = o;
                if (op.m_INIContent != null)
                {
                }
                else
                    m_table = op.m_configxml.Tables[tablename];
            }
            /// <summary>
            /// Number of configured views, 0 when the key or column is missing or the value is not
            /// a number, since every error is caught.
            /// </summary>
            public int max_view
            {
                get
                {
                    int iValue = 0;

                    try
                    {
                        if (op.m_INIContent != null)
                        {
                            string section = "head";
                            string strValue = Option.IniReadValue(op.m_configFilePath, section, "max_view");
                            if (strValue == "") return 0;

                            iValue = Convert.ToInt32(strValue);
                        }
                        else
                        {
                            string column = "max_view";
                            if (m_table.Columns.Contains(column))
                            {
                                iValue = Convert.ToInt32((string)m_table.Rows[0][column]);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                    return iValue;
                }
            }
            /// <summary>
            /// Views are 1-based in the ini file: index 0 reads key 1 of [view], and that value
            /// names the key to read in [channel]. For example, with 1=cam_a in [view], the result
            /// is the value of cam_a in [channel]. XML mode reads column rtspurl_0 for index 0, and
            /// missing data gives an empty string.
            /// </summary>
            public string GetRtspUrl(int index)
            {
                string retValue = "";

                try
                {
                    if (op.m_INIContent != null)
                    {
                        int view_index = index + 1;
                        string key1 = Option.IniReadValue(op.m_configFilePath, "view", view_index.ToString());

                        return Option.IniReadValue(op.m_configFilePath, "channel", key1);
                    }
                    else
                    {
                        string column = String.Format("rtspurl_{0}", index);
                        if (m_table.Columns.Contains(column))
                        {
                            retValue = (string)m_table.Rows[0][column];
                        }
                    }
                }
                catch (Exception ex)
                {
                }
                return retValue;
            }
            /// <summary>
            /// Uses the same view lookup but reads that key with _port appended, cam_a_port in the
            /// example above; XML mode reads rtspport_{index}. A missing XML column keeps the text
            /// 0, and an empty or non-numeric value fails the conversion; both give 0.
            /// </summary>
            public int GetRtspPort(int index)
            {
                int retValue = 0;
                string strValue="0";

                try
                {
                    if (op.m_INIContent != null)
                    {
                        int view_index = index + 1;
                        string key1 = Option.IniReadValue(op.m_configFilePath, "view", view_index.ToString());

                        string key_port = key1 + "_port";

                        strValue = Option.IniReadValue(op.m_configFilePath, "channel", key_port);
                    }
                    else
                    {
                        string column = String.Format("rtspport_{0}", index);
                        if (m_table.Columns.Contains(column))
                        {
                            strValue = (string)m_table.Rows[0][column];
                        }
                    }
                    retValue = Convert.ToInt32(strValue);
                }
                catch (Exception ex)
                {
                }
                return retValue;
            }
        }
    }
}
