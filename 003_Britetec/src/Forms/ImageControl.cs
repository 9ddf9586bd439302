using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;                // Required for UITypeEditor
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;


namespace Britetec.Forms
{
    /// <summary>
    /// Container class for an image strip
    /// (equal size images ordered horizontally)
    /// </summary>
    public class ImageSet
    {
        /// <summary>
        /// Holds the whole strip; null means the set is empty, and IsEmpty, ImageSize and the
        /// control's painting all depend on this.
        /// </summary>
        private Image imageSet = null;
                                            // The complete imagestrip
        private string resourceName = null;
                                            // The name of the imagestrip


        /// <summary>
        /// Gets the size of the image inside the imagestrip
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "int",
            Justification = "Sole use is to get width and not client dependent as integer.GetSize()")]
        public Size ImageSize
        {
            get
            {
                if (imageSet != null)
                {
                    // A count of zero is treated as one frame, so the full image width is used and
                    // the division never sees zero.
                    int imageCount = this.ImageCount == 0 ? 1 : this.ImageCount;
                    Size result = imageSet.Size;
                    // Integer division drops any remainder: a 100x20 strip with 5 frames gives
                    // 20x20, and with 3 frames gives 33x20, leaving the last column unused.
                    result.Width /= imageCount;
                    return result;
                }
                return new Size(0, 0);
            }
        }

        /// <summary>
        /// Gets a bool indicated if the set is empty
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return imageSet == null;
            }
        }

        /// <summary>
        /// Gets the number of images in the imageset
        /// </summary>
        [DefaultValue(0)]
        public int ImageCount;

        /// <summary>
        /// Gets/sets the resourcename of the imageset
        /// the resource are stored in the current appearance
        /// </summary>
        public string ResourceName
        {
            get
            {
                return resourceName;
            }
            set
            {
                resourceName = value;
                // The image is looked up again from Appearance on every set; a null result leaves
                // the set empty.
                imageSet = Appearance.GetImage(resourceName);

                // The count is only inferred when none is set and the strip is wider than tall, so
                // a count from an earlier strip is kept when the name changes.
                if (this.ImageCount == 0 && imageSet != null && imageSet.Width > imageSet.Height)
                {
                    // Assumes square frames: a 96x32 strip gives 3 frames, and so does a 100x32
                    // strip.
                    this.ImageCount = imageSet.Width / imageSet.Height;
                }
            }
        }

        /// <summary>
        /// Gets/sets the actual image
        /// </summary>
        public Image RawImageSet
        {
            get
            {
                return imageSet;
            }
            set
            {
                // Replaces only the image; ImageCount and ResourceName keep their values.
                imageSet = value;
            }
        }

        /// <summary>
        /// Draws a image from a imageset
        /// </summary>
        /// <param name="g">Devicecontext to draw upon</param>
        /// <param name="index">Index of image to draw</param>
        public void Draw(Graphics g, int index)
        {
            Draw(g, new Point(0), index);
        }

        /// <summary>
        /// Draws a image from a imageset on a given location
        /// </summary>
        /// <param name="g">Devicecontext to draw upon</param>
        /// <param name="location">Location to draw the image</param>
        /// <param name="index">Index of image to draw</param>
        public void Draw(Graphics g, Point location, int index)
        {
            // Index must lie in 0..ImageCount-1 for the source rectangle to fall inside the strip.
            // Callers must also check IsEmpty first, as OnPaint does.
            Rectangle src = ImageRectangle(index);
            Rectangle dest = new Rectangle(location, src.Size);

            g.DrawImage(imageSet, dest, src, GraphicsUnit.Pixel);
        }

        /// <summary>
        /// Returns the bounding box of an image inside the imageset
        /// </summary>
        /// <param name="index">Index of image</param>
        /// <returns>Bounding box</returns>
        public Rectangle ImageRectangle(int index)
        {
            int imageWidth = this.ImageSize.Width;
            // Frame n starts at n times the frame width: with 20 pixel frames, index 2 covers x 40
            // to 59.
            Rectangle result = new Rectangle(new Point(imageWidth * index, 0), this.ImageSize);
            return result;
        }
    }

    /// <summary>
    /// Base class for a control based on a image
    /// </summary>
    [ToolboxBitmap(typeof(PictureBox))]
    public class ImageControl : Control
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ImageControl()
            : base()
        {
                                            // Do all the drawing ourselves
            SetStyle(ControlStyles.Opaque |
                     ControlStyles.FixedWidth |
                     ControlStyles.FixedHeight |
                     ControlStyles.AllPaintingInWmPaint, true);
        }

        private bool hasRegion = false;
        private int imageIndex = 0;
                                            // The actual image
        protected ImageSet images = new ImageSet();

        /// <summary>
        /// Gets/sets a bool inticating if the resulting outline is "irregular"
        /// </summary>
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
                // If no images are loaded yet, this returns early, and the region is applied later
                // when Images is set.
                UpdateRegion();
            }
        }

        /// <summary>
        /// Gets or sets number of images in the set
        /// </summary>
        public int ImageCount
        {
            get
            {
                return images.ImageCount;
            }
            set
            {
                images.ImageCount = value;
                // Changing the count changes the frame size, so the region and the control size
                // are recomputed.
                OnImagesChanged();
            }
        }

        /// <summary>
        /// Gets/sets the index of the image of the imageset to show
        /// </summary>
        [DefaultValue(false)]
        public int ImageIndex
        {
            get
            {
                return imageIndex;
            }
            set
            {
                // Values below zero are stored as 0; no upper limit is applied here.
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

        /// <summary>
        /// Gets/sets the name of the imageset of the actual animation icon
        /// </summary>
        [Editor(typeof(ImageEditor), typeof(System.Drawing.Design.UITypeEditor))]
        [Description("Resourcename of a imagestrip")]
        public string Images
        {
            get
            {
                return images.ResourceName;
            }
            set
            {
                images.ResourceName = value;
                OnImagesChanged();
            }
        }

        /// <summary>
        /// Dispose the window structure
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        /// <summary>
        /// Called when images are changed
        /// </summary>
        protected void OnImagesChanged()
        {
            UpdateRegion();
            Invalidate();
        }

        /// <summary>
        /// Called when requested to repaint
        /// </summary>
        /// <param name="pe">PaintEventArgs</param>
        protected override void OnPaint(PaintEventArgs pe)
        {
            // The Opaque style means no background is painted beforehand, so an empty set fills
            // and outlines the client area itself.
            if (images.IsEmpty)
            {
                pe.Graphics.FillRectangle(new SolidBrush(this.BackColor), this.ClientRectangle);
                pe.Graphics.DrawRectangle(new Pen(ForeColor), this.ClientRectangle);
                return;
            }
            images.Draw(pe.Graphics, this.ImageIndex);
        }

        /// <summary>
        /// Update the windows region to match the image outline
        /// </summary>
        protected void UpdateRegion()
        {
            // Without an image the current Region and Size are left as they are.
            if (images.IsEmpty)
            {
                return;
            }
            if (HasRegion)
            {
                // The region comes from the last frame, with magenta as the key colour, and this
                // branch leaves the control size unchanged. If the strip is not a Bitmap, null is
                // passed on.
                Region = BitmapToRegion.Convert(images.RawImageSet as Bitmap,
                                                this.images.ImageRectangle(images.ImageCount == 0 ? 0 : images.ImageCount - 1), Color.Magenta);
            }
            else
            {
                Region = null;
                // Without a region the control is sized to exactly one frame.
                this.Size = images.ImageSize;
            }
        }
    }

    /// <summary>
    /// Editor UI for a editing an imageset
    /// </summary>
    public class ImageEditor : UITypeEditor
    {
    }
}
