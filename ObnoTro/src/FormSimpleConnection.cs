/*
 * Drives a small borderless status window and its tray icon. A one-second timer started in Load
 * polls Program.m_wifi.ProcessStatus and turns each status into a localized message, a tray icon
 * state, a progress bar value and the visibility of the mode-specific menu items. In mode 0 the
 * window hides on the first tick. After that it shows when the device from GetObderelDevice
 * appears and hides when it goes away. While a modal settings dialog is held in m_settingdlg, the
 * tick stops early, and once m_bNeedUpdate turns true the tick hands control to ForceExit, which
 * starts m_wifi's shutdown and shows the closing message.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using LanveNia;
using SolsaFen;
using System.Drawing.Drawing2D;
using System.Reflection;


namespace ObnoTro
{
    public partial class FormSimpleConnection : Form
    {
        /// <summary>
        /// Created lazily by CheckTrayIcon on a timer tick, not in the constructor, so every user
        /// checks it for null; FormClosed hides and disposes it.
        /// </summary>
        private NotifyIcon m_TrayIcon = null;
        /// <summary>
        /// Set only while ShowSettingDialog is running its modal dialog. The tick, the show/hide
        /// menu, the tray double-click and ChangeLang all branch on whether it is null.
        /// </summary>
        private FormSetting m_settingdlg = null;
        private int m_FindCount = -1;
        /// <summary>
        /// Nothing in the form sets this back to false. It is set by a result code of 1 from
        /// CheckNeedUpdate and by the two auto-uninstall checks at the end of the tick. When true,
        /// the tick closes an open settings dialog and calls ForceExit.
        /// </summary>
        private bool m_bNeedUpdate = false;
        /// <summary>
        /// Lets the first tick hide the window once, after Load has finished.
        /// </summary>
        private bool m_bFirstTick = true;
        /// <summary>
        /// Device presence seen on the previous tick, so the window is shown or hidden only when
        /// presence changes.
        /// </summary>
        private bool m_bOld_FindedObderelDevice = false;
        /// <summary>
        /// Cleared whenever the status is not WifianCompleted and set when the three-second
        /// auto-hide timer starts, so that timer starts once per arrival at WifianCompleted.
        /// </summary>
        private bool m_bOld_UsePossible = false;
        /// <summary>
        /// The one-second poll timer that drives all status display and every exit decision.
        /// </summary>
        private System.Windows.Forms.Timer m_timer;

        /// <summary>
        /// States passed to ChangeTrayIcon; m_curIconKind records which icon was last assigned, so
        /// the icon resource is replaced only when the kind changes.
        /// </summary>
        enum IconKind
        {
            connected = 0,
            connecting,
            disconnected,
            disconnected_ap,
            station,
        };
        /// <summary>
        /// Starts as connected, before any tray icon exists.
        /// </summary>
        IconKind m_curIconKind = IconKind.connected;

        #region 폼 이동코드
        /// <summary>
        /// Cursor position in client coordinates at the last mouse-down; used as the drag anchor.
        /// </summary>
        private Point mousePoint;

        private void FormSimpleConnection_MouseDown(object sender, MouseEventArgs e)
        {
            mousePoint = new Point(e.X, e.Y);
        }

        private void FormSimpleConnection_MouseMove(object sender, MouseEventArgs e)
        {
            // Drags only while the left button is held.
            if ((e.Button & MouseButtons.Left) == MouseButtons.Left)
            {
                // Shifts the form by the cursor's offset from the anchor. With the anchor at
                // (10,10) and the cursor now at (15,12), the form moves 5 right and 2 down.
                // Because the form follows the cursor, the anchor stays correct for the next move.
                this.Location = new Point(this.Left - (mousePoint.X - e.X),
                                          this.Top - (mousePoint.Y - e.Y));
            }
        }
        #endregion

        public FormSimpleConnection()
        {
            InitializeComponent();
        }

        private void FormSimpleConnection_Load(object sender, EventArgs e)
        {
            // An empty HeadImgPath keeps the designer's title image.
            if (Program.m_cooperation.HeadImgPath.Length > 0)
            {
                pictureBox2.BackgroundImage = Image.FromFile(Program.m_cooperation.HeadImgPath);
            }
            // Replaces the designer's single KOREAN item with one item per entry of LanuageList,
            // each wired to LangSelectMenu_Click. The item whose text equals the saved Language
            // gets the check mark.
            djToolStripMenuItem.DropDownItems.Clear();

            ToolStripMenuItem tm;

            foreach (string lang in Program.m_lang.LanuageList)
            {
                tm = (ToolStripMenuItem)djToolStripMenuItem.DropDownItems.Add(lang);
                tm.Click += LangSelectMenu_Click;

                if (tm.Text == Properties.Settings.Default.Language) tm.Checked = true;
            }
            // Starts the background update-info check before the interface is localized.
            StartCheckThread();

            panelMain.Dock = DockStyle.Fill;


            // A non-zero m_ProcessMode forces the Language setting to English for this run before
            // ChangeLang reads it; the setting is not saved here.
            if( Program.m_ProcessMode != 0)
            {
                 Properties.Settings.Default.Language = "English";
            }
            ChangeLang();

            int retCode = 0;
            // Runs the update check with true as the first argument; the result code is ignored
            // here, unlike in the periodic wrapper, which treats 1 as update needed.
            Program.CheckNeedUpdate(true, ref retCode);

            Program.MakeIrregularForm(this);

            // All status display and exit decisions happen in m_timer_Tick, once a second on the
            // UI thread.
            m_timer = new System.Windows.Forms.Timer();
            m_timer.Interval = 1000;
            m_timer.Tick += new EventHandler(m_timer_Tick);
            m_timer.Start();


            // In a non-zero process mode the window is shown at once, and it stays shown because
            // the first tick hides it only in mode 0.
            if (Program.m_ProcessMode != 0) 
            {
                
                this.Show();
                this.Activate();
            }

            // If auto-start is on and the web server is still Ready, this applies the web and
            // stream server properties. The WifianCompleted branch of the tick repeats the same
            // check every second.
            if (Properties.Settings.Default.WebServerAutoStart)
            {
                if (Program.m_webserver.RunStatus == LanveNia.LanveNiaListen.LanveNiaListenStatus.Ready)
                {
                    Program.ApplayWebServerProperty(true);
                    Program.ApplayStreamServerProperty(true);
                }
            }
            CheckMediaServerMenuVisible();
        }

        /// <summary>
        /// The media server item is visible only when a library file exists under lib in the
        /// startup folder and m_wifi is in AP mode. Load calls this, and so does every tick that
        /// gets past the settings-dialog check.
        /// </summary>
        private void CheckMediaServerMenuVisible()
        {

            bool bExist = System.IO.File.Exists(Application.StartupPath + "\\lib\\TG_SMST8.DLL");
            MediaServerToolStripMenuItem.Visible = bExist && Program.m_wifi.CurWorkMode == ObnoTroan.WorkMode.AP;
        }


        #region 트레이 아이콘..
        /// <summary>
        /// Assigns a new icon only when the requested kind differs from m_curIconKind, so the
        /// resource is not reloaded every second. connecting is different: it records connected or
        /// disconnected, never connecting itself, and alternates the icon on each call, so repeated
        /// calls from the tick make it blink.
        /// </summary>
        private void ChangeTrayIcon(IconKind kind)
        {
            if (m_TrayIcon == null) return;  //어,, 원격에서는 종종 null 이 되네....
            switch (kind)
            {
                case IconKind.connected: //제품이 연결되었다..!
                    if (m_curIconKind != IconKind.connected) m_TrayIcon.Icon = Properties.Resources._16X16;
                    m_curIconKind = kind;
                    break;

                // Trace: starting from disconnected, the first call sets the colour icon and
                // records connected; the next call finds connected, sets gray and records
                // disconnected; the third call sets colour again.
                case IconKind.connecting: //연결이 진행중이다.. (아이콘이 번뜩이는 형태로 보여짐)
                    if (m_curIconKind != IconKind.connected) //연결된 상태가 아니면 컬러로 변경.
                    {
                        m_TrayIcon.Icon = Properties.Resources._16X16;
                        m_curIconKind = IconKind.connected;
                    }
                    else if (m_curIconKind != IconKind.disconnected) //연결된 상태이면 회색으로 변경.
                    {
                        m_TrayIcon.Icon = Properties.Resources._16X16_gray;
                        m_curIconKind = IconKind.disconnected;
                    }
                    break;

                case IconKind.disconnected:    //제품과의 연결을 해제한다..! 
                    if (m_curIconKind != IconKind.disconnected) m_TrayIcon.Icon = Properties.Resources._16X16_gray;
                    m_curIconKind = kind;
                    break;

                case IconKind.disconnected_ap:    //제품은 연결되었으나, 사용할수 없는 상황이다.(수동적인 공유 or 공유포인트)
                    if (m_curIconKind != IconKind.disconnected_ap) m_TrayIcon.Icon = Properties.Resources._16x16_AP_blue;
                    m_curIconKind = kind;
                    break;

                case IconKind.station:    //스테이션 모드이다.
                    if (m_curIconKind != IconKind.station) m_TrayIcon.Icon = Properties.Resources._16X16_Station;
                    m_curIconKind = kind;
                    break;
            }
        }
        #endregion

        /// <summary>
        /// Does not call the update check once m_bNeedUpdate is set, so the flag is never cleared
        /// here. Any exception from Program.CheckNeedUpdate is swallowed and leaves the flag as it
        /// was.
        /// </summary>
        void CheckNeedUpdate()
        {
            try{
                if( !m_bNeedUpdate)
                {
                    int retCode = 0;
                    Program.CheckNeedUpdate(false, ref retCode);
                    // Only result code 1 counts as an update being needed.
                    m_bNeedUpdate = retCode == 1;
                }
            }catch(Exception )
            {
            }
        }
        /// <summary>
        /// Runs at the start of every tick. If no icon exists it creates one with this form's
        /// context menu, the gray icon and both click handlers; otherwise it makes the existing
        /// icon visible again. On any exception the field goes back to null, so the next tick tries
        /// again.
        /// </summary>
        void CheckTrayIcon()
        {
            try
            {
                if( m_TrayIcon == null)
                {
                    // components is created in InitializeComponent. The NotifyIcon is not added to
                    // it, so FormClosed must dispose the icon itself.
                    if (this.components != null)
                    {
                        Program.m_log.write("Create Tray Icon");
                        m_TrayIcon = new NotifyIcon();
                       
                    
                        this.m_TrayIcon.BalloonTipText = "WIFIAN";
                        this.m_TrayIcon.ContextMenuStrip = this.contextMenuStrip1;
                        // Starts gray; ChangeTrayIcon switches it once a status is known.
                        this.m_TrayIcon.Icon = Properties.Resources._16X16_gray;
                        this.m_TrayIcon.Text = "WIFIAN";

                        m_TrayIcon.DoubleClick += new EventHandler(notifyIcon1_DoubleClick);
                        m_TrayIcon.MouseClick += new MouseEventHandler(notifyIcon1_MouseClick_1);

                        m_TrayIcon.Visible = true;
                    }
                }
                else
                {
                    if( !m_TrayIcon.Visible)
                    {
                        m_TrayIcon.Visible = true;
                    }
                }
            }
            catch(Exception)
            {
                m_TrayIcon = null;
            }
        }

        /// <summary>
        /// The order of steps matters. Tray icon setup and the first-tick hide come first. The
        /// update link and mode label are refreshed even when m_wifi is null. An open settings
        /// dialog ends the tick before any status is shown, and update states or m_bNeedUpdate can
        /// end it before the status switch. Some statuses return early and skip the icon, progress,
        /// show/hide and auto-uninstall steps. Any exception is logged, and the next tick starts
        /// over.
        /// </summary>
        private void m_timer_Tick(object sender, EventArgs e)
        {
            try
            {

                #region 시작시 숨김..
                CheckTrayIcon();
                // Set by statuses whose message must stay on screen; it blocks both the hide on
                // device removal and the three-second auto-hide.
                bool NeedEmerHaltMessage =false;

                if (m_bFirstTick)
                {
                    // Only mode 0 starts hidden in the tray; in other modes the window Load showed
                    // stays up.
                    if(Program.m_ProcessMode == 0 )
                    {
                        this.Hide();
                    }
                    m_bFirstTick = false;

                }
                #endregion


                CheckNeedUpdate();

                // The update link stays hidden while ForceExit's closing message is visible.
                if (!labelLastMsg.Visible) linkLabelForUpdate.Visible = Program.IsUpdateItem;

                // The mode label follows the saved WorkMode setting, while the menus below follow
                // m_wifi.CurWorkMode.
                if (Properties.Settings.Default.WorkMode == ObnoTroan.WorkMode.AP.ToString())
                {
                    labelMode.Text = "( AP Mode )";
                }
                else labelMode.Text = "( Station Mode )";




                if (Program.m_wifi == null) return;  //WIFI 공유기능을 사용할 수 없음.


                #region 환경설정창이 열려있다면 환경설정창을 닫는다.
                // Nothing below runs while a settings dialog is open. Once ShowSettingDialog
                // clears the field after closing, the next tick can reach ForceExit.
                if (m_settingdlg != null)    //환경설정창이 열려있다면 강제 종료..
                {
                    if (m_bNeedUpdate)  //그런데 갱신이 필요하다면 강제종료..
                    {
                        m_settingdlg.Close();
                    }
                    return;
                }
                #endregion


                #region 종료 처리..
                //종료처리..
                if (Program.m_wifi.CurWorkMode == ObnoTroan.WorkMode.AP)
                {
                    // AP mode offers switching to Station, intro setup and simple setup; Station
                    // mode offers switching to AP and Wi-Fi connect. ChangeWorkMode sets the same
                    // combinations.
                    ToolStripMenuItemAPMode.Visible = false;
                    ToolStripMenuItemStationMode.Visible = true;
                    ToolStripMenuItemIntro.Visible = true;
                    wiFiConnectToolStripMenuItem.Visible = false;
                    SimpleSetToolStripMenuItem.Visible = true;
                }
                else if (Program.m_wifi.CurWorkMode == ObnoTroan.WorkMode.Station)
                {
                    ToolStripMenuItemAPMode.Visible = true;
                    ToolStripMenuItemStationMode.Visible = false;
                    ToolStripMenuItemIntro.Visible = false;
                    wiFiConnectToolStripMenuItem.Visible = true;
                    SimpleSetToolStripMenuItem.Visible = false;
                }

                CheckMediaServerMenuVisible();


                // While the update question is pending, nothing further is refreshed.
                if (Program.m_wifi.ProcessStatus == ObnoTroan.WifianProcessStatus.UpdateAsking) //업데이트 확인중
                {
                    return;
                }
                // After an accepted update the form closes and the poll timer stops, so no later
                // tick runs.
                if( Program.m_wifi.ProcessStatus == ObnoTroan.WifianProcessStatus.UpdateAccepted)
                {
                    Close();
                    m_timer.Stop();
                    return;
                }

                // Checked after the menus are updated. While the flag stays true, ForceExit runs
                // again on every later tick.
                if (m_bNeedUpdate)  //그런데 갱신이 필요하다면 강제종료..
                {
                    ForceExit();
                    return;
                }


                // Leaving WifianCompleted re-arms the auto-hide timer for the next time that
                // status is reached.
                if (Program.m_wifi.ProcessStatus != ObnoTroan.WifianProcessStatus.WifianCompleted)
                {
                    m_bOld_UsePossible = false;
                }
                #endregion

                #region 프로세스 표시..
                // Each status picks a localized message from Program.m_lang by index. Statuses
                // that do not call ChangeTrayIcon leave the icon as it was.
                switch (Program.m_wifi.ProcessStatus)
                {
                    #region 공통
                    case ObnoTroan.WifianProcessStatus.NoObderelDevice:
                        labelMsg.Text = Program.m_lang.GetString(54);
                       
                        ChangeTrayIcon(IconKind.disconnected);
                        break;

                    case ObnoTroan.WifianProcessStatus.ChekingEquipment:
                        labelMsg.Text = Program.m_lang.GetString(55);
                        break;

                    case ObnoTroan.WifianProcessStatus.OnlyOneEquipmentConnected:
                        labelMsg.Text = Program.m_lang.GetString(58);
                        ChangeTrayIcon(IconKind.disconnected);
                        break;

                    case ObnoTroan.WifianProcessStatus.DownloadingFromInternet:
                        labelMsg.Text = Program.m_lang.GetString(59);
                        break;

                    case ObnoTroan.WifianProcessStatus.Authenticating:
                        labelMsg.Text = Program.m_lang.GetString(60);
                        break;

                    case ObnoTroan.WifianProcessStatus.Authenticated:
                        labelMsg.Text = Program.m_lang.GetString(147);
                        break;

                    case ObnoTroan.WifianProcessStatus.CheckingEThernetConnectivity:
                        labelMsg.Text = Program.m_lang.GetString(61);
                        ChangeTrayIcon(IconKind.connecting);
                        break;

                    case ObnoTroan.WifianProcessStatus.CheckingInternetConnectivity:
                        labelMsg.Text = Program.m_lang.GetString(62);
                        ChangeTrayIcon(IconKind.connecting);
                        break;

                    case ObnoTroan.WifianProcessStatus.CouldNotFindICSDevice:
                        labelMsg.Text = Program.m_lang.GetString(168);
                        // This status keeps its message up and forces the window visible.
                        NeedEmerHaltMessage = true;
                        this.Visible = true;
                        break;

                    case ObnoTroan.WifianProcessStatus.SearchingInternetSharingDevice:
                        labelMsg.Text = Program.m_lang.GetString(165);
                        break;

                    case ObnoTroan.WifianProcessStatus.FoundedInternetSharingDevice:
                        labelMsg.Text = Program.m_lang.GetString(69);
                        break;

                    case ObnoTroan.WifianProcessStatus.SettingInternetSharing:
                        labelMsg.Text = Program.m_lang.GetString(70);
                        break;

                    case ObnoTroan.WifianProcessStatus.RetryingInternetSharing:
                        labelMsg.Text = Program.m_lang.GetString(122);
                        break;

                    case ObnoTroan.WifianProcessStatus.WifianCompleted:
                            // When the OEM version-check URL differs from the saved one, the new
                            // URL is saved and the update-info thread is started again.
                            if (Properties.Settings.Default.OemVerCheckUrl != Program.m_wifi.m_oem.m_OemVerCheckUrl)
                            {
                                Properties.Settings.Default.OemVerCheckUrl = Program.m_wifi.m_oem.m_OemVerCheckUrl;
                                Properties.Settings.Default.Save();
                                StartCheckThread();
                            }

                            if (Program.m_wifi.CurWorkMode == ObnoTroan.WorkMode.AP)
                            {
                                // StartFtpServer(false) is called on every completed AP tick
                                // unless m_IsMediaServerOff is set.
                                if (!Program.m_wifi.m_oem.m_IsMediaServerOff) Program.StartFtpServer(false);

                                // Saves the device IP only when it is non-empty and differs from
                                // the stored value, so the settings file is not rewritten every
                                // second.
                                if( Program.m_wifi.CurrentObderelDevIP.Length >0 && Program.m_wifi.CurrentObderelDevIP != Properties.Settings.Default.IP)
                                {
                                    Properties.Settings.Default.IP = Program.m_wifi.CurrentObderelDevIP;
                                    Properties.Settings.Default.Save();    
                                }
                                // The message is rebuilt from empty on each tick. It may gain an
                                // OK line, an SD card note and a bridge note, or be replaced by
                                // the port-error text. If nothing was added, string 56 fills it.
                                labelMsg.Text = "";
                                // Colour icon when the sharing device is connected, AP icon
                                // otherwise; a bridge device further down also forces the AP icon.
                                IconKind newkind = Program.m_wifi.IsICSDeviceConnected ? IconKind.connected : IconKind.disconnected_ap;
                                if (Properties.Settings.Default.WebServerAutoStart && !Program.m_wifi.m_oem.m_IsMediaServerOff)
                                {
                                    if (Program.m_webserver.RunStatus == LanveNia.LanveNiaListen.LanveNiaListenStatus.Ready)
                                    {
                                        Program.ApplayWebServerProperty(true);
                                        Program.ApplayStreamServerProperty(true);
                                    }
                                    else
                                    {    //서버가 이미 국은경우.. 다시 등록해줌..
                                         //서버설정은 다시 다하여도 서버가 재시작이 되지 않지 않기 때문에 IP 만 등록함..
                                        Program.m_webserver.SetRenraroAdapterIP(Properties.Settings.Default.IP);
                                    }
                                }


                                // With the media server turned off by OEM settings, a running web
                                // server is closed.
                                if (Program.m_wifi.m_oem.m_IsMediaServerOff)
                                {
                                    if( Program.m_webserver.RunStatus == LanveNia.LanveNiaListen.LanveNiaListenStatus.Runing)
                                    {
                                        Program.m_webserver.Close();
                                    }
                                }


                              

                                #region 개발버전일때는 결과를 한번 보여줌..
                                if (Program.m_ProcessMode != 0)
                                {
                                    labelMsg.Text = "OK";
                                }
                                #endregion

                                #region SDCARD 확인
                                // A result of 0 adds nothing; 1 adds one note and any other
                                // non-zero result adds a different one.
                                int sdRetCode = Program.CheckMCSD();
                                if (sdRetCode != 0)
                                {
                                  
                                    labelMsg.Text += "\r\n\r\n" + Program.m_lang.GetString(sdRetCode ==1 ? 98 : 99);

                                }
                                #endregion

                                #region Bridge 확인.
                                NetAdapterInfo adapter = Program.m_wifi.GetICSDevice();
                                if (adapter != null)
                                {
                                    if (adapter.BridgeDevice)
                                    {
                                        labelMsg.Text += "\r\n" + Program.m_lang.GetString(101);
                                        newkind = IconKind.disconnected_ap;
                                        NeedEmerHaltMessage = true;
                                    }
                                }  
                                #endregion
                       
                                #region 웹서버오류..
                                // The port-error text replaces the whole message, but only when no
                                // earlier must-stay message is set, so a bridge warning wins over
                                // it.
                                if (!Program.m_wifi.m_oem.m_IsMediaServerOff && Properties.Settings.Default.WebServerAutoStart && Program.m_webserver.RunStatus == LanveNia.LanveNiaListen.LanveNiaListenStatus.PortError)
                                {
                                    if (!NeedEmerHaltMessage)
                                    {
                                    
                                        labelMsg.Text = string.Format(Program.m_lang.GetString(110), Properties.Settings.Default.WebSvrPort);
                                        NeedEmerHaltMessage = true;
                                    }
                                }
                                #endregion

                                ChangeTrayIcon(newkind);
                                // Starts a one-shot auto-hide timer once per arrival at
                                // WifianCompleted, and only when no must-stay message is set.
                                if (!m_bOld_UsePossible)
                                {
                                    if (!NeedEmerHaltMessage)
                                    {
                                        m_bOld_UsePossible = true;
                                        // A new timer object is made each time; endhidetimer_Tick
                                        // stops it after its first tick, three seconds later.
                                        System.Windows.Forms.Timer endhidetimer = new System.Windows.Forms.Timer();
                                        endhidetimer.Tick += endhidetimer_Tick;
                                        endhidetimer.Interval = 3000;
                                        endhidetimer.Start();
                                    }
                                }

                                if( labelMsg.Text.Length == 0) labelMsg.Text = Program.m_lang.GetString(56);

                                #region 전용펌웨어를 위한 프로필 실행
                                // Called on every completed tick for as long as
                                // m_bNeedExecuteOemProgram stays true.
                                if (Program.m_wifi.m_oem.m_bNeedExecuteOemProgram)
                                {
                                    Program.m_wifi.m_oem.ExecuteOemProgram();
                                }
                                #endregion

                            }
                            else 
                            {
                                // In Station mode the message is the connected profile name
                                // followed by a localized suffix.
                                labelMsg.Text = Program.m_wifi.ConnectedProfileName + Program.m_lang.GetString(57);
                                ChangeTrayIcon(IconKind.station);
                            }
                      
                    
                        break;
                    #endregion

                    #region 오류 알림창
                    case ObnoTroan.WifianProcessStatus.AuthFailed:
                        labelMsg.Text = Program.m_lang.GetString(63);
                        // AuthFailed, ICSError and ICSCouldNotGetConnection return here. That tick
                        // then skips the Station icon override, the progress bar, window show/hide
                        // and both auto-uninstall checks.
                        return;

                    case ObnoTroan.WifianProcessStatus.UpdateLastChanceForBundle:
                        labelMsg.Text = Program.m_lang.GetString(157);
                        break;

                    case ObnoTroan.WifianProcessStatus.CouldtNotProcessSDCard:
                        labelMsg.Text = Program.m_lang.GetString(141);
                        break;

                    case ObnoTroan.WifianProcessStatus.CouldtNotProcessSDCard_designedNotNeedRemove:
                        labelMsg.Text = Program.m_lang.GetString(135);
                        break;

                    case ObnoTroan.WifianProcessStatus.ObderelDevRemoved:
                        labelMsg.Text = Program.m_lang.GetString(64);
                        ChangeTrayIcon(IconKind.disconnected);
                        break;

                    case ObnoTroan.WifianProcessStatus.ObderelDevBusy:
                        labelMsg.Text = Program.m_lang.GetString(134);
                        break;

                    case ObnoTroan.WifianProcessStatus.ObderelDevNotSupported:
                        labelMsg.Text = Program.m_lang.GetString(143);
                        break;

                    case ObnoTroan.WifianProcessStatus.ICSDeviceRemoved:
                        labelMsg.Text = Program.m_lang.GetString(65);
                        ChangeTrayIcon(IconKind.disconnected);
                        break;

                    case ObnoTroan.WifianProcessStatus.ObderelDevNotReady:
                        labelMsg.Text = Program.m_lang.GetString(135);
                        break;

                    case ObnoTroan.WifianProcessStatus.LostEThernetConnectivty:
                        labelMsg.Text = Program.m_lang.GetString(66);
                        ChangeTrayIcon(IconKind.connecting);
                        break;

                    case ObnoTroan.WifianProcessStatus.LostInternetConnectivity:
                        labelMsg.Text = Program.m_lang.GetString(67);
                        ChangeTrayIcon(IconKind.connecting);
                        break;
                    #endregion

                    #region 제품상태로 인한 종료
                    case ObnoTroan.WifianProcessStatus.RebootNeed:
                        labelMsg.Text = Program.m_lang.GetString(163);
                        // RebootNeed forces the window visible; ibutton1 calls m_wifi.Continue for
                        // this status.
                        this.Visible = true;
                        break;

                    case ObnoTroan.WifianProcessStatus.PossibleExceptAP:
                        labelMsg.Text = Program.m_lang.GetString(164);
                        break;

                    case ObnoTroan.WifianProcessStatus.ICSError:
                        labelMsg.Text = string.Format(Program.m_lang.GetString(105),
                            Program.m_wifi.ICSErrorCount);
                        return;

                    #endregion

                    #region ICS 오작동에 의한 메시지
                    case ObnoTroan.WifianProcessStatus.TryingICS:
                        labelMsg.Text = Program.m_lang.GetString(124);
                        // Replaces the confirm and settings buttons with the exit button, which
                        // calls ForceExit.
                        ibutton1.Visible = false;
                        iButton2.Visible = false;
                        iButtonExit.Visible = true;
                        break;

                    case ObnoTroan.WifianProcessStatus.AskingIsConnectedICS:
                        labelMsg.Text = Program.m_lang.GetString(125);
                        break;

                    case ObnoTroan.WifianProcessStatus.PassedMintCheckTime:
                        labelMsg.Text = Program.m_lang.GetString(126);
                        break;

                    case ObnoTroan.WifianProcessStatus.ICSCouldNotGetConnection:
                        // The ICS error kind picks the message. MayFirewallBlockReturnMessage puts
                        // the path of log.txt in the startup folder into its text.
                        switch (Program.m_wifi.IcsErrorKind)
                        {
                            case ObnoTroan.ICSError.NeedRemoveConnection:
                                labelMsg.Text = Program.m_lang.GetString(117);
                                break;
                            case ObnoTroan.ICSError.NoReplyComponentFromFirewall:
                                labelMsg.Text = Program.m_lang.GetString(118);
                                break;
                            case ObnoTroan.ICSError.MayFirewallBlockReturnMessage:
                                labelMsg.Text = string.Format(Program.m_lang.GetString(119),Application.StartupPath + "\\log.txt");
                                break;
                            case ObnoTroan.ICSError.MayFirewallBlockGetMessage:   //이제 이 방화벽 차단문제는 XP 에서만 나타난다.. (방화벽 오류개선으로)
                                labelMsg.Text = Program.m_lang.GetString(130);
                                break;
                            default:
                                labelMsg.Text = Program.m_lang.GetString(68);
                                break;
                        }
                        ChangeTrayIcon(IconKind.disconnected);
                        return;

                    case ObnoTroan.WifianProcessStatus.ICSGotPartialMessagePleaseWait:
                        labelMsg.Text = Program.m_lang.GetString(123);
                        break;

                    case ObnoTroan.WifianProcessStatus.ConnectingICS:
                        // ConnectingICS names the sharing device and ContinueFromConnectingICS
                        // names the device from GetObderelDevice, both using message 100.
                        LanveNia.NetAdapterInfo info = Program.m_wifi.GetICSDevice();
                        labelMsg.Text = string.Format(Program.m_lang.GetString(100), info.DeviceName);
                        break;

                    case ObnoTroan.WifianProcessStatus.ContinueFromConnectingICS:
                        info = Program.m_wifi.GetObderelDevice();
                        labelMsg.Text = string.Format(Program.m_lang.GetString(100), info.DeviceName);
                        break;

                    case ObnoTroan.WifianProcessStatus.WorkModeConnected:
                        labelMsg.Text = Program.m_lang.GetString(71);
                        // In process mode 2, RegAuth is called on every tick that sees
                        // WorkModeConnected.
                        if (Program.m_ProcessMode == 2)
                        {
                            Program.m_wifi.RegAuth();
                        }
                        break;
                    #endregion
                }
                #endregion



                // In Station mode the icon stays gray until completion, overriding any icon the
                // switch above set on this tick.
                if (Program.m_wifi.CurWorkMode == ObnoTroan.WorkMode.Station &&
                    Program.m_wifi.ProcessStatus != ObnoTroan.WifianProcessStatus.WifianCompleted)
                {
                    ChangeTrayIcon(IconKind.disconnected);
                }


                #region 프로그래스바 표시..
                // The status enum's integer value is used as the progress value. A status whose
                // value is 40 puts the bar at 40 of 100; values outside 0 to 100 leave the bar
                // unchanged.
                if ((int)Program.m_wifi.ProcessStatus >= 0 && (int)Program.m_wifi.ProcessStatus <= 100)
                {
                    progressBar2.Value = (int)Program.m_wifi.ProcessStatus;
                }
                #endregion

                #region 디바이스 인식에 따른 폼보이기, 숨기기.
                // The window is shown when the device first appears and hidden when it disappears.
                // It is not hidden while an error message must stay visible.
                // m_bOld_FindedObderelDevice tracks the edge, so this happens once per change and
                // not on every tick.
                if (m_settingdlg == null)
                {
                    LanveNia.NetAdapterInfo info = Program.m_wifi.GetObderelDevice();  //이걸 장비 인식에 따른 폼보이기, 숨기기에 사용..
                    if (info != null)
                    {
                        if (!m_bOld_FindedObderelDevice)    //처음 인식된경우 화면을 보인다.
                        {
                            this.Show();
                            this.Activate();
                        }

                        info = null;
                        m_bOld_FindedObderelDevice = true;

                    }
                    else
                    {
                        if (m_bOld_FindedObderelDevice && !NeedEmerHaltMessage)    //처음 인식되지 않은경우 화면을 숨긴다.1
                        {
                               this.Hide();
                        }
                        m_bOld_FindedObderelDevice = false;
                    }
                }
                #endregion


                #region 장비를 모두 자동삭제하고 난후 장비가 없다면 종료..
                // With OEM auto-uninstall on and at least one device inserted so far, a missing
                // device sets m_bNeedUpdate, so the next tick calls ForceExit.
                if (Program.m_wifi.m_oem.m_OemAutoUninstall)
                {
                    if (Program.m_wifi.m_oem.DeviceInsertCount > 0)
                    {
                        if (Program.m_wifi.GetObderelDevice() == null)
                        {
                            m_bNeedUpdate = true;
                        }

                    }
                }
                #endregion


                #region 강제 바이너리 전환에 따른 폼 종료.
                // Otherwise, when no device is present, Program.CheckAutoUninstall decides whether
                // the form should exit.
                if (!m_bNeedUpdate)
                {
                    if (Program.m_wifi.GetObderelDevice() == null)
                    {
                        m_bNeedUpdate = Program.CheckAutoUninstall();
                    }
                }
                #endregion





                // Forces an immediate repaint of the message instead of waiting for the next paint
                // cycle.
                labelMsg.Refresh();
            }
            catch (Exception ex)
            {
                Program.m_log.write(ex);
            }
        }

        #region 오래뜬 도움창을 종료시키기 위한 함수..
        /// <summary>
        /// Stops its own timer so it fires only once. The hide is skipped while
        /// Program.m_bCheckMCSD is set.
        /// </summary>
        void endhidetimer_Tick(object sender, EventArgs e)
        {

            ((Timer)sender).Stop();
            if (Program.m_bCheckMCSD) return;
            this.Hide();
        }
        #endregion
        /// <summary>
        /// Closes any settings dialog, shows and activates the window, starts m_wifi's shutdown on
        /// another thread and replaces the display with the closing message, hiding the update link
        /// and mode label. It does not close this form. The tick calls it again each second while
        /// m_bNeedUpdate stays set.
        /// </summary>
        private void ForceExit()
        {
            if (m_settingdlg != null)
            {
                m_settingdlg.Close();
            }
            this.Visible = true;
            this.Activate();
            Program.m_wifi.CloseOnNewThread();
            // The designer gives this label a width of 27 pixels; docking it to fill makes it span
            // the whole panel.
            labelLastMsg.Dock = DockStyle.Fill;
            labelLastMsg.Show();
            linkLabelForUpdate.Hide();
            labelMode.Hide();

        }

        #region 메뉴 .. 종료..
        private void ExitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ForceExit();
        }
        #endregion

        /// <summary>
        /// For the four statuses that wait on the user, this lets m_wifi continue; for any other
        /// status it only hides the window.
        /// </summary>
        private void ibutton1_OnMouseDown(object sender, MouseEventArgs e)
        {
            if (Program.m_wifi.ProcessStatus == ObnoTroan.WifianProcessStatus.ConnectingICS
            || Program.m_wifi.ProcessStatus == ObnoTroan.WifianProcessStatus.ContinueFromConnectingICS
            || Program.m_wifi.ProcessStatus == ObnoTroan.WifianProcessStatus.ICSGotPartialMessagePleaseWait
            || Program.m_wifi.ProcessStatus == ObnoTroan.WifianProcessStatus.RebootNeed)
            {
                Program.m_wifi.Continue();
            }
            else
                this.Visible = false;
        }

        /// <summary>
        /// Only hides the window; the tray icon and the poll timer keep running.
        /// </summary>
        private void iButton3_OnMouseDown(object sender, MouseEventArgs e)
        {
            this.Visible = false;
        }

        /// <summary>
        /// While a settings dialog is open, its visibility is toggled instead of this window's.
        /// </summary>
        private void showhideToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (m_settingdlg == null)
                this.Visible = !this.Visible;
            else
            {
                m_settingdlg.Visible = !m_settingdlg.Visible;
            }
        }

        private void iButton2_OnMouseDown(object sender, MouseEventArgs e)
        {
            ShowSettingDialog(DisplayTab.Default);
        }

        /// <summary>
        /// Hides any dialog already open, hides this form and shows a new FormSetting modally at
        /// the requested tab, sized to the settings background image. Because ShowDialog blocks,
        /// m_settingdlg stays set the whole time the dialog is open, which is what the tick checks.
        /// Afterwards the form is shown again only if it was visible before and the dialog did not
        /// set m_ParentHide. The new dialog is disposed, then the old one is closed.
        /// </summary>
        private void ShowSettingDialog(DisplayTab tab)
        {
            FormSetting oldsetting = null;
            if (m_settingdlg != null)
            {
                oldsetting = m_settingdlg;
                oldsetting.Visible = false;
            }

            // Visibility is read before Hide so it can be restored afterwards.
            bool bNeedLeftForm = this.Visible;
            m_settingdlg = new FormSetting();
            m_settingdlg.m_StartTab = tab;
            m_settingdlg.Width = ObnoTro.Properties.Resources.BG_setting.Width;
            m_settingdlg.Height = ObnoTro.Properties.Resources.BG_setting.Height;
            this.Hide();

            DialogResult result = m_settingdlg.ShowDialog();


            if (bNeedLeftForm)
            {
                // If a nested call, for example from the tray menu while this dialog was open, has
                // already cleared the field, this call neither shows the form again nor disposes.
                if (m_settingdlg != null)
                {
                    if (!m_settingdlg.m_ParentHide) this.Show();
                }

            }
            if (m_settingdlg != null)
            {
                m_settingdlg.Dispose();
                m_settingdlg = null;
            }
            // The dialog that was open when this call began is closed last, after the new one has
            // returned.
            if (oldsetting != null)
            {
                oldsetting.Close();
            }
        }

        #region 도움말 버튼.(종료버튼:D)
        private void iButtonHelp_OnMouseDown(object sender, MouseEventArgs e)
        {
            iButtonExit.Visible = false;
            ForceExit();
        }
        #endregion

        #region WiFi 작동모드 변경
        /// <summary>
        /// Hides any open settings dialog, passes the new mode to m_wifi, saves it and sets the
        /// gray icon and that mode's menu items. Optionally it then opens settings on the BSS tab
        /// for Station or the default tab for AP. For AP with the dialog requested, SetWorkMode
        /// runs with true before the dialog and again with false after it returns; every other case
        /// calls it once with false.
        /// </summary>
        private void ChangeWorkMode(ObnoTroan.WorkMode mode, bool bNeedShowSetWindow)
        {
            if (m_settingdlg != null)
            {
                m_settingdlg.Visible = false;
            }

            if (bNeedShowSetWindow && mode == ObnoTroan.WorkMode.AP)
            {
                Program.m_wifi.SetWorkMode(mode, true);
            }
            else Program.m_wifi.SetWorkMode(mode, false);


            // Saved as the enum name, which the tick compares with WorkMode.AP.ToString() to
            // choose the mode label.
            Properties.Settings.Default.WorkMode = mode.ToString();
            Properties.Settings.Default.Save();


            ChangeTrayIcon(IconKind.disconnected);

            if (mode == ObnoTroan.WorkMode.AP)
            {
                ToolStripMenuItemAPMode.Visible = false;
                ToolStripMenuItemStationMode.Visible = true;
                ToolStripMenuItemIntro.Visible = true;
                wiFiConnectToolStripMenuItem.Visible = false;
                SimpleSetToolStripMenuItem.Visible = true;
            }
            else if (mode == ObnoTroan.WorkMode.Station)
            {
                ToolStripMenuItemAPMode.Visible = true;
                ToolStripMenuItemStationMode.Visible = false;
                ToolStripMenuItemIntro.Visible = false;
                wiFiConnectToolStripMenuItem.Visible = true;
                SimpleSetToolStripMenuItem.Visible = false;
            }
            if (bNeedShowSetWindow)
            {
                if (mode == ObnoTroan.WorkMode.Station)
                    ShowSettingDialog(DisplayTab.BSS);
                else
                    ShowSettingDialog(DisplayTab.Default);
            }

            if (bNeedShowSetWindow && mode == ObnoTroan.WorkMode.AP)
            {
                Program.m_wifi.SetWorkMode(mode, false);
            }
        }
        #endregion

        #region 메뉴 .. 모드변경
        private void ToolStripMenuItemStationMode_Click(object sender, EventArgs e)
        {
            ChangeWorkMode(ObnoTroan.WorkMode.Station, true);
        }

        private void ToolStripMenuItemAPMode_Click(object sender, EventArgs e)
        {
            ChangeWorkMode(ObnoTroan.WorkMode.AP, true);
        }
        #endregion

        #region 트레이 아이콘 더블클릭시 메뉴 보이기..
        /// <summary>
        /// Ignored while a settings dialog is open.
        /// </summary>
        private void notifyIcon1_DoubleClick(object sender, EventArgs e)
        {
            if (m_settingdlg == null)
            {
                this.Visible = true;
                this.Activate();
            }

        }
        #endregion

        #region 환경설정창이 뜨기위한 처리
        private void SimpleSetToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ShowSettingDialog(DisplayTab.Default);
        }

        private void AdvSetToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ShowSettingDialog(DisplayTab.ADV_0);
        }
        #endregion


        #region ObnoTro 종료코드
        private void FormSimpleConnection_FormClosing(object sender, FormClosingEventArgs e)
        {
        }
        #endregion

        #region 메뉴 : 간편설정
        private void SimpleSetToolStripMenuItem_Click_1(object sender, EventArgs e)
        {
            ShowSettingDialog(DisplayTab.Default);
        }
        #endregion


        #region 메뉴: 미디어서버
        /// <summary>
        /// Opens settings on the web server tab.
        /// </summary>
        private void MediaServerToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ShowSettingDialog(DisplayTab.WebServer);

        }
        #endregion

        #region 메뉴. 언어설정
        private void djToolStripMenuItem_Click(object sender, EventArgs e)
        {
        }
        #endregion

        #region 메인폼 좌상의 언어설정
        /// <summary>
        /// Compares with the exact, case-sensitive string ENGLISH.
        /// </summary>
        bool IsEnglish()
        {
            return Properties.Settings.Default.Language == "ENGLISH";
        }
        /// <summary>
        /// Reloads every menu, button and label text from Program.m_lang by index, sets the update
        /// link's clickable area from the parentheses in its new text, and passes the change on to
        /// an open settings dialog. It runs from Load and after each language choice.
        /// </summary>
        void ChangeLang()
        {
            ToolStripMenuItemStationMode.Text = Program.m_lang.GetString(72);

            ToolStripMenuItemAPMode.Text = Program.m_lang.GetString(73);

            showhideToolStripMenuItem.Text = Program.m_lang.GetString(74);

            SimpleSetToolStripMenuItem.Text = Program.m_lang.GetString(75);

            wiFiConnectToolStripMenuItem.Text = Program.m_lang.GetString(136);

            MediaServerToolStripMenuItem.Text = Program.m_lang.GetString(77);

            ExitToolStripMenuItem.Text = Program.m_lang.GetString(78);

            labelLastMsg.Text = Program.m_lang.GetString(79);

            ibutton1.Title = Program.m_lang.GetString(80);

            iButtonExit.Title = Program.m_lang.GetString(78);

            iButton2.Title = Program.m_lang.GetString(82);

            ConfigToolStripMenuItem.Text = Program.m_lang.GetString(86);

            ToolStripMenuItemIntro.Text = Program.m_lang.GetString(87);

            linkLabelForUpdate.Text = Program.m_lang.GetString(102);
            // The link area is the text between the first '(' and the first ')'. For "abc(xyz)"
            // start is 4 and end is 6, so the area is (4, 3), covering "xyz". If the localized
            // string has no parentheses, start becomes 0 and the length is negative, which
            // LinkArea rejects.
            int start = linkLabelForUpdate.Text.IndexOf('(') + 1;
            int end = linkLabelForUpdate.Text.IndexOf(')')-1;
            linkLabelForUpdate.LinkArea = new LinkArea(start,end-start+1);

            djToolStripMenuItem.Text = Program.m_lang.GetString(144);
           
            if (m_settingdlg != null)
            {
                m_settingdlg.ChangeLang();
            }


        }
         /// <summary>
         /// Saves the chosen item's text as Language and, if the LocalMachine key opens for
         /// writing, clears a non-empty SetupLanguage value. It then tells the web server, moves
         /// the check mark, switches m_lang and relocalizes. An exception at any step is logged,
         /// and the remaining steps are skipped.
         /// </summary>
         private void LangSelectMenu_Click(object sender, EventArgs e)
        {
            try
            {
                ToolStripMenuItem tm = (ToolStripMenuItem)sender;




                Properties.Settings.Default.Language = tm.Text;
                Properties.Settings.Default.Save();

                Microsoft.Win32.RegistryKey regkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\EZ_WIFI", true);
                if (regkey != null)
                {
                    // A missing value reads as empty, so nothing is written in that case.
                    string st = (string)regkey.GetValue("SetupLanguage", "");
                    if (st.Length > 0)
                    {
                        regkey.SetValue("SetupLanguage", "");
                    }
                    regkey.Close();
                }

                Program.m_webserver.DisplayLanguage(Properties.Settings.Default.Language);

                // Every drop-down item is cast to ToolStripMenuItem; Load fills the list only with
                // such items.
                foreach (ToolStripMenuItem tmm in djToolStripMenuItem.DropDownItems)
                {
                    tmm.Checked = false;
                }
                tm.Checked = true;
                Program.m_lang.SetLangKind(Properties.Settings.Default.Language);
                ChangeLang();
            }
            catch (Exception ex)
            {
                Program.WriteLog(ex);
            }
        }
         private void kOREANToolStripMenuItem_Click(object sender, EventArgs e)
        {
        }
        #endregion

         /// <summary>
         /// The panel fills the form and is docked at its origin, so panel coordinates equal form
         /// client coordinates and the form's drag handlers can be reused.
         /// </summary>
         private void panelMain_MouseDown(object sender, MouseEventArgs e)
         {
             FormSimpleConnection_MouseDown(sender,e);
         }

         private void panelMain_MouseMove(object sender, MouseEventArgs e)
         {
             FormSimpleConnection_MouseMove(sender, e);
         }

         private void ToolStripMenuItemIntro_Click(object sender, EventArgs e)
         {
             ShowSettingDialog(DisplayTab.Intro);
         }

         private void FormSimpleConnection_VisibleChanged(object sender, EventArgs e)
         {
         }

        /// <summary>
        /// Starts a thread that runs CheckUpdateInfoTxt(false), unless an update item is already
        /// known. It runs from Load and when the OEM check URL changes.
        /// </summary>
        void StartCheckThread()
         {
             if (Program.IsUpdateItem) return;
             // The new thread is not marked as background, so it can keep the process alive until
             // it returns.
             System.Threading.Thread th = new System.Threading.Thread(ThreadForCheckUpdate);
             th.Start();
         }

         void ThreadForCheckUpdate()
         {
             Program.CheckUpdateInfoTxt(false);
         }

         /// <summary>
         /// Hides the window, then runs the update-info check with true on the UI thread.
         /// </summary>
         private void linkLabelForUpdate_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
         {
             this.Visible = false;
             Program.CheckUpdateInfoTxt(true);
         }

         private void pictureBox2_Click(object sender, EventArgs e)
         {
             Program.GoWifianSite();
         }

         /// <summary>
         /// A left click opens the tray context menu by calling NotifyIcon's non-public
         /// ShowContextMenu through reflection; a right click opens the assigned ContextMenuStrip
         /// without this handler.
         /// </summary>
         private void notifyIcon1_MouseClick_1(object sender, MouseEventArgs e)
         {
             if (e.Button == MouseButtons.Left)
             {
                 MethodInfo mi = typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);
                 mi.Invoke(m_TrayIcon, null);
             }
         }

         /// <summary>
         /// Keeps the link's right edge 3 pixels left of the close button as its auto-sized width
         /// changes. With iButton3.Left at 456 and a width of 211, Left becomes 456 - 3 - 211 =
         /// 242.
         /// </summary>
         private void linkLabelForUpdate_SizeChanged(object sender, EventArgs e)
         {
             linkLabelForUpdate.Left = (iButton3.Left - 3) - linkLabelForUpdate.Width;

         }

         /// <summary>
         /// Opens the default settings tab, the same tab simple setup uses.
         /// </summary>
         private void wiFiConnectToolStripMenuItem_Click(object sender, EventArgs e)
         {
             ShowSettingDialog(DisplayTab.Default);
         }

         /// <summary>
         /// Hides and disposes the icon made by CheckTrayIcon, which the components container does
         /// not own. Setting the field to null also keeps the other handlers' null checks correct.
         /// </summary>
         private void FormSimpleConnection_FormClosed(object sender, FormClosedEventArgs e)
         {
             if (m_TrayIcon != null) 
             {
                 m_TrayIcon.Visible = false;
                 m_TrayIcon.Dispose();
                 m_TrayIcon = null;
             }
         }



    }
}
