/*
 * Paints a horizontal bar as three image layers over the control's BackColor: the background
 * across the whole client area, the foreground across a width proportional to Value within
 * Minimum..Maximum, then the overlay across the whole area, and finally a black border if
 * BorderStyle is FixedSingle. All three layers go through DrawPicture, which draws each picture's
 * end caps at their own width and fills the rest of the width between them. The four properties
 * call Invalidate when set, so the bar repaints. The public picture and layout fields do not
 * invalidate, so a change to them shows only at the next repaint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObnoTro
{
    /// <summary>
    /// A progress bar drawn from pictures: the background over the whole bar, the foreground over
    /// the filled part and the overlay on top. Each picture keeps its leading and trailing columns
    /// as they are and stretches or tiles its middle to the width it covers.
    /// </summary>
    public class ProgressBar : Control
    {
        /// <summary>
        /// Any value other than Stretch reaches the tiling loop in DrawPicture.
        /// </summary>
        public enum DrawMethod
        {
            Stretch,
            Tile,
        };

        public enum MarqueeStyle
        {
            TileWrap,
        };

        public enum BarType
        {
            Progress,
        };

        private int m_min = 0;
        private int m_max = 100;
        private int m_value = 0;
        private BorderStyle m_border = BorderStyle.None;

        public DrawMethod BackgroundDrawMethod = DrawMethod.Stretch;
        public int BackgroundLeadingSize = 0;
        public int BackgroundTrailingSize = 0;
        public Image BackgroundPicture = null;

        public DrawMethod ForegroundDrawMethod = DrawMethod.Stretch;
        public int ForegroundLeadingSize = 0;
        public int ForegroundTrailingSize = 0;
        public Image ForegroundPicture = null;

        public DrawMethod OverlayDrawMethod = DrawMethod.Stretch;
        public int OverlayLeadingSize = 0;
        public int OverlayTrailingSize = 0;
        public Image OverlayPicture = null;

        public MarqueeStyle Marquee = MarqueeStyle.TileWrap;
        public int MarqueeWidth = 1;
        public BarType Type = BarType.Progress;

        public ProgressBar()
        {
            // UserPaint hands all painting to OnPaint, and double buffering keeps the layered
            // draws from flickering. ResizeRedraw repaints the whole control on resize, which is
            // needed because the fill width and every stretched middle depend on the client width.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        }

        public int Minimum
        {
            get { return m_min; }
            set { m_min = value; Invalidate(); }
        }

        public int Maximum
        {
            get { return m_max; }
            set { m_max = value; Invalidate(); }
        }

        public int Value
        {
            get { return m_value; }
            // Value is not clamped. Below Minimum, the fill width is negative and DrawPicture
            // skips it. Above Maximum, the fill is wider than the control and is clipped at its
            // edge.
            set { m_value = value; Invalidate(); }
        }

        public BorderStyle BorderStyle
        {
            get { return m_border; }
            set { m_border = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Rectangle rc = ClientRectangle;
            e.Graphics.Clear(BackColor);
            DrawPicture(e.Graphics, BackgroundPicture, rc, BackgroundDrawMethod, BackgroundLeadingSize, BackgroundTrailingSize);

            // When Maximum equals Minimum or is below it, no foreground is drawn, which also
            // avoids dividing by zero.
            if (m_max > m_min)
            {
                // The multiplication is done in long so that a wide control times a large range
                // cannot overflow. For example, width 200 with range 0..100 and Value 30 gives
                // 200*30/100 = 60 pixels.
                Rectangle fill = new Rectangle(rc.X, rc.Y, (int)((long)rc.Width * (m_value - m_min) / (m_max - m_min)), rc.Height);
                DrawPicture(e.Graphics, ForegroundPicture, fill, ForegroundDrawMethod, ForegroundLeadingSize, ForegroundTrailingSize);
            }

            // The overlay is drawn last over the full width, so it covers both the background and
            // the filled part.
            DrawPicture(e.Graphics, OverlayPicture, rc, OverlayDrawMethod, OverlayLeadingSize, OverlayTrailingSize);

            // Only FixedSingle draws a border; every other style draws none.
            if (m_border == BorderStyle.FixedSingle)
                ControlPaint.DrawBorder(e.Graphics, rc, Color.Black, ButtonBorderStyle.Solid);
        }

        /// <summary>
        /// Every piece uses the image's full height scaled to rc.Height. Only the horizontal
        /// direction keeps caps at their own width.
        /// </summary>
        private static void DrawPicture(Graphics g, Image img, Rectangle rc, DrawMethod method, int leading, int trailing)
        {
            if (img == null || rc.Width <= 0 || rc.Height <= 0) return;

            // The caps are clamped so they never overlap or exceed the image or the target. For
            // example, with a target 10 wide, an image 30 wide and both caps 8, leading stays 8
            // and trailing becomes min(8, 2, 22) = 2.
            leading = Math.Min(leading, Math.Min(rc.Width, img.Width));
            trailing = Math.Min(trailing, Math.Min(rc.Width - leading, img.Width - leading));

            if (leading > 0)
                g.DrawImage(img, new Rectangle(rc.X, rc.Y, leading, rc.Height), 0, 0, leading, img.Height, GraphicsUnit.Pixel);
            if (trailing > 0)
                g.DrawImage(img, new Rectangle(rc.Right - trailing, rc.Y, trailing, rc.Height), img.Width - trailing, 0, trailing, img.Height, GraphicsUnit.Pixel);

            int srcWidth = img.Width - leading - trailing;
            Rectangle mid = new Rectangle(rc.X + leading, rc.Y, rc.Width - leading - trailing, rc.Height);
            // When the caps use up the whole image or the whole target, there is no middle to
            // draw.
            if (srcWidth <= 0 || mid.Width <= 0) return;

            if (method == DrawMethod.Stretch)
            {
                g.DrawImage(img, mid, leading, 0, srcWidth, img.Height, GraphicsUnit.Pixel);
                return;
            }

            // Each tile copies srcWidth source columns starting at column leading, and the last
            // tile is cut short. For example, a middle 50 wide with srcWidth 20 gets tiles 20, 20
            // and 10 wide, and the last one shows the first 10 middle columns.
            for (int x = mid.X; x < mid.Right; x += srcWidth)
            {
                int w = Math.Min(srcWidth, mid.Right - x);
                g.DrawImage(img, new Rectangle(x, mid.Y, w, mid.Height), leading, 0, w, img.Height, GraphicsUnit.Pixel);
            }
        }
    }
}
