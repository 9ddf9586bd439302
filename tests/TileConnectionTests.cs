using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using Bosch.VideoSDK.CameoLib;
using Bosch.VideoSDK.Device;
using Britetec;
using Britetec.VidosLite;
using Britetec.VidosLite.Viewer;
using Xunit;
using Monitor = Britetec.Monitor;

namespace Tests
{
	public class TileConnectionTests
	{
		[Fact]
		public void ConfiguredTilesConnectSharingOneProxyAndAFailedOneShowsTheNoCameraImage()
		{
			string[] urls = { "https://user:pw@127.0.0.1", "https://user:pw@127.0.0.1", "https://user:pw@camera.invalid" };
			int layout = Ui.Run(() => Config.GetInt32("monitors/monitor1/layout", 2));
			Ui.Run(() =>
			{
				Config.SetInt32("monitors/monitor1/layout", 2, false);
				for (int i = 0; i < urls.Length; i++)
					new CfgTileInfo(1, i + 1) { Url = urls[i], EncoderLineId = i + 1 }.SaveToConfig();
			});
			MainStartup startup = Ui.StartViewer(new string[0]);
			try
			{
				MonitorWall wall = (MonitorWall)Ui.Field(startup, "m_monitorWall");
				LayoutManager layoutManager = wall.MainForms[0].LayoutManagerInstance;
				Func<int, Monitor> monitor = coderId => (Monitor)Ui.Field(layoutManager.GetTileByCoderId(coderId), "m_monitor");
				Assert.True(Ui.WaitFor(() => monitor(1).State == DisplayStateEnum.Display && monitor(2).State == DisplayStateEnum.Display
					&& monitor(3).State == DisplayStateEnum.ConnectError, 10000));
				Dictionary<string, uint> refCounts = (Dictionary<string, uint>)Ui.Field(VideoSDKDisplay.DeviceProxies, "m_deviceProxyRefCounts");
				VideoSDKDisplay display = (VideoSDKDisplay)monitor(1).CurrentControl;
				Assert.True(Ui.WaitFor(() => ((Cameo)Ui.Field(display, "m_cameo")).TextOverlay.Text == "License is missing!", 5000));
				Ui.Run(() =>
				{
					Assert.Equal(new[] { "https://user:pw@127.0.0.1" }, refCounts.Keys);
					Assert.Equal(2u, refCounts[urls[0]]);
					EmptyDisplay noCamera = Assert.IsType<EmptyDisplay>(monitor(3).CurrentControl);
					Assert.True(noCamera.GetVisible() && noCamera.State == DisplayStateEnum.ConnectError);
					wall.GetSnapshot(1, 1, out DateTime time, out int offset, out Bitmap snapshot);
					Assert.Equal(display.Size, snapshot.Size);
					((VideoInput)Ui.Field(display, "m_videoInput")).SetAlarmState(true);
				});
				Assert.True(Ui.WaitFor(() => ((IDictionary)Ui.Field(layoutManager, "m_blinkers")).Contains(1), 5000));
				Ui.Run(() =>
				{
					layoutManager.GetTileByCoderId(1).Disconnect();
					Assert.Equal(1u, refCounts[urls[0]]);
					layoutManager.GetTileByCoderId(2).Disconnect();
					Assert.Empty(refCounts);
				});
			}
			finally
			{
				Ui.StopViewer(startup);
				Ui.Run(() =>
				{
					Config.SetInt32("monitors/monitor1/layout", layout, false);
					for (int i = 0; i < urls.Length; i++)
						new CfgTileInfo(1, i + 1).SaveToConfig();
				});
			}
		}

		[Theory]
		[InlineData("https://user:pw@camera.invalid", 0, true)]
		[InlineData("http://user:pw@camera.invalid", 0, false)]
		[InlineData("http://user:pw@camera.invalid", 0x10, false)]
		[InlineData("http://user:pw@camera.invalid", 0x14, true)]
		[InlineData("https://camera.invalid", 0, false)]
		[InlineData("https://user:@camera.invalid", 0, false)]
		[InlineData("https://camera.invalid", 0x02, true)]
		[InlineData("file:///nowhere/recording.mp4", 0, true)]
		public void GetProxyRefusesUrlsWithoutHttpsOrPasswordUnlessTheExceptionsAllowThem(string url, int exceptions, bool accepted)
		{
			int saved = Ui.Run(() => Config.GetInt32("SecurityExceptions", 0));
			try
			{
				Ui.Run(() =>
				{
					Config.SetInt32("SecurityExceptions", exceptions, false);
					Assert.Equal(accepted, new ProxyCollection().GetProxy(url, "", out DeviceProxy proxy, out long transactionId));
					Assert.Equal(accepted, transactionId > 0);
				});
			}
			finally
			{
				Ui.Run(() => Config.SetInt32("SecurityExceptions", saved, false));
			}
		}

		[Fact]
		public void CfgTileInfoKeepsEveryFieldThroughConfig()
		{
			CfgTileInfo saved = new CfgTileInfo(2, 3)
			{
				EncoderId = 2, EncoderLineId = 4, Flags = 512 | 64, Port = 80, Proxy = "ONVIF", Url = "https://u:p;w@cam/a?x=1&y=<2>",
				ViewType = 1, CenterX = 0.25, CenterY = -0.5, Pan = 10.5, Tilt = -3, Scale = 2, Preset = 7,
				OnvifTransportProtocol = "RTSP;TCP", OnvifProfileToken = "profile_1"
			};
			CfgTileInfo loaded = new CfgTileInfo(2, 3);
			try
			{
				Ui.Run(() =>
				{
					saved.SaveToConfig();
					loaded.LoadFromConfig();
				});
				foreach (var field in typeof(CfgTileInfo).GetFields())
					if (field.Name != "CameraKey")
						Assert.Equal(field.GetValue(saved), field.GetValue(loaded));
			}
			finally
			{
				Ui.Run(() => new CfgTileInfo(2, 3).SaveToConfig());
			}
		}
	}
}
