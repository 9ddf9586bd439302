/*
 * Skinned progress bar drawn from three-slice bitmaps. The background (left cap, middle slice,
 * right cap) spans the full width, and a foreground built the same way spans the filled share.
 * Maximum, Minimum and Value each call CalcProgress, which turns them into an integer percentage
 * and repaints only when that percentage is a multiple of Resolution and differs from the last
 * repainted one. The slices are loaded from Appearance by name: the 16-pixel set in the
 * constructor, then on SizeChanged the 16 or 30 pixel set matching the new height. Foreground
 * drawing has offsets only for those two heights.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;


namespace Britetec.Forms
{
  public class Progressbar : System.Windows.Forms.UserControl
  {

    #region Structure Bitmaps

    /// <summary>
    /// Left cap, stretchable middle and right cap of one layer.
    /// </summary>
    private struct Bitmaps
    {
      public Bitmap left;
      public Bitmap middle;
      public Bitmap right;
    }
    #endregion

    #region Fields (9) 

    private Bitmaps back;
    private System.ComponentModel.Container components;
    private Bitmaps front;

    /// <summary>
    /// Percentage that last caused Invalidate; it starts at 0.
    /// </summary>
    private int lastPaintedValue;

    private int max;
    private int min;
    /// <summary>
    /// Integer percentage of Value within Minimum..Maximum, recomputed on every setter call and
    /// read by OnPaint.
    /// </summary>
    private int progress;
    /// <summary>
    /// Repaint step in percent. The constructor sets it to 1, so every change counts.
    /// </summary>
    private int resolution;

    private int val;
    #endregion

    #region Constructors (1) 

    /// <summary>
    /// user konstruktor - CONSTRCUTOR
    ///</summary>
    public Progressbar()
    {
      //
      // Required for Windows Form Designer support
      //			
      InitializeComponent();
      this.SizeChanged += new EventHandler(Progressbar_SizeChanged);

      // The 16-pixel slices are loaded up front; a later SizeChanged to height 30 replaces them.
      front.left = new System.Drawing.Bitmap(Appearance.GetImage("pb_16_progress_left.png"));
      front.middle = new System.Drawing.Bitmap(Appearance.GetImage("pb_16_progress_stretch.png"));
      front.right = new System.Drawing.Bitmap(Appearance.GetImage("pb_16_progress_right.png"));

      back.left = new System.Drawing.Bitmap(Appearance.GetImage("pb_16_background_left.png"));
      back.middle = new System.Drawing.Bitmap(Appearance.GetImage("pb_16_background_stretch.png"));
      back.right = new System.Drawing.Bitmap(Appearance.GetImage("pb_16_background_right.png"));

      this.resolution = 1;
    }
    #endregion 

    #region Properties (4) 

    public int Maximum
    {
      get
      {
        return this.max;
      }
      set
      {
        this.max = value;
        // Each setter recalculates at once, so the order of assignment does not matter. With
        // Minimum 0 and Maximum 0, Value 50 gives 0 percent; setting Maximum to 100 afterwards
        // gives 50.
        this.CalcProgress();
      }
    }

    public int Minimum
    {
      get
      {
        return this.min;
      }
      set
      {
        this.min = value;
        this.CalcProgress();
      }
    }

    public int Resolution
    {
      set
      {
        // Write-only. It affects only later CalcProgress calls, not the current picture.
        this.resolution = value;
      }
    }

    public int Value
    {
      get
      {
        return this.val;
      }
      set
      {
        this.val = value;
        this.CalcProgress();
      }
    }
    #endregion 

    #region Methods (5) 

    // Protected Methods (2) 

    // Clean up any resources being used.
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose(disposing);
    }


    protected override void OnPaint(PaintEventArgs e)
    {
      //
      // Draws background layer
      //
      e.Graphics.DrawImageUnscaled(back.left, 0, 0);
      ImageAttributes attr = new System.Drawing.Imaging.ImageAttributes();
      // The tile wrap mode applies to every DrawImage call that receives attr, which covers the
      // middle slice of both layers.
      attr.SetWrapMode(System.Drawing.Drawing2D.WrapMode.Tile);
      // The middle slice fills the gap between the caps: width 200 with 4-pixel caps gives a
      // 192-pixel area starting at x 4.
      Rectangle destArea = new Rectangle(
        back.left.Width,
        0,
        this.Width - back.left.Width - back.right.Width,
        back.left.Height);
      e.Graphics.DrawImage(back.middle, destArea, 0, 0,
        back.middle.Width, back.middle.Height, GraphicsUnit.Pixel, attr);
      e.Graphics.DrawImageUnscaled(back.right, this.Width - back.right.Width, 0);

      //
      // Draws foreground layer
      //
      if (this.progress > 0)
      {
        // Filled width in pixels: width 200 at 40 percent gives 80.
        int progressWidth = this.Width * this.progress / 100;
        if (this.Height == 16)
        {
          e.Graphics.DrawImageUnscaled(front.left, 1, 2);
          // The caps sit one pixel in from the left edge and from the filled end. With 4-pixel
          // caps and 80 filled pixels, the left cap is at x 1, the middle spans x 5 to 75 (width
          // 70), and the right cap starts at x 75.
          destArea = new Rectangle(
            front.left.Width + 1,
            2,
            progressWidth - front.left.Width - 1 - front.right.Width - 1,
            front.left.Height);
          e.Graphics.DrawImage(front.middle, destArea, 0, 0,
            front.middle.Width, front.middle.Height, GraphicsUnit.Pixel, attr);
          e.Graphics.DrawImageUnscaled(front.right, progressWidth - front.right.Width - 1, 2);
        }
        else if (this.Height == 30)
        {
          // Height 30 uses the same horizontal layout placed one pixel from the top. Any other
          // height draws only the background.
          e.Graphics.DrawImageUnscaled(front.left, 1, 1);
          destArea = new Rectangle(
            front.left.Width + 1,
            1,
            progressWidth - front.left.Width - 1 - front.right.Width - 1,
            front.left.Height);
          e.Graphics.DrawImage(front.middle, destArea, 0, 0,
            front.middle.Width, front.middle.Height, GraphicsUnit.Pixel, attr);
          e.Graphics.DrawImageUnscaled(front.right, progressWidth - front.right.Width - 1, 1);
        }
      }

      // Called after drawing, so Paint handlers draw on top of the bar.
      base.OnPaint(e);
    }

    // Private Methods (3) 

    /// <summary>Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    ///</summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
    }

    private void Progressbar_SizeChanged(object sender, EventArgs e)
    {
      // Heights other than 16 and 30 keep the slices already loaded.
      if (this.Height == 16)
      {
        front.left = new System.Drawing.Bitmap(Appearance.GetImage("pb_16_progress_left.png"));
        front.middle = new System.Drawing.Bitmap(Appearance.GetImage("pb_16_progress_stretch.png"));
        front.right = new System.Drawing.Bitmap(Appearance.GetImage("pb_16_progress_right.png"));

        back.left = new System.Drawing.Bitmap(Appearance.GetImage("pb_16_background_left.png"));
        back.middle = new System.Drawing.Bitmap(Appearance.GetImage("pb_16_background_stretch.png"));
        back.right = new System.Drawing.Bitmap(Appearance.GetImage("pb_16_background_right.png"));
      }
      else if (this.Height == 30)
      {
        front.left = new System.Drawing.Bitmap(Appearance.GetImage("pb_30_progress_left.png"));
        front.middle = new System.Drawing.Bitmap(Appearance.GetImage("pb_30_progress_stretch.png"));
        front.right = new System.Drawing.Bitmap(Appearance.GetImage("pb_30_progress_right.png"));

        back.left = new System.Drawing.Bitmap(Appearance.GetImage("pb_30_background_left.png"));
        back.middle = new System.Drawing.Bitmap(Appearance.GetImage("pb_30_background_stretch.png"));
        back.right = new System.Drawing.Bitmap(Appearance.GetImage("pb_30_background_right.png"));
      }
    }

    private void CalcProgress()
    {
      if ((this.max - this.min) > 0)
      {
        if (this.val == this.min)
        {
          this.progress = 0;
        }
        else
        {
          // Integer arithmetic truncates. Minimum 10, Maximum 60 and Value 35 give 25*100/50 = 50;
          // Minimum 0, Maximum 3 and Value 1 give 33.
          this.progress = ((this.val - this.min) * 100) / (this.max - this.min);
        }
      }
      else
      {
        // An empty or reversed range reads as 0 percent.
        this.progress = 0;
      }

      // With Resolution 10, going from 30 to 33 percent repaints nothing, and reaching 40
      // repaints. A percentage equal to the last repainted one is skipped.
      if (this.progress % this.resolution == 0 && this.lastPaintedValue != this.progress)
      {
        this.lastPaintedValue = this.progress;
        this.Invalidate();
      }
    }


    #endregion 
  }


}
