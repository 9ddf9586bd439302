/*
 * Exercises the viewer's protection features. The temperature regulator and memory checker are fed
 * override values, and their overload flags and change events are compared with expected
 * sequences. Background mode and the config seal are checked by starting a viewer and searching
 * its log file, and the licence manager is queried directly. Each test removes the config keys it
 * set in a finally block, so later tests see the defaults again.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Britetec.Util;
using Britetec.VidosLite;
using Britetec.VidosLite.Viewer;
using Xunit;

namespace Tests
{
	/// <summary>Temperature and memory protection, background mode, config seal and licence info.</summary>
	public class ProtectionTests
	{
		/// <summary>The viewer's current log file, flushed.</summary>
		private static string Log()
		{
			// Logs one line with a flush before reading, so the file reflects what has been logged
			// so far.
			Logger.LogAndFlush(Logger.LogType.Info, "test reads the log");
			string file = (string)Ui.Field(Ui.Field(typeof(Logger), "s_logger"), "m_fileName");
			// FileShare.ReadWrite allows opening the file while the logger still holds it open for
			// writing.
			using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				return reader.ReadToEnd();
		}

		private static int LogCount(string text)
		{
			return Log().Split('\n').Count(line => line.Contains(text));
		}

		[Fact]
		public void ThermalOverloadTurnsOnAboveTheUpperAndOffBelowTheLowerThreshold()
		{
			Ui.Run(() =>
			{
				TemperatureRegulator regulator = new TemperatureRegulator();
				List<bool> changes = new List<bool>();
				regulator.ThermalOverloadChanged += overload => changes.Add(overload);
				try
				{
					// Thresholds 78 and 75 (config defaults); -273 hands back to the sensor, none here.
					foreach ((int temperature, bool overload) in new[] { (78, false), (79, true), (75, true), (74, false), (77, false), (79, true), (-273, false) })
					{
						// Each step depends on the state before it: 78 is not above the upper
						// threshold, 79 turns overload on, 75 keeps it on, 74 turns it off and 77
						// leaves it off.
						regulator.TemperatureOverride = temperature;
						Assert.Equal(overload, regulator.ThermalOverload);
					}
					// Only transitions raise the event: on at 79, off at 74, on at the second 79
					// and off at -273.
					Assert.Equal(new[] { true, false, true, false }, changes);
					// A threshold change applies at once: with 90 as the upper bound, 85 leaves
					// overload off, where 78 would have turned it on.
					Config.SetInt32("temperatureUpperThreshold", 90, false);
					regulator.TemperatureOverride = 85;
					Assert.False(regulator.ThermalOverload);
				}
				finally
				{
					regulator.Stop();
					Config.RemoveElement("temperatureUpperThreshold", false);
				}
			});
		}

		[Fact]
		public void MemoryOverloadFollowsTheLoadAndOutOfMemoryIsReportedOnce()
		{
			Ui.Run(() =>
			{
				MemoryChecker checker = new MemoryChecker();
				List<bool> changes = new List<bool>();
				List<int> outOfMemory = new List<int>();
				checker.MemoryOverloadChanged += overload => changes.Add(overload);
				checker.OutOfMemory += load => outOfMemory.Add(load);
				try
				{
					foreach ((int load, bool overload) in new[] { (90, false), (91, true), (85, true), (84, false), (98, true), (99, true) })
					{
						checker.MemoryLoadOverride = load;
						Assert.Equal(overload, checker.MemoryOverload);
					}
					Assert.Equal(new[] { true, false, true }, changes);
					// Only 98 is reported as out of memory; the 99 that follows raises no second
					// event.
					Assert.Equal(new[] { 98 }, outOfMemory);
				}
				finally
				{
					checker.Stop();
				}
			});
		}

		/// <summary>
		/// In background mode the wall is hidden and only a .cmd or .ps1 without shell
		/// metacharacters is started; here no command interpreter exists, so the start fails.
		/// </summary>
		[Theory]
		[InlineData("a&b.cmd", "Replacement application \"{0}\" is not a valid filename")]
		[InlineData("a.txt", "Replacement application \"{0}\" is not a valid filename")]
		[InlineData("missing.ps1", "Replacement application \"{0}\" not found")]
		[InlineData("run.cmd", "Failed to start replacement application \"{0}\"")]
		public void BackgroundModeHidesTheWallAndChecksTheReplacementApplication(string fileName, string outcome)
		{
			// Each case gets its own folder and only run.cmd is written, so missing.ps1 does not
			// exist.
			string application = Path.Combine(TestFolders.Create("background"), fileName);
			if (fileName == "run.cmd")
				File.WriteAllText(application, "echo started");
			Ui.Run(() =>
			{
				Config.SetInt32("runInBackground", 1, false);
				Config.SetString("replacementApplication", application, false);
			});
			MainStartup startup = Ui.StartViewer(new string[0]);
			try
			{
				MonitorWall wall = (MonitorWall)Ui.Field(startup, "m_monitorWall");
				Assert.True(Ui.Run(() => wall.MainForms.All(form => !form.Visible)));
				string log = Log();
				// Only the text after the expected message is searched, so a startup error logged
				// earlier in the same file does not count.
				int index = log.IndexOf(string.Format(outcome, application));
				Assert.True(index >= 0);
				Assert.DoesNotContain("Error during startup, part II", log.Substring(index));
			}
			finally
			{
				Ui.StopViewer(startup);
				Ui.Run(() =>
				{
					Config.RemoveElement("runInBackground", false);
					Config.RemoveElement("replacementApplication", false);
				});
			}
		}

		[Fact]
		public void ChangingASealedKeyBreaksTheSealAndTheWallReportsItAgainAtStart()
		{
			MainStartup startup = Ui.StartViewer(new string[0]);
			int reports = 0;
			try
			{
				Ui.Run(() =>
				{
					int latency = Config.GetInt32("latency", 100);
					// With sealing still off, a changed value leaves sealState at 0.
					Config.SetInt32("latency", latency + 1, true);
					Assert.Equal(0, Config.GetInt32("sealState", 0));
					Config.SetInt32("sealingEnabled", 1, false);
					reports = LogCount("Config seal is broken");
					// This write repeats the value latency already has, and the next one restores
					// the original with false; sealState stays 0 through both.
					Config.SetInt32("latency", latency + 1, true);
					Config.SetInt32("latency", latency, false);
					Assert.Equal(0, Config.GetInt32("sealState", 0));
					Config.SetInt32("latency", latency + 1, true);
					// Only now, with sealing on and a changed value written with true, does
					// sealState become 2.
					Assert.Equal(2, Config.GetInt32("sealState", 0));
					Config.SetInt32("latency", latency, false);
				});
				Assert.Equal(reports + 1, LogCount("Config seal is broken"));
				Ui.StopViewer(startup);
				startup = Ui.StartViewer(new string[0]);
				// A fresh start reports the broken seal again, so the seal state outlives the
				// viewer.
				Assert.Equal(reports + 2, LogCount("Config seal is broken"));
			}
			finally
			{
				Ui.StopViewer(startup);
				Ui.Run(() =>
				{
					Config.RemoveElement("sealingEnabled", false);
					Config.RemoveElement("sealState", false);
				});
			}
		}

		[Fact]
		public void TheRefusingLicenceServerLeavesNoLicence()
		{
			Ui.Run(() =>
			{
				LicenseManager licenseManager = LicenseManager.GetInstance();
				Assert.False(licenseManager.HasLicense(1));
				Assert.Equal("", licenseManager.GetLicenseInfoLong());
				Assert.Equal("", licenseManager.GetLicenseInfoShort());
			});
		}
	}
}
