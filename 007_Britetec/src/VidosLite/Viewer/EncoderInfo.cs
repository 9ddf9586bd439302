using System.Collections.Generic;
using System.Drawing;

namespace Britetec.VidosLite.Viewer
{
	/// <summary>
	/// One camera of a salvo: where to connect and what to show, plus the boxes marked on its
	/// detection images.
	/// </summary>
	public class EncoderInfo
	{
		/// <summary>
		/// lineId is the camera input (1-based), coderId the stream encoder (0 = the input's
		/// default stream), preset -1 = none. cameraIndex is the salvoCamera{XXX} number and
		/// salvoIndex the salvo{N} number, -1 when unknown.
		/// </summary>
		public EncoderInfo(string url, string progId, int lineId, int coderId, int preset, bool audio, bool audioBackchannel, int cameraIndex, int salvoIndex)
		{
			Url = url;
			ProgId = progId;
			LineId = lineId;
			CoderId = coderId;
			Preset = preset;
			Audio = audio;
			AudioBackchannel = audioBackchannel;
			CameraIndex = cameraIndex;
			SalvoIndex = salvoIndex;
		}

		public string Url { get; private set; }
		public string ProgId { get; private set; }
		/// <summary>
		/// Empty until the device is connected, then the device name.
		/// </summary>
		public string Name { get; set; } = "";
		public int LineId { get; private set; }
		public int CoderId { get; private set; }
		public int Preset { get; private set; }
		public bool Audio { get; private set; }
		public bool AudioBackchannel { get; private set; }
		public int CameraIndex { get; private set; }
		public int SalvoIndex { get; private set; }
		public Dictionary<BoundingBoxTypeEnum, Dictionary<ulong, RectangleF>> BoundingBoxes { get; set; } = new Dictionary<BoundingBoxTypeEnum, Dictionary<ulong, RectangleF>>();
		/// <summary>
		/// Set when a markup changed BoundingBoxes, reset once the change was reported.
		/// </summary>
		public bool BoundingBoxesChanged { get; set; }
	}
}
