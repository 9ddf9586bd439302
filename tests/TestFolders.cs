using System.IO;

namespace Tests
{
	static class TestFolders
	{
		/// <summary>A new empty folder under the system's temp folder.</summary>
		public static string Create(string name)
		{
			string dir = Path.Combine(Path.GetTempPath(), "vidoslite-tests", name + "-" + Path.GetRandomFileName());
			Directory.CreateDirectory(dir);
			return dir;
		}
	}
}
