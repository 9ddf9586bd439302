// Stand-in for the video SDK's live-video types: a device's video outputs (one per screen of this
// machine) with their layouts and channels, media sessions, the camera controller of an input and
// the VCA and latency settings the viewer reads. An output has 16 channels, as many as its largest
// layout has cameos, whatever layout is set; channel events arrive on the device's context.
using System;
using System.Threading;
using Bosch.VideoSDK.Device;

namespace Bosch.VideoSDK.Live
{
	/// <summary>A layout an output can show. LayoutID is columns + 16 * thumbnails.</summary>
	public class DisplayLayout
	{
		internal DisplayLayout(int layoutID, int cameoCount, string description)
		{
			LayoutID = layoutID;
			CameoCount = cameoCount;
			Description = description;
		}

		public int LayoutID { get; }
		public int CameoCount { get; }
		public string Description { get; }
	}

	public class DisplayConfiguration
	{
		public DisplayLayout Layout { get; set; }
	}

	public class VideoOutput
	{
		private static readonly DisplayLayout[] s_layouts = {
			new DisplayLayout(1, 1, "Single"),
			new DisplayLayout(2, 4, "2x2"),
			new DisplayLayout(3, 9, "3x3"),
			new DisplayLayout(4, 16, "4x4"),
			new DisplayLayout(2 + 16 * 4, 8, "2x2, 4 thumbs")
		};
		private DisplayLayout m_layout = s_layouts[1];

		internal VideoOutput(DeviceProxy proxy)
		{
			VideoOutputChannel[] channels = new VideoOutputChannel[16];
			for (int i = 0; i < channels.Length; i++)
				channels[i] = new VideoOutputChannel(proxy);
			Channels = new OneBasedList<VideoOutputChannel>(channels);
		}

		public OneBasedList<VideoOutputChannel> Channels { get; }
		public DisplayLayout[] SupportedLayouts => (DisplayLayout[])s_layouts.Clone();

		public DisplayConfiguration GetDisplayConfiguration()
		{
			return new DisplayConfiguration { Layout = m_layout };
		}

		public void SetDisplayConfiguration(DisplayConfiguration configuration)
		{
			m_layout = configuration.Layout;
		}
	}

	[Flags]
	public enum AudioChannelFlags
	{
		AudioChannelFlags_Audio = 1,
		AudioChannelFlags_Backchannel = 2
	}

	public delegate void _IVideoOutputChannelEvents_ConnectionEventHandler(MediaSession mediaSession);
	public delegate void _IVideoOutputChannelEvents_DisconnectionEventHandler(MediaSession mediaSession, short status);

	/// <summary>One cameo of an output. ConnectTo and Disconnect set MediaSession and raise Connection or Disconnection later.</summary>
	public class VideoOutputChannel
	{
		private readonly DeviceProxy m_proxy;

		internal VideoOutputChannel(DeviceProxy proxy)
		{
			m_proxy = proxy;
		}

		/// <summary>The session shown, or null.</summary>
		public MediaSession MediaSession { get; private set; } = null;
		public event _IVideoOutputChannelEvents_ConnectionEventHandler Connection;
		/// <summary>Raised for a session that was shown, with status 0.</summary>
		public event _IVideoOutputChannelEvents_DisconnectionEventHandler Disconnection;

		/// <summary>Shows stream in place of the current session (the stand-in carries no audio).</summary>
		public void ConnectTo(DataStream stream, AudioChannelFlags audioFlags)
		{
			MediaSession session = new MediaSession(stream);
			MediaSession = session;
			m_proxy.Post(() => Connection?.Invoke(session));
		}

		public void Disconnect()
		{
			MediaSession session = MediaSession;
			if (session == null)
				return;
			MediaSession = null;
			m_proxy.Post(() => Disconnection?.Invoke(session, 0));
		}
	}

	public interface IMediaSession
	{
		DataStream GetVideoStream();
	}

	/// <summary>A session showing one stream, with an id unique in this process.</summary>
	public class MediaSession : IMediaSession
	{
		private static int s_sessionCount = 0;
		private readonly DataStream m_stream;

		internal MediaSession(DataStream stream)
		{
			m_stream = stream;
			SessionID = Interlocked.Increment(ref s_sessionCount).ToString();
		}

		public string SessionID { get; }
		public DataStream GetVideoStream() => m_stream;
	}

	/// <summary>Moves the camera of a video input; the stand-in's camera only remembers the preset.</summary>
	public class CameraController
	{
		internal int Preset { get; private set; } = -1;

		public void GotoPreset(int preset)
		{
			Preset = preset;
		}
	}

	public enum PTZModeEnum
	{
		ePTZcontPattern
	}

	/// <summary>What VCA metadata a Cameo draws; the viewer builds other values from its own bit mask.</summary>
	[Flags]
	public enum VcaDisplayModes
	{
		eVcaDispNone = 0
	}

	public class VcaConfig
	{
		public VcaDisplayModes DisplayMode { get; set; } = VcaDisplayModes.eVcaDispNone;
	}

	// Latency control of a live stream. The stand-in's streams have none (DataStream does not
	// implement ILiveDataStream), so these are only the shapes the viewer walks through.
	public interface ILiveDataStream
	{
		IMediaItemTimingReceiver TimingReceiver { get; }
	}

	public interface IMediaItemTimingReceiver
	{
	}

	public interface IBasicLatencyStatisticsEstimator
	{
		IBasicLatencyStatisticsConfig Config { get; }
		ILatencyStatisticsReceiver LatencyStatisticsReceiver { get; }
	}

	public interface IBasicLatencyStatisticsConfig
	{
		int OutlierThreshold { set; }
	}

	public interface ILatencyStatisticsReceiver
	{
	}

	public interface IBasicLatencyController
	{
		IBasicLatencyConfig Config { get; }
	}

	public interface IBasicLatencyConfig
	{
		int DebounceThresholdInMs { set; }
		int CorrectionWindowInMs { set; }
	}
}
