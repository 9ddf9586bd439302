/*
 * Lists the Windows display adapters and their modes through user32, then changes one named
 * display to a new orientation, to an automatically chosen best resolution, or to 1920x1080 at 60
 * Hz. Each public setter first calls EnumDevices, which rebuilds m_devices from EnumDisplayDevices
 * and fills each Device's Modes from EnumDisplaySettings. The setter then looks for the device
 * whose DeviceName equals the name it was given. It reads full DEVMODE records on demand through
 * GetDeviceMode, where mode index -1 asks for the current settings. Changes are applied with
 * ChangeDisplaySettingsEx and the registry-update flag, and every step is logged.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Britetec.VidosLite.Viewer;
using Britetec.Util;

namespace Britetec
{
	public class VideoResolutionChanger
	{
		/// <summary>
		/// Passed as dwflags so that ChangeDisplaySettingsEx applies the mode at once and also
		/// stores it in the registry.
		/// </summary>
		private const Int32 CDS_UPDATERegistry = 0x00000001;

		/// <summary>
		/// Mirrors the display form of the Win32 DEVMODEA record. The API reads fields by offset,
		/// so their order and sizes must stay as they are. dmSize is computed from this layout with
		/// Marshal.SizeOf.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		private struct DEVMODE
		{
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
			public short dmSpecVersion;
			public short dmDriverVersion;
			public short dmSize;
			public short dmDriverExtra;
			public Int32 dmFields;
			public int dmPositionX;
			public int dmPositionY;
			public Int32 dmDisplayOrientation;
			public Int32 dmDisplayFixedOutput;
			public short dmColor;
			public short dmDuplex;
			public short dmYResolution;
			public short dmTTOption;
			public short dmCollate;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
			public short dmLogPixels;
			public short dmBitsPerPel;
			public Int32 dmPelsWidth;
			public Int32 dmPelsHeight;
			public Int32 dmDisplayFlags;
			public Int32 dmDisplayFrequency;
			public Int32 dmICMMethod;
			public Int32 dmICMIntent;
			public Int32 dmMediaType;
			public Int32 dmDitherType;
			public Int32 dmReserved1;
			public Int32 dmReserved2;
			public Int32 dmPanningWidth;
			public Int32 dmPanningHeight;
		}

		/// <summary>
		/// Bits in dmFields that say which DEVMODE members carry valid values; SetBest tests and
		/// sets DM_DISPLAYFIXEDOUTPUT.
		/// </summary>
		public enum DEVMODEFlags : int
		{
			DM_POSITION = 0x00000020,
			DM_BITSPERPEL = 0x00040000,
			DM_PELSWIDTH = 0x00080000,
			DM_PELSHEIGHT = 0x00100000,
			DM_DISPLAYFIXEDOUTPUT = 0x20000000,
			DM_DISPLAYFREQUENCY = 0x00400000
		}

		/// <summary>
		/// Returns one of the DisplayChangeResultCode values, which are cast back to that enum for
		/// logging.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Ansi)]
		static extern Int32 ChangeDisplaySettingsEx(
				string lpszDeviceName,
				ref DEVMODE lpDevMode,
				IntPtr hwnd,
				UInt32 dwflags,
				IntPtr lParam);

		/// <summary>
		/// With a null lpDevice, iDevNum walks the adapters; a call returns false once the index
		/// runs past the last one.
		/// </summary>
		[DllImport("User32.dll", CharSet = CharSet.Ansi)]
		static extern bool EnumDisplayDevices(
				string lpDevice,
				UInt32 iDevNum,
				ref DISPLAY_DEVICE lpDisplayDevice,
				UInt32 dwFlags);

		/// <summary>
		/// modeNum counts up from 0 through the supported modes, and -1 returns the current
		/// settings.
		/// </summary>
		[DllImport("User32.dll", CharSet = CharSet.Ansi)]
		static extern bool EnumDisplaySettings(
				string devName,
				int modeNum,
				ref DEVMODE devMode);

		/// <summary>
		/// Returns a zeroed DEVMODE with both fixed strings set to 32 NUL characters and dmSize set
		/// to the marshaled size. EnumDisplaySettings needs dmSize filled in before it will fill
		/// the record.
		/// </summary>
		private static DEVMODE CreateDeviceMode()
		{
			DEVMODE dm = new DEVMODE();
			dm.dmDeviceName = new String(new char[32]);
			dm.dmFormName = new String(new char[32]);
			dm.dmSize = (short)Marshal.SizeOf(dm);
			return dm;
		}

		/// <summary>
		/// Sequential Ansi copy of the Win32 DISPLAY_DEVICE record; cb must hold its marshaled size
		/// before each EnumDisplayDevices call.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		struct DISPLAY_DEVICE
		{
			public int cb;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
			public int StateFlags;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;

			/// <summary>
			/// cb is zeroed first because every field of a struct must be assigned before
			/// Marshal.SizeOf(this) may use this. The strings are padded with spaces to their
			/// marshaled lengths, and flags only seeds StateFlags.
			/// </summary>
			public DISPLAY_DEVICE(int flags)
			{
				cb = 0;
				StateFlags = flags;
				DeviceName = new string((char)32, 32);
				DeviceString = new string((char)32, 128);
				DeviceID = new string((char)32, 128);
				DeviceKey = new string((char)32, 128);
				cb = Marshal.SizeOf(this);
			}
		}

		/// <summary>
		/// Divides both sides by the largest common divisor, found as the last i from 2 up to the
		/// smaller side that divides both. For example, 1920x1080 ends at i = 120 and yields 16x9.
		/// If either side is below 2, the loop never runs and the inputs come back unchanged, so
		/// 0x0 stays 0x0.
		/// </summary>
		public static void GetAspect(int width, int height, out int aspectX, out int aspectY)
		{
			aspectX = width;
			aspectY = height;
			int min = (width <= height) ? width : height;
			for (int i = 2; i <= min; i++)
			{
				if ((width % i == 0) && (height % i == 0))
				{
					aspectX = width / i;
					aspectY = height / i;
				}
			}
		}

		/// <summary>
		/// Returns true when the matching device is already in the target orientation or the change
		/// succeeds. Returns false when the change fails or when no device with this name and more
		/// than one mode exists.
		/// </summary>
		public bool SetOrientation(DisplayOrientationMode targetDisplayOrientation, string deviceName)
		{
			bool success = false;

			EnumDevices();

			DISPLAY_DEVICE d = new DISPLAY_DEVICE(0);
			d.cb = Marshal.SizeOf(d);
			EnumDisplayDevices(deviceName, 0, ref d, 0);

			foreach (Device device in m_devices.Values)
			{
				if (device.Modes.Count > 1)
				{
					if (deviceName == device.DisplayDevice.DeviceName)
					{
						DEVMODE bestMode = GetDeviceMode(device.ID, -1);
						// Device orientation codes are shifted up by one to map onto
						// DisplayOrientationMode. Any result outside Landscape..PortraitRotated is
						// clamped to the nearer end.
						DisplayOrientationMode currentDisplayOrientation = (DisplayOrientationMode)(bestMode.dmDisplayOrientation + 1);
						if (currentDisplayOrientation < DisplayOrientationMode.Landscape) currentDisplayOrientation = DisplayOrientationMode.Landscape;
						else if (currentDisplayOrientation > DisplayOrientationMode.PortraitRotated) currentDisplayOrientation = DisplayOrientationMode.PortraitRotated;

						if (targetDisplayOrientation == currentDisplayOrientation)
						{
							Logger.Log(Logger.LogType.Info, "Display orientation of {0} is already {1}, no action required", deviceName, targetDisplayOrientation.ToString());
							success = true;
						}
						else
						{
							Logger.Log(Logger.LogType.Info, "Current display mode: {0}", DeviceModeToString(bestMode));

							DEVMODE newMode = bestMode;
							// Reverses the shift used above, turning the enum value back into a
							// device orientation code.
							newMode.dmDisplayOrientation = (int)targetDisplayOrientation - 1;

							bool widthHeightSwapped = false;
							// Even codes (0 and 2) are landscape-shaped and odd codes (1 and 3)
							// are portrait-shaped. A change of parity is a quarter turn, so width
							// and height trade places: 1920x1080 at code 0 becomes a request for
							// 1080x1920 at code 1.
							if ((bestMode.dmDisplayOrientation % 2) == 0)
							{
								if ((newMode.dmDisplayOrientation % 2) == 1)
								{
									// landscape -> portrait: swap width and height
									widthHeightSwapped = true;
									newMode.dmPelsWidth = bestMode.dmPelsHeight;
									newMode.dmPelsHeight = bestMode.dmPelsWidth;
								}
							}
							else
							{
								if ((newMode.dmDisplayOrientation % 2) == 0)
								{
									// portrait -> landscape: swap width and height
									widthHeightSwapped = true;
									newMode.dmPelsWidth = bestMode.dmPelsHeight;
									newMode.dmPelsHeight = bestMode.dmPelsWidth;
								}
							}

							int result = ChangeDisplaySettingsEx(device.DisplayDevice.DeviceName, ref newMode, IntPtr.Zero, VideoResolutionChanger.CDS_UPDATERegistry, IntPtr.Zero);
							success = (result == (int)DisplayChangeResultCode.DISP_CHANGE_SUCCESSFUL);
							Logger.Log(success ? Logger.LogType.Info : Logger.LogType.Error, "Changing display orientation of {0} from {1} to {2}{3}, result {4}", deviceName, currentDisplayOrientation.ToString(), targetDisplayOrientation.ToString(), widthHeightSwapped ? " with swapped width and height" : "", ((DisplayChangeResultCode)result).ToString());

							// A retry only happens when the first attempt swapped dimensions and
							// the driver rejected the mode; any other failure is only logged.
							if (widthHeightSwapped && result == (int)DisplayChangeResultCode.DISP_CHANGE_BADMODE)
							{
								// swapping width and height does not always work...
								newMode.dmPelsWidth = bestMode.dmPelsWidth;
								newMode.dmPelsHeight = bestMode.dmPelsHeight;

								result = ChangeDisplaySettingsEx(device.DisplayDevice.DeviceName, ref newMode, IntPtr.Zero, VideoResolutionChanger.CDS_UPDATERegistry, IntPtr.Zero);
								success = (result == (int)DisplayChangeResultCode.DISP_CHANGE_SUCCESSFUL);
								Logger.Log(success ? Logger.LogType.Info : Logger.LogType.Error, "Trying again without swapped width and height, changing display orientation of {0} from {1} to {2}, result {3}", deviceName, currentDisplayOrientation.ToString(), targetDisplayOrientation.ToString(), ((DisplayChangeResultCode)result).ToString());
							}

							if (success)
							{
								Logger.Log(Logger.LogType.Info, "New display mode: {0}", DeviceModeToString(newMode));
							}
						}
						// Stops at the first device whose name matches, whether or not the change
						// worked.
						break;
					}
				}
			}

			return success;
		}

		/// <summary>
		/// Picks the highest 32-bit resolution as native and sets supports4k when either side
		/// reaches 3840. It then searches the matching device's modes for the requested kind and
		/// falls back to broader kinds until something is found. It applies the result, asking for
		/// stretching when that result is smaller than native. Returns false when native is
		/// unknown, no candidate is found, the chosen mode reads back empty, or no device matches.
		/// Note that this pass accepts a device with a single mode, unlike the later one.
		/// </summary>
		public bool SetBest(AutomaticVideoResolutionMode automaticVideoResolutionMode, string deviceName, int limitToSuppress4k60ForMultiMonitor, out bool supports4k)
		{
			supports4k = false;

			bool success = false;

			EnumDevices();

			DISPLAY_DEVICE d = new DISPLAY_DEVICE(0);
			d.cb = System.Runtime.InteropServices.Marshal.SizeOf(d);
			EnumDisplayDevices(deviceName, 0, ref d, 0);

			int nativeX = 0;
			int nativeY = 0;
			foreach (Device device in m_devices.Values)
			{
				if (device.Modes.Count > 0)
				{
					if (deviceName == device.DisplayDevice.DeviceName)
					{
						// Native becomes the 32-bit mode with the largest width, and among modes
						// of that width the one with the largest height. A mode narrower than the
						// current width is ignored even if it is taller.
						foreach (Mode mode in device.Modes.Values)
						{
							if (mode.ColorQuality == 32)
							{
								if (nativeX < mode.X)
								{
									nativeX = mode.X;
									nativeY = mode.Y;
								}
								else if (nativeX == mode.X)
								{
									if (nativeY < mode.Y)
										nativeY = mode.Y;
								}
							}
						}
					}
				}
			}
			if (nativeX >= 3840 || nativeY >= 3840)
				supports4k = true;

			int aspectX;
			int aspectY;

			GetAspect(nativeX, nativeY, out aspectX, out aspectY);

			// Both native sides are zero when no matching device has a 32-bit mode. In that case
			// nothing is changed and the method returns false.
			if (nativeX > 0 && nativeY > 0)
			{
				Logger.Log(Logger.LogType.Info, "Native resolution is {0}x{1}", nativeX, nativeY);

				int nScreens = Display.GetScreenCount();

				foreach (Device dev in m_devices.Values)
				{
					if (dev.Modes.Count > 1)
					{
						if (deviceName == dev.DisplayDevice.DeviceName)
						{
							Logger.Log(Logger.LogType.Info, "Display device name {0}, device string {1}, device flags 0x{2:X}, device ID {3}, device key {4}", deviceName, dev.DisplayDevice.DeviceString, dev.DisplayDevice.StateFlags, dev.DisplayDevice.DeviceID, dev.DisplayDevice.DeviceKey);

							Mode bestModeAt1080p = null;
							Mode bestModeAtNative = null;
							int bestModeAt1080pQuality = 0;
							int bestModeAtNativeQuality = 0;
							Mode bestMode = null;
							AutomaticVideoResolutionMode currentAutomaticVideoResolutionMode = AutomaticVideoResolutionMode.Undefined;
							// While this stays true, the 4k filter below applies only when the
							// screen count is above a positive limit. It turns false on every
							// fallback pass.
							bool ignore4kForMultiMonitor = true;

							// Each pass scans all modes for the current kind. The fallback switch
							// below ends the loop at Off, so at most three passes run, as in the
							// chain 1080p50 to 50 Hz to 60 Hz to Off.
							while (true)
							{
								foreach (Mode mode in dev.Modes.Values)
								{
									DEVMODE modeDevMode = GetDeviceMode(dev.ID, mode.ID);
									Logger.Log(Logger.LogType.Info, "{0} device mode {1}", deviceName, DeviceModeToString(modeDevMode));

									// For example, with a limit of 2 and three screens, a
									// landscape 3840x2160 mode at 60 Hz is skipped while the same
									// size at 30 Hz is kept. The long side checked is the width
									// for landscape modes and the height for portrait ones.
									if ((limitToSuppress4k60ForMultiMonitor > 0 && nScreens > limitToSuppress4k60ForMultiMonitor) || !ignore4kForMultiMonitor)
									{
										if (mode.Frequency >= 50)
										{
											if (mode.IsLandscape)
											{
												if (mode.X >= 3840)
												{
													// ignore 4k resolutions if hosted on multi-display adapter to prevent garbled display
													continue;
												}
											}
											else
											{
												if (mode.Y >= 3840)
												{
													// ignore 4k resolutions if hosted on multi-display adapter to prevent garbled display
													continue;
												}
											}
										}
									}

									// A candidate fits the requested kind; a native match is a
									// candidate that fills the native panel exactly or by a whole
									// fraction.
									bool modeCandidateFound = false;
									bool modeMatchesNative = false;

									if (mode.ColorQuality == 32)
									{
										switch (automaticVideoResolutionMode)
										{
											case AutomaticVideoResolutionMode.BestAt60Hz:
												if (mode.Frequency == 60)
												{
													modeCandidateFound = true;
													if (mode.X == nativeX && mode.Y == nativeY)
														modeMatchesNative = true;
												}
												break;
											case AutomaticVideoResolutionMode.BestAt50Hz:
												if (mode.Frequency == 50)
												{
													modeCandidateFound = true;
													if (mode.X == nativeX && mode.Y == nativeY)
														modeMatchesNative = true;
												}
												break;
											case AutomaticVideoResolutionMode.BestAt30Hz:
												if (mode.Frequency == 30)
												{
													modeCandidateFound = true;
													if (mode.X == nativeX && mode.Y == nativeY)
														modeMatchesNative = true;
												}
												break;
											case AutomaticVideoResolutionMode.BestAt1080p60:
												if (mode.Frequency == 60)
												{
													if (mode.IsLandscape)
													{
														// A landscape 1080p candidate has width 1920 with
														// height of at least 1080, or height 1080 with width
														// of at least 1920. The portrait branch below swaps
														// the axes.
														if (mode.X == 1920 && mode.Y >= 1080 || mode.Y == 1080 && mode.X >= 1920)
														{
															modeCandidateFound = true;
															// The other axis must equal the native size or half
															// of it. For example, with native 3840x2160 the mode
															// 1920x1080 matches because 2160 / 2 = 1080.
															if (mode.X == 1920 && (mode.Y == nativeY || mode.Y == nativeY / 2) || mode.Y == 1080 && (mode.X == nativeX || mode.X == nativeX / 2))
																modeMatchesNative = true;
														}
													}
													else
													{
														if (mode.Y == 1920 && mode.X >= 1080 || mode.X == 1080 && mode.Y >= 1920)
														{
															modeCandidateFound = true;
															if (mode.Y == 1920 && (mode.X == nativeX || mode.X == nativeX / 2) || mode.X == 1080 && (mode.Y == nativeY || mode.Y == nativeY / 2))
																modeMatchesNative = true;
														}
													}
												}
												break;
											case AutomaticVideoResolutionMode.BestAt1080p50:
												if (mode.Frequency == 50)
												{
													if (mode.IsLandscape)
													{
														if (mode.X == 1920 && mode.Y >= 1080 || mode.Y == 1080 && mode.X >= 1920)
														{
															modeCandidateFound = true;
															if (mode.X == 1920 && (mode.Y == nativeY || mode.Y == nativeY / 2) || mode.Y == 1080 && (mode.X == nativeX || mode.X == nativeX / 2))
																modeMatchesNative = true;
														}
													}
													else
													{
														if (mode.Y == 1920 && mode.X >= 1080 || mode.X == 1080 && mode.Y >= 1920)
														{
															modeCandidateFound = true;
															if (mode.Y == 1920 && (mode.X == nativeX || mode.X == nativeX / 2) || mode.X == 1080 && (mode.Y == nativeY || mode.Y == nativeY / 2))
																modeMatchesNative = true;
														}
													}
												}
												break;
											case AutomaticVideoResolutionMode.BestAt720p60:
												if (mode.Frequency == 60)
												{
													if (mode.IsLandscape)
													{
														if (mode.X == 1280 && mode.Y >= 720 || mode.Y == 720 && mode.X >= 1280)
														{
															modeCandidateFound = true;
															// 720p also accepts a third of the native size: with
															// native 3840x2160, the mode 1280x720 matches
															// through 3840 / 3 = 1280 and 2160 / 3 = 720.
															if (mode.X == 1280 && (mode.Y == nativeY || mode.Y == nativeY / 2 || mode.Y == nativeY / 3) || mode.Y == 720 && (mode.X == nativeX || mode.X == nativeX / 2 || mode.X == nativeX / 3))
																modeMatchesNative = true;
														}
													}
													else
													{
														if (mode.Y == 1280 && mode.X >= 720 || mode.X == 720 && mode.Y >= 1280)
														{
															modeCandidateFound = true;
															if (mode.Y == 1280 && (mode.X == nativeX || mode.X == nativeX / 2 || mode.X == nativeX / 3) || mode.X == 720 && (mode.Y == nativeY || mode.Y == nativeY / 2 || mode.Y == nativeY / 3))
																modeMatchesNative = true;
														}
													}
												}
												break;
											case AutomaticVideoResolutionMode.BestAt720p50:
												if (mode.Frequency == 50)
												{
													if (mode.IsLandscape)
													{
														if (mode.X == 1280 && mode.Y >= 720 || mode.Y == 720 && mode.X >= 1280)
														{
															modeCandidateFound = true;
															if (mode.X == 1280 && (mode.Y == nativeY || mode.Y == nativeY / 2 || mode.Y == nativeY / 3) || mode.Y == 720 && (mode.X == nativeX || mode.X == nativeX / 2 || mode.X == nativeX / 3))
																modeMatchesNative = true;
														}
													}
													else
													{
														if (mode.Y == 1280 && mode.X >= 720 || mode.X == 720 && mode.Y >= 1280)
														{
															modeCandidateFound = true;
															if (mode.Y == 1280 && (mode.X == nativeX || mode.X == nativeX / 2 || mode.X == nativeX / 3) || mode.X == 720 && (mode.Y == nativeY || mode.Y == nativeY / 2 || mode.Y == nativeY / 3))
																modeMatchesNative = true;
														}
													}
												}
												break;
											case AutomaticVideoResolutionMode.BestNative60Hz:
												if (mode.Frequency == 60)
												{
													if (mode.X > 0 && mode.Y > 0)
													{
														// Accepts any mode whose sides divide the native
														// sides evenly. With native 3840x2160 that admits
														// 1920x1080 and 1280x720, but not 2560x1440.
														if ((nativeX % mode.X == 0) && (nativeY % mode.Y == 0))
														{
															modeCandidateFound = true;
															if (mode.X == nativeX && mode.Y == nativeY)
																modeMatchesNative = true;
														}
													}
												}
												break;
											case AutomaticVideoResolutionMode.BestNative50Hz:
												if (mode.Frequency == 50)
												{
													if (mode.X > 0 && mode.Y > 0)
													{
														if ((nativeX % mode.X == 0) && (nativeY % mode.Y == 0))
														{
															modeCandidateFound = true;
															if (mode.X == nativeX && mode.Y == nativeY)
																modeMatchesNative = true;
														}
													}
												}
												break;
										}
									}

									if (modeCandidateFound)
									{
										if (modeMatchesNative)
										{
											DEVMODE devMode = GetDeviceMode(dev.ID, mode.ID);
											// A native match smaller than native counts only if
											// its record has the fixed-output flag set with value
											// 1, which is DMDFO_STRETCH. A full-size match counts
											// only if its fixed-output value is 0.
											if (mode.X < nativeX || mode.Y < nativeY)
											{
												if ((devMode.dmFields & (int)DEVMODEFlags.DM_DISPLAYFIXEDOUTPUT) == 0)
													modeMatchesNative = false;
												else if (devMode.dmDisplayFixedOutput != 1)
													modeMatchesNative = false;
											}
											else
											{
												if (devMode.dmDisplayFixedOutput != 0)
													modeMatchesNative = false;
											}
										}
										// Later native matches overwrite earlier ones, so the last
										// one in enumeration order wins.
										if (modeMatchesNative)
											bestMode = mode;
										else
										{
											if (mode.X > 0 && mode.Y > 0)
											{
												// Area dominates and frequency mostly breaks ties:
												// 2560x1440 at 60 Hz scores 3686460 and 1920x1080 at
												// 60 Hz scores 2073660. Because the test is strict,
												// the earlier mode keeps an equal score.
												int modeQuality = mode.X * mode.Y + mode.Frequency;
												int modeAspectX;
												int modeAspectY;
												GetAspect(mode.X, mode.Y, out modeAspectX, out modeAspectY);
												// Modes that share the native aspect and divide
												// native evenly go to one pool, and all others go to
												// the second. For example, with native 3840x2160,
												// 1920x1080 (16x9) lands in the first pool and
												// 1920x1200 (8x5) in the second.
												if (modeAspectX == aspectX && modeAspectY == aspectY && (nativeX % mode.X) == 0 && (nativeY % mode.Y) == 0)
												{
													if (modeQuality > bestModeAtNativeQuality)
													{
														bestModeAtNative = mode;
														bestModeAtNativeQuality = modeQuality;
													}
												}
												else
												{
													if (modeQuality > bestModeAt1080pQuality)
													{
														bestModeAt1080p = mode;
														bestModeAt1080pQuality = modeQuality;
													}
												}
											}
										}
									}
								}

								// Any hit from any of the three pools ends the search; fallback
								// only runs when the pass found nothing.
								if (bestMode != null || bestModeAtNative != null || bestModeAt1080p != null)
									break;

								switch (automaticVideoResolutionMode)
								{
									case AutomaticVideoResolutionMode.BestAt60Hz: // all other Hz are usually found as well as 60, but prefer 60 if even that's not available
										currentAutomaticVideoResolutionMode = AutomaticVideoResolutionMode.Off;
										break;
									case AutomaticVideoResolutionMode.BestAt50Hz: // 50 Hz option does not find 60 Hz
										currentAutomaticVideoResolutionMode = AutomaticVideoResolutionMode.BestAt60Hz;
										break;
									case AutomaticVideoResolutionMode.BestAt30Hz: // 30 Hz option does not find 60 Hz
										currentAutomaticVideoResolutionMode = AutomaticVideoResolutionMode.BestAt60Hz;
										break;
									case AutomaticVideoResolutionMode.BestAt1080p60: // 1080p60 option does not find 60 Hz
										currentAutomaticVideoResolutionMode = AutomaticVideoResolutionMode.BestAt60Hz;
										break;
									case AutomaticVideoResolutionMode.BestAt1080p50: // 1080p50 option does not find 60 Hz and also not 1080p
										currentAutomaticVideoResolutionMode = AutomaticVideoResolutionMode.BestAt50Hz;
										break;
									case AutomaticVideoResolutionMode.BestAt720p60: // 720p60 option does not find 60 Hz
										currentAutomaticVideoResolutionMode = AutomaticVideoResolutionMode.BestAt60Hz;
										break;
									case AutomaticVideoResolutionMode.BestAt720p50: // 720p50 option does not find 60 Hz and also not 720p
										currentAutomaticVideoResolutionMode = AutomaticVideoResolutionMode.BestAt50Hz;
										break;
									case AutomaticVideoResolutionMode.BestNative60Hz: // native resolutions other that 60 Hz option does not find 60 Hz
										currentAutomaticVideoResolutionMode = AutomaticVideoResolutionMode.BestAt60Hz;
										break;
									case AutomaticVideoResolutionMode.BestNative50Hz: // native 50 Hz option does not find 60 Hz
										currentAutomaticVideoResolutionMode = AutomaticVideoResolutionMode.BestAt50Hz;
										break;
									default: // no other options are hit recursively...
										currentAutomaticVideoResolutionMode = AutomaticVideoResolutionMode.Off;
										break;
								}
								if (currentAutomaticVideoResolutionMode == AutomaticVideoResolutionMode.Off)
									break;

								Logger.Log(Logger.LogType.Warning, "No suitable resolution found for mode {0} for display {1}, falling back to mode {2}", automaticVideoResolutionMode.ToString(), deviceName, currentAutomaticVideoResolutionMode.ToString());

								// From here on the fallback kind replaces the caller's kind, so
								// later log lines show the mode that was actually searched.
								automaticVideoResolutionMode = currentAutomaticVideoResolutionMode;
								ignore4kForMultiMonitor = false;
							}

							// Preference order is an exact native match, then the best mode in the
							// native-aspect pool, then the best in the other pool.
							if (bestMode == null)
								bestMode = bestModeAtNative;
							if (bestMode == null)
								bestMode = bestModeAt1080p;

							DEVMODE preferredDevMode = GetDeviceMode(dev.ID, -1);

							if (bestMode != null)
							{
								DEVMODE bestDevMode = GetDeviceMode(dev.ID, bestMode.ID);
								Logger.Log(Logger.LogType.Info, "Current display mode: {0}", DeviceModeToString(preferredDevMode));
								Logger.Log(Logger.LogType.Info, "Best display mode: {0}", DeviceModeToString(bestDevMode));

								// A zero width, height or bit depth means the chosen mode's record
								// came back empty, so it is not applied.
								if (bestDevMode.dmBitsPerPel != 0 && bestDevMode.dmPelsWidth != 0 && bestDevMode.dmPelsHeight != 0)
								{
									// if frequency is set with ChangeDisplaySettingsEx to a value that Windows does not really support,
									// the display card may get confused and garble the display for a while
									if ((bestDevMode.dmPelsWidth != preferredDevMode.dmPelsWidth) ||
										(bestDevMode.dmPelsHeight != preferredDevMode.dmPelsHeight) ||
										(bestDevMode.dmBitsPerPel != preferredDevMode.dmBitsPerPel) ||
										(bestDevMode.dmDisplayFrequency != preferredDevMode.dmDisplayFrequency))
									{
										int result = 0;
										// Saved so the unstretched retry below can restore the
										// driver's own field mask after DM_DISPLAYFIXEDOUTPUT was
										// added.
										int flagsBackup = bestDevMode.dmFields;
										// Only a mode exactly at native size is applied unchanged;
										// every smaller mode is first requested with stretching.
										if (bestMode.X == nativeX && bestMode.Y == nativeY)
										{
											result = ChangeDisplaySettingsEx(dev.DisplayDevice.DeviceName, ref bestDevMode, IntPtr.Zero, VideoResolutionChanger.CDS_UPDATERegistry, IntPtr.Zero);
											Logger.Log(result == (int)DisplayChangeResultCode.DISP_CHANGE_SUCCESSFUL ? Logger.LogType.Info : Logger.LogType.Error, "Changing resolution to {0}, result {1} (mode {2})", DeviceModeToString(bestDevMode), ((DisplayChangeResultCode)result).ToString(), automaticVideoResolutionMode.ToString());
										}
										else
										{
											bestDevMode.dmFields |= (int)DEVMODEFlags.DM_DISPLAYFIXEDOUTPUT;
											bestDevMode.dmDisplayFixedOutput = 1;
											result = ChangeDisplaySettingsEx(dev.DisplayDevice.DeviceName, ref bestDevMode, IntPtr.Zero, VideoResolutionChanger.CDS_UPDATERegistry, IntPtr.Zero);
											Logger.Log(result == (int)DisplayChangeResultCode.DISP_CHANGE_SUCCESSFUL ? Logger.LogType.Info : Logger.LogType.Error, "Changing resolution to {0}, result {1} (mode {2}), with stretching", DeviceModeToString(bestDevMode), ((DisplayChangeResultCode)result).ToString(), automaticVideoResolutionMode.ToString());
											if (result != (int)DisplayChangeResultCode.DISP_CHANGE_SUCCESSFUL)
											{
												// try without DM_DISPLAYFIXEDOUTPUT
												bestDevMode.dmFields = flagsBackup;
												bestDevMode.dmDisplayFixedOutput = 0;
												result = ChangeDisplaySettingsEx(dev.DisplayDevice.DeviceName, ref bestDevMode, IntPtr.Zero, VideoResolutionChanger.CDS_UPDATERegistry, IntPtr.Zero);
												Logger.Log(result == (int)DisplayChangeResultCode.DISP_CHANGE_SUCCESSFUL ? Logger.LogType.Info : Logger.LogType.Error, "Changing resolution to {0}, result {1} (mode {2}), without stretch flag", DeviceModeToString(bestDevMode), ((DisplayChangeResultCode)result).ToString(), automaticVideoResolutionMode.ToString());
											}
										}
										// Success is set once a change has been requested,
										// whatever the result codes; the outcome appears only in
										// the log lines above.
										success = true;
									}
									else
									{
										Logger.Log(Logger.LogType.Info, "Best setting already active (mode {0}), keeping current resolution {1}", automaticVideoResolutionMode.ToString(), DeviceModeToString(preferredDevMode));
										success = true;
									}
								}
								else
									Logger.Log(Logger.LogType.Error, "Best matching resolution (mode {0}) cannot be used, keeping current resolution {1}", automaticVideoResolutionMode.ToString(), DeviceModeToString(preferredDevMode));
							}
							else
								Logger.Log(Logger.LogType.Info, "Failed to find a suitable resolution (mode {0}), keeping current resolution {1}", automaticVideoResolutionMode.ToString(), DeviceModeToString(preferredDevMode));

							// Reads the current settings back so the log shows what the device is
							// actually using now.
							if (success)
							{
								DEVMODE newDevMode = GetDeviceMode(dev.ID, -1);
								Logger.Log(Logger.LogType.Info, "Display mode: {0}", DeviceModeToString(newDevMode));
							}

							break;
						}
					}
				}
			}

			return success;
		}

		/// <summary>
		/// Looks for a landscape 32-bit mode of exactly 1920x1080 at 60 Hz on the named device and
		/// applies it unless the current width, height, bits and frequency already match. As in
		/// SetBest, success means a change was requested or was not needed, not that
		/// ChangeDisplaySettingsEx succeeded.
		/// </summary>
		public bool Set1080p60(string deviceName)
		{
			bool success = false;

			EnumDevices();

			DISPLAY_DEVICE d = new DISPLAY_DEVICE(0);
			d.cb = Marshal.SizeOf(d);
			EnumDisplayDevices(deviceName, 0, ref d, 0);

			foreach (Device device in m_devices.Values)
			{
				if (device.Modes.Count > 1)
				{
					if (deviceName == device.DisplayDevice.DeviceName)
					{
						Logger.Log(Logger.LogType.Info, "Display device name {0}, device string {1}, device flags 0x{2:X}, device ID {3}, device key {4}", deviceName, device.DisplayDevice.DeviceString, device.DisplayDevice.StateFlags, device.DisplayDevice.DeviceID, device.DisplayDevice.DeviceKey);

						// The scan does not stop at the first match. Each further matching mode is
						// compared against current settings read afresh, so one equal to the mode
						// just applied only logs that it is already active.
						foreach (Mode mode in device.Modes.Values)
						{
							DEVMODE modeDevMode = GetDeviceMode(device.ID, mode.ID);
							Logger.Log(Logger.LogType.Info, "{0} device mode {1}", deviceName, DeviceModeToString(modeDevMode));

							if (mode.IsLandscape)
							{
								if (mode.X == 1920)
								{
									if (mode.Y == 1080)
									{
										if (mode.ColorQuality == 32)
										{
											if (mode.Frequency == 60)
											{
												DEVMODE preferredDevMode = GetDeviceMode(device.ID, -1);
												Logger.Log(Logger.LogType.Info, "Current display mode: {0}", DeviceModeToString(preferredDevMode));
												Logger.Log(Logger.LogType.Info, "1080p60 display mode: {0}", DeviceModeToString(modeDevMode));

												if (modeDevMode.dmBitsPerPel != 0 && modeDevMode.dmPelsWidth != 0 && modeDevMode.dmPelsHeight != 0)
												{
													// if frequency is set with ChangeDisplaySettingsEx to a value that Windows does not really support,
													// the display card may get confused and garble the display for a while
													if ((modeDevMode.dmPelsWidth != preferredDevMode.dmPelsWidth) ||
														(modeDevMode.dmPelsHeight != preferredDevMode.dmPelsHeight) ||
														(modeDevMode.dmBitsPerPel != preferredDevMode.dmBitsPerPel) ||
														(modeDevMode.dmDisplayFrequency != preferredDevMode.dmDisplayFrequency))
													{
														int result = ChangeDisplaySettingsEx(device.DisplayDevice.DeviceName, ref modeDevMode, IntPtr.Zero, VideoResolutionChanger.CDS_UPDATERegistry, IntPtr.Zero);
														Logger.Log(result == (int)DisplayChangeResultCode.DISP_CHANGE_SUCCESSFUL ? Logger.LogType.Info : Logger.LogType.Error, "Changing resolution to {0}, result {1}", DeviceModeToString(modeDevMode), ((DisplayChangeResultCode)result).ToString());
														success = true;
													}
													else
													{
														Logger.Log(Logger.LogType.Info, "1080p60 setting already active, keeping current resolution {0}", DeviceModeToString(preferredDevMode));
														success = true;
													}
												}
												else
													Logger.Log(Logger.LogType.Error, "1080p60 resolution cannot be used, keeping current resolution {0}", DeviceModeToString(preferredDevMode));
											}
										}
									}
								}
							}
						}

						// The break ends the device loop only on success; otherwise the search
						// continues with any later device of the same name.
						if (success)
						{
							DEVMODE newDevMode = GetDeviceMode(device.ID, -1);
							Logger.Log(Logger.LogType.Info, "Display mode: {0}", DeviceModeToString(newDevMode));
							break;
						}
						else
						{
							Logger.Log(Logger.LogType.Info, "Failed to find a suitable resolution to achieve 1080p60, keeping current resolution");
						}
					}
				}
			}

			return success;
		}

		/// <summary>
		/// Formats a record for the log; the orientation uses the same plus-one mapping to
		/// DisplayOrientationMode as SetOrientation.
		/// </summary>
		private string DeviceModeToString(DEVMODE deviceMode)
		{
			return deviceMode.dmPelsWidth.ToString() + " x " + deviceMode.dmPelsHeight.ToString() + ", " + deviceMode.dmBitsPerPel.ToString() + " bits, " + deviceMode.dmDisplayFrequency.ToString() + " Hz, fixed output value " + deviceMode.dmDisplayFixedOutput.ToString() + ", flags " + deviceMode.dmFields.ToString() + ", orientation " + ((DisplayOrientationMode)(deviceMode.dmDisplayOrientation + 1)).ToString();
		}

		/// <summary>
		/// ID is the index EnumDisplayDevices returned this adapter under, and GetDeviceName uses
		/// it to look the name up again. Modes is keyed by EnumDisplaySettings mode index.
		/// </summary>
		class Device
		{
			public readonly int ID;
			public DISPLAY_DEVICE DisplayDevice;
			public bool Primary;
			public readonly Dictionary<int, Mode> Modes = new Dictionary<int, Mode>();
			public string Name = "";

			public Device(int id, string name)
			{
				ID = id;
				Name = name;
			}
		}

		/// <summary>
		/// ID is the mode index for EnumDisplaySettings. IsLandscape is true for orientation codes
		/// 0 and 2, so X is the long side only when it is set.
		/// </summary>
		class Mode
		{
			public readonly int ColorQuality;
			public readonly int Frequency;
			public readonly int ID;
			public readonly int X;
			public readonly int Y;
			public readonly bool IsLandscape;

			public Mode(int id, int x, int y, int colorQuality, int frequency, bool isLandscape)
			{
				ID = id;
				X = x;
				Y = y;
				ColorQuality = colorQuality;
				Frequency = frequency;
				IsLandscape = isLandscape;
			}
		}

		/// <summary>
		/// Keyed by adapter index; cleared and refilled by EnumDevices at the start of every setter
		/// call.
		/// </summary>
		private Dictionary<int, Device> m_devices = new Dictionary<int, Device>();

		/// <summary>
		/// Queries adapter indices from 0 until the call fails, adding each adapter with its modes.
		/// Adapters without modes are kept, and the setters skip them through their Modes.Count
		/// checks. The struct is built once, so cb stays valid across calls, and each Device stores
		/// its own copy of the value.
		/// </summary>
		private void EnumDevices()
		{
			m_devices.Clear();
			DISPLAY_DEVICE dd = new DISPLAY_DEVICE(0);
			UInt32 devNum = 0;
			bool result;
			do
			{
				result = EnumDisplayDevices(null, devNum, ref dd, 0);
				if (result)
				{
					string name = dd.DeviceString.Trim();
					if ((dd.StateFlags & 0x00000004) != 0)
						name += " - main";

					Device device = new Device((int)devNum, dd.DeviceID);
					// Primary is taken from the same StateFlags bit that the local name tests.
					device.Primary = ((dd.StateFlags & 0x00000004) != 0);
					device.DisplayDevice = dd;
					m_devices.Add((int)devNum, device);

					EnumModes(device);
				}
				devNum++;
			} while (result);
		}

		/// <summary>
		/// Static lookup that needs no enumeration; with both outputs empty it returns false when
		/// EnumDisplayDevices fails for this name at index 0.
		/// </summary>
		public static bool GetDisplayDeviceInfo(string deviceName, out string deviceKey, out string deviceID)
		{
			deviceKey = "";
			deviceID = "";
			DISPLAY_DEVICE dd = new DISPLAY_DEVICE(0);
			if (!EnumDisplayDevices(deviceName, 0, ref dd, 0))
				return false;
			deviceKey = dd.DeviceKey;
			deviceID = dd.DeviceID;
			return true;
		}

		/// <summary>
		/// Fills Modes from index 0 until EnumDisplaySettings fails, so a device whose first query
		/// fails ends up with no modes. Width, height, bit depth and frequency are copied straight
		/// from the driver's record.
		/// </summary>
		private void EnumModes(Device device)
		{
			device.Modes.Clear();
			string dev = GetDeviceName(device.ID);
			DEVMODE devMode = CreateDeviceMode();
			int modeNum = 0;
			bool result = true;
			do
			{
				result = EnumDisplaySettings(dev, modeNum, ref devMode);
				if (result)
				{
					Mode mode = new Mode(modeNum, devMode.dmPelsWidth, devMode.dmPelsHeight, devMode.dmBitsPerPel, devMode.dmDisplayFrequency, (devMode.dmDisplayOrientation == 0 || devMode.dmDisplayOrientation == 2));
					device.Modes.Add(modeNum, mode);
				}
				modeNum++;
			} while (result);
			if (device.Modes.Count > 0)
				GetDeviceMode(device.ID, -1);
		}

		/// <summary>
		/// Looks the name up again by index on each call; a failed lookup yields the text #error#
		/// instead of a name.
		/// </summary>
		private string GetDeviceName(int deviceIndex)
		{
			DISPLAY_DEVICE dd = new DISPLAY_DEVICE(0);
			return EnumDisplayDevices(null, (UInt32)deviceIndex, ref dd, 0) ? dd.DeviceName.Trim() : "#error#";
		}

		/// <summary>
		/// The result of EnumDisplaySettings is not checked. Callers that apply a mode test its
		/// width, height and bits for zero first.
		/// </summary>
		private DEVMODE GetDeviceMode(int deviceIndex, int modeIndex)
		{
			DEVMODE dm = CreateDeviceMode();
			string deviceName = GetDeviceName(deviceIndex);
			EnumDisplaySettings(deviceName, modeIndex, ref dm);
			return dm;
		}

		/// <summary>
		/// Result codes of ChangeDisplaySettingsEx. A code not listed here shows as its number when
		/// logged through ToString.
		/// </summary>
		private enum DisplayChangeResultCode : int
		{
			DISP_CHANGE_SUCCESSFUL = 0,
			DISP_CHANGE_RESTART = 1,
			DISP_CHANGE_FAILED = -1,
			DISP_CHANGE_BADMODE = -2,
			DISP_CHANGE_NOTUPDATED = -3,
			DISP_CHANGE_BADFLAGS = -4,
			DISP_CHANGE_BADPARAM = -5,
			DISP_CHANGE_BADDUALVIEW = -6
		}
	}
}
