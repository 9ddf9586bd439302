/*
 * Container with a one-pixel two-tone frame around its outer edge: dark on the top and left, light
 * on the bottom and right, swapped when Inverse is set. Through DisplayRectangle, Border moves the
 * child layout area in from every side by that many pixels. A Border above zero turns the frame
 * on, but the frame itself stays one pixel wide.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Britetec.Forms
{
  public class ShadowBox : ContainerControl
  {

    #region Fields (5) 

    private int border = 1;
    /// <summary>
    /// Initial edge pens are black here and a mid grey set in the constructor; the colour
    /// properties replace them.
    /// </summary>
    private Pen darkColor = new Pen(Color.Black);
    private Color darkColorValue;
    public bool Inverse;
    private Pen lightColor;
    private Color lightColorValue;

    #endregion 

    #region Constructors (1) 

    public ShadowBox()
    {
      InitializeComponent();

      this.lightColor = new Pen(Color.FromArgb(145, 145, 145));

      // Repaint on every resize so the frame follows the edges.
      this.SetStyle(ControlStyles.ResizeRedraw, true);
    }

    #endregion 

    #region Properties (4) 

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

    public Color DarkEdgeColor
    {
      get
      {
        return this.darkColorValue;
      }
      set
      {
        // Stores the colour and builds a new pen in one expression. There is no Invalidate, so the
        // new colour appears at the next repaint.
        this.darkColor = new Pen(this.darkColorValue = value);
      }
    }

    public override Rectangle DisplayRectangle
    {
      get
      {
        Rectangle displayRectangle = base.DisplayRectangle;
        displayRectangle.X += this.border;
        displayRectangle.Y += this.border;
        // Example: a 100x50 box with Border 3 gives children the area (3, 3, 94, 44).
        displayRectangle.Width -= 2 * this.border;
        displayRectangle.Height -= 2 * this.border;

        return displayRectangle;
      }
    }

    public Color LightEdgeColor
    {
      get
      {
        return this.lightColorValue;
      }
      set
      {
        this.lightColorValue = value;
        this.lightColor = new Pen(value);
      }
    }

    #endregion 

    #region Methods (5) 

    // Protected Methods (1) 

    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);

      if (this.border > 0)
      {
        // The unshrunk area is used so the frame runs along the outer edge. Width and height drop
        // by one because lines drawn at Right and Bottom would land one pixel past the last
        // visible column and row.
        Rectangle borderRectangle = base.DisplayRectangle;
        borderRectangle.Width -= 1;
        borderRectangle.Height -= 1;

        if (this.Inverse)
        {
          DrawBorder(e.Graphics, borderRectangle, this.lightColor, this.darkColor);
        }
        else
        {
          DrawBorder(e.Graphics, borderRectangle, this.darkColor, this.lightColor);
        }
      }
    }

    // Private Methods (2) 

    private void DrawBorder(Graphics g, Rectangle r, Pen topLeft, Pen bottomRight)
    {
      // The left and top lines take the first pen; the bottom and right lines take the second.
      g.DrawLine(topLeft, r.Left, r.Bottom, r.Left, r.Top);
      g.DrawLine(topLeft, r.Left, r.Top, r.Right, r.Top);
      g.DrawLine(bottomRight, r.Left, r.Bottom, r.Right, r.Bottom);
      g.DrawLine(bottomRight, r.Right, r.Bottom, r.Right, r.Top);
    }

    private void InitializeComponent()
    {
    }



    #endregion 
  }

}
