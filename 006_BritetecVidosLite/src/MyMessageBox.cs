/*
 * Shows a borderless modal dialog with a caption, a message, and image buttons for OK or
 * OK/Cancel. It can also show a "don't show again" check box whose state is stored in Config under
 * an xpath, and it can close itself after a timeout in seconds. The static Show builds an
 * instance, adds the buttons to the panel, then sets Text, which runs layout to size the form from
 * the measured message and place the buttons and check box. A button click stores that button's
 * Tag in the shared static result and disposes the form, which ends ShowDialog so Show can return
 * the value.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using Util;
using System.Threading;

namespace Britetec.VidosLite
{
    public class MyMessageBox : Form
    {
        /// <summary>
        /// Copied into Icon by the constructor, so it must be assigned before the first dialog is
        /// created.
        /// </summary>
        public static System.Drawing.Icon DefaultIcon;

        public MyMessageBox()
        {
            InitializeComponent();

            Caption.Font = new System.Drawing.Font(Font.FontFamily, 10);

            BackColor = Appearance.BackColor;
            ForeColor = System.Drawing.Color.White;
            StartPosition = FormStartPosition.CenterParent;
            Icon = MyMessageBox.DefaultIcon;
            // Clicking the label toggles the image check box as if the box itself were clicked.
            m_checkBoxText.Click += m_checkBoxText_Click;
        }

   
        public bool DontShowAgain
        {
            get
            {
                return m_checkBox.Checked;
            }
            set
            {
                m_checkBox.Checked = value;
            }
        }

        /// <summary>
        /// Only stored here; layout reads it to position or hide the check box, so it must be set
        /// before Text.
        /// </summary>
        public bool DontShowAgainVisible
        {
            get
            {
                return m_dontShowAgainVisible;
            }
            set
            {
                m_dontShowAgainVisible = value;
            }
        }

        /// <summary>
        /// Hides Form.Text: sets the message label and re-runs layout on every assignment.
        /// </summary>
        public new string Text
        {
            get
            {
                return label1.Text;
            }
            set
            {
                label1.Text = value;
                layout();
            }
        }

        public static DialogResult Show(string text, string _caption, MessageBoxButtons buttons)
        {
            return Show(text, _caption, buttons, null, 0);
        }

        /// <summary>
        /// A null xpath hides the check box; a timeout of 0 or less means the dialog never closes
        /// by itself.
        /// </summary>
        public static DialogResult Show(string text, string _caption, MessageBoxButtons buttons, string xpath, int timeout)
        {
            return Show(text, _caption, buttons, xpath, System.Drawing.ContentAlignment.TopLeft, timeout);
        }

        #region Fields

        protected System.Windows.Forms.Label Caption;
        protected Britetec.Forms.ImageButton[] buttons;
        protected Britetec.Forms.ImageButton m_checkBox;
        protected Label m_checkBoxText;
        protected bool m_dontShowAgainVisible;
        protected Britetec.Forms.ShadowPanel panel;
        private System.Windows.Forms.Label label1;
        private Britetec.Forms.ShadowBox messageArea;
        protected int progressHeight;
        private readonly System.ComponentModel.Container components;
        /// <summary>
        /// Shared by every instance; MessageBox_Close writes it and Show reads it after ShowDialog
        /// returns.
        /// </summary>
        private static System.Windows.Forms.DialogResult result;
        protected static ToolTip tooltip = new ToolTip();

        #endregion

        public static DialogResult Show(string text, string _caption, MessageBoxButtons buttons, string xpath, System.Drawing.ContentAlignment messageAlign, int timeout)
        {
            MyMessageBox mb = new MyMessageBox();
            mb.Caption.Text = _caption;

            if(xpath != null)
            {
                mb.DontShowAgainVisible = true;
                // If the stored flag is already true, the dialog is never shown and the caller
                // gets Ignore.
                mb.DontShowAgain = Config.GetBool(xpath, false);
                if(mb.DontShowAgain)
                    return DialogResult.Ignore;
            }
            else
                mb.DontShowAgainVisible = false;

            switch (buttons)
            {
                case MessageBoxButtons.OK:
                    mb.buttons = new Britetec.Forms.ImageButton[1];
                    mb.buttons[0] = new Britetec.Forms.ImageButton();
                    mb.buttons[0].Images = "Button_Apply.png";
                    mb.buttons[0].Tag = DialogResult.OK;
                    tooltip.SetToolTip(mb.buttons[0], tr("OK"));
                    break;

                case MessageBoxButtons.OKCancel:
                    
                    mb.buttons = new Britetec.Forms.ImageButton[2];
                    mb.buttons[0] = new Britetec.Forms.ImageButton();
                    mb.buttons[0].Images = "Button_Apply.png";
                    mb.buttons[0].Tag = DialogResult.OK;
                    mb.buttons[1] = new Britetec.Forms.ImageButton();
                    mb.buttons[1].Images = "Button_Cancel.png";
                    mb.buttons[1].Tag = DialogResult.Cancel;
                    tooltip.SetToolTip(mb.buttons[0], tr("OK"));
                    tooltip.SetToolTip(mb.buttons[1], tr("Cancel"));
                    break;

                default:
                    // Any button set other than OK and OKCancel, such as YesNo, throws.
                    throw new System.ComponentModel.InvalidEnumArgumentException();
            }

            foreach(Britetec.Forms.ImageButton button in mb.buttons)
            {
                button.Click += mb.MessageBox_Close;
                mb.panel.Controls.Add(button);
            }
            // Enter triggers the first button; Escape triggers the second, but only when there are
            // two.
            mb.AcceptButton = mb.buttons[0];
            if (mb.buttons.Length > 1)
                mb.CancelButton = mb.buttons[1];
            // Must come after the buttons and DontShowAgainVisible are set, because layout
            // positions both.
            mb.Text = text;
            mb.label1.TextAlign = messageAlign;

            
            System.Windows.Forms.Timer timer = null;

            if (timeout > 0)
            {
                timer = new System.Windows.Forms.Timer();
                // The interval is in milliseconds, so a timeout of 5 becomes 5000.
                timer.Interval = timeout * 1000;
                timer.Tick += (object sender, EventArgs e) => { mb.Close(); };
                timer.Start();
            }

            // Resetting the value first means that a close by the timer returns None rather than
            // the result of an earlier dialog.
            result = DialogResult.None;
            mb.ShowDialog();

            if (timer != null)
                timer.Dispose();

            if (mb.DontShowAgainVisible)
            {
                // Writes the check box state back under the same xpath, so a later Show with that
                // xpath can skip the dialog.
                Config.SetBool(xpath, mb.DontShowAgain, false);
            }
            return result;
        }

        protected static string tr(string text)
        {
            return Translator.Translate("MessageBox", text);
        }

        protected override void Dispose( bool disposing )
        {
            if( disposing && components != null ) 
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        protected void MessageBox_Close(object sender, EventArgs e)
        {
            // The Tag holds the DialogResult assigned in Show; disposing the form ends the modal
            // loop.
            result = (DialogResult)(((Britetec.Forms.ImageButton)sender).Tag);
            Dispose(true);
        }

        #region Windows generated code

        private void InitializeComponent()
        {
            this.panel = new Britetec.Forms.ShadowPanel();
            this.m_checkBoxText = new System.Windows.Forms.Label();
            this.m_checkBox = new Britetec.Forms.ImageButton();
            this.label1 = new System.Windows.Forms.Label();
            this.Caption = new System.Windows.Forms.Label();
            this.messageArea = new Britetec.Forms.ShadowBox();
            this.panel.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel
            // 
            this.panel.Border = 0;
            this.panel.Controls.Add(this.m_checkBoxText);
            this.panel.Controls.Add(this.m_checkBox);
            this.panel.Controls.Add(this.label1);
            this.panel.Controls.Add(this.Caption);
            this.panel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel.Location = new System.Drawing.Point(0, 0);
            this.panel.Name = "panel";
            this.panel.Size = new System.Drawing.Size(292, 260);
            this.panel.TabIndex = 0;
            this.panel.TopExtraBorder = 0;
            // 
            // m_checkBoxText
            // 
            this.m_checkBoxText.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.m_checkBoxText.AutoSize = true;
            this.m_checkBoxText.Location = new System.Drawing.Point(20, 235);
            this.m_checkBoxText.Name = "m_checkBoxText";
            this.m_checkBoxText.Size = new System.Drawing.Size(35, 13);
            this.m_checkBoxText.TabIndex = 2;
            this.m_checkBoxText.Text = MyMessageBox.tr("Don\'t show again");
            // 
            // m_checkBox
            // 
            this.m_checkBox.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.m_checkBox.Checkable = true;
            this.m_checkBox.DialogResult = System.Windows.Forms.DialogResult.None;
            this.m_checkBox.HasRegion = true;
            this.m_checkBox.ImageCount = 9;
            this.m_checkBox.ImageIndex = 0;
            this.m_checkBox.Images = "Button_Select_Burnjob.png";
            this.m_checkBox.Location = new System.Drawing.Point(5, 232);
            this.m_checkBox.Name = "m_checkBox";
            this.m_checkBox.Size = new System.Drawing.Size(16, 16);
            this.m_checkBox.TabIndex = 1;
            this.m_checkBox.Text = "imageButton1";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(27, 49);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(216, 180);
            this.label1.TabIndex = 0;
            this.label1.Text = "label1";
            // 
            // Caption
            // 
            this.Caption.Location = new System.Drawing.Point(20, 17);
            this.Caption.Name = "Caption";
            this.Caption.Size = new System.Drawing.Size(173, 21);
            this.Caption.TabIndex = 0;
            // 
            // messageArea
            // 
            this.messageArea.Border = 1;
            this.messageArea.DarkEdgeColor = System.Drawing.Color.Empty;
            this.messageArea.LightEdgeColor = System.Drawing.Color.Empty;
            this.messageArea.Location = new System.Drawing.Point(8, 24);
            this.messageArea.Name = "messageArea";
            this.messageArea.Size = new System.Drawing.Size(276, 224);
            this.messageArea.TabIndex = 0;
            // 
            // MessageBox
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(292, 260);
            this.Controls.Add(this.panel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "MessageBox";
            this.Text = "MessageBox";
            this.panel.ResumeLayout(false);
            this.panel.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion

        #region Implementation

        /// <summary>
        /// Sizes the label to 1.1 times the measured text, with a minimum width of 200, then adds
        /// fixed margins to get the form size. For example, text measured at 150x20 becomes 200x20,
        /// giving a 220x22 label and a 292x142 form (plus progressHeight).
        /// </summary>
        void layout()
        {
            System.Drawing.Graphics g = CreateGraphics();
            g.PageUnit = System.Drawing.GraphicsUnit.Pixel;

            // Text here is the overriding property, so the message itself is measured, not the
            // window title.
            System.Drawing.SizeF textSize = g.MeasureString(Text, Font);
            g.Dispose();

            if (textSize.Width < 200f)
                textSize.Width = 200f;

            label1.Size = new System.Drawing.Size((int)(textSize.Width*1.1f), (int)(textSize.Height*1.1f));
            label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            Size = new System.Drawing.Size(label1.Width + 8 + 16 + 48, label1.Height + 8 + 56 + 32 + 16 + 8 + progressHeight);
            // The form height never drops below 136.
            if (Size.Height < 136)
                Size = new System.Drawing.Size(Size.Width, 136);

            if (buttons != null)
            {
                // Buttons are right-aligned 40 px apart and 52 px above the bottom; for a width of
                // 292 and two buttons, x is 172 and then 212.
                int x = Width - buttons.Length*40 - 40;
                foreach(Britetec.Forms.ImageButton button in buttons)
                {
                    button.Location = new System.Drawing.Point(x, Height - 52);
                    x += 40;
                }

                if (DontShowAgainVisible)
                {
                    // Lines the check box up with the caption's left edge and centres it
                    // vertically on the first button.
                    m_checkBox.Location = new System.Drawing.Point(Caption.Location.X,buttons[0].Location.Y + (buttons[0].Height - m_checkBox.Height)/2);
                    m_checkBoxText.Location = new System.Drawing.Point(m_checkBox.Location.X + m_checkBox.Width + 1, m_checkBox.Location.Y + 2);
                }
                else
                {
                    // The check box is hidden only in this branch, so with a null buttons array it
                    // keeps its designer position and visibility.
                    m_checkBox.Visible = false;
                    m_checkBoxText.Visible = false;
                }
            }   
        }

        private void m_checkBoxText_Click(object sender, EventArgs e)
        {
            m_checkBox.Checked = !m_checkBox.Checked;
        }

        #endregion
    }
}
