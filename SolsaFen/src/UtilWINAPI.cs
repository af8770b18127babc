/*
 * Reads and writes INI-style text files. ReadSection finds the first section header that matches
 * without case and collects its key=value lines up to the next header. The two getters format that
 * list, one as a single value and one as a NUL-separated block. WritePrivateProfileString reads
 * every line, edits or inserts one line, and writes the whole file back. No call caches anything,
 * so each call sees the file as it is on disk, decoded and encoded with Encoding.Default. The
 * timer functions do no work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SolsaFen
{
    /// <summary>
    /// The INI-file and timer calls of the Windows API. The INI calls read and write the file in
    /// managed code as Windows does: sections and keys match without case, values are trimmed and
    /// cut to the buffer. The timer resolution calls change nothing off Windows.
    /// </summary>
    public static class UtilWINAPI
    {
        /// <summary>
        /// The first key that matches without case wins. A missing file, section or key gives def,
        /// and a null def gives an empty string. The return value is the number of characters
        /// placed in retVal.
        /// </summary>
        public static int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath)
        {
            string value = def ?? "";
            foreach (KeyValuePair<string, string> kv in ReadSection(filePath, section))
            {
                if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    value = kv.Value;
                    break;
                }
            }
            // Matching quotes are stripped from a found value and from def alike, but only when
            // both ends have the same quote character. "abc" in double quotes becomes abc, while
            // 'abc" stays as it is.
            if (value.Length > 1 && value[0] == value[value.Length - 1] && (value[0] == '"' || value[0] == '\''))
                value = value.Substring(1, value.Length - 2);
            // size counts a terminating NUL, so at most size-1 characters are kept. With size 5,
            // "abcdefg" becomes "abcd" and the method returns 4. A size of 0 or 1 gives an empty
            // result.
            if (value.Length > size - 1)
                value = value.Substring(0, Math.Max(0, size - 1));
            retVal.Length = 0;
            retVal.Append(value);
            return value.Length;
        }

        /// <summary>
        /// Fills retVal with the section's "key=value" lines, each ending with NUL and the list with
        /// one more NUL; returns the bytes written without the last NUL.
        /// </summary>
        public static int GetPrivateProfileSection(string section, byte[] retVal, int size, string filePath)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in ReadSection(filePath, section))
                sb.Append(kv.Key).Append('=').Append(kv.Value).Append('\0');
            byte[] data = Encoding.Default.GetBytes(sb.ToString());
            // Two bytes are kept back for the closing NULs, and the count is in bytes of the
            // encoded text. For example, 20 bytes of data with size 10 copy 8 bytes, then bytes 8
            // and 9 become NUL, so a line that is cut short still ends in NUL.
            int count = Math.Min(data.Length, Math.Max(0, size - 2));
            Array.Copy(data, retVal, count);
            // These checks keep a size of 0 or 1 from writing past the space it asked for.
            if (size > count) retVal[count] = 0;
            if (size > count + 1) retVal[count + 1] = 0;
            return count;
        }

        /// <summary>
        /// Sets the key in the section, adding either where missing.
        /// </summary>
        public static bool WritePrivateProfileString(string section, string key, string val, string filePath)
        {
            try
            {
                List<string> lines = File.Exists(filePath) ? new List<string>(File.ReadAllLines(filePath, Encoding.Default)) : new List<string>();
                // start becomes the index of the matching header line, and end becomes the index
                // of the next header, or the line count when no header follows.
                int start = -1, end = lines.Count;
                for (int i = 0; i < lines.Count; i++)
                {
                    string name = SectionName(lines[i]);
                    if (name == null) continue;
                    // The search stops at the first header after the match, so only the first
                    // section with that name is ever edited.
                    if (start >= 0) { end = i; break; }
                    if (string.Equals(name, section, StringComparison.OrdinalIgnoreCase)) start = i;
                }
                // A missing section is appended as a new header at the end of the file, and the
                // key goes right under it.
                if (start < 0)
                {
                    lines.Add("[" + section + "]");
                    start = lines.Count - 1;
                    end = lines.Count;
                }
                int found = -1;
                for (int i = start + 1; i < end; i++)
                {
                    int pos = lines[i].IndexOf('=');
                    if (pos > 0 && string.Equals(lines[i].Substring(0, pos).Trim(), key, StringComparison.OrdinalIgnoreCase)) { found = i; break; }
                }
                // A replaced line is rewritten with the caller's key spelling and no spaces around
                // the equals sign, so the original key's case and layout are lost.
                if (found >= 0) lines[found] = key + "=" + val;
                else
                {
                    while (end > start + 1 && lines[end - 1].Trim().Length == 0) end--;
                    lines.Insert(end, key + "=" + val);
                }
                // The whole file is rewritten. Any exception during the read or the write makes
                // the method return false.
                File.WriteAllLines(filePath, lines.ToArray(), Encoding.Default);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// On every platform this returns 0 and leaves the timer resolution unchanged.
        /// timeEndPeriod below does the same.
        /// </summary>
        public static uint timeBeginPeriod(int uPeriod)
        {
            return 0;
        }

        public static uint timeEndPeriod(int uPeriod)
        {
            return 0;
        }

        /// <summary>
        /// Returns the trimmed text between the leading bracket and the first closing bracket, so "
        /// [ Net ] ;x" gives "Net". Lines that are not headers give null, and "[]" gives an empty
        /// name.
        /// </summary>
        static string SectionName(string line)
        {
            string t = line.Trim();
            if (t.StartsWith("[") && t.IndexOf(']') > 0)
                return t.Substring(1, t.IndexOf(']') - 1).Trim();
            return null;
        }

        /// <summary>
        /// Lines starting with a semicolon, lines with no equals sign and lines starting with one
        /// are skipped. Duplicate keys are all kept in file order, so callers that take the first
        /// match see the earliest one.
        /// </summary>
        static List<KeyValuePair<string, string>> ReadSection(string filePath, string section)
        {
            List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
            if (filePath == null || !File.Exists(filePath))
                return result;
            bool inside = false;
            foreach (string line in File.ReadAllLines(filePath, Encoding.Default))
            {
                string name = SectionName(line);
                if (name != null)
                {
                    if (inside) break;
                    inside = string.Equals(name, section, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                int pos = line.IndexOf('=');
                if (inside && pos > 0 && !line.TrimStart().StartsWith(";"))
                    result.Add(new KeyValuePair<string, string>(line.Substring(0, pos).Trim(), line.Substring(pos + 1).Trim()));
            }
            return result;
        }
    }
}
