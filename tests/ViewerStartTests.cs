using System.Windows.Forms;
using Britetec.VidosLite;
using Britetec.VidosLite.Viewer;
using Xunit;

namespace Tests
{
	public class ViewerStartTests
	{
		[Fact]
		public void StartsOneBorderlessFormPerScreenWithTheConfiguredLayout()
		{
			// Layout code 3 is the 3x3 grid on a 1280x1024 screen.
			Ui.Run(() => Config.SetInt32("monitors/monitor1/layout", 3, false));
			MainStartup startup = Ui.StartViewer(new string[0]);
			try
			{
				MonitorWall wall = (MonitorWall)Ui.Field(startup, "m_monitorWall");
				// Wait at most 5000 ms for the first form's layout to activate, since the tile
				// assertions below would run before the tiles exist.
				Assert.True(Ui.WaitFor(() => wall.MainForms[0].LayoutManagerInstance.Activated, 5000));
				Ui.Run(() =>
				{
					Assert.Equal(Screen.AllScreens.Length, wall.MainForms.Count);
					MainForm form = wall.MainForms[0];
					Assert.True(form.Visible);
					Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
					Assert.Equal(Display.GetScreens()[0].Bounds, form.Bounds);
					// A 3x3 grid gives 3 * 3 = 9 tiles.
					Assert.Equal(9, form.LayoutManagerInstance.ActiveControls.Count);
					Assert.All(form.LayoutManagerInstance.ActiveControls, tile => Assert.IsType<LayoutTile>(tile));
				});
			}
			finally
			{
				// Stop the viewer even when an assertion above throws.
				Ui.StopViewer(startup);
			}
		}
	}
}
