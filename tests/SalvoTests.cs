/*
 * Drives salvos, favourites and test sets through a running viewer and checks what each wall tile
 * shows. Shown follows a tile's channel to its media session and returns the URL of the device
 * behind the video stream. Record polls that every 50 ms into a list of distinct changes, which
 * the tests compare with the camera file URIs made by Camera. SetKeys writes config keys, usually
 * before StartViewer, and each test blanks its keys in finally. Other tests call the salvo parser,
 * Salvo.GetNext or the Stimulator constructor directly, without a viewer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Bosch.VideoSDK;
using Bosch.VideoSDK.Device;
using Britetec.VidosLite;
using Britetec.VidosLite.Viewer;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Salvos, favourites and test sets. The stimulator drives the wall device of the video SDK
	/// stand-in; what a tile shows is the stream its channel was connected to. Cameras are files,
	/// which the stand-in connects while they exist.
	/// </summary>
	public class SalvoTests
	{
		/// <summary>
		/// Writes an empty file unless create is false, and returns its file URI either way, so a
		/// camera can be configured before its file exists.
		/// </summary>
		private static string Camera(string dir, int i, bool create = true)
		{
			string file = Path.Combine(dir, "cam" + i + ".mp4");
			if (create)
				File.WriteAllText(file, "");
			return new Uri(file).AbsoluteUri;
		}

		private static Stimulator CurrentStimulator => (Stimulator)Ui.Field(typeof(MainStartup), "s_stimulator");

		/// <summary>The URL of the device whose stream the stimulator's wall shows on the tile, or null.</summary>
		private static string Shown(int lineId, int coderId)
		{
			return Ui.Run(() =>
			{
				// The null-conditional gives null for a channel with no media session.
				DataStream stream = ((DeviceProxy)Ui.Field(CurrentStimulator, "m_monitorWall")).VideoOutputs[lineId].Channels[coderId].MediaSession?.GetVideoStream();
				// Proxy is non-public, so it is read by reflection; its Info.URL is the device URL
				// compared with the camera URIs.
				return stream == null ? null : ((DeviceProxy)typeof(DataStream).GetProperty("Proxy", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(stream)).Info.URL;
			});
		}

		/// <summary>The URLs the tile shows, each change once, until done holds or the time is up.</summary>
		private static List<string> Record(int lineId, int coderId, Func<List<string>, bool> done, int timeoutMs)
		{
			List<string> shown = new List<string>();
			DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
			// done is checked before each poll; running out of time just returns what was seen,
			// leaving the caller's assertion to fail.
			while (!done(shown) && DateTime.Now < end)
			{
				string url = Shown(lineId, coderId);
				// Only changes are kept and nulls are skipped: polls giving A, A, null, B record
				// [A, B].
				if (url != null && (shown.Count == 0 || shown[shown.Count - 1] != url))
					shown.Add(url);
				Thread.Sleep(50);
			}
			return shown;
		}

		private static void SetKeys(params object[] keysAndValues)
		{
			Ui.Run(() =>
			{
				for (int i = 0; i < keysAndValues.Length; i += 2)
				{
					// Arguments alternate key and value; an int goes to SetInt32, and every other
					// value must be a string.
					if (keysAndValues[i + 1] is int)
						Config.SetInt32((string)keysAndValues[i], (int)keysAndValues[i + 1], false);
					else
						Config.SetString((string)keysAndValues[i], (string)keysAndValues[i + 1], false);
				}
			});
		}

		[Fact]
		public void ConfigSalvoStepsThroughItsCamerasInOrderAndRetriesOneThatFailed()
		{
			string dir = TestFolders.Create("salvo");
			string cam1 = Camera(dir, 1), cam2 = Camera(dir, 2), cam3 = Camera(dir, 3, false);
			// The salvo value lists the camera keys by their three-character suffixes in order,
			// with a 1 s cycle.
			SetKeys("salvoCamera001", cam1, "salvoCamera002", cam2, "salvoCamera003", cam3, "line1/coder1/salvo", "001002003", "line1/coder1/salvoCycleTimeS", 1);
			MainStartup startup = Ui.StartViewer(new string[0]);
			try
			{
				// cam3 is missing on its first turn, so the tile keeps cam2 and goes on with cam1.
				Assert.Equal(new[] { cam1, cam2, cam1 }, Record(1, 1, shown => shown.Count == 3, 8000));
				// Creating the file now lets cam3's next turn succeed.
				Camera(dir, 3);
				List<string> next = Record(1, 1, shown => shown.Contains(cam3), 8000);
				// Only the last two changes are compared, since recording starts wherever the
				// cycle happens to be; cam3 must follow cam2 directly.
				Assert.Equal(new[] { cam2, cam3 }, next.Skip(next.Count - 2));
			}
			finally
			{
				Ui.StopViewer(startup);
				SetKeys("salvoCamera001", "", "salvoCamera002", "", "salvoCamera003", "", "line1/coder1/salvo", "");
			}
		}

		[Fact]
		public void FoddSalvoPassesTheTileImagesAndTheDetectorResultsOn()
		{
			string dir = TestFolders.Create("fodd");
			string cam1 = Camera(dir, 1), cam2 = Camera(dir, 2);
			// The wall's own tile 1 shows cam1: the snapshots are taken from it.
			SetKeys("numLicensedFoddChannels", 1, "monitors/monitor1/connection/layoutTile0", "2;1;1;0;0;;" + cam1 + ";0;0;0;0;0;0;-1;;;",
				"salvoCamera001", cam1, "salvoCamera002", cam2, "line1/coder1/salvo", "001002", "line1/coder1/salvoCycleTimeS", 3);
			List<EncoderInfo> imageEncoders = new List<EncoderInfo>();
			List<DetectionResult[]> results = new List<DetectionResult[]>();
			ImageProcessingSalvo.ImageAvailableDelegate onImage = (lineId, coderId, encoder, timeStampUtc, offsetS, image, rectangle) => { if (image != null) imageEncoders.Add(encoder); };
			ImageProcessingSalvo.ResultsAvailableDelegate onResults = (lineId, coderId, detectionResults) => results.Add(detectionResults);
			// The events are static, so the handlers are attached before the viewer starts and
			// detached in finally, which keeps later tests from filling these lists.
			ImageProcessingSalvo.ImageAvailable += onImage;
			ImageProcessingSalvo.ResultsAvailable += onResults;
			MainStartup startup = Ui.StartViewer(new string[0]);
			try
			{
				Assert.Equal(1, Ui.Run(() => Config.GetInt32("numActiveFoddChannels", 0)));
				// Waits up to 10 s for the first detector results before checking the source of
				// the first image.
				Assert.True(Ui.WaitFor(() => results.Count > 0, 10000));
				Assert.Equal(cam1, imageEncoders[0].Url);
			}
			finally
			{
				ImageProcessingSalvo.ImageAvailable -= onImage;
				ImageProcessingSalvo.ResultsAvailable -= onResults;
				Ui.StopViewer(startup);
				SetKeys("numLicensedFoddChannels", 0, "monitors/monitor1/connection/layoutTile0", "", "salvoCamera001", "", "salvoCamera002", "", "line1/coder1/salvo", "");
			}
		}

		[Fact]
		public void ApplyPauseAndContinueChangeWhatTheTileShows()
		{
			string dir = TestFolders.Create("apply");
			string cam1 = Camera(dir, 1), cam2 = Camera(dir, 2);
			SetKeys("salvoCamera001", cam1, "salvoCamera002", cam2, "salvo7", "001002", "salvo7CycleTimeS", 1);
			List<int> waits = new List<int>();
			Salvo.SalvoPauseStateChangedDelegate onPause = (lineId, coderId, waitingTimeS) => waits.Add(waitingTimeS);
			MainStartup startup = Ui.StartViewer(new string[0]);
			try
			{
				Ui.Run(() => MainStartup.ApplySalvo(7, 1, 2));
				Assert.Equal("001002", Ui.Run(() => Config.GetString("line1/coder2/salvo", "")));
				Assert.Equal(new[] { cam1, cam2 }, Record(1, 2, shown => shown.Count == 2, 5000));
				// Subscribed only now, so waits records just the pause and the continue.
				Salvo.SalvoPauseStateChanged += onPause;
				Ui.Run(() => MainStartup.PauseSalvos(1, Int32.MaxValue));
				// For the full 2.5 s, despite the 1 s cycle, the paused tile must keep one camera.
				Assert.Single(Record(1, 2, shown => false, 2500));
				Ui.Run(() => MainStartup.ContinueSalvos(1));
				Assert.Equal(2, Record(1, 2, shown => shown.Count == 2, 3000).Count);
				// Pausing reports the requested wait and continuing reports 0.
				Assert.Equal(new[] { Int32.MaxValue, 0 }, waits);
				Ui.Run(() => MainStartup.ApplySalvo(0, 1, 2));
				// Applying salvo 0 removed the tile's salvo and left the stimulator's salvo table
				// empty.
				Assert.Empty((Dictionary<int, Dictionary<int, Salvo>>)Ui.Field(CurrentStimulator, "m_salvos"));
			}
			finally
			{
				Salvo.SalvoPauseStateChanged -= onPause;
				Ui.StopViewer(startup);
				SetKeys("salvoCamera001", "", "salvoCamera002", "", "salvo7", "", "line1/coder2/salvo", "");
			}
		}

		[Fact]
		public void RestoreFavoriteGivesBackTheLayoutTilesAndSalvosThatStoreFavoriteStored()
		{
			// A tile whose text holds "salvo" must not be taken for the salvo part.
			string tile = "2;0;0;0;0;;http://salvo.example/;0;0;0;0;0;0;-1;;;";
			int layout = Ui.Run(() => Config.GetInt32("monitors/monitor1/layout", 2));
			MainStartup startup = Ui.StartViewer(new string[0]);
			try
			{
				// Layout 3, a text for tile 8 and a salvo on coder 1 with a 4 s cycle make up the
				// state that is stored next.
				SetKeys("monitors/monitor1/layout", 3, "monitors/monitor1/connection/layoutTile8", tile, "line1/coder1/salvo", "001002", "line1/coder1/salvoCycleTimeS", 4);
				Ui.Run(() => MainStartup.ApplySalvo(1, 1));
				Assert.True(Ui.Run(() => MainStartup.StoreFavorite(1, 3)));
				// Everything is then changed: layout 2, tile 8 cleared, a salvo for coder 5 and
				// coder 1's salvo removed.
				SetKeys("monitors/monitor1/layout", 2, "monitors/monitor1/connection/layoutTile8", "", "line1/coder5/salvo", "003");
				Ui.Run(() => MainStartup.ApplySalvo(0, 1, 1));
				Ui.Run(() => MainStartup.ApplySalvo(1, 5));

				Assert.True(Ui.Run(() => MainStartup.RestoreFavorite(1, 3)));
				Ui.Run(() =>
				{
					Assert.Equal(3, Config.GetInt32("monitors/monitor1/layout", 0));
					Assert.Equal(tile, Config.GetString("monitors/monitor1/connection/layoutTile8", ""));
					Assert.Equal("001002", Config.GetString("line1/coder1/salvo", ""));
					Assert.Equal(4, Config.GetInt32("line1/coder1/salvoCycleTimeS", 0));
					Assert.Equal("", Config.GetString("line1/coder5/salvo", ""));
					Assert.Equal(new[] { 1 }, ((Dictionary<int, Dictionary<int, Salvo>>)Ui.Field(CurrentStimulator, "m_salvos"))[1].Keys);
				});
			}
			finally
			{
				Ui.StopViewer(startup);
				SetKeys("monitors/monitor1/layout", layout, "monitors/monitor1/connection/layoutTile8", "", "line1/coder1/salvo", "", "line1/coder5/salvo", "", "favorite13", "");
			}
		}

		/// <summary>
		/// A well-defined test set: tiles 1 and 2 of line 1 in a 2x2 layout show cam1 and cam2.
		/// broken names the reference to break; pattern selects the TestControl pattern.
		/// </summary>
		private static string WriteTestSet(string dir, TestPatternTypeEnum pattern, string broken)
		{
			// Each i gives a camera source, a source salvo with a 5 s dwell, tile 10i on coder i
			// and a single-tile pattern joining them.
			for (int i = 1; i <= 2; i++)
			{
				new TestSource { Id = "cam" + i, Url = Camera(dir, i), ProgId = "GCA.VIP.DeviceProxy", Line = 1 }.Serialize(dir);
				// broken picks which reference points at nothing: a source, a tile, a layout or
				// the well-defined pattern.
				new TestSourceSalvo { Id = "S" + i, SourceIds = new[] { broken == "source" ? "nocam" : "cam" + i }, DwellTimeS = 5 }.Serialize(dir);
				new TestTile { Id = "10" + i, Line = 1, Coder = i }.Serialize(dir);
				new TestPatternSingleTile { Id = "T" + i, TileId = broken == "tile" ? "199" : "10" + i, SourceSalvoId = "S" + i }.Serialize(dir);
			}
			new TestLayout { Id = "1_2x2_0", Line = 1, Columns = 2, Rows = 2 }.Serialize(dir);
			new TestPatternMultipleTiles { Id = "M1", LayoutId = "1_2x2_0", PatternSingleTileIds = new[] { "T1", "T2" } }.Serialize(dir);
			new TestPatternWellDefined { Id = "W1", PatternMultipleTilesIds = new[] { "M1" }, DwellTimeS = 10 }.Serialize(dir);
			new TestPatternRandom { Id = "R1", LayoutIds = new[] { broken == "layout" ? "1_3x3_0" : "1_2x2_0" }, SourceSalvoIds = new[] { "S1", "S2" }, DwellTimeS = 10 }.Serialize(dir);
			new TestControl { Name = "Test1", PatternType = pattern, PatternWellDefinedId = broken == "pattern" ? "W9" : "W1", PatternRandomId = "R1" }.Serialize(dir);
			return Path.Combine(dir, "TestControl.xml");
		}

		[Fact]
		public void WellDefinedTestSetRunsItsTilesAndWritesItsResultLines()
		{
			string dir = TestFolders.Create("testset");
			string file = WriteTestSet(dir, TestPatternTypeEnum.WellDefined, "");
			MainStartup startup = Ui.StartViewer(new[] { "testControlFile=" + file });
			try
			{
				Assert.True(Ui.WaitFor(() => Shown(1, 1) == Camera(dir, 1, false) && Shown(1, 2) == Camera(dir, 2, false), 5000));
				// Waiting past one elapsed second gives the run time to log its result lines
				// before the viewer stops.
				Assert.True(Ui.WaitFor(() => (int)Ui.Field(CurrentStimulator, "m_elapsedS") > 1, 3000));
			}
			finally
			{
				Ui.StopViewer(startup);
			}
			string[] lines = File.ReadAllLines(Path.Combine(Ui.Run(() => Config.LogDir), "Stimulator.txt"));
			Assert.Contains(lines, line => line.StartsWith("Found well defined test pattern") && line.Contains("<Id>W1</Id>"));
			Assert.Contains(lines, line => line.Contains("\t|1|NumDec 0|") && line.EndsWith("Overload False"));
		}

		[Theory]
		[InlineData(TestPatternTypeEnum.WellDefined, "source", StimulatorMode.Salvo)]
		[InlineData(TestPatternTypeEnum.WellDefined, "tile", StimulatorMode.Salvo)]
		[InlineData(TestPatternTypeEnum.WellDefined, "pattern", StimulatorMode.Salvo)]
		[InlineData(TestPatternTypeEnum.Random, "", StimulatorMode.RestrictedRandomTest)]
		[InlineData(TestPatternTypeEnum.Random, "layout", StimulatorMode.Salvo)]
		[InlineData(TestPatternTypeEnum.CTQ, "", StimulatorMode.PerformanceTest)]
		public void TestSetWithAMissingReferenceFallsBackToSalvos(TestPatternTypeEnum pattern, string broken, StimulatorMode mode)
		{
			string file = WriteTestSet(TestFolders.Create("refs"), pattern, broken);
			// The stimulator is stopped right after construction; only the mode chosen while
			// reading the file is checked.
			Stimulator stimulator = Ui.Run(() => new Stimulator(new[] { "testControlFile=" + file }, -1));
			Ui.Run(() => stimulator.Stop());
			// A broken reference in the selected pattern falls back to Salvo, while an intact
			// random set gives RestrictedRandomTest and CTQ gives PerformanceTest.
			Assert.Equal(mode, (StimulatorMode)Ui.Field(stimulator, "m_mode"));
		}

		[Fact]
		public void SalvoSwitchesOnItsCycleMovesOnlyThePresetOnTheSameInputAndHoldsWhilePaused()
		{
			// a and b share URL u1 and differ in preset (b has 5); c has another URL.
			EncoderInfo a = new EncoderInfo("u1", "", 1, 0, -1, true, false, 1, -1);
			EncoderInfo b = new EncoderInfo("u1", "", 1, 0, 5, true, false, 2, -1);
			EncoderInfo c = new EncoderInfo("u2", "", 1, 0, -1, true, false, 3, -1);
			Salvo salvo = new Salvo(-1, 1, 1, 2, new List<EncoderInfo> { a, b, c }, 1);
			EncoderInfo next = null;
			bool presetOnly = false;
			Func<int, EncoderInfo> step = elapsedS => Ui.Run(() => salvo.GetNext(elapsedS, out next, out presetOnly) ? next : null);
			// Switches come two seconds apart: a at 10, none at 11, b at 12, c at 14 and a again
			// at 16.
			Assert.Same(a, step(10));
			Assert.Null(step(11));
			Assert.Same(b, step(12));
			// b shares a's URL, so only the preset moves.
			Assert.True(presetOnly);
			Assert.Same(c, step(14));
			Assert.False(presetOnly);
			Assert.Same(a, step(16));
			// Paused for 2 ticks: the camera shown then keeps a full cycle.
			Ui.Run(() => salvo.ResumeTime = DateTime.MaxValue);
			// A ResumeTime in the future holds the salvo, so nothing switches at 18.
			Assert.Null(step(18));
			Ui.Run(() => salvo.ResumeTime = DateTime.Now);
			Assert.Null(step(19));
			// After resuming at 19, b comes at 21, two seconds after the resume rather than at
			// once.
			Assert.Same(b, step(21));
			Ui.Run(() => salvo.ResumeTime = DateTime.Now.AddHours(1));
			// A ResumeTime an hour ahead holds the salvo again.
			Assert.Null(step(24));
		}

		[Fact]
		public void SalvoConfigGivesItsCamerasAndTheirBoxesUnderADecimalCommaCulture()
		{
			// Camera 00A carries options and a * in place of the password; 01F is a bare URL.
			// Coder 3 gets both cameras, and coder 4 gets a four-character value.
			SetKeys("salvoPassword", "pw", "salvoCamera00A", "rtsp://user:*@cam.example/a type=RTSP line=2 coder=3 preset=4 audio=2",
				"salvoCamera01F", "https://cam.example/b", "salvo9", "00A01F", "salvo9ExtData", "1;0.25;0.5;0.1;0.2|", "line1/coder3/salvo", "00A01F", "line1/coder4/salvo", "00A0");
			MethodInfo getSalvo = typeof(MainStartup).GetMethods(BindingFlags.NonPublic | BindingFlags.Static).First(m => m.Name == "GetSalvoFromConfig" && m.GetParameters().Length == 3);
			// The culture is set in the same call as the parse: Invoke does not keep it.
			Func<int, Salvo> salvoOf = coderId => Ui.Run(() =>
			{
				CultureInfo culture = Thread.CurrentThread.CurrentCulture;
				// de-DE uses a decimal comma, so the expected 0.25 box shows that the extension
				// data is parsed independently of the thread culture.
				Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
				// The third argument is the enum value 0 of whatever type that parameter has.
				try { return (Salvo)getSalvo.Invoke(null, new object[] { 1, coderId, Enum.ToObject(getSalvo.GetParameters()[2].ParameterType, 0) }); }
				finally { Thread.CurrentThread.CurrentCulture = culture; }
			});
			try
			{
				List<EncoderInfo> cameras = (List<EncoderInfo>)Ui.Field(salvoOf(3), "m_encoderInfos");
				EncoderInfo a = cameras[0], b = cameras[1];
				// The * takes the salvoPassword, type=RTSP selects the RTSP prog id, and line,
				// coder and preset come from the options. audio=2 gives Audio false with a
				// backchannel, CameraIndex is the hex suffix 0x00A = 10, and SalvoIndex is 9 from
				// salvo9.
				Assert.Equal(new object[] { "rtsp://user:pw@cam.example/a", "GCA.RTSP.DeviceProxy", 2, 3, 4, false, true, 0x00A, 9 },
					new object[] { a.Url, a.ProgId, a.LineId, a.CoderId, a.Preset, a.Audio, a.AudioBackchannel, a.CameraIndex, a.SalvoIndex });
				Assert.Equal(new object[] { "https://cam.example/b", "", 1, 0, -1, true, false, 0x01F },
					new object[] { b.Url, b.ProgId, b.LineId, b.CoderId, b.Preset, b.Audio, b.AudioBackchannel, b.CameraIndex });
				// The four numbers of salvo9ExtData become one true-positive box at 0.25, 0.5
				// sized 0.1 by 0.2, on the first camera only.
				Assert.Equal(new RectangleF(0.25f, 0.5f, 0.1f, 0.2f), a.BoundingBoxes[BoundingBoxTypeEnum.DetectionTruePositive].Values.Single());
				Assert.Empty(b.BoundingBoxes);
				// Parsing leaves the stored extension text unchanged.
				Assert.Equal("1;0.25;0.5;0.1;0.2|", Ui.Run(() => Config.GetString("salvo9ExtData", "")));
				// Coder 4 gets no salvo from its four-character value.
				Assert.Null(salvoOf(4));
			}
			finally
			{
				SetKeys("salvoPassword", "", "salvoCamera00A", "", "salvoCamera01F", "", "salvo9", "", "salvo9ExtData", "", "line1/coder3/salvo", "", "line1/coder4/salvo", "");
			}
		}
	}
}
