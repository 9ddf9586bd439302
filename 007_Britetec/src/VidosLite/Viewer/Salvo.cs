using System;
using System.Collections.Generic;

namespace Britetec.VidosLite.Viewer
{
	/// <summary>
	/// A camera sequence on one tile (line, coder), stepped by the stimulator's 1 s timer. Each
	/// camera is shown for the cycle time, in list order, starting with the first.
	/// </summary>
	public class Salvo
	{
		public delegate void SalvoPauseStateChangedDelegate(int lineId, int coderId, int waitingTimeS);
		/// <summary>
		/// Raised on every pause change with the seconds still to wait: Int32.MaxValue until
		/// continued, 0 when the salvo runs again.
		/// </summary>
		public static event SalvoPauseStateChangedDelegate SalvoPauseStateChanged;

		private int m_lineId = 0;
		private int m_coderId = 0;
		private int m_cycleTimeS = 0;
		private List<EncoderInfo> m_encoderInfos = null;
		private int m_startS = -1;
		private int m_currentIndex = -1;
		private DateTime m_resumeTime = DateTime.MinValue;
		private bool m_paused = false;
		private bool m_held = false;

		/// <summary>
		/// salvoId is the salvo{N} number or -1; the cameras carry it as SalvoIndex. preferredCoder
		/// is the tile's own coder and does not change the stepping.
		/// </summary>
		public Salvo(int salvoId, int lineId, int coderId, int cycleTimeS, List<EncoderInfo> encoderInfos, int preferredCoder)
		{
			m_lineId = lineId;
			m_coderId = coderId;
			m_cycleTimeS = cycleTimeS;
			m_encoderInfos = encoderInfos;
		}

		public int LineId { get { return m_lineId; } }
		public int CoderId { get { return m_coderId; } }

		/// <summary>
		/// No switching while now is before this time. DateTime.MaxValue pauses until set again.
		/// </summary>
		public DateTime ResumeTime
		{
			get { return m_resumeTime; }
			set
			{
				m_resumeTime = value;
				m_paused = value > DateTime.Now;
				int waitingTimeS = 0;
				if (value == DateTime.MaxValue) waitingTimeS = Int32.MaxValue;
				else if (m_paused) waitingTimeS = (int)Math.Ceiling((value - DateTime.Now).TotalSeconds);
				FireSalvoPauseStateChanged(waitingTimeS);
			}
		}

		public List<EncoderInfo> EncoderInfos { get { return m_encoderInfos; } }

		public List<string> GetEncoderUrls()
		{
			return m_encoderInfos.ConvertAll(encoderInfo => encoderInfo.Url);
		}

		/// <summary>
		/// Returns true when the tile should switch to next, as BannerSalvo does: only when the
		/// camera index for this time changes. presetOnly is set when next is the same device,
		/// input and stream as before and only its preset moves. After a pause the camera shown
		/// keeps a full cycle.
		/// </summary>
		public virtual bool GetNext(int elapsedS, out EncoderInfo next, out bool presetOnly)
		{
			next = null;
			presetOnly = false;
			if (DateTime.Now < m_resumeTime)
			{
				m_held = true;
				return false;
			}
			if (m_paused)
			{
				m_paused = false;
				FireSalvoPauseStateChanged(0);
			}
			if (m_encoderInfos.Count == 0) return false;
			int cycleTimeS = Math.Max(m_cycleTimeS, 1);
			if (m_startS < 0 || m_held) m_startS = elapsedS - Math.Max(m_currentIndex, 0) * cycleTimeS;
			m_held = false;
			int index = ((elapsedS - m_startS) / cycleTimeS) % m_encoderInfos.Count;
			if (index == m_currentIndex) return false;
			EncoderInfo previous = m_currentIndex >= 0 ? m_encoderInfos[m_currentIndex] : null;
			m_currentIndex = index;
			next = m_encoderInfos[index];
			presetOnly = previous != null && previous.Url == next.Url && previous.LineId == next.LineId && previous.CoderId == next.CoderId;
			return true;
		}

		/// <summary>
		/// Called when the salvo is removed; a paused salvo reports that it no longer waits.
		/// </summary>
		public virtual void Cleanup()
		{
			if (m_paused)
			{
				m_paused = false;
				FireSalvoPauseStateChanged(0);
			}
		}

		private void FireSalvoPauseStateChanged(int waitingTimeS)
		{
			if (SalvoPauseStateChanged != null) SalvoPauseStateChanged(m_lineId, m_coderId, waitingTimeS);
		}
	}
}
