/*
 * Draws a borderless overlay window that shows, for each camera index, a scaled crop of that
 * camera's image with bounding boxes, text labels, camera name and timestamp on top. The caller
 * fills the per-camera dictionaries, all keyed by the same camera index, and then triggers a
 * repaint. The Paint handler walks the keys of SourceRectangles and looks up that index in each of
 * the other maps. Pens and brushes for each bounding-box type are created on first use and cached
 * for later paints. Any exception during painting is swallowed, so one bad entry ends the current
 * frame without taking the window down.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

namespace Britetec.VidosLite.Viewer
{

  public class FullOverlayForm : System.Windows.Forms.Form
  {

    #region Constructor

    public FullOverlayForm()
    {
      // Sets up the form as borderless, double-buffered and hidden from the taskbar, and hooks the
      // Paint handler, before any drawing resources exist.
      InitializeComponent();

      // The label fonts are ordered from largest to smallest. The fitting loop in the Paint
      // handler relies on this order to pick the biggest font whose text is narrower than the box.
      if (s_boundingBoxInfoFonts == null)
      {
        s_boundingBoxInfoFonts = new List<Font>();
        s_boundingBoxInfoFonts.Add(new Font("Arial", 16.0f, FontStyle.Regular, GraphicsUnit.Pixel, 0));
        s_boundingBoxInfoFonts.Add(new Font("Arial", 12.0f, FontStyle.Regular, GraphicsUnit.Pixel, 0));
        s_boundingBoxInfoFonts.Add(new Font("Arial", 8.0f, FontStyle.Regular, GraphicsUnit.Pixel, 0));
        s_boundingBoxInfoFonts.Add(new Font("Arial", 4.0f, FontStyle.Regular, GraphicsUnit.Pixel, 0));
      }
      if (s_cameraNameFont == null)
        s_cameraNameFont = new Font("Arial", 12.0f, FontStyle.Regular, GraphicsUnit.Pixel, 0);
      if (s_timeStampFont == null)
        s_timeStampFont = new Font("Arial", 12.0f, FontStyle.Regular, GraphicsUnit.Pixel, 0);
      if (s_whitePen == null)
        s_whitePen = new Pen(Color.White, 2);
      if (s_whiteBrush == null)
        s_whiteBrush = new SolidBrush(Color.White);
      if (s_blackBrush == null)
        s_blackBrush = new SolidBrush(Color.Black);

      // All inputs start out null, so the form paints only a cleared background until the caller
      // assigns SourceRectangles and the maps that go with it.
      SourceRectangles = null;
      DestinationRectangles = null;
      MaxDestinationRectangles = null;
      SourceImages = null;
      TimeStamps = null;
      CameraNames = null;
      BoundingBoxes = null;
      BoundingBoxInfos = null;
      ActiveResultIds = null;
      ResultsPresentationModes = null;
    }

    protected override CreateParams CreateParams
    {
      get
      {
        CreateParams res = base.CreateParams;
        // The tool-window extended style keeps the overlay out of the Alt+Tab window list.
        res.ExStyle |= 0x80; //WS_EX_TOOLWINDOW
        return res;
      }
    }

    #endregion

    #region Public Members

    public System.Collections.Generic.Dictionary<int, System.Drawing.Rectangle> SourceRectangles { get; set; }
    public System.Collections.Generic.Dictionary<int, System.Drawing.Rectangle> DestinationRectangles { get; set; }
    public System.Collections.Generic.Dictionary<int, System.Drawing.Rectangle> MaxDestinationRectangles { get; set; }
    public System.Collections.Generic.Dictionary<int, System.Drawing.Bitmap> SourceImages { get; set; }
    public System.Collections.Generic.Dictionary<int, System.DateTime> TimeStamps { get; set; }
    public System.Collections.Generic.Dictionary<int, String> CameraNames { get; set; }
    public System.Collections.Generic.Dictionary<int, System.Collections.Generic.SortedDictionary<BoundingBoxTypeEnum, System.Collections.Generic.Dictionary<ulong, System.Drawing.Rectangle>>> BoundingBoxes { get; set; }
    public System.Collections.Generic.Dictionary<int, System.Collections.Generic.SortedDictionary<BoundingBoxTypeEnum, System.Collections.Generic.Dictionary<ulong, string>>> BoundingBoxInfos { get; set; }
    public System.Collections.Generic.Dictionary<int, ulong> ActiveResultIds { get; set; }
    public System.Collections.Generic.Dictionary<int, ResultsPresentationModeEnum> ResultsPresentationModes { get; set; }

    /// <summary>
    /// Whether the paint handler draws anything. Where TransparencyKey is not honoured (Mono on
    /// X11) the form would otherwise cover the wall, so it is shown only then.
    /// </summary>
    public bool HasContent
    {
      // Checks only SourceRectangles, because the Paint handler draws nothing unless that map has
      // at least one camera key.
      get { return SourceRectangles != null && SourceRectangles.Count > 0; }
    }

    #endregion

    #region Events

    private void FullOverlayForm_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
    {
      try
      {
        // Clears the whole client area while the clip is still unrestricted, so overlays from the
        // previous frame do not remain outside the current tiles.
        e.Graphics.Clear(this.BackColor);

        if (SourceRectangles != null)
        {
          Region originalClip = e.Graphics.Clip;

          // Every key here must also exist in DestinationRectangles and MaxDestinationRectangles.
          // A missing key throws, and the catch below then abandons the rest of the frame.
          foreach (int cameraIndex in SourceRectangles.Keys)
          {
            // A camera with no entry in ResultsPresentationModes, or a null map, is drawn as
            // OverviewWithOverlay.
            ResultsPresentationModeEnum mode = ResultsPresentationModeEnum.OverviewWithOverlay;
            if (ResultsPresentationModes != null)
            {
              if (!ResultsPresentationModes.TryGetValue(cameraIndex, out mode))
                mode = ResultsPresentationModeEnum.OverviewWithOverlay;
            }

            Rectangle destRect = DestinationRectangles[cameraIndex];
            Rectangle maxDestRect = MaxDestinationRectangles[cameraIndex];
            Rectangle maxDestRectEx = new Rectangle(maxDestRect.X - 1, maxDestRect.Y - 1, maxDestRect.Width + 2, maxDestRect.Height + 2); // adjust required for main form overview image alignment
            // Clipping to each camera's tile keeps boxes and labels drawn above a box's top edge
            // from spilling into neighbouring tiles.
            e.Graphics.Clip = new Region(maxDestRectEx);

            Bitmap img = null;
            if (SourceImages != null)
            {
              if (!SourceImages.TryGetValue(cameraIndex, out img))
                img = null;
            }

            // Scales the SourceRectangles crop of the bitmap into destRect. A camera with no image
            // still gets its boxes drawn.
            if (img != null)
              e.Graphics.DrawImage(img, destRect, SourceRectangles[cameraIndex], GraphicsUnit.Pixel);

            // OriginalZoom shows only the image. Boxes, names and timestamps are all skipped in
            // this mode.
            if (mode != ResultsPresentationModeEnum.OriginalZoom)
            {
              if (BoundingBoxes != null)
              {
                SortedDictionary<BoundingBoxTypeEnum, Dictionary<ulong, Rectangle>> bbMap = null;
                if (BoundingBoxes.TryGetValue(cameraIndex, out bbMap))
                {
                  if (bbMap != null)
                  {
                    SortedDictionary<BoundingBoxTypeEnum, Dictionary<ulong, string>> bbInfoMap = null;
                    if (BoundingBoxInfos != null && BoundingBoxInfos.ContainsKey(cameraIndex))
                      bbInfoMap = BoundingBoxInfos[cameraIndex];

                    // SortedDictionary returns the types in ascending enum order, so boxes of
                    // later types are drawn over those of earlier types.
                    foreach (BoundingBoxTypeEnum type in bbMap.Keys)
                    {
                      Pen pen = GetPen(type);
                      Brush bgBrush = GetBrush(type);
                      Dictionary<ulong, Rectangle> results = bbMap[type];
                      Dictionary<ulong, string> infos = null;
                      if (bbInfoMap != null)
                      {
                        if (bbInfoMap.ContainsKey(type))
                          infos = bbInfoMap[type];
                      }
                      foreach (ulong id in results.Keys)
                      {
                        Rectangle r = results[id];
                        if (type == BoundingBoxTypeEnum.Detection)
                        {
                          // ulong.MaxValue acts as "no active result", so no detection is
                          // highlighted when the camera has no ActiveResultIds entry.
                          ulong activeId = ulong.MaxValue;
                          if (ActiveResultIds != null)
                          {
                            if (!ActiveResultIds.TryGetValue(cameraIndex, out activeId))
                              activeId = ulong.MaxValue;
                          }
                          if (id == activeId)
                          {
                            // The highlight margin grows with box size but is never below 2 px.
                            // For a 320x200 box, 320/64 = 5, so the white frame sits 5 px outside.
                            // For a 100x50 box, 100/64 = 1, which is raised to 2.
                            int offset = Math.Max(2, Math.Max(r.Width, r.Height) / 64);
                            Rectangle r2 = new Rectangle(r.X - offset, r.Y - offset, r.Width + 2 * offset, r.Height + 2 * offset);
                            e.Graphics.DrawRectangle(s_whitePen, r2);
                          }
                        }
                        e.Graphics.DrawRectangle(pen, r);
                        if (infos != null)
                        {
                          string bbInfo;
                          if (infos.TryGetValue(id, out bbInfo))
                          {
                            SizeF bbInfoTextSize = SizeF.Empty;
                            Font bbInfoFont = null;
                            // Padding starts at the number of fonts (4) and drops by 1 for each
                            // font that is too wide. The 16 px font fitting gives padding 4, and
                            // the 12 px font fitting gives 3. If none fits, the 4 px font is used
                            // with padding 0.
                            float padding = s_boundingBoxInfoFonts.Count;
                            for (int i = 0; i < s_boundingBoxInfoFonts.Count; i++)
                            {
                              bbInfoFont = s_boundingBoxInfoFonts[i];
                              bbInfoTextSize = e.Graphics.MeasureString(bbInfo, s_boundingBoxInfoFonts[i]);
                              if ((int)bbInfoTextSize.Width < r.Width)
                                break;
                              padding -= 1;
                            }
                            // The label background sits directly above the box's top edge, sized
                            // to the measured text plus padding on each side, and is filled in the
                            // box's own colour.
                            e.Graphics.FillRectangle(bgBrush, r.Left, r.Top - bbInfoTextSize.Height - 2 * padding, bbInfoTextSize.Width + 2 * padding, bbInfoTextSize.Height + 2 * padding);
                            e.Graphics.DrawString(bbInfo, bbInfoFont, s_whiteBrush, r.Left + padding, r.Top - bbInfoTextSize.Height - padding);
                          }
                        }
                      }
                    }
                  }
                }
              }
            }

            // Camera name and timestamp are drawn only when an image is present. When CameraNames
            // or TimeStamps is non-null, it must then hold this camera's index, or the lookup
            // throws.
            if (img != null)
            {
              if (CameraNames != null)
              {
                if (mode != ResultsPresentationModeEnum.OriginalZoom)
                {
                  String cameraName = CameraNames[cameraIndex];
                  SizeF cameraNameTextSize = e.Graphics.MeasureString(cameraName, s_cameraNameFont);
                  float margin = 4.0f;
                  // Anchors the name in the bottom-left corner of the full tile rectangle, not the
                  // image rectangle, with a 4 px margin around the text.
                  e.Graphics.FillRectangle(s_blackBrush, maxDestRect.Left, maxDestRect.Bottom - cameraNameTextSize.Height - 2 * margin, cameraNameTextSize.Width + 2 * margin, cameraNameTextSize.Height + 2 * margin);
                  e.Graphics.DrawString(cameraName, s_cameraNameFont, s_whiteBrush, maxDestRect.Left + margin, maxDestRect.Bottom - cameraNameTextSize.Height - margin);
                }
              }

              if (TimeStamps != null)
              {
                if (mode != ResultsPresentationModeEnum.OriginalZoom)
                {
                  DateTime timestamp = TimeStamps[cameraIndex];
                  // Appends milliseconds as three zero-padded digits, so a Millisecond value of 7
                  // is shown as ".007".
                  String timestampString = String.Format("{0}.{1:D3}", timestamp.ToString("yyyy-MM-dd HH:mm:ss"), timestamp.Millisecond);
                  SizeF timestampTextSize = e.Graphics.MeasureString(timestampString, s_timeStampFont);
                  float margin = 4.0f;
                  // Right-aligns the timestamp against the tile's bottom-right corner, mirroring
                  // the camera name's placement.
                  e.Graphics.FillRectangle(s_blackBrush, maxDestRect.Right - timestampTextSize.Width - 2 * margin, maxDestRect.Bottom - timestampTextSize.Height - 2 * margin, timestampTextSize.Width + 2 * margin, timestampTextSize.Height + 2 * margin);
                  e.Graphics.DrawString(timestampString, s_timeStampFont, s_whiteBrush, maxDestRect.Right - timestampTextSize.Width - margin, maxDestRect.Bottom - timestampTextSize.Height - margin);
                }
              }
            }
          }

          // Restores the clip that was active before the per-camera clipping started.
          e.Graphics.Clip = originalClip;
        }
      }
      catch
      {
        //Unexpected error - should be possible to continue working
      }
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Returns one cached 2 px pen per bounding-box type. It is created from GetColor on the first
    /// request and reused on every later paint.
    /// </summary>
    private Pen GetPen(BoundingBoxTypeEnum type)
    {
      Pen res;
      if (!s_pens.TryGetValue(type, out res))
      {
        res = new Pen(GetColor(type), 2);
        s_pens[type] = res;
      }
      return res;
    }

    /// <summary>
    /// Returns one cached fill brush per type, in the same colour as the pen, for the info label
    /// backgrounds.
    /// </summary>
    private SolidBrush GetBrush(BoundingBoxTypeEnum type)
    {
      SolidBrush res;
      if (!s_brushes.TryGetValue(type, out res))
      {
        res = new SolidBrush(GetColor(type));
        s_brushes[type] = res;
      }
      return res;
    }

    /// <summary>
    /// Any type not listed here falls back to white, which is the same colour as the
    /// active-detection highlight frame.
    /// </summary>
    private Color GetColor(BoundingBoxTypeEnum type)
    {
      switch (type)
      {
        case BoundingBoxTypeEnum.Detection:
          return Color.Red;
        case BoundingBoxTypeEnum.DetectionFalsePositive:
          return Color.Green;
        case BoundingBoxTypeEnum.DetectionTruePositive:
          return Color.Blue;
        case BoundingBoxTypeEnum.MarkupPreview:
          return Color.Gray;
        case BoundingBoxTypeEnum.MarkupFalseNegative:
          return Color.Magenta;
        case BoundingBoxTypeEnum.MarkupFalsePositive:
          return Color.LightGreen;
        case BoundingBoxTypeEnum.MarkupTruePositive:
          return Color.LightBlue;
        default:
          return Color.White;
      }
    }

    #endregion

    #region Component Designer generated code

    /// <summary>
    /// These fields are instance fields, so each form creates its own fonts, pens and brushes in
    /// the constructor.
    /// </summary>
    private List<Font> s_boundingBoxInfoFonts = null;
    private Font s_cameraNameFont = null;
    private Font s_timeStampFont = null;
    private Pen s_whitePen = null;
    private SolidBrush s_blackBrush = null;
    private SolidBrush s_whiteBrush = null;
    /// <summary>
    /// Lazily filled caches keyed by type, used by GetPen and GetBrush.
    /// </summary>
    private System.Collections.Generic.Dictionary<BoundingBoxTypeEnum, Pen> s_pens = new System.Collections.Generic.Dictionary<BoundingBoxTypeEnum, Pen>();
    private System.Collections.Generic.Dictionary<BoundingBoxTypeEnum, SolidBrush> s_brushes = new System.Collections.Generic.Dictionary<BoundingBoxTypeEnum, SolidBrush>();

    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      // Only the designer container is disposed here. The drawing resources created in the
      // constructor and the caches are not released in this method.
      if (disposing)
      {
        if (components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FullOverlayForm));
      this.SuspendLayout();
      // 
      // FullOverlayForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(800, 450);
      this.ControlBox = false;
      this.DoubleBuffered = true;
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "FullOverlayForm";
      this.ShowIcon = false;
      this.ShowInTaskbar = false;
      this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
      this.Text = "Full Overlay";
      this.Paint += new System.Windows.Forms.PaintEventHandler(this.FullOverlayForm_Paint);
      this.ResumeLayout(false);

    }

    #endregion
    #endregion

  }

}
