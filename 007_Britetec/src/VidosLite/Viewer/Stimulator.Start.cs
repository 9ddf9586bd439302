using System.Collections.Generic;
using System.Text.RegularExpressions;
using Bosch.VideoSDK.Device;
using Bosch.VideoSDK.Live;
using Britetec.Util;

namespace Britetec.VidosLite.Viewer
{
	public partial class Stimulator
	{
		/// <summary>
		/// Connects to the wall's own decoder device, which every mode drives, counts its channels'
		/// connects and disconnects and starts connecting the test sources. The 1 s timer starts
		/// once every source has answered, so that a test begins with all of them. Salvo cameras
		/// are connected by ConnectVideo when first shown.
		/// </summary>
		public void Start()
		{
			m_deviceConnector.ConnectResult += DeviceConnector_ConnectResult;
			m_monitorWall = m_deviceConnector.Connect(m_monitorWallUrl, "GCA.VIP.DeviceProxy");
			if (m_monitorWall == null)
			{
				Logger.Log(Logger.LogType.Error, "Stimulator cannot connect to the monitor wall at {0}", m_monitorWallUrl);
				return;
			}
			foreach (VideoOutput videoOutput in m_monitorWall.VideoOutputs)
			{
				foreach (VideoOutputChannel videoOutputChannel in videoOutput.Channels)
				{
					videoOutputChannel.Connection += VideoOutputChannel_Connection;
					videoOutputChannel.Disconnection += VideoOutputChannel_Disconnection;
					m_videoOutputChannels.Add(videoOutputChannel);
				}
			}
			foreach (string url in m_deviceUrls)
			{
				if (m_connecting.ContainsKey(url)) continue;
				m_connecting[url] = true;
				m_numExpectedConnections++;
				m_deviceConnector.ConnectAsync(url, m_progIds.ContainsKey(url) ? m_progIds[url] : "");
			}
			if (m_numExpectedConnections == 0) m_timer.Start();
		}

		public void Stop()
		{
			m_timer.Stop();
			m_deviceConnector.ConnectResult -= DeviceConnector_ConnectResult;
			lock (m_salvoMutex)
			{
				foreach (Dictionary<int, Salvo> salvoPerSalvoLine in m_salvos.Values)
				{
					foreach (Salvo salvo in salvoPerSalvoLine.Values) salvo.Cleanup();
				}
				m_salvos.Clear();
				foreach (VideoOutputChannel videoOutputChannel in m_videoOutputChannels)
				{
					videoOutputChannel.Connection -= VideoOutputChannel_Connection;
					videoOutputChannel.Disconnection -= VideoOutputChannel_Disconnection;
				}
				m_videoOutputChannels.Clear();
				foreach (DeviceProxy deviceProxy in m_devices.Values) deviceProxy.Disconnect();
				m_devices.Clear();
				if (m_monitorWall != null) m_monitorWall.Disconnect();
				m_monitorWall = null;
			}
			if (m_logWriter != null) m_logWriter.Close();
			m_logWriter = null;
			if (m_resultWriter != null) m_resultWriter.Close();
			m_resultWriter = null;
		}

		/// <summary>
		/// A failed URL is no longer marked as connecting, so the next request for it tries again.
		/// A connected one is kept, offered to the ramp, and the tiles waiting for it are connected.
		/// </summary>
		private void DeviceConnector_ConnectResult(ConnectResultEnum result, string url, DeviceProxy proxy)
		{
			lock (m_salvoMutex)
			{
				m_connecting.Remove(url);
				if (m_numExpectedConnections > 0 && m_deviceUrls.Contains(url) && --m_numExpectedConnections == 0) m_timer.Start();
				if (result != ConnectResultEnum.CR_Connected)
				{
					Logger.Log(Logger.LogType.Warning, "Stimulator cannot connect to {0}: {1}", url, result);
					return;
				}
				m_devices[url] = proxy;
				Logger.Log(Logger.LogType.Info, "Stimulator connected to {0}", url);
				if (m_mode == StimulatorMode.PerformanceTest) AddRampSource(url, proxy);
				Dictionary<int, Dictionary<int, ConnectInfo>> pendingConnectInfos;
				if (m_pendingConnectInfos.TryGetValue(url, out pendingConnectInfos))
				{
					m_pendingConnectInfos.Remove(url);
					foreach (Dictionary<int, ConnectInfo> pendingPerLine in pendingConnectInfos.Values)
					{
						foreach (ConnectInfo connectInfo in pendingPerLine.Values) ConnectVideo(connectInfo, false);
					}
				}
			}
		}

		/// <summary>
		/// Adds a source to the ramp, ordered by pixel count. The devices report no stream
		/// properties, so they are read from the source's name, for example
		/// 1920x1080_25fps_6000kbps_IBBP_H264.mp4; what the name lacks stays 0 or "".
		/// </summary>
		private void AddRampSource(string url, DeviceProxy proxy)
		{
			int width = 0, height = 0, bitRate = 0, frameRate = 0;
			string gopStructure = "", codec = "";
			foreach (string token in url.Substring(url.LastIndexOfAny(new char[] { '/', '\\' }) + 1).Split('_', '-', ' ', '.'))
			{
				Match match = Regex.Match(token, @"^(\d+)x(\d+)$");
				if (match.Success)
				{
					width = int.Parse(match.Groups[1].Value);
					height = int.Parse(match.Groups[2].Value);
				}
				else if (Regex.IsMatch(token, @"^\d+fps$", RegexOptions.IgnoreCase)) frameRate = int.Parse(token.Substring(0, token.Length-3));
				else if (Regex.IsMatch(token, @"^\d+kbps$", RegexOptions.IgnoreCase)) bitRate = int.Parse(token.Substring(0, token.Length-4));
				else if (Regex.IsMatch(token, @"^(H26[45]|HEVC|MJPEG)$", RegexOptions.IgnoreCase)) codec = token;
				else if (Regex.IsMatch(token, @"^I[BP]*$")) gopStructure = token;
			}
			// kPix * 1000 + arrival number: sorted by resolution, one key per source.
			int key = width * height / 1000 * 1000 + m_sortedDevices.Count;
			m_sortedDevices[key] = proxy;
			m_sortedWidths[key] = width;
			m_sortedHeights[key] = height;
			m_sortedBitRates[key] = bitRate;
			m_sortedFrameRates[key] = frameRate;
			m_sortedGopStructures[key] = gopStructure;
			m_sortedCodecs[key] = codec;
		}
	}
}
