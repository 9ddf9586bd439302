using System.Drawing;
using System.Windows.Forms;

namespace Britetec.Forms
{
    /// <summary>
    /// Simple implementation of a label that supports drawing left aligned text
    /// and give a tooltip with the text, ifthe text is cut off
    /// </summary>
    public class SimpleLabel : Control
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public SimpleLabel()
        {
            this.Font = Appearance.DefaultFont;
            m_toolTip = new ToolTip();
            SetStyle(ControlStyles.ContainerControl |
                     ControlStyles.UserPaint |
                     ControlStyles.ResizeRedraw,
                     true);
        }

        // Local variables
        private readonly ToolTip m_toolTip;
        private string m_painttext;         // The text being painted
        private string m_prevText;          // Previous painted text
        private string m_text;              // The text to paint
        /// <summary>
        /// Pixels kept free at the right; the text area is Width minus this value.
        /// </summary>
        private int m_offset = 160;         // Space for painting other text e.g. Import progress bar
        private int m_prevWidth = -1;       // Last width of painting

        /// <summary>
        /// Sets offset for painting relative of size of control
        /// </summary>
        public int Offset
        {
            set
            {
                m_offset = value;
            }
        }

        /// <summary>
        /// Sets Text that can be painted, remember cut off text is supported
        /// </summary>
        public string Text
        {
            set
            {
                m_text = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Triggered when mouse leaves
        /// </summary>
        /// <param name="e"></param>
        protected override void OnMouseLeave(System.EventArgs e)
        {
            base.OnMouseLeave(e);

            // clear tooltip upon mouseleave
            m_toolTip.SetToolTip(this, string.Empty);
        }

        /// <summary>
        /// Triggered when mouse moves
        /// </summary>
        /// <param name="e"></param>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            // only create tooltip if mousepos is above text and there
            // is too little room for it when painting (+ add some padding)
            if (e.X < this.Width - m_offset && m_text != m_painttext)
            {
                m_toolTip.SetToolTip(this, m_text);
            }
        }

        /// <summary>
        /// Repaint the control
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // Only try to paint of there actually is some text to paint
            if (m_text != null)
            {
                // With a nonzero offset nothing is drawn at 180 pixels or less. At the default
                // offset of 160, a width of 181 leaves 21 pixels for text.
                if (Width > 180 || m_offset == 0)
                {
                    // Optimize for only cutting off text when needed
                    // (only after width change or text clearly has)
                    // Remember to reset previous text if missing when
                    // calling Invalidate()
                    if (m_prevWidth != Width || m_painttext == null || m_prevText != m_text)
                    {
                        m_prevText = m_text;
                        m_prevWidth = Width;
                        // The result is cached and compared with m_text in OnMouseMove to decide
                        // whether to show the tooltip.
                        m_painttext = HelpFunctions.StripString(m_text, Width - m_offset, Font, e.Graphics);
                    }

                    // The box is one pixel taller than the font, so only one line fits.
                    e.Graphics.DrawString(m_painttext, Font, new SolidBrush(ForeColor),
                                          new RectangleF(6, 4, Width - m_offset, Font.Height+1));
                }
            }
        }
    }
}
