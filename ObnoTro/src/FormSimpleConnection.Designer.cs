namespace ObnoTro
{
    partial class FormSimpleConnection
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form 디자이너에서 생성한 코드

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormSimpleConnection));
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.labelMsg = new System.Windows.Forms.Label();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.ToolStripMenuItemStationMode = new System.Windows.Forms.ToolStripMenuItem();
            this.ToolStripMenuItemAPMode = new System.Windows.Forms.ToolStripMenuItem();
            this.showhideToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ExitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.djToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.kOREANToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ConfigToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.SimpleSetToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.MediaServerToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ToolStripMenuItemIntro = new System.Windows.Forms.ToolStripMenuItem();
            this.wiFiConnectToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.labelLastMsg = new System.Windows.Forms.Label();
            this.panelMain = new System.Windows.Forms.Panel();
            this.labelMode = new System.Windows.Forms.Label();
            this.linkLabelForUpdate = new System.Windows.Forms.LinkLabel();
            this.progressBar2 = new ProgressBar();
            this.iButtonExit = new iButton();
            this.iButton2 = new iButton();
            this.iButton3 = new iButton();
            this.ibutton1 = new iButton();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.contextMenuStrip1.SuspendLayout();
            this.panelMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // pictureBox2
            // 
            this.pictureBox2.BackColor = System.Drawing.Color.Transparent;
            this.pictureBox2.BackgroundImage = global::ObnoTro.Properties.Resources.title;
            this.pictureBox2.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.pictureBox2.Cursor = System.Windows.Forms.Cursors.Hand;
            this.pictureBox2.Location = new System.Drawing.Point(40, 12);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(57, 19);
            this.pictureBox2.TabIndex = 35;
            this.pictureBox2.TabStop = false;
            this.pictureBox2.Click += new System.EventHandler(this.pictureBox2_Click);
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackColor = System.Drawing.Color.Transparent;
            this.pictureBox1.BackgroundImage = global::ObnoTro.Properties.Resources.icon_main;
            this.pictureBox1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.pictureBox1.Location = new System.Drawing.Point(13, 12);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(21, 19);
            this.pictureBox1.TabIndex = 34;
            this.pictureBox1.TabStop = false;
            // 
            // labelMsg
            // 
            this.labelMsg.BackColor = System.Drawing.Color.Transparent;
            this.labelMsg.Location = new System.Drawing.Point(13, 55);
            this.labelMsg.Name = "labelMsg";
            this.labelMsg.Size = new System.Drawing.Size(459, 59);
            this.labelMsg.TabIndex = 37;
            this.labelMsg.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ToolStripMenuItemStationMode,
            this.ToolStripMenuItemAPMode,
            this.showhideToolStripMenuItem,
            this.ExitToolStripMenuItem,
            this.toolStripSeparator1,
            this.djToolStripMenuItem,
            this.ConfigToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.ShowImageMargin = false;
            this.contextMenuStrip1.ShowItemToolTips = false;
            this.contextMenuStrip1.Size = new System.Drawing.Size(152, 164);
            // 
            // ToolStripMenuItemStationMode
            // 
            this.ToolStripMenuItemStationMode.Name = "ToolStripMenuItemStationMode";
            this.ToolStripMenuItemStationMode.Size = new System.Drawing.Size(151, 22);
            this.ToolStripMenuItemStationMode.Text = "스테이션모드 변경";
            this.ToolStripMenuItemStationMode.Click += new System.EventHandler(this.ToolStripMenuItemStationMode_Click);
            // 
            // ToolStripMenuItemAPMode
            // 
            this.ToolStripMenuItemAPMode.Name = "ToolStripMenuItemAPMode";
            this.ToolStripMenuItemAPMode.Size = new System.Drawing.Size(151, 22);
            this.ToolStripMenuItemAPMode.Text = "AP모드로 변경";
            this.ToolStripMenuItemAPMode.Click += new System.EventHandler(this.ToolStripMenuItemAPMode_Click);
            // 
            // showhideToolStripMenuItem
            // 
            this.showhideToolStripMenuItem.Name = "showhideToolStripMenuItem";
            this.showhideToolStripMenuItem.Size = new System.Drawing.Size(151, 22);
            this.showhideToolStripMenuItem.Text = "보이기/감추기";
            this.showhideToolStripMenuItem.Click += new System.EventHandler(this.showhideToolStripMenuItem_Click);
            // 
            // ExitToolStripMenuItem
            // 
            this.ExitToolStripMenuItem.Name = "ExitToolStripMenuItem";
            this.ExitToolStripMenuItem.Size = new System.Drawing.Size(151, 22);
            this.ExitToolStripMenuItem.Text = "종료";
            this.ExitToolStripMenuItem.Click += new System.EventHandler(this.ExitToolStripMenuItem_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(148, 6);
            // 
            // djToolStripMenuItem
            // 
            this.djToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.kOREANToolStripMenuItem});
            this.djToolStripMenuItem.Name = "djToolStripMenuItem";
            this.djToolStripMenuItem.Size = new System.Drawing.Size(151, 22);
            this.djToolStripMenuItem.Text = "Language...";
            this.djToolStripMenuItem.Click += new System.EventHandler(this.djToolStripMenuItem_Click);
            // 
            // kOREANToolStripMenuItem
            // 
            this.kOREANToolStripMenuItem.Name = "kOREANToolStripMenuItem";
            this.kOREANToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.kOREANToolStripMenuItem.Text = "KOREAN";
            this.kOREANToolStripMenuItem.Click += new System.EventHandler(this.kOREANToolStripMenuItem_Click);
            // 
            // ConfigToolStripMenuItem
            // 
            this.ConfigToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.SimpleSetToolStripMenuItem,
            this.MediaServerToolStripMenuItem,
            this.ToolStripMenuItemIntro,
            this.wiFiConnectToolStripMenuItem});
            this.ConfigToolStripMenuItem.Name = "ConfigToolStripMenuItem";
            this.ConfigToolStripMenuItem.Size = new System.Drawing.Size(151, 22);
            this.ConfigToolStripMenuItem.Text = "설정";
            // 
            // SimpleSetToolStripMenuItem
            // 
            this.SimpleSetToolStripMenuItem.Name = "SimpleSetToolStripMenuItem";
            this.SimpleSetToolStripMenuItem.Size = new System.Drawing.Size(137, 22);
            this.SimpleSetToolStripMenuItem.Text = "간편설정";
            this.SimpleSetToolStripMenuItem.Click += new System.EventHandler(this.SimpleSetToolStripMenuItem_Click);
            // 
            // MediaServerToolStripMenuItem
            // 
            this.MediaServerToolStripMenuItem.Name = "MediaServerToolStripMenuItem";
            this.MediaServerToolStripMenuItem.Size = new System.Drawing.Size(137, 22);
            this.MediaServerToolStripMenuItem.Text = "미디어서버";
            this.MediaServerToolStripMenuItem.Click += new System.EventHandler(this.MediaServerToolStripMenuItem_Click);
            // 
            // ToolStripMenuItemIntro
            // 
            this.ToolStripMenuItemIntro.Name = "ToolStripMenuItemIntro";
            this.ToolStripMenuItemIntro.Size = new System.Drawing.Size(137, 22);
            this.ToolStripMenuItemIntro.Text = "인트로설정";
            this.ToolStripMenuItemIntro.Click += new System.EventHandler(this.ToolStripMenuItemIntro_Click);
            // 
            // wiFiConnectToolStripMenuItem
            // 
            this.wiFiConnectToolStripMenuItem.Name = "wiFiConnectToolStripMenuItem";
            this.wiFiConnectToolStripMenuItem.Size = new System.Drawing.Size(137, 22);
            this.wiFiConnectToolStripMenuItem.Text = "Wi-Fi  연결";
            this.wiFiConnectToolStripMenuItem.Click += new System.EventHandler(this.wiFiConnectToolStripMenuItem_Click);
            // 
            // labelLastMsg
            // 
            this.labelLastMsg.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelLastMsg.BackColor = System.Drawing.Color.Transparent;
            this.labelLastMsg.Location = new System.Drawing.Point(456, 34);
            this.labelLastMsg.Name = "labelLastMsg";
            this.labelLastMsg.Size = new System.Drawing.Size(27, 166);
            this.labelLastMsg.TabIndex = 41;
            this.labelLastMsg.Text = "인터넷 공유기능을 종료하고 네트워크 구성을 복원하고 있습니다\r\n잠시만 기다려 주세요.\r\n\r\n강제로 종료하면 인터넷 공유기능을 재구성할 때\r\n문제가 생길 수 있습니다";
            this.labelLastMsg.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.labelLastMsg.Visible = false;
            // 
            // panelMain
            // 
            this.panelMain.BackColor = System.Drawing.Color.Transparent;
            this.panelMain.Controls.Add(this.labelMode);
            this.panelMain.Controls.Add(this.linkLabelForUpdate);
            this.panelMain.Controls.Add(this.labelLastMsg);
            this.panelMain.Controls.Add(this.pictureBox1);
            this.panelMain.Controls.Add(this.progressBar2);
            this.panelMain.Controls.Add(this.iButtonExit);
            this.panelMain.Controls.Add(this.pictureBox2);
            this.panelMain.Controls.Add(this.iButton2);
            this.panelMain.Controls.Add(this.iButton3);
            this.panelMain.Controls.Add(this.ibutton1);
            this.panelMain.Controls.Add(this.labelMsg);
            this.panelMain.Location = new System.Drawing.Point(519, 12);
            this.panelMain.Name = "panelMain";
            this.panelMain.Size = new System.Drawing.Size(486, 208);
            this.panelMain.TabIndex = 44;
            this.panelMain.MouseMove += new System.Windows.Forms.MouseEventHandler(this.panelMain_MouseMove);
            this.panelMain.MouseDown += new System.Windows.Forms.MouseEventHandler(this.panelMain_MouseDown);
            // 
            // labelMode
            // 
            this.labelMode.AutoSize = true;
            this.labelMode.Font = new System.Drawing.Font("굴림", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.labelMode.ForeColor = System.Drawing.Color.Gold;
            this.labelMode.Location = new System.Drawing.Point(103, 16);
            this.labelMode.Name = "labelMode";
            this.labelMode.Size = new System.Drawing.Size(42, 11);
            this.labelMode.TabIndex = 45;
            this.labelMode.Text = "MODE";
            this.labelMode.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // linkLabelForUpdate
            // 
            this.linkLabelForUpdate.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.linkLabelForUpdate.AutoSize = true;
            this.linkLabelForUpdate.ForeColor = System.Drawing.Color.White;
            this.linkLabelForUpdate.LinkArea = new System.Windows.Forms.LinkArea(15, 4);
            this.linkLabelForUpdate.LinkColor = System.Drawing.Color.Cyan;
            this.linkLabelForUpdate.Location = new System.Drawing.Point(240, 15);
            this.linkLabelForUpdate.Name = "linkLabelForUpdate";
            this.linkLabelForUpdate.Size = new System.Drawing.Size(211, 19);
            this.linkLabelForUpdate.TabIndex = 44;
            this.linkLabelForUpdate.TabStop = true;
            this.linkLabelForUpdate.Text = "업데이트 항목이 있습니다.(지금설치)";
            this.linkLabelForUpdate.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.linkLabelForUpdate.UseCompatibleTextRendering = true;
            this.linkLabelForUpdate.UseMnemonic = false;
            this.linkLabelForUpdate.Visible = false;
            this.linkLabelForUpdate.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelForUpdate_LinkClicked);
            this.linkLabelForUpdate.SizeChanged += new System.EventHandler(this.linkLabelForUpdate_SizeChanged);
            // 
            // progressBar2
            // 
            this.progressBar2.BackColor = System.Drawing.Color.White;
            this.progressBar2.BackgroundDrawMethod = ProgressBar.DrawMethod.Stretch;
            this.progressBar2.BackgroundLeadingSize = 3;
            this.progressBar2.BackgroundPicture = null;
            this.progressBar2.BackgroundTrailingSize = 0;
            this.progressBar2.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.progressBar2.ForegroundDrawMethod = ProgressBar.DrawMethod.Tile;
            this.progressBar2.ForegroundLeadingSize = 0;
            this.progressBar2.ForegroundPicture = global::ObnoTro.Properties.Resources.bar;
            this.progressBar2.ForegroundTrailingSize = 0;
            this.progressBar2.Location = new System.Drawing.Point(20, 117);
            this.progressBar2.Marquee = ProgressBar.MarqueeStyle.TileWrap;
            this.progressBar2.MarqueeWidth = 1;
            this.progressBar2.Maximum = 100;
            this.progressBar2.Minimum = 0;
            this.progressBar2.Name = "progressBar2";
            this.progressBar2.OverlayDrawMethod = ProgressBar.DrawMethod.Stretch;
            this.progressBar2.OverlayLeadingSize = 0;
            this.progressBar2.OverlayPicture = null;
            this.progressBar2.OverlayTrailingSize = 0;
            this.progressBar2.Size = new System.Drawing.Size(443, 31);
            this.progressBar2.TabIndex = 42;
            this.progressBar2.Type = ProgressBar.BarType.Progress;
            this.progressBar2.Value = 0;
            // 
            // iButtonExit
            // 
            this.iButtonExit.BackColor = System.Drawing.SystemColors.Control;
            this.iButtonExit.EnableControl = true;
            this.iButtonExit.Font = new System.Drawing.Font("굴림", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.iButtonExit.ImageChecked = null;
            this.iButtonExit.ImageCommon = global::ObnoTro.Properties.Resources.btn_1_n;
            this.iButtonExit.ImageDown = global::ObnoTro.Properties.Resources.btn_1_c;
            this.iButtonExit.ImageNA = null;
            this.iButtonExit.ImageOver = global::ObnoTro.Properties.Resources.btn_1_o;
            this.iButtonExit.IsChecked = false;
            this.iButtonExit.IsCutImage = true;
            this.iButtonExit.Location = new System.Drawing.Point(185, 169);
            this.iButtonExit.Name = "iButtonExit";
            this.iButtonExit.Size = new System.Drawing.Size(116, 30);
            this.iButtonExit.TabIndex = 43;
            this.iButtonExit.Title = "종료";
            this.iButtonExit.Visible = false;
            this.iButtonExit.OnMouseDown += new System.Windows.Forms.MouseEventHandler(this.iButtonHelp_OnMouseDown);
            // 
            // iButton2
            // 
            this.iButton2.BackColor = System.Drawing.SystemColors.Control;
            this.iButton2.EnableControl = true;
            this.iButton2.Font = new System.Drawing.Font("굴림", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.iButton2.ImageChecked = null;
            this.iButton2.ImageCommon = global::ObnoTro.Properties.Resources.btn_1_n;
            this.iButton2.ImageDown = global::ObnoTro.Properties.Resources.btn_1_c;
            this.iButton2.ImageNA = null;
            this.iButton2.ImageOver = global::ObnoTro.Properties.Resources.btn_1_o;
            this.iButton2.IsChecked = false;
            this.iButton2.IsCutImage = true;
            this.iButton2.Location = new System.Drawing.Point(246, 170);
            this.iButton2.Name = "iButton2";
            this.iButton2.Size = new System.Drawing.Size(116, 30);
            this.iButton2.TabIndex = 40;
            this.iButton2.Title = "간편설정";
            this.iButton2.OnMouseDown += new System.Windows.Forms.MouseEventHandler(this.iButton2_OnMouseDown);
            // 
            // iButton3
            // 
            this.iButton3.BackColor = System.Drawing.Color.Transparent;
            this.iButton3.EnableControl = true;
            this.iButton3.ImageChecked = null;
            this.iButton3.ImageCommon = global::ObnoTro.Properties.Resources.btn_close_n;
            this.iButton3.ImageDown = global::ObnoTro.Properties.Resources.btn_close_c;
            this.iButton3.ImageNA = null;
            this.iButton3.ImageOver = global::ObnoTro.Properties.Resources.btn_close_o;
            this.iButton3.IsChecked = false;
            this.iButton3.IsCutImage = false;
            this.iButton3.Location = new System.Drawing.Point(456, 14);
            this.iButton3.Name = "iButton3";
            this.iButton3.Size = new System.Drawing.Size(16, 16);
            this.iButton3.TabIndex = 36;
            this.iButton3.Title = "";
            this.iButton3.OnMouseDown += new System.Windows.Forms.MouseEventHandler(this.iButton3_OnMouseDown);
            // 
            // ibutton1
            // 
            this.ibutton1.BackColor = System.Drawing.SystemColors.Control;
            this.ibutton1.EnableControl = true;
            this.ibutton1.Font = new System.Drawing.Font("굴림", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.ibutton1.ImageChecked = null;
            this.ibutton1.ImageCommon = global::ObnoTro.Properties.Resources.btn_1_n;
            this.ibutton1.ImageDown = global::ObnoTro.Properties.Resources.btn_1_c;
            this.ibutton1.ImageNA = null;
            this.ibutton1.ImageOver = global::ObnoTro.Properties.Resources.btn_1_o;
            this.ibutton1.IsChecked = false;
            this.ibutton1.IsCutImage = true;
            this.ibutton1.Location = new System.Drawing.Point(124, 170);
            this.ibutton1.Name = "ibutton1";
            this.ibutton1.Size = new System.Drawing.Size(116, 30);
            this.ibutton1.TabIndex = 39;
            this.ibutton1.Title = "확인";
            this.ibutton1.OnMouseDown += new System.Windows.Forms.MouseEventHandler(this.ibutton1_OnMouseDown);
            // 
            // FormSimpleConnection
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.ClientSize = new System.Drawing.Size(1018, 223);
            this.Controls.Add(this.panelMain);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "FormSimpleConnection";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "WIFIAN";
            this.Load += new System.EventHandler(this.FormSimpleConnection_Load);
            this.VisibleChanged += new System.EventHandler(this.FormSimpleConnection_VisibleChanged);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FormSimpleConnection_FormClosed);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.FormSimpleConnection_MouseDown);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormSimpleConnection_FormClosing);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.FormSimpleConnection_MouseMove);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.contextMenuStrip1.ResumeLayout(false);
            this.panelMain.ResumeLayout(false);
            this.panelMain.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private iButton iButton3;
        private System.Windows.Forms.PictureBox pictureBox2;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Label labelMsg;
        private iButton ibutton1;
        private iButton iButton2;
        private System.Windows.Forms.Label labelLastMsg;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem ExitToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem showhideToolStripMenuItem;
        private ProgressBar progressBar2;
        private iButton iButtonExit;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemStationMode;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemAPMode;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem djToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem kOREANToolStripMenuItem;
        private System.Windows.Forms.Panel panelMain;
        private System.Windows.Forms.ToolStripMenuItem ConfigToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem SimpleSetToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem MediaServerToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemIntro;
        private System.Windows.Forms.LinkLabel linkLabelForUpdate;
        private System.Windows.Forms.Label labelMode;
        private System.Windows.Forms.ToolStripMenuItem wiFiConnectToolStripMenuItem;
    }
}
