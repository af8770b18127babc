using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Windows.Forms;
using IxvoTor;
using LanveNia;
using SolsaFen;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ObnoTro.Tests")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Setting.Tests")]

namespace ObnoTro
{
    static class Program
    {
        public static Cooperation m_cooperation = new Cooperation();
        public static ObderelMultiLanguage m_lang = new ObderelMultiLanguage();
        public static LogMsg m_log = new LogMsg(true, false);
        public static int m_ProcessMode = 0;
        public static ObnoTroan m_wifi = null;
        public static ObderelMiniWebServer m_webserver = new ObderelMiniWebServer();
        public static StreamServer m_streamserver = null;
        public static bool m_bCheckMCSD = false;
        public static bool IsUpdateItem = false;

        static List<string> m_updatelist = new List<string>();
        static string m_updateurl = "";
        static string m_updateinfopath = "";

        /// <summary>
        /// The running WIFIAN keeps its process id in this file; /kill removes it to ask that
        /// WIFIAN to restore the network and exit.
        /// </summary>
        static string RunFilePath
        {
            get { return Application.StartupPath + "\\WIFIAN.run"; }
        }

        [STAThread]
        static void Main(string[] args)
        {
            string cmd = args.Length > 0 ? args[0].ToLower() : "";
            if (cmd == "/kill")
            {
                KillRunningWifian();
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            m_log.AddLogFile(Guid.Empty, Application.StartupPath + "\\log.txt");
            m_log.Open();
            m_log.writeEnvironment(Guid.Empty);

            m_cooperation.Load();
            m_lang.SetLangFile(m_cooperation.LangFilePath);
            if (Properties.Settings.Default.Language.Length > 0)
                m_lang.SetLangKind(Properties.Settings.Default.Language);

            if (cmd == "/updatesuccess" || cmd == "/updatefail")
            {
                MessageBox.Show(m_lang.GetString(cmd == "/updatesuccess" ? 159 : 160), "WIFIAN");
            }

            m_webserver.BindingLog(m_log);
            m_webserver.DisplayLanguage(Properties.Settings.Default.Language);

            // A new install has no SSID yet: the access point takes the default name, as the
            // settings page shows it.
            if (Properties.Settings.Default.ProfileName.Length == 0)
                Properties.Settings.Default.ProfileName = m_cooperation.SSIDHead;
            try
            {
                m_wifi = new ObnoTroan(Properties.Settings.Default, m_log);
            }
            catch (Exception ex)
            {
                WriteLog(ex);
                m_wifi = null;
            }

            Application.Run(new FormSimpleConnection());

            ApplayStreamServerProperty(false);
            m_webserver.Close();
            File.Delete(RunFilePath);
            m_log.Close();
        }

        static void KillRunningWifian()
        {
            try
            {
                int pid = int.Parse(File.ReadAllText(RunFilePath));
                File.Delete(RunFilePath);
                // Waits up to 25 s for that WIFIAN to end: GetProcessById throws once it has.
                for (int i = 0; i < 250; i++)
                {
                    Process.GetProcessById(pid).Dispose();
                    System.Threading.Thread.Sleep(100);
                }
            }
            catch (Exception)
            {
            }
        }

        public static void WriteLog(object ob)
        {
            m_log.write(ob);
        }

        /// <summary>
        /// bInit registers this WIFIAN as the running one. Afterwards retCode is 1 once /kill has
        /// asked it to exit, as Update.exe does before it copies the update over the program.
        /// </summary>
        public static void CheckNeedUpdate(bool bInit, ref int retCode)
        {
            if (bInit)
            {
                File.WriteAllText(RunFilePath, Process.GetCurrentProcess().Id.ToString());
                return;
            }
            retCode = File.Exists(RunFilePath) ? 0 : 1;
        }

        static ObderelUpdate LoadLocalUpdateInfo()
        {
            ObderelUpdate local = new ObderelUpdate();
            local.Load(Application.StartupPath + "\\UpdateInfo.txt");
            return local;
        }

        /// <summary>
        /// The update site: the OEM's version-check URL, else the local UpdateInfo.txt's download
        /// URL for this country or its "default" one. It holds WifianFiles/ with UpdateInfo.txt.
        /// </summary>
        static string GetUpdateUrl(ObderelUpdate local)
        {
            string url = Properties.Settings.Default.OemVerCheckUrl;
            if (url.Length == 0)
            {
                url = local.GetDownloadUrl(System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName);
                if (url.Length == 0) url = local.GetDownloadUrl("default");
            }
            if (url.Length > 0 && !url.EndsWith("/")) url += "/";
            return url;
        }

        /// <summary>
        /// bInstall false fetches the site's UpdateInfo.txt and lists each file whose version is
        /// newer than the local UpdateInfo.txt's; IsUpdateItem tells whether there is any. bInstall
        /// true downloads the listed files with FormUpdate and hands them to Update.exe, which
        /// closes this WIFIAN through /kill.
        /// </summary>
        public static void CheckUpdateInfoTxt(bool bInstall)
        {
            try
            {
                if (!bInstall)
                {
                    ObderelUpdate local = LoadLocalUpdateInfo();
                    string url = GetUpdateUrl(local);
                    if (url.Length == 0) return;

                    string infopath = Path.GetTempFileName();
                    WebClient web = new WebClient();
                    web.DownloadFile(url + "WifianFiles/UpdateInfo.txt", infopath);
                    web.Dispose();

                    ObderelUpdate remote = new ObderelUpdate();
                    remote.Load(infopath);

                    List<string> list = new List<string>();
                    foreach (string file in remote.FileListTable.Keys)
                    {
                        string localver = (string)local.FileListTable[file];
                        if (localver == null || string.CompareOrdinal((string)remote.FileListTable[file], localver) > 0)
                            list.Add(file);
                    }
                    m_updatelist = list;
                    m_updateurl = url;
                    m_updateinfopath = infopath;
                    IsUpdateItem = list.Count > 0;
                    return;
                }

                FormUpdate form = new FormUpdate();
                form.SetListForUpdate(m_updatelist, m_updateurl);
                if (form.ShowDialog() == DialogResult.OK)
                {
                    string info = Application.StartupPath + "\\Update\\UpdateInfo.txt";
                    File.Copy(m_updateinfopath, info, true);
                    Process.Start(Path.Combine(Application.StartupPath, "Update.exe"),
                        "\"" + Application.StartupPath + "\" \"" + info + "\"");
                }
                form.Dispose();
            }
            catch (Exception ex)
            {
                WriteLog(ex);
            }
        }

        /// <summary>
        /// Sizes the borderless window to its background and cuts away the background's
        /// transparent pixels.
        /// </summary>
        public static void MakeIrregularForm(Form form)
        {
            Bitmap bg = form.BackgroundImage as Bitmap;
            if (bg == null) return;

            form.FormBorderStyle = FormBorderStyle.None;
            form.ClientSize = bg.Size;

            GraphicsPath path = new GraphicsPath();
            for (int y = 0; y < bg.Height; y++)
            {
                for (int x = 0; x < bg.Width; x++)
                {
                    if (bg.GetPixel(x, y).A == 0) continue;
                    int start = x;
                    while (x < bg.Width && bg.GetPixel(x, y).A != 0) x++;
                    path.AddRectangle(new Rectangle(start, y, x - start, 1));
                }
            }
            form.Region = new Region(path);
        }

        static string[] GetRootPath()
        {
            if (Properties.Settings.Default.WebServerUseRootPath)
                return Properties.Settings.Default.WebServerRootPath.Split(new char[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return Environment.GetLogicalDrives();
        }

        /// <summary>
        /// Gives the web server the settings; bStart true (re)starts it with them, false stops it.
        /// </summary>
        public static void ApplayWebServerProperty(bool bStart)
        {
            Properties.Settings set = Properties.Settings.Default;
            m_webserver.SetRootPath(GetRootPath());
            m_webserver.SetDomain(set.DnsRenraroDomain);
            m_webserver.SetRenraroAdapterIP(set.IP);
            m_webserver.DisplayLanguage(set.Language);
            ObderelMiniWebServer.SetActiveAdvertisement(set.IntroUse, set.IntroContent);
            m_webserver.m_IntroBGFileName = m_cooperation.IntroBGImgPath;

            if (!bStart)
            {
                m_webserver.Close();
                return;
            }

            LanveNiaPacket.request_webserver_option option = new LanveNiaPacket.request_webserver_option();
            option.bAutoDomain = true;
            option.IPorDomain = set.DnsRenraroDomain;
            option.Port = set.WebSvrPort;
            option.MimeTypeInfo = set.WebMimetype;
            m_webserver.SetOption(option, set.StreamSvrPort);
        }

        /// <summary>
        /// Gives the RTSP server the conversion settings; bStart true (re)starts it on the
        /// StreamSvrPort setting, false stops it.
        /// </summary>
        public static void ApplayStreamServerProperty(bool bStart)
        {
            Properties.Settings set = Properties.Settings.Default;
            StreamServer.LiveConvertWidth = set.CvtWidth;
            StreamServer.LiveConvertHeight = set.CvtHeight;
            StreamServer.LIveConvertBitrate = set.CvtBitrate;
            StreamServer.UseSMI = set.UseSmi;

            if (m_streamserver != null)
            {
                m_streamserver.Close();
                m_streamserver = null;
            }
            if (!bStart) return;

            m_streamserver = new StreamServer();
            m_streamserver.BindingLog(m_log);
            m_streamserver.Start("", set.DnsRenraroDomain, set.StreamSvrPort, null, false);
        }

        /// <summary>
        /// No FTP server is in the program: the files are served by the media server, which this
        /// starts when it isn't running, if FtpAutoStart is set or bForce asks for it.
        /// </summary>
        public static void StartFtpServer(bool bForce)
        {
            if (!bForce && !Properties.Settings.Default.FtpAutoStart) return;
            if (m_webserver.RunStatus == LanveNiaListen.LanveNiaListenStatus.Runing) return;

            ApplayWebServerProperty(true);
            ApplayStreamServerProperty(true);
        }

        /// <summary>
        /// 0: the device's SD card is there and can be read, 1: the device has none, 2: it can't be
        /// read. m_bCheckMCSD keeps the notice of 1 or 2 on the window.
        /// </summary>
        public static int CheckMCSD()
        {
            string card = NETCONLib.NetHost.DeviceCard;
            int ret = 0;
            if (card.Length == 0 || !Directory.Exists(card)) ret = 1;
            else
            {
                try { Directory.GetFileSystemEntries(card); }
                catch (Exception) { ret = 2; }
            }
            m_bCheckMCSD = ret != 0;
            return ret;
        }

        /// <summary>
        /// With the OEM's auto-uninstall and its exit program (EXITRUN), WIFIAN ends once its device
        /// is gone; the WiFi manager runs that program as it closes.
        /// </summary>
        public static bool CheckAutoUninstall()
        {
            return m_wifi.m_oem.m_OemAutoUninstall && File.Exists(m_wifi.m_oem.m_ExitRunProgramPath);
        }

        public static void GoWifianSite()
        {
            try
            {
                string url = GetUpdateUrl(LoadLocalUpdateInfo());
                if (url.Length > 0) Process.Start(url);
            }
            catch (Exception ex)
            {
                WriteLog(ex);
            }
        }
    }
}
