using System.Windows.Forms;

namespace Britetec.VidosLite.Viewer
{
	/// <summary>
	/// Borderless cover window of one line, as the banner window. VeilOverlayHandler.VeilOverlay
	/// sets BackgroundImage and the screen's bounds; the image is stretched over the whole screen.
	/// </summary>
	public class VeilOverlayForm : BannerOverlayForm
	{
		public VeilOverlayForm()
		{
			BackgroundImageLayout = ImageLayout.Stretch;
			Text = "Veil Overlay";
		}
	}
}
