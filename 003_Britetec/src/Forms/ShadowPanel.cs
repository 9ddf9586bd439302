using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Reflection;
using System.IO;

namespace Britetec.Forms
{
	/// <summary>
	/// A ContainerControl with edges that look flat 3D
	/// </summary>
	public class ShadowPanel : ContainerControl
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public ShadowPanel() : base()
		{
			InitializeComponent();					
			SetStyle(ControlStyles.ResizeRedraw, true);

			// OnPaint draws all five images by these indices; a missing resource is left out.
			shadow = new Image[5];
			shadow[0] = LoadImage("shadow_top_right.png");
			shadow[1] = LoadImage("shadow_right.png");
			shadow[2] = LoadImage("shadow_bottom_right.png");
			shadow[3] = LoadImage("shadow_bottom.png");
			shadow[4] = LoadImage("shadow_bottom_left.png");
		}

		private Color darkColor = Color.Black;	// Color of dark edge border
		private Color lightColor = Color.FromArgb(145, 145, 145);
												// Light color of edge border
		private int border = 1;					// Width of shade border
		private int shadowHeight = 8;			// Height of shadow
		private int shadowWidth = 6;			// Width of shadow
		
		/// <summary>
		/// Gets or sets the width of the shade border. Use -1 to remove the border
		/// </summary>
		public int Border
		{
			get 
			{
				return border; 
			} 
			set
			{
				border = value;
				Invalidate();
			}
		}
		
		/// <summary>
		/// DisplayRectangle
		/// </summary>
		public override Rectangle DisplayRectangle
		{
			get
			{                
                Rectangle rect = base.DisplayRectangle;
				rect.X += border;
				rect.Y += border + topExtraBorder;
				// Content excludes the border on both sides, the shadow on the right and bottom,
				// and the extra top space. A 200x100 panel with no scrolling, Border 1 and
				// TopExtraBorder 10 gives (1, 11, 192, 80).
				rect.Width -= (2*border + shadowWidth);
				rect.Height -= (2*border + topExtraBorder + shadowHeight);
				return rect;
			}
		}
		
		private int topExtraBorder = 0 ;
		/// <summary>
		/// Gets or sets the extra border space at the top
		/// </summary>
		public int TopExtraBorder
		{
			get 
			{
				return topExtraBorder; 
			} 
			set
			{
				topExtraBorder = value;
				Invalidate();
			}
		}
		
		/// <summary>
		/// Paint event
		/// </summary>
		/// <param name="e"></param>
		protected override void OnPaint (PaintEventArgs e)
		{
			base.OnPaint (e);

			Graphics g = e.Graphics;
			
			// Above zero, two nested frames are drawn; at zero, one; below zero, for example -1,
			// none. The shadow is drawn in all cases.
			if (border > 0)
			{
				Rectangle rect = this.DisplayRectangle;
				Rectangle rectBorder = rect;

				// The inner frame sits one pixel outside the content area, dark on top and left,
				// light on bottom and right; the outer frame uses the opposite pens.
				rect.Offset(-1, -1);
				rect.Width += 1;
				rect.Height += 1;

				// The outer frame is grown by the border and reaches up over the extra top space.
				rectBorder.Inflate(border, border);
				rectBorder.Y -= topExtraBorder;
				rectBorder.Height += topExtraBorder;
				// Rectangle.Right and Bottom are exclusive, so one is taken off to stay inside.
				rectBorder.Width -= 1;
				rectBorder.Height -= 1;

				DrawBorder(g, rectBorder, this.lightColor, this.darkColor);
				DrawBorder(g, rect, this.darkColor, this.lightColor);
			}
			else if (border == 0)
			{
				Rectangle rect = this.DisplayRectangle;
				rect.Width -= 1;
				rect.Height -= 1;
				DrawBorder(g, rect, this.lightColor, this.darkColor);
			}

            // The shadow takes the last shadowWidth columns and shadowHeight rows of the client
            // area, the space DisplayRectangle leaves out. The strips are drawn before the corners
            // so the corner images paint over the strip ends.
            int right = this.ClientRectangle.Right - shadowWidth;
            int bottom = this.ClientRectangle.Bottom - shadowHeight;

            // Right sidewall
            StrechImageVertically(   g,  shadow[1],  right,  0                 ,  ClientRectangle.Height  );

            
            // Bottom shadow
			StrechImageHorizontally( g,  shadow[3],  0    ,  bottom            ,  ClientRectangle.Width   );

            // Top right corner
            DrawImage(               g,  shadow[0],  right,  0);

            // Bottom right corner
            DrawImage(               g,  shadow[2],  right,  bottom);

            // Bottom left corner
            DrawImage(               g,  shadow[4],  0    ,  bottom);
		}

		private void DrawBorder(Graphics g, Rectangle r, Color topLeft, Color bottomRight)
		{
			Pen p1 = new System.Drawing.Pen(topLeft);
			Pen p2 = new System.Drawing.Pen(bottomRight);

			// Top left edge
			g.DrawLine(p1, r.Left, r.Bottom, r.Left, r.Top);
			g.DrawLine(p1, r.Left, r.Top, r.Right, r.Top);
			
			// Bottom right edge
			g.DrawLine(p2, r.Left, r.Bottom, r.Right, r.Bottom);
			g.DrawLine(p2, r.Right, r.Bottom, r.Right, r.Top);
		}

        private void DrawImage(Graphics g, Image i, int x, int y)
        {
            if (i == null) return;
            g.DrawImage(i, x, y, i.Width, i.Height);
        }

		private void InitializeComponent()
		{
			
		}

		private Image [] shadow; 
		private Image LoadImage(string name)
		{
			Assembly myAssembly = typeof(Appearance).Assembly;
				
			// Resources are read from the assembly holding Appearance under this fixed name
			// prefix; a missing name returns null.
			Stream myStream = myAssembly.GetManifestResourceStream("Britetec.VidosLite.Bitmaps." + name);
				
			if (myStream == null)
				return null;
			
			// The stream is left open, because GDI+ needs the source stream of an image from
			// FromStream for as long as the image is used.
			Image image = Image.FromStream(myStream);

			return image;
		}
		private void StrechImageHorizontally(Graphics g, Image i, int x, int y, int width)
		{
			if (i == null) return;
			ImageAttributes ia = new ImageAttributes();
			ia.SetWrapMode(WrapMode.Tile);

			// The whole image is scaled to the requested length; Tile wrap mode keeps its edges
			// from fading.
			g.DrawImage(i, new Rectangle(x, y, width, i.Height), 0, 0, i.Width, i.Height, GraphicsUnit.Pixel, ia);
			ia .Dispose();
		}

		private void StrechImageVertically(Graphics g, Image i, int x, int y, int height)
		{
			if (i == null) return;
			ImageAttributes ia = new ImageAttributes();
			ia.SetWrapMode(WrapMode.Tile);

			g.DrawImage(i, new Rectangle(x, y, i.Width, height), 0, 0, i.Width, i.Height, GraphicsUnit.Pixel, ia);
			ia.Dispose();
		}
	}
}
