/*
 * Looks up numbered UI strings in a UTF-16 text file split into sections, each headed by a
 * bracketed language name and holding lines of the form id=text. SetLangFile records the path and
 * collects the section names, and SetLangKind picks the current language. GetString finds an id's
 * text in the current language's section and caches it per language, so each id is read from the
 * file once. CheckLangFile fills the cache for every listed language in one pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;


namespace SolsaFen
{
    public class ObderelMultiLanguage
    {
        private string m_langfilepath = "";
        private string m_lang = "Korea";
        public List<string> LanuageList = new List<string>();
        /// <summary>
        /// Maps each language name to a Hashtable of id to text. Results, including empty ones for
        /// ids not found, stay cached; SetLangFile does not clear them.
        /// </summary>
        private Hashtable m_hashLang = new Hashtable();

        public ObderelMultiLanguage( ) 
        {
        }

        public void SetLangKind(string lang)
        {
            m_lang = lang;
        }

        /// <summary>
        /// Example: a line '[English]' adds 'English', dropping the first and last characters;
        /// other lines are skipped. A read error leaves the list as filled so far.
        /// </summary>
        public void SetLangFile(string filepath)
        {
            m_langfilepath = filepath;

            LanuageList.Clear();
            try
            {
                StreamReader reader = new StreamReader(m_langfilepath, UnicodeEncoding.Unicode);

                while (true)
                {
                    String str = reader.ReadLine();
                    if (str == null) break;
                    if (str.Length == 0)
                    {
                        continue;
                    }

                    if (str[0] == '[')
                    {
                        LanuageList.Add(str.Substring(1, str.Length - 2));
                    }
                }

                reader.Close();
            }
            catch (Exception e) { }
        }


        /// <summary>
        /// Fills the cache by looking up ids 0 to 151 in every listed language; it returns nothing
        /// and swallows all errors. The chosen language stays the current one.
        /// </summary>
        public void CheckLangFile()
        {
            // Saved so the language can be restored after the loop switches through every listed
            // one.
            string lang = m_lang;
            try
            {

                foreach (string langName in LanuageList)
                {
                    this.SetLangKind(langName);
                    for (int i = 0; i < 152; i++)
                    {
                        string result = this.GetString(i);
                        if (result.Length == 0)
                        {
                            result = "";
                        }
                    }
                }
                
            }
            catch (Exception e) { e = null; }
            this.SetLangKind(lang);
        }
         

        /// <summary>
        /// Returns an empty string when no language is set, when the section or id is not found, or
        /// when reading fails; only lookups that complete are cached.
        /// </summary>
        public string GetString(int id)
        {
            if (m_lang.Length == 0)
                return "";

            string result = "";

            try
            {
                Hashtable hashcurrlang = null;

                //해시테이블에서 찾는다.
                if (m_hashLang.ContainsKey(m_lang))
                {
                    hashcurrlang = (Hashtable)m_hashLang[m_lang]; 
                }
                else
                {
                    hashcurrlang = new Hashtable();
                    m_hashLang.Add(m_lang, hashcurrlang);
                }

                if (hashcurrlang.ContainsKey(id))
                {
                    return (string)hashcurrlang[id];
                }

                StringBuilder builder = new StringBuilder(1000);
                StreamReader reader = new StreamReader(m_langfilepath, UnicodeEncoding.Unicode);

                // The header must match a whole line exactly, case included.
                string cur = "[" + m_lang + "]";

                while (true)
                {
                    String str = reader.ReadLine();

                    if (str == null) 
                        break;

                    if (str.Length == 0)
                    {
                        continue;
                    }

                    if (cur == str)
                    {
                        while (true)
                        {
                            str = reader.ReadLine();
                            if (str == null) 
                                break;

                            if (str.Length == 0)
                            {
                                continue;
                            }

                            // Example: id 1 gives the prefix '1=', which matches '1=Open' but not
                            // '12=Open', because the second character differs. Lines after the
                            // header are read until the first match.
                            char[] idPrefix = (id.ToString() + "=").ToCharArray();
                            bool isMatch = true;

                            for (int i = 0; i < idPrefix.Length; i++)
                            {
                                if (idPrefix[i] != str[i])
                                {
                                    isMatch = false;
                                    break;
                                }
                            }

                            if (isMatch)
                            {
                                builder.Append(str.Substring( idPrefix.Length));
                                break;
                            }
                        }

                        break;
                    }
                }

                reader.Close();

                result = builder.ToString();

                // Turns the two characters backslash and n from the file into a real line break.
                result = result.Replace("\\n", "\n");

                hashcurrlang.Add(id, result);
                builder = null;
            }
            catch (Exception e) { e = null; }

            return result;
        }

    }
}
