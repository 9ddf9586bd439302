/*
 * Shows a modal, borderless message dialog with image buttons and an optional "don't show again"
 * box whose state is kept in Config under a path the caller passes. The static Show overloads
 * build an instance, add its buttons, then set Text, which measures the message and sizes the
 * form, the button row and the check box. The buttons and the DontShowAgainVisible choice must
 * therefore be in place before Text is set. Clicking a button stores its Tag in the shared static
 * result and disposes the form, ending ShowDialog. A timeout closes the form instead, so the
 * result stays None.
 */
#region Using directives

using Britetec.Forms;
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

#endregion

namespace Britetec.VidosLite
{
	public class MyMessageBox : Form
	{

		#region Protected Fields

		/// <summary>
		/// Each new box copies this into its Icon in the constructor, so it must be assigned before
		/// the first Show to have any effect.
		/// </summary>
		public static Icon DefaultIcon;
		protected Label Caption;
		protected ImageButton[] buttons;
		protected ImageButton m_checkBox;
		protected Label m_checkBoxText;
		protected bool m_dontShowAgainVisible;
		protected ShadowPanel panel;
		/// <summary>
		/// Extra height that layout adds to the form; it stays 0 unless a derived class sets it.
		/// </summary>
		protected int progressHeight;
		protected static ToolTip tooltip = new ToolTip();
		#endregion

		#region Private Fields

		private readonly Container components = null;
		/// <summary>
		/// Static, so every box shares it; Show resets it to None just before ShowDialog and reads
		/// it right after.
		/// </summary>
		private static DialogResult result;
		private Label label1;
		private ShadowBox messageArea;
		#endregion

		#region Constructor

		public MyMessageBox()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			Caption.Font = new Font(Font.FontFamily, 10);
			BackColor = Appearance.BackColor;
			ForeColor = Color.White;

			StartPosition = FormStartPosition.CenterParent;
			Icon = DefaultIcon;
			
			// Lets a click on the caption text next to the check box toggle it as well.
			m_checkBoxText.Click += new EventHandler(m_checkBoxText_Click);
		}
		#endregion

		#region Public Properties

		public bool DontShowAgain
		{
			get { return m_checkBox.Checked; }
			set { m_checkBox.Checked = value; }
		}
		
		public bool DontShowAgainVisible
		{
			get { return m_dontShowAgainVisible; }
			set { m_dontShowAgainVisible = value; }
		}
		
		#endregion
		
		#region Public Methods

		new public string Text
		{
			get { return label1.Text; }
			set
			{
				label1.Text = value;
				layout();
			}
		}

		static public DialogResult Show(string text, string _caption, MessageBoxButtons buttons)
		{
			return Show(text, _caption, buttons, null, 0);
		}
		
		static public DialogResult Show(string text, string _caption, MessageBoxButtons buttons, string xpath, int timeout)
		{
			return Show(text, _caption, buttons, xpath, ContentAlignment.TopLeft, timeout);
		}
		
		/// <summary>
		/// Returns Ignore without showing anything when the flag stored at xpath is already set,
		/// and None when the timeout closes the box. Otherwise it returns the clicked button's Tag.
		/// Only OK and OKCancel are handled; any other button set throws
		/// InvalidEnumArgumentException.
		/// </summary>
		static public DialogResult Show(string text, string _caption, MessageBoxButtons buttons, string xpath, ContentAlignment messageAlign, int timeout)
		{
			MyMessageBox mb = new MyMessageBox();
			mb.Caption.Text = _caption;
			
			if (xpath != null)
			{
				mb.DontShowAgainVisible = true;
				mb.DontShowAgain = Config.GetBool(xpath, false);
				if (mb.DontShowAgain)
					return DialogResult.Ignore;
			}
			else
				mb.DontShowAgainVisible = false;
			
			switch (buttons)
			{
				case MessageBoxButtons.OK:
					mb.buttons = new ImageButton[1];
					mb.buttons[0] = new ImageButton();
					mb.buttons[0].Images = "Button_Apply.png";
					mb.buttons[0].Tag = DialogResult.OK;
					tooltip.SetToolTip(mb.buttons[0], "OK");
					break;
				case MessageBoxButtons.OKCancel:
					mb.buttons = new ImageButton[2];
					mb.buttons[0] = new ImageButton();
					mb.buttons[0].Images = "Button_Apply.png";
					mb.buttons[0].Tag = DialogResult.OK;
					mb.buttons[1] = new ImageButton();
					mb.buttons[1].Images = "Button_Cancel.png";
					mb.buttons[1].Tag = DialogResult.Cancel;
					tooltip.SetToolTip(mb.buttons[0], "OK");
					tooltip.SetToolTip(mb.buttons[1], "Cancel");
					break;
				default: throw new InvalidEnumArgumentException();
			}
			foreach (ImageButton button in mb.buttons)
			{
				button.Click += mb.MessageBox_Close;
				mb.panel.Controls.Add(button);
			}
			// Enter clicks the first button, and with two buttons Escape clicks the second; both
			// routes end in MessageBox_Close.
			mb.AcceptButton = mb.buttons[0];
			if (mb.buttons.Length > 1) mb.CancelButton = mb.buttons[1];

			// Must come after the buttons are created and DontShowAgainVisible is chosen, because
			// the Text setter runs layout, which places the buttons and the check box.
			mb.Text = text;
			
			mb.label1.TextAlign = messageAlign;

			Timer t = null;
			if (timeout > 0)
			{
				t = new Timer();
				// Converts seconds to milliseconds, so 5 becomes 5000; the Windows Forms timer
				// ticks on the UI thread, so it can close the dialog directly.
				t.Interval = timeout * 1000;
				t.Tick += (a, b) => { mb.Close(); };
				t.Start();
			}

			result = DialogResult.None;
			mb.ShowDialog();

			if (t != null) t.Dispose();
			
			// Whenever an xpath was given, the flag is written back, whether or not the user
			// changed it.
			if (mb.DontShowAgainVisible)
				Config.SetBool(xpath, mb.DontShowAgain, false);
			return result;
		}
		#endregion

