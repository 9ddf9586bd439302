/*
 * Dialog that lists the names returned by Appearance.GetImageList in an owner-drawn list box, each
 * row showing the named image, if there is one, before its text. OK or a double-click accepts the
 * choice. The Closing handler keeps the dialog open when OK is chosen with nothing selected, and
 * clears the selection on Cancel. As a result, SelectedImage holds the chosen name after OK and is
 * null after Cancel.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;


namespace Britetec.Forms
{
  /// <summary>  
  /// This class is used to display already existing pictures.
  /// </summary>
  public class ImageView : Form
  {
    private System.Windows.Forms.Button buttonCancel;
    private System.Windows.Forms.Button buttonOK;
    private System.Windows.Forms.ListBox imageList;

    /// <summary>
    /// Required designer variable.
    /// </summary>
    private readonly System.ComponentModel.Container components = null;

    public ImageView()
    {
      //
      // Required for Windows Form Designer support
      //
      InitializeComponent();
      // Filled after InitializeComponent, which creates the list box. Each item's ToString text is
      // later passed to Appearance.GetImage.
      imageList.Items.AddRange(Appearance.GetImageList());
    }


    #region Properties (1)

    public string SelectedImage
    {
      get
      {
        return (string)imageList.SelectedItem;
      }
    }

    #endregion Properties




    #region Methods (11)

    #region Protected Methods (1)

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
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

    #endregion Protected Methods

    #region Private Methods (10)

    private void ImageView_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      // Closing with OK is blocked until an item is selected.
      if (DialogResult == DialogResult.OK && imageList.SelectedIndex == -1)
      {
        e.Cancel = true;
      }

      if (DialogResult == DialogResult.Cancel)
      {
        // Clearing the selection makes SelectedImage return null after Cancel.
        imageList.SelectedIndex = -1;
      }
    }

    #region Windows Form Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.imageList = new System.Windows.Forms.ListBox();
      this.buttonOK = new System.Windows.Forms.Button();
      this.buttonCancel = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // imageList
      // 
      this.imageList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                  | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.imageList.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawVariable;
      this.imageList.HorizontalScrollbar = true;
      this.imageList.Location = new System.Drawing.Point(8, 8);
      this.imageList.Name = "imageList";
      this.imageList.Size = new System.Drawing.Size(392, 342);
      this.imageList.TabIndex = 0;
      this.imageList.DoubleClick += new System.EventHandler(this.imageList_DoubleClick);
      this.imageList.MeasureItem += new System.Windows.Forms.MeasureItemEventHandler(this.imageList_MeasureItem);
      this.imageList.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.imageList_DrawItem);
      // 
      // buttonOK
      // 
      this.buttonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.buttonOK.FlatStyle = System.Windows.Forms.FlatStyle.System;
      this.buttonOK.Location = new System.Drawing.Point(232, 360);
      this.buttonOK.Name = "buttonOK";
      this.buttonOK.TabIndex = 1;
      this.buttonOK.Text = "OK";
      // 
      // buttonCancel
      // 
      this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.buttonCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
      this.buttonCancel.Location = new System.Drawing.Point(320, 360);
      this.buttonCancel.Name = "buttonCancel";
      this.buttonCancel.TabIndex = 2;
      this.buttonCancel.Text = "Cancel";
      // 
      // ImageView
      // 
      this.AcceptButton = this.buttonOK;
      this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
      this.CancelButton = this.buttonCancel;
      this.ClientSize = new System.Drawing.Size(408, 390);
      this.Controls.Add(this.buttonCancel);
      this.Controls.Add(this.buttonOK);
      this.Controls.Add(this.imageList);
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "ImageView";
      this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = "ImageView";
      this.Closing += new System.ComponentModel.CancelEventHandler(this.ImageView_Closing);
      this.ResumeLayout(false);
    }
    #endregion

    private void imageList_DoubleClick(object sender, EventArgs e)
    {
      // Setting DialogResult closes the modal dialog through Closing, so a double-click with
      // nothing selected does not close it.
      DialogResult = DialogResult.OK;
    }

    private void imageList_DrawItem(object sender, DrawItemEventArgs e)
    {
      String rtn = imageList.Items[e.Index].ToString();
      Image icon = Appearance.GetImage(rtn);
      e.DrawBackground();
      // Rows are inset one pixel. With a 16-pixel icon at bounds x 0, the icon sits at x 1 and the
      // text at x 18.
      int x = e.Bounds.X + 1;
      int y = e.Bounds.Y + 1;
      if (icon != null)
      {
        e.Graphics.DrawImage(icon, x, y, icon.Width, icon.Height);
        x += icon.Width + 1;
      }
      e.Graphics.DrawString(rtn, e.Font, new SolidBrush(e.ForeColor), x, y);
    }

    private void imageList_MeasureItem(object sender, MeasureItemEventArgs e)
    {
      // Called for each item because DrawMode is OwnerDrawVariable. Rows without an image keep the
      // default height.
      String rtn = imageList.Items[e.Index].ToString();
      Image icon = Appearance.GetImage(rtn);      
      // With an icon, the row height is the icon height plus one pixel above and one below.
      if (icon != null)
      {
        e.ItemHeight = icon.Height + 2;
      }
    }

    #endregion Private Methods

    #endregion Methods
  }
}
