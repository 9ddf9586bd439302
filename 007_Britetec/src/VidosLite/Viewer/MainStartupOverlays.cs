using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Britetec.VidosLite.Viewer
{
	/// <summary>
	/// What joins the overlays to config: the markups saved to salvo{N}ExtData, and the banner
	/// salvos.
	/// </summary>
	public partial class MainStartup
	{
		private List<BannerSalvo> m_bannerSalvos = new List<BannerSalvo>();
		private Timer m_bannerSalvoTimer = null;
		private int m_bannerSalvoElapsedS = 0;

		/// <summary>
		/// Writes the markups of every camera of each salvo as GetSalvoFromConfig reads them:
		/// cameras split by '|', boxes by ' ', each box "type;left;top;width;height". The detection
		/// boxes come from the detector again and are not kept.
		/// </summary>
		private static void FullOverlayHandler_BoundingBoxesChanged(List<int> salvoIndexes)
		{
			foreach (int salvoId in salvoIndexes)
			{
				List<EncoderInfo> encoderInfos = s_stimulator != null ? s_stimulator.GetEncoderInfos(salvoId) : null;
				if (encoderInfos == null)
					continue;
				List<string> cameras = new List<string>();
				foreach (EncoderInfo encoderInfo in encoderInfos)
				{
					List<string> boxes = new List<string>();
					foreach (KeyValuePair<BoundingBoxTypeEnum, Dictionary<ulong, RectangleF>> boxesOfType in encoderInfo.BoundingBoxes)
					{
						if (boxesOfType.Key < BoundingBoxTypeEnum.MarkupPreview)
							continue;
						foreach (RectangleF box in boxesOfType.Value.Values)
							boxes.Add(string.Format(CultureInfo.InvariantCulture, "{0};{1};{2};{3};{4}", (int)boxesOfType.Key, box.Left, box.Top, box.Width, box.Height));
					}
					cameras.Add(string.Join(" ", boxes));
				}
				Config.SetString(string.Format("salvo{0}ExtData", salvoId), string.Join("|", cameras), false);
			}
		}

		/// <summary>
		/// One banner salvo per line from config line{L}/bannerSalvo (the numbers NN of the config
		/// folder's BannerNN.jpg, split by ' '), line{L}/bannerSalvoCycleTimeS (10) and
		/// line{L}/bannerSalvoPosition (0 top, 1 centre, 2 bottom), stepped once a second as the
		/// stimulator steps the salvos.
		/// </summary>
		private void StartBannerSalvos()
		{
			for (int lineId = 1; lineId <= m_monitorWall.MainForms.Count; lineId++)
			{
				string salvoKey = string.Format("line{0}/bannerSalvo", lineId);
				List<int> bannerIndexes = new List<int>();
				foreach (string bannerIndex in Config.GetString(salvoKey, "").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
				{
					int index;
					if (int.TryParse(bannerIndex, out index))
						bannerIndexes.Add(index);
				}
				if (bannerIndexes.Count > 0)
					m_bannerSalvos.Add(new BannerSalvo(-1, lineId, (BannerPositionType)Config.GetInt32(salvoKey + "Position", 0), Math.Max(Config.GetInt32(salvoKey + "CycleTimeS", 10), 1), bannerIndexes));
			}
			if (m_bannerSalvos.Count == 0)
				return;
			m_bannerSalvoTimer = new Timer();
			m_bannerSalvoTimer.Interval = 1000;
			m_bannerSalvoTimer.Tick += BannerSalvoTimer_Tick;
			m_bannerSalvoTimer.Start();
			BannerSalvoTimer_Tick(null, EventArgs.Empty);
		}

		private void BannerSalvoTimer_Tick(object sender, EventArgs e)
		{
			foreach (BannerSalvo bannerSalvo in m_bannerSalvos)
			{
				int bannerIndex;
				if (bannerSalvo.GetNext(m_bannerSalvoElapsedS, out bannerIndex))
					BannerSalvo.FireBannerSalvoStateChanged(bannerSalvo.LineId, bannerSalvo.BannerPosition, bannerIndex);
			}
			m_bannerSalvoElapsedS++;
		}
	}
}
