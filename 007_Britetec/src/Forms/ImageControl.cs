/*
 * Shows one tile of a horizontal image strip. ImageSet holds the strip and cuts it into
 * equal-width tiles, and ImageControl paints the tile chosen by ImageIndex at its top-left corner.
 * Setting Images loads a strip by resource name through Appearance.GetImage. Setting Images,
 * ImageCount or HasRegion runs UpdateRegion, which either builds the Region from the last tile
 * with magenta as the key colour, or clears the region and sizes the control to one tile. With no
 * strip loaded, the control paints a filled, outlined box instead.
 */
using System;
using System.Text;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Design;

namespace Britetec.Forms
{
  [ToolboxBitmap(typeof(System.Windows.Forms.PictureBox))]
  public class ImageControl : Control
  {

    #region Fields (3)

    private bool hasRegion = false;
    private int imageIndex = 0;
    /// <summary>
    /// Shared with ImageButton, which fills RawImageSet directly.
    /// </summary>
    protected ImageSet images = new ImageSet();

    #endregion Fields


    #region Constructors (1)

    public ImageControl()
    {
      // Opaque and AllPaintingInWmPaint leave background erasing out, so OnPaint must cover the
      // whole client area itself. FixedWidth and FixedHeight keep automatic scaling from changing
      // the size that UpdateRegion sets.
      SetStyle(
        ControlStyles.Opaque |
        ControlStyles.FixedWidth |
        ControlStyles.FixedHeight |
        ControlStyles.AllPaintingInWmPaint
        , true);
    }

    #endregion Constructors


    #region Properties (4)

    [DefaultValue(false)]
    public bool HasRegion
    {
      get
      {
        return hasRegion;
      }
      set
      {
        hasRegion = value;
        UpdateRegion();
      }
    }

    public int ImageCount
    {
      get
      {
        return images.ImageCount;
      }
      set
      {
        images.ImageCount = value;
        OnImagesChanged();
      }
    }

    [DefaultValue(false)]
    public int ImageIndex
    {
      get
      {
        return imageIndex;
      }
      set
      {
        // A negative value is stored as 0, and the control repaints only when the value changes.
        if (value != imageIndex)
        {
          imageIndex = value;
          if (imageIndex < 0)
          {
            imageIndex = 0;
          }
          Invalidate();
        }
      }
    }

    [
    Editor(typeof(ImageEditor), typeof(UITypeEditor)),
    Description("Resourcename of a imagestrip")
    ]
    public string Images
    {
      get
      {
        return images.ResourceName;
      }
      set
      {
        // Loading a strip may also set ImageCount inside ImageSet, so the region and size are
        // recomputed afterwards.
        images.ResourceName = value;
        OnImagesChanged();
      }
    }

    #endregion Properties


    #region Methods (6)

    #region Protected Methods (4)

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing); // calls component.Dispose()
    }

    protected void OnImagesChanged()
    {
        UpdateRegion();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs pe)
    {
      if (images.IsEmpty)
      {
        // With no strip, the back colour fills the area and a ForeColor outline is drawn around
        // it.
        pe.Graphics.FillRectangle(new SolidBrush(BackColor), ClientRectangle);
        pe.Graphics.DrawRectangle(new Pen(ForeColor), ClientRectangle);
      }
      else
      {
        images.Draw(pe.Graphics, ImageIndex);
      }
    }

    protected void UpdateRegion()
    {
      if (images.IsEmpty)
      {
        return;
      }

      if (HasRegion)
      {
        // The last tile (tile 0 when the count is 0) and Color.Magenta as the key colour are
        // passed to BitmapToRegion.Convert. This branch leaves Size unchanged.
        Region = BitmapToRegion.Convert((Bitmap)images.RawImageSet, images.ImageRectangle(images.ImageCount == 0 ? 0 : images.ImageCount - 1), Color.Magenta);
      }
      else
      {
        // Without a region, the control is sized to exactly one tile, so ImageSet's rounded tile
        // width sets the visible area.
        Region = null;
				Size = images.ImageSize;
      }
    }

    #endregion Protected Methods

    #endregion Methods
  }

  /// <summary>
  /// Dummy class for the enablement of the image loading from a imagestread from this designer.
  /// This class is not used elsewhere.
  /// Reference: article 317998
  /// </summary>
  public class ImageEditor : System.Drawing.Design.UITypeEditor
  { }



  public class ImageSet
  {
    #region Fields (2)

    [DefaultValue(0)]
    public int ImageCount = 0;
    private Image imageSet = null;
    private string resourceName = null;

    #endregion Fields


    #region Properties (4)

    public Size ImageSize
    {
      get
      {
        if (imageSet != null)
        {
          int count = (ImageCount == 0 ? 1 : ImageCount);
          Size rtn = imageSet.Size;
          // Integer division drops any remainder: a 100-pixel strip of 3 tiles gives 33-pixel
          // tiles.
          rtn.Width /= count;
          return rtn;
        }
        else
        {
          return new Size(0, 0);
        }
      }
    }

    public bool IsEmpty
    {
      get
      {
        return imageSet == null;
      }
    }

    public Image RawImageSet
    {
      get
      {
        return imageSet;
      }
      set
      {
        imageSet = value;
      }
    }

    public string ResourceName
    {
      get
      {
        return resourceName;
      }
      set
      {
        resourceName = value;
        imageSet = Appearance.GetImage(resourceName);
        // A count is inferred only when it is still unset, assuming square tiles: a 64x16 strip
        // becomes 4 tiles. A strip that is not wider than it is tall keeps count 0 and acts as one
        // tile. A count set before the resource name is kept.
        if (ImageCount == 0 && imageSet != null)
        {
          if (imageSet.Width > imageSet.Height)
          {
            ImageCount = imageSet.Width / imageSet.Height;
          }
        }
      }
    }

    #endregion Properties


    #region Methods (4)

    #region Public Methods (4)

    public void Draw(Graphics g, int index)
    {
      Draw(g, new Point(0), index);
    }

    /// <summary>
    /// Copies the tile at its own size, without scaling, with its top-left corner at location.
    /// </summary>
    public void Draw(Graphics g, Point location, int index)
    {
      Rectangle imageRect = ImageRectangle(index);
      Rectangle destRect = new Rectangle(location, imageRect.Size);
      g.DrawImage(imageSet, destRect, imageRect, GraphicsUnit.Pixel);
    }


    public Rectangle ImageRectangle(int index)
    {
      int defaultSize = ImageSize.Width;
      // The tile index times the tile width gives the left edge, so width 20 and index 3 start at
      // x 60. The height is the full strip height.
      Rectangle rect = new Rectangle(new Point(defaultSize * index, 0), ImageSize);
      return rect;
    }

    #endregion Public Methods

    #endregion Methods
  }
}
