/*
 * Creates one MainForm and one Display per screen, numbering the lines from 1 in screen order, and
 * finds a line's LayoutManager by scanning the forms. Init brings back one line's layout and tile
 * connections from config. InitVocs starts the RTSP servers for all lines and UnInitVocs stops
 * them. GetSnapshot hands a snapshot request to the matching tile, and Dispose stops the IP-matrix
 * controller and disposes the forms.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Britetec.Util;

namespace Britetec.VidosLite.Viewer
{
	/// <summary>
	/// The wall: one MainForm per screen (line 1 is the first screen of Display.GetScreens), the
	/// lines' layouts and tile connections kept in config, the IP-matrix controller and the RTSP
	/// servers of the visual output capture service (VOCS).
	/// </summary>
	public class MonitorWall : IGrabber, IDisposable
	{
		public List<MainForm> MainForms = new List<MainForm>();
		public SortedDictionary<int, Display> DisplaysByLine = new SortedDictionary<int, Display>();
		private IPMatrixController m_ipMatrixController = null;
		private List<RtspServer> m_rtspServers = new List<RtspServer>();

		public MonitorWall(bool suppressConnects, uint debugMode)
		{
			List<Screen> screens = Display.GetScreens();
			for (int i = 0; i < screens.Count; i++)
			{
				MainForm mainForm = new MainForm(screens[i], i + 1, suppressConnects, debugMode);
				// Puts each form at its screen's top-left corner so it opens on that screen.
				mainForm.Location = screens[i].Bounds.Location;
				MainForms.Add(mainForm);
				DisplaysByLine[i + 1] = new Display { RelatedScreen = screens[i] };
			}
		}

		public bool RunInBackgroundMode
		{
			// A missing key reads as 0, so background mode is off unless config holds a nonzero
			// value.
			get { return Config.GetInt32("runInBackground", 0) != 0; }
		}

		public string GetReplacementApplication()
		{
			return Config.GetString("replacementApplication", "");
		}

		public void StartIPMatrixController()
		{
			// A repeated call keeps the controller that already exists.
			if (m_ipMatrixController == null)
				m_ipMatrixController = new IPMatrixController();
		}

		public void Config_SealBrokenEvent()
		{
			Logger.Log(Logger.LogType.Warning, "Config seal is broken");
		}

		/// <summary>
		/// Restores the line's layout (monitors/monitor{L}/layout) and, when reconnecting, each
		/// tile's connection (monitors/monitor{L}/connection/layoutTile{j}).
		/// </summary>
		public void Init(int lineId, bool reconnectLastDevices, bool clearConnectionsInConfig)
		{
			LayoutManager layoutManager = GetLayoutManager(lineId);
			// For an unknown line nothing is restored and no layout is activated.
			if (layoutManager == null)
				return;
			// Layout code 2 is used when config has none. If no LayoutInfo matches, the active
			// layout stays unchanged; if several match, the last one wins.
			int layoutCode = Config.GetInt32(string.Format("monitors/monitor{0}/layout", lineId), 2);
			foreach (LayoutManager.LayoutInfo layoutInfo in layoutManager.LayoutInfos)
			{
				if (layoutInfo.LayoutCode == layoutCode)
					layoutManager.ActiveTileLayoutInfo = layoutInfo;
			}
			// Coder ids run from 1 to TilesCount.
			for (int coderId = 1; coderId <= layoutManager.TilesCount; coderId++)
			{
				CfgTileInfo tileInfo = new CfgTileInfo(lineId, coderId);
				// The new object's values are written to config before the load below reads it
				// back.
				if (clearConnectionsInConfig)
					tileInfo.SaveToConfig();
				tileInfo.LoadFromConfig();
				// Line and coder are set after loading, so they match this tile whatever config
				// held.
				tileInfo.LineId = lineId;
				tileInfo.CoderId = coderId;
				LayoutTile tile = layoutManager.GetTileByCoderId(coderId);
				tile.TileInfo = tileInfo;
				// An empty Url leaves the tile with its TileInfo but no connection.
				if (reconnectLastDevices && tileInfo.Url != "")
					tile.ConnectVideo(tileInfo.Url, tileInfo.EncoderId, tileInfo.EncoderLineId, tileInfo.Flags, LayoutTile.AllowAudio(lineId, coderId, (ushort)tileInfo.Flags),
						tileInfo.Proxy, tileInfo.ViewType, tileInfo.CenterX, tileInfo.CenterY, tileInfo.Pan, tileInfo.Tilt, tileInfo.Scale, tileInfo.Preset,
						tileInfo.OnvifTransportProtocol, tileInfo.OnvifProfileToken);
			}
			// Activation happens only after every tile has been given its TileInfo.
			layoutManager.Activated = true;
		}

		/// <summary>
		/// Starts an RTSP server on config RtspPort and, with a server certificate, a TLS one on
		/// RtspsPort, each serving the lines' display captures.
		/// </summary>
		public bool InitVocs()
		{
			SortedDictionary<string, string> credentials = new SortedDictionary<string, string>();
			// Each user's password is read from users/<name>, and is empty when the key is
			// missing.
			foreach (string user in new string[] { "service", "user", "live" })
				credentials[user] = Config.GetString("users/" + user, "");
			int[] lineIds = new int[MainForms.Count];
			for (int i = 0; i < lineIds.Length; i++)
				lineIds[i] = i + 1;
			// Both servers get the same credentials and lines. The default ports are 554 for plain
			// RTSP and 9554 for TLS.
			m_rtspServers.Add(new RtspServer(credentials, lineIds, new int[] { 0 }, Config.GetInt32("RtspPort", 554), false));
			if (MainStartup.hasServerCertificate())
				m_rtspServers.Add(new RtspServer(credentials, lineIds, new int[] { 0 }, Config.GetInt32("RtspsPort", 9554), true));
			foreach (RtspServer rtspServer in m_rtspServers)
				rtspServer.Start();
			return true;
		}

		public bool UnInitVocs()
		{
			// All servers are told to abort before any is awaited, so their shutdowns overlap
			// instead of running one after another.
			foreach (RtspServer rtspServer in m_rtspServers)
				rtspServer.BeginAbort();
			foreach (RtspServer rtspServer in m_rtspServers)
				rtspServer.WaitForAbortEnd();
			// Emptying the list lets a later InitVocs add fresh servers.
			m_rtspServers.Clear();
			return true;
		}

		public void Dispose()
		{
			Config.SealBrokenEvent -= Config_SealBrokenEvent;
			if (m_ipMatrixController != null)
				m_ipMatrixController.Stop();
			m_ipMatrixController = null;
			foreach (MainForm mainForm in MainForms)
				mainForm.Dispose();
			MainForms.Clear();
		}

		public void GetSnapshot(int lineId, int coderId, out DateTime timeStampUtc, out int localTimeOffsetS, out Bitmap snapshot)
		{
			// These defaults come back when the line or the tile is not found.
			timeStampUtc = DateTime.MinValue;
			localTimeOffsetS = 0;
			snapshot = null;
			LayoutManager layoutManager = GetLayoutManager(lineId);
			LayoutTile tile = layoutManager != null ? layoutManager.GetTileByCoderId(coderId) : null;
			if (tile != null)
				tile.GetSnapshot(out timeStampUtc, out localTimeOffsetS, out snapshot);
		}

		/// <summary>
		/// The keys of encoderIds are lines, their values coders; the snapshots come back under the
		/// same keys.
		/// </summary>
		public void GetSnapshot(SortedDictionary<int, int> encoderIds, int timeoutMs, out SortedDictionary<int, Bitmap> snapshots)
		{
			snapshots = new SortedDictionary<int, Bitmap>();
			foreach (KeyValuePair<int, int> encoderId in encoderIds)
			{
				DateTime timeStampUtc;
				int localTimeOffsetS;
				Bitmap snapshot;
				GetSnapshot(encoderId.Key, encoderId.Value, out timeStampUtc, out localTimeOffsetS, out snapshot);
				// When no tile is found, null is stored under the line.
				snapshots[encoderId.Key] = snapshot;
			}
		}

		private LayoutManager GetLayoutManager(int lineId)
		{
			// Returns the first form whose LayoutManager has this line id.
			foreach (MainForm mainForm in MainForms)
			{
				if (mainForm.LayoutManagerInstance.LineId == lineId)
					return mainForm.LayoutManagerInstance;
			}
			return null;
		}
	}
}
