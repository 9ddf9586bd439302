/*
 * Turns a horizontal image strip into a push or toggle button. Mouse and enable events update a
 * few press and hover flags, State ranks those flags into Normal, Hover, Pressed or Disabled, and
 * UpdateImage picks the tile for that state, moving four tiles further along when the button is
 * checked. UpdateState runs after each flag change and raises ButtonDown and ButtonUp on
 * transitions into and out of Pressed. OnMouseUp raises Click only when the press started and
 * ended over the button, and for a checkable button OnClick sets Checked from its value at
 * mouse-down. Drawing and region handling come from ImageControl.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Britetec.Forms
{
  [ToolboxBitmap(typeof(System.Windows.Forms.Button))]
  public class ImageButton : ImageControl, IButtonControl
  {
    #region Enum ButtonState
    /// <summary>
    /// The values are tile indices: Normal 0, Hover 1, Pressed 2, Disabled 3, with the checked
    /// tiles following at 4 to 7. The casts in UpdateImage and in the icon constructor depend on
    /// this order.
    /// </summary>
    protected enum ButtonState
    {
      Normal,
      Hover,
      Pressed,
      Disabled
    }
    #endregion

    #region Fields (5)

    private bool buttonChecked = false;
    /// <summary>
    /// Checked value captured at the last left mouse-down. OnClick toggles from this value, not
    /// from the current one, and it is false until the first mouse-down.
    /// </summary>
    private bool checkStateOnMouseDown = false;
    private bool checkable = false;
    private bool mouseDown = false;
    private bool mouseHover = false;
    /// <summary>
    /// True only while the left button is held and the pointer is inside the button or its Region.
    /// This flag, not mouseDown alone, makes State report Pressed.
    /// </summary>
    private bool mouseOver = false;
    /// <summary>
    /// State seen by the previous UpdateState call, used to detect entering and leaving Pressed.
    /// </summary>
    private ButtonState oldState = ButtonState.Normal;

    #endregion Fields


    #region Events (2)

    public event EventHandler ButtonDown;
    public event EventHandler ButtonUp;

    #endregion Events


    #region Constructors (2)

    public ImageButton()
    {
      // The control's own Click and DoubleClick handling is turned off so that OnMouseUp alone
      // raises Click, and only when the release is still over the button.
      SetStyle(ControlStyles.StandardDoubleClick, false);
      SetStyle(ControlStyles.StandardClick, false);
    }

    public ImageButton(System.Drawing.Image image, System.Drawing.Image icon, int tileCount)
    {
      if (icon != null)
      {
        images.RawImageSet = (Image)image.Clone();
        // ImageCount is set before measuring because its setter reaches UpdateRegion, which
        // resizes the control to one tile while HasRegion is false. Width and Height below are
        // therefore tile sizes. Example: a 160-pixel strip with 8 tiles gives Width 20, so a
        // 16-pixel icon is placed at x 2, then 22, 42 and so on.
        ImageCount = tileCount;

        Graphics graphics = Graphics.FromImage(images.RawImageSet);
        int x = (Width - icon.Width) / 2;
        int y = (Height - icon.Height) / 2;

        for (int i = 0; i < tileCount; ++i)
        {
          int y_offs;
          // Tile 2 (Pressed) and tiles 5 to 7 get the icon shifted one pixel right and down. Tile
          // 4, the checked normal tile, keeps the icon centred.
          if (i == (int)ButtonState.Pressed || i > 4)
          {
            y_offs = 1;
          }
          else
          {
            y_offs = 0;
          }
          graphics.DrawImage(icon, x + y_offs, y + y_offs);
          x += Width;
        }
      }
      else
      {
        // Without an icon, the given strip is used as is and is not cloned.
        images.RawImageSet = image;
        ImageCount = tileCount;
      }
    }
    #endregion Constructors


    #region Properties (3)

    [DefaultValue(false)]
    public bool Checkable
    {
      get
      {
        return checkable;
      }
      set
      {
        checkable = value;
        // Turning Checkable off also clears Checked, so a non-checkable button never shows checked
        // tiles.
        if (!checkable)
        {
          Checked = false;
        }
      }
    }

    [DefaultValue(false)]
    public bool Checked
    {
      get
      {
        return buttonChecked;
      }
      set
      {
        // Only a checkable button stores a new value and redraws. On a non-checkable button, any
        // assignment leaves the field false.
        if (Checkable)
        {
          if (buttonChecked != value)
          {
            buttonChecked = value;

            UpdateImage();
            Invalidate();
          }
        }
        else
        {
          buttonChecked = false;
        }
      }
    }


    public DialogResult DialogResult
    {
      get
      {
        // The getter always returns None and the setter discards the value it is given.
        return DialogResult.None;
      }
      set { }
    }

    protected ButtonState State
    {
      get
      {
        if (!Enabled)
        {
          return ButtonState.Disabled;
        }

        // The priority is Disabled, then Pressed, then Hover, then Normal. A held press with the
        // pointer outside the button falls back to Hover or Normal.
        if (mouseOver)
          return ButtonState.Pressed;

        if (mouseHover)
          return ButtonState.Hover;

        return ButtonState.Normal;
      }
    }

    #endregion Properties


    #region Methods (14)

    #region Public Methods (4)

    /// <summary>
    /// Empty: the button draws no default-button indication.
    /// </summary>
    public void NotifyDefault(bool value)
    {
    }

    public void PerformClick()
    {
      // Goes through OnClick, so a checkable button toggles as it does for a mouse click, using
      // the value saved at the last mouse-down.
      OnClick(EventArgs.Empty);
    }


    /// <summary>
    /// Ends a press without raising Click. UpdateState still raises ButtonUp if the state was
    /// Pressed.
    /// </summary>
    public void Release()
    {
      mouseDown = false;
      mouseOver = false;
      UpdateState();
    }

    #endregion Public Methods

    #region Protected Methods (10)

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing); // calls component.Dispose()
    }


    protected virtual void OnButtonDown()
    {
      if (ButtonDown != null)
      {
        ButtonDown(this, EventArgs.Empty);
      }
    }

    protected virtual void OnButtonUp()
    {
      if (ButtonUp != null)
      {
        ButtonUp(this, EventArgs.Empty);
      }
    }

    protected override void OnClick(EventArgs e)
    {
      if (Checkable)
      {
        Checked = !checkStateOnMouseDown;
      }
      base.OnClick(e);
    }


    protected override void OnEnabledChanged(EventArgs e)
    {
      base.OnEnabledChanged(e);
      // Runs after the base call so that State reads the new Enabled value and the Disabled tile
      // is chosen.
      UpdateState();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
      if (e.Button == MouseButtons.Left)
      {
        checkStateOnMouseDown = Checked;
        mouseDown = true;
        mouseOver = true;
        UpdateState();
      }
      base.OnMouseDown(e);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
      mouseHover = true;
      base.OnMouseEnter(e);
      UpdateState();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
      // Hover is cleared even while a press is held; mouseOver alone still decides Pressed.
      mouseHover = false;
      base.OnMouseLeave(e);
      UpdateState();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
      if (mouseDown)
      {
        bool oldMouseOver = mouseOver;

        // Hit-testing uses the Region when one is set, so a shaped button counts only its region
        // as inside. UpdateState runs only when inside/outside actually changes, so ButtonDown and
        // ButtonUp fire each time the held pointer crosses the edge.
        if (Region == null)
        {
          mouseOver = ClientRectangle.Contains(e.X, e.Y);
        }
        else
        {
          mouseOver = Region.IsVisible(e.X, e.Y);
        }

        if (mouseOver != oldMouseOver)
        {
          UpdateState();
        }
      }
      base.OnMouseMove(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
      if (e.Button == MouseButtons.Left)
      {
        // Trace for a checkable button. If it was unchecked at mouse-down, Checked stays false
        // here and OnClick then makes it true. If it was checked at mouse-down, it is set false
        // here and OnClick sets it to !true, which is false.
        if (Checkable && checkStateOnMouseDown == Checked && mouseDown && mouseOver)
        {
          Checked = false;
        }

        if (mouseDown && mouseOver)
        {
          OnClick(EventArgs.Empty);
        }

        // The press flags are cleared after OnClick, so the ButtonUp check in UpdateState sees the
        // Checked value the click just set.
        mouseDown = false;
        mouseOver = false;
        UpdateState();
      }

      base.OnMouseUp(e);
    }

    protected void UpdateImage()
    {
      // Example: a checked button under the pointer is Hover (1) plus 4, which gives tile 5.
      int imageIndex = (int)State;
      if (Checked)
      {
        imageIndex += 4;
      }
      ImageIndex = imageIndex;
    }

    #endregion Protected Methods

    #region Private Methods (1)

    private void UpdateState()
    {
      // While a checkable button is checked, neither event is raised. Trace: pressing an unchecked
      // toggle raises ButtonDown, but on release OnClick checks it first, so the matching ButtonUp
      // is not raised.
      if (oldState != ButtonState.Pressed && State == ButtonState.Pressed)
      {
        if (!Checkable || !Checked)
        {
          OnButtonDown();
        }
      }
      else if (oldState == ButtonState.Pressed && State != ButtonState.Pressed)
      {
        if (!Checkable || !Checked)
        {
          OnButtonUp();
        }
      }
      // Recorded after the comparisons, so the next call sees this call's state.
      oldState = State;

      UpdateImage();
    }

    #endregion Private Methods

    #endregion Methods
  }


}
