namespace Britetec.VidosLite.Viewer
{
	/// <summary>
	/// Kind of a box on a detection image. The values are stored as numbers in salvo{N}ExtData and
	/// boxes are painted in this order, so they must stay fixed.
	/// </summary>
	public enum BoundingBoxTypeEnum
	{
		Detection = 0,
		DetectionTruePositive = 1,
		DetectionFalsePositive = 2,
		MarkupPreview = 3,
		MarkupTruePositive = 4,
		MarkupFalsePositive = 5,
		MarkupFalseNegative = 6
	}
}
