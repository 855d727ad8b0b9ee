/*
 * Paints a tab-style panel entirely in OnPaint, and every property setter stores its value and
 * calls Invalidate. Each paint fills the body, then fills the title bar in the border colour and
 * draws the icon and title. It then wraps the body text and draws the side and bottom border lines
 * last, so they sit over the fills.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace F2FPanelFX
{
	/// <summary>A panel drawn as a tab page: a title bar with icon and title, a border, and a filled body with optional text.</summary>
	public class TabPanelFX : Panel
	{
		private string m_szTitle = "";
		private string m_szBody = "";
		private Bitmap m_Icon;
		private int m_iTitleBarHeight = 20;
		private int m_iBorderWidth = 1;
		private int m_iBodyBorderWidth = 16;
		private bool m_bShowBottomBorder = true;
		private Color m_BorderColor = Color.FromArgb(0, 122, 204);
		private Color m_FillColor = Color.White;
		private byte m_BorderAlpha = 255;
		private byte m_FillAlpha = 255;

		public TabPanelFX()
		{
			// User painting with double buffering avoids flicker. ResizeRedraw repaints on every
			// resize, because every rectangle is taken from Width and Height.
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
		}

		public string Title { get { return m_szTitle; } set { m_szTitle = value; Invalidate(); } }
		public string Body { get { return m_szBody; } set { m_szBody = value; Invalidate(); } }
		public Bitmap Icon { get { return m_Icon; } set { m_Icon = value; Invalidate(); } }
		public int TitleBarHeight { get { return m_iTitleBarHeight; } set { m_iTitleBarHeight = value; Invalidate(); } }
		public int BorderWidth { get { return m_iBorderWidth; } set { m_iBorderWidth = value; Invalidate(); } }
		public int BodyBorderWidth { get { return m_iBodyBorderWidth; } set { m_iBodyBorderWidth = value; Invalidate(); } }
		public bool ShowBottomBorder { get { return m_bShowBottomBorder; } set { m_bShowBottomBorder = value; Invalidate(); } }
		public Color BorderColor { get { return m_BorderColor; } set { m_BorderColor = value; Invalidate(); } }
		public Color FillColor { get { return m_FillColor; } set { m_FillColor = value; Invalidate(); } }
		public byte BorderAlpha { get { return m_BorderAlpha; } set { m_BorderAlpha = value; Invalidate(); } }
		public byte FillAlpha { get { return m_FillAlpha; } set { m_FillAlpha = value; Invalidate(); } }

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			Graphics g = e.Graphics;
			// The alpha setting scales the colour's own alpha: BorderAlpha 128 on an opaque colour
			// gives 128, and on a colour of alpha 128 it gives 128*128/255 = 64. The title bar is
			// filled with this same colour.
			Color border = Color.FromArgb(m_BorderAlpha * m_BorderColor.A / 255, m_BorderColor);
			Rectangle titleBar = new Rectangle(0, 0, Width, m_iTitleBarHeight);
			Rectangle body = new Rectangle(0, m_iTitleBarHeight, Width, Height - m_iTitleBarHeight);

			using (Brush fill = new SolidBrush(Color.FromArgb(m_FillAlpha * m_FillColor.A / 255, m_FillColor)))
			{
				g.FillRectangle(fill, body);
			}
			using (Brush titleFill = new SolidBrush(border))
			{
				g.FillRectangle(titleFill, titleBar);
			}

			int x = 4;
			if (m_Icon != null)
			{
				// The icon is square, with 2 pixels free above and below: a 20-pixel bar gives a
				// 16-pixel icon and puts the title at x = 24. Max stops the size going negative on
				// a very low bar.
				int size = Math.Max(0, m_iTitleBarHeight - 4);
				g.DrawImage(m_Icon, x, 2, size, size);
				x += size + 4;
			}
			TextRenderer.DrawText(g, m_szTitle, Font, new Rectangle(x, 0, Width - x, m_iTitleBarHeight), Color.White, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

			if (m_szBody.Length > 0)
			{
				// The body text is inset by BodyBorderWidth on every side, 16 pixels by default.
				Rectangle text = Rectangle.Inflate(body, -m_iBodyBorderWidth, -m_iBodyBorderWidth);
				TextRenderer.DrawText(g, m_szBody, Font, text, ForeColor, TextFormatFlags.WordBreak);
			}

			if (m_iBorderWidth > 0)
			{
				using (Pen pen = new Pen(border, m_iBorderWidth))
				{
					// A pen's stroke is centred on its line, so placing lines half the width in
					// keeps the whole stroke inside the control, e.g. at 0.5 and Width - 0.5 for
					// width 1. There is no top line because the title bar covers that edge.
					float half = m_iBorderWidth / 2f;
					float bottom = Height - half;
					g.DrawLine(pen, half, 0, half, bottom);
					g.DrawLine(pen, Width - half, 0, Width - half, bottom);
					if (m_bShowBottomBorder)
					{
						g.DrawLine(pen, 0, bottom, Width, bottom);
					}
				}
			}
		}
	}
}
