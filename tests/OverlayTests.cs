using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Britetec.VidosLite;
using Britetec.VidosLite.Viewer;
using Xunit;
using Mode = Britetec.VidosLite.Viewer.ResultsPresentationModeEnum;

namespace Tests
{
	public class OverlayTests
	{
		/// <summary>The FODD detector with two fixed detections, given at once.</summary>
		class TwoBoxDetector : FoddDetector
		{
			protected override void ProcessImage(Bitmap image, out DetectionResult[] results)
			{
				// Coordinates are fractions of the image, so the two 0.2 by 0.2 boxes sit near
				// opposite corners; every image yields the same pair.
				results = new[] { new DetectionResult(new RectangleF(0.1f, 0.1f, 0.2f, 0.2f), "A", 0.9f), new DetectionResult(new RectangleF(0.6f, 0.6f, 0.2f, 0.2f), "B", 0.8f) };
			}
		}

		/// <summary>
		/// Keys that Stop sets to empty after each test, so no tile, salvo, markup or banner salvo
		/// carries over.
		/// </summary>
		static readonly string[] s_keys = { "monitors/monitor1/connection/layoutTile0", "salvoCamera07A", "salvo7", "salvo7ExtData", "line1/coder1/salvo", "line1/bannerSalvo" };

		/// <summary>Tile 1 of line 1 shows a camera; salvo 7 (that camera) becomes its FODD salvo.</summary>
		static MainStartup StartViewerWithTileCamera(bool foddSalvo)
		{
			string camera = "file://" + Path.Combine(TestFolders.Create("camera"), "cam.mp4");
			File.WriteAllText(camera.Substring(7), "");
			Ui.Run(() => new CfgTileInfo(1, 1) { Url = camera, EncoderLineId = 1 }.SaveToConfig());
			MainStartup startup = Ui.StartViewer(new string[0]);
			if (foddSalvo)
				Ui.Run(() =>
				{
					// Started, then registered as the only FODD detector, at index 0, through
					// MainStartup's private s_detectors and s_detectorIndex tables.
					Detector detector = new TwoBoxDetector();
					detector.Start();
					((Dictionary<Type, List<Detector>>)Ui.Field(typeof(MainStartup), "s_detectors"))[typeof(FoddDetector)] = new List<Detector> { detector };
					((Dictionary<Type, int>)Ui.Field(typeof(MainStartup), "s_detectorIndex"))[typeof(FoddDetector)] = 0;
					Config.SetInt32("numLicensedFoddChannels", 1, false);
					Config.SetString("salvoCamera07A", camera, false);
					Config.SetString("salvo7", "07A", false);
					MainStartup.ApplySalvo(7, 1, 1);
				});
			return startup;
		}

		static void Stop(MainStartup startup)
		{
			Ui.StopViewer(startup);
			Ui.Run(() =>
			{
				Config.SetInt32("numLicensedFoddChannels", 0, false);
				foreach (string key in s_keys)
					Config.SetString(key, "", false);
			});
		}

		static Form OverlayForm(object overlay, string formField)
		{
			return (Form)Ui.Field(overlay, formField);
		}

		[Fact]
		public void FullOverlayPresentsTheFoddImageDetectionByDetectionUntilDone()
		{
			List<Mode> modes = new List<Mode>();
			bool done = false, shown = false;
			FullOverlayHandler.FullOverlay.ResultsPresentationDoneDelegate onDone = (line, coder) => done |= line == 1 && coder == 1;
			FullOverlayHandler.FullOverlay.ResultsPresentationDone += onDone;
			MainStartup startup = StartViewerWithTileCamera(true);
			try
			{
				object overlay = Ui.Run(() => ((IDictionary)Ui.Field(FullOverlayHandler.Instance, "m_fullOverlays"))[1]);
				Assert.True(Ui.WaitFor(() =>
				{
					Mode mode;
					// Only a change of mode is recorded, so a mode the poll sees many times
					// appears once in the list.
					if (((Dictionary<int, Mode>)Ui.Field(overlay, "m_resultsPresentationModes")).TryGetValue(1, out mode) && (modes.Count == 0 || modes[modes.Count - 1] != mode))
						modes.Add(mode);
					shown |= OverlayForm(overlay, "m_overlayForm").Visible;
					return done;
				}, 20000));
				// Five modes for each of the two detections, between an overview at the start and
				// the end: twelve entries in all.
				Mode[] oneDetection = { Mode.ZoomInWithOverlay, Mode.OriginalZoom, Mode.ZoomInWithOverlay, Mode.MaxZoomWithOverlay, Mode.ZoomOutWithOverlay };
				List<Mode> expected = new List<Mode> { Mode.OverviewWithOverlay };
				expected.AddRange(oneDetection);
				expected.AddRange(oneDetection);
				expected.Add(Mode.OverviewWithOverlay);
				Assert.Equal(expected, modes);
				Assert.True(shown);
			}
			finally
			{
				FullOverlayHandler.FullOverlay.ResultsPresentationDone -= onDone;
				Stop(startup);
			}
		}

