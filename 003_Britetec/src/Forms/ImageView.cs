/*
 * Shows a modal picker listing every image name returned by Appearance.GetImageList, with each row
 * owner-drawn as its image followed by its name. MeasureItem sizes each row to its image height
 * and DrawItem paints it. The Closing handler keeps the dialog open on OK until a row is chosen,
 * and Cancel clears the choice so SelectedImage reads null.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Britetec.Forms
{
    /// <summary>
    /// Form for showing the available image with name
    /// </summary>
    public class ImageView : Form
    {
        private System.Windows.Forms.ListBox imageList;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Button buttonCancel;
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Constructor
        /// </summary>
        public ImageView()
            : base()
        {
            // InitializeComponent creates imageList, so it has to run before the list is filled.
            InitializeComponent();
            imageList.Items.AddRange(Appearance.GetImageList());
        }

        /// <summary>
        /// Gets the selected image of the list
        /// </summary>
        public string SelectedImage
        {
            get
            {
                // Yields null when no row is selected, which includes every dialog closed with
                // Cancel.
                return imageList.SelectedItem as string;
            }
        }

        /// <summary>
        /// Dispose the window structure
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        // Force the user to select something, unless he selects cancel
        private void ImageView_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (this.DialogResult == DialogResult.OK && imageList.SelectedIndex == -1)
            {
                e.Cancel = true;
            }

            if (this.DialogResult == DialogResult.Cancel)
            {
                // Clearing the selection makes SelectedImage return null after a cancelled dialog,
                // even if a row was highlighted when Cancel was pressed.
                imageList.SelectedIndex = -1;
            }
        }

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

        private void imageList_DoubleClick(object sender, System.EventArgs e)
        {
            // Setting DialogResult closes the dialog the same way the OK button does, so the
            // Closing check still applies.
            this.DialogResult = DialogResult.OK;
        }

        private void imageList_DrawItem(object sender, System.Windows.Forms.DrawItemEventArgs e)
        {
            string resourceName = imageList.Items[e.Index].ToString();
            Image componentImage = Appearance.GetImage(resourceName);

            e.DrawBackground();
            // The one-pixel inset matches the two extra pixels MeasureItem adds per row. The name
            // starts one pixel to the right of the image, or at the inset when the resource has no
            // image.
            int xpos = e.Bounds.X + 1;
            int ypos = e.Bounds.Y + 1;

            if (componentImage != null)
            {
                e.Graphics.DrawImage(componentImage, xpos, ypos, componentImage.Width, componentImage.Height);
                xpos += componentImage.Width + 1;
            }
            e.Graphics.DrawString(resourceName, e.Font, new SolidBrush(e.ForeColor), xpos, ypos);
        }

        private void imageList_MeasureItem(object sender, System.Windows.Forms.MeasureItemEventArgs e)
        {
            string resourceName = imageList.Items[e.Index].ToString();
            Image componentImage = Appearance.GetImage(resourceName);
            // The extra pixels give one pixel above and one below the icon, matching the 1 pixel
            // offset used in DrawItem. Without an icon the default height stays.
            if (componentImage != null)
                e.ItemHeight = componentImage.Height + 2; // +1 pixel for DrawBackGround Rectangle
        }
    }
}
