using System;
using Britetec.Util;

namespace Britetec.VidosLite.Viewer
{
	/// <summary>
	/// Measures the system's memory load once a second. Memory overload turns on above 90 percent
	/// and off again below 85; from 98 percent on memory counts as run out.
	/// </summary>
	public class MemoryChecker : IMemoryInfo
	{
		private const int c_overloadOnPercent = 90;
		private const int c_overloadOffPercent = 85;
		private const int c_outOfMemoryPercent = 98;
		private System.Windows.Forms.Timer m_timer = new System.Windows.Forms.Timer();
		private Microsoft.VisualBasic.Devices.ComputerInfo m_computerInfo = new Microsoft.VisualBasic.Devices.ComputerInfo();
		private int m_memoryLoad = 0;
		private int m_peakMemoryLoad = 0;
		private int m_memoryLoadOverride = -1;
		private bool m_memoryOverload = false;
		private bool m_outOfMemory = false;

		public MemoryChecker()
		{
			m_timer.Interval = 1000;
			m_timer.Tick += new EventHandler(Timer_Tick);
			m_timer.Start();
		}

		public void Stop()
		{
			m_timer.Stop();
			m_timer.Dispose();
		}

		public override bool MemoryOverload
		{
			get { return m_memoryOverload; }
		}

		public override int MemoryLoadInPercent
		{
			get { return m_memoryLoad; }
		}

		public override int PeakMemoryLoadInPercent
		{
			get { return m_peakMemoryLoad; }
		}

		/// <summary>
		/// A value of 0 or more replaces the measured load until a negative value is set.
		/// </summary>
		public override int MemoryLoadOverride
		{
			set
			{
				m_memoryLoadOverride = value;
				Check();
			}
		}

		private void Timer_Tick(object sender, EventArgs e)
		{
			Check();
		}

		private void Check()
		{
			try
			{
				m_memoryLoad = m_memoryLoadOverride >= 0 ? m_memoryLoadOverride
					: (int)(100 - m_computerInfo.AvailablePhysicalMemory * 100 / m_computerInfo.TotalPhysicalMemory);
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogType.Error, "Failed to measure memory load: {0}", ex.Message);
				return;
			}
			m_peakMemoryLoad = Math.Max(m_peakMemoryLoad, m_memoryLoad);
			bool overload = m_memoryOverload;
			if (m_memoryLoad > c_overloadOnPercent)
				overload = true;
			else if (m_memoryLoad < c_overloadOffPercent)
				overload = false;
			if (overload != m_memoryOverload)
			{
				m_memoryOverload = overload;
				Logger.Log(Logger.LogType.Information, "Memory overload is now {0} (load: {1} percent)", overload ? "on" : "off", m_memoryLoad);
				FireMemoryOverloadChanged(overload);
			}
			// Out of memory is reported once.
			if (m_memoryLoad >= c_outOfMemoryPercent && !m_outOfMemory)
			{
				m_outOfMemory = true;
				FireOutOfMemory(m_memoryLoad);
			}
		}
	}
}
