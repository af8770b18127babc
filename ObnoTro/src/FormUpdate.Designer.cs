namespace ObnoTro
{
	using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.Windows.Forms;

	partial class FormUpdate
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

		#region Windows Form Designer generated code

		private System.Windows.Forms.ProgressBar progressBarTotal;
		private System.Windows.Forms.ProgressBar progressBarOneFile;
		private System.Windows.Forms.Label labelFileName;
		private iButton iButtonExit;
		private System.Windows.Forms.Label labelMsg;
		private PictureBox pictureBox1;
		private PictureBox pictureBox2;

		private void InitializeComponent()
		{
			this.progressBarTotal = new System.Windows.Forms.ProgressBar();
			this.progressBarOneFile = new System.Windows.Forms.ProgressBar();
			this.labelFileName = new System.Windows.Forms.Label();
			this.labelMsg = new System.Windows.Forms.Label();
			this.iButtonExit = new ObnoTro.iButton();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.pictureBox2 = new System.Windows.Forms.PictureBox();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
			this.SuspendLayout();
			// 
			// progressBarTotal
			// 
			this.progressBarTotal.BackColor = System.Drawing.Color.White;
			this.progressBarTotal.Location = new System.Drawing.Point(44, 66);
			this.progressBarTotal.Name = "progressBarTotal";
			this.progressBarTotal.Size = new System.Drawing.Size(393, 19);
			this.progressBarTotal.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
			this.progressBarTotal.TabIndex = 0;
			// 
			// progressBarOneFile
			// 
			this.progressBarOneFile.BackColor = System.Drawing.Color.White;
			this.progressBarOneFile.Location = new System.Drawing.Point(44, 110);
			this.progressBarOneFile.Name = "progressBarOneFile";
			this.progressBarOneFile.Size = new System.Drawing.Size(393, 19);
			this.progressBarOneFile.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
			this.progressBarOneFile.TabIndex = 1;
			// 
			// labelFileName
			// 
			this.labelFileName.BackColor = System.Drawing.Color.Transparent;
			this.labelFileName.Location = new System.Drawing.Point(42, 132);
			this.labelFileName.Name = "labelFileName";
			this.labelFileName.Size = new System.Drawing.Size(254, 17);
			this.labelFileName.TabIndex = 2;
			this.labelFileName.Text = "filename";
			this.labelFileName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// labelMsg
			// 
			this.labelMsg.BackColor = System.Drawing.Color.Transparent;
			this.labelMsg.Location = new System.Drawing.Point(27, 49);
			this.labelMsg.Name = "labelMsg";
			this.labelMsg.Size = new System.Drawing.Size(430, 68);
			this.labelMsg.TabIndex = 45;
			this.labelMsg.Text = "Message";
			this.labelMsg.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.labelMsg.Visible = false;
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
			this.iButtonExit.Location = new System.Drawing.Point(183, 165);
			this.iButtonExit.Name = "iButtonExit";
			this.iButtonExit.Size = new System.Drawing.Size(116, 30);
			this.iButtonExit.TabIndex = 44;
			this.iButtonExit.Title = "종료";
			this.iButtonExit.Visible = false;
			this.iButtonExit.OnMouseDown += new System.Windows.Forms.MouseEventHandler(this.iButtonExit_OnMouseDown);
			// 
			// pictureBox1
			// 
			this.pictureBox1.BackColor = System.Drawing.Color.Transparent;
			this.pictureBox1.BackgroundImage = global::ObnoTro.Properties.Resources.icon_main;
			this.pictureBox1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			this.pictureBox1.Location = new System.Drawing.Point(17, 12);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(21, 19);
			this.pictureBox1.TabIndex = 46;
			this.pictureBox1.TabStop = false;
			// 
			// pictureBox2
			// 
			this.pictureBox2.BackColor = System.Drawing.Color.Transparent;
			this.pictureBox2.BackgroundImage = global::ObnoTro.Properties.Resources.title;
			this.pictureBox2.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			this.pictureBox2.Cursor = System.Windows.Forms.Cursors.Hand;
			this.pictureBox2.Location = new System.Drawing.Point(44, 12);
			this.pictureBox2.Name = "pictureBox2";
			this.pictureBox2.Size = new System.Drawing.Size(57, 19);
			this.pictureBox2.TabIndex = 47;
			this.pictureBox2.TabStop = false;
			// 
			// FormUpdate
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.BackgroundImage = global::ObnoTro.Properties.Resources.BG_connect;
			this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			this.ClientSize = new System.Drawing.Size(483, 207);
			this.Controls.Add(this.pictureBox1);
			this.Controls.Add(this.pictureBox2);
			this.Controls.Add(this.labelMsg);
			this.Controls.Add(this.iButtonExit);
			this.Controls.Add(this.labelFileName);
			this.Controls.Add(this.progressBarOneFile);
			this.Controls.Add(this.progressBarTotal);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "FormUpdate";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "FormUpdate";
			this.Load += new System.EventHandler(this.FormUpdate_Load);
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
			this.ResumeLayout(false);

		}

		#endregion

	}
}
