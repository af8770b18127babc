/*
 * Shows a tabbed settings dialog whose tab buttons and panels sit in two parallel arrays, so a
 * DisplayTab value picks the page to show. On load it applies the cooperation images, writes every
 * text in the current language, fills the controls from Properties.Settings and then shows
 * m_StartTab. Showing the BSS page or pressing refresh rescans networks from Program.m_wifi into
 * m_bsslist, and FillBssList draws that list again without rescanning. OK runs SaveSetting, which
 * compares the form with the stored values before overwriting and saving them, then may restart AP
 * mode, connect a chosen network and pass the settings to the servers again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LanveNia;

namespace ObnoTro
{
    /// <summary>
    /// The settings dialog: one page per DisplayTab, opened on m_StartTab. OK saves every page
    /// into Properties.Settings and hands the new values to the WiFi manager and the servers.
    /// </summary>
    public partial class FormSetting : Form
    {
        /// <summary>
        /// Read once in the Load handler and passed to ShowTab, so it must be set before the form
        /// is shown; its integer value indexes both tab arrays.
        /// </summary>
        public DisplayTab m_StartTab = DisplayTab.Default;
        public bool m_ParentHide = false;

        /// <summary>
        /// Both arrays must keep the same length and the same order as DisplayTab, because ShowTab
        /// and the mouse handler use a single index for both.
        /// </summary>
        iButton[] m_tabButtons;
        Panel[] m_tabPanels;
        /// <summary>
        /// Holds the last scan, so FillBssList can draw the rows again, for example after a
        /// language change, without asking the WiFi manager again.
        /// </summary>
        List<BssInfo> m_bsslist = new List<BssInfo>();

        public FormSetting()
        {
            // Must run first: the arrays below hold designer controls, which are null until
            // InitializeComponent creates them.
            InitializeComponent();

            // Indexed by DisplayTab.
            m_tabButtons = new iButton[] { iButtonDefault, iButtonNetwork, iButtonBSS, iButtonAdv, iButtonInfo, iButtonWebServer, iButtonCvtOption, iButtonIntro };
            m_tabPanels = new Panel[] { panelDefault, panelNetwork, panelBSS, panelAdv, panelInfo, panelWebServer, panelCvtOption, panelIntro };
        }

        private void FormSetting_Load(object sender, EventArgs e)
        {
            // An empty path keeps the image the designer set.
            if (Program.m_cooperation.HeadImgPath.Length > 0)
            {
                pictureBox2.BackgroundImage = Image.FromFile(Program.m_cooperation.HeadImgPath);
            }
            if (Program.m_cooperation.InfoLogoImagePath.Length > 0)
            {
                pictureBoxLogo.BackgroundImage = Image.FromFile(Program.m_cooperation.InfoLogoImagePath);
            }
            labelCopyright.Visible = Program.m_cooperation.CopyRightVisible;

            Program.MakeIrregularForm(this);

            // Order matters: ChangeLang fills the auth-kind and access-control lists before
            // LoadSetting sets their SelectedIndex, and ShowTab comes last so a BSS start page
            // scans once the form is filled.
            ChangeLang();
            LoadSetting();
            ShowTab(m_StartTab);
        }

        public void ChangeLang()
        {
            labelTitle.Text = Program.m_lang.GetString(86);
            iButtonDefault.Title = Program.m_lang.GetString(0);
            iButtonNetwork.Title = Program.m_lang.GetString(1);
            iButtonBSS.Title = Program.m_lang.GetString(136);
            iButtonAdv.Title = Program.m_lang.GetString(2);
            iButtonInfo.Title = Program.m_lang.GetString(3);
            iButtonWebServer.Title = Program.m_lang.GetString(77);
            iButtonCvtOption.Title = Program.m_lang.GetString(4);
            iButtonIntro.Title = Program.m_lang.GetString(87);
            iButtonOK.Title = Program.m_lang.GetString(80);
            iButtonCancel.Title = Program.m_lang.GetString(5);

            labelSSID.Text = Program.m_lang.GetString(6);
            labelPwd.Text = Program.m_lang.GetString(7);
            labelAuthKind.Text = Program.m_lang.GetString(8);
            labelShareDevice.Text = Program.m_lang.GetString(9);

            labelIP.Text = Program.m_lang.GetString(12);
            labelSubNetMask.Text = Program.m_lang.GetString(13);
            labelDns0.Text = Program.m_lang.GetString(14);
            labelDns1.Text = Program.m_lang.GetString(15);
            checkBoxUseDefaultDNS.Text = Program.m_lang.GetString(16);
            checkBoxUseRenraroDNS.Text = Program.m_lang.GetString(17);
            labelDomain.Text = Program.m_lang.GetString(18);

            columnHeaderSSID.Text = Program.m_lang.GetString(6);
            columnHeaderSignal.Text = Program.m_lang.GetString(19);
            columnHeaderSecurity.Text = Program.m_lang.GetString(8);
            labelBssPwd.Text = Program.m_lang.GetString(7);
            iButtonRefresh.Title = Program.m_lang.GetString(20);

            labelRegion.Text = Program.m_lang.GetString(21);
            labelChannel.Text = Program.m_lang.GetString(22);
            labelAccessCtrl.Text = Program.m_lang.GetString(23);
            labelAccessList.Text = Program.m_lang.GetString(27);

            // The program label shows the assembly's own name and version.
            System.Reflection.AssemblyName name = typeof(FormSetting).Assembly.GetName();
            labelProgram.Text = name.Name + "  " + Program.m_lang.GetString(28) + " " + name.Version;
            labelCopyright.Text = Program.m_lang.GetString(29);

            checkBoxWebServerAutoStart.Text = Program.m_lang.GetString(30);
            labelWebSvrPort.Text = Program.m_lang.GetString(31);
            labelStreamSvrPort.Text = Program.m_lang.GetString(32);
            labelWebMimetype.Text = Program.m_lang.GetString(33);
            checkBoxWebServerUseRootPath.Text = Program.m_lang.GetString(34);
            checkBoxWebServerAutoConvert.Text = Program.m_lang.GetString(35);
            checkBoxUseSmi.Text = Program.m_lang.GetString(36);

            labelCvtWidth.Text = Program.m_lang.GetString(37);
            labelCvtHeight.Text = Program.m_lang.GetString(38);
            labelCvtBitrate.Text = Program.m_lang.GetString(39);

            checkBoxIntroUse.Text = Program.m_lang.GetString(40);

            // The texts of the lists' items change with the language; their order does not.
            SetItems(comboBoxAuthKind, AuthKindNames());
            SetItems(comboBoxAccessCtrl, new string[] { Program.m_lang.GetString(24), Program.m_lang.GetString(25), Program.m_lang.GetString(26) });
            // On the first call LoadSetting has not yet filled this list, so the guard keeps an
            // empty list untouched; on later calls only the first item is rewritten in the new
            // language, and the adapter names stay as they are.
            if (comboBoxShareDevice.Items.Count > 0)
            {
                comboBoxShareDevice.Items[0] = Program.m_lang.GetString(10);
            }
            // Draws the rows again so that open networks show the security text in the new
            // language.
            FillBssList();
        }

        static void SetItems(ComboBox combo, object[] items)
        {
            // Clear resets the selection to -1, so the old index is kept and set again; this is
            // correct only because the items keep their order, and a list with nothing selected
            // stays unselected.
            int sel = combo.SelectedIndex;
            combo.Items.Clear();
            combo.Items.AddRange(items);
            if (sel >= 0) combo.SelectedIndex = sel;
        }

        /// <summary>
        /// ProfileAuthKind holds the Ics.ProfileAuthentication value; the list shows them in
        /// their order, "none" under its own text.
        /// </summary>
        static string[] AuthKindNames()
        {
            // Indexing by (int)none relies on the enum values running from zero without gaps, so
            // an item's position equals its value, and that value is what ProfileAuthKind stores.
            string[] names = Enum.GetNames(typeof(Ics.ProfileAuthentication));
            names[(int)Ics.ProfileAuthentication.none] = Program.m_lang.GetString(11);
            return names;
        }

        #region 페이지 전환
        void ShowTab(DisplayTab tab)
        {
            for (int i = 0; i < m_tabPanels.Length; i++)
            {
                // Exactly one panel and one button are active; a tab value outside the arrays
                // leaves every page hidden.
                m_tabPanels[i].Visible = i == (int)tab;
                m_tabButtons[i].IsChecked = i == (int)tab;
            }
            // The scan runs every time the BSS page is shown, including when it is the start page.
            if (tab == DisplayTab.BSS)
            {
                ScanBss();
            }
        }

        private void iButtonTab_OnMouseDown(object sender, MouseEventArgs e)
        {
            // The event comes from the button itself or from the picture inside it.
            Control c = (Control)sender;
            // For the picture inside a button, c as iButton is null and matches no entry, so the
            // parent is tried next; events from any other control change nothing.
            int i = Array.IndexOf(m_tabButtons, c as iButton);
            if (i < 0) i = Array.IndexOf(m_tabButtons, c.Parent as iButton);
            if (i >= 0) ShowTab((DisplayTab)i);
        }
        #endregion

        #region 설정 읽기
        void LoadSetting()
        {
            Properties.Settings set = Properties.Settings.Default;

            // An empty saved profile name falls back to the cooperation's SSIDHead.
            textBoxSSID.Text = set.ProfileName.Length > 0 ? set.ProfileName : Program.m_cooperation.SSIDHead;
            textBoxPwd.Text = set.ProfilePwd;
            // A stored index outside the list falls back to the first item; for example, 7 with
            // five items selects 0.
            comboBoxAuthKind.SelectedIndex = set.ProfileAuthKind >= 0 && set.ProfileAuthKind < comboBoxAuthKind.Items.Count ? set.ProfileAuthKind : 0;

            // The first item stands for "choose the connected adapter by itself" and saves ""; the
            // others are the connections the WiFi manager reports, by name.
            comboBoxShareDevice.Items.Clear();
            comboBoxShareDevice.Items.Add(Program.m_lang.GetString(10));
            comboBoxShareDevice.SelectedIndex = 0;
            if (Program.m_wifi != null)
            {
                foreach (NetAdapterInfo info in Program.m_wifi.GetAdapterList())
                {
                    // Only adapters whose kind is NoObderelDev are offered for sharing.
                    if (info.ObderelDevKind != LanveNiaAdapterKind.NoObderelDev) continue;
                    // Add returns the new item's index, which is used to select the saved
                    // connection.
                    int n = comboBoxShareDevice.Items.Add(info.ConnectionName);
                    if (info.ConnectionName == set.ShareDevice) comboBoxShareDevice.SelectedIndex = n;
                }
            }
            // A saved connection that the manager no longer reports is added and selected, so
            // saving without a change keeps it and does not count as a WiFi change.
            if (set.ShareDevice.Length > 0 && comboBoxShareDevice.SelectedIndex == 0)
            {
                comboBoxShareDevice.SelectedIndex = comboBoxShareDevice.Items.Add(set.ShareDevice);
            }

            textBoxIP.Text = set.IP;
            textBoxSubNetMask.Text = set.SubNetMask;
            textBoxDns0.Text = set.APDns0;
            textBoxDns1.Text = set.APDns1;
            checkBoxUseDefaultDNS.Checked = set.UseDefaultDNS;
            checkBoxUseRenraroDNS.Checked = set.UseRenraroDNS;
            textBoxDomain.Text = set.DnsRenraroDomain;

            comboBoxRegion.Items.Clear();
            // The region list must be filled and selected before the channel, because the channel
            // list is built from the chosen region.
            comboBoxRegion.Items.AddRange(ObderelWirelessChannel.stcChannelList);
            comboBoxRegion.SelectedIndex = set.CountryRegionCode >= 0 && set.CountryRegionCode < comboBoxRegion.Items.Count ? set.CountryRegionCode : 0;
            comboBoxChannel.SelectedItem = set.Channel;
            comboBoxAccessCtrl.SelectedIndex = set.AccessCtrlMethod >= 0 && set.AccessCtrlMethod < comboBoxAccessCtrl.Items.Count ? set.AccessCtrlMethod : 0;
            textBoxAccessList.Text = set.AccessCtrlList;

            checkBoxWebServerAutoStart.Checked = set.WebServerAutoStart;
            // NumericUpDown.Value throws when the value is outside the control's Minimum and
            // Maximum, so the stored ports and sizes must stay in those ranges.
            numericWebSvrPort.Value = set.WebSvrPort;
            numericStreamSvrPort.Value = set.StreamSvrPort;
            textBoxWebMimetype.Text = set.WebMimetype;
            checkBoxWebServerUseRootPath.Checked = set.WebServerUseRootPath;
            textBoxWebServerRootPath.Text = set.WebServerRootPath;
            checkBoxWebServerAutoConvert.Checked = set.WebServerAutoConvert;
            checkBoxUseSmi.Checked = set.UseSmi;

            numericCvtWidth.Value = set.CvtWidth;
            numericCvtHeight.Value = set.CvtHeight;
            numericCvtBitrate.Value = set.CvtBitrate;

            checkBoxIntroUse.Checked = set.IntroUse;
            textBoxIntroContent.Text = set.IntroContent;
        }

        /// <summary>
        /// The channel list holds the channels of the chosen region; the chosen channel stays
        /// when the new region has it, else the region's first channel is taken.
        /// </summary>
        private void comboBoxRegion_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The old channel is kept before the list is cleared; boxed ints compare by value, so
            // the same number is found again in the new list.
            object old = comboBoxChannel.SelectedItem;
            ObderelWirelessChannel ch = (ObderelWirelessChannel)comboBoxRegion.SelectedItem;
            comboBoxChannel.Items.Clear();
            // The range is inclusive: a region from 1 to 11 gives eleven items. For example,
            // channel 13 carried into that region is not found, SelectedIndex becomes -1, and
            // index 0, which is channel 1, is taken.
            for (int i = ch.StartChannel; i <= ch.EndChannel; i++)
            {
                comboBoxChannel.Items.Add(i);
            }
            comboBoxChannel.SelectedItem = old;
            if (comboBoxChannel.SelectedIndex < 0) comboBoxChannel.SelectedIndex = 0;
        }

        private void buttonRootPath_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog dlg = new FolderBrowserDialog();
            // The dialog opens at the current path, and choosing a folder also turns on the
            // root-path option.
            dlg.SelectedPath = textBoxWebServerRootPath.Text;
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                textBoxWebServerRootPath.Text = dlg.SelectedPath;
                checkBoxWebServerUseRootPath.Checked = true;
            }
            dlg.Dispose();
        }
        #endregion

        #region 무선랜 검색
        void ScanBss()
        {
            // The list is cleared first, so without a WiFi manager the page shows an empty list
            // instead of an old scan.
            m_bsslist.Clear();
            if (Program.m_wifi != null)
            {
                m_bsslist.AddRange(Program.m_wifi.GetBssList());
            }
            FillBssList();
        }

        void FillBssList()
        {
            listViewBss.Items.Clear();
            foreach (BssInfo bss in m_bsslist)
            {
                ListViewItem item = listViewBss.Items.Add(bss.SSID);
                item.SubItems.Add(bss.SignalQ + "%");
                // Open networks show the same localized text that the auth-kind list uses for
                // none.
                item.SubItems.Add(bss.UseSecurity ? bss.EncryptKind.ToString() : Program.m_lang.GetString(11));
                // The check mark shows the network that is connected now, while the Tag keeps the
                // BssInfo that SaveSetting connects to.
                item.Checked = bss.bConnection;
                item.Tag = bss;
            }
        }

        private void iButtonRefresh_OnMouseDown(object sender, MouseEventArgs e)
        {
            ScanBss();
        }
        #endregion

        #region 확인, 취소
        private void iButtonOK_OnMouseDown(object sender, MouseEventArgs e)
        {
            // Any exception while saving is written to the log, and the dialog still closes with
            // OK.
            try
            {
                SaveSetting();
            }
            catch (Exception ex)
            {
                Program.WriteLog(ex);
            }
            DialogResult = DialogResult.OK;
        }

        private void iButtonCancel_OnMouseDown(object sender, MouseEventArgs e)
        {
            DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// Saves every page. A change of the access point's profile or network restarts the WiFi
        /// manager in its mode, a network chosen on the BSS page is connected, and the web and
        /// stream servers take their settings again.
        /// </summary>
        void SaveSetting()
        {
            Properties.Settings set = Properties.Settings.Default;

            // Index 0, the automatic choice, is saved as an empty string, and any other item is
            // saved by its connection name.
            string ShareDevice = comboBoxShareDevice.SelectedIndex > 0 ? (string)comboBoxShareDevice.SelectedItem : "";
            // The lines are joined with CRLF, so the comparison and the stored text use one form
            // whatever line breaks the text box holds.
            string AccessCtrlList = string.Join("\r\n", textBoxAccessList.Lines);

            // The comparison must come before the values are overwritten; web server, conversion
            // and intro settings are not part of it, so changing only those never restarts the
            // WiFi manager.
            bool bWifiChanged = set.ProfileName != textBoxSSID.Text
                || set.ProfilePwd != textBoxPwd.Text
                || set.ProfileAuthKind != comboBoxAuthKind.SelectedIndex
                || set.ShareDevice != ShareDevice
                || set.IP != textBoxIP.Text
                || set.SubNetMask != textBoxSubNetMask.Text
                || set.APDns0 != textBoxDns0.Text
                || set.APDns1 != textBoxDns1.Text
                || set.UseDefaultDNS != checkBoxUseDefaultDNS.Checked
                || set.UseRenraroDNS != checkBoxUseRenraroDNS.Checked
                || set.DnsRenraroDomain != textBoxDomain.Text
                || set.Channel != (int)comboBoxChannel.SelectedItem
                || set.CountryRegionCode != comboBoxRegion.SelectedIndex
                || set.AccessCtrlMethod != comboBoxAccessCtrl.SelectedIndex
                || set.AccessCtrlList != AccessCtrlList;

            set.ProfileName = textBoxSSID.Text;
            set.ProfilePwd = textBoxPwd.Text;
            set.ProfileAuthKind = comboBoxAuthKind.SelectedIndex;
            set.ShareDevice = ShareDevice;

            set.IP = textBoxIP.Text;
            set.SubNetMask = textBoxSubNetMask.Text;
            set.APDns0 = textBoxDns0.Text;
            set.APDns1 = textBoxDns1.Text;
            set.UseDefaultDNS = checkBoxUseDefaultDNS.Checked;
            set.UseRenraroDNS = checkBoxUseRenraroDNS.Checked;
            set.DnsRenraroDomain = textBoxDomain.Text;

            set.Channel = (int)comboBoxChannel.SelectedItem;
            set.CountryRegionCode = comboBoxRegion.SelectedIndex;
            set.AccessCtrlMethod = comboBoxAccessCtrl.SelectedIndex;
            set.AccessCtrlList = AccessCtrlList;

            set.WebServerAutoStart = checkBoxWebServerAutoStart.Checked;
            set.WebSvrPort = (int)numericWebSvrPort.Value;
            set.StreamSvrPort = (int)numericStreamSvrPort.Value;
            set.WebMimetype = textBoxWebMimetype.Text;
            set.WebServerUseRootPath = checkBoxWebServerUseRootPath.Checked;
            set.WebServerRootPath = textBoxWebServerRootPath.Text;
            set.WebServerAutoConvert = checkBoxWebServerAutoConvert.Checked;
            set.UseSmi = checkBoxUseSmi.Checked;

            set.CvtWidth = (int)numericCvtWidth.Value;
            set.CvtHeight = (int)numericCvtHeight.Value;
            set.CvtBitrate = (int)numericCvtBitrate.Value;

            set.IntroUse = checkBoxIntroUse.Checked;
            set.IntroContent = textBoxIntroContent.Text;

            // Save writes the values to storage; until then they exist only in memory.
            set.Save();

            if (Program.m_wifi != null)
            {
                // A manager waiting in WorkModeConnected is started by the mode switch that
                // opened this dialog.
                if (bWifiChanged && Program.m_wifi.CurWorkMode == ObnoTroan.WorkMode.AP
                    && Program.m_wifi.ProcessStatus != ObnoTroan.WifianProcessStatus.WorkModeConnected)
                {
                    Program.m_wifi.SetWorkMode(ObnoTroan.WorkMode.AP, false);
                }
                // The highlighted row is connected, not the checked one, and the BSS page's
                // password box is used for it.
                if (listViewBss.SelectedItems.Count > 0)
                {
                    Program.m_wifi.ConnectBss((BssInfo)listViewBss.SelectedItems[0].Tag, textBoxBssPwd.Text);
                }
            }

            // Both servers receive the auto-start flag after the settings are saved, so they read
            // the new ports and paths.
            Program.ApplayWebServerProperty(set.WebServerAutoStart);
            Program.ApplayStreamServerProperty(set.WebServerAutoStart);
        }
        #endregion
    }
}
