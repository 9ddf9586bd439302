/*
 * Container with an engraved frame and a drop shadow along its right and bottom edges, drawn from
 * five images loaded from the assembly's embedded resources. DisplayRectangle keeps children
 * inside the border, the extra top band and the fixed shadow strips. OnPaint draws the frame
 * around that area, stretches the right and bottom shadow edges over the full client size, and
 * then puts the three corner images over their ends. Any image that failed to load is skipped.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Reflection;
using System.Windows.Forms;

namespace Britetec.Forms
{
  public class ShadowPanel : ContainerControl
  {

    #region Fields (8) 

    private readonly Color darkColor = Color.Black;
    private readonly Color lightColor = Color.FromArgb(145, 145, 145);
    /// <summary>
    /// Indices: 0 top-right, 1 right edge, 2 bottom-right, 3 bottom edge, 4 bottom-left.
    /// </summary>
    private readonly Image[] shadow;
    private int topExtraBorder;
    private int border = 1;
    /// <summary>
    /// Fixed space reserved for the shadow at the bottom (height) and the right (width). The images
    /// are placed from these values, not from their own sizes.
    /// </summary>
    private int shadowHeight = 8;
    private int shadowWidth = 6;


    #endregion 

    #region Constructors (1) 

    public ShadowPanel()
    {
      InitializeComponent();
      this.SetStyle(ControlStyles.ResizeRedraw, true);
      shadow = new Image[5];
      shadow[0] = LoadImage("shadow_top_right.png");
      shadow[1] = LoadImage("shadow_right.png");
      shadow[2] = LoadImage("shadow_bottom_right.png");
      shadow[3] = LoadImage("shadow_bottom.png");
      shadow[4] = LoadImage("shadow_bottom_left.png");
    }
    #endregion 

    #region Properties (3) 

    public int Border
    {
      get
      {
        return this.border;
      }
      set
      {
        this.border = value;
        this.Invalidate();
      }
    }

    public override Rectangle DisplayRectangle
    {
      get
      {
        Rectangle displayRectangle = base.DisplayRectangle;
        displayRectangle.X += this.border;
        // Example: client 200x100, Border 1 and TopExtraBorder 10 give (1, 11, 192, 80).
        displayRectangle.Y += this.border + topExtraBorder;
        displayRectangle.Width -= 2 * this.border + shadowWidth;
        displayRectangle.Height -= 2 * this.border + topExtraBorder + shadowHeight;

        return displayRectangle;
      }
    }

    public int TopExtraBorder
    {
      get
      {
        return this.topExtraBorder;
      }
      set
      {
        this.topExtraBorder = value;
        this.Invalidate();
      }
    }

    #endregion 

    #region Methods (7) 

    // Protected Methods (1) 

    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);
      Graphics g = e.Graphics;

      if (this.border > 0)
      {
        Rectangle engrave = DisplayRectangle;
        Rectangle highlight = engrave;
        // Engrave sits one pixel outside the content on the top and left, so (1,11,192,80) becomes
        // (0,10,193,81). Highlight grows by Border, extends up over the top band and loses one
        // pixel for the line end point, giving (0,0,193,91). Engrave is drawn second, so its
        // colours win where the lines overlap.
        engrave.Offset(-1, -1);
        engrave.Width += 1;
        engrave.Height += 1;
        highlight.Inflate(this.border, this.border);

        highlight.Y -= topExtraBorder;
        highlight.Height += topExtraBorder;

        highlight.Width -= 1;
        highlight.Height -= 1;
        DrawBorder(g, highlight, this.lightColor, this.darkColor);
        DrawBorder(g, engrave, this.darkColor, this.lightColor);
      }
      else if (this.border == 0)
      {
        // Border 0 draws a single light/dark frame right on the content edge; a negative Border
        // draws no frame.
        Rectangle borderRectangle = DisplayRectangle;
        borderRectangle.Width -= 1;
        borderRectangle.Height -= 1;
        DrawBorder(g, borderRectangle, this.lightColor, this.darkColor);
      }

      // The shadow strips start this far from the right and bottom edges: a 200x100 client gives x
      // 194 and y 92.
      int viRight = this.ClientRectangle.Right - this.shadowWidth;
      int viBottom = this.ClientRectangle.Bottom - this.shadowHeight;

      StrechImageVertically(g, shadow[1], viRight, 0, this.ClientRectangle.Height);
      StrechImageHorizontally(g, shadow[3], 0, viBottom, this.ClientRectangle.Width);

      // Corners are drawn after the edges so they cover the ends of the edge strips.
      DrawImage(g, shadow[0], viRight, 0);
      DrawImage(g, shadow[2], viRight, viBottom);
      DrawImage(g, shadow[4], 0, viBottom);


    }

    // Private Methods (6) 

    private void DrawBorder(Graphics g, Rectangle r, Color topLeft, Color bottomRight)
    {
      // New pens are created on each call.
      Pen topLeftPen = new Pen(topLeft);
      Pen bottomRightPen = new Pen(bottomRight);
      g.DrawLine(topLeftPen, r.Left, r.Bottom, r.Left, r.Top);
      g.DrawLine(topLeftPen, r.Left, r.Top, r.Right, r.Top);
      g.DrawLine(bottomRightPen, r.Left, r.Bottom, r.Right, r.Bottom);
      g.DrawLine(bottomRightPen, r.Right, r.Bottom, r.Right, r.Top);
    }


    private void DrawImage(Graphics g, Image i, int x, int y)
    {
      if (i == null) return;
      g.DrawImage(i, x, y, i.Width, i.Height);
    }


    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
    }

    private Image LoadImage(string name)
    {
      Assembly a = typeof(Appearance).Assembly;
      // The stream is left open because Image.FromStream needs it for the image's lifetime. A
      // missing resource gives null, which the draw helpers skip.
      System.IO.Stream s = a.GetManifestResourceStream("Britetec.VidosLite.Viewer.Appearance.Bitmaps." + name);
      if (s == null)
      {
        return null;
      }
      Image img = Image.FromStream(s);
      return img;
    }


    private void StrechImageHorizontally(Graphics g, Image i, int x, int y, int width)
    {
      if (i == null) return;
      ImageAttributes attrib = new System.Drawing.Imaging.ImageAttributes();
      attrib.SetWrapMode(System.Drawing.Drawing2D.WrapMode.Tile);
      // Draws the whole image into a strip of the given width at the image's own height, then
      // disposes the attributes object.
      g.DrawImage(i, new Rectangle(x, y, width, i.Height), 0, 0, i.Width, i.Height, GraphicsUnit.Pixel, attrib);
      attrib.Dispose();
    }

    private void StrechImageVertically(Graphics g, Image i, int x, int y, int height)
    {
      if (i == null) return;
      ImageAttributes attrib = new System.Drawing.Imaging.ImageAttributes();
      attrib.SetWrapMode(System.Drawing.Drawing2D.WrapMode.Tile);
      g.DrawImage(i, new Rectangle(x, y, i.Width, height), 0, 0, i.Width, i.Height, GraphicsUnit.Pixel, attrib);
      attrib.Dispose();
    }

    #endregion 

  }

}
