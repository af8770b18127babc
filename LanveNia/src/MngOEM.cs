/*
 * Finds which OEM package under the application's OEM folder belongs to the current network
 * device, loads that package's oem.ini settings, refreshes its files from a download server and
 * launches its program. Init runs first: it resets state, tests each subfolder's oem.dll against
 * the device through ObnoTroan.AuthDeviceOnMacTable, and takes settings from the first matching
 * folder that has an oem.ini. ExecuteOemProgram then calls FileUpdateCheck, which replaces each
 * listed file when the server's copy is newer. It then starts the RUN program unless a process
 * with the same name is already running. A separate counter tracks device insertions.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SolsaFen;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Threading;

namespace LanveNia
{
    public class MngOEM : ObderelParentObj
    {
        /// <summary>
        /// The counter is not touched by Init or InitVariable. Only ResetDeviceInsertCount sets it
        /// back to zero.
        /// </summary>
        public void AddDeviceInsertCount()
        {
            m_DeviceInsertCount++;
        }

        public void ResetDeviceInsertCount()
        {
            m_DeviceInsertCount = 0;
        }

        public int DeviceInsertCount
        {
            get
            {
                return m_DeviceInsertCount;
            }
        }

        /// <summary>
        /// Built as the package folder plus '\' plus the RUN value from oem.ini. It stays empty
        /// until a matched package with an oem.ini is found.
        /// </summary>
        private string m_OemProgramPath = "";
        public bool m_IsAuthDevice = false;
        public bool m_IsMediaServerOff = false;
        /// <summary>
        /// DNS entries come from [DNS] keys 1 to 10, and relative file paths come from [files] keys
        /// 1, 2, 3 and so on. Each list stops at the first missing key.
        /// </summary>
        public List<string> m_DNSList = new List<string>();
        public List<string> m_FileList = new List<string>();
        public string m_OemProgramDownUrl = "";
        public string m_OemPath = "";
        public string m_OemVerCheckUrl = "";
        public bool m_OemAutoUninstall = false;
        public string m_ExitRunProgramPath = "";
        
        public string DefaultSSID = "";
        public string DefaultPWDXP = "";
        public string DefaultPWDVISTA = "";        
        public string DefaultPWDWIN7 = "";

        /// <summary>
        /// Set when a package with an oem.ini is matched. ExecuteOemProgram clears it before doing
        /// its work.
        /// </summary>
        public bool m_bNeedExecuteOemProgram = false;

        private int m_DeviceInsertCount = 0;

        /// <summary>
        /// Resets the match result, the lists and the URLs. m_ExitRunProgramPath,
        /// m_OemAutoUninstall and the Default* fields keep their previous values.
        /// </summary>
        private void InitVariable()
        {            
            m_OemProgramPath = "";
            m_IsAuthDevice = false;            
            m_DNSList.Clear();
            m_FileList.Clear();
            m_OemProgramDownUrl = "";
            m_OemPath = "";
            m_bNeedExecuteOemProgram = false;
            m_IsMediaServerOff = false;
            m_OemVerCheckUrl = "";
        }

        public void EndProcessOEM()
        {
        }

        /// <summary>
        /// Walks OEM subfolders in the order Directory.GetDirectories returns them. A folder counts
        /// only if it contains oem.dll and AuthDeviceOnMacTable accepts the device for that dll.
        /// </summary>
        public void Init(NetAdapterInfo enjdeviceinfo)
        {
            try
            {
                InitVariable();
                // Trimming the trailing separator keeps the joined paths from getting a doubled
                // slash.
                string path = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
                string OemPath = path + "\\OEM";
                if (Directory.Exists(OemPath))
                {
                    string[] dirs = Directory.GetDirectories(OemPath);
                    foreach (string dir in dirs)
                    {
                        string oemDllPath = dir + "\\oem.dll";
                        if (File.Exists(oemDllPath))
                        {                            
                            // A matched folder without oem.ini still sets m_OemPath and
                            // m_IsAuthDevice but does not stop the scan. Later folders are still
                            // tried, and a later match overwrites m_OemPath.
                            if (ObnoTroan.AuthDeviceOnMacTable(enjdeviceinfo, oemDllPath))
                            {               
                                
                                m_OemPath = dir;
                                m_IsAuthDevice = true;                                
                                string iniPath = dir + "\\oem.ini";
                                if (File.Exists(iniPath))
                                {
                                    // One builder is reused for every key, and each read replaces
                                    // its contents.
                                    StringBuilder sb = new StringBuilder(255);
                                    UtilWINAPI.GetPrivateProfileString("setup", "MediaServer", "", sb, 255, iniPath);
                                    // Only the value "off", in any letter case, switches the media
                                    // server off. A missing key reads as empty and leaves it on.
                                    m_IsMediaServerOff = sb.ToString().ToLower() == "off";

                                    UtilWINAPI.GetPrivateProfileString("setup", "RUN", "", sb, 255, iniPath);

                                    // When RUN is missing, the path is just the folder plus a
                                    // trailing backslash. File.Exists returns false for that in
                                    // ExecuteOemProgram, so nothing is launched.
                                    m_OemProgramPath = dir + "\\" + sb.ToString();

                                    UtilWINAPI.GetPrivateProfileString("setup", "EXITRUN", "", sb, 255, iniPath);
                                    m_ExitRunProgramPath = dir + "\\" + sb.ToString();

                                    UtilWINAPI.GetPrivateProfileString("setup", "DefaultSSID", "", sb, 255, iniPath);
                                    this.DefaultSSID = sb.ToString();
                                    UtilWINAPI.GetPrivateProfileString("setup", "DefaultPWDXP", "", sb, 255, iniPath);
                                    this.DefaultPWDXP = sb.ToString();
                                    UtilWINAPI.GetPrivateProfileString("setup", "DefaultPWDVISTA", "", sb, 255, iniPath);
                                    this.DefaultPWDVISTA = sb.ToString();
                                    UtilWINAPI.GetPrivateProfileString("setup", "DefaultPWDWIN7", "", sb, 255, iniPath);
                                    this.DefaultPWDWIN7 = sb.ToString();

                                    UtilWINAPI.GetPrivateProfileString("setup", "AutoUninstall", "", sb, 255, iniPath);                                    
                                    // Only the exact string "1" turns auto-uninstall on.
                                    m_OemAutoUninstall = sb.ToString() == "1";
                                    
                                    UtilWINAPI.GetPrivateProfileString("download", "Version", "", sb, 255, iniPath);
                                    m_OemVerCheckUrl = sb.ToString();

                                    // Reads at most ten DNS entries. For example, if keys 1 and 2
                                    // are set and 3 is missing, the list has two entries even when
                                    // 4 is set.
                                    for (int i = 1; i <= 10; i++)
                                    {
                                        UtilWINAPI.GetPrivateProfileString("DNS", i.ToString(), "", sb, 255, iniPath);
                                        if (sb.ToString().Length > 0)
                                        {
                                            m_DNSList.Add(sb.ToString());
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                    // This loop has no upper bound and reads until a key number
                                    // comes back empty.
                                    for (int i = 1; ; i++)
                                    {

                                        UtilWINAPI.GetPrivateProfileString("files", i.ToString(), "", sb, 255, iniPath);
                                        if (sb.ToString().Length > 0)
                                        {
                                            m_FileList.Add(sb.ToString());
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }

                                    UtilWINAPI.GetPrivateProfileString("download", "default", "", sb, 255, iniPath);
                                    m_OemProgramDownUrl = sb.ToString();
                                    // This break ends the directory scan at the first matched
                                    // package that has an oem.ini.
                                    m_bNeedExecuteOemProgram = true;
                                    break;
                                }
                            }
                        }
                    }
                }                               
            }
            catch (Exception e)
            {
                // On any exception all match state is reset, so a partly read ini is never left
                // marked as authenticated.
                InitVariable();
                WriteLog(e);
            }
        }

        /// <summary>
        /// For each listed file, sends a GET with If-Modified-Since set to the local file's write
        /// time when that file exists. A 304 keeps the local copy. Any other success kills
        /// processes named like the file, waits two seconds, deletes the file and writes the
        /// response body in its place. HTTP errors are logged and the next file is tried. A non-web
        /// exception, such as a file I/O error, escapes to the outer catch, skips the remaining
        /// files and returns false.
        /// </summary>
        public bool FileUpdateCheck()
        {
            bool bresult = true;
            try
            {
                                
                foreach (string file in m_FileList)
                {
                    string fullPath = m_OemPath + "\\" + file.Replace('/', '\\');
                    string url = "http://" + m_OemProgramDownUrl + "/" + file;
                    int trycount = 0;
                    while (true)
                    {
                        try
                        {                            
                            HttpWebRequest myReq = (HttpWebRequest)WebRequest.Create(url);
                            myReq.KeepAlive = true; 
                            myReq.Accept = "text/*, */*";
                            myReq.AllowWriteStreamBuffering = false;
                            
                            if (File.Exists(fullPath))
                            {
                                FileInfo fileInfo = new FileInfo(fullPath);
                                // The time is rebuilt without its fractional part because the HTTP
                                // date header carries whole seconds only.
                                DateTime dt = new DateTime(fileInfo.LastWriteTime.Year, fileInfo.LastWriteTime.Month, fileInfo.LastWriteTime.Day,
                                    fileInfo.LastWriteTime.Hour, fileInfo.LastWriteTime.Minute, fileInfo.LastWriteTime.Second);

                                myReq.IfModifiedSince = dt;
                            }

                            HttpWebResponse result = (HttpWebResponse)myReq.GetResponse();
                            // HttpWebRequest usually reports a 304 as a WebException, which the
                            // catch handles. This check covers a 304 that is returned as a normal
                            // response.
                            if (result.StatusCode == HttpStatusCode.NotModified)
                            {
                                result.Close(); 
                                break;
                            }
                            if (System.IO.File.Exists(fullPath))
                            {
                                // Killing processes whose name matches the file name (without
                                // extension) lets an executable that is in use be deleted. The
                                // two-second sleep gives those processes time to exit.
                                Process[] ps = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(fullPath));
                                foreach (Process p in ps)
                                {
                                    p.Kill();
                                }
                                Thread.Sleep(2000);
                                System.IO.File.Delete(fullPath);
                            }
                            Stream stream = null;
                            stream = result.GetResponseStream();
                            FileStream fs = new FileStream(fullPath, FileMode.Create, FileAccess.Write);
                            // 1 MiB copy buffer. The loop ends when Read returns 0 at the end of
                            // the body.
                            byte[] p_data = new byte[1048576];
                                                        
                            while (true)
                            {
                                int nRead = stream.Read(p_data, 0, p_data.Length);
                                if (nRead > 0)
                                {
                                    fs.Write(p_data, 0, nRead);
                                }
                                else
                                {                                    
                                    break;
                                }

                            }
                            fs.Close();
                            stream.Close();
                            result.Close();
                            p_data = null;
                            break;
                        }
                        catch (WebException wee)
                        {
                            WriteLog(wee);
                            HttpWebResponse response = (HttpWebResponse)wee.Response;
                            if (response.StatusCode == HttpStatusCode.NotModified)
                            {
                                break;
                            }
                            else if (response.StatusCode == HttpStatusCode.NotFound)
                            {
                                // For a missing .exe, one retry requests the same name with the
                                // extension .ex_ at the root of the download server, dropping any
                                // subfolder in the entry. The result is still saved to the .exe
                                // path.
                                if (Path.GetExtension(fullPath).ToLower() == ".exe" && trycount == 0)
                                {
                                    url = "http://" + m_OemProgramDownUrl + "/"
                                        + Path.GetFileNameWithoutExtension(fullPath) + ".ex_";
                                    trycount++;
                                }
                            }

                        }
                        // Trace: a first 404 on a.exe sets trycount to 1, so this test is true and
                        // the loop retries a.ex_ with trycount now 2. Any later failure finds 2
                        // here and breaks. In every other case trycount is 0 and the file is given
                        // up after one attempt.
                        if (trycount++ == 1) continue;
                        break;

                    }
                }

            }
            catch (Exception e)
            {
                WriteLog(e);
                bresult = false;
            }
            return bresult;
        }

        /// <summary>
        /// Clears the pending flag first so the work is not repeated. The file refresh runs
        /// whatever its result, and its return value is ignored here. A running process with the
        /// program's file name blocks a second launch, so repeated calls do not start duplicates.
        /// </summary>
        public void ExecuteOemProgram()
        {
            try
            {
                m_bNeedExecuteOemProgram = false;
                FileUpdateCheck();

                if (m_OemProgramPath.Length > 0)
                {
                    if (System.IO.File.Exists(m_OemProgramPath))
                    {
                        string filename = System.IO.Path.GetFileNameWithoutExtension(m_OemProgramPath);
                        if (Process.GetProcessesByName(filename).Length > 0) return;
                        Process p = Process.Start(m_OemProgramPath); // 운영체제 기본 프로그램으로 실행시킴
                        // Close only releases this Process object; the started program keeps
                        // running.
                        p.Close();
                        WriteLog("[ExecuteOemProgram] success : " + m_OemProgramPath);

                    }
                    else
                    {
                        WriteLog("[ExecuteOemProgram] no file : " + m_OemProgramPath);
                    }
                }
            }
            catch (Exception e)
            {                
                WriteLog(e);
            }
        }
    }
}
