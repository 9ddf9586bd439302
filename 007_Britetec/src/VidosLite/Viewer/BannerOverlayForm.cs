using System.Windows.Forms;

namespace Britetec.VidosLite.Viewer
{
	/// <summary>
	/// Borderless banner window of one line and position. BannerOverlayHandler.BannerOverlay sizes it
	/// to the scaled banner image it sets as BackgroundImage, which is shown at its own size.
	/// </summary>
	public class BannerOverlayForm : Form
	{
		public BannerOverlayForm()
		{
			FormBorderStyle = FormBorderStyle.None;
			ControlBox = false;
			ShowIcon = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.Manual;
			DoubleBuffered = true;
			BackgroundImageLayout = ImageLayout.None;
			Text = "Banner Overlay";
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
