using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Britetec.VidosLite;
using Britetec.VidosLite.Viewer;
using Xunit;

namespace Tests
{
	public class ExportTests
	{
		[Fact]
		public void ExportLanProfileWritesTheAdaptersProfileIntoTheLanProfileFolder()
		{
			// ComSpec names the command interpreter, here the stand-in for cmd, sc and netsh.
			Environment.SetEnvironmentVariable("ComSpec", Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(ExportTests).Assembly.Location), "../../../../stubs/cmd.exe")));
			// The path is worked out before the export, so the finally block can delete the file
			// even when the export fails.
			string profile = Ui.Run(() => Config.GetLanProfileDir() + "\\" + MainStartup.GetNetworkInterfaceName() + ".xml");
			try
			{
				Ui.Run(() => MainStartup.ExportLanProfile());
				Assert.Contains("<LANProfile", File.ReadAllText(profile));
			}
			finally
			{
				Environment.SetEnvironmentVariable("ComSpec", null);
				File.Delete(profile);
			}
		}

		[Fact]
		public void ServicePasswordHashIsWrittenOnlyIntoAnExistingApplicationManagerFolder()
		{
			// On Linux "C:\ApplicationManager" is relative to the working folder. Under MONO_IOMAP Mono
			// checks the folder by that literal name but opens files under C:/ApplicationManager.
			string old = Directory.GetCurrentDirectory();
			Directory.SetCurrentDirectory(TestFolders.Create("hash"));
			try
			{
				string folder = Path.Combine("C:", "ApplicationManager");
				Directory.CreateDirectory(folder);
				Ui.Run(() => MainStartup.UpdateServicePasswordHash("secret"));
				// Only the forward-slash folder exists so far, so the check by literal name fails
				// and nothing is written.
				Assert.Empty(Directory.GetFiles(folder));
				Directory.CreateDirectory("C:\\ApplicationManager");
				Ui.Run(() => MainStartup.UpdateServicePasswordHash("secret"));
				byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("Add some fake security to avoid simple password hacking if service.hash gets somehow out of the device.secret"));
				// Expected: the lowercase hex SHA-256 of the fixed prefix joined with the
				// password, then a newline.
				Assert.Equal(BitConverter.ToString(hash).Replace("-", "").ToLower() + Environment.NewLine, File.ReadAllText(Path.Combine(folder, "service.hash")));
			}
			finally
			{
				Directory.SetCurrentDirectory(old);
			}
		}
	}
}
