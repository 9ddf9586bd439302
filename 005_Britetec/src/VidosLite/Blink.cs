/*
 * Puts a red frame on the active tile for one coder id for a few seconds and then clears it. A 100
 * ms timer drives it, but a step runs only when more than 500 ms have passed since the last step.
 * The tile is looked up once, on the first step. Mode 1 toggles the frame on each step, and any
 * other mode sets it on each step.
 */
using System;
using System.Windows.Forms;

namespace Britetec.VidosLite
{
    public class Blink
    {
		private Timer m_timerBlink;
		private LayoutManager m_layoutManager;
		private LayoutTile m_layoutTile;
		private int m_blinkCount;
		public int LineId;
		public int CoderId;
		private int m_mode = 1;
		private DateTime m_lastTickTime = DateTime.MinValue;

		public Blink(LayoutManager layoutManager, int lineId, int coderId, int mode)
		{
			m_layoutManager = layoutManager;
			LineId = lineId;
			CoderId = coderId;
			m_mode = mode;
			m_timerBlink = new Timer();
			m_timerBlink.Tick += new EventHandler(TimerBlink_Tick);
			m_timerBlink.Interval = 100;
			m_timerBlink.Start();
		}

		public void Stop()
		{
			stop();
		}

		private void stop()
		{
			if (m_timerBlink != null)
			{
				m_timerBlink.Stop();
				m_timerBlink.Tick -= new EventHandler(TimerBlink_Tick);
				m_timerBlink.Dispose();
				m_timerBlink = null;
			}
			if (m_layoutTile != null)
			{
				m_layoutTile.ClearRedFrame();
			}
			m_layoutTile = null;
		}

		private void TimerBlink_Tick(object sender, EventArgs e)
		{
			DateTime now = DateTime.Now;
			if ((now-m_lastTickTime).TotalMilliseconds > 500)
			{
				// If no active tile matches on this first step, m_layoutTile stays null and later
				// steps only count.
				if (m_blinkCount == 0)
				{
					for (int i = 0; i < m_layoutManager.ActiveControls.Count; i++)
					{
						LayoutTile tile = m_layoutManager.ActiveControls[i] as LayoutTile;
						if (tile != null && tile.LineId == LineId && tile.CoderId == CoderId)
						{
							m_layoutTile = tile;
							break;
						}
					}
				}
				if (m_layoutTile != null)
				{
					if (m_mode == 1)
					{
						m_layoutTile.ToggleRedFrame();
					}
					else
					{
						m_layoutTile.SetRedFrame();
					}
				}

				// This runs after the step for count 11, so twelve frame steps happen before the
				// timer is disposed and the frame is cleared.
				if (m_blinkCount > 10)
				{
					stop();
				}
				m_blinkCount++;
				m_lastTickTime = now;
			}
		}
	}
}
