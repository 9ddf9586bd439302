/*
 * Provides the placeholder tile used when no video is shown, implementing IDisplay so Monitor can
 * swap it in like a video panel. Its own paint events draw nothing. Instead, the owner calls
 * Redraw with a Graphics and an offset, and Redraw draws the logo, a gradient or the no-camera
 * image depending on state. The control hides by moving far off-screen rather than by changing
 * Visible, and it reports visibility from its left edge.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Britetec.Util;
using Britetec.VidosLite;
using Bosch.VideoSDK.AxCameoLib;
using Bosch.VideoSDK;

namespace Britetec
{
    public class EmptyDisplay : Control, IDisplay
    {
        private int m_lineId;
        /// <summary>
        /// The control starts in Display, and ResetState restores Display, so Monitor sees the
        /// placeholder as ready at once and swaps it in without waiting for StateChanged.
        /// </summary>
        private DisplayState m_displayState = DisplayState.Display;

        public event EventHandler StateChanged;

        public EmptyDisplay(int lineId)
        {
            m_lineId = lineId;
            // Opaque with full user painting stops the framework from erasing the background, so
            // the area shows only what Redraw draws.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque
                     | ControlStyles.AllPaintingInWmPaint, true);
            UpdateStyles();
            this.BackColor = Color.FromArgb(57, 57, 74);
            this.Paint += new PaintEventHandler(EmptyDisplay_Paint);
        }

        public DisplayState State
        {
            get
            {
                return m_displayState;
            }
        }

        public void SetConnectErrorState()
        {
            m_displayState = DisplayState.ConnectError;
        }

        public void SetVisible(bool visible)
        {
            if (visible)
            {
                Dock = DockStyle.Fill;
            }
            else
            {
                // Hiding undocks the control and parks it at 12000,12000 with its size kept.
                // GetVisible treats any left edge below 12000 as shown, and showing simply docks
                // it to fill again.
                Rectangle myBounds = this.Bounds;
                this.Dock = DockStyle.None;
                this.SetBounds(12000, 12000, myBounds.Width, myBounds.Height);
            }
        }

        public bool GetVisible()
        {
            return Left < 12000;
        }

        public void ResetState()
        {
            m_displayState = DisplayState.Display;
        }

        public bool DecodeAudio
        {
            set
            {
                // not possible for empty displays
            }
        }

        private void EmptyDisplay_Paint(object sender, PaintEventArgs e)
        {
        }

        public void Redraw(Graphics graphics, int left, int top)
        {
            // Only the Display and ConnectError states draw anything; any other state leaves the
            // target untouched.
            if (State == DisplayState.Display)
            {
                if (Britetec.VidosLite.LayoutTile.Logo != null)
                {
                    DrawBackgroundImage(Britetec.VidosLite.LayoutTile.Logo, graphics, left, top);
                }
                else
                {
                    DrawBackgroundImage(graphics, left, top);
                }
            }
            else if (State == DisplayState.ConnectError)
            {
                DrawBackgroundImage(Britetec.VidosLite.LayoutTile.NoCamLogo, graphics, left, top);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
        }

        public void DrawBackgroundImage(Graphics graphics, int left, int top)
        {
            // The control's client size is placed at the caller's left and top, so the fill lands
            // where the owner composes the picture. A zero-sized control draws nothing, which also
            // keeps the gradient brush away from an empty rectangle.
            Rectangle rectangle = this.ClientRectangle;
            rectangle.X = left;
            rectangle.Y = top;
            if (rectangle.Width <= 0 || rectangle.Height <= 0)
            {
                return;
            }

            using (Brush brush = new System.Drawing.Drawing2D.LinearGradientBrush(
                rectangle, Color.DarkGray, Color.Gray, 45f, false))
            {
                graphics.FillRectangle(brush, rectangle);
            }
        }

        public void DrawBackgroundImage(Bitmap bitmap, Graphics graphics, int left, int top)
        {
            // rescaling
            float wRatio = (float)this.Width / bitmap.Width;
            float hRatio = (float)this.Height / bitmap.Height;
            float clipX = 0;
            float clipY = 0;
            float clipWidth = bitmap.Width;
            float clipHeight = bitmap.Height;

            // The source rectangle is cropped to the control's aspect ratio and centred, so the
            // bitmap fills the tile without stretching. Example: a 400x300 control with a 200x200
            // bitmap gives wRatio 2 and hRatio 1.5. The else branch then keeps width 200, cuts the
            // height to 200*1.5/2 = 150 and starts at y 25.
            if (wRatio < hRatio)
            {
                // The greater-than-zero checks keep a zero ratio out of the divisor; in that case
                // the whole bitmap is used as the source.
                if (hRatio > 0)
                {
                    clipWidth = bitmap.Width * wRatio / hRatio;
                    clipHeight = bitmap.Height;
                    clipX = (bitmap.Width - clipWidth) / 2;
                    clipY = 0;
                }
            }
            else
            {
                if (wRatio > 0)
                {
                    clipWidth = bitmap.Width;
                    clipHeight = bitmap.Height * hRatio / wRatio;
                    clipX = 0;
                    clipY = (bitmap.Height - clipHeight) / 2;
                }
            }

            RectangleF clipRect = new RectangleF(clipX, clipY, clipWidth, clipHeight);
            RectangleF destRect = new RectangleF(
                left, top,
                this.Width, this.Height);

            graphics.DrawImage(bitmap, destRect, clipRect, GraphicsUnit.Pixel);
        }
    }
}
