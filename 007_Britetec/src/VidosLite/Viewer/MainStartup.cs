/*
 * Runs the viewer as a WinForms application context. Main builds a MainStartup from the command
 * line and runs it. MainStartup2 shows the monitor-wall forms, then either launches a configured
 * replacement script or starts the matrix controller, the salvo Stimulator and the overlays.
 * CloseApp tears everything down in a fixed order, may start a successor process, and then kills
 * the current one. Static helpers run shell commands through cmd /c; read temperatures from
 * external tools; set up time zone, NTP, network, disk encryption, write filter and USB policy;
 * export encrypted logs; and keep salvos and favourites in Config, sharing s_instance,
 * s_stimulator and caches computed once per process.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

using Microsoft.Win32;

using Britetec.Util;


namespace Britetec.VidosLite.Viewer
{
	public partial class MainStartup : ApplicationContext
	{
		/// <summary>
		/// Returned by Main as the process exit code once Application.Run comes back.
		/// </summary>
		public int ExitCode = 0;
		#region DLL Imports

		[DllImport("unmanaged.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern ulong getSoftwareVersion();

		[DllImport("unmanaged.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern ulong getVariantID();

		[DllImport("unmanaged.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool hasServerCertificate();

		/// <summary>
		/// StartApplicationManager calls this with -1, which in Win32 lets any process take the
		/// foreground, before it raises the manager window with SetActiveWindow and
		/// SetForegroundWindow.
		/// </summary>
		[DllImport("user32.dll")]
		public static extern bool AllowSetForegroundWindow(int dwProcessId);

		[DllImport("user32.dll")]
		public static extern bool SetForegroundWindow(IntPtr hWnd);

		[DllImport("user32.dll")]
		public static extern IntPtr SetActiveWindow(IntPtr hWnd);

		/// <summary>
		/// EnsureDisplayExtensionMode reads this return code as 1 for switched, 0 for already
		/// extended, and negative for failure; any other value is logged as unknown.
		/// </summary>
		[DllImport("unmanaged.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int ensureDisplayExtensionMode();
		#endregion
		/// <summary>
		/// Gates the device-level helpers. When false, InitializeEnvironment does nothing and the
		/// SSD, encryption and USB methods return false or return at once.
		/// </summary>
		public static bool IsEmbeddedDevice = false;
		public static bool VocsIsSupported = false;
		public static bool FoddIsSupported = false;
		/// <summary>
		/// Static handles to the running services. CloseApp stops each one and sets it to null, so
		/// after a close they read as absent and TemperatureInfo returns null.
		/// </summary>
		private static Stimulator s_stimulator = null;
		private static TemperatureRegulator s_temperatureRegulator = null;
		private static MemoryChecker s_memoryChecker = null;
		/// <summary>
		/// Lets static methods reach the running context. InitiateRestart and ApplyNetworkSettings
		/// check it for null. GetSalvosFromConfig, GetImageProcessor, ContinueSalvos and
		/// FreezeToggle use it directly, so they need it set.
		/// </summary>
		private static MainStartup s_instance = null;
		private MonitorWall m_monitorWall;
		/// <summary>
		/// A nonzero value in either field makes MainForm_Load ask the monitor wall to reconnect
		/// the last devices. The config value ReconnectLastDevicesOnce is reset to 0 in CloseApp.
		/// </summary>
		private int m_reconnectLastDevices;
		private int m_reconnectLastDevicesOnce;
		private bool m_clearConnectionsInConfig;
		private WindowsMessageMonitor m_windowsMessageMonitor;
		/// <summary>
		/// Detectors grouped by type and handed out in turn by GetImageProcessor. Every type key
		/// here needs a matching entry in s_detectorIndex, which holds the next position to hand
		/// out. CloseApp stops every detector in every list.
		/// </summary>
		private static Dictionary<Type, List<Detector>> s_detectors = new Dictionary<Type, List<Detector>>();
		private static Dictionary<Type, int> s_detectorIndex = new Dictionary<Type, int>();
		private PauseStates m_freezeState;
		private Bosch.VideoSDK.Device.DeviceConnector m_deviceConnector;
		private string[] m_args;
		/// <summary>
		/// Guards the test-and-set of m_closing in CloseApp, so only the first close request runs
		/// the shutdown. Later ones, including those raised by handlers during teardown, return at
		/// once.
		/// </summary>
		private object m_closingMutex;
		private volatile bool m_closing;
		/// <summary>
		/// Cleared after the first MainForm_Load, so the priority raise is tried once per process
		/// whether it succeeded or not.
		/// </summary>
		private static bool s_firstPriorityCheck = true;
		private static RebootOnClockFreeze s_rebootOnClockFreeze = null;
		/// <summary>
		/// Serialises UpdateServicePasswordHash so that concurrent calls never write service.hash
		/// at the same time.
		/// </summary>
		private static Object s_saveServicePasswordHashMutex = new Object();
		/// <summary>
		/// Availability is probed once and cached. The first read also logs the raw tool output.
		/// The working flag is logged only when its value changes.
		/// </summary>
		private static bool s_temperatureSensorAvailabilityChecked = false;
		private static bool s_temperatureSensorFirstRead = true;
		private static bool s_temperatureSensorECSAvailable = false;
		private static bool s_temperatureSensorMiTACAvailable = false;
		private static bool s_temperatureSensorWorkingAsExpected = false;
		private static string s_temperatureSensorECSWorkingDirectory = "C:\\Program Files\\Bosch\\TemperatureSensor";
		private static string s_temperatureSensorMiTACWorkingDirectory = "C:\\Tools\\MiTAC_HWMonitoring";
		/// <summary>
		/// Valid readings collect here and are written as one log line every ten readings, then
		/// cleared.
		/// </summary>
		private static List<int> s_temperatureHistory = new List<int>();
		/// <summary>
		/// Exposes the regulator through its interface. It is null before the regulator is created
		/// and after CloseApp.
		/// </summary>
		public static ITemperatureInfo TemperatureInfo
		{
			get
			{
				return s_temperatureRegulator;
			}
		}

		/// <summary>
		/// A restart is a close with the restart flag. CloseApp(true) starts a new process of this
		/// executable, or the dump loop, before the current one is killed.
		/// </summary>
		private void RestartApp()
		{
			Logger.Log(Logger.LogType.Information, "Restarting application");
			CloseApp(true);
		}

		/// <summary>
		/// Static entry point for code that has no instance reference. It does nothing when no
		/// instance is registered.
		/// </summary>
		public static void InitiateRestart()
		{
			if(s_instance != null)
				s_instance.RestartApp();
		}

		/// <summary>
		/// Handler for Display.InitiateRestartHandler. CloseApp removes this subscription.
		/// </summary>
		public void InitiateRestart(object sender, EventArgs e)
		{
			Logger.Log(Logger.LogType.Information, "Initiating application restart");
			RestartApp();
		}

		/// <summary>
		/// Handler for Monitor.InitiateCloseHandler. It closes without restart, and CloseApp
		/// removes the subscription.
		/// </summary>
		public void InitiateClose(object sender, EventArgs e)
		{
			Logger.Log(Logger.LogType.Information, "Initiating application close");
			CloseApp(false);
		}

		/// <summary>
		/// Closes without the restart flag. Per the log text, bringing the application back is left
		/// to the external watchdog.
		/// </summary>
		private void MemoryChecker_OutOfMemory(int memoryLoad)
		{
			Logger.Log(Logger.LogType.Error, "Out of memory (load: {0} percent), closing application (will be restarted by watchdog)", memoryLoad);
			CloseApp(false);
		}

		/// <summary>
		/// Second startup phase. In background mode every form is hidden again and only a
		/// replacement script is started. Otherwise the matrix controller, Stimulator, salvos and
		/// overlays are brought up. Any exception ends the phase at that point and is only logged,
		/// so later steps such as the seal check are then skipped.
		/// </summary>
		private void MainStartup2()
		{
			try
			{
				foreach (MainForm mainForm in m_monitorWall.MainForms)
				{
					// Form.Show raises Load on first display, so MainForm_Load initialises the
					// monitor wall for this line even when the form is hidden right after.
					mainForm.Show();
					if (m_monitorWall.RunInBackgroundMode)
						mainForm.Hide();
				}
				if (m_monitorWall.RunInBackgroundMode)
				{
					string replacementApplication = m_monitorWall.GetReplacementApplication();
					// The name ends up on a cmd /c command line, so names containing quoting or
					// redirection characters are refused. The extension test matches only at the
					// end: in C:\s\run.cmd (length 12), .cmd is found at index 8 = 12 - 4.
					if (ContainsShellMetacharacters(replacementApplication))
						Logger.Log(Logger.LogType.Error, "Replacement application \"{0}\" is not a valid filename", replacementApplication);
					else if (replacementApplication.IndexOf(".cmd") == replacementApplication.Length-4)
					{
						if (File.Exists(replacementApplication))
						{
							string[] stdOutputLines;
							// This overload waits for cmd to exit, so startup blocks until the
							// script finishes. A nonzero exit code other than the reboot-required
							// code logs the captured output lines.
							if (!ExecuteCommand(replacementApplication, "", 0, out stdOutputLines))
							{
								Logger.Log(Logger.LogType.Error, "Failed to start replacement application \"{0}\"", replacementApplication);
								foreach (string stdOutputLine in stdOutputLines)
									Logger.Log(Logger.LogType.Information, stdOutputLine);
							}
						}
						else
							Logger.Log(Logger.LogType.Error, "Replacement application \"{0}\" not found", replacementApplication);
					}
					else if (replacementApplication.IndexOf(".ps1") == replacementApplication.Length - 4)
					{
						if (File.Exists(replacementApplication))
						{
							string[] stdOutputLines;
							// PowerShell scripts are passed as the argument of powershell, which
							// cmd resolves from the search path.
							if (!ExecuteCommand("powershell", replacementApplication, 0, out stdOutputLines))
							{
								Logger.Log(Logger.LogType.Error, "Failed to start replacement application \"{0}\"", replacementApplication);
								foreach (string stdOutputLine in stdOutputLines)
									Logger.Log(Logger.LogType.Information, stdOutputLine);
							}
						}
						else
							Logger.Log(Logger.LogType.Error, "Replacement application \"{0}\" not found", replacementApplication);
					}
					else
						Logger.Log(Logger.LogType.Error, "Replacement application \"{0}\" is not a valid filename", replacementApplication);
				}
				else
				{
					// In normal mode the controller starts first. Embedded devices then also
					// synchronise the decoder group section of the IP matrix configuration.
					m_monitorWall.StartIPMatrixController();
					if(IsEmbeddedDevice)
						IPMatrixConfigHandler.SynchronizeConfig(IPMatrixConfigSectionType.DecoderGroup);
				
					int videoSdkFrameRateLimitHz = -1;
					// Registry.GetValue yields null for a missing key and the default 0 for a
					// missing value, and Convert.ToUInt32 turns null into 0. Either way the
					// frame-rate check is skipped.
					uint variantID = Convert.ToUInt32(Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Wow6432Node\\Bosch\\MonitorWall", "VariantID", 0));
					if (variantID != 0)
					{
						// Tracks the longest side of any screen. With screens of 3840x2160 and
						// 1920x1080 it is 3840, which is above 2048 with two screens, so the limit
						// becomes 15. Without a large screen or a variant ID the limit stays -1.
						int maxScreenSide = 0;
						foreach (Screen screen in Screen.AllScreens)
						{
							if (maxScreenSide < screen.Bounds.Width)
								maxScreenSide = screen.Bounds.Width;
							if (maxScreenSide < screen.Bounds.Height)
								maxScreenSide = screen.Bounds.Height;
						}

						// Video SDK frame-rate limit (fps) when a screen side exceeds 2048 pixels: 15 with
						// several screens, 30 with one.
						if (maxScreenSide > 2048)
						{
							if (Screen.AllScreens.Length > 1)
								videoSdkFrameRateLimitHz = 15;
							else
								videoSdkFrameRateLimitHz = 30;
						}
					}
				
					string[] args = m_args;
					// Without command-line arguments, a test control file is looked for in the
					// current directory, then on drives C: to F:. The first one found is passed to
					// the Stimulator as a synthesised testControlFile= argument.
					if (args.Length == 0)
					{
						string relativeTestControlFile = "\\Test\\TestControl.xml";
						string testControlFile = Directory.GetCurrentDirectory() + relativeTestControlFile;
						if (!File.Exists(testControlFile))
							testControlFile = "C:" + relativeTestControlFile;
						if (!File.Exists(testControlFile))
							testControlFile = "D:" + relativeTestControlFile;
						if (!File.Exists(testControlFile))
							testControlFile = "E:" + relativeTestControlFile;
						if (!File.Exists(testControlFile))
							testControlFile = "F:" + relativeTestControlFile;
						if (File.Exists(testControlFile))
						{
							args = new string[1];
							args[0] = "testControlFile=" + testControlFile;
						}
					}
					// The Stimulator is started before any salvo is added to it.
					s_stimulator = new Stimulator(args, videoSdkFrameRateLimitHz);
					s_stimulator.Start();

					List<SalvoTypeEnum> salvoTypes = new List<SalvoTypeEnum>();
					int numLicensedFoddChannels = Config.GetInt32("numLicensedFoddChannels", 0);
					for (int i = 0; i < numLicensedFoddChannels; i++)
						salvoTypes.Add(SalvoTypeEnum.Fodd);
					List<Salvo> salvos = GetSalvosFromConfig(salvoTypes);
					foreach(Salvo salvo in salvos)
						s_stimulator.AddSalvo(salvo);
					// Publishes the number of active Fodd channels in the config. ApplySalvo
					// refreshes the same value after each change.
					Config.SetInt32("numActiveFoddChannels", s_stimulator.GetNumActiveFoddChannels(), false);
					if (FullOverlayHandler.Instance != null)
					{
						FullOverlayHandler.Instance.Start();
						// Screens are numbered from 1, so every screen from 1 up to the count is
						// activated.
						for(int screen = 1, numScreens = Display.GetScreens().Count; screen<=numScreens; screen++)
							FullOverlayHandler.Instance.Activate(screen);
					}
					if (BannerOverlayHandler.Instance != null)
						BannerOverlayHandler.Instance.Start();
					StartBannerSalvos();
				}

				// Runs in both modes. When sealing is enabled and the stored state is 2, the
				// monitor wall's seal-broken handling is raised at startup.
				if (Config.GetInt32("sealingEnabled", 0) == 1)
				{
					if (Config.GetInt32("sealState", 0) == 2)
						m_monitorWall.Config_SealBrokenEvent();
				}

			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogType.Error, "Error during startup, part II: {0}", ex.ToString());
			}
		}

		/// <summary>
		/// Ignored while EnsureDisplayExtensionMode has switched the displays, because that switch
		/// raises this event itself. Otherwise the handler waits one second and restarts the
		/// application.
		/// </summary>
		private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
		{
			if (s_ignoreDisplaySettingsChangedEvents)
				return;
			Thread.Sleep(1000);
			RestartApp();
		}

		/// <summary>
		/// Runs on each form's Load. It initialises the monitor wall for the form's line and raises
		/// process priority once. For one variant on one Windows version it creates a single
		/// RebootOnClockFreeze bound to the first loaded form's layout manager.
		/// </summary>
		private void MainForm_Load(object sender, EventArgs e)
		{
			MainForm mainForm = sender as MainForm;
			if (mainForm != null)
			{
				// The reconnect flag is true when either field is nonzero, for example 0 and 1.
				m_monitorWall.Init(mainForm.LayoutManagerInstance.LineId, (m_reconnectLastDevices != 0 || m_reconnectLastDevicesOnce != 0), m_clearConnectionsInConfig);
			LayoutManager.SetDirtyFlag(mainForm.LayoutManagerInstance.LineId);
			}

			if (s_firstPriorityCheck)
			{
				Process process = Process.GetCurrentProcess();
				try
				{
					// Changing the priority class can throw Win32Exception without enough rights.
					// That is logged as a warning and not retried.
					if (process.PriorityClass != ProcessPriorityClass.High)
						process.PriorityClass = ProcessPriorityClass.High;
				}
				catch (System.ComponentModel.Win32Exception ex)
				{
					Logger.Log(Logger.LogType.Warning, "Failed to raise process priority: {0}", ex.Message);
				}
				s_firstPriorityCheck = false;
			}
			uint variantID = Convert.ToUInt32(Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Wow6432Node\\Bosch\\MonitorWall", "VariantID", 0));
			if (variantID == (uint)VariantID.Dec7513DualMonitor && GetOperatingSystem() == OperatingSystemType.Win10IoTEnterpriseLTSB2016x64)
			{
				if (s_rebootOnClockFreeze == null)
				s_rebootOnClockFreeze = new RebootOnClockFreeze(mainForm.LayoutManagerInstance);
			}
		}

		public void MainForm_FormClosed(object sender, EventArgs e)
		{
			Logger.Log(Logger.LogType.Information, "Application main form closed");
			CloseAppGracefully();
		}

		public void OnKeyDown(object sender, KeyEventArgs e)
		{
		    switch (e.KeyCode)
            {
                case Keys.Escape:
					Logger.Log(Logger.LogType.Information, "Escape key has been pressed");
					CloseAppGracefully();
					break;
            }
		}

		/// <summary>
		/// Used by the Escape key and by form close. It ends any running dump loop and, on
		/// non-embedded machines, the stand-alone watchdogs, then closes without restart.
		/// </summary>
		private void CloseAppGracefully()
		{
			StopDumpFileCreation();
			if (!IsEmbeddedDevice)
				KillStandAloneWatchdogs();
			CloseApp(false);
		}

		private void StopDumpFileCreation()
		{
			// Acts only while procdump64 runs. Every cmd process that can be killed is ended
			// first, which stops the DumpWatchdog.cmd loop from launching procdump again. Then
			// procdump itself is killed. Kill failures are ignored.
			if (Process.GetProcessesByName("procdump64").Length > 0)
			{
				Logger.Log(Logger.LogType.Information, "Stopping dump file creation");
				Process[] cmdProcesses = Process.GetProcessesByName("cmd");
				foreach (Process cmdProcess in cmdProcesses)
				{
					try
					{
						cmdProcess.Kill();
					}
					catch
					{
					}
				}

				Process[] procDumpProcesses = Process.GetProcessesByName("procdump64");
				foreach (Process procDumpProcess in procDumpProcesses)
				{
					try
					{
						procDumpProcess.Kill();
					}
					catch
					{
					}
				}
			}
		}

		private void TextOverlay_KeyDownEvent(object sender, KeyEventArgs e)
		{
			OnKeyDown(sender, e);
		}

		private void FullOverlay_KeyDownEvent(object sender, KeyEventArgs e)
		{
			OnKeyDown(sender, e);
		}

		/// <summary>
		/// Shuts down in three stages, each with its own catch so a failure in one does not skip
		/// the next. First the services are stopped and released. Then config changes are
		/// persisted, Config and Logger are closed, the successor is optionally started and the
		/// message loop ends. Finally this process is killed.
		/// </summary>
		private void CloseApp(bool restart)
		{
			bool closing;
			lock (m_closingMutex)
			{
				closing = m_closing;
				m_closing = true;
			}
			if (closing)
				return;
			Logger.Log(Logger.LogType.Information, "Closing application, restart flag is {0}set", restart ? "" : "not ");
			try
			{
				// Handlers, detectors and services are stopped before the monitor wall, which is
				// disposed last. Each static reference is set to null after Stop, so its accessors
				// see it as gone.
				if (m_bannerSalvoTimer != null)
					m_bannerSalvoTimer.Stop();
				if (BannerOverlayHandler.Instance != null)
				{
					BannerOverlayHandler.Instance.Stop();
					BannerOverlayHandler.Instance = null;
				}
				if (FullOverlayHandler.Instance != null)
				{
					FullOverlayHandler.Instance.Stop();
					FullOverlayHandler.Instance = null;
				}
				foreach (var detectorList in s_detectors.Values)
				{
					foreach (var detector in detectorList)
						detector.Stop();
				}
				if (s_rebootOnClockFreeze != null)
				{
					s_rebootOnClockFreeze.Stop();
					s_rebootOnClockFreeze = null;
				}
				if (s_temperatureRegulator != null)
				{
					s_temperatureRegulator.Stop();
					s_temperatureRegulator = null;
				}
				if (s_memoryChecker != null)
				{
					s_memoryChecker.Stop();
					s_memoryChecker = null;
				}
				if (s_stimulator != null)
				{
					s_stimulator.Stop();
					s_stimulator = null;
				}
				if (m_monitorWall != null)
				{
					// When VocsIsSupported is set, UnInitVocs runs before the monitor wall is
					// disposed. A failure is only logged.
					if(VocsIsSupported)
					{
						if(!m_monitorWall.UnInitVocs())
							Logger.Log(Logger.LogType.Error, "Failed to uninitialize visual output capture service");
					}

					Logger.Log(Logger.LogType.Information, "Disposing monitor wall");
					m_monitorWall.Dispose();
					m_monitorWall = null;
				}

				// Removing a new delegate with the same target and method removes the earlier
				// subscription, so no further events reach this instance after teardown.
				SystemEvents.DisplaySettingsChanged -= new EventHandler(SystemEvents_DisplaySettingsChanged);
				Display.InitiateRestartHandler -= InitiateRestart;
				Monitor.InitiateCloseHandler -= InitiateClose;
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogType.Error, "Failed to close application (I): {0}", ex.ToString());
			}
			try
			{
				// A restart lowers the reboots counter by one, never below 0: 3 becomes 2, and 0
				// stays 0.
				if (restart)
					Config.SetInt32("reboots", Math.Max(Config.GetInt32("reboots", 0) - 1, 0), false);
				// Cleared on every close, so a one-time reconnect request affects only the run
				// that read it.
				Config.SetInt32("ReconnectLastDevicesOnce", 0, false);
				// Dump mode needs the DumpFiles bit in DebugMode and procdump64.exe in the working
				// directory. The restart then goes through InitiateDumpFileCreation instead of
				// starting the executable directly. Config and Logger are closed before the
				// successor is started.
				bool dumpFileCreation = (Config.GetInt32("DebugMode", 0) & (int)DebugModeType.DumpFiles) != 0 && File.Exists(Directory.GetCurrentDirectory()+"\\procdump64.exe");
				if(restart && dumpFileCreation)
					Logger.Log(Logger.LogType.Information, "Application will be restarted in dump mode");
				Config.Close();
				Logger.Close();
				if (restart)
				{
					if (dumpFileCreation)
						InitiateDumpFileCreation();
					else
						Process.Start(Application.ExecutablePath);
				}
				// Ends this context's message loop.
				ExitThreadCore();
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogType.Error, "Failed to close application (II): {0}", ex.ToString());
			}
			try
			{
				// Killing its own process ends it regardless of any remaining threads. When the
				// kill succeeds, the code after Application.Run in Main is not reached.
				Process thisProcess = Process.GetCurrentProcess();
				if (thisProcess != null)
				{
					try
					{
						thisProcess.Kill();
					}
					catch
					{
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogType.Error, "Failed to close application (III): {0}", ex.ToString());
			}
		}

		private void KillOtherMonitorWalls()
		{
			// If more than one process of this name runs, it waits 2 s and looks again. That gives
			// an instance already shutting down time to go, since CloseApp starts its successor
			// before killing itself. Any that remain, other than this one, are killed.
			Process[] processes = Process.GetProcessesByName("VL_MonitorWall");
			if (processes.Length > 1)
			{
				Thread.Sleep(2000);
				processes = Process.GetProcessesByName("VL_MonitorWall");
				if (processes.Length > 1)
				{
					Process thisProcess = Process.GetCurrentProcess();
					foreach (Process process in processes)
					{
						try
						{
							if (!process.Id.Equals(thisProcess.Id))
							{
								Logger.Log(Logger.LogType.Information, "Killing other monitor wall with process ID {0}", process.Id);
								process.Kill();
							}
						}
						catch (Exception ex)
						{
							Logger.Log(Logger.LogType.Error, "Failed to kill other monitor wall with process ID {0}: {1}", process.Id, ex.Message);
						}
					}
				}
			}
		}

		private void KillStandAloneWatchdogs()
		{
			// Kills every StandAloneWatchdog process. Each failure is logged and the loop goes on.
			Process[] processes = Process.GetProcessesByName("StandAloneWatchdog");
			if (processes.Length > 0)
			{
				foreach (Process process in processes)
				{
					try
					{
						Logger.Log(Logger.LogType.Information, "Killing stand-alone watchdog with process ID {0}", process.Id);
						process.Kill();
					}
					catch (Exception ex)
					{
						Logger.Log(Logger.LogType.Error, "Failed to kill stand-alone watchdog with process ID {0}: {1}", process.Id, ex.Message);
					}
				}
			}
		}

		/// <summary>
		/// Writes the SHA-256 of the UTF-8 bytes of a fixed prefix followed by the password to
		/// service.hash, as 64 lowercase hex digits and a newline. Nothing is written when
		/// C:\ApplicationManager does not exist, and failures are only logged.
		/// </summary>
		public static void UpdateServicePasswordHash(string password)
		{
			lock (s_saveServicePasswordHashMutex)
			{
				try
				{
					string amPath = "C:\\ApplicationManager";
					if (Directory.Exists(amPath))
					{
						SHA256 hf = SHA256.Create();
						hf.ComputeHash(Encoding.UTF8.GetBytes("Add some fake security to avoid simple password hacking if service.hash gets somehow out of the device." + password));
						StringBuilder sb = new StringBuilder();
						for (int i = 0; i < hf.Hash.Length; i++)
							sb.Append(hf.Hash[i].ToString("x2"));
						StreamWriter writer = new StreamWriter(amPath + "\\service.hash");
						writer.WriteLine(sb.ToString());
						writer.Flush();
						writer.Close();
					}
				}
				catch(Exception ex)
				{
					Logger.Log(Logger.LogType.Error, "Failed to update service password hash: {0}", ex.ToString());
				}
			}
		}

		/// <summary>
		/// Takes the lowest byte first: 0x0100A8C0 gives 192.168.0.1.
		/// </summary>
		private static string ToAddressString(uint address)
		{
			return string.Format("{0}.{1}.{2}.{3}", address&0xff, (address>>8)&0xff, (address>>16)&0xff, (address>>24)&0xff);
		}

		/// <summary>
		/// True when the value has a double quote, &amp;, |, &lt;, &gt;, ^, %, CR or LF, characters
		/// that change how cmd parses the line the value is placed into. Null gives false.
		/// </summary>
		private static bool ContainsShellMetacharacters(string value)
		{
			return value != null && value.IndexOfAny(new char[] { '"', '&', '|', '<', '>', '^', '%', '\r', '\n' }) >= 0;
		}

		/// <summary>
		/// Probes the two tool directories once and caches the answer for the process lifetime, so
		/// a tool installed later is noticed only after a restart.
		/// </summary>
		public static bool TemperatureSensorAvailable()
		{
			if (!s_temperatureSensorAvailabilityChecked)
			{
				s_temperatureSensorECSAvailable = Directory.Exists(s_temperatureSensorECSWorkingDirectory);
				if(s_temperatureSensorECSAvailable)
					Logger.Log(Logger.LogType.Information, "ECS temperature sensor is available");
				s_temperatureSensorMiTACAvailable = Directory.Exists(s_temperatureSensorMiTACWorkingDirectory);
				if (s_temperatureSensorMiTACAvailable)
					Logger.Log(Logger.LogType.Information, "MiTAC temperature sensor is available");
				s_temperatureSensorAvailabilityChecked = true;
				if (!s_temperatureSensorECSAvailable && !s_temperatureSensorMiTACAvailable)
					Logger.Log(Logger.LogType.Information, "No temperature sensor available");
			}
			return s_temperatureSensorECSAvailable || s_temperatureSensorMiTACAvailable;
		}

		/// <summary>
		/// Runs one tool, preferring the one probed first when both exist, and parses its console
		/// output. Returns true when at least one reading is in range. temperature receives the
		/// highest valid reading, or -273. allTemperatures maps a per-row key to each parsed
		/// reading, with -273 for out-of-range values.
		/// </summary>
		public static bool ReadTemperature(out int temperature, out Dictionary<string, int> allTemperatures)
		{
			temperature = -273;
			allTemperatures = new Dictionary<string, int>();
			bool valid = false;
			if (TemperatureSensorAvailable())
			{
				string process = "";
				if (s_temperatureSensorECSAvailable)
				{
					process = "ECHMx64";
					string[] stdOutput;
					// int.MinValue tells ExecuteCommand to ignore the exit code, so whatever
					// output the tool produced is parsed.
					if (ExecuteCommand(s_temperatureSensorECSWorkingDirectory+"\\"+process+".exe", " -f BN.INI", int.MinValue, out stdOutput))
					{
						int row = 0;
						foreach (string line in stdOutput)
						{
							if (s_temperatureSensorFirstRead)
								Logger.Log(Logger.LogType.Debug, "Temperature sensor output: "+line.Trim());
							string lowerLine = line.ToLower();
							// Rows with a pass or fail verdict after the first character carry a
							// reading after that 4-letter word. For "CPU Temp  PASS  55",
							// passIndex is 10, the text from index 14 trims to 55, and the key is
							// 0_cpu, built from the first word.
							int passIndex = lowerLine.IndexOf("pass");
							if (passIndex < 0)
								passIndex = lowerLine.IndexOf("fail");
							if (passIndex > 0)
							{
								int spaceIndex = lowerLine.IndexOf(" ");
								// Without a space, the key uses the first 3 characters. passIndex
								// > 0 plus the 4-letter word guarantee at least 5 characters.
								if (spaceIndex < 0)
									spaceIndex = 3;
								string key = string.Format("{0}_{1}", row, lowerLine.Substring(0, spaceIndex));
								// The row number advances for every verdict row, even when its
								// value then fails to parse and no entry is made, so keys keep
								// their row positions.
								row++;
								string temperatureText = line.Substring(passIndex + 4).Trim();
								int sensorTemperature;
								if (int.TryParse(temperatureText, out sensorTemperature))
								{
									// Only 1 to 99 counts as a reading. Other parsed values are
									// stored as -273 and do not affect the maximum.
									if (sensorTemperature > 0 && sensorTemperature < 100)
									{
										if (temperature < sensorTemperature)
											temperature = sensorTemperature;
										allTemperatures[key] = sensorTemperature;
									}
									else
										allTemperatures[key] = -273;
								}
							}
						}
						if (temperature > -273)
							valid = true;
						if (s_temperatureSensorFirstRead)
						{
							if (valid)
								Logger.Log(Logger.LogType.Information, "Temperature at startup: {0}°C", temperature);
							else
								Logger.Log(Logger.LogType.Information, "Failed to read temperature at startup");
						}
					}
				}
				else if (s_temperatureSensorMiTACAvailable)
				{
					process = "MiAPP_HWMoniter";
					string[] stdOutput;
					if (ExecuteCommand(s_temperatureSensorMiTACWorkingDirectory + "\\" + process + ".exe", "", int.MinValue, out stdOutput))
					{
						int row = 0;
						foreach (string line in stdOutput)
						{
							if (s_temperatureSensorFirstRead)
								Logger.Log(Logger.LogType.Debug, "Temperature sensor output: "+line.Trim());
							string lowerLine = line.ToLower();
							// The second tool prints lines like "CPU Temperature = 47.5 C". After
							// splitting on single spaces, the word between "=" and "c" is the
							// value, here 47.5, stored truncated as 47 under the row key 0. Values
							// must be above 0 and below 200.
							if (lowerLine.IndexOf("temperature") >= 0)
							{
								string key = string.Format("{0}", row);
								row++;
								string[] words = lowerLine.Split(new char[] { ' ' });
								for (int i = 1; i < words.Length - 1; i++)
								{
									if (words[i-1] == "=" && words[i+1] == "c")
									{
										float sensorTemperature;
										if (float.TryParse(words[i], out sensorTemperature) )
										{
											if (sensorTemperature > 0f && sensorTemperature < 200f)
											{
												if (temperature < (int)sensorTemperature)
													temperature = (int)sensorTemperature;
												allTemperatures[key] = (int)sensorTemperature;
											}
											else
												allTemperatures[key] = -273;
										}
									}
								}
							}
						}
						if (temperature > -273)
							valid = true;
						if (s_temperatureSensorFirstRead)
						{
							if (valid)
								Logger.Log(Logger.LogType.Information, "Temperature at startup: {0}°C", temperature);
							else
								Logger.Log(Logger.LogType.Information, "Failed to read temperature at startup");
						}
					}
				}
				// Cleared after the first attempt whether or not a tool ran, so the raw output is
				// logged only once.
				s_temperatureSensorFirstRead = false;
				if (process != "")
				{
					// Any process still running under the tool's name is killed afterwards, and
					// errors are ignored.
					try
					{
						Process[] processes = Process.GetProcessesByName(process);
						foreach (Process proc in processes)
						{
							try
							{
								proc.Kill();
							}
							catch
							{
							}
						}
					}
					catch
					{
					}
				}
				// Logs only the transitions between working and not working, not every reading.
				if (valid && !s_temperatureSensorWorkingAsExpected)
				{
					Logger.Log(Logger.LogType.Information, "Temperature sensor is working as expected");
					s_temperatureSensorWorkingAsExpected = true;
				}
				else if (!valid && s_temperatureSensorWorkingAsExpected)
				{
					Logger.Log(Logger.LogType.Information, "Temperature sensor is not working anymore");
					s_temperatureSensorWorkingAsExpected = false;
				}
				if (valid)
				{
					s_temperatureHistory.Add(temperature);
					if (s_temperatureHistory.Count >= 10)
					{
						StringBuilder str = new StringBuilder("Temperature log: ");
						str.Append(s_temperatureHistory[0].ToString());
						for (int i = 1; i < s_temperatureHistory.Count; i++)
							str.Append(", " + s_temperatureHistory[i].ToString());
						Logger.Log(Logger.LogType.Information, str.ToString());
						s_temperatureHistory.Clear();
					}
				}
			}
			// Nothing was parsed, so a single "0" entry is added. Its value is -273, because
			// temperature only rises when a reading is added.
			if (allTemperatures.Count == 0)
				allTemperatures["0"] = temperature;
			return valid;
		}

		/// <summary>
		/// Embedded devices only. The ip.tmp marker separates first setup from later starts.
		/// Without it, display mode, web pages, time zone, NTP and network are configured, and
		/// ApplyNetworkSettings writes the marker and restarts through s_instance when that is set.
		/// With it, extension mode is rechecked only when the screen count differs from the stored
		/// one.
		/// </summary>
		private void InitializeEnvironment()
		{
			if (IsEmbeddedDevice)
			{
				try
				{
					string initializedFile = Directory.GetCurrentDirectory() + "\\ip.tmp";
					if (!File.Exists(initializedFile))
					{
						EnsureDisplayExtensionMode();
						PersonalizeWebPages();
						ApplyTimezoneSettings();
						ApplyNtpServerSettings();
						ApplyNetworkSettings();
					}
					else
					{
						if (Screen.AllScreens.Length != Config.GetInt32("numScreens", 1))
							EnsureDisplayExtensionMode();
					}
					// Stores the current screen count for the comparison on the next start.
					Config.SetInt32("numScreens", Screen.AllScreens.Length, false);
				}
				catch (Exception ex)
				{
					Logger.Log(Logger.LogType.Error, "Error while checking network settings: {0}", ex.ToString());
				}
				try
				{
					// The LAN profile is exported once per adapter name. Its file is the adapter
					// name plus .xml in the profile directory.
					string interfaceLanProfile = Config.GetLanProfileDir() + "\\" + GetNetworkInterfaceName() + ".xml";
					if (!File.Exists(interfaceLanProfile))
						ExportLanProfile();
				}
				catch (Exception ex)
				{
					Logger.Log(Logger.LogType.Error, "Error while exporting lan profile: {0}", ex.ToString());
				}
			}
		}

		/// <summary>
		/// Turns the wired autoconfig service on for the export, which netsh lan needs, and off
		/// again afterwards in every case. The export is tried up to three times, one second apart,
		/// and stops as soon as the profile file exists. Names with cmd metacharacters end the
		/// attempts at once.
		/// </summary>
		public static void ExportLanProfile()
		{
			Logger.Log(Logger.LogType.Information, "Enabling wired autoconfig service");
			if (!ExecuteCommand("sc", "config \"dot3svc\" start= demand", 0))
				Logger.Log(Logger.LogType.Warning, "Failed to enable wired autoconfig service");
			Logger.Log(Logger.LogType.Information, "Starting wired autoconfig service");
			if (!ExecuteCommand("sc", "start \"dot3svc\"", 0))
				Logger.Log(Logger.LogType.Warning, "Failed to start wired autoconfig service");
			int count = 0;
			while (true)
			{
				Thread.Sleep(1000);
				string networkInterface = GetNetworkInterfaceName();
				string interfaceLanProfileDir = Config.GetLanProfileDir();
				Logger.Log(Logger.LogType.Information, "Exporting LAN profile for adapter \"{0}\" to \"{1}\"", networkInterface, interfaceLanProfileDir);
				if (ContainsShellMetacharacters(networkInterface) || ContainsShellMetacharacters(interfaceLanProfileDir))
				{
					Logger.Log(Logger.LogType.Error, "Adapter name or LAN profile directory contains invalid characters");
					break;
				}
				if (!ExecuteCommand("netsh", string.Format("lan export profile folder=\"{0}\" interface=\"{1}\"", interfaceLanProfileDir, networkInterface), 0))
					Logger.Log(Logger.LogType.Warning, "Failed to export lan profile");
				string lanProfileXml = interfaceLanProfileDir + "\\" + networkInterface + ".xml";
				if (File.Exists(lanProfileXml))
				{
					break;
				}
				count++;
				// count reaches 3 after the third failed attempt, which ends the loop.
				if (count > 2)
				{
					Logger.Log(Logger.LogType.Error, "Finally failed to export LAN profile for adapter \"{0}\" to \"{1}\"", networkInterface, interfaceLanProfileDir);
					break;
				}
			}
			Logger.Log(Logger.LogType.Information, "Stopping wired autoconfig service");
			if (!ExecuteCommand("sc", "stop \"dot3svc\"", 0))
				Logger.Log(Logger.LogType.Warning, "Failed to stop wired autoconfig service");
		}


		/// <summary>
		/// Fills a placeholder in the pages of the www folder. Any file whose path contains .htm,
		/// so .html as well, is rewritten only when the placeholder occurs. Embedded devices get a
		/// variant-dependent product number everywhere, or xxxx for an unknown variant. Other
		/// machines replace only two fixed phrases with MonitorWall.
		/// </summary>
		public static void PersonalizeWebPages()
		{
			try
			{
				uint variantID = Convert.ToUInt32(Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Wow6432Node\\Bosch\\MonitorWall", "VariantID", 0));
				string productName = "";
				if (IsEmbeddedDevice)
				{
					switch ((VariantID)variantID)
					{
						case VariantID.Dec800xLandscape: productName = "8000"; break;
						case VariantID.Dec7513DualMonitor: productName = "7513"; break;
						case VariantID.Dec8515SingleMonitor: productName = "8515"; break;
						case VariantID.Dec5502DualMonitor: productName = "5502"; break;
						default: productName = "xxxx"; break;
					}
					string[] fileNames = Directory.GetFiles(Directory.GetCurrentDirectory() + "\\www");
					foreach (string fileName in fileNames)
					{
						if (fileName.IndexOf(".htm") >= 0)
						{
							StreamReader reader = new StreamReader(fileName);
							string contents = reader.ReadToEnd();
							reader.Close();

							if (contents.IndexOf("XxXx") >= 0)
							{
								contents = contents.Replace("XxXx", productName);
								StreamWriter writer = new StreamWriter(fileName);
								writer.Write(contents);
								writer.Close();
							}
						}
					}
				}
				else
				{
					string[] fileNames = Directory.GetFiles(Directory.GetCurrentDirectory() + "\\www");
					foreach (string fileName in fileNames)
					{
						if (fileName.IndexOf(".htm") >= 0)
						{
							StreamReader reader = new StreamReader(fileName);
							string contents = reader.ReadToEnd();
							reader.Close();

							if (contents.IndexOf("XxXx") >= 0)
							{
								contents = contents.Replace("VIDEOJET Decoder XxXx", "MonitorWall");
								contents = contents.Replace("VJD-XxXx", "MonitorWall");
								StreamWriter writer = new StreamWriter(fileName);
								writer.Write(contents);
								writer.Close();
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogType.Error, "Failed to personalize webpages: {0}", ex.ToString());
			}
		}

		/// <summary>
		/// Built once from tzutil /l, which prints a display line starting with (UTC followed by
		/// the time zone ID. Each entry becomes "ID [display]", for example "W. Europe Standard
		/// Time [(UTC+01:00) Amsterdam, ...]". The list is cached even when the command fails, so
		/// it then stays empty for the process lifetime.
		/// </summary>
		private static List<string> s_supportedTimezones = null;
		public static string[] GetSupportedTimezones()
		{
			if (s_supportedTimezones == null)
			{
				s_supportedTimezones = new List<string>();
				string[] stdOutputLines;
				if (ExecuteCommand("C:\\Windows\\system32\\tzutil", "/l", int.MinValue, out stdOutputLines))
				{
					string timezone = "";
					foreach (string line in stdOutputLines)
					{
						string fixedLine = line.Replace("\r", "").Replace("\n", "").Trim();
						if (fixedLine.IndexOf("(UTC") >= 0)
							timezone = fixedLine;
						else if (fixedLine.Length > 0)
						{
							timezone = fixedLine + " [" + timezone + "]";
							s_supportedTimezones.Add(timezone);
						}
					}
				}
			}
			return s_supportedTimezones.ToArray();
		}

		/// <summary>
		/// tzutil /g prints the current ID. The first line that GetFullTimezone can map is
		/// returned, otherwise "".
		/// </summary>
		public static string GetCurrentTimezone()
		{
			string[] stdOutputLines;
			if (ExecuteCommand("C:\\Windows\\system32\\tzutil", "/g", int.MinValue, out stdOutputLines))
			{
				foreach (string line in stdOutputLines)
				{
					string fixedLine = line.Replace("\r", "").Replace("\n", "").Trim();
					string fullTimezone = GetFullTimezone(fixedLine);
					if (fullTimezone != "")
						return fullTimezone;
				}
			}
			return "";
		}

		/// <summary>
		/// Matches by substring against the cached entries, and the first hit wins. A _dstoff
		/// suffix is removed for the search and put back before the bracket, so "W. Europe Standard
		/// Time_dstoff" yields "W. Europe Standard Time_dstoff [(UTC+01:00) ...]".
		/// </summary>
		public static string GetFullTimezone(string timezone)
		{
			if (timezone == "")
				return "";
			bool withDstOff = timezone.IndexOf("_dstoff") >= 0;
			string tz = timezone.Replace("_dstoff", "");
			string[] supportedTimezones = GetSupportedTimezones();
			foreach (var supportedTimezone in supportedTimezones)
			{
				if (supportedTimezone.IndexOf(tz) >= 0)
				{
					string fullTimezonestring = supportedTimezone;
					if (withDstOff)
						fullTimezonestring = fullTimezonestring.Replace(" [", "_dstoff [");
					return fullTimezonestring;
				}
			}
			return "";
		}

		/// <summary>
		/// Only IDs known to tzutil are applied. The configured value is mapped to its full entry,
		/// and the text before " [" is passed to tzutil /s, for instance W. Europe Standard
		/// Time_dstoff. Unknown values change nothing.
		/// </summary>
		public static void ApplyTimezoneSettings()
		{
			string shortTimezone = Config.GetString("timezone", "");
			string longTimezone = MainStartup.GetFullTimezone(shortTimezone);
			if (longTimezone != "")
			{
				int parentesisIndex = longTimezone.IndexOf("[");
				if (parentesisIndex > 1)
				{
					string timezone = longTimezone.Substring(0, parentesisIndex - 1);
					Logger.Log(Logger.LogType.Information, "Setting timezone to \"{0}\"", timezone);
					string command = "C:\\Windows\\system32\\tzutil";
					string arguments = "/s \"" + timezone + "\"";
					if (!ExecuteCommand(command, arguments, 0))
						Logger.Log(Logger.LogType.Error, "Failed to set timezone");
				}
			}
		}

		/// <summary>
		/// Runs only when the ntpServerUrlFlag element exists. Each step is wrapped in start /wait,
		/// so cmd waits for it. The results are not evaluated, and every step runs in turn.
		/// </summary>
		public static void ApplyNtpServerSettings()
		{
			try
			{
				string ntpServerUrlFlag = Config.GetElement("ntpServerUrlFlag", "");
				if (ntpServerUrlFlag == "")
					Logger.Log(Logger.LogType.Information, "Ntp server url is not configured");
				else
				{
					string ntpServerUrl = Config.GetString("ntpServerUrl", "");
					Logger.Log(Logger.LogType.Information, "Setting ntp server url to \"{0}\"", ntpServerUrl);
					if (ntpServerUrl.IndexOfAny(new char[] { '"', '&', '|', '<', '>', '^', '%', '\r', '\n' }) >= 0)
					{
						Logger.Log(Logger.LogType.Error, "Ntp server url contains invalid characters");
						return;
					}
					string arguments;
					string process = "start";
					// The service is set to manual start, stopped, registered and started again
					// before the peer list is set. /update makes the running service take the new
					// configuration, and the resync asks it to synchronise without waiting.
					arguments = "/wait sc config \"W32Time\" start= demand";
					ExecuteCommand(process, arguments, 0);
					arguments = "/wait sc stop \"W32Time\"";
					ExecuteCommand(process, arguments, 0);
					arguments = "/wait w32tm /register";
					ExecuteCommand(process, arguments, 0);
					arguments = "/wait sc start \"W32Time\"";
					ExecuteCommand(process, arguments, 0);
					arguments = string.Format("/wait w32tm /config /manualpeerlist:\"{0}\"", ntpServerUrl);
					ExecuteCommand(process, arguments, 0);
					arguments = "/wait w32tm /config /syncfromflags:manual";
					ExecuteCommand(process, arguments, 0);
					arguments = "/wait w32tm /config /update";
					ExecuteCommand(process, arguments, 0);
					arguments = string.Format("/wait w32tm /resync /rediscover /nowait");
					ExecuteCommand(process, arguments, 0);
				}
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogType.Error, "Error while applying ntp server settings: {0}", ex.ToString());
			}
		}

		/// <summary>
		/// Looked up once via WMI: the first adapter whose AdapterType contains Ethernet and that
		/// has a NetConnectionID. "Ethernet" is used when none matches or the query fails. The
		/// result is kept for the process lifetime.
		/// </summary>
		private static string s_networkInterfaceName = "";
		public static string GetNetworkInterfaceName()
		{
			if (s_networkInterfaceName == "")
			{
				s_networkInterfaceName = "Ethernet";
				try
				{
					string query = "SELECT * FROM Win32_NetworkAdapter";
					ObjectQuery objectQuery = new ObjectQuery(query);
					using (var searcher = new ManagementObjectSearcher(objectQuery))
					{
						foreach (ManagementObject adapter in searcher.Get())
						{
							if (adapter["AdapterType"] != null)
							{
								string adapterDescription = adapter["AdapterType"].ToString();
								if (adapterDescription.IndexOf("Ethernet") >= 0)
								{
									if (adapter["NetConnectionID"] != null)
									{
										s_networkInterfaceName = adapter["NetConnectionID"].ToString();
										break;
									}
								}
							}
						}
					}
				}
				catch
				{
					s_networkInterfaceName = "Ethernet"; 
				}
			}
			return s_networkInterfaceName;

		}
		/// <summary>
		/// Applies the stored IP setup with netsh, writes the ip.tmp marker, and restarts the
		/// application when an instance is registered. An address of 0 means DHCP if the dhcpFlag
		/// element exists, and no change otherwise. The marker and restart follow in both cases.
		/// </summary>
		public static void ApplyNetworkSettings()
		{
			string interfaceName = GetNetworkInterfaceName();
			if (ContainsShellMetacharacters(interfaceName))
			{
				Logger.Log(Logger.LogType.Error, "Network adapter name \"{0}\" contains invalid characters", interfaceName);
				return;
			}
			try
			{
				uint ipAddress = Config.GetUInt32("ipAddress", 0);
				uint subnetMask = Config.GetUInt32("subnetMask", 0);
				uint gatewayAddress = Config.GetUInt32("gatewayAddress", 0);
				if (ipAddress == 0)
				{
					if (Config.GetElement("dhcpFlag", "") == "")
						Logger.Log(Logger.LogType.Information, "IP settings are not yet configured");
					else
					{
						Logger.Log(Logger.LogType.Information, "Using automatic IP address assignment (DHCP) for adapter \"{0}\"", interfaceName);
						string command = "netsh";
						string arguments = string.Format("interface ip set address \"{0}\" dhcp", interfaceName);
						ExecuteCommand(command, arguments, 0);
					}
				}
				else
				{
					Logger.Log(Logger.LogType.Information, "Setting \"{0}\" adapter's static IP address {1}, mask {2}, gateway {3}", interfaceName, ToAddressString(ipAddress), subnetMask != 0 ? ToAddressString(subnetMask) : "255.0.0.0", gatewayAddress != 0 ? ToAddressString(gatewayAddress) : "none");
					string command = "netsh";
					string arguments = string.Format("interface ip set address \"{0}\" static addr={1} mask={2} gateway={3}", interfaceName, ToAddressString(ipAddress), subnetMask!=0 ? ToAddressString(subnetMask) : "255.0.0.0", gatewayAddress!=0 ? ToAddressString(gatewayAddress) + " 1" : "none");
					ExecuteCommand(command, arguments, 0);
				}
				Thread.Sleep(1000);
				StreamWriter writer = new StreamWriter(Directory.GetCurrentDirectory() + "\\ip.tmp");
				writer.WriteLine(" ");
				writer.Close();
				
				if(s_instance != null)
					s_instance.RestartApp();
			}
			catch(Exception ex)
			{
				Logger.Log(Logger.LogType.Error, "Error while applying network settings: {0}", ex.ToString());
			}
		}

		/// <summary>
		/// Set before the native mode switch so that the DisplaySettingsChanged events it causes do
		/// not restart the application. It stays set when the displays were actually switched (code
		/// 1) and is reset for any other code. With a single screen nothing happens.
		/// </summary>
		private static bool s_ignoreDisplaySettingsChangedEvents = false;
		public static void EnsureDisplayExtensionMode()
		{
			if (Screen.AllScreens.Length > 1)
			{
				s_ignoreDisplaySettingsChangedEvents = true;
				int changeFlag = ensureDisplayExtensionMode();
				if (changeFlag == 1)
					Logger.Log(Logger.LogType.Information, "Displays needed to be set to extended mode");
				else
				{
					if (changeFlag == 0)
						Logger.Log(Logger.LogType.Information, "Displays are already set to extended mode");
					else if (changeFlag < 0)
						Logger.Log(Logger.LogType.Error, "Failed to check display extension mode");
					else
						Logger.Log(Logger.LogType.Error, "Unknown code received from ensure display extension mode method");
					s_ignoreDisplaySettingsChangedEvents = false;
				}
			}
		}

		/// <summary>
		/// Skipped in dump mode (procdump64.exe in the working directory) and when Applications.txt
		/// exists. Starts the manager if no process of that name runs, looks for it after 200 ms
		/// and once more after another second, then raises the first window found. Any exception is
		/// logged.
		/// </summary>
		private void StartApplicationManager()
		{
			try
			{
				if (File.Exists(Directory.GetCurrentDirectory() + "\\procdump64.exe"))
					return;
				AllowSetForegroundWindow(-1);
				string applicationManager = "C:\\ApplicationManager\\ApplicationManager.exe";
				if (File.Exists(applicationManager))
				{
					if (!File.Exists("C:\\ApplicationManager\\Applications.txt"))
					{
						Process[] processes = Process.GetProcessesByName("applicationmanager");
						if (processes.Length == 0)
						{
							Logger.Log(Logger.LogType.Information, "Starting application manager");
							Process p = new Process();
							p.StartInfo.FileName = applicationManager;
							p.StartInfo.Arguments = "";
							p.StartInfo.WorkingDirectory = applicationManager.Substring(0, applicationManager.LastIndexOf("\\"));
							p.StartInfo.Verb = "runas";
							p.StartInfo.UseShellExecute = false;
							p.Start();
							Thread.Sleep(200);
							processes = Process.GetProcessesByName("applicationmanager");
						}
						if (processes.Length == 0)
						{
							Thread.Sleep(1000);
							processes = Process.GetProcessesByName("applicationmanager");
						}
						if (processes.Length > 0)
						{
							IntPtr handle = processes[0].MainWindowHandle;
							SetActiveWindow(handle);
							SetForegroundWindow(handle);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogType.Error, "Failed to start application manager: {0}", ex.ToString());
			}
		}
		/// <summary>
		/// Starts StandAloneWatchdog.exe from the executable's folder when the file exists and no
		/// such process runs. Skipped in dump mode.
		/// </summary>
		private void StartStandAloneWatchdog()
		{
			try
			{
				if (File.Exists(Directory.GetCurrentDirectory() + "\\procdump64.exe"))
					return;
				string applicationMWPath = Application.ExecutablePath;
				string applicationMWDir = Path.GetDirectoryName(applicationMWPath);
				string standAloneWatchdog = applicationMWDir + "\\StandAloneWatchdog.exe";
				if (File.Exists(standAloneWatchdog))
				{
					Process[] processes = Process.GetProcessesByName("StandAloneWatchdog");
					if (processes.Length == 0)
					{
						Logger.Log(Logger.LogType.Information, "Starting stand-alone Watchdog");
						Process p = new Process();
						p.StartInfo.FileName = standAloneWatchdog;
						p.StartInfo.Arguments = "";
						p.StartInfo.WorkingDirectory = applicationMWDir;
						p.StartInfo.Verb = "runas";
						p.StartInfo.UseShellExecute = false;
						p.Start();
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogType.Error, "Failed to start stand-alone watchdog: {0}", ex.ToString());
			}
		}

		/// <summary>
		/// Checks the E: and then the C: download folder. A folder holding .bin files and
		/// PlatformManager.exe has its Update.bat started without waiting, followed by a 5 s pause.
		/// Both folders can be handled in one call.
		/// </summary>
		private void InstallPendingUpdates()
		{
			string[] searchDirectories = new string[]{"E:\\tmp\\downloads", "C:\\tmp\\downloads"};
			foreach(string searchDirectory in searchDirectories)
			{
				if(Directory.Exists(searchDirectory))
				{
					string[] updateFiles = Directory.GetFiles(searchDirectory, "*.bin");
					if(updateFiles.Length == 0)
						continue;
					if(File.Exists(searchDirectory+"\\PlatformManager.exe"))
					{
						// a valid update has been copied into the downloads directory
						// install this now
						string updateScript = searchDirectory + "\\Update.bat";
						if(File.Exists(updateScript))
						{
							Logger.Log(Logger.LogType.Information, "Installing pending updates, application will soon be closed by update process");
							ExecuteCommand(updateScript, "");
							Thread.Sleep(5000);
						}
					}
				}
			}
		}

		/// <summary>
		/// Keeps the two dump files whose names sort last and deletes the rest one at a time from
		/// the front of the sorted map. With a.dmp, b.dmp, c.dmp and d.dmp, a and b go. An entry is
		/// removed even when deleting fails, so the loop always ends.
		/// </summary>
		private void CleanupDumpFiles()
		{
			SortedDictionary<string, string> dumpFiles = new SortedDictionary<string, string>();
			try
			{
				string[] fileNames = Directory.GetFiles(Config.GetDumpDir(), "*.dmp");
				foreach(string fileName in fileNames)
					dumpFiles[fileName.Substring(fileName.LastIndexOf("\\")+1)] = fileName;
			}
			catch(Exception ex)
			{
				Logger.Log(Logger.LogType.Error, "Failed to cleanup old dumpfiles: {0}", ex.Message);
			}
			while(dumpFiles.Count > 2)
			{
				// Only the first key is taken, and the enumeration is left with break right after
				// Remove. A dictionary changed during enumeration would throw on the next step.
				foreach(string dumpfileName in dumpFiles.Keys)
				{
					try
					{
						File.Delete(dumpFiles[dumpfileName]);
					}
					catch(Exception ex)
					{
						Logger.Log(Logger.LogType.Error, "Failed to cleanup old dumpfiles: {0}", ex.Message);
					}
					dumpFiles.Remove(dumpfileName);
					break;
				}
			}
		}

		/// <summary>
		/// Old artifacts are deleted first, because ZipFile.CreateFromDirectory and File.Copy throw
		/// when their targets exist. Watchdog processes are killed, records go to export.dat, and
		/// the folder is zipped to www\export.zip and copied to www\maintenance_log.log. Any
		/// exception returns false.
		/// </summary>
		public static bool ExportConfigAndLogs(string passPhrase)
		{
			DeleteExport();
			bool eshellFound;
			KillWatchdogs(out eshellFound);
			try
			{
				string exportPath = Directory.GetCurrentDirectory() + "\\www\\export";
				string exportFileName = exportPath + "\\export.dat";
				StreamWriter streamWriter = new StreamWriter(exportFileName);
				BinaryWriter binaryWriter = new BinaryWriter(streamWriter.BaseStream);
				byte[] decryptionTestBuffer = new byte[]{ 0xAF, 0xFE, 0xDE, 0xAD };
				// The first record always holds a fixed 4-byte token. The exportable config and
				// the log folders follow it.
				ExportData(binaryWriter, "decryptionTestToken", decryptionTestBuffer, passPhrase);
				ExportData(binaryWriter, "VIDOS\\conf\\MWConfig.xml", Encoding.UTF8.GetBytes(Config.ToExportableString()), passPhrase);
				ExportDirectory(binaryWriter, "tmp\\TaskLog", "C:\\tmp\\TaskLog", passPhrase);
				ExportDirectory(binaryWriter, "PlatformManager\\TaskLog", "C:\\PlatformManager\\TaskLog", passPhrase);
				ExportDirectory(binaryWriter, "VIDOS\\Log", Config.LogDir, passPhrase);
				ExportDirectory(binaryWriter, "winevt\\Logs", "C:\\Windows\\System32\\winevt\\Logs", passPhrase);
				// Closed before zipping so that export.dat is complete inside the archive.
				streamWriter.Close();
				string zipFileName = exportPath + ".zip";
				ZipFile.CreateFromDirectory(exportPath, zipFileName);
				File.Copy(zipFileName, Directory.GetCurrentDirectory() + "\\www\\maintenance_log.log");
			}
			catch(Exception ex)
			{
				Logger.Log(Logger.LogType.Error, "Failed to export logs and config: {0}", ex.Message);
				return false;
			}
			// When eshell was running it has been killed above, and a reboot is then scheduled in
			// 300 s. A failed export returns before this point, so no reboot is scheduled.
			if (eshellFound)
			{
				Process process = new Process();
				process.StartInfo.FileName = Environment.GetEnvironmentVariable("ComSpec");
				process.StartInfo.Arguments = "/c shutdown /r /t 300";
				process.StartInfo.UseShellExecute = false;
				process.StartInfo.RedirectStandardOutput = true;
				process.StartInfo.Verb = "runas";
				process.StartInfo.CreateNoWindow = true;
				process.Start();
			}
			return true;
		}

		/// <summary>
		/// Reboots after one second through cmd.
		/// </summary>
		public static void RestoreNormalOperation()
		{
			Process process = new Process();
			process.StartInfo.FileName = Environment.GetEnvironmentVariable("ComSpec");
			process.StartInfo.Arguments = "/c shutdown /r /t 1";
			process.StartInfo.UseShellExecute = false;
			process.StartInfo.RedirectStandardOutput = true;
			process.StartInfo.Verb = "runas";
			process.StartInfo.CreateNoWindow = true;
			process.Start();
		}
		/// <summary>
		/// Exports only the files directly in the folder, not subfolders, each named prefix\file
		/// name. A missing folder adds nothing.
		/// </summary>
		private static void ExportDirectory(BinaryWriter binaryWriter, string name, string directoryName, string passPhrase)
		{
			if (!Directory.Exists(directoryName))
				return;
			string[] fileNames = Directory.GetFiles(directoryName);
			foreach (string filePath in fileNames)
			{
				string fileName = Path.GetFileName(filePath);
				ExportFile(binaryWriter, name + "\\" + fileName, filePath, passPhrase);
			}
		}

		/// <summary>
		/// FileShare.ReadWrite allows reading files that other processes still write, such as
		/// active logs. Any failure skips the file without writing a record.
		/// </summary>
		private static void ExportFile(BinaryWriter binaryWriter, string name, string fileName, string passPhrase)
		{
			try
			{
				FileStream fileStream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				StreamReader streamReader = new StreamReader(fileStream);
				BinaryReader binaryReader = new BinaryReader(streamReader.BaseStream);
				ExportData(binaryWriter, name, binaryReader.ReadBytes((int)streamReader.BaseStream.Length), passPhrase);
				fileStream.Close();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Each record is a uint32 length of the UTF-8 name, the name, a uint32 length of the data,
		/// then the data, with lengths little-endian as BinaryWriter writes them. The data is
		/// compressed, then encrypted with the pass phrase. For VIDOS\Log\a.txt the record is 4 +
		/// 15 + 4 + N bytes. When encryption returns null, the record is left out.
		/// </summary>
		private static void ExportData(BinaryWriter binaryWriter, string name, byte[] plainData, string passPhrase)
		{
			byte[] compressedData = Cryptography.Crypto.Zip(plainData, CompressionMode.Compress);
			byte[] encryptedData = Cryptography.Crypto.Encrypt(compressedData, passPhrase);
			if (encryptedData != null)
			{
				byte[] nameBuffer = Encoding.UTF8.GetBytes(name);
				binaryWriter.Write((uint)nameBuffer.Length);
				binaryWriter.Write(nameBuffer);
				binaryWriter.Write((uint)encryptedData.Length);
				binaryWriter.Write(encryptedData);
			}
		}

		/// <summary>
		/// Keeps the first eshell in the order returned and kills all the others, ignoring
		/// failures.
		/// </summary>
		private static void KillDuplicateEshells()
		{
			try
			{
				Process[] eshellProcesses = Process.GetProcessesByName("eshell");
				int i = 1;
				while (i<eshellProcesses.Length)
				{
					try
					{
						eshellProcesses[i].Kill();
					}
					catch (Exception)
					{
					}
					i++;
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Kills every eshell, RcppAppStarter and RcppAppWatchdog process. eshellFound is set
		/// before each kill, so it is true whenever an eshell existed, even if killing it failed.
		/// </summary>
		private static void KillWatchdogs(out bool eshellFound)
		{
			eshellFound = false;
			Process[] eshellProcesses = Process.GetProcessesByName("eshell");
			foreach (Process eshellProcess in eshellProcesses)
			{
				try
				{
					eshellFound = true;
					eshellProcess.Kill();
				}
				catch
				{
				}
			}
			Process[] rcppAppStarterProcesses = Process.GetProcessesByName("RcppAppStarter");
			foreach (Process process in rcppAppStarterProcesses)
			{
				try
				{
					process.Kill();
				}
				catch
				{
				}
			}
			Process[] rcppAppWatchdogProcesses = Process.GetProcessesByName("RcppAppWatchdog");
			foreach (Process process in rcppAppWatchdogProcesses)
			{
				try
				{
					process.Kill();
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Runs only when procdump64 is not running. Watchdogs are killed, then DumpWatchdog.cmd is
		/// written and started without waiting. The script waits 5 s and launches this executable
		/// under procdump, writing full-memory dumps on unhandled exceptions and on termination. It
		/// then waits 5 s, force-kills any remaining VL_MonitorWall tree and loops. If the script
		/// cannot be written, nothing is started.
		/// </summary>
		private void InitiateDumpFileCreation()
		{
			Process[] processes = Process.GetProcessesByName("procdump64");
			if (processes.Length == 0)
			{
				bool eshellFound;
				KillWatchdogs(out eshellFound);
				string dumpDirectory = Config.GetDumpDir();
				try
				{
					StreamWriter writer = new StreamWriter(Directory.GetCurrentDirectory() + "\\DumpWatchdog.cmd");
					writer.WriteLine("@echo off");
					writer.WriteLine("echo Dump Watchdog running ...");
					writer.WriteLine("timeout /T 5");
					writer.WriteLine(":loop_entry");
					writer.WriteLine(string.Format("procdump64.exe -accepteula -ma -e -t -x \"{0}\" \"{1}\"", dumpDirectory, Application.ExecutablePath));
					writer.WriteLine("timeout /T 5");
					writer.WriteLine("taskkill /f /im VL_MonitorWall.exe /t");
					writer.WriteLine("goto loop_entry");
					writer.WriteLine("echo on");
					writer.Close();
				}
				catch
				{
					return;
				}
				ExecuteCommand(Directory.GetCurrentDirectory() + "\\DumpWatchdog.cmd", "");
			}
		}
		/// <summary>
		/// Starts without waiting. It splits the path into folder and file, runs "cmd /c file args"
		/// with the folder as working directory, and returns true once started.
		/// D:\app\DumpWatchdog.cmd runs DumpWatchdog.cmd from D:\app, and a bare name runs from
		/// ".". false means the start threw.
		/// </summary>
		private bool ExecuteCommand(string command, string arguments)
		{
			Process process = null;
			try
			{
				string cmdProcess = command;
				string workingDir = ".";
				int lastSlashIndex = command.LastIndexOf("\\");
				if (lastSlashIndex >= 0)
				{
					cmdProcess = command.Substring(lastSlashIndex + 1, command.Length - lastSlashIndex - 1);
					workingDir = command.Substring(0, lastSlashIndex);
				}
				string arg = "/c " + cmdProcess + " " + arguments;
				process = new Process();
				process.StartInfo.FileName = Environment.GetEnvironmentVariable("ComSpec");
				process.StartInfo.Arguments = arg;
				process.StartInfo.UseShellExecute = false;
				process.StartInfo.RedirectStandardOutput = false;
				process.StartInfo.WorkingDirectory = workingDir;
				process.StartInfo.Verb = "runas";
				process.StartInfo.CreateNoWindow = true;
				process.Start();
			}
			catch
			{
				if (process != null)
				{
					try
					{
						process.Kill();
					}
					catch
					{
					}
				}
				return false;
			}
			return true;
		}

		/// <summary>
		/// Waits by polling every 100 ms until cmd exits. int.MinValue skips the exit-code test;
		/// otherwise the code must equal expectedExitCode or the reboot-required code. Any
		/// exception kills the started process and returns false.
		/// </summary>
		private static bool ExecuteCommand(string command, string arguments, int expectedExitCode)
		{
			Process process = null;
			try
			{
				string cmdProcess = command;
				string workingDir = ".";
				int lastSlashIndex = command.LastIndexOf("\\");
				if (lastSlashIndex >= 0)
				{
					cmdProcess = command.Substring(lastSlashIndex + 1);
					workingDir = command.Substring(0, lastSlashIndex);
				}
				string arg = "/c " + cmdProcess + " " + arguments;
				process = new Process();
				process.StartInfo.FileName = Environment.GetEnvironmentVariable("ComSpec");
				process.StartInfo.Arguments = arg;
				process.StartInfo.UseShellExecute = false;
				process.StartInfo.RedirectStandardOutput = false;
				process.StartInfo.WorkingDirectory = workingDir;
				process.StartInfo.Verb = "runas";
				process.StartInfo.CreateNoWindow = true;
				process.Start();
				while (!process.HasExited)
					Thread.Sleep(100);
				if (expectedExitCode != int.MinValue)
				{
					if (process.ExitCode != expectedExitCode && process.ExitCode != (int)EXIT_CODE.ERROR_SUCCESS_REBOOT_REQUIRED)
						return false;
				}
			}
			catch
			{
				if (process != null)
				{
					try
					{
						process.Kill();
					}
					catch
					{
					}
				}
				return false;
			}
			return true;
		}

		/// <summary>
		/// Also captures standard output. ReadToEnd blocks until the child closes its output, so
		/// the first call normally collects everything and keeps the pipe drained while the child
		/// runs. Lines are split on \n after dropping \r, so "a\r\nb\r\n" gives a, b and an empty
		/// last line. The output is kept even when the exit-code check returns false.
		/// </summary>
		private static bool ExecuteCommand(string command, string arguments, int expectedExitCode, out string[] standardOutput)
		{
			standardOutput = new string[0];
			Process process = null;
			try
			{
				string cmdProcess = command;
				string workingDir = ".";
				int lastSlashIndex = command.LastIndexOf("\\");
				if (lastSlashIndex >= 0)
				{
					cmdProcess = command.Substring(lastSlashIndex + 1);
					workingDir = command.Substring(0, lastSlashIndex);
				}
				string arg = "/c " + cmdProcess + " " + arguments;
				process = new Process();
				process.StartInfo.FileName = Environment.GetEnvironmentVariable("ComSpec");
				process.StartInfo.Arguments = arg;
				process.StartInfo.UseShellExecute = false;
				process.StartInfo.RedirectStandardOutput = true;
				process.StartInfo.WorkingDirectory = workingDir;
				process.StartInfo.Verb = "runas";
				process.StartInfo.CreateNoWindow = true;
				process.Start();
				StringBuilder outputText = new StringBuilder();
				while (!process.HasExited)
				{
					Thread.Sleep(100);
					outputText.Append(process.StandardOutput.ReadToEnd());
				}
				outputText.Append(process.StandardOutput.ReadToEnd());
				standardOutput = outputText.ToString().Replace("\r", "").Split(new char[] { '\n' });
				int exitCode = process.ExitCode;
				process.Dispose();
				process = null;
				if (expectedExitCode != int.MinValue)
				{
					if (exitCode != expectedExitCode && exitCode != (int)EXIT_CODE.ERROR_SUCCESS_REBOOT_REQUIRED)
						return false;
				}
			}
			catch
			{
				if (process != null)
				{
					try
					{
						process.Kill();
						process.Dispose();
						process = null;
					}
					catch
					{
					}
				}
				return false;
			}
			return true;
		}

		/// <summary>
		/// Hands out detectors of the type in turn. With three in the list and index 2, detector 2
		/// is used and the index wraps to 0. Returns null when the type has no list.
		/// </summary>
		private static ImageProcessor GetImageProcessor(int lineId, int coderId, Type detectorType)
		{
			Detector detector = null;

			List<Detector> detectorList;
			if(s_detectors.TryGetValue(detectorType, out detectorList))
			{
				int index = s_detectorIndex[detectorType];
				detector = detectorList[index];
				s_detectorIndex[detectorType] = (index + 1) % detectorList.Count;
			}

			ImageProcessor imageProcessor = null;
			if (detector != null)
				imageProcessor = new ImageProcessor(lineId, coderId, s_instance.m_monitorWall, detector);
			return imageProcessor;
		}

		/// <summary>
		/// Imports an XML file on E: once into salvo and camera keys. The imported flag is set only
		/// when at least one salvo was found, so an empty import is retried on the next start. The
		/// null XmlResolver stops external resources from being resolved.
		/// </summary>
		private void ImportSalvoRunnerConfig()
		{
			try
			{
				bool salvoRunnerConfigImported = Config.GetBool("salvoRunnerConfigImported", false);
				if (!salvoRunnerConfigImported)
				{
					string salvoRunnerConfigFileName = "E:\\Tools\\SalvoRunner\\config.xml";
					if (File.Exists(salvoRunnerConfigFileName))
					{
						XmlTextReader reader = new XmlTextReader(salvoRunnerConfigFileName);
						reader.XmlResolver = null;
						XmlDocument doc = new XmlDocument();
						doc.Load(reader);
						reader.Close();
						Dictionary<int, string> ipAddresses = new Dictionary<int, string>();						// Device_n
						Dictionary<int, Dictionary<int,List<int>>> salvos = new Dictionary<int, Dictionary<int,List<int>>>();	// SalvoMmSn
						Dictionary<int, int> cycleTimes = new Dictionary<int, int>();								// DwellTime_Salvon
						bool usesTcp = false;																		// TCP
						bool usesSecondStream = false;																// Stream2
						// Children of the root System element are handled in document order, so
						// Device_n entries must come before the Salvo entries that refer to them.
						foreach (XmlNode node in doc.ChildNodes)
						{
							if (node.Name == "System")
							{
								foreach (XmlNode systemNode in node.ChildNodes)
								{
									if (systemNode.Name.IndexOf("Device") == 0)
									{
										for (int device = 1; device <= 8; device++)
										{
											if (systemNode.Name == string.Format("Device_{0}", device))
											{
												if (systemNode.InnerXml != "0.0.0.0")
													ipAddresses[device] = systemNode.InnerXml;
												break;
											}
										}
									}
									else if (systemNode.Name.IndexOf("Salvo") == 0)
									{
										bool readNext = false;
										for (int monitor = 1; monitor <= 2; monitor++)
										{
											for (int salvoIndex = 1; salvoIndex <= 4; salvoIndex++)
											{
												if (systemNode.Name == string.Format("SalvoM{0}S{1}", monitor, salvoIndex))
												{
													// A salvo node holds five comma-separated fields.
													// The first is skipped, and fields 1 to 4 are device
													// numbers. Each valid device goes into
													// salvos[monitor][field position], so position p
													// collects the p-th device of every SalvoMmS node.
													// SalvoM1S1 = x,1,2,0,0 and SalvoM1S2 = x,3,0,0,0
													// give position 1 the devices 1 and 3, and position
													// 2 device 2.
													string[] deviceIds = systemNode.InnerXml.Split(new char[] { ',' });
													if (deviceIds.Length == 5)
													{
														for (int splitCnt = 1; splitCnt <= 4; splitCnt++)
														{
															int deviceId;
															if (int.TryParse(deviceIds[splitCnt], out deviceId))
															{
																if (deviceId > 0)
																{
																	if (ipAddresses.ContainsKey(deviceId))
																	{
																		if (!salvos.ContainsKey(monitor))
																			salvos[monitor] = new Dictionary<int, List<int>>();
																		if (!salvos[monitor].ContainsKey(splitCnt))
																			salvos[monitor][splitCnt] = new List<int>();
																		salvos[monitor][splitCnt].Add(deviceId);
																	}
																}
															}
														}
													}
													readNext = true;
													break;
												}
											}
											if (readNext)
											{
												break;
											}
										}
									}
									else if (systemNode.Name.IndexOf("DwellTime") == 0)
									{
										for (int monitor = 1; monitor <= 2; monitor++)
										{
											if (systemNode.Name == string.Format("DwellTime_Salvo{0}", monitor))
											{
												int cycleTime;
												if (int.TryParse(systemNode.InnerXml, out cycleTime))
													cycleTimes[monitor] = cycleTime;
											}
										}
									}
									else if (systemNode.Name.IndexOf("TCP") == 0)
									{
										if (!bool.TryParse(systemNode.InnerXml, out usesTcp))
											usesTcp = false;
									}
									else if (systemNode.Name.IndexOf("Stream2") == 0)
									{
										if (!bool.TryParse(systemNode.InnerXml, out usesSecondStream))
											usesSecondStream = false;
									}
								}
							}
						}
						// Existing salvoCamera, salvoCameraRaw, salvo and per-coder keys are
						// cleared first, with cycle times reset to 10, so only the imported set
						// remains.
						if (salvos.Count > 0)
						{
							//Migrate old password storing to new place
							string password = Config.GetString("alarm_ip[@id='10']/password", "");
							Config.SetString("salvoPassword", password, true);
							//Remove all old config settings
							for (int device = 0; device < 0x1000; device++)
							{
								string keyToCheck = string.Format("salvoCamera{0:X3}", device);
								if (Config.GetString(keyToCheck, "") != "")
									Config.SetString(keyToCheck, "", true);
							}
							for (int device = 0; device < 0x1000; device++)
							{
								string keyToCheck = string.Format("salvoCameraRaw{0:X3}", device);
								if (Config.GetString(keyToCheck, "") != "")
									Config.SetString(keyToCheck, "", true);
							}
							//set cameras
							foreach (int device in ipAddresses.Keys)
							{
								string camera = ipAddresses[device];
								if (camera.IndexOf("://") < 0)
								{
									if (SecurityExceptions.IsSet(SecurityExceptionEnum.FORCE_SSL_DECODER_AND_MANAGER))
										camera = (usesTcp ? "http" : "rcpp") + "://user:*@" + camera + (usesSecondStream ? " coder=2" : " coder=1");
									else
										camera = "https://user:*@" + camera + (usesSecondStream ? " coder=2" : " coder=1");
								}
								Config.SetString(string.Format("salvoCamera{0:X3}", (device & 0xfff)), camera, true);
							}
							foreach (int device in ipAddresses.Keys)
							{
								string camera = ipAddresses[device];
								if (camera.IndexOf("://") < 0)
								{
									if (SecurityExceptions.IsSet(SecurityExceptionEnum.FORCE_SSL_DECODER_AND_MANAGER))
										camera = (usesTcp ? "http" : "rcpp") + "://user:*@" + camera;
									else
										camera = "https://user:*@" + camera;
								}
								Config.SetString(string.Format("salvoCameraRaw{0:X3}", (device & 0xfff)), string.Format("{0},1,{1},0,{2}", ipAddresses[device], (usesSecondStream ? "2" : "1"), camera), true);
							}
							//Remove all old salvos
							for (int monitor = 0; monitor <= 256; monitor++)
							{
								string keyToCheck = string.Format("salvo{0}", monitor);
								if (Config.GetString(keyToCheck, "") != "")
								{
									Config.SetString(keyToCheck, "", true);
									Config.SetInt32(keyToCheck + "CycleTimeS", 10, true);
								}
							}
							for (int lineId = 1; lineId <= 2; lineId++)
							{
								for (int coderId = 1; coderId <= 64; coderId++)
								{
									string keyToCheck = string.Format("line{0}/coder{1}/salvo", lineId, coderId);
									if (Config.GetString(keyToCheck, "") != "")
									{
										Config.SetString(keyToCheck, "", true);
										Config.SetInt32(keyToCheck + "CycleTimeS", 10, true);
									}
								}
							}
							//set salvos
							foreach (int monitor in salvos.Keys)
							{
								foreach (int salvoIndex in salvos[monitor].Keys)
								{
									StringBuilder salvo = new StringBuilder();
									// The salvo string is the 3-digit hex device numbers
									// concatenated, so devices 1 and 3 give 001003. salvoId =
									// (monitor - 1) * 4 + position, so monitor 2 position 3 gives
									// salvo7, written both globally and to line2/coder3/salvo.
									foreach (int deviceId in salvos[monitor][salvoIndex])
										salvo.AppendFormat("{0:X3}", deviceId&0xfff);
									int salvoId = (monitor - 1) * 4 + salvoIndex;
									string salvoKey = string.Format("salvo{0}", salvoId);
									Config.SetString(salvoKey, salvo.ToString(), true);
									if (cycleTimes.ContainsKey(monitor))
										Config.SetInt32(salvoKey + "CycleTimeS", cycleTimes[monitor], true);
									else
										Config.SetInt32(salvoKey + "CycleTimeS", 10, true);
									string lineSalvoKey = string.Format("line{0}/coder{1}/salvo",monitor, salvoIndex);
									Config.SetString(lineSalvoKey, salvo.ToString(), true);
									if (cycleTimes.ContainsKey(monitor))
										Config.SetInt32(lineSalvoKey + "CycleTimeS", cycleTimes[monitor], true);
									else
										Config.SetInt32(lineSalvoKey + "CycleTimeS", 10, true);
								}
							}
							Config.SetBool("salvoRunnerConfigImported", true, true);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogType.Error, "Failed to import salvo runner config: {0}", ex.ToString());
			}
		}

		private enum SalvoTypeEnum
		{
			Default = 0,
			Fodd = 1
		};

		private static List<Salvo> GetSalvosFromConfig(List<SalvoTypeEnum> salvoTypes)
		{
			List<Salvo> salvos = new List<Salvo>();
			int salvoTypesIndex = 0;
			for (int lineId = 1; lineId <= s_instance.m_monitorWall.MainForms.Count; lineId++)
			{
				for (int coderId = 1; coderId <= 64; coderId++)
				{
					SalvoTypeEnum salvoType = SalvoTypeEnum.Default;
					if (salvoTypesIndex < salvoTypes.Count)
						salvoType = salvoTypes[salvoTypesIndex];
					Salvo salvo = GetSalvoFromConfig(lineId, coderId, salvoType);
					if (salvo != null)
					{
						salvoTypesIndex++;
						salvos.Add(salvo);
					}
				}
			}
			return salvos;
		}

		private static Salvo GetSalvoFromConfig(int lineId, int coderId, SalvoTypeEnum salvoType)
		{
			string salvoKey = string.Format("line{0}/coder{1}/salvo", lineId, coderId);
			return GetSalvoFromConfig(lineId, coderId, salvoKey, salvoType);
		}

		/// <summary>
		/// Builds a salvo from a per-coder key. The string must be non-empty with a length
		/// divisible by 3, otherwise the result is null. salvoId is the first global salvo1 to
		/// salvo32 with exactly the same string, or -1.
		/// </summary>
		private static Salvo GetSalvoFromConfig(int lineId, int coderId, string salvoKey, SalvoTypeEnum salvoType)
		{
			Salvo salvo = null;
			string salvoConfig = Config.GetString(salvoKey, "");
			if (salvoConfig != "")
			{
				if (salvoConfig.Length % 3 == 0)
				{
					int salvoId = -1;
					for (int id = 1; id <= 32; id++)
					{
						if (Config.GetString(string.Format("salvo{0}", id), "") == salvoConfig)
						{
							salvoId = id;
							break;
						}
					}
					List<Dictionary<BoundingBoxTypeEnum, Dictionary<ulong, RectangleF>>> frames = new List<Dictionary<BoundingBoxTypeEnum, Dictionary<ulong, RectangleF>>>();
					try
					{
						if (salvoId >= 1 && salvoId <= 32)
						{
							// Cameras are split by |, boxes by space and box fields by ;, parsed
							// with the invariant culture. "1;0.1;0.1;0.5;0.5|" gives two cameras:
							// the first with one box, the second empty because the empty text has
							// fewer than five fields. A parse error stops reading and keeps what
							// was read so far.
							string framesText = Config.GetString(string.Format("salvo{0}ExtData", salvoId), "");
							if (framesText != "")
							{
								String[] cameras = framesText.Split(new char[] { '|' });
								foreach (var camera in cameras)
								{
									// for each camera (delimited by '|')
									Dictionary<BoundingBoxTypeEnum, Dictionary<ulong, RectangleF>> cameraFrame = new Dictionary<BoundingBoxTypeEnum, Dictionary<ulong, RectangleF>>();
									frames.Add(cameraFrame);
									string[] bboxes = camera.Split(new char[] { ' ' });
									foreach (var bbox in bboxes)
									{
										// for each bounding box (delimited by ' ')
										string[] parts = bbox.Split(new char[] { ';' });
										if (parts.Length >= 5)
										{
											// bounding box type number, left, top, width, height (delimited by ';')
											BoundingBoxTypeEnum boundingBoxType = (BoundingBoxTypeEnum)int.Parse(parts[0], CultureInfo.InvariantCulture);
											RectangleF roi = new RectangleF(float.Parse(parts[1], CultureInfo.InvariantCulture), float.Parse(parts[2], CultureInfo.InvariantCulture), float.Parse(parts[3], CultureInfo.InvariantCulture), float.Parse(parts[4], CultureInfo.InvariantCulture));
											Dictionary<ulong, RectangleF> boundingBoxes = null;
											if (!cameraFrame.TryGetValue(boundingBoxType, out boundingBoxes))
											{
												boundingBoxes = new Dictionary<ulong, RectangleF>();
												cameraFrame[boundingBoxType] = boundingBoxes;
											}
											// IDs come from BoundingBoxIdProvider, so every load
											// gives the boxes new IDs.
											boundingBoxes[BoundingBoxIdProvider.GetNextId()] = roi;
										}
									}
								}
							}
						}
					}
					catch
					{
					}
					List<EncoderInfo> encoderInfos = new List<EncoderInfo>();
					// Each 3-hex group names a salvoCamera entry. Groups without an entry are
					// skipped, so encoderInfos can be shorter than the number of groups.
					for (int i = 0; i < salvoConfig.Length; i += 3)
					{
						string indexHex = salvoConfig.Substring(i, 3);
						string connectionConfig = Config.GetString("salvoCamera" + indexHex, "");
						if (connectionConfig != "")
						{
							string[] conParts = connectionConfig.Split(new char[] { ' ' });
							string url = conParts[0];
							bool usingPasswordPlaceholder = url.IndexOf(":*@") >= 0;
							if (usingPasswordPlaceholder)
							{
								string pass = Config.GetString("salvoPassword", "");
								if (pass == "")
									url = url.Replace(":*@", "@");
								else
									url = url.Replace(":*@", string.Format(":{0}@", pass));
							}
							string cameraTypeName = "";
							int controllerLine = 1;
							int controllerCoder = 0;
							int controllerPreset = -1;
							bool audio = true;
							bool audioFromConfigSet = false;
							bool audioBackchannel = false;
							bool audioBackchannelFromConfigSet = false;
							// Options after the URL are key=value words. Unparsable line, coder
							// and preset values fall back to 1, 0 and -1. audio is a bit field: 3
							// enables audio and backchannel, 2 only the backchannel. Without a
							// valid audio option, the global salvoAudio and salvoAudioBackchannel
							// settings apply.
							for (int j = 1; j < conParts.Length; j++)
							{
								int pos = conParts[j].IndexOf("=");
								if (pos >= 0)
								{
									string key = conParts[j].Substring(0, pos);
									string value = conParts[j].Substring(pos+1);
									if (key == "type")
										cameraTypeName = "GCA." + value + ".DeviceProxy";
									else if(key == "line")
									{
										if (!int.TryParse(value, out controllerLine))
											controllerLine = 1;
									}
									else if (key == "coder")
									{
										if (!int.TryParse(value, out controllerCoder))
											controllerCoder = 0;
									}
									else if (key == "preset")
									{
										if (!int.TryParse(value, out controllerPreset))
											controllerPreset = -1;
									}
									else if (key == "audio")
									{
										uint flags = 0;
										if (uint.TryParse(value, out flags))
										{
											audio = (flags & 1) != 0;
											audioFromConfigSet = true;
											if ((flags & 2) != 0)
												audioBackchannel = true;
											audioBackchannelFromConfigSet = true;
										}
									}
								}
							}
							//Fall back to global audio config settings for backward compatibility
							if (!audioFromConfigSet)
								audio = Config.GetBool("salvoAudio", true);
							if (!audioBackchannelFromConfigSet)
								audioBackchannel = Config.GetBool("salvoAudioBackchannel", false);
							// The camera index is the hex group read as a number, so 00A gives 10.
							EncoderInfo encoderInfo = new EncoderInfo(url, cameraTypeName, controllerLine, controllerCoder, controllerPreset, audio, audioBackchannel, int.Parse(indexHex, System.Globalization.NumberStyles.HexNumber), salvoId);
							encoderInfos.Add(encoderInfo);
						}
					}
					// Boxes are attached by position only when every camera has a frame set. On a
					// mismatch, the stored ExtData of the global salvo is cleared.
					if (encoderInfos.Count == frames.Count)
					{
						for (int i = 0; i < encoderInfos.Count; i++)
							encoderInfos[i].BoundingBoxes =	frames[i];
					}
					else
					{
						if (salvoId >= 1 && salvoId <= 32)
							Config.SetString(string.Format("salvo{0}ExtData", salvoId), "", false);
					}
					int cycleTimeS = Config.GetInt32(salvoKey + "CycleTimeS", 10);
					int preferredCoder = coderId;

					// A Fodd salvo gets the next FoddDetector in turn, or a null image processor
					// when none is registered.
					switch (salvoType)
					{
						case SalvoTypeEnum.Fodd:
							salvo = new ImageProcessingSalvo(GetImageProcessor(lineId, coderId, typeof(FoddDetector)), salvoId, lineId, coderId, cycleTimeS, encoderInfos, preferredCoder);
							break;
						default:
							salvo = new Salvo(salvoId, lineId, coderId, cycleTimeS, encoderInfos, preferredCoder);
							break;
					}
				}
			}
			return salvo;
		}

		/// <summary>
		/// A positive salvoId copies the global salvo string and cycle time to the coder. Zero or
		/// less clears it, with the default cycle time of 10. The coder's salvo is then rebuilt.
		/// </summary>
		public static void ApplySalvo(int salvoId, int lineId, int coderId)
		{
			if (salvoId > 0)
			{
				Config.SetString(string.Format("line{0}/coder{1}/salvo", lineId, coderId), Config.GetString(string.Format("salvo{0}", salvoId), ""), false);
				Config.SetInt32(string.Format("line{0}/coder{1}/salvoCycleTimeS", lineId, coderId), Config.GetInt32(string.Format("salvo{0}CycleTimeS", salvoId), 10), false);
			}
			else
			{
				Config.SetString(string.Format("line{0}/coder{1}/salvo", lineId, coderId), "", false);
				Config.SetInt32(string.Format("line{0}/coder{1}/salvoCycleTimeS", lineId, coderId), 10, false);
			}
			ApplySalvo(lineId, coderId);
		}

		/// <summary>
		/// Rebuilds one coder's salvo in the running Stimulator, which must exist. A Fodd salvo is
		/// chosen while fewer Fodd channels are active than licensed, so 1 active with 2 licensed
		/// gives Fodd. A missing or invalid config removes the coder's salvo.
		/// </summary>
		public static void ApplySalvo(int lineId, int coderId)
		{
			int numActiveFoddChannels = s_stimulator.GetNumActiveFoddChannels();
			int numLicensedFoddChannels = Config.GetInt32("numLicensedFoddChannels", 0);
			SalvoTypeEnum salvoType = numActiveFoddChannels < numLicensedFoddChannels ? SalvoTypeEnum.Fodd : SalvoTypeEnum.Default;
			Salvo salvo = GetSalvoFromConfig(lineId, coderId, salvoType);
			if (salvo == null)
				s_stimulator.RemoveSalvo(lineId, coderId);
			else
				s_stimulator.AddSalvo(salvo);
			Config.SetInt32("numActiveFoddChannels", s_stimulator.GetNumActiveFoddChannels(), false);
		}

		public static void PauseSalvos(int lineId, int timeoutS)
		{
			if (s_stimulator != null)
				s_stimulator.PauseSalvos(lineId, timeoutS);
		}

		/// <summary>
		/// Leaves full screen on the line's form before the salvos continue. The loop stops at the
		/// first form with that line.
		/// </summary>
		public static void ContinueSalvos(int lineId)
		{
			if (s_stimulator != null)
			{
				foreach(MainForm mainForm in s_instance.m_monitorWall.MainForms)
				{
					if (mainForm.LayoutManagerInstance.LineId == lineId)
					{
						mainForm.LayoutManagerInstance.LeaveFullScreen();
						break;
					}
				}
				s_stimulator.ContinueSalvos(lineId);
			}
		}

		/// <summary>
		/// Removes the three export artifacts, ignoring errors.
		/// </summary>
		public static void DeleteExport()
		{
			try
			{
				string exportCompleteFileName = Directory.GetCurrentDirectory() + "\\www\\maintenance_log.log";
				if (File.Exists(exportCompleteFileName))
					File.Delete(exportCompleteFileName);
				string exportZipFileName = Directory.GetCurrentDirectory() + "\\www\\export.zip";
				if (File.Exists(exportZipFileName))
					File.Delete(exportZipFileName);
				string exportDataFileName = Directory.GetCurrentDirectory() + "\\www\\export\\export.dat";
				if (File.Exists(exportDataFileName))
					File.Delete(exportDataFileName);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Saves the line's layout, tiles and salvos as one |-separated string under
		/// favorite{line}{n}, with n from 0 to 9.
		/// </summary>
		public static bool StoreFavorite(int lineId, int favoriteNumber)
		{
			if (favoriteNumber < 0 || favoriteNumber > 9)
				return false;

			StringBuilder sb = new StringBuilder();
			uint activeLayoutCode = (uint)Config.GetInt32(string.Format("monitors/monitor{0}/layout", lineId), 2);
			sb.Append("layoutCode|");
			sb.Append(activeLayoutCode);
			// Layout code 2 gives h 2 and 2*2 = 4 tiles. 0x1002 adds big to h, giving 2*3 = 6
			// tiles. 0x1023 has h 3 and vResult 2, which is raised by ((2+1)/2)*1 to 3, giving 3*3
			// + 3 = 12 tiles.
			int h = (int)(activeLayoutCode & 15);
			int hResult = h;
			int vResult = (int)((activeLayoutCode >> 4) & 15); ;
			int v = (int)((activeLayoutCode >> 8) & 15);
			int big = (int)((activeLayoutCode >> 12) & 15);
			if (vResult == 0)
				h += big;
			else
				vResult += ((vResult + 1) / 2) * big;

			int numTiles = hResult * h + vResult;
			// Tile configs are read from 0-based layoutTile keys and written with 1-based numbers.
			// RestoreFavorite subtracts 1 again.
			for (int tileId = 0; tileId < numTiles; tileId++)
			{
				int tileIndex = tileId + 1;
				string tileConfig = Config.GetString(string.Format("monitors/monitor{0}/connection/layoutTile{1}", lineId, tileId), "");
				sb.AppendFormat("|tileInfo|{0}|", tileIndex);
				sb.Append(tileConfig);
			}

			// Only coders 1 up to the tile count that have a salvo are saved, each as
			// salvo|coder|string|salvoCycleTimeS|seconds.
			for (int coderId = 0; coderId < numTiles; coderId++)
			{
				int coder = coderId + 1;
				string salvoConfig = Config.GetString(string.Format("line{0}/coder{1}/salvo", lineId, coder), "");
				if (salvoConfig != "")
				{
					sb.AppendFormat("|salvo|{0}|", coder);
					sb.Append(salvoConfig);
					int salvoCycleTimeS = Config.GetInt32(string.Format("line{0}/coder{1}/salvoCycleTimeS", lineId, coder), 10);
					sb.AppendFormat("|salvoCycleTimeS|{0}", salvoCycleTimeS);
				}
			}


			Config.SetString(string.Format("favorite{0}{1}", lineId, favoriteNumber), sb.ToString(), false);
			return true;
		}

		public static bool RestoreFavorite(int lineId, int favoriteNumber)
		{
			if (favoriteNumber < 0 || favoriteNumber > 9)
				return false;

			string favoriteConfig = Config.GetString(string.Format("favorite{0}{1}", lineId, favoriteNumber), "");
			if (favoriteConfig == "")
				return false;
			// The layout code and the tiles (tileInfo|n|config, n 1-based) come first. The
			// favourite's salvos then replace those of the line.
			string[] salvoTokens = favoriteConfig.Split(new char[] { '|' });
			int salvoConfigIndex = Array.IndexOf(salvoTokens, "salvo");
			// For "layoutCode|2|tileInfo|1|A|salvo|1|001|salvoCycleTimeS|10", the first salvo
			// token is at 5, so t runs from 0 to 3. The layout becomes 2 and layoutTile0 becomes
			// A.
			for (int t = 0; t + 1 < (salvoConfigIndex >= 0 ? salvoConfigIndex : salvoTokens.Length); t++)
			{
				int value;
				if (salvoTokens[t] == "layoutCode" && int.TryParse(salvoTokens[t + 1], out value))
					Config.SetInt32(string.Format("monitors/monitor{0}/layout", lineId), value, false);
				else if (salvoTokens[t] == "tileInfo" && t + 2 < salvoTokens.Length && int.TryParse(salvoTokens[t + 1], out value))
					Config.SetString(string.Format("monitors/monitor{0}/connection/layoutTile{1}", lineId, value - 1), salvoTokens[t + 2], false);
			}
			// Every salvo on the line is cleared first, which also removes it from the Stimulator,
			// so after a restore only the favourite's salvos remain.
			for (int coder = 1; coder <= 64; coder++)
			{
				if (Config.GetString(string.Format("line{0}/coder{1}/salvo", lineId, coder), "") != "")
					ApplySalvo(0, lineId, coder);
			}
			// Parsing starts at the first "salvo" token and expects repeated groups of
			// salvo|coder|config|salvoCycleTimeS|seconds. A group truncated part-way returns
			// false. Groups applied before that point stay applied.
			if (salvoConfigIndex >= 0)
			{
				if(salvoTokens.Length > 1)
				{
					// In the example, the group at index 5 sets line1/coder1/salvo to 001 with 10
					// s and applies it, leaving i at 10, the token count.
					int i = salvoConfigIndex;
					while (i < salvoTokens.Length)
					{
						if (salvoTokens[i] != "salvo")
							break;
						i++;
						if (i >= salvoTokens.Length) return false;
						int coderId;
						if (!int.TryParse(salvoTokens[i], out coderId))
							return false;
						i++;
						if (i >= salvoTokens.Length) return false;
						string salvoConfig = salvoTokens[i];
						i++;
						if (i >= salvoTokens.Length) return false;
						if (salvoTokens[i] != "salvoCycleTimeS")
							break;
						i++;
						if (i >= salvoTokens.Length) return false;
						int salvoCycleTimeS;
						if (!int.TryParse(salvoTokens[i], out salvoCycleTimeS))
							return false;
						i++;
						Config.SetString(string.Format("line{0}/coder{1}/salvo", lineId, coderId), salvoConfig, false);
						Config.SetInt32(string.Format("line{0}/coder{1}/salvoCycleTimeS", lineId, coderId), salvoCycleTimeS, false);
						ApplySalvo(lineId, coderId);
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Reads the running instance's freeze state, so an instance must exist.
		/// </summary>
		public static PauseStates FreezeToggle
		{
			get
			{
				return s_instance.m_freezeState;
			}
		}

        /// <summary>
        /// Values are set by GetOperatingSystem from the system caption.
        /// </summary>
        public enum OperatingSystemType
		{
			Undefined = 0,
			Win8dot1EmbeddedIndustryx64 = 1,
			Win10IoTEnterpriseLTSB2016x64 = 2,
			Win10IoTEnterpriseLTSC2019x64 = 3,
			Other = 999999
		};

		private static bool s_systemSKUAvailable = false;
		private static string s_systemSKU = "";
		/// <summary>
		/// Queried once through WMI Win32_ComputerSystem, keeping the first non-null
		/// SystemSKUNumber. A failed query caches the empty string.
		/// </summary>
		public static string GetSystemSKU()
		{
			if (!s_systemSKUAvailable)
			{
				try
				{
					ObjectQuery os = new ObjectQuery("SELECT * FROM Win32_ComputerSystem");
					ManagementObjectSearcher osSearcher = new ManagementObjectSearcher(os);

					foreach (ManagementObject mo in osSearcher.Get())
					{
						if (mo["SystemSKUNumber"] != null)
						{
							s_systemSKU = mo["SystemSKUNumber"].ToString();
							break;
						}
					}
				}
				catch
				{
				}
				s_systemSKUAvailable = true;
				if (s_systemSKU == "")
					Logger.Log(Logger.LogType.Information, "System SKU number is empty");
				else
					Logger.Log(Logger.LogType.Information, "System SKU number: " + s_systemSKU);
			}
			return s_systemSKU;
		}

		private static bool s_operatingSystemAvailable = false;
		private static OperatingSystemType s_operatingSystem = OperatingSystemType.Undefined;
		/// <summary>
		/// Queried once through WMI, and the first caption decides. LTSC is tested before 2016 LTSB
		/// and Embedded 8.1, and any other caption maps to Other. A failed query leaves Undefined,
		/// which is also cached.
		/// </summary>
		public static OperatingSystemType GetOperatingSystem()
		{
			if (!s_operatingSystemAvailable)
			{
				try
				{
					ObjectQuery os = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");
					ManagementObjectSearcher osSearcher = new ManagementObjectSearcher(os);

					foreach (ManagementObject mo in osSearcher.Get())
					{
						if (mo["Caption"] != null)
						{
							string caption = mo["Caption"].ToString();
							Logger.Log(Logger.LogType.Information, "Operating system: " + caption);

							if (caption.IndexOf("Microsoft Windows 10 Enterprise LTSC") >= 0)
								s_operatingSystem = OperatingSystemType.Win10IoTEnterpriseLTSC2019x64;
							else if (caption.IndexOf("Microsoft Windows 10 Enterprise 2016 LTSB") >= 0)
								s_operatingSystem = OperatingSystemType.Win10IoTEnterpriseLTSB2016x64;
							else if (caption.IndexOf("Embedded 8.1") >= 0)
								s_operatingSystem = OperatingSystemType.Win8dot1EmbeddedIndustryx64;
							else
								s_operatingSystem = OperatingSystemType.Other;
							break;
						}
					}
				}
				catch
				{
				}
				s_operatingSystemAvailable = true;
			}
			return s_operatingSystem;
		}

		public static bool TpmAvailable()
		{
			string systemSKU = GetSystemSKU();

			// Three fixed model strings in the SKU count as having a TPM without any WMI query.
			if (systemSKU.IndexOf("VJD-7513") >= 0 || systemSKU.IndexOf("VJD-8515") >= 0 || systemSKU.IndexOf("VJD-5502") >= 0)
				return true;

			//Check TPM, see https://msdn.microsoft.com/de-de/library/dd886518(v=vs.85).aspx
			try
			{
				// Otherwise the first Win32_Tpm instance is asked IsActivated, and a return of 0
				// counts as available. Any exception gives false. This path is not cached.
				ManagementClass tpmClass = new ManagementClass(@"/root/CIMv2/Security/MicrosoftTpm:Win32_Tpm");
				ManagementObjectCollection tpmCollection = tpmClass.GetInstances();
				ManagementObjectCollection.ManagementObjectEnumerator tpmEnumerator = tpmCollection.GetEnumerator();
				tpmEnumerator.MoveNext();
				ManagementObject tpmObject = (ManagementObject)tpmEnumerator.Current;
				if (tpmObject != null)
				{
					object[] argList = new object[] { false };
					uint ret = (uint)(tpmObject.InvokeMethod("IsActivated", argList));
					if (ret == 0)
						return true;
				}
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// Needs an embedded device, a TPM as reported by TpmAvailable, and one of the two Windows
		/// 10 IoT Enterprise versions.
		/// </summary>
		public static bool SsdEncryptionAvailable()
		{
			if (!IsEmbeddedDevice)
				return false;
			if (TpmAvailable() && (GetOperatingSystem() == OperatingSystemType.Win10IoTEnterpriseLTSB2016x64 || GetOperatingSystem() == OperatingSystemType.Win10IoTEnterpriseLTSC2019x64))
				return true;
			return false;
		}

		private static bool s_ssdEncryptionFlagAvailable = false;
		private static bool s_ssdIsEncrypted = false;
		/// <summary>
		/// Cached after the first call. The drive counts as encrypted when any of C, D or E reports
		/// more than 0 percent, so later changes are seen only after a restart.
		/// </summary>
		public static bool SsdIsEncrypted()
		{
			if (!IsEmbeddedDevice)
				return false;
			if (!s_ssdEncryptionFlagAvailable)
			{
				double percentC = GetEncryptionState("C");
				double percentD = GetEncryptionState("D");
				double percentE = GetEncryptionState("E");

				if (percentC > 0.0 || percentD > 0.0 || percentE > 0.0)
					s_ssdIsEncrypted = true;
				s_ssdEncryptionFlagAvailable = true;
			}
			return s_ssdIsEncrypted;
		}

		private static bool s_ssdWriteProtectionFlagsAvailable = false;
		private static bool s_ssdWriteProtectionAvailable = false;
		private static bool s_ssdIsWriteProtected = false;
		/// <summary>
		/// Both flags are loaded together on first use by GetSsdWriteProtectionFlags. Non-embedded
		/// systems get false.
		/// </summary>
		public static bool SsdWriteProtectionAvailable()
		{
			if (!IsEmbeddedDevice)
				return false;
			if (!s_ssdWriteProtectionFlagsAvailable)
				GetSsdWriteProtectionFlags();
			return s_ssdWriteProtectionAvailable;
		}

		public static bool SsdIsWriteProtected()
		{
			if (!IsEmbeddedDevice)
				return false;
			if (!s_ssdWriteProtectionFlagsAvailable)
				GetSsdWriteProtectionFlags();
			return s_ssdIsWriteProtected;
		}

		/// <summary>
		/// Parses uwfmgr Get-Config once. NUL characters, spaces and tabs are removed, so "Filter
		/// state: ON" becomes filterstate:on. A volume line naming [C:] marks protection as
		/// available. Parsing stops at the next-session section, so only current settings count. If
		/// C: is not listed, protection is set to false. A failed command still marks the flags as
		/// loaded, so they stay false.
		/// </summary>
		private static void GetSsdWriteProtectionFlags()
		{
			if (!IsEmbeddedDevice)
				return;
			string[] stdOutputLines;
			if (ExecuteCommand("uwfmgr.exe", "Get-Config", 0, out stdOutputLines))
			{
				StringBuilder convertedOutput = new StringBuilder();
				foreach(var line in stdOutputLines)
				{
					foreach (var chr in line.ToCharArray())
					{
						if (chr != '\0')
							convertedOutput.Append(chr);
					}
					convertedOutput.Append("\n");
				}
				var convertedLines = convertedOutput.ToString().Replace(" ", "").Replace("\t", "").Replace("\r", "").Split(new char[] { '\n' });
				foreach(var convertedLine in convertedLines)
				{
					if (convertedLine.ToLower().IndexOf("filterstate") >= 0)
					{
						var parts = convertedLine.Split(new char[] { ':' });
						if (parts.Length > 1)
						{
							string filterState = parts[1].ToLower().Trim();
							if (filterState == "on")
								s_ssdIsWriteProtected = true;
						}
					}
					else if (convertedLine.ToLower().IndexOf("volume") >= 0)
					{
						if (convertedLine.IndexOf("[C:]") >= 0)
							s_ssdWriteProtectionAvailable = true;
						//At the moment we are ignoring other volumes. 
					}
					else if (convertedLine.ToLower().IndexOf("nextsessionsettings") >= 0)
					{
						//At the moment we are ignoring next session settings. 
						break;
					}
				}
				if(s_ssdWriteProtectionAvailable)
				{
					if (s_ssdIsWriteProtected)
						Logger.Log(Logger.LogType.Information, "SSD write protection is turned on");
					else
						Logger.Log(Logger.LogType.Warning, "SSD write protection is available but turned off");
				}
				else
				{
					s_ssdIsWriteProtected = false;
					Logger.Log(Logger.LogType.Information, "SSD write protection is not available");
				}
			}
			s_ssdWriteProtectionFlagsAvailable = true;
		}

		/// <summary>
		/// Acts only on a change: it enables the filter when the mode is nonzero and the filter is
		/// off, and disables it when the mode is 0 and the filter is on. A reboot in 2 s is
		/// requested even when uwfmgr failed. Config and Logger are closed only when the shutdown
		/// command succeeded.
		/// </summary>
		public static void SetSsdWriteProtectionMode(uint ssdWriteProtectionMode)
		{
			if (!IsEmbeddedDevice)
				return;
			if (SsdWriteProtectionAvailable())
			{
				if (ssdWriteProtectionMode != 0 && !SsdIsWriteProtected())
				{
					Logger.Log(Logger.LogType.Information, "Turning on SSD write protection");
					//omit volume settings, avoid special case for Win IoT 2016 in which write filter would not be activated due to C:\ForceOverlayCleanup.txt
					if (!ExecuteCommand("uwfmgr.exe", "Filter Enable", 0))
						Logger.Log(Logger.LogType.Error, "Failed to turn on SSD write protection, continuing with reboot nonetheless");
					Logger.Log(Logger.LogType.Information, "Rebooting device to apply new settings");
					if (!ExecuteCommand("shutdown", string.Format("/r /d p:0:0 /t 2"), 0))
						Logger.Log(Logger.LogType.Error, "Failed to initiate reboot");
					else
					{
						Config.Close();
						Logger.Close();
					}
				}
				else if (ssdWriteProtectionMode == 0 && SsdIsWriteProtected())
				{
					Logger.Log(Logger.LogType.Information, "Turning off SSD write protection");
					//omit volume settings, avoid special case for Win IoT 2016 in which write filter would not be deactivated due to C:\ForceOverlayCleanup.txt!!!
					if (!ExecuteCommand("uwfmgr.exe", "Filter Disable", 0))
						Logger.Log(Logger.LogType.Error, "Failed to turn off SSD write protection, continuing with reboot nonetheless");
					Logger.Log(Logger.LogType.Information, "Rebooting device to apply new settings");
					if (!ExecuteCommand("shutdown", string.Format("/r /d p:0:0 /t 2"), 0))
						Logger.Log(Logger.LogType.Error, "Failed to initiate reboot");
					else
					{
						Config.Close();
						Logger.Close();
					}
				}
			}
		}

		/// <summary>
		/// Drives encryption toward ssdEncryptionMode and returns only when done. Mode 0 decrypts D
		/// and E first, and C once both read 0. Otherwise C is encrypted first, and D and E once C
		/// reads 100. Each round shows a progress message box.
		/// </summary>
		private static void CheckSsdEncryption()
		{
			if (!IsEmbeddedDevice)
				return;
			if (!SsdEncryptionAvailable())
				return;
			uint ssdEncryptionMode = Config.GetUInt32("ssdEncryptionMode", 0);
			while (true)
			{ 
				double percentC = GetEncryptionState("C");
				double percentD = GetEncryptionState("D");
				double percentE = GetEncryptionState("E");
				if (ssdEncryptionMode == 0)
				{
					//change state of partitions D and E if encryption is going to be switched off
					if (percentD == 100.0)
					{
						DecryptPartition("D");
						// Local values are moved off 0 and 100 after a conversion starts, so this
						// round does not return early and the message shows the conversion as
						// begun.
						percentD = 99.9;
					}
					if (percentE == 100.0)
					{
						DecryptPartition("E");
						percentE = 99.9;
					}
					if (percentD == 0.0 && percentE == 0)
					{
						if (percentC == 100.0)
						{
							DecryptPartition("C");
							percentC = 99.9;
						}
						if (percentC == 0.0)
							return;
					}
				}
				else
				{
					if (percentC == 0.0)
					{
						EncryptWindowsPartition();
						percentC = 0.1;
					}
					else if (percentC == 100.0)
					{
						if (percentD == 0.0)
						{
							EncryptDataPartition("D");
							percentD = 0.1;
						}
						if (percentE == 0.0)
						{
							EncryptDataPartition("E");
							percentE = 0.1;
						}
						if (percentD == 100.0 && percentE == 100)
							return;
					}
				}
				// Progress is weighted C 40, D 20, E 40. C at 100, D at 50 and E at 0 give 40 + 10
				// + 0 = 50.
				double percentTotal = percentC * 0.4 + percentD * 0.2 + percentE * 0.4;
				string message = string.Format("This operation will take several minutes.\nPlease do not turn off the device.\nSSD encryption state: {0:F1}%", percentTotal);
				MyMessageBox.Show(message, "Notification", MessageBoxButtons.OK, null, 15);
			}
		}

		/// <summary>
		/// Maps manage-bde -status output to a percentage. Fully Encrypted gives 100 and Fully
		/// Decrypted gives 0. A conversion in progress gives the Percentage Encrypted value clamped
		/// to 0.1 to 99.9, so 0 and 100 mean only finished states; 0.0% during conversion gives
		/// 0.1. A failed command or an unknown status gives 0.
		/// </summary>
		private static double GetEncryptionState(string driveLetter)
		{
			if (!IsEmbeddedDevice)
				return 0.0;
			string[] stdOutputLines;
			const double initialEncryptionPercentage = 0.1;
			const double finalEncryptionPercentage = 99.9;
			if (!ExecuteCommand("manage-bde", string.Format("-status {0}:", driveLetter), 0, out stdOutputLines))
			{
				Logger.Log(Logger.LogType.Error, "Failed get encryption state for " + driveLetter);
				return 0.0;
			}
			else
			{
				bool inProgress = false;
				foreach(string stdOutputLine in stdOutputLines)
				{
					if (stdOutputLine.IndexOf("Conversion Status:") >= 0)
					{
						string[] parts = stdOutputLine.Split(new char[]{':'});
						if (parts.Length > 0)
						{
							string partVal = parts[1].Trim();
							if (partVal == "Fully Encrypted")
								return 100;
							else if (partVal == "Fully Decrypted")
								return 0;
							else if (partVal == "Encryption in Progress" || partVal == "Decryption in Progress")
							{
								inProgress = true;
								break;
							}
						}
					}
				}
				if(inProgress)
				{
					foreach (string stdOutputLine in stdOutputLines)
					{
						if (stdOutputLine.IndexOf("Percentage Encrypted:") >= 0)
						{
							string[] parts = stdOutputLine.Split(new char[] { ':' });
							if (parts.Length > 0)
							{
								string valString = parts[1].Replace("%", "").Trim();
								double encryptionVal;
								if (double.TryParse(valString, out encryptionVal))
								{
									if (encryptionVal < initialEncryptionPercentage)
										encryptionVal = initialEncryptionPercentage;
									else if (encryptionVal > finalEncryptionPercentage)
										encryptionVal = finalEncryptionPercentage;
									return encryptionVal;
								}
							}
						}
					}
				}
			}
			return 0.0;
		}

		/// <summary>
		/// The mode is persisted before converting, because CheckSsdEncryption reads
		/// ssdEncryptionMode to finish the work. Enabling starts only C and reboots. Disabling
		/// starts decryption of E and D; CheckSsdEncryption decrypts C once D and E both read 0. A
		/// failed conversion step returns without a reboot.
		/// </summary>
		public static void SetSsdEncryptionMode(uint ssdEncryptionMode)
		{
			if (!IsEmbeddedDevice)
				return;
			if (SsdEncryptionAvailable())
			{
				if (ssdEncryptionMode != 0 && !SsdIsEncrypted())
				{
					Config.SetUInt32("ssdEncryptionMode", ssdEncryptionMode, true);
					Config.Close();//Avoid stopping of eshell process
					if (!EncryptWindowsPartition())
						return;
					Logger.Log(Logger.LogType.Information, "Rebooting device to apply new settings");
					if (!ExecuteCommand("shutdown", string.Format("/r /d p:0:0 /t 2"), 0))
						Logger.Log(Logger.LogType.Error, "Failed to initiate reboot");
					else
					{
						Config.Close();
						Logger.Close();
					}
				}
				else if (ssdEncryptionMode == 0 && SsdIsEncrypted())
				{
					Config.SetUInt32("ssdEncryptionMode", ssdEncryptionMode, true);
					Config.Close();
					if (!DecryptPartition("E"))
						return;
					if (!DecryptPartition("D"))
						return;
					Logger.Log(Logger.LogType.Information, "Rebooting device to apply new settings");
					if (!ExecuteCommand("shutdown", string.Format("/r /d p:0:0 /t 2"), 0))
						Logger.Log(Logger.LogType.Error, "Failed to initiate reboot");
					else
					{
						Config.Close();
						Logger.Close();
					}
				}
			}
		}

		public static bool EncryptWindowsPartition()
		{
			if (!IsEmbeddedDevice)
				return false;
			Logger.Log(Logger.LogType.Information, "Turning on SSD encryption for C");
			if (!ExecuteCommand("manage-bde", "-on C:", 0))
			{
				Logger.Log(Logger.LogType.Error, "Failed to turn on SSD encryption for C");
				return false;
			}
			return true;
		}

		/// <summary>
		/// Adds a recovery password protector when enabling, then turns on auto-unlock so the data
		/// volume opens without user input. Both steps must succeed.
		/// </summary>
		public static bool EncryptDataPartition(string driveLetter)
		{
			if (!IsEmbeddedDevice)
				return false;
			Logger.Log(Logger.LogType.Information, "Turning on SSD encryption for " + driveLetter);
			if (!ExecuteCommand("manage-bde", string.Format("-on {0}: -recoverypassword", driveLetter), 0))
			{
				Logger.Log(Logger.LogType.Error, "Failed to turn on SSD encryption for " + driveLetter);
				return false;
			}
			if (!ExecuteCommand("manage-bde", string.Format("-autounlock -enable {0}:", driveLetter), 0))
			{
				Logger.Log(Logger.LogType.Error, "Failed to turn on autounlock of SSD encryption for " + driveLetter);
				return false;
			}
			return true;
		}

		public static bool DecryptPartition(string driveLetter)
		{
			if (!IsEmbeddedDevice)
				return false;
			Logger.Log(Logger.LogType.Information, "Turning off SSD encryption for " + driveLetter);
			string[] stdOutputLines;
			if (!ExecuteCommand("manage-bde", string.Format("-off {0}:", driveLetter), 0, out stdOutputLines))
			{
				Logger.Log(Logger.LogType.Error, "Failed to turn off SSD encryption for " + driveLetter);
				return false;
			}
			return true;
		}

		/// <summary>
		/// True only on embedded devices running one of the two Windows 10 IoT Enterprise versions.
		/// </summary>
		public static bool UsbLockdownAvailable()
		{
			if (!IsEmbeddedDevice)
				return false;
			if (GetOperatingSystem() == OperatingSystemType.Win10IoTEnterpriseLTSB2016x64 || GetOperatingSystem() == OperatingSystemType.Win10IoTEnterpriseLTSC2019x64)
				return true;
			return false;
		}

		/// <summary>
		/// Does nothing on write-protected systems or when the DeviceInstall Restrictions policy
		/// key does not exist. Mode 0 allows removable devices and rescans. Any other mode denies
		/// them and removes every USB device node. The machine then reboots in 2 s. All exceptions
		/// are swallowed.
		/// </summary>
		public static void SetUsbMode(uint usbMode)
		{
			if (!IsEmbeddedDevice)
				return;
			if (SsdIsWriteProtected())
				return;

			try
			{
				string registryKey = @"SOFTWARE\Policies\Microsoft\Windows\DeviceInstall\Restrictions";
				RegistryKey restrictionsKey = Registry.LocalMachine.OpenSubKey(registryKey, true);
				if (restrictionsKey != null)
				{
					if (usbMode == 0)
					{
						Logger.Log(Logger.LogType.Information, "Allowing installation of USB drivers");
						restrictionsKey.SetValue("DenyRemovableDevices", (uint)0, RegistryValueKind.DWord);
						Logger.Log(Logger.LogType.Information, "Rescanning devices, this enables USB");
						if (!ExecuteCommand("devcon", "rescan", 0))
							Logger.Log(Logger.LogType.Error, "Failed to enable USB");
					}
					else
					{
						Logger.Log(Logger.LogType.Information, "Denying installation of USB drivers");
						restrictionsKey.SetValue("DenyRemovableDevices", (uint)1, RegistryValueKind.DWord);
						Logger.Log(Logger.LogType.Information, "Removing all USB devices, this disables USB support");
						if (!ExecuteCommand("devcon", "/r remove @usb\\*", 0))
							Logger.Log(Logger.LogType.Error, "Failed to disable USB");
					}
					restrictionsKey.Close();
					Logger.Log(Logger.LogType.Information, "Rebooting device to apply new settings");
					if (!ExecuteCommand("shutdown", string.Format("/r /d p:0:0 /t 2"), 0))
						Logger.Log(Logger.LogType.Error, "Failed to initiate reboot");
					else
					{
						Config.Close();
						Logger.Close();
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Der Haupteinstiegspunkt für die Anwendung.
		/// </summary>
		[STAThread]
		static int Main(string[] args)
		{
			// Creates the context with the raw arguments and runs its message loop. An exception
			// escaping Run is logged, and ExitCode is returned.
			Application.EnableVisualStyles();
			Application.DoEvents();
			MainStartup mainStartup = new MainStartup(args);
			try
			{

				Application.Run(mainStartup);
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogType.Error, "Terminated with exception {0}", ex);
			}
			Logger.Log(Logger.LogType.Information, "Bye.");
			return mainStartup.ExitCode;
		}
	}
}
