/*
 * Holds and edits an update description file in INI-style sections: Info holds a version string,
 * downurl holds download addresses by country name, and RenraroFiles holds file names with
 * versions. Load reads the sections through UtilWINAPI and remembers the path. VerAutoCreate
 * restamps the versions, Save writes the tables back to that path, and FileSave also copies each
 * listed file and the description into a publish folder. Load therefore has to come before the
 * other three.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace SolsaFen
{
    public class ObderelUpdate
    {
        public string GetDownloadUrl(string CountryName)
        {
            if (DownloadURLTable.ContainsKey(CountryName))
                return (string)DownloadURLTable[CountryName];
            else
                return "";
        }

        public void RemoveDownurl(string cname)
        {
            if (DownloadURLTable.ContainsKey(cname))
            {
                DownloadURLTable.Remove(cname);
            }
        }

        public void SetDownurl(string cname , string downurl )
        {
            if (DownloadURLTable.ContainsKey(cname))
            {
                DownloadURLTable[cname] = downurl;
            }
            else
            {
                DownloadURLTable.Add(cname, downurl);
            }
        }


        public void RemoveFile(string fname)
        {
            if (FileListTable.ContainsKey(fname))
            {
                FileListTable.Remove(fname);
            }
        }

        public void SetFile(string fname, string version)
        {
            if (FileListTable.ContainsKey(fname))
            {
                FileListTable[fname] = version;
            }
            else
            {
                FileListTable.Add(fname, version);
            }
        }


        private string m_updatefilepath = "";

        public string VER = "";

        public Hashtable DownloadURLTable = new Hashtable();
        public Hashtable FileListTable = new Hashtable();

        /// <summary>
        /// Everything is reset first, so a failed section read leaves empty tables rather than
        /// earlier data.
        /// </summary>
        public void Load( string updatefilepath)
        {
            VER = "";
            DownloadURLTable.Clear();
            FileListTable.Clear();
            m_updatefilepath = "";
            m_updatefilepath = updatefilepath;


            StringBuilder verstr = new StringBuilder(500);

            UtilWINAPI.GetPrivateProfileString("Info", "updatefilever", "", verstr, 500, updatefilepath);

            VER = verstr.ToString();

            DownloadURLTable = GetHashTableFromSection(updatefilepath, "downurl");
            FileListTable = GetHashTableFromSection(updatefilepath, "RenraroFiles");

        }

        /// <summary>
        /// Sets the package version from local time and each listed file's version from its
        /// creation time in UTC, both in the form yyyy.MMdd.HHmm.ssff. The files are looked up in
        /// the update file's folder.
        /// </summary>
        public void VerAutoCreate()
        {
            VER = DateTime.Now.ToString("yyyy.MMdd.HHmm.ssff");

            string updatepath = Path.GetDirectoryName(m_updatefilepath);

            Hashtable temp = new Hashtable();

            foreach (string key in this.FileListTable.Keys)
            {
                FileInfo info = new FileInfo(updatepath + "\\" + key);

                temp.Add(key, info.CreationTimeUtc.ToString("yyyy.MMdd.HHmm.ssff"));
            }


            this.FileListTable.Clear();
            this.FileListTable = temp;
        }

        /// <summary>
        /// Rewrites the whole file as ASCII, so non-ASCII characters become question marks. Files
        /// are listed sorted by name, and download entries in hash table order.
        /// </summary>
        public void Save()
        {
            StringBuilder writestr = new StringBuilder();

            writestr.AppendLine("[Info]");
            writestr.AppendLine("updatefilever=" + VER);
            writestr.AppendLine();
            writestr.AppendLine();
            writestr.AppendLine("[downurl]");

            foreach (string str in DownloadURLTable.Keys)
            {
                writestr.AppendLine(String.Format("{0}={1}", str, DownloadURLTable[str]));
            }

            writestr.AppendLine();
            writestr.AppendLine();

            writestr.AppendLine("[RenraroFiles]");

            SortedList temparray = new SortedList();

            foreach (string file in FileListTable.Keys)
            {
                temparray.Add(file, FileListTable[file]);
            }

            for(int i = 0; i < temparray.Count; i++)
            {
                writestr.AppendLine(String.Format("{0}={1}", temparray.GetKey(i), temparray.GetByIndex(i)));
            }

            writestr.AppendLine();
            writestr.AppendLine();

            byte[] tosave = UnicodeEncoding.ASCII.GetBytes(writestr.ToString());

            FileStream fs = new FileStream(m_updatefilepath, FileMode.Create, FileAccess.Write);
            fs.Write(tosave, 0, tosave.Length);
            fs.Close();
        }

        /// <summary>
        /// Any missing source file throws and stops the remaining copies; the description is copied
        /// last as UpdateInfo.txt.
        /// </summary>
        public void FileSave(string copyrootfolder )
        {
            Save();

            string updatepath = Path.GetDirectoryName(m_updatefilepath);

            foreach (string file in this.FileListTable.Keys)
            {
                // 저장폴더\RenraroCad.exe
                string src = updatepath + "\\" + file;
                // 저장폴더\ver\RenraroCad.exe.txt
                string copydest = copyrootfolder + "\\" + file + ".txt";

                // Creates subfolders when a listed name contains a folder part.
                Directory.CreateDirectory(Path.GetDirectoryName(copydest));

                File.Copy(src, copydest, true);
            }

            File.Copy(m_updatefilepath, copyrootfolder + "\\UpdateInfo.txt", true);
        }
        
        /// <summary>
        /// Reads a whole section as name=value strings separated by zero characters. Example:
        /// 'a=b=c' gives name 'a' and value 'b=c'. Lines without '=', or starting with it, are
        /// skipped, and a repeated name keeps its first value. Errors give an empty or partial
        /// table.
        /// </summary>
        private Hashtable GetHashTableFromSection(string filepath, string sectionname)
        {
            Hashtable result = new Hashtable();
            try
            {
                // The 10 MB buffer bounds how much of a section the read can return.
                byte[] temp = new byte[1024 * 1024 * 10];
                int byread = UtilWINAPI.GetPrivateProfileSection(sectionname, temp, temp.Length, filepath);

                string row = UnicodeEncoding.ASCII.GetString(temp, 0, byread);
                foreach (string str in row.Split(new char[] { '\0' }))
                {
                    int pos = str.IndexOf('=');
                    if (pos > 0)
                    {
                        string name = str.Substring(0, pos);
                        if (result.ContainsKey(name) == false)
                            result.Add(name, str.Substring(pos + 1));
                    }
                }


            }
            catch (Exception e) { e = null; }

            return result;
        }
    }
}
