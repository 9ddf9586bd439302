/*
 * Finds the native resolution of a named display and switches it to the best mode a chosen
 * AutomaticVideoResolutionMode allows, through the Win32 display functions in user32.dll. SetBest
 * first calls EnumDevices, which rebuilds m_devices by walking adapter indices, while EnumModes
 * records every mode index EnumDisplaySettings reports for each adapter; later steps fetch full
 * DEVMODE structures again by those indices through GetDeviceMode. Modes are sorted into exact,
 * aspect-matching and best-scoring candidates, with fallback to broader modes when none qualify.
 * The chosen mode is applied with ChangeDisplaySettingsEx only when it differs from the current
 * one.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Media;
using Logger = Britetec.Util.Logger;

namespace Britetec
{
  /// <summary>
  /// Provides resolution information and allows to change it.
  /// </summary>
  public class VideoResolutionChanger
  {
    #region Properties

    #endregion
    #region Construction

    /// <summary>
    /// Initializes a new instance of the <see cref="VideoResolutionChanger"/> class.
    /// </summary>
    public VideoResolutionChanger()
    {
      
    }

    #endregion
    #region Methods

    /// <summary>
    /// Passed to ChangeDisplaySettingsEx so the new mode is stored in the registry as well as
    /// applied at once.
    /// </summary>
    private const int CDS_UPDATEREGISTRY = 0x00000001;

    /// <summary>
    /// Returns one of the DisplayChangeResultCode values; DEVMODE goes by ref so the native side
    /// reads the caller's structure.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int ChangeDisplaySettingsEx(string lpszDeviceName, ref DEVMODE lpDevMode, IntPtr hwnd, uint dwflags, IntPtr lParam);

    /// <summary>
    /// With a null device name this walks adapters by index and returns false once the index passes
    /// the last one, which ends the loops in EnumDevices.
    /// </summary>
    [DllImport("User32.dll")]
    private static extern Boolean EnumDisplayDevices(string lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

    /// <summary>
    /// modeNum counts up from 0 through the supported modes and returns false past the end; -1 asks
    /// for the settings currently in use.
    /// </summary>
    [DllImport("User32.dll")]
    private static extern Boolean EnumDisplaySettings(string devName, int modeNum, ref DEVMODE devMode);

    /// <summary>
    /// Mirrors the native DISPLAY_DEVICE layout; the SizeConst values fix each character buffer to
    /// its native length, so they must not change.
    /// </summary>
    private struct DISPLAY_DEVICE
    {
      public int cb;

      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
      public string DeviceName;

      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
      public string DeviceString;

      public int StateFlags;

      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
      public string DeviceID;

      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
      public string DeviceKey;

      /// <summary>
      /// Every field must be assigned before Marshal.SizeOf(this) may use this, so cb is zeroed
      /// first and then overwritten with the marshaled size the API expects in cb; the strings are
      /// padded with spaces to their buffer lengths.
      /// </summary>
      public DISPLAY_DEVICE(int flags)
      {
        cb = 0;
        StateFlags = flags;
        this.DeviceName = new String((char)32, 32);
        this.DeviceString = new String((char)32, 128);
        this.DeviceID = new String((char)32, 128);
        this.DeviceKey = new String((char)32, 128);
        cb = Marshal.SizeOf(this);
      }
    }

    /// <summary>
    /// Field order and sizes follow the native display DEVMODE, which sequential marshaling depends
    /// on; dmPositionX through dmDisplayFixedOutput sit where the native structure has a union with
    /// printer fields.
    /// </summary>
    private struct DEVMODE
    {
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
      public string dmDeviceName;

      public short dmSpecVersion;
      public short dmDriverVersion;
      public short dmSize;
      public short dmDriverExtra;
      public Int32 dmFields;
      public Int32 dmPositionX;
      public Int32 dmPositionY;
      public Int32 dmDisplayOrientation;
      public Int32 dmDisplayFixedOutput;
      public short dmColor;
      public short dmDuplex;
      public short dmYResolution;
      public short dmTTOption;
      public short dmCollate;

      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
      public string dmFormName;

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
    /// dmSize must hold the marshaled size so EnumDisplaySettings knows which structure it writes;
    /// every other field starts at zero, which SetBest treats as unfilled.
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
    /// Used only to compare ChangeDisplaySettingsEx's return against success and to log the result
    /// by name.
    /// </summary>
    private enum DisplayChangeResultCode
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

    /// <summary>
    /// Bits of DEVMODE.dmFields that mark which members carry valid data; only
    /// DM_DISPLAYFIXEDOUTPUT is tested and set here.
    /// </summary>
    public enum DEVMODEFlags
    {
      DM_BITSPERPEL = 0x00040000,
      DM_PELSWIDTH = 0x00080000,
      DM_PELSHEIGHT = 0x00100000,
      DM_POSITION = 0x00000020,
      DM_DISPLAYFREQUENCY = 0x00400000,
      DM_DISPLAYFIXEDOUTPUT = 0x20000000
    }

    /// <summary>
    /// One adapter found by EnumDevices; ID is its EnumDisplayDevices index, which GetDeviceName
    /// and GetDeviceMode use to query it again.
    /// </summary>
    private class Device
    {
      public readonly int ID;
      public DISPLAY_DEVICE DisplayDevice;
      public bool Primary;
      /// <summary>
      /// Keyed by the EnumDisplaySettings mode index, so a Mode's ID can fetch its full DEVMODE
      /// later.
      /// </summary>
      public readonly Dictionary<int, Mode> Modes = new Dictionary<int, Mode>();
      public String Name = "";

      public Device(int id, string name)
      {
        ID = id;
        Name = name;
      }

    }

    /// <summary>
    /// Summary of one enumerated mode: X and Y are pixel width and height, ColorQuality the bits
    /// per pixel, and IsLandscape is true when the orientation is 0.
    /// </summary>
    private class Mode
    {
      public readonly int ColorQuality;
      public readonly int Frequency;
      public readonly int ID;
      public readonly int X, Y;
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
    /// Reduces width:height by their greatest common divisor: the loop tries every i up to the
    /// smaller side and keeps the last one dividing both, which is the largest. 1920x1080 uses 120
    /// and gives 16:9; 1280x1024 uses 256 and gives 5:4. If either side is 0 or 1 the loop never
    /// runs and the inputs come back unchanged.
    /// </summary>
    public static void GetAspect(int width, int height, out int aspectX, out int aspectY)
    {
      aspectX = width;
      aspectY = height;
      int cutoff = width < height ? width : height;

      for (int i = 2; i <= cutoff; i++)
      {
        if (width % i == 0 && height % i == 0)
        {
          aspectX = width / i;
          aspectY = height / i;
        }
      }
    }

    /// <summary>
    /// Finds and applies the best matching resolution for the specified device.
    /// </summary>
    public bool SetBest(AutomaticVideoResolutionMode automaticVideoResolutionMode, string deviceName, bool suppress4k60ForDualMonitor)
    {
      // Stays false when no native size or no candidate is found; otherwise set once a mode change
      // is issued or the chosen mode is already active.
      bool success = false;

      // Rebuilds m_devices and their mode lists, so each call works from a fresh enumeration.
      EnumDevices();

      DISPLAY_DEVICE d = new DISPLAY_DEVICE(0);
      d.cb = Marshal.SizeOf(d);
      EnumDisplayDevices(deviceName, 0, ref d, 0);

      // Native size is the largest width among 32-bit modes, with ties broken by the largest
      // height: modes 1920x1080, 2560x1440 and 2560x1600 give 2560x1600.
      int nativeX = 0, nativeY = 0;

      foreach (Device device in m_devices.Values)
      {
        if (device.Modes.Count > 0 && deviceName == device.DisplayDevice.DeviceName)
        {
          foreach (Mode mode in device.Modes.Values)
          {
            if (mode.ColorQuality == 32)
            {
              if (nativeX < mode.X)
              {
                nativeX = mode.X;
                nativeY = mode.Y;
              }
              else if (nativeX == mode.X && nativeY < mode.Y)
              {
                nativeY = mode.Y;
              }
            }
          }
        }
      }

      // The native aspect ratio is what the aspect-matching bucket compares against; with no
      // 32-bit modes both stay 0.
      int aspectX, aspectY;
      GetAspect(nativeX, nativeY, out aspectX, out aspectY);

      // Without any 32-bit mode for this device nothing is changed and false is returned.
      if (nativeX > 0 && nativeY > 0)
      {
        Logger.Log(Logger.LogType.Info, "Native resolution is {0}x{1}", nativeX, nativeY);

        int screens = Screen.AllScreens.Length;

        foreach (Device d2 in m_devices.Values)
        {
          // Only the first device whose DeviceName equals deviceName and that has more than one
          // mode is handled; the break at the end of this block stops the scan.
          if (d2.Modes.Count > 1 && deviceName == d2.DisplayDevice.DeviceName)
          {
            // Three buckets: exactMatching for a mode that fits the native panel, aspectMatching
            // for the top-scoring mode with the native aspect ratio that divides native evenly,
            // and bestMatching for the top-scoring remaining mode.
            Mode bestMatching = null;

            Mode aspectMatching = null;
            int aspectMatchingValue = 0;
            int bestMatchingValue = 0;
            Mode exactMatching = null;
            AutomaticVideoResolutionMode nextMode = AutomaticVideoResolutionMode.Undefined;
            bool checkWidthAndHeightMatch = true;

            // Each pass scans all modes under the current automaticVideoResolutionMode; the loop
            // ends when any bucket is filled or when the fallback chain reaches Off.
            while (true)
            {
              foreach (Mode mode in d2.Modes.Values)
              {
                // Fetched only to log every mode considered.
                DEVMODE dm = GetDeviceMode(d2.ID, mode.ID);
                Logger.Log(Logger.LogType.Info, "{0} device mode {1}", deviceName, DeviceModeToString(dm));

                // On the dual-screen path or any fallback pass, modes at 50 Hz or above whose long
                // side is at least 3840 are skipped: 3840x2160 at 60 Hz is dropped, while
                // 3840x2160 at 30 Hz stays.
                if ((suppress4k60ForDualMonitor == true && screens > 1) || checkWidthAndHeightMatch == false)  // under dual screens or when falling back
                {
                  if (mode.Frequency >= 50)  // to 50/60hz only
                  {
                    if (mode.IsLandscape && mode.X >= 3840)  // disallow 3840x2160+ resolutions)
                    {
                      continue;
                    }
                    else if (!mode.IsLandscape && mode.Y >= 3840)  // disallow 3840x2160+ resolutions)
                    {
                      continue;
                    }
                  }
                }

                bool matchResolution = false;
                bool matchWidthAndHeight = false;

                // Only 32-bit modes can match; matchResolution marks a candidate and
                // matchWidthAndHeight marks one that fits the native size.
                if (mode.ColorQuality == 32)
                {
                  switch (automaticVideoResolutionMode)
                  {
                    case AutomaticVideoResolutionMode.BestAt60Hz:
                      if (mode.Frequency == 60)
                      {
                        matchResolution = true;
                        if (mode.X == nativeX && mode.Y == nativeY)
                        {
                          matchWidthAndHeight = true;
                        }
                      }
                      break;

                    case AutomaticVideoResolutionMode.BestAt50Hz:
                      if (mode.Frequency == 50)
                      {
                        matchResolution = true;
                        if (mode.X == nativeX && mode.Y == nativeY)
                        {
                          matchWidthAndHeight = true;
                        }
                      }
                      break;

                    case AutomaticVideoResolutionMode.BestAt30Hz:
                      if (mode.Frequency == 30)
                      {
                        matchResolution = true;
                        if (mode.X == nativeX && mode.Y == nativeY)
                        {
                          matchWidthAndHeight = true;
                        }
                      }
                      break;

                    // A landscape mode qualifies with width 1920 and height at least 1080, or
                    // height 1080 and width at least 1920, and it fits native when its other side
                    // equals native or half of it: on a 3840x2160 panel 1920x1080 fits since
                    // 3840/2 is 1920. Portrait modes swap the sides.
                    case AutomaticVideoResolutionMode.BestAt1080p60:
                      if (mode.Frequency == 60)
                      {
                        if (mode.IsLandscape)
                        {
                          if ((mode.X == 1920 && mode.Y >= 1080) || (mode.Y == 1080 && mode.X >= 1920))
                          {
                            matchResolution = true;
                            if ((mode.X == 1920 && (mode.Y == nativeY || mode.Y == nativeY / 2)) || (mode.Y == 1080 && (mode.X == nativeX || mode.X == nativeX / 2)))
                            {
                              matchWidthAndHeight = true;
                            }
                          }
                        }
                        else
                        {
                          if ((mode.Y == 1920 && mode.X >= 1080) || (mode.X == 1080 && mode.Y >= 1920))
                          {
                            matchResolution = true;
                            if ((mode.Y == 1920 && (mode.X == nativeX || mode.X == nativeX / 2)) || (mode.X == 1080 && (mode.Y == nativeY || mode.Y == nativeY / 2)))
                            {
                              matchWidthAndHeight = true;
                            }
                          }
                        }
                      }
                      break;

                    case AutomaticVideoResolutionMode.BestAt1080p50:
                      if (mode.Frequency == 50)
                      {
                        if (mode.IsLandscape)
                        {
                          if ((mode.X == 1920 && mode.Y >= 1080) || (mode.Y == 1080 && mode.X >= 1920))
                          {
                            matchResolution = true;
                            if ((mode.X == 1920 && (mode.Y == nativeY || mode.Y == nativeY / 2)) || (mode.Y == 1080 && (mode.X == nativeX || mode.X == nativeX / 2)))
                            {
                              matchWidthAndHeight = true;
                            }
                          }
                        }
                        else
                        {
                          if ((mode.Y == 1920 && mode.X >= 1080) || (mode.X == 1080 && mode.Y >= 1920))
                          {
                            matchResolution = true;
                            if ((mode.Y == 1920 && (mode.X == nativeX || mode.X == nativeX / 2)) || (mode.X == 1080 && (mode.Y == nativeY || mode.Y == nativeY / 2)))
                            {
                              matchWidthAndHeight = true;
                            }
                          }
                        }
                      }
                      break;

                    // Like the 1080p cases but a third of native also fits: on a 3840x2160 panel
                    // 1280x720 fits since 3840/3 is 1280, and on 2560x1440 it fits as half.
                    case AutomaticVideoResolutionMode.BestAt720p60:
                      if (mode.Frequency == 60)
                      {
                        if (mode.IsLandscape)
                        {
                          if ((mode.X == 1280 && mode.Y >= 720) || (mode.Y == 720 && mode.X >= 1280))
                          {
                            matchResolution = true;
                            if ((mode.X == 1280 && (mode.Y == nativeY || mode.Y == nativeY / 2 || mode.Y == nativeY / 3)) || (mode.Y == 720 && (mode.X == nativeX || mode.X == nativeX / 2 || mode.X == nativeX / 3)))
                            {
                              matchWidthAndHeight = true;
                            }
                          }
                        }
                        else
                        {
                          if ((mode.Y == 1280 && mode.X >= 720) || (mode.X == 720 && mode.Y >= 1280))
                          {
                            matchResolution = true;
                            if ((mode.Y == 1280 && (mode.X == nativeX || mode.X == nativeX / 2 || mode.X == nativeX / 3)) || (mode.X == 720 && (mode.Y == nativeY || mode.Y == nativeY / 2 || mode.Y == nativeY / 3)))
                            {
                              matchWidthAndHeight = true;
                            }
                          }
                        }
                      }
                      break;

                    case AutomaticVideoResolutionMode.BestAt720p50:
                      if (mode.Frequency == 50)
                      {
                        if (mode.IsLandscape)
                        {
                          if ((mode.X == 1280 && mode.Y >= 720) || (mode.Y == 720 && mode.X >= 1280))
                          {
                            matchResolution = true;
                            if ((mode.X == 1280 && (mode.Y == nativeY || mode.Y == nativeY / 2 || mode.Y == nativeY / 3)) || (mode.Y == 720 && (mode.X == nativeX || mode.X == nativeX / 2 || mode.X == nativeX / 3)))
                            {
                              matchWidthAndHeight = true;
                            }
                          }
                        }
                        else
                        {
                          if ((mode.Y == 1280 && mode.X >= 720) || (mode.X == 720 && mode.Y >= 1280))
                          {
                            matchResolution = true;
                            if ((mode.Y == 1280 && (mode.X == nativeX || mode.X == nativeX / 2 || mode.X == nativeX / 3)) || (mode.X == 720 && (mode.Y == nativeY || mode.Y == nativeY / 2 || mode.Y == nativeY / 3)))
                            {
                              matchWidthAndHeight = true;
                            }
                          }
                        }
                      }
                      break;

                    // Any mode that divides the native size evenly qualifies, such as 1920x1080 on
                    // a 3840x2160 panel, but only the native size itself fits exactly; the X and Y
                    // checks keep the modulo from dividing by zero.
                    case AutomaticVideoResolutionMode.BestNative60Hz:
                      if (mode.Frequency == 60 && mode.X > 0 && mode.Y > 0 && nativeX % mode.X == 0 && nativeY % mode.Y == 0)
                      {
                        matchResolution = true;
                        if (mode.X == nativeX && mode.Y == nativeY)
                        {
                          matchWidthAndHeight = true;
                        }
                      }
                      break;

                    case AutomaticVideoResolutionMode.BestNative50Hz:
                      if (mode.Frequency == 50 && mode.X > 0 && mode.Y > 0 && nativeX % mode.X == 0 && nativeY % mode.Y == 0)
                      {
                        matchResolution = true;
                        if (mode.X == nativeX && mode.Y == nativeY)
                        {
                          matchWidthAndHeight = true;
                        }
                      }
                      break;
                  }
                }

                if (matchResolution == true)
                {
                  // A fitting mode stays exact only if the driver reports matching scaling: below
                  // native it must list DM_DISPLAYFIXEDOUTPUT with value 1, and at native the
                  // fixed output value must be 0. Otherwise it drops to the scored buckets.
                  if (matchWidthAndHeight == true)
                  {
                    DEVMODE fixedOutputDm = GetDeviceMode(d2.ID, mode.ID);
                    if (mode.X < nativeX || mode.Y < nativeY)
                    {
                      // Check that the device supports stretching
                      if ((fixedOutputDm.dmFields & (Int32)DEVMODEFlags.DM_DISPLAYFIXEDOUTPUT) == 0)
                      {
                        matchWidthAndHeight = false;
                      }
                      else if (fixedOutputDm.dmDisplayFixedOutput != 1)
                      {
                        matchWidthAndHeight = false;
                      }
                    }
                    else
                    {
                      if (fixedOutputDm.dmDisplayFixedOutput != 0)
                      {
                        matchWidthAndHeight = false;
                      }
                    }
                  }

                  if (matchWidthAndHeight)
                  {
                    // Later exact fits overwrite earlier ones, so the last in enumeration order
                    // wins.
                    exactMatching = mode;
                  }
                  else
                  {
                    if (mode.X > 0 && mode.Y > 0)
                    {
                      // Pixel count dominates the score and frequency only separates modes of
                      // equal size: 1920x1080 scores 2073660 at 60 Hz and 2073650 at 50 Hz. Only a
                      // strictly higher score replaces a candidate, so among equal scores the
                      // first seen is kept.
                      int value = mode.X * mode.Y + mode.Frequency;
                      int modeAspectX, modeAspectY;
                      GetAspect(mode.X, mode.Y, out modeAspectX, out modeAspectY);

                      // On a 3840x2160 panel, 1920x1080 reduces to 16:9 and divides native, so it
                      // goes to aspectMatching; 1680x1050 reduces to 8:5 and goes to bestMatching.
                      if (modeAspectX == aspectX && modeAspectY == aspectY && nativeX % mode.X == 0 && nativeY % mode.Y == 0)
                      {
                        if (value > aspectMatchingValue)
                        {
                          aspectMatching = mode;
                          aspectMatchingValue = value;
                        }
                      }
                      else if (value > bestMatchingValue)
                      {
                        bestMatching = mode;
                        bestMatchingValue = value;
                      }
                    }
                  }
                }
              }

              if (exactMatching != null || aspectMatching != null || bestMatching != null)
              {
                break;
              }
              else
              {
                // BestAt50Hz, BestAt30Hz and the 60 Hz variants fall back to BestAt60Hz, the 50 Hz
                // variants to BestAt50Hz, and BestAt60Hz or any other mode ends the search.
                // BestAt1080p50, for example, tries BestAt50Hz, then BestAt60Hz, then gives up.
                switch (automaticVideoResolutionMode)
                {
                  case AutomaticVideoResolutionMode.BestAt60Hz:
                    nextMode = AutomaticVideoResolutionMode.Off;
                    break;
                  case AutomaticVideoResolutionMode.BestAt50Hz:
                    nextMode = AutomaticVideoResolutionMode.BestAt60Hz;
                    break;
                  case AutomaticVideoResolutionMode.BestAt30Hz:
                    nextMode = AutomaticVideoResolutionMode.BestAt60Hz;
                    break;
                  case AutomaticVideoResolutionMode.BestAt1080p60:
                    nextMode = AutomaticVideoResolutionMode.BestAt60Hz;
                    break;
                  case AutomaticVideoResolutionMode.BestAt1080p50:
                    nextMode = AutomaticVideoResolutionMode.BestAt50Hz;
                    break;
                  case AutomaticVideoResolutionMode.BestAt720p60:
                    nextMode = AutomaticVideoResolutionMode.BestAt60Hz;
                    break;
                  case AutomaticVideoResolutionMode.BestAt720p50:
                    nextMode = AutomaticVideoResolutionMode.BestAt50Hz;
                    break;
                  case AutomaticVideoResolutionMode.BestNative60Hz:
                    nextMode = AutomaticVideoResolutionMode.BestAt60Hz;
                    break;
                  case AutomaticVideoResolutionMode.BestNative50Hz:
                    nextMode = AutomaticVideoResolutionMode.BestAt50Hz;
                    break;
                  default:
                    nextMode = AutomaticVideoResolutionMode.Off;
                    break;
                }

                if (nextMode == AutomaticVideoResolutionMode.Off)
                {
                  break;
                }

                Logger.Log(Logger.LogType.Warning, "No suitable resolution found for mode {0} for display {1}, falling back to mode {2}", automaticVideoResolutionMode.ToString(), deviceName, nextMode.ToString());
                automaticVideoResolutionMode = nextMode;
                // Later passes apply the 4K filter above whatever the dual-screen setting.
                checkWidthAndHeightMatch = false;
              }
            }

            // Falls back from the exact fit to the aspect-matching candidate and then to the
            // best-scoring one.
            if (exactMatching == null)
            {
              exactMatching = aspectMatching;
            }
            if (exactMatching == null)
            {
              exactMatching = bestMatching;
            }

            // Mode index -1 reads the settings in use, for comparison and logging.
            DEVMODE currentDm = GetDeviceMode(d2.ID, -1);

            if (exactMatching != null)
            {
              DEVMODE dm = GetDeviceMode(d2.ID, exactMatching.ID);
              Logger.Log(Logger.LogType.Info, "Current display mode: {0}", DeviceModeToString(currentDm));
              Logger.Log(Logger.LogType.Info, "Best display mode: {0}", DeviceModeToString(dm));

              // A zero width, height or bit depth means the DEVMODE was not filled, since
              // CreateDeviceMode starts every field at zero and GetDeviceMode ignores the query
              // result.
              if (dm.dmBitsPerPel != 0 && dm.dmPelsWidth != 0 && dm.dmPelsHeight != 0)
              {
                // Only width, height, bit depth and frequency are compared; if all match the
                // current mode nothing is changed.
                if (dm.dmPelsWidth != currentDm.dmPelsWidth ||
                    dm.dmPelsHeight != currentDm.dmPelsHeight ||
                    dm.dmBitsPerPel != currentDm.dmBitsPerPel ||
                    dm.dmDisplayFrequency != currentDm.dmDisplayFrequency)
                {

                  int ret = 0;
                  // Saved so the retry without stretching can restore the flags as enumerated.
                  int oldFlags = dm.dmFields;
                  // At native size the mode is applied as enumerated; a smaller mode first tries
                  // with stretching forced on and retries once without it if the driver rejects
                  // that.
                  if (exactMatching.X == nativeX && exactMatching.Y == nativeY)
                  {
                    ret = ChangeDisplaySettingsEx(d2.DisplayDevice.DeviceName, ref dm, (IntPtr)0, CDS_UPDATEREGISTRY, (IntPtr)0);
                    Logger.Log(ret == (int)DisplayChangeResultCode.DISP_CHANGE_SUCCESSFUL ? Logger.LogType.Info : Logger.LogType.Error, "Changing resolution to {0}, result {1} (mode {2})", DeviceModeToString(dm), ((DisplayChangeResultCode)ret).ToString(), automaticVideoResolutionMode.ToString());
                  }
                  else
                  {
                    // Try to change resolution with stretching enabled.
                    dm.dmFields = dm.dmFields | (Int32)DEVMODEFlags.DM_DISPLAYFIXEDOUTPUT;
                    dm.dmDisplayFixedOutput = 1;
                    ret = ChangeDisplaySettingsEx(d2.DisplayDevice.DeviceName, ref dm, (IntPtr)0, CDS_UPDATEREGISTRY, (IntPtr)0);
                    Logger.Log(ret == (int)DisplayChangeResultCode.DISP_CHANGE_SUCCESSFUL ? Logger.LogType.Info : Logger.LogType.Error, "Changing resolution to {0}, result {1} (mode {2}), with stretching", DeviceModeToString(dm), ((DisplayChangeResultCode)ret).ToString(), automaticVideoResolutionMode.ToString());

                    if (ret != (int)DisplayChangeResultCode.DISP_CHANGE_SUCCESSFUL)
                    {
                      // Retry without stretching flag.
                      dm.dmFields = oldFlags;
                      dm.dmDisplayFixedOutput = 0;
                      ret = ChangeDisplaySettingsEx(d2.DisplayDevice.DeviceName, ref dm, (IntPtr)0, CDS_UPDATEREGISTRY, (IntPtr)0);
                      Logger.Log(ret == (int)DisplayChangeResultCode.DISP_CHANGE_SUCCESSFUL ? Logger.LogType.Info : Logger.LogType.Error, "Changing resolution to {0}, result {1} (mode {2}), without stretch flag", DeviceModeToString(dm), ((DisplayChangeResultCode)ret).ToString(), automaticVideoResolutionMode.ToString());
                    }
                  }
                  // success reports that a change was issued; the return codes only reach the log.
                  success = true;
                }
                else
                {
                  Logger.Log(Logger.LogType.Info, "Best setting already active (mode {0}), keeping current resolution {1}", automaticVideoResolutionMode.ToString(), DeviceModeToString(currentDm));
                  success = true;
                }
              }
              else
              {
                Logger.Log(Logger.LogType.Error, "Best matching resolution (mode {0}) cannot be used, keeping current resolution {1}", automaticVideoResolutionMode.ToString(), DeviceModeToString(currentDm));
              }
            }
            else
            {
              Logger.Log(Logger.LogType.Info, "Failed to find a suitable resolution (mode {0}), keeping current resolution {1}", automaticVideoResolutionMode.ToString(), DeviceModeToString(currentDm));
            }

            if (success == true)
            {
              DEVMODE dm = GetDeviceMode(d2.ID, -1);
              Logger.Log(Logger.LogType.Info, "Display mode: {0}", DeviceModeToString(dm));
            }
            // Stops after the first matching device has been handled.
            break;
          }
        }
      }

      return success;
    }

    /// <summary>
    /// Gives text such as "1920 x 1080, 32 bits, 60 Hz, fixed output value 0, flags" followed by
    /// the dmFields number, for the log.
    /// </summary>
    private string DeviceModeToString(DEVMODE deviceMode)
    {
      return deviceMode.dmPelsWidth.ToString() + " x " + deviceMode.dmPelsHeight.ToString() +
        ", " + deviceMode.dmBitsPerPel.ToString() + " bits, " + deviceMode.dmDisplayFrequency.ToString() +
        " Hz, fixed output value " + deviceMode.dmDisplayFixedOutput.ToString() + ", flags " + deviceMode.dmFields.ToString();
    }

    /// <summary>
    /// Adapters from the last EnumDevices call, keyed by their EnumDisplayDevices index.
    /// </summary>
    private readonly Dictionary<int, Device> m_devices = new Dictionary<int, Device>();

    private void EnumDevices()
    {
      // Clearing first keeps indices from an earlier call from colliding on Add.
      m_devices.Clear();
      DISPLAY_DEVICE d = new DISPLAY_DEVICE(0);
      uint devId = 0;

      bool result;
      do
      {
        // Indices rise from 0 until the call fails, so the first index without an adapter ends
        // enumeration; an adapter with no modes is still added.
        result = EnumDisplayDevices(null, devId, ref d, 0);
        if (result)
        {
          string str = d.DeviceString.Trim();
          if ((d.StateFlags & 4) != 0)
            str += " - main";
          // Name holds the adapter's DeviceID, while SetBest matches on DisplayDevice.DeviceName.
          Device dev = new Device((int)devId, d.DeviceID);
          // StateFlags bit 4 marks the primary display device.
          dev.Primary = (d.StateFlags & 4) != 0;
          dev.DisplayDevice = d;
          m_devices.Add((int)devId, dev);

          EnumModes(dev);
        }
        devId++;
      } while (result);
    }

    private void EnumModes(Device device)
    {
      device.Modes.Clear();
      // The adapter name is looked up again by index because EnumDisplaySettings takes a name, not
      // an index.
      string devName = GetDeviceName(device.ID);
      DEVMODE dm = CreateDeviceMode();
      int modeIndex = 0;

      bool result = true;
      do
      {
        // The same DEVMODE is reused, keeping the dmSize set by CreateDeviceMode; modes are
        // recorded until the first index the call rejects.
        result = EnumDisplaySettings(devName, modeIndex, ref dm);
        if (result)
        {
          Mode md = new Mode(modeIndex, dm.dmPelsWidth, dm.dmPelsHeight, dm.dmBitsPerPel, dm.dmDisplayFrequency, dm.dmDisplayOrientation == 0);
          device.Modes.Add(modeIndex, md);
        }
        modeIndex++;
      } while (result);

      if (device.Modes.Count > 0)
      {
        GetDeviceMode(device.ID, -1);
      }
    }

    private string GetDeviceName(int deviceIndex)
    {
      DISPLAY_DEVICE d = new DISPLAY_DEVICE(0);
      // Yields the trimmed adapter name for the index, or the "#error#" marker when no adapter
      // exists there.
      bool result = EnumDisplayDevices(null, (uint)deviceIndex, ref d, 0);

      if (!result)
      {
        return "#error#";
      }

      return d.DeviceName.Trim();
    }

    private DEVMODE GetDeviceMode(int deviceIndex, int modeIndex)
    {
      // Builds a fresh DEVMODE for an adapter and mode index on each call, with -1 giving current
      // settings; the lookup's result is ignored, so a failed query returns the zeroed structure.
      DEVMODE dm = CreateDeviceMode();
      string deviceName = GetDeviceName(deviceIndex);
      EnumDisplaySettings(deviceName, modeIndex, ref dm);
      return dm;
    }

    #endregion
  }
}
