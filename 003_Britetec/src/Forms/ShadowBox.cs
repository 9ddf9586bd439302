using System.Drawing;
using System.Windows.Forms;

namespace Britetec.Forms
{
    /// <summary>
    /// A ContainerControl with edges that look flat 3D
    /// </summary>
    public class ShadowBox : ContainerControl
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ShadowBox()
            : base()
        {
            this.InitializeComponent();
            // The pen starts gray while lightColorValue stays empty, so LightEdgeColor reports
            // Color.Empty until it is set. The same holds for the black dark pen and
            // DarkEdgeColor.
            lightColor = new Pen(Color.FromArgb(145, 145, 145));
            this.SetStyle(ControlStyles.ResizeRedraw, true);
        }

        private Color darkColorValue;
                                            // Color of dark edge border
        private Pen darkColor = new Pen(Color.Black);

        private Pen lightColor;             // Light colored pen.
        private Color lightColorValue;
                                            // Light color of edge border
        public bool Inverse;                // Inverse the colortones on the edges

        private int border = 1;             // Width of shade border

        /// <summary>
        /// Gets or sets the width of the shade border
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
        /// Gets or sets the dark color of the border
        /// </summary>
        public Color DarkEdgeColor
        {
            get
            {
                return darkColorValue;
            }
            set
            {
                // Colour and pen are set together. No Invalidate is made, so the new colour shows
                // on the next paint.
                this.darkColor = new Pen(darkColorValue = value);
            }
        }
        /// <summary>
        /// Gets or sets the light color of the border
        /// </summary>
        public Color LightEdgeColor
        {
            get
            {
                return lightColorValue;
            }
            set
            {
                lightColorValue = value;
                lightColor = new Pen(value);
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
                // Children are laid out inside the border: a 100x50 box with Border 3 gives (3, 3,
                // 94, 44).
                rect.X += border;
                rect.Y += border;
                rect.Width -= (2 * border);
                rect.Height -= (2 * border);
                return rect;
            }
        }

        /// <summary>
        /// Paint event
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Whatever Border is, only a one pixel frame is drawn; Border sets how far the
            // children are inset.
            if (border > 0)
            {
                // The frame uses the base rectangle, which is the outer edge of the control, not
                // the inset one.
                Rectangle rect = base.DisplayRectangle;
                // Rectangle.Right and Bottom lie one past the last pixel, so they are pulled back
                // to keep the lines visible.
                rect.Width -= 1;
                rect.Height -= 1;
                if (Inverse)
                {
                    // Inverse swaps the pens: light on top and left, dark on bottom and right.
                    DrawBorder(e.Graphics, rect, this.lightColor, this.darkColor);
                }
                else
                {
                    DrawBorder(e.Graphics, rect, this.darkColor, this.lightColor);
                }
            }
        }

        /// <summary>
        /// Do the actual drawing of the border
        /// </summary>
        private void DrawBorder(Graphics g, Rectangle r, Pen topLeft, Pen bottomRight)
        {
            // Top left edge
            g.DrawLine(topLeft, r.Left, r.Bottom, r.Left, r.Top);
            g.DrawLine(topLeft, r.Left, r.Top, r.Right, r.Top);

            // Bottom right edge
            g.DrawLine(bottomRight, r.Left, r.Bottom, r.Right, r.Bottom);
            g.DrawLine(bottomRight, r.Right, r.Bottom, r.Right, r.Top);
        }

        private void InitializeComponent()
        {
        }
    }
}
