using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using Cryptography;
using ExportDecryptor;
using Xunit;

namespace Tests
{
	public class ExportDecryptorTests
	{
		static void WriteRecord(BinaryWriter writer, string name, byte[] data, string password)
		{
			// The writer's layout (MainStartup.ExportData): name length, UTF-8 name, data length, encrypted zipped data.
			byte[] nameBytes = Encoding.UTF8.GetBytes(name);
			byte[] encrypted = Crypto.Encrypt(Crypto.Zip(data, CompressionMode.Compress), password);
			writer.Write((uint)nameBytes.Length);
			writer.Write(nameBytes);
			writer.Write((uint)encrypted.Length);
			writer.Write(encrypted);
		}

		[Fact]
		public void DecryptsEachRecordByteExactUnderExportData()
		{
			string dir = TestFolders.Create("decryptor");
			byte[] config = Encoding.UTF8.GetBytes("<config>some settings</config>");
			byte[] log = new byte[5000];
			new Random(7).NextBytes(log);
			using (var writer = new BinaryWriter(File.Create(Path.Combine(dir, "export.dat"))))
			{
				WriteRecord(writer, "decryptionTestToken", new byte[] { 0xAF, 0xFE, 0xDE, 0xAD }, "pass word");
				WriteRecord(writer, "VIDOS\\conf\\MWConfig.xml", config, "pass word");
				WriteRecord(writer, "VIDOS\\Log\\Log_1.log", log, "pass word");
			}

			string old = Directory.GetCurrentDirectory();
			Directory.SetCurrentDirectory(dir);
			try
			{
				var process = typeof(MainWindow).GetMethod("ProcessExportData", BindingFlags.NonPublic | BindingFlags.Instance);
				// On the UI thread: the first WinForms thread owns Mono's synchronization context.
				Ui.Run(() =>
				{
					using (var window = new MainWindow())
						Assert.True((bool)process.Invoke(window, new object[] { "pass word" }));
				});
			}
			finally
			{
				Directory.SetCurrentDirectory(old);
			}
			Assert.Equal(config, File.ReadAllBytes(Path.Combine(dir, "ExportData", "VIDOS", "conf", "MWConfig.xml")));
			Assert.Equal(log, File.ReadAllBytes(Path.Combine(dir, "ExportData", "VIDOS", "Log", "Log_1.log")));
		}
	}
}
