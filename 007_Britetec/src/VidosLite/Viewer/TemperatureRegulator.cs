using System.Collections.Generic;
using System.Threading;
using Britetec.Util;

namespace Britetec.VidosLite.Viewer
{
	/// <summary>
	/// Reads the temperature sensor on a timer. Thermal overload turns on above config
	/// temperatureUpperThreshold and off again below temperatureLowerThreshold. Without a sensor
	/// the temperature is -273 and there is no overload.
	/// </summary>
	public class TemperatureRegulator : ITemperatureInfo
	{
		private const int c_intervalMs = 10000;
		private object m_mutex = new object();
		private Timer m_timer;
		private int m_temperature = -273;
		private int[] m_allTemperatures = new int[] { -273 };
		private int m_temperatureOverride = -273;
		private bool m_thermalOverload = false;

		public TemperatureRegulator()
		{
			m_timer = new Timer(Timer_Tick, null, 0, c_intervalMs);
		}

		public void Stop()
		{
			m_timer.Dispose();
		}

		public override bool ThermalOverload
		{
			get { lock (m_mutex) return m_thermalOverload; }
		}

		public override int Temperature
		{
			get { lock (m_mutex) return m_temperature; }
		}

		public override int[] AllTemperatures
		{
			get { lock (m_mutex) return m_allTemperatures; }
		}

		/// <summary>
		/// A value above -273 replaces the sensor reading until -273 is set again.
		/// </summary>
		public override int TemperatureOverride
		{
			set
			{
				lock (m_mutex)
					m_temperatureOverride = value;
				Regulate();
			}
		}

		private void Timer_Tick(object state)
		{
			int temperature;
			Dictionary<string, int> allTemperatures;
			MainStartup.ReadTemperature(out temperature, out allTemperatures);
			lock (m_mutex)
			{
				m_temperature = temperature;
				m_allTemperatures = new List<int>(allTemperatures.Values).ToArray();
			}
			Regulate();
		}

		private void Regulate()
		{
			bool changed;
			bool overload;
			lock (m_mutex)
			{
				int temperature = m_temperatureOverride > -273 ? m_temperatureOverride : m_temperature;
				overload = m_thermalOverload;
				if (temperature > Config.GetInt32("temperatureUpperThreshold", 78))
					overload = true;
				else if (temperature < Config.GetInt32("temperatureLowerThreshold", 75))
					overload = false;
				changed = overload != m_thermalOverload;
				m_thermalOverload = overload;
			}
			if (changed)
			{
				Logger.Log(Logger.LogType.Information, "Thermal overload is now {0}", overload ? "on" : "off");
				FireThermalOverloadChanged(overload);
			}
		}
	}
}
