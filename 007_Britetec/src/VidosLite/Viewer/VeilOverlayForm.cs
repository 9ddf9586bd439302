using System.Windows.Forms;

namespace Britetec.VidosLite.Viewer
{
	/// <summary>
	/// Borderless cover window of one line. VeilOverlayHandler.VeilOverlay sets BackgroundImage and
	/// the screen's bounds; the image is stretched over the whole screen.
	/// </summary>
	public class VeilOverlayForm : Form
	{
		public VeilOverlayForm()
		{
			FormBorderStyle = FormBorderStyle.None;
			ControlBox = false;
			ShowIcon = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.Manual;
			DoubleBuffered = true;
			BackgroundImageLayout = ImageLayout.Stretch;
			Text = "Veil Overlay";
		}

		/// <summary>
		/// Set once the handler has moved the form onto its screen; until then it is not shown.
		/// </summary>
		public bool PositionIsSet { get; set; }

		protected override CreateParams CreateParams
		{
			get
			{
				CreateParams res = base.CreateParams;
				res.ExStyle |= 0x80; // WS_EX_TOOLWINDOW: out of the taskbar and the Alt+Tab list
				return res;
			}
		}
	}
}
