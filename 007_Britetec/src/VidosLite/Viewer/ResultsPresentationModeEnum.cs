namespace Britetec.VidosLite.Viewer
{
	/// <summary>
	/// Steps of the full overlay's presentation of one detection image, in the order they run.
	/// </summary>
	public enum ResultsPresentationModeEnum
	{
		OverviewWithOverlay,
		ZoomInWithOverlay,
		OriginalZoom,
		MaxZoomWithOverlay,
		ZoomOutWithOverlay
	}
}