		[Fact]
		public void AMarkupOnThePausedFoddImageIsSavedToExtDataAndReadBack()
		{
			MainStartup startup = StartViewerWithTileCamera(true);
			try
			{
				object overlay = Ui.Run(() => ((IDictionary)Ui.Field(FullOverlayHandler.Instance, "m_fullOverlays"))[1]);
				Assert.True(Ui.WaitFor(() => OverlayForm(overlay, "m_overlayForm").Visible, 10000));
				MonitorWall wall = (MonitorWall)Ui.Field(startup, "m_monitorWall");
				// Paused, a recording press marks the selection over the image.
				Ui.Run(() => MainStartup.PauseSalvos(1, Int32.MaxValue));
				System.Threading.Thread.Sleep(500);
				Ui.Run(() => wall.MainForms[0].LayoutManagerInstance.GetTileByCoderId(1).SetRecordingMode(1));
				Assert.True(Ui.WaitFor(() => Config.GetString("salvo7ExtData", "") != "", 5000));
				// The extra data holds one markup as five semicolon-separated invariant-culture
				// numbers: the box type, then x, y, width and height.
				float[] box = Array.ConvertAll(Ui.Run(() => Config.GetString("salvo7ExtData", "")).Split(';'), part => float.Parse(part, CultureInfo.InvariantCulture));
				Assert.Equal(5, box.Length);
				Assert.True(box[0] == (int)BoundingBoxTypeEnum.MarkupFalsePositive || box[0] == (int)BoundingBoxTypeEnum.MarkupFalseNegative);

				// Applying the salvo again reads the extra data back; the stimulator's encoder
				// infos for salvo 7 must show one camera with one box of the saved type and
				// rectangle.
				Ui.Run(() => MainStartup.ApplySalvo(7, 1, 1));
				List<EncoderInfo> cameras = Ui.Run(() => ((Stimulator)Ui.Field(typeof(MainStartup), "s_stimulator")).GetEncoderInfos(7));
				Assert.Equal(new RectangleF(box[1], box[2], box[3], box[4]), Assert.Single(Assert.Single(cameras).BoundingBoxes[(BoundingBoxTypeEnum)box[0]].Values));
			}
			finally
			{
				Stop(startup);
			}
		}

		[Fact]
		public void TheBannerSalvoShowsItsBannerImageAtItsPositionOnTheLine()
		{
			Ui.Run(() =>
			{
				// Banner 07 is red and 08 blue, so a blue pixel shows the overlay took salvo 8's
				// image, not 7's.
				foreach (int index in new[] { 7, 8 })
					using (Bitmap banner = new Bitmap(640, 80))
					{
						using (Graphics g = Graphics.FromImage(banner))
							g.Clear(index == 7 ? Color.Red : Color.Blue);
						banner.Save(Path.Combine(Config.GetConfDir().Replace('\\', '/'), string.Format("Banner{0:D2}.jpg", index)), System.Drawing.Imaging.ImageFormat.Jpeg);
					}
				Config.SetString("line1/bannerSalvo", "8", false);
				Config.SetInt32("line1/bannerSalvoPosition", (int)BannerPositionType.Center, false);
			});
			MainStartup startup = Ui.StartViewer(new string[0]);
			try
			{
				IDictionary overlays = Ui.Run(() => (IDictionary)((IDictionary)Ui.Field(BannerOverlayHandler.Instance, "m_bannerOverlays"))[1]);
				Form form = OverlayForm(overlays[BannerPositionType.Center], "m_bannerOverlayForm");
				Assert.True(Ui.WaitFor(() => form.Visible, 5000));
				Ui.Run(() =>
				{
					Rectangle screen = Display.GetScreens()[0].Bounds;
					// 640x80 scaled to the screen's width, in the middle of its height.
					int height = (int)(80.0 * screen.Width / 640 + 0.5);
					// For a 1920-wide screen, height is (int)(80*1920/640+0.5) = 240 and the top
					// is Y + Height/2 - 120.
					Assert.Equal(new Rectangle(screen.X, screen.Y + screen.Height / 2 - height / 2, screen.Width, height), form.Bounds);
					Color pixel = ((Bitmap)form.BackgroundImage).GetPixel(10, 10);
					Assert.True(pixel.B > 200 && pixel.R < 50, pixel.ToString());
					Assert.False(OverlayForm(overlays[BannerPositionType.Top], "m_bannerOverlayForm").Visible);
					Assert.False(OverlayForm(overlays[BannerPositionType.Bottom], "m_bannerOverlayForm").Visible);
				});
			}
			finally
			{
				Stop(startup);
				// The position is set back to Top here, because Stop clears only the keys in
				// s_keys.
				Ui.Run(() => Config.SetInt32("line1/bannerSalvoPosition", (int)BannerPositionType.Top, false));
			}
		}

		[Fact]
		public void VeilCoversTheLineUntilTheFirstFrameOfATileUnveilsIt()
		{
			MainStartup startup = StartViewerWithTileCamera(false);
			try
			{
				Bitmap cover = new Bitmap(64, 48);
				SortedDictionary<int, Bitmap> covers = new SortedDictionary<int, Bitmap> { { 1, cover } };
				object overlay = Ui.Run(() => ((IDictionary)Ui.Field(VeilOverlayHandler.Instance, "m_veilOverlays"))[1]);
				Form form = OverlayForm(overlay, "m_veilOverlayForm");
				Ui.Run(() =>
				{
					VeilOverlayHandler.Instance.Veil(covers);
					Assert.True(form.Visible);
					Assert.Equal(Display.GetScreens()[0].Bounds, form.Bounds);
					Assert.Equal(64, form.BackgroundImage.Width);
				});
				// The test makes no further call, so the form hiding within five seconds comes
				// from the viewer itself.
				Assert.True(Ui.WaitFor(() => !form.Visible, 5000));
			}
			finally
			{
				Stop(startup);
			}
		}
	}
}
