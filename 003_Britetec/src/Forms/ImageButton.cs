/*
 * Draws a button from a strip of image tiles kept by ImageControl, picking one tile per visual
 * state, and adds press and release events, optional toggling and the IButtonControl members a
 * form uses. Mouse and enable handlers set mouseDown, mouseOver and mouseHover, then call
 * UpdateState, which derives State, raises ButtonDown or ButtonUp on entering or leaving Pressed,
 * and calls UpdateImage to choose the tile. Click comes from OnMouseUp, and OnClick toggles
 * Checked from the state saved at the last left press.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace Britetec.Forms
{

    // The IButtonControl preserves compatiblity with the Form class, and
    // is required to make an OK or Cancel button on a form.
    [System.Drawing.ToolboxBitmapAttribute(typeof(System.Windows.Forms.Button))]
    public class ImageButton : ImageControl, IButtonControl
    {
        public ImageButton()
        {
            // With the standard click styles off, Click comes only from OnMouseUp or PerformClick,
            // and double clicks are not reported separately.
            this.SetStyle(ControlStyles.StandardDoubleClick, false);
            this.SetStyle(ControlStyles.StandardClick, false);
        }

        public ImageButton(Image image, Image icon, int tileCount)
        {
          if (icon != null)
          {
            // The clone is drawn on, so the caller's image stays unchanged.
            images.RawImageSet = (Image)image.Clone();
            ImageCount = tileCount;
            Graphics target = Graphics.FromImage(images.RawImageSet);

            // x and y center the icon in the first tile, and x then steps right by the control's
            // Width to each following tile.
            int x = (Width - icon.Width) / 2;
            int y = (Height - icon.Height) / 2;

            for(int i = 0; i < tileCount; i++)
            {
              int off;

              // Tiles at index 2 and above 4 get the icon one pixel right and down; by
              // UpdateImage's numbering these are the unchecked Pressed tile and the checked
              // Hover, Pressed and Disabled tiles.
              if (i == 2 || i > 4)
                off = 1;
              else
                off = 0;

              target.DrawImage(icon, x + off, y + off);
              x += Width;
            }
          }
          else
          {
            images.RawImageSet = image;
            ImageCount = tileCount;
          }
        }


        [DefaultValue(false)]
        public bool Checkable
        {
            get { return this.checkable; }
            set
            {
                this.checkable = value;
                if (!checkable)
                {
                    this.Checked = false;
                }
            }
        }

        [DefaultValue(false)]
        public bool Checked
        {
            get { return this.buttonChecked; }
            set
            {
                // A non-checkable button is forced to false without repainting; a real change on a
                // checkable one picks the other tile set and repaints.
                if (this.Checkable)
                {
                    if (this.buttonChecked != value)
                    {
                        this.buttonChecked = value;
                        this.UpdateImage();
                        this.Invalidate();
                    }
                }
                else
                {
                    this.buttonChecked = false;
                }
            }
        }

        public DialogResult DialogResult
        {
            get { return DialogResult.None; }
            set { /* Nothing */ }
        }

        // ---------- Added functionality; click & release ----------
        public event EventHandler ButtonDown;
        public event EventHandler ButtonUp;

        protected virtual void OnButtonDown()
        {
            if (ButtonDown != null)
                ButtonDown(this, EventArgs.Empty);
        }

        protected virtual void OnButtonUp()
        {
            if (ButtonUp != null)
                ButtonUp(this, EventArgs.Empty);
        }

        // This action can be invoked on the button from our form to
        // release the button at any time.
        public void Release()
        {
            // UpdateState then raises ButtonUp if the button was shown pressed.
            this.mouseDown = false;
            this.mouseOver = false;
            this.UpdateState();
        }

        public void NotifyDefault(bool value)
        {
        }

        /// <summary>
        /// Goes straight to OnClick, so a checkable button takes Checked from the state saved at
        /// the last left press, false if there was none.
        /// </summary>
        public void PerformClick()
        {
            this.OnClick(EventArgs.Empty);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        protected override void OnClick(EventArgs e)
        {
            // Checked becomes the inverse of the state at press time, not of the current state:
            // unchecked at press gives true, checked at press gives false.
            if (this.Checkable) this.Checked = !this.checkStateOnMouseDown;
            base.OnClick(e);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            // Re-evaluates State so the Disabled tile shows; disabling during a press leaves
            // Pressed and so raises ButtonUp.
            this.UpdateState();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                this.checkStateOnMouseDown = this.Checked;
                this.mouseDown = true;
                this.mouseOver = true;
                this.UpdateState();
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            this.mouseHover = true;
            base.OnMouseEnter(e);
            this.UpdateState();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            this.mouseHover = false;
            base.OnMouseLeave(e);
            this.UpdateState();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (this.mouseDown)
            {
                // Hit-testing uses Region when set; UpdateState runs only on a change so
                // ButtonDown and ButtonUp are not repeated while moving.
                bool lastOverValue = this.mouseOver;
                if (this.Region == null)
                {
                    this.mouseOver = this.ClientRectangle.Contains(e.X, e.Y);
                }
                else
                {
                    this.mouseOver = this.Region.IsVisible(e.X, e.Y);
                }
                if (this.mouseOver != lastOverValue)
                {
                    this.UpdateState();
                }
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // If Checked is unchanged since the press it is cleared here, and OnClick then
                // sets it to the inverse of the saved state.
                if (this.Checkable && this.mouseDown && this.mouseOver && this.checkStateOnMouseDown == this.Checked) this.Checked = false;
                if (this.mouseDown && this.mouseOver)
                {
                    this.OnClick(new EventArgs());
                }
                this.mouseDown = false;
                this.mouseOver = false;
                this.UpdateState();
            }
            base.OnMouseUp(e);
        }

        protected void UpdateImage()
        {
            // The tile index is the State value plus 4 when checked: a checked, hovered button
            // shows tile 1 + 4 = 5.
            int frameIndex = (int)this.State;
            if (this.Checked) frameIndex += 4;
            this.ImageIndex = frameIndex;
        }

        private void UpdateState()
        {
            // Press events are not raised while a checkable button is checked.
            if (this.oldState != ButtonState.Pressed && this.State == ButtonState.Pressed)
            {
                if (!this.Checkable || !this.Checked) this.OnButtonDown();
            }
            else if (this.oldState == ButtonState.Pressed && this.State != ButtonState.Pressed)
            {
                if (!this.Checkable || !this.Checked) this.OnButtonUp();
            }
            this.oldState = this.State;
            this.UpdateImage();
        }

        protected ButtonState State
        {
            get
            {
                // Disabled wins over everything; Pressed needs mouseOver, which is only set during
                // a left press, and hovering alone gives Hover.
                if (!this.Enabled)
                {
                    return ButtonState.Disabled;
                }
                if (this.mouseOver)
                {
                    return ButtonState.Pressed;
                }
                if (this.mouseHover)
                {
                    return ButtonState.Hover;
                }
                return ButtonState.Normal;
            }
        }

        /// <summary>
        /// Values 0 to 3 double as the unchecked tile indices, so their order must match the image
        /// strip.
        /// </summary>
        protected enum ButtonState
        {
            Normal,
            Hover,
            Pressed,
            Disabled
        }

        private bool buttonChecked;
        private bool checkStateOnMouseDown;
        private bool checkable;
        private bool mouseDown;
        private bool mouseHover;
        private bool mouseOver;
        /// <summary>
        /// State from the previous UpdateState call, starting at Normal; comparing against it
        /// detects entering and leaving Pressed.
        /// </summary>
        private ButtonState oldState;
    }
}
