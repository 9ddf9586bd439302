/*
 * Starts the monitor wall in a fixed order: config and logging first, then clean-up of other
 * processes and files, environment and display setup, the global checkers and event hooks, the
 * licensed detectors, the overlays and the wall itself, and finally MainStartup2. The static
 * members let other code read the debug mode, forward key presses to the running instance and lift
 * the veil.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;
using Britetec.Util;

namespace Britetec.VidosLite.Viewer
{
	public enum EXIT_CODE
	{
		ERROR_SUCCESS_REBOOT_REQUIRED = 3010
	}

	/// <summary>
	/// Start-up of the monitor wall, and the static side that the displays, layouts and servers
	/// call.
	/// </summary>
	public partial class MainStartup
	{
		public MainStartup(string[] args)
		{
			// Set first, so the static OnKeyDown reaches this object; until then it does nothing.
			s_instance = this;
			m_args = args;
			m_closingMutex = new object();
			m_freezeState = new PauseStates();
			// The result is reported only after Logger.Init, because logging needs Config.LogDir
			// and the DebugMode setting first.
			bool configInitialized = Config.Init();
			Logger.Init(Config.LogDir, (GetDebugMode() & (uint)DebugModeType.ExtendedLogging) != 0, 10);
			Logger.Log(Logger.LogType.Information, "Starting monitor wall {0}", VersionInfo.FileVersion);
			if (!configInitialized)
				Logger.Log(Logger.LogType.Error, "Failed to initialize config");
			// A missing key gives null and a missing value gives 0; both convert to variant 0.
			uint variantID = Convert.ToUInt32(Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Wow6432Node\\Bosch\\MonitorWall", "VariantID", 0));
			Config.SetDefaultValuesIfNeeded(IsEmbeddedDevice, variantID);
			ConfigHelper.ConvertConfig();
			m_reconnectLastDevices = Config.GetInt32("ReconnectLastDevices", 1);
			m_reconnectLastDevicesOnce = Config.GetInt32("ReconnectLastDevicesOnce", 0);

			KillOtherMonitorWalls();
			KillDuplicateEshells();
			CleanupDumpFiles();
			InstallPendingUpdates();
			InitializeEnvironment();
			CheckSsdEncryption();
			StartApplicationManager();
			StartStandAloneWatchdog();
			ImportSalvoRunnerConfig();
			Display.Refresh();
			Display.SetBestResolution(false);

			// The regulator exists before the first MainForm, which hands it to the layouts.
			s_temperatureRegulator = new TemperatureRegulator();
			s_memoryChecker = new MemoryChecker();
			s_memoryChecker.OutOfMemory += MemoryChecker_OutOfMemory;
			m_windowsMessageMonitor = new WindowsMessageMonitor();
			SystemEvents.DisplaySettingsChanged += new EventHandler(SystemEvents_DisplaySettingsChanged);
			Display.InitiateRestartHandler += InitiateRestart;
			Monitor.InitiateCloseHandler += InitiateClose;
			Application.AddMessageFilter(new MonitorWallFilter());

			List<Detector> foddDetectors = new List<Detector>();
			// Creates and starts one detector per licensed channel. For example, 3 gives three
			// detectors and a selection index of 0. A count of 0 or less creates none and leaves
			// FoddDetector out of s_detectors.
			for (int i = Config.GetInt32("numLicensedFoddChannels", 0); i > 0; i--)
			{
				Detector detector = new FoddDetector();
				detector.Start();
				foddDetectors.Add(detector);
			}
			if (foddDetectors.Count > 0)
			{
				s_detectors[typeof(FoddDetector)] = foddDetectors;
				s_detectorIndex[typeof(FoddDetector)] = 0;
			}

			// Before the wall, whose first tile layout the overlay must see.
			FullOverlayHandler.Create();
			FullOverlayHandler.Instance.Init(Display.GetScreens());
			FullOverlayHandler.FullOverlay.KeyDownEvent += FullOverlay_KeyDownEvent;
			FullOverlayHandler.BoundingBoxesChanged += FullOverlayHandler_BoundingBoxesChanged;
			m_monitorWall = new MonitorWall(false, GetDebugMode());
			foreach (MainForm mainForm in m_monitorWall.MainForms)
			{
				mainForm.Load += new EventHandler(MainForm_Load);
				mainForm.FormClosed += new FormClosedEventHandler(MainForm_FormClosed);
			}
			// The banner and veil overlays come after the wall, since they are initialised from
			// its DisplaysByLine.
			BannerOverlayHandler.Create();
			BannerOverlayHandler.Instance.Init(m_monitorWall.DisplaysByLine);
			BannerOverlayHandler.BannerOverlay.KeyDownEvent += TextOverlay_KeyDownEvent;
			VeilOverlayHandler.Create();
			VeilOverlayHandler.Instance.Init(m_monitorWall.DisplaysByLine);
			VeilOverlayHandler.VeilOverlay.KeyDownEvent += FullOverlay_KeyDownEvent;
			Config.SealBrokenEvent += m_monitorWall.Config_SealBrokenEvent;
			VocsIsSupported = m_monitorWall.InitVocs();

			MainStartup2();
		}

		/// <summary>
		/// Read from config on each call, so a change takes effect at once; a missing key gives 0.
		/// </summary>
		public static uint GetDebugMode()
		{
			return (uint)Config.GetInt32("DebugMode", 0);
		}

		public static void OnKeyDown(KeyEventArgs e)
		{
			// Forwarded with a null sender.
			if (s_instance != null)
				s_instance.OnKeyDown(null, e);
		}

		public static void Unveil()
		{
			// Does nothing until VeilOverlayHandler.Create has run.
			if (VeilOverlayHandler.Instance != null)
				VeilOverlayHandler.Instance.Unveil();
		}
	}
}
