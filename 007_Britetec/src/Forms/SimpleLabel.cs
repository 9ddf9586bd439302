/*
 * Label that paints its text shortened by HelpFunctions.StripString to fit the width minus Offset,
 * and keeps the shortened string until the width or the text changes. When the painted text
 * differs from the full text, a tooltip shows the full text while the pointer is over the text
 * area.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Britetec.Forms
{
  public class SimpleLabel : Control
  {

    #region Fields (30) 

    /// <summary>
    /// Width in pixels kept free to the right of the text, 160 by default. Setting it does not
    /// repaint.
    /// </summary>
    private int m_offset = 160;
    private int m_prevWidth = -1;
    private readonly ToolTip m_toolTip;
    private string m_painttext;
    private string m_prevText;
    private string m_text;

    #endregion 

    #region Constructors (1) 

    public SimpleLabel()
    {
      Font = Appearance.DefaultFont;
      m_toolTip = new ToolTip();
      SetStyle(ControlStyles.ContainerControl | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }

    #endregion 

    #region Properties (2) 

    public int Offset
    {
      set
      {
        m_offset = value;
      }
    }

    /// <summary>
    /// Write-only and hides the base Text; each assignment repaints.
    /// </summary>
    public string Text
    {
      set
      {
        m_text = value;
        Invalidate();
      }
    }

    #endregion 

    #region Methods (3) 

    // Protected Methods (3) 

    protected override void OnMouseLeave(EventArgs e)
    {
      base.OnMouseLeave(e);
      m_toolTip.SetToolTip(this, "");
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
      base.OnMouseMove(e);
      // Shows the tooltip only when the text was shortened and the pointer is left of Width minus
      // Offset.
      if (e.X < (Width - m_offset) && m_text != m_painttext)
      {
        m_toolTip.SetToolTip(this, m_text);
      }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);
      // Text is drawn only when the label is wider than 180 pixels, unless Offset is 0. Example:
      // Width 300 and Offset 160 leave 140 pixels.
      if (m_text != null && (Width > 180 || m_offset == 0))
      {
        int textWidth = Width - m_offset;

        // StripString runs again only when the width or the text has changed, or when nothing is
        // cached yet.
        if (m_prevWidth != Width || m_painttext == null || m_prevText != m_text)
        {
          m_prevText = m_text;
          m_prevWidth = Width;
          m_painttext = HelpFunctions.StripString(m_text, textWidth, Font, e.Graphics);

        }
        e.Graphics.DrawString(m_painttext, Font, new SolidBrush(ForeColor), new RectangleF(6f, 4f, textWidth, Font.Height + 1));
      }
    }

    #endregion 
  }
}
