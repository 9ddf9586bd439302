namespace Britetec.VidosLite.Viewer
{
	/// <summary>
	/// Kept by MainStartup for the life of the program; nothing in it is called.
	/// </summary>
	public class WindowsMessageMonitor
	{
	}
}
