// Stand-in for the WMI classes of System.Management (Windows' device and system queries), which Mono
// does not implement. VL_MonitorWall.csproj compiles this file into the viewer: a type of the viewer's
// own namespace wins over `using System.Management`. It answers only a Win32_PNPEntity query, with the
// devices plugged in now: the files of the folder "pnp" under the temp folder, each holding a DeviceID
// on its first line and a Caption on its second (stubs/Keyboard/keyboard.py writes one while it runs).
// A device is returned when its DeviceID begins with one of the query's `DeviceID LIKE '<prefix>%'`
// prefixes. Every other query, class or method throws NotImplementedException, as Mono's WMI does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Britetec.VidosLite.Viewer
{
	class ObjectQuery
	{
		public ObjectQuery(string queryString)
		{
			QueryString = queryString;
		}

		public string QueryString { get; private set; }
	}

	class ManagementObjectSearcher : IDisposable
	{
		ObjectQuery m_query;

		public ManagementObjectSearcher(ObjectQuery query)
		{
			m_query = query;
		}

		public ManagementObjectCollection Get()
		{
			if (!Regex.IsMatch(m_query.QueryString, @"^\s*SELECT\s+\*\s+FROM\s+Win32_PNPEntity\b", RegexOptions.IgnoreCase))
				throw new NotImplementedException();
			// WQL escapes a backslash in a string literal with another one.
			List<string> prefixes = new List<string>();
			foreach (Match match in Regex.Matches(m_query.QueryString, @"DeviceID\s+LIKE\s+'((?:[^'\\]|\\.)*)%'", RegexOptions.IgnoreCase))
				prefixes.Add(Regex.Replace(match.Groups[1].Value, @"\\(.)", "$1"));

			List<ManagementObject> devices = new List<ManagementObject>();
			string folder = Path.Combine(Path.GetTempPath(), "pnp");
			foreach (string file in Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0])
			{
				string[] lines;
				try
				{
					lines = File.ReadAllLines(file);
				}
				catch (IOException)
				{
					continue;  // unplugged while being read
				}
				if (lines.Length >= 2 && prefixes.Exists(prefix => lines[0].StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
					devices.Add(new ManagementObject(lines[0], lines[1]));
			}
			return new ManagementObjectCollection(devices);
		}

		public void Dispose()
		{
		}
	}

	class ManagementObjectCollection
	{
		List<ManagementObject> m_objects;

		public ManagementObjectCollection(List<ManagementObject> objects)
		{
			m_objects = objects;
		}

		public ManagementObjectEnumerator GetEnumerator()
		{
			return new ManagementObjectEnumerator(m_objects.GetEnumerator());
		}

		public class ManagementObjectEnumerator
		{
			List<ManagementObject>.Enumerator m_enumerator;

			public ManagementObjectEnumerator(List<ManagementObject>.Enumerator enumerator)
			{
				m_enumerator = enumerator;
			}

			public ManagementObject Current
			{
				get { return m_enumerator.Current; }
			}

			public bool MoveNext()
			{
				return m_enumerator.MoveNext();
			}
		}
	}

	class ManagementObject
	{
		Dictionary<string, object> m_properties = new Dictionary<string, object>();

		public ManagementObject(string deviceId, string caption)
		{
			m_properties["DeviceID"] = deviceId;
			m_properties["Caption"] = caption;
		}

		public object this[string propertyName]
		{
			get
			{
				object value;
				return m_properties.TryGetValue(propertyName, out value) ? value : null;
			}
		}

		public object InvokeMethod(string methodName, object[] args)
		{
			throw new NotImplementedException();
		}
	}

	class ManagementClass
	{
		public ManagementClass(string path)
		{
		}

		public ManagementObjectCollection GetInstances()
		{
			throw new NotImplementedException();
		}
	}
}
