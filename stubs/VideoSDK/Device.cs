// Stand-in for the video SDK's device layer: the connector that opens a device by URL and the
// device proxy. A device is "there" when its URL parses (a bare host counts) and its host resolves
// (a file: URL: when the file exists). Every device has 4 video inputs, no relays and one video
// output per screen of this machine (Live.cs); its events arrive on the SynchronizationContext
// of the thread that connected it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace Bosch.VideoSDK.Device
{
	public enum ConnectResultEnum
	{
		CR_Connected,
		CR_InvalidURL,
		CR_HostNotFound,
		CR_Disconnected
	}

	/// <summary>Result of ConnectAsync: proxy is null unless result is CR_Connected; url is the one passed in.</summary>
	public delegate void _IDeviceConnectorEvents_ConnectResultEventHandler(ConnectResultEnum result, string url, DeviceProxy proxy);

	public interface DeviceConnector
	{
		int DefaultTimeout { set; }
		bool EnablePing { set; }
		DeviceProxy Connect(string url, string progId);
		void ConnectAsync(string url, string progId);
		event _IDeviceConnectorEvents_ConnectResultEventHandler ConnectResult;
	}

	public class DeviceConnectorClass : DeviceConnector
	{
		private int m_defaultTimeout = 10000;
		private bool m_enablePing = true;

		/// <summary>Milliseconds a device may take to answer (used when reading its certificates).</summary>
		public int DefaultTimeout { set => m_defaultTimeout = value; }
		/// <summary>Whether devices connected from now on are checked every 5 s and reported lost when gone.</summary>
		public bool EnablePing { set => m_enablePing = value; }
		public event _IDeviceConnectorEvents_ConnectResultEventHandler ConnectResult;

		public DeviceProxy Connect(string url, string progId)
		{
			return Open(url, SynchronizationContext.Current, m_defaultTimeout, m_enablePing, out ConnectResultEnum result);
		}

		/// <summary>Decides as Connect does, on a pool thread, and raises ConnectResult later on the caller's context.</summary>
		public void ConnectAsync(string url, string progId)
		{
			SynchronizationContext context = SynchronizationContext.Current;
			int timeout = m_defaultTimeout;
			bool ping = m_enablePing;
			ThreadPool.QueueUserWorkItem(s =>
			{
				DeviceProxy proxy = Open(url, context, timeout, ping, out ConnectResultEnum result);
				Dispatch.Post(context, () => ConnectResult?.Invoke(result, url, proxy));
			});
		}

		private static DeviceProxy Open(string url, SynchronizationContext context, int timeout, bool ping, out ConnectResultEnum result)
		{
			Uri uri;
			if (url == null || !Uri.TryCreate(url.Contains("://") ? url : "tcp://" + url, UriKind.Absolute, out uri))
				result = ConnectResultEnum.CR_InvalidURL;
			else if (!DeviceProxy.IsThere(uri))
				result = ConnectResultEnum.CR_HostNotFound;
			else
			{
				result = ConnectResultEnum.CR_Connected;
				return new DeviceProxy(url, uri, context, timeout, ping);
			}
			return null;
		}
	}

	public delegate void _IDeviceProxyEvents_ConnectionStateChangedEventHandler(object eventSource, ConnectResultEnum state);

	public class DeviceProxy
	{
		private const int c_pingIntervalMs = 5000;
		private readonly Uri m_uri;
		private readonly SynchronizationContext m_context;
		private readonly System.Threading.Timer m_pingTimer;
		private bool m_closed = false;
		private OneBasedList<Live.VideoOutput> m_videoOutputs = null;

		internal DeviceProxy(string url, Uri uri, SynchronizationContext context, int timeout, bool ping)
		{
			m_uri = uri;
			m_context = context;
			Info = new DeviceInfo(url, uri, timeout);
			VideoInputs = new OneBasedList<VideoInput>(new VideoInput[] { new VideoInput(this, 1), new VideoInput(this, 2), new VideoInput(this, 3), new VideoInput(this, 4) });
			MediaDatabase = new DeviceMediaDatabase(this);
			if (ping)
				m_pingTimer = new System.Threading.Timer(s => SetState(IsThere(m_uri) ? ConnectResultEnum.CR_Connected : ConnectResultEnum.CR_Disconnected), null, c_pingIntervalMs, c_pingIntervalMs);
		}

		public DeviceInfo Info { get; }
		public ConnectResultEnum ConnectionState { get; private set; } = ConnectResultEnum.CR_Connected;
		/// <summary>Raised with this proxy when ConnectionState changes (ping, Disconnect).</summary>
		public event _IDeviceProxyEvents_ConnectionStateChangedEventHandler ConnectionStateChanged;
		public OneBasedList<Relay> Relays { get; } = new OneBasedList<Relay>(new Relay[0]);
		public OneBasedList<VideoInput> VideoInputs { get; }
		public DeviceMediaDatabase MediaDatabase { get; }

		public OneBasedList<Live.VideoOutput> VideoOutputs
		{
			get
			{
				if (m_videoOutputs == null)
					m_videoOutputs = new OneBasedList<Live.VideoOutput>(Array.ConvertAll(Screen.AllScreens, screen => new Live.VideoOutput(this)));
				return m_videoOutputs;
			}
		}

		public void Disconnect()
		{
			m_pingTimer?.Dispose();
			SetState(ConnectResultEnum.CR_Disconnected, true);
		}

		internal static bool IsThere(Uri uri)
		{
			if (uri.IsFile)
				return File.Exists(uri.LocalPath);
			try
			{
				return uri.DnsSafeHost != "" && Dns.GetHostAddresses(uri.DnsSafeHost).Length > 0;
			}
			catch (SocketException)
			{
				return false;
			}
		}

		internal void Post(Action action)
		{
			Dispatch.Post(m_context, action);
		}

		private void SetState(ConnectResultEnum state, bool close = false)
		{
			lock (this)
			{
				bool unchanged = m_closed || state == ConnectionState;
				m_closed |= close;
				if (unchanged)
					return;
				ConnectionState = state;
			}
			Post(() => ConnectionStateChanged?.Invoke(this, state));
		}
	}

	public class DeviceInfo : GCALib.IDeviceInfo3
	{
		private readonly Uri m_uri;
		private readonly int m_timeout;
		private OneBasedList<Certificate> m_certificates = null;

		internal DeviceInfo(string url, Uri uri, int timeout)
		{
			URL = url;
			Name = uri.IsFile ? Path.GetFileName(uri.LocalPath) : uri.Host;
			m_uri = uri;
			m_timeout = timeout;
		}

		public string URL { get; }
		public string Name { get; }
		/// <summary>The device type; the stand-in knows no types, so it is 0.</summary>
		public int Type => 0;

		/// <summary>For an https URL, the certificate its host presents (read once); otherwise none.</summary>
		public OneBasedList<Certificate> Certificates
		{
			get
			{
				if (m_certificates == null)
					m_certificates = new OneBasedList<Certificate>(ReadCertificates().ToArray());
				return m_certificates;
			}
		}

		private List<Certificate> ReadCertificates()
		{
			List<Certificate> certificates = new List<Certificate>();
			if (m_uri.Scheme != Uri.UriSchemeHttps)
				return certificates;
			try
			{
				using (TcpClient client = new TcpClient())
				{
					if (!client.ConnectAsync(m_uri.DnsSafeHost, m_uri.Port).Wait(m_timeout))
						return certificates;
					client.ReceiveTimeout = client.SendTimeout = m_timeout;
					using (SslStream ssl = new SslStream(client.GetStream(), false, (sender, certificate, chain, errors) => true))
					{
						ssl.AuthenticateAsClient(m_uri.DnsSafeHost);
						certificates.Add(new Certificate(ssl.RemoteCertificate.GetRawCertData()));
					}
				}
			}
			catch (Exception)
			{
			}
			return certificates;
		}
	}

	public enum CertificateEncodingEnum
	{
		CE_ASN_1
	}

	public class Certificate
	{
		internal Certificate(byte[] buffer)
		{
			Buffer = buffer;
		}

		public byte[] Buffer { get; }
		/// <summary>Buffer holds the DER (ASN.1) bytes of the certificate.</summary>
		public CertificateEncodingEnum Encoding => CertificateEncodingEnum.CE_ASN_1;
	}

	/// <summary>A relay output of a device; the stand-in's devices have none.</summary>
	public interface Relay
	{
		bool Enabled { get; }
		void SetState(bool state);
	}

	/// <summary>The recordings of a device.</summary>
	public class DeviceMediaDatabase
	{
		private readonly DeviceProxy m_proxy;

		internal DeviceMediaDatabase(DeviceProxy proxy)
		{
			m_proxy = proxy;
		}

		/// <summary>Opens a playback session (an IMediaSession) whose stream is named after the device.</summary>
		public object GetMediaSession(int sessionId, object filter)
		{
			return new Live.MediaSession(new DataStream(m_proxy, m_proxy.Info.Name));
		}
	}

	public delegate void _IVideoInputEvents_SignalStateChangedEventHandler(VideoInput eventSource, bool signalState, bool motion, bool alarm);

	public interface _IVideoInputEvents_Event
	{
		event _IVideoInputEvents_SignalStateChangedEventHandler SignalStateChanged;
	}

	/// <summary>A camera input of a device: its picture is always present and it detects no motion; its alarm is set with SetAlarmState.</summary>
	public class VideoInput : _IVideoInputEvents_Event
	{
		private readonly DeviceProxy m_proxy;
		private bool m_alarm = false;

		internal VideoInput(DeviceProxy proxy, int number)
		{
			m_proxy = proxy;
			Name = proxy.Info.Name + " #" + number;
			Stream = CreateStream();
		}

		public string Name { get; }
		public DataStream Stream { get; }
		public Live.CameraController CameraController { get; } = new Live.CameraController();
		public event _IVideoInputEvents_SignalStateChangedEventHandler SignalStateChanged;

		public DataStream CreateStream() => new DataStream(m_proxy, Name);
		public bool GetSignalState() => true;
		public bool GetMotionState() => false;
		public bool GetAlarmState() => m_alarm;

		/// <summary>Sets the alarm of this input; a change raises SignalStateChanged later on the device's context.</summary>
		public void SetAlarmState(bool alarm)
		{
			if (alarm == m_alarm)
				return;
			m_alarm = alarm;
			m_proxy.Post(() => SignalStateChanged?.Invoke(this, GetSignalState(), GetMotionState(), alarm));
		}
	}
}
