// Stand-in for the licensing client (a licence server's client library) that LicenseManager imports as
// com.sntl.licensing. It always refuses: every query and every install throws, so no lock code is read,
// nothing installs and no licence is found. No key, setting or date passes it.
using System;

namespace com.sntl.licensing
{
	public class Attribute : IDisposable
	{
		public void set(string name, string value)
		{
		}

		public void Dispose()
		{
		}
	}

	public class ApplicationContext : IDisposable
	{
		public ApplicationContext(Attribute attribute)
		{
		}

		public string getInfo(string attributes, string query)
		{
			throw new InvalidOperationException("licence server stand-in: no licence information");
		}

		public void install(string licenseData)
		{
			throw new InvalidOperationException("licence server stand-in: licence refused");
		}

		public void Dispose()
		{
		}
	}
}