		#region Protected Methods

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

		protected void MessageBox_Close(object sender, EventArgs e)
		{
			// Show stores each button's DialogResult in its Tag.
			result = (DialogResult)((Control)sender).Tag;
			// Disposing tears the form down, which ends the modal ShowDialog call in Show.
			Dispose(true);
		}

		#endregion

		#region Private Methods

		private void InitializeComponent()
		{
			this.panel = new ShadowPanel();
			this.m_checkBoxText = new System.Windows.Forms.Label();
			this.m_checkBox = new ImageButton();
			this.label1 = new Label();
			this.Caption = new Label();
			this.messageArea = new ShadowBox();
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
			this.m_checkBoxText.Anchor = AnchorStyles.None;
			this.m_checkBoxText.AutoSize = true;
			this.m_checkBoxText.Location = new System.Drawing.Point(20, 235);
			this.m_checkBoxText.Name = "m_checkBoxText";
			this.m_checkBoxText.Size = new System.Drawing.Size(35, 13);
			this.m_checkBoxText.TabIndex = 2;
			this.m_checkBoxText.Text = "Don\'t show again";
			// 
			// m_checkBox
			// 
			this.m_checkBox.Anchor = AnchorStyles.None;
			this.m_checkBox.DialogResult = System.Windows.Forms.DialogResult.None;
			this.m_checkBox.HasRegion = true;
			this.m_checkBox.ImageCount = 9;
			this.m_checkBox.ImageIndex = 0;
			this.m_checkBox.Images = "Button_Select_Burnjob.png";
			this.m_checkBox.Location = new System.Drawing.Point(5, 232);
			this.m_checkBox.Name = "m_checkBox";
			this.m_checkBox.Size = new System.Drawing.Size(16, 16);
			this.m_checkBox.TabIndex = 1;
			this.m_checkBox.Checkable = true;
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

		private void layout()
		{
			Graphics g = CreateGraphics();
			g.PageUnit = GraphicsUnit.Pixel;
			SizeF size = g.MeasureString(Text, Font);
			g.Dispose();
			if (size.Width < 200)
				size.Width = 200;
			label1.Size = new Size((int)(size.Width * 1.1f), (int)(size.Height * 1.1f));
			label1.TextAlign = ContentAlignment.MiddleLeft;
			// Adds fixed margins of 72 pixels of width and 120 of height, plus progressHeight. A
			// message measuring 150 by 20 is widened to the 200 minimum, which gives a 220 by 22
			// label and a 292 by 142 form.
			Size = new Size(label1.Width + 8 + 16 + 48, label1.Height + 8 + 56 + 32 + 16 + 8 + progressHeight);
			if (Size.Height < 136)
				Size = new Size(Size.Width, 136);
			// Position all buttons
			if (buttons != null)
			{
				// Right-aligns the buttons 40 pixels apart, leaving a 40-pixel right margin. Two
				// buttons on a 292-wide form sit at x 172 and 212, 52 pixels above the bottom
				// edge.
				int x = Width - buttons.Length * 40 - 40;
				foreach (ImageButton button in buttons)
				{
					button.Location = new Point(x, Height - 52);
					x += 40;
				}
				if (DontShowAgainVisible)
				{
					// Puts the check box at the caption's left edge, vertically centred on the
					// first button, with its text one pixel to the right.
					m_checkBox.Location = new Point(Caption.Location.X, buttons[0].Location.Y + (buttons[0].Height - m_checkBox.Height) / 2);
					m_checkBoxText.Location = new Point(m_checkBox.Location.X + m_checkBox.Width + 1, m_checkBox.Location.Y + 2);
				}
				else
				{
					// When buttons is null neither branch runs, so the check box keeps its
					// designer position and visibility.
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
