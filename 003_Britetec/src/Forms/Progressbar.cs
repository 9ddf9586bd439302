/*
 * Draws a horizontal progress bar from three-piece bitmap sets: a fixed left cap, a tiled middle
 * and a fixed right cap, one set for the background and one for the filled part. Minimum, Maximum
 * and Value each recompute an integer percentage in calcProgress. That method invalidates the
 * control only when the percentage is a multiple of Resolution and differs from the last one
 * repainted. SizeChanged swaps in the bitmap set for a height of 16 or 30 pixels, and OnPaint
 * draws the filled part only at those two heights.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Britetec.Forms
{
    public class Progressbar : System.Windows.Forms.UserControl
    {
        private System.ComponentModel.Container components;

        /// <summary>
        /// Range bounds and current value; the percentage derived from them is kept in progress,
        /// and every setter recomputes it at once.
        /// </summary>
        private int min;
        private int max;
        private int val;

        /// <summary>
        /// bitmaps of the progress part
        /// </summary>
        private Bitmaps front;
        /// <summary>
        /// bitmaps of the backgorund
        /// </summary>
        private Bitmaps back;

        /// <summary>
        /// used to calculated progress width
        /// </summary>
        int progress;
        /// <summary>
        /// Repaint step in percent. The constructor sets 1, so every whole-percent change repaints
        /// until Resolution is set.
        /// </summary>
        int resolution;
        /// <summary>
        /// Last percentage that triggered Invalidate. It starts at 0, so values that still give 0
        /// percent cause no repaint.
        /// </summary>
        private int lastPaintedValue;

        /// <summary>
        /// bitmap-struct
        /// </summary>
        private struct Bitmaps
        {
            /// <summary>
            /// Left and right are drawn unscaled at the ends, and middle is tiled across the width
            /// between them.
            /// </summary>
            public Bitmap left;
            public Bitmap middle;
            public Bitmap right;
        }

        /// <summary>
        /// constructor
        /// </summary>
        public Progressbar()
        {
            // load graphic stuff
            InitializeComponent();

            // Reloads both bitmap sets whenever the height changes to 16 or 30 pixels.
            this.SizeChanged += new EventHandler(Progressbar_SizeChanged);


            // Load the images for the default size

            // 16 pixel
            front.left = new Bitmap(Appearance.GetImage("pb_16_progress_left.png"));
            front.middle = new Bitmap(Appearance.GetImage("pb_16_progress_stretch.png"));
            front.right = new Bitmap(Appearance.GetImage("pb_16_progress_right.png"));

            back.left = new Bitmap(Appearance.GetImage("pb_16_background_left.png"));
            back.middle = new Bitmap(Appearance.GetImage("pb_16_background_stretch.png"));
            back.right = new Bitmap(Appearance.GetImage("pb_16_background_right.png"));


            resolution = 1;
        }

        public int Maximum
        {
            get { return max; }
            set
            {
                max = value;
                calcProgress();
            }
        }

        public int Minimum
        {
            get { return min; }
            set
            {
                min = value;
                calcProgress();
            }
        }

        public int Resolution
        {
            // Write-only; it takes effect from the next calcProgress call.
            set { resolution = value; }
        }

        public int Value
        {
            get { return val; }
            set
            {
                val = value;
                calcProgress();
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "components",
            Justification = "components is not initalized to be disposed. Automatically created by Visual Studio.")]
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // draw the background
            e.Graphics.DrawImageUnscaled(back.left, 0, 0);

            ImageAttributes ia = new ImageAttributes();
            ia.SetWrapMode(WrapMode.Tile);

            // The middle spans the width left between the two caps. ImageAttributes with
            // WrapMode.Tile repeats the stretch bitmap across that width instead of scaling a
            // single copy.
            Rectangle stretchRectangle = new Rectangle(back.left.Width, 0, Width - back.left.Width - back.right.Width, back.left.Height);
            e.Graphics.DrawImage(back.middle, stretchRectangle, 0, 0, back.middle.Width, back.middle.Height, GraphicsUnit.Pixel, ia);

            e.Graphics.DrawImageUnscaled(back.right, Width - back.right.Width, 0);

            // draw the progress
            if (progress > 0)
            {
                // calc the total width of the progress
                int progressWidth = (Width * progress) / 100;

                // The fill is inset one pixel at each end and starts 2 pixels down at height 16,
                // or 1 pixel at height 30. For example, Width 200 and progress 25 give
                // progressWidth 50: the right cap then ends one pixel before x 50, and the middle
                // runs from left cap width plus 1 up to the right cap. Other heights draw no fill.
                if (Height == 16)
                {
                    e.Graphics.DrawImageUnscaled(front.left, 1, 2);

                    stretchRectangle = new Rectangle(front.left.Width + 1,
                                                     2,
                                                     progressWidth - front.left.Width - 1 - front.right.Width - 1,
                                                     front.left.Height);

                    e.Graphics.DrawImage(front.middle, stretchRectangle, 0, 0, front.middle.Width, front.middle.Height, GraphicsUnit.Pixel, ia);
                    e.Graphics.DrawImageUnscaled(front.right, progressWidth - front.right.Width - 1, 2);
                }
                else if (Height == 30)
                {
                    e.Graphics.DrawImageUnscaled(front.left, 1, 1);

                    stretchRectangle = new Rectangle(front.left.Width + 1,
                                                     1,
                                                     progressWidth - front.left.Width - 1 - front.right.Width - 1,
                                                     front.left.Height);

                    e.Graphics.DrawImage(front.middle, stretchRectangle, 0, 0, front.middle.Width, front.middle.Height, GraphicsUnit.Pixel, ia);
                    e.Graphics.DrawImageUnscaled(front.right, progressWidth - front.right.Width - 1, 1);
                }
            }

            // base.OnPaint raises the Paint event after the custom drawing, so subscribers paint
            // over the bar.
            base.OnPaint(e);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        private void Progressbar_SizeChanged(object sender, EventArgs e)
        {
            // At any other height the set loaded last is kept.
            if (Height == 16)
            {
                front.left = new Bitmap(Appearance.GetImage("pb_16_progress_left.png"));
                front.middle = new Bitmap(Appearance.GetImage("pb_16_progress_stretch.png"));
                front.right = new Bitmap(Appearance.GetImage("pb_16_progress_right.png"));

                back.left = new Bitmap(Appearance.GetImage("pb_16_background_left.png"));
                back.middle = new Bitmap(Appearance.GetImage("pb_16_background_stretch.png"));
                back.right = new Bitmap(Appearance.GetImage("pb_16_background_right.png"));
            }
            else if (Height == 30)
            {
                front.left = new Bitmap(Appearance.GetImage("pb_30_progress_left.png"));
                front.middle = new Bitmap(Appearance.GetImage("pb_30_progress_stretch.png"));
                front.right = new Bitmap(Appearance.GetImage("pb_30_progress_right.png"));

                back.left = new Bitmap(Appearance.GetImage("pb_30_background_left.png"));
                back.middle = new Bitmap(Appearance.GetImage("pb_30_background_stretch.png"));
                back.right = new Bitmap(Appearance.GetImage("pb_30_background_right.png"));

            }

        }

        //
        //calculate the actual progress
        //
        void calcProgress()
        {
            // A range of zero or less gives 0 percent.
            if ((max - min) > 0)
            {
                if (val == min)
                {
                    progress = 0;
                }
                else
                {
                    // For min 0, max 200 and val 50 this gives (50*100)/200 = 25. Integer division
                    // truncates, so val 199 gives 99.
                    progress = ((val - min) * 100) / (max - min);
                }
            }
            else
            {
                progress = 0;
            }

            // With Resolution 5, moving from 20 to 23 percent causes no repaint, but reaching 25
            // does.
            if ((progress % resolution) == 0 && lastPaintedValue != progress)
            {
                lastPaintedValue = progress;
                Invalidate();
            }
        }

    }
}
