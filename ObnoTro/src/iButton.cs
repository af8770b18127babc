/*
 * Image button whose child PictureBox shows a normal, hover, pressed, checked or disabled image,
 * swapped by mouse handlers. Mouse events on the control itself are forwarded to the picture box
 * handlers, so both surfaces act alike. In cut mode the picture box is hidden at load. Paint then
 * stretches the current image to the control's width, keeping its 10-pixel left and right edges
 * and repeating its middle column, and draws Title centered on top. Every image change calls
 * Refresh so that this cut rendering follows the state. Left presses while enabled raise
 * OnMouseDown, which owners treat as the click.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ObnoTro
{
	public class iButton : System.Windows.Forms.UserControl
	{
		/// <summary>
		/// Holds the current state image; in cut mode it stays hidden, but handlers still set its
		/// Image and Paint reads it.
		/// </summary>
		private System.Windows.Forms.PictureBox pictureBox1;
		System.Drawing.Image imgCommon = null;
		System.Drawing.Image imgDown = null;
		System.Drawing.Image imgDisable = null;
		System.Drawing.Image imgChecked = null;

		bool m_bEnableControl = true;
		System.Drawing.Image imgOver = null;
		bool m_bIsChecked = false;
		/// <summary>
		/// Must be set before Load, since only iButton_Load hides the picture box.
		/// </summary>
		bool m_IsCutImage = false;

		string m_text = "";
		/// <summary>
		/// Off-screen buffer the size of the control, reused across paints and disposed by this
		/// control.
		/// </summary>
		System.Drawing.Image m_backimg = null;
	
		private System.ComponentModel.Container components = null;

		public iButton()
		{
			InitializeComponent();
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if ( components != null ) components.Dispose();

				if ( m_backimg != null ) {
					m_backimg.Dispose();
					m_backimg = null;
				}
			}

			base.Dispose( disposing );
		}

		#region Component Designer generated code
		private void InitializeComponent()
		{
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.SuspendLayout();
			// 
			// pictureBox1
			// 
			this.pictureBox1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pictureBox1.Location = new System.Drawing.Point(0, 0);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(160, 95);
			this.pictureBox1.TabIndex = 0;
			this.pictureBox1.TabStop = false;
			this.pictureBox1.MouseLeave += new System.EventHandler(this.pictureBox1_MouseLeave);
			this.pictureBox1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.pictureBox1_MouseDown);
			this.pictureBox1.MouseUp += new System.Windows.Forms.MouseEventHandler(this.pictureBox1_MouseUp);
			this.pictureBox1.MouseEnter += new System.EventHandler(this.pictureBox1_MouseEnter);
			// 
			// iButton
			// 
			this.Controls.Add(this.pictureBox1);
			this.Name = "iButton";
			this.Size = new System.Drawing.Size(160, 95);
			this.Load += new System.EventHandler(this.iButton_Load);
			this.MouseLeave += new System.EventHandler(this.iButton_MouseLeave);
			this.Paint += new System.Windows.Forms.PaintEventHandler(this.iButton_Paint);
			this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.iButton_MouseDown);
			this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.iButton_MouseUp);
			this.MouseEnter += new System.EventHandler(this.iButton_MouseEnter_1);
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Raised only for left presses while EnableControl is true, passing on the original
		/// sender.
		/// </summary>
		public event MouseEventHandler OnMouseDown;

		private void PaingImgByCutting(Graphics g , Image img )
		{
			try
			{
				// The buffer is rebuilt whenever the control's size no longer matches it.
				if (m_backimg == null)
				{
					m_backimg = new Bitmap(Width, Height);
				}
				else
				{
					if (m_backimg.Width != Width || m_backimg.Height != Height)
					{
						m_backimg.Dispose();
						m_backimg = null;
						m_backimg = new Bitmap(Width, Height);
					}
				}

				Graphics gBack = Graphics.FromImage(m_backimg);
				// The source's left 10 columns are stretched to full height; the right 10 are
				// drawn the same way at Width - 10.
				Rectangle dest = new Rectangle(0,0,10,Height);
				gBack.DrawImage(img, dest, 0, 0, 10, img.Height, GraphicsUnit.Pixel);

				dest = new Rectangle(Width - 10, 0, 10, Height);

				gBack.DrawImage(img, dest, img.Width - 10, 0, 10, img.Height, GraphicsUnit.Pixel);

				int i = 10;


				dest = new Rectangle(10, 0, Width - 20, Height);
				// Each column from 10 to Width-11 copies the source's middle column; with Width
				// 116 that is columns 10..105, 96 copies.
				for (i = 10; i < Width - 10; i++)
				{
					dest = new Rectangle(i, 0, 1, Height);
					gBack.DrawImage(img, dest, img.Width/2 , 0, 1, img.Height, GraphicsUnit.Pixel);
				}

				//Text
				System.Drawing.Brush brush = new SolidBrush(this.ForeColor);
				System.Drawing.StringFormat format = new StringFormat();
				format.Alignment = StringAlignment.Center;
				format.LineAlignment = StringAlignment.Center;
				// Title is drawn centered at (Width/2, Height/2) in ForeColor and Font.
				gBack.DrawString( m_text, this.Font, brush, Width/2, Height/2, format);

				gBack.Dispose();
				// The composed buffer is copied to the screen in one draw.
				g.DrawImage(m_backimg, 0, 0);
			}
			catch ( Exception )
			{
			}
			return;
		}

		private void iButton_Load(object sender, System.EventArgs e)
		{	
			if ( m_IsCutImage )
			{
				// Hidden so the control's own Paint output shows instead of the raw image.
				pictureBox1.Visible = false;
			}

			UpdateEnableImage();

		}

		private void UpdateEnableImage()
		{
			// The disabled image takes priority over the checked state.
			if(!m_bEnableControl)
			{
				pictureBox1.Image = imgDisable;
			}
			else
			{
				pictureBox1.Image =  m_bIsChecked ? imgChecked :  imgCommon;
			}
			this.Refresh();
		}

		[Category("사용자 정의 항목"), Description("체크 설정")]
		public bool IsChecked
		{
			get{ return m_bIsChecked; }
			set
			{
                // Sets the image without checking EnableControl, so checking a disabled button
                // shows the checked image.
                m_bIsChecked = value; 
				if ( m_bIsChecked )
					pictureBox1.Image = imgChecked;
				else
					pictureBox1.Image = imgCommon;

				this.Refresh();
			}
		}

		[Category("사용자 정의 항목"), Description("체크 설정")]
		public bool IsCutImage
		{
			get{ return m_IsCutImage; }
			set 	{	m_IsCutImage = value;	}
		}

		[Category("사용자 정의 항목"), Description("체크 설정")]
		public string Title 
		{
			get{			return m_text; 		}
			set 
			{
				m_text = value; 
				this.Refresh();
			}
		}

		[Category("사용자 정의 항목"), Description("이벤트가 없을 때 이미지")]
		public System.Drawing.Image ImageCommon
		{
			get{ return imgCommon; }
			set
			{ 
				// Null is ignored, so the common image can't be cleared once set.
				if ( value != null )
				{
					imgCommon = value;
				}
			}
		}

		[Category("사용자 정의 항목"), Description("마우스가 눌렸을 때 이미지")]
		public System.Drawing.Image ImageDown
		{
			get{ return imgDown;}
			set { imgDown = value; }
		}


		[Category("사용자 정의 항목"), Description("마우스 버튼 위에 있을 때")]
		public System.Drawing.Image ImageOver
		{
			get{ return imgOver; }
			set{ imgOver = value; }
		}

		[Category("사용자 정의 항목"), Description("버튼이 체크상태일때 이미지")]
		public System.Drawing.Image ImageChecked
		{
			get{ return imgChecked;}
			set{ imgChecked = value; }
		}

		[Category("사용자 정의 항목"), Description("사용 불가능 할 때 이미지")]
		public System.Drawing.Image ImageNA
		{
			get{ return imgDisable; }
			set{	imgDisable = value;	}
		}

		[Category("사용자 정의 항목"), Description("활성, 비활성 설정")]
		public bool EnableControl
		{
			get{	return m_bEnableControl;	}
			set
			{
				m_bEnableControl = value;
				UpdateEnableImage();
			}
		}

		private void iButton_MouseEnter(object sender, System.EventArgs e)
		{
		}

		private void pictureBox1_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			// Right clicks, or any click while disabled, change neither the image nor raise the
			// event.
			if ( e.Button == MouseButtons.Left && m_bEnableControl )
			{
				pictureBox1.Image = imgDown;
				this.Refresh();

				if ( OnMouseDown != null )
					OnMouseDown( sender, e );
			}
		}

		private void pictureBox1_MouseLeave(object sender, System.EventArgs e)
		{
			// Restores the checked or common image even when the control is disabled.
			pictureBox1.Image = m_bIsChecked ? imgChecked : imgCommon;
			this.Refresh();
		}

		private void pictureBox1_MouseEnter(object sender, System.EventArgs e)
		{
			// Shown even when disabled or checked; a null ImageOver leaves the picture box empty,
			// and the cut paint then draws nothing.
			pictureBox1.Image = imgOver;
			this.Refresh();
		}

		private void pictureBox1_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if ( e.Button == MouseButtons.Left && m_bEnableControl )
			{
				// Returns to the hover image because the pointer is still over the button.
				pictureBox1.Image = imgOver;
				this.Refresh();
			}
		}

		private void iButton_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
		{
			if ( m_IsCutImage )
			{
				// With no current image, cut mode paints nothing.
				if ( pictureBox1.Image != null )
				{
					PaingImgByCutting( e.Graphics, pictureBox1.Image );
				}
			}
		}

		private void iButton_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			// Lets presses on the control's own surface act the same as presses on the picture
			// box.
			pictureBox1_MouseDown( sender, e );
		}

		private void iButton_MouseEnter_1(object sender, System.EventArgs e)
		{
			pictureBox1_MouseEnter( sender, e );
		}

		private void iButton_MouseLeave(object sender, System.EventArgs e)
		{
			pictureBox1_MouseLeave( sender, e );
		}

		private void iButton_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			pictureBox1_MouseUp( sender, e );
		}
	}
}
