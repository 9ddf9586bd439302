using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using Britetec.VidosLite;
using Britetec.VidosLite.Viewer;
using Cryptography;
using ExportDecryptor;
using Xunit;

namespace Tests
{
	public class ExportDecryptorTests
	{
		static T InFolder<T>(string dir, Func<T> function)
		{
			string old = Directory.GetCurrentDirectory();
			Directory.SetCurrentDirectory(dir);
			try { return function(); }
			finally { Directory.SetCurrentDirectory(old); }
		}

		/// <summary>The decryptor's ProcessExportData on dir\export.dat, as the Decrypt button runs it.</summary>
		static bool Decrypt(string dir, string passPhrase)
		{
			var process = typeof(MainWindow).GetMethod("ProcessExportData", BindingFlags.NonPublic | BindingFlags.Instance);
			// On the UI thread: Mono's WinForms posts every SynchronizationContext call to the thread
			// of the first control made.
			return Ui.Run(() =>
			{
				// The message boxes it shows on a failure are closed, as a user would.
				var closer = new System.Windows.Forms.Timer { Interval = 100 };
				closer.Tick += (sender, e) =>
				{
					foreach (System.Windows.Forms.Form form in new List<System.Windows.Forms.Form>(System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>()))
						if (!(form is MainWindow))
							form.Close();
				};
				closer.Start();
				try
				{
					using (var window = new MainWindow())
						return InFolder(dir, () => (bool)process.Invoke(window, new object[] { passPhrase }));
				}
				finally
				{
					closer.Dispose();
				}
			});
		}

		[Fact]
		public void DecryptsTheViewersExportOfConfigAndLogsByteExact()
		{
			string dir = TestFolders.Create("export");
			string export = Path.Combine(dir, "www", "export");
			Directory.CreateDirectory(export);
			string logDir = Ui.Run(() => Config.LogDir);
			Directory.CreateDirectory(logDir);
			byte[] log = new byte[5000];
			new Random(7).NextBytes(log);
			File.WriteAllBytes(logDir + "\\ExportTest.log", log);
			try
			{
				Assert.True(InFolder(dir, () => Ui.Run(() => MainStartup.ExportConfigAndLogs("pass word"))));
			}
			finally
			{
				File.Delete(logDir + "\\ExportTest.log");
			}
			Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "www", "export.zip")), File.ReadAllBytes(Path.Combine(dir, "www", "maintenance_log.log")));

			// The test token comes first, then the config, then the files of the sources that exist.
			var names = new List<string>();
			using (var reader = new BinaryReader(File.OpenRead(Path.Combine(export, "export.dat"))))
				while (reader.BaseStream.Position < reader.BaseStream.Length)
				{
					names.Add(Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32())));
					reader.ReadBytes(reader.ReadInt32());
				}
			Assert.Equal(new[] { "decryptionTestToken", "VIDOS\\conf\\MWConfig.xml" }, names.GetRange(0, 2));
			Assert.Contains("VIDOS\\Log\\ExportTest.log", names);
			Assert.False(Decrypt(export, "pass Word"));
			Assert.False(Directory.Exists(Path.Combine(export, "ExportData")));
			Assert.True(Decrypt(export, "pass word"));
			Assert.Equal(Encoding.UTF8.GetBytes(Ui.Run(() => Config.ToExportableString())), File.ReadAllBytes(Path.Combine(export, "ExportData", "VIDOS", "conf", "MWConfig.xml")));
			Assert.Equal(log, File.ReadAllBytes(Path.Combine(export, "ExportData", "VIDOS", "Log", "ExportTest.log")));

			InFolder(dir, () => Ui.Run(() => { MainStartup.DeleteExport(); return 0; }));
			Assert.Equal(new[] { "export" }, Array.ConvertAll(Directory.GetFileSystemEntries(Path.Combine(dir, "www")), Path.GetFileName));
			Assert.Empty(Directory.GetFiles(export));
		}

		static void WriteRecord(BinaryWriter writer, string name, byte[] data)
		{
			// The writer's layout (MainStartup.ExportData): name length, UTF-8 name, data length, encrypted zipped data.
			byte[] nameBytes = Encoding.UTF8.GetBytes(name);
			byte[] encrypted = Crypto.Encrypt(Crypto.Zip(data, CompressionMode.Compress), "pass word");
			writer.Write((uint)nameBytes.Length);
			writer.Write(nameBytes);
			writer.Write((uint)encrypted.Length);
			writer.Write(encrypted);
		}

		[Theory]
		[InlineData("VIDOS\\a.log", 6)] // the name runs past the end
		[InlineData("VIDOS\\a.log", 17)] // the data length is cut
		[InlineData("VIDOS\\a.log", -1)] // the data runs past the end
		[InlineData("..\\outside.log", 0)] // the name leads out of ExportData
		public void RefusesATruncatedRecordOrANameOutsideExportData(string name, int keep)
		{
			string dir = TestFolders.Create("decryptor");
			var data = new MemoryStream();
			using (var writer = new BinaryWriter(data))
			{
				WriteRecord(writer, "decryptionTestToken", new byte[] { 0xAF, 0xFE, 0xDE, 0xAD });
				long tokenEnd = data.Length;
				WriteRecord(writer, name, new byte[] { 1, 2, 3 });
				byte[] bytes = data.ToArray();
				Array.Resize(ref bytes, (int)(keep > 0 ? tokenEnd + keep : bytes.Length + keep));
				File.WriteAllBytes(Path.Combine(dir, "export.dat"), bytes);
			}
			Assert.False(Decrypt(dir, "pass word"));
			Assert.Equal(new[] { "export.dat" }, Array.ConvertAll(Directory.GetFileSystemEntries(dir), Path.GetFileName));
		}
	}
}
