using System;
using System.Collections.Generic;
using System.Drawing;
using Britetec.Util;

namespace Britetec.VidosLite.Viewer
{
	/// <summary>
	/// A salvo whose tile is analysed after each switch. Its ImageProcessor's images and results
	/// are passed on, keyed by line and coder and with the camera shown, through static events.
	/// </summary>
	public class ImageProcessingSalvo : Salvo
	{
		public delegate void ImageAvailableDelegate(int lineId, int coderId, EncoderInfo encoder, DateTime timeStampUtc, int localTimeOffsetS, Bitmap image, Rectangle imageRectangle);
		public static event ImageAvailableDelegate ImageAvailable;

		public delegate void ResultsAvailableDelegate(int lineId, int coderId, DetectionResult[] results);
		public static event ResultsAvailableDelegate ResultsAvailable;

		private ImageProcessor m_imageProcessor = null;
		/// <summary>
		/// The camera switched to on the last step, until its snapshot is taken on the next one.
		/// </summary>
		private EncoderInfo m_switchedEncoder = null;
		private EncoderInfo m_imageEncoder = null;
		private ulong m_imageId = 0;

		/// <summary>
		/// Without an image processor (no detector registered) it runs as a plain salvo.
		/// </summary>
		public ImageProcessingSalvo(ImageProcessor imageProcessor, int salvoId, int lineId, int coderId, int cycleTimeS, List<EncoderInfo> encoderInfos, int preferredCoder)
			: base(salvoId, lineId, coderId, cycleTimeS, encoderInfos, preferredCoder)
		{
			m_imageProcessor = imageProcessor;
			if (m_imageProcessor != null)
			{
				m_imageProcessor.ImageAvailable += ImageProcessor_ImageAvailable;
				m_imageProcessor.ResultsAvailable += ImageProcessor_ResultsAvailable;
			}
		}

		public Type GetDetectorType()
		{
			return m_imageProcessor?.GetDetectorType();
		}

		/// <summary>
		/// Runs on the stimulator's timer, that is on the UI thread, where the processor's own
		/// timer must be started. The snapshot is taken one step after the switch, so that the new
		/// camera is on the tile.
		/// </summary>
		public override bool GetNext(int elapsedS, out EncoderInfo next, out bool presetOnly)
		{
			if (m_imageProcessor != null)
			{
				m_imageProcessor.Start();
				if (m_switchedEncoder != null)
				{
					m_imageEncoder = m_switchedEncoder;
					m_switchedEncoder = null;
					try
					{
						m_imageProcessor.Trigger(false);
					}
					catch (Exception ex)
					{
						Logger.Log(Logger.LogType.Warning, "No snapshot of line {0} coder {1}: {2}", LineId, CoderId, ex.Message);
					}
				}
			}
			bool result = base.GetNext(elapsedS, out next, out presetOnly);
			if (result) m_switchedEncoder = next;
			return result;
		}

		public override void Cleanup()
		{
			if (m_imageProcessor != null)
			{
				m_imageProcessor.ImageAvailable -= ImageProcessor_ImageAvailable;
				m_imageProcessor.ResultsAvailable -= ImageProcessor_ResultsAvailable;
				m_imageProcessor.Stop();
			}
			base.Cleanup();
		}

		private void ImageProcessor_ImageAvailable(int lineId, int coderId, ulong id, DateTime timeStampUtc, int localTimeOffsetS, Bitmap image, Rectangle imageRectangle)
		{
			m_imageId = id;
			if (ImageAvailable != null) ImageAvailable(lineId, coderId, m_imageEncoder, timeStampUtc, localTimeOffsetS, image, imageRectangle);
		}

		/// <summary>
		/// Results of an older image would be drawn on the new one, so only the last image's pass.
		/// </summary>
		private void ImageProcessor_ResultsAvailable(ulong id, DetectionResult[] results)
		{
			if (id == m_imageId && ResultsAvailable != null) ResultsAvailable(LineId, CoderId, results);
		}
	}
}
