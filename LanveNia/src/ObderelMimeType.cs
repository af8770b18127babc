/*
 * Maps file extensions to MIME types in a Hashtable filled from text of ext=type lines separated
 * by CRLF, and can write the table back out in the same line format. Lookups, indexed enumeration
 * and insertion all work on that single table.
 */
using System;
using System.Collections;
using System.Text;

namespace LanveNia
{
    public class ObderelMimeType
    {
        Hashtable m_hash = new Hashtable();

        public void Clear()
        {
            m_hash.Clear();
        }

        /// <summary>
        /// Each CRLF-separated line is split at its first '='. For example, ".htm=text/html" maps
        /// ".htm" to "text/html". A line without '=', including a trailing empty line, still adds
        /// an entry whose key and type are both empty. .js is set last, so it overrides any .js
        /// line in the input.
        /// </summary>
        public void CreateTable(string typelist)
        {
            Clear();

            string[] item_list = typelist.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            int i;

            for (i = 0; i < item_list.Length; i++)
            {
                int equalSign = item_list[i].IndexOf('=');

                string ext = "";
                string type = "";

                if (equalSign >= 0)
                {
                    ext = item_list[i].Substring(0, equalSign);
                    type = item_list[i].Substring(equalSign + 1);
                }

                AddType(ext, type);
            }

            AddType(".js", "application/x-javascript");
        }

        /// <summary>
        /// Lookup is exact and case-sensitive, so ".HTM" and "htm" do not find ".htm". Returns null
        /// when the extension is absent.
        /// </summary>
        public string MimeType(string ext)
        {
            if (m_hash.ContainsKey(ext))
            {
                return (string)m_hash[ext];
            }

            return null;
        }

        /// <summary>
        /// Walks the keys until the index-th one, so each call is linear in the table size and
        /// follows hash order, not insertion order. A negative or too-large index returns false and
        /// leaves ext and type untouched.
        /// </summary>
        public bool GetTypePair(int index, ref string ext, ref string type)
        {
            if (index >= m_hash.Count) return false;


            int n = 0;
            foreach (string key in m_hash.Keys)
            {
                if (n == index)
                {
                    ext = key;
                    type = (string)m_hash[key];
                    return true;
                }
                n++;
            }
            return false;
        }

        /// <summary>
        /// Writes every pair as ext=type followed by CRLF, which CreateTable can read back, though
        /// in hash order.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            foreach (string key in m_hash.Keys)
            {
                string value = (string)m_hash[key];
                sb.Append(key + "=" + value + "\r\n");
            }

            return sb.ToString();
        }

        public int Count { get { return m_hash.Count; } }

        /// <summary>
        /// Overwrites an existing mapping, so the last line for an extension wins.
        /// </summary>
        public void AddType(string ext, string type)
        {
            if (m_hash.ContainsKey(ext))
            {
                m_hash[ext] = type;
            }
            else m_hash.Add(ext, type);
        }
    }
}
