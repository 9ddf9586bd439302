/*
 * Collects display helpers for the viewer. It orders the attached screens, records each screen's
 * current refresh rate, optionally asks a resolution changer to pick the best mode per screen, and
 * finds the machine's first IPv4 address. Screen order is kept as an '@'-separated list of indexes
 * under the "ScreenOrder" config key. GetScreenOrder creates or repairs that list, GetScreens
 * applies it to the screens sorted by position, and SwapMonitors and SetScreenOrder rewrite it.
 * Refresh rebuilds the shared static MonitorDetails array from GetScreens, so entry i belongs to
 * the i-th screen in the configured order.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using Britetec;
using Britetec.Util;

namespace Britetec.VidosLite.Viewer
{
    public class Display
    {
        /// <summary>
        /// The screen of one display line, for the overlay handlers that take the lines' displays.
        /// </summary>
        public Screen RelatedScreen;

        /// <summary>
        /// Counts every screen Windows Forms reports, ignoring the configured order.
        /// </summary>
        public static int GetScreenCount()
        {
            return Screen.AllScreens.Length;
        }

        public struct MonitorDetail
        {
            /// <summary>
            /// Refresh rate in hertz as read by Refresh; 0 means the query failed or reported no
            /// frequency.
            /// </summary>
            public int RefreshRate;
        }

        /// <summary>
        /// Starts with one zeroed entry, so index 0 can be read before Refresh runs. Refresh
        /// replaces the whole array with one entry per screen in configured order.
        /// </summary>
        public static MonitorDetail[] MonitorDetails = new MonitorDetail[1];

        #region device modes

        /// <summary>
        /// Mode numbers for EnumDisplaySettings: -1 asks for the mode currently in use, and -2 for
        /// the one stored in the registry.
        /// </summary>
        public enum DevmodeSettings
        {
            ENUM_CURRENT_SETTINGS = -1,
            ENUM_REGISTRY_SETTINGS = -2
        }

        /// <summary>
        /// Matches the Win32 POINTL layout of two 32-bit signed integers.
        /// </summary>
        public struct Pointl
        {
            [MarshalAsAttribute(UnmanagedType.I4)]
            public int x;

            [MarshalAsAttribute(UnmanagedType.I4)]
            public int y;
        }

        /// <summary>
        /// Bits for Devmode.dmFields, each marking a member of the structure that holds a valid
        /// value.
        /// </summary>
        public enum DevmodeFlags
        {
            DM_BITSPERPEL = 0x00040000,
            DM_PELSWIDTH = 0x00080000,
            DM_PELSHEIGHT = 0x00100000,
            DM_POSITION = 0x00000020,
            DM_DISPLAYFREQUENCY = 0x00400000,
            DM_DISPLAYFIXEDOUTPUT = 0x20000000
        }

        private const int CCHDEVICENAME = 32;

        /// <summary>
        /// Mirrors the display form of the Win32 DEVMODE structure field for field, relying on the
        /// default sequential layout of C# structs. EnumDisplaySettings reads dmSize to learn how
        /// large a structure it was given.
        /// </summary>
        public struct Devmode
        {
            public const int CCHDEVICENAME = 32;

            public const int CCHFORMNAME = 32;

            /// <summary>
            /// Marshalled inline as a fixed 32-character buffer rather than as a pointer.
            /// </summary>
            [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = CCHDEVICENAME)]
            public string dmDeviceName;

            [MarshalAsAttribute(UnmanagedType.U2)]
            public ushort dmSpecVersion;

            [MarshalAsAttribute(UnmanagedType.U2)]
            public ushort dmDriverVersion;

            [MarshalAsAttribute(UnmanagedType.U2)]
            public ushort dmSize;

            [MarshalAsAttribute(UnmanagedType.U2)]
            public ushort dmDriverExtra;

            [MarshalAsAttribute(UnmanagedType.U4)]
            public DevmodeFlags dmFields;

            public Pointl dmPosition;

            [MarshalAsAttribute(UnmanagedType.U4)]
            public uint dmDisplayOrientation;

            [MarshalAsAttribute(UnmanagedType.U4)]
            public uint dmDisplayFixedOutput;

            [MarshalAsAttribute(UnmanagedType.I2)]
            public short dmColor;

            [MarshalAsAttribute(UnmanagedType.I2)]
            public short dmDuplex;

            [MarshalAsAttribute(UnmanagedType.I2)]
            public short dmYResolution;

            [MarshalAsAttribute(UnmanagedType.I2)]
            public short dmTTOption;

            [MarshalAsAttribute(UnmanagedType.I2)]
            public short dmCollate;

            [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = CCHFORMNAME)]
            public string dmFormName;

            [MarshalAsAttribute(UnmanagedType.U2)]
            public ushort dmLogPixels;

            [MarshalAsAttribute(UnmanagedType.U4)]
            public uint dmBitsPerPel;

            [MarshalAsAttribute(UnmanagedType.U4)]
            public uint dmPelsWidth;

            [MarshalAsAttribute(UnmanagedType.U4)]
            public uint dmPelsHeight;

            [MarshalAsAttribute(UnmanagedType.U4)]
            public uint dmDisplayFlags;

            [MarshalAsAttribute(UnmanagedType.U4)]
            public uint dmDisplayFrequency;

            [MarshalAsAttribute(UnmanagedType.U4)]
            public uint dmICMMethod;

            [MarshalAsAttribute(UnmanagedType.U4)]
            public uint dmICMIntent;

            [MarshalAsAttribute(UnmanagedType.U4)]
            public uint dmMediaType;

            [MarshalAsAttribute(UnmanagedType.U4)]
            public uint dmDitherType;

            [MarshalAsAttribute(UnmanagedType.U4)]
            public uint dmReserved1;

            [MarshalAsAttribute(UnmanagedType.U4)]
            public uint dmReserved2;

            [MarshalAsAttribute(UnmanagedType.U4)]
            public uint dmPanningWidth;

            [MarshalAsAttribute(UnmanagedType.U4)]
            public uint dmPanningHeight;
        }

        /// <summary>
        /// Matches the Win32 RECT layout: left, top, right and bottom edges in pixels.
        /// </summary>
        public struct RectStruct
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        /// <summary>
        /// Callback signature for monitor enumeration; returning true continues the enumeration.
        /// </summary>
        internal delegate Boolean EnumMonitorsDelegate(IntPtr hMonitor, IntPtr hdcMonitor, ref RectStruct lprcMonitor, IntPtr dwData);


        #endregion device modes

        /// <summary>
        /// Queries the screens in the same order GetScreens returns, so MonitorDetails[i] always
        /// belongs to GetScreens()[i], and logs each rate.
        /// </summary>
        public static void Refresh()
        {
            List<Screen> screens = GetScreens();
            MonitorDetails = new MonitorDetail[screens.Count];
            for (int i=0; i<screens.Count; i++)
            {
                Screen screen = screens[i];
                Devmode dm = new Devmode();
                dm.dmSize = (ushort)Marshal.SizeOf(typeof(Devmode));
                // The return value is ignored, so if the call fails, dmDisplayFrequency stays 0
                // and a refresh rate of 0 Hz is logged. Without user32 (Mono on Linux) it is the same.
                try
                {
                    EnumDisplaySettings(screen.DeviceName, (int)DevmodeSettings.ENUM_CURRENT_SETTINGS, ref dm);
                }
                catch (EntryPointNotFoundException)
                {
                }
                // dmDisplayFrequency is unsigned, so it is cast to fit the int field.
                MonitorDetails[i].RefreshRate = (int)dm.dmDisplayFrequency;
                Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Info, "Screen {0} refresh rate is {1} Hz", i, MonitorDetails[i].RefreshRate);
            }
        }

        /// <summary>
        /// Set by the code that performs the restart; InitiateRestart only forwards the request to
        /// it.
        /// </summary>
        public static EventHandler InitiateRestartHandler;

        /// <summary>
        /// Raises the handler with a null sender and empty arguments; if no handler is set, the
        /// call does nothing.
        /// </summary>
        public static void InitiateRestart()
        {
            if (InitiateRestartHandler != null)
                InitiateRestartHandler(null, EventArgs.Empty);
        }

        /// <summary>
        /// Reads the mode from config key automaticDisplayResolutionChange (default 1) and clamps
        /// it. Values below NotActive, and values of HighestResolution or above, both become
        /// NotActive. In NotActive mode nothing is changed, and only the primary screen's size is
        /// checked. Otherwise every screen is passed to SetBest, with 1 when
        /// suppress4k60ForDualMonitor is true and 0 otherwise. A failure is logged for that screen
        /// and the loop goes on.
        /// </summary>
        public static void SetBestResolution(bool suppress4k60ForDualMonitor)
        {
            AutomaticVideoResolutionMode mode = (AutomaticVideoResolutionMode)Config.GetInt32("automaticDisplayResolutionChange", 1);
            if (mode < AutomaticVideoResolutionMode.NotActive)
                mode = AutomaticVideoResolutionMode.NotActive;
            else if (mode >= AutomaticVideoResolutionMode.HighestResolution)
                mode = AutomaticVideoResolutionMode.NotActive;

            if (mode == AutomaticVideoResolutionMode.NotActive)
            {
                System.Drawing.Size res = Screen.PrimaryScreen.Bounds.Size;
                // Either dimension falling short logs the error; for example, 1280 x 720 fails on
                // height.
                if (res.Width < 1024 || res.Height < 768)
                    Logger.Log(Logger.LogType.Error, "Your screen resolution must be at least 1024 * 768 Pixel");
            }
            else
            {
                VideoResolutionChanger resolutionChanger = new VideoResolutionChanger();
                foreach (Screen screen in Screen.AllScreens)
                {
                    bool supports4k;
                    if (!resolutionChanger.SetBest(mode, screen.DeviceName, suppress4k60ForDualMonitor ? 1 : 0, out supports4k))
                        Logger.Log(Logger.LogType.Error, "Failed to select best video resolution in mode {0}", mode.ToString());
                }
            }
        }

        /// <summary>
        /// Resolves the local host name and returns the first InterNetwork (IPv4) address as text.
        /// An empty string means no IPv4 address was listed or the lookup threw; a throw is also
        /// logged.
        /// </summary>
        public static string GetMonitorWallIP()
        {
            string hostName = string.Empty;
            try
            {
                hostName = System.Net.Dns.GetHostName();
                System.Net.IPHostEntry ipe = System.Net.Dns.GetHostEntry(hostName);
                System.Net.IPAddress[] addresses = ipe.AddressList;
                for (int i = 0; i < addresses.Length; i++)
                    if (ipe.AddressList[i].AddressFamily.ToString() == "InterNetwork")
                        return addresses[i].ToString();
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogType.Error, "Failed to get own ip address: {0}", ex.ToString());
            }
            return string.Empty;
        }

        /// <summary>
        /// Reverses the stored order and saves it; for example, 0@1@2 becomes 2@1@0. With a single
        /// screen nothing is written and false is returned.
        /// </summary>
        public static bool SwapMonitors()
        {
            if (Screen.AllScreens.Length > 1)
            {
                List<int> currentOrder = GetScreenOrder();
                List<int> newOrder = new List<int>();
                // Inserting each index at the front builds the reversed list.
                foreach (int y in currentOrder)
                    newOrder.Insert(0, y);
                SetScreenOrder(newOrder);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sorts the screens top to bottom, then left to right, using Y * 1000000 + X as the key.
        /// For example, a screen at (1920, 0) gets key 1920, which sorts before key 1080000000 for
        /// a screen at (0, 1080). Screens that share a key collapse into one entry, and the count
        /// check then falls back to the system order. Entry i of the result is the sorted screen at
        /// index screenorder[i].
        /// </summary>
        public static List<Screen> GetScreens()
        {
            List<Screen> screens = null;
            SortedDictionary<long, Screen> sd = new SortedDictionary<long, Screen>();
            foreach (Screen scr in Screen.AllScreens)
                sd[(long)scr.Bounds.Y * 1000000 + (long)scr.Bounds.X] = scr;
            if (sd.Count == Screen.AllScreens.Length)
                screens = new List<Screen>(sd.Values);
            else
                screens = new List<Screen>(Screen.AllScreens);

            List<Screen> screensSorted = new List<Screen>();
            List<int> screenorder = GetScreenOrder();
            for (int i = 0; i < screenorder.Count; i++)
                screensSorted.Add(screens[screenorder[i]]);

            return screensSorted;
        }

        private static List<int> GetScreenOrder()
        {
            List<int> screenOrder = new List<int>();
            if (Screen.AllScreens.Length > 1)
            {
                string so = Config.GetString("ScreenOrder", "");
                if (so == "")
                {
                    for (int i = 0; i < Screen.AllScreens.Length; i++)
                    {
                        // so starts empty, so '@' only ever goes between numbers, never before the
                        // first one.
                        if (so.Length > 0)
                            so += "@";
                        so += i.ToString();
                    }
                    Config.SetString("ScreenOrder", so, false);
                    return GetScreenOrder();
                }

                string[] scrOrder = so.Split(new[] { '@' });
                if (scrOrder.Length != Screen.AllScreens.Length)
                {
                    Config.SetString("ScreenOrder", "", false);
                    return GetScreenOrder();
                }
                foreach (string str in scrOrder)
                {
                    int nr;
                    if (!int.TryParse(str, out nr))
                    {
                        Config.SetString("ScreenOrder", "", false);
                        return GetScreenOrder();
                    }
                    screenOrder.Add(nr);
                }
            }
            else
                screenOrder.Add(0);
            return screenOrder;
        }

        /// <summary>
        /// Joins the indexes with '@' in the format GetScreenOrder parses; for example, [1, 0]
        /// becomes 1@0. GetScreenOrder later discards a stored list whose length differs from the
        /// screen count.
        /// </summary>
        public static void SetScreenOrder(List<int> screenOrder)
        {
            string so = "";
            foreach (int i in screenOrder)
            {
                if (so.Length > 0)
                    so += "@";
                so += i.ToString();
            }
            Config.SetString("ScreenOrder", so, true);
        }

        /// <summary>
        /// Win32 imports for finding, activating and restoring windows. The SW_ constants below are
        /// ShowWindow commands, and the SPI_ constants get or set the foreground lock timeout.
        /// </summary>
        [DllImport("user32", EntryPoint = "FindWindow", SetLastError = true)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32", EntryPoint = "GetLastActivePopup")]
        private static extern IntPtr GetLastActivePopup(IntPtr hWnd);

        [DllImport("user32", EntryPoint = "IsWindowEnabled")]
        private static extern bool IsWindowEnabled(IntPtr hWnd);

        // Activate an application window.
        [DllImport("User32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        static extern bool IsIconic(IntPtr hWnd);

        private const int SW_HIDE = 0;
        private const int SW_SHOWNORMAL = 1;
        private const int SW_NORMAL = 1;
        private const int SW_SHOWMINIMIZED = 2;
        private const int SW_SHOWMAXIMIZED = 3;
        private const int SW_MAXIMIZE = 3;
        private const int SW_SHOWNOACTIVATE = 4;
        private const int SW_SHOW = 5;
        private const int SW_MINIMIZE = 6;
        private const int SW_SHOWMINNOACTIVE = 7;
        private const int SW_SHOWNA = 8;
        private const int SW_RESTORE = 9;
        private const int SW_SHOWDEFAULT = 10;
        private const int SW_MAX = 10;

        private const uint SPI_GETFOREGROUNDLOCKTIMEOUT = 0x2000;
        private const uint SPI_SETFOREGROUNDLOCKTIMEOUT = 0x2001;
        private const int SPIF_SENDCHANGE = 0x2;

        [DllImport("user32.dll", SetLastError = true)]
        static private extern bool SystemParametersInfo(
           uint uiAction,
           uint uiParam,
           IntPtr pvParam,
           uint fWinIni);

        [DllImport("user32.dll", SetLastError = true)]
        static extern uint GetWindowThreadProcessId(
            IntPtr hWnd,
            IntPtr lpdwProcessId);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        static extern bool AttachThreadInput(
            uint idAttach,
            uint idAttachTo,
            bool fAttach);

        [DllImport("user32.dll")]
        static extern bool BringWindowToTop(IntPtr hWnd);

        /// <summary>
        /// Fills devMode with the requested mode of the named display; modeNum takes a
        /// DevmodeSettings value or a mode index.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref Devmode devMode);
    }
}
