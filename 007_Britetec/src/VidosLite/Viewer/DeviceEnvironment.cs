/*
 * Gathers fixed facts about the machine and drives banner images shown as borderless overlays on
 * each display line. DeviceEnvironment runs every WMI and registry query once, when GetInstance
 * first builds it, and falls back to fixed placeholder values when a query fails.
 * BannerOverlayHandler is a singleton that is made by Create, set up by Init and run by Start.
 * Banner salvo events load a JPEG from the config directory into a pending slot for each line and
 * position. A 100 ms timer hands pending images to per-position BannerOverlay objects, updates
 * them and queues them to be brought to front. A second, static timer shared by all overlays works
 * through that queue within a time budget.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Management;
using System.Drawing;
using System.IO;
using Britetec.Util;

namespace Britetec.VidosLite.Viewer
{
    /// <summary>
    /// Holds a cached snapshot of the device's identity and platform. Its values are read once in
    /// the constructor and exposed through read-only properties.
    /// </summary>
    public class DeviceEnvironment
    {
        /// <summary>
        /// Lazily created by GetInstance and reused for the rest of the process.
        /// </summary>
        protected static DeviceEnvironment s_instance;

        protected string    m_systemSKU = "";
        protected string    m_serialNumber = "";
        protected string    m_uuid = "";
        protected string    m_biosVersion = "";
        protected string    m_firmwareVersion = "";
        protected OperatingSystemType m_operatingSystem = OperatingSystemType.Undefined;
        protected bool           m_tpmAvailable = false;
        /// <summary>
        /// Like m_variantID, this initial value is always replaced in the constructor, because its
        /// query method assigns the field in both the try path and the catch path.
        /// </summary>
        protected Int64          m_hardwareVersion = -1;
        protected UInt32         m_variantID = 9999999;


        /// <summary>
        /// The order of these calls matters: QueryTpmAvailability reads m_systemSKU, so
        /// QuerySystemSKU must run before it.
        /// </summary>
        protected DeviceEnvironment()
        {
            QuerySystemSKU();
            QueryUUID();
            QuerySerialNumber();
            QueryBiosVersion();
            QueryFirmwareVersion();
            QueryOperatingSystem();
            QueryTpmAvailability();
            QueryHardwareVersion();
            QueryVariantID();
        }

        /// <summary>
        /// The first call pays for all the WMI and registry queries. Later calls return the same
        /// object, so any change to the hardware or registry after that point is never seen.
        /// </summary>
        public static DeviceEnvironment GetInstance()
        {
            if (s_instance == null)
            {
                s_instance = new DeviceEnvironment();
            }
            return s_instance;
        }

        protected void QuerySystemSKU()
        {
            try
            {
                ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_ComputerSystem");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
	            // The first returned instance with a non-null SystemSKUNumber wins. If any WMI
	            // error is swallowed, the SKU stays the empty string.
	            foreach (ManagementObject queryObj in searcher.Get())
	            {
                    if (queryObj["SystemSKUNumber"] != null)
                    {
                        m_systemSKU = queryObj["SystemSKUNumber"].ToString();
                        break;
                    }
                }
            }
            catch
            {}
            // The log shows either "System SKU number is empty" or "System SKU number: <value>".
            Logger.Log(Logger.LogType.Info, "System SKU number{0}", (m_systemSKU == string.Empty) ? " is empty" : ": " + m_systemSKU);
        }

        protected void QueryUUID()
        {
            m_uuid = UtVL.GetWMIClassProperty("Win32_ComputerSystemProduct","UUID");
            // An empty result is replaced by the literal "NoUUID", so callers get a non-empty
            // placeholder in that case.
            if (m_uuid == "") m_uuid = "NoUUID";
        }

        protected void QuerySerialNumber()
        {
            // try to aquire serial number information in Win32_SystemEnclosure and Win32_BIOS
            String[] wmiClasses = { "Win32_SystemEnclosure", "Win32_BIOS" };
            // The enclosure class is tried first and the BIOS class is the fallback. Each class
            // has its own try, so a failing query on one class does not stop the other from being
            // tried.
            foreach (String wmiClass in wmiClasses)
            {
                try
                {
                    ObjectQuery query = new ObjectQuery("SELECT * FROM " + wmiClass);
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
	                foreach (ManagementObject queryObj in searcher.Get())
	                {
                        if (queryObj["SerialNumber"] != null)
                        {
                            m_serialNumber = queryObj["SerialNumber"].ToString();
                            // This break leaves only the inner loop over instances. The outer loop
                            // decides separately whether to try the next class.
                            break;
                        }
                     }
                }
                catch
                {}

                if (!String.IsNullOrWhiteSpace(m_serialNumber))
                    break;
            }
            if (String.IsNullOrWhiteSpace(m_serialNumber)) m_serialNumber = "NoSerialNumber";
        }

        protected void QueryBiosVersion()
        {
            try
            {
                // Registry.GetValue returns the supplied default "unknown" when the value name is
                // absent. If the stored value is not a string, the cast throws and the catch sets
                // "unknown" instead.
                m_biosVersion = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\HARDWARE\\DESCRIPTION\\System\\BIOS", "BIOSVersion", "unknown");
            }
            catch
            {
                m_biosVersion = "unknown";
            }
        }

        protected void QueryFirmwareVersion()
        {
            try
            {
                // The default "1.00.0000" is used when the value is absent or when reading or
                // casting it throws.
                m_firmwareVersion = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Bosch\MonitorWall", "CurrentVersion", "1.00.0000");
            }
            catch
            {
                m_firmwareVersion = "1.00.0000";
            }
        }

        protected void QueryOperatingSystem()
        {
            try
            {
	            ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");
	            ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
                // Holds the Version property once it has been seen. The caption check below uses
                // it to tell the two LTSC variants apart.
                String version = "";
	            foreach (ManagementObject queryObj in searcher.Get())
	            {
                    if (queryObj["Caption"] != null)
                    {
                        string caption = queryObj["Caption"].ToString();
                        Logger.Log(Logger.LogType.Info, "Operating system: " + caption);
                        // Matching is by substring on the caption, tested in this order. Any
                        // caption that matches none of the patterns becomes
                        // OperatingSystemType.Other.
                        if (caption.IndexOf("Microsoft Windows 10 Enterprise LTSC") >= 0 || caption.IndexOf("Microsoft Windows 10 IoT Enterprise LTSC") >= 0)
                        {
                            // On the first instance, version is still empty at this point, so an
                            // LTSC caption first becomes the 2019 type. The Version block below
                            // then corrects it to 2021 when the version is "10.0.19044".
                            if (version == "10.0.19044")
                                m_operatingSystem = OperatingSystemType.Win10IoTEnterpriseLTSC2021x64;
                            else
                                m_operatingSystem = OperatingSystemType.Win10IoTEnterpriseLTSC2019x64;
                        }
                        else if (caption.IndexOf("Microsoft Windows 10 Enterprise 2016 LTSB") >= 0)
                        {
                            m_operatingSystem = OperatingSystemType.Win10IoTEnterpriseLTSB2016x64;
                        }
                        else if (caption.IndexOf("Embedded 8.1") >= 0)
                            m_operatingSystem = OperatingSystemType.Win8dot1EmbeddedIndustryx64;
                        else
                            m_operatingSystem = OperatingSystemType.Other;

                        // If an earlier instance already gave a version, the classification above
                        // is final and the loop stops.
                        if (version != "")
                        {
                            break;
                        }
                    }
                    // Example: Caption "Microsoft Windows 10 IoT Enterprise LTSC" with Version
                    // "10.0.19044" goes from 2019 to 2021 here, and the loop breaks. Any other
                    // version keeps the 2019 type.
                    if (queryObj["Version"] != null)
                    {
                        version = queryObj["Version"].ToString();
                        if (m_operatingSystem == OperatingSystemType.Win10IoTEnterpriseLTSC2019x64)
                        {
                            if (version == "10.0.19044")
                            {
                                m_operatingSystem = OperatingSystemType.Win10IoTEnterpriseLTSC2021x64;
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {}
        }

        protected void QueryTpmAvailability()
        {
            // Force TPM on VJD-7513
            if (m_systemSKU.IndexOf("VJD-7513") >= 0)
            {
                m_tpmAvailable = true;
                return;
            }
            try
            {
                // Only the first Win32_Tpm instance is looked at. Any exception on the way,
                // including one from enumerating or invoking, leaves m_tpmAvailable false.
                ManagementClass wmiObj = new ManagementClass(@"/root/CIMv2/Security/MicrosoftTpm:Win32_Tpm");
                var result = wmiObj.GetInstances();
                var enumerator = result.GetEnumerator();
                enumerator.MoveNext();
                ManagementObject tpm = (ManagementObject)enumerator.Current;
                if (tpm != null)
                {
                    Object[] args = { false };
                    // args is the one-element buffer for the method's output parameter.
                    // Availability is taken only from the method's return code being 0.
                    uint returnValue = (uint)tpm.InvokeMethod("IsActivated", args);
                    if (returnValue == 0)  // ret_val
                        m_tpmAvailable = true;
                }
            }
            catch
            {}
        }

        protected void QueryHardwareVersion()
        {
            try
            {
                // The mask keeps only the low 32 bits, so a DWORD stored as -1 is read as an Int32
                // and becomes 4294967295 instead of staying negative. A missing key makes GetValue
                // return null, and Convert.ToInt64 turns null into 0.
                m_hardwareVersion = Convert.ToInt64(Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Bosch\MonitorWall", "HardwareVersion", 0)) & 0xffffffff;
            }
            catch
            {
                m_hardwareVersion = 0;
            }
        }

        protected void QueryVariantID()
        {
            try
            {
                // A negative DWORD, for example -1, makes Convert.ToUInt32 throw an
                // OverflowException, so the catch stores 0. A missing value or key also yields 0.
                m_variantID = Convert.ToUInt32(Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Bosch\MonitorWall", "VariantID", 0));
            }
            catch
            {
                m_variantID = 0;
            }
        }

        // public

        public string  SKU                  { get { return m_systemSKU; } }
        /// <summary>
        /// Like SKU above, these properties expose the values captured in the constructor, and they
        /// never change afterwards.
        /// </summary>
        public string  SerialNumber         { get { return m_serialNumber; } }
        public string  UUID                 { get { return m_uuid; } }
        public string  BiosVersion          { get { return m_biosVersion; } }
        public string  FirmwareVersion      { get { return m_firmwareVersion; } }
        public OperatingSystemType OperatingSystem { get { return m_operatingSystem; } }
        public bool    TpmAvailable         { get { return m_tpmAvailable; } }
        public long    HardwareVersion      { get { return m_hardwareVersion; } }
        public UInt32  VariantID            { get { return m_variantID; } }
    }

    /// <summary>
    /// Singleton that owns one BannerOverlay per display line and banner position. It turns banner
    /// salvo and layout events into overlay updates on a 100 ms UI timer.
    /// </summary>
    public class BannerOverlayHandler
    {
        private static BannerOverlayHandler s_instance;

        /// <summary>
        /// The setter can replace or clear the instance directly. Create only builds a new one when
        /// none is set.
        /// </summary>
        public static BannerOverlayHandler Instance
        {
            get { return s_instance; }
            set { s_instance = value; }
        }

        // Methods 

        public static void Create() 
        {
            if (s_instance == null) s_instance = new BannerOverlayHandler();
        }

        // Attributes

        private Timer                       m_timer = new Timer();

        /// <summary>
        /// Taken by the layout handlers, Start and the timer tick around the per-line flags and
        /// overlays. m_pauseMutex is taken around m_paused and by the salvo handler when it writes
        /// pending images.
        /// </summary>
        private object                      m_mutex = new object();
        private List<int>                   m_lineIds = new List<int>();
        /// <summary>
        /// Pending images, one per line and position, that are waiting for the next tick. The
        /// handler owns each bitmap here until Timer_Tick moves it into the overlay and nulls the
        /// slot.
        /// </summary>
        private Dictionary<int, Dictionary<BannerPositionType, Bitmap>> m_bannerImages = new Dictionary<int, Dictionary<BannerPositionType, Bitmap>>();
        /// <summary>
        /// Marks which pending slot holds a new value, including a null that clears the banner, for
        /// the tick to pick up.
        /// </summary>
        private Dictionary<int, Dictionary<BannerPositionType, bool>>   m_bannerImageHasChanged = new Dictionary<int, Dictionary<BannerPositionType, bool>>();

        private object                      m_pauseMutex = new object();
        private bool                        m_paused = false;

        /// <summary>
        /// Created once in Init for every line that has a screen and for every banner position. The
        /// overlays are reused for the rest of the handler's life.
        /// </summary>
        private Dictionary<int, Dictionary<BannerPositionType, BannerOverlay>> m_bannerOverlays = new Dictionary<int, Dictionary<BannerPositionType, BannerOverlay>>();
        private DateTime                    m_previousBringToFrontSystemTime = DateTime.Now;
        /// <summary>
        /// While the flag for any line is true, whole timer ticks are skipped.
        /// </summary>
        private Dictionary<int, bool>       m_layoutChangeInProgress= new Dictionary<int, bool>();
        /// <summary>
        /// A true value forces the next tick to bring all overlays to front.
        /// </summary>
        private Dictionary<int, bool>       m_layoutHasChanged = new Dictionary<int, bool>();

        /// <summary>
        /// Starts at MinValue so the first tick always passes the 99 ms guard.
        /// </summary>
        private DateTime                    m_lastTickTime = DateTime.MinValue;
        
        // Constructors

        private BannerOverlayHandler()
        {
        }

        // Methods

        public void Init(SortedDictionary<int, Display> displayByLine)
        {
            m_timer.Interval = 100;
            m_timer.Tick += new EventHandler(Timer_Tick);
            // Assumes displayByLine has the keys 1 to Count with no gaps. A missing key throws
            // KeyNotFoundException.
            for (int lineId = 1; lineId <= displayByLine.Count; lineId++)
            {
                Screen screen = displayByLine[lineId].RelatedScreen;
                
                // Lines without a related screen are left out of m_lineIds, and every event
                // handler ignores them.
                if (screen != null)
                {
                    m_lineIds.Add(lineId);
                    m_layoutChangeInProgress[lineId] = false;
                    m_layoutHasChanged[lineId] = true;
                    m_bannerImages[lineId] = new Dictionary<BannerPositionType, Bitmap>();
                    m_bannerOverlays[lineId] = new Dictionary<BannerPositionType, BannerOverlay>();
                    m_bannerImageHasChanged[lineId] = new Dictionary<BannerPositionType, bool>();

                    // Every BannerPositionType value gets an entry in all three dictionaries, so
                    // later lookups by line and position cannot miss for a known line.
                    foreach (BannerPositionType position in (BannerPositionType[])Enum.GetValues(typeof(BannerPositionType)))
                    {
                        m_bannerImages[lineId][position] = null;
                        m_bannerOverlays[lineId][position] = new BannerOverlay(screen.Bounds, position);
                        m_bannerImageHasChanged[lineId][position] = false;
                    }
                }
            }

            LayoutManager.BeginTileLayoutChange += new LayoutManager.BeginTileLayoutChangeDelegate(LayoutManager_BeginTileLayoutChange);
            LayoutManager.EndTileLayoutChange += new LayoutManager.EndTileLayoutChangeDelegate(LayoutManager_EndTileLayoutChange);

            BannerSalvo.BannerSalvoStateChanged += new BannerSalvo.BannerSalvoStateChangedDelegate(BannerSalvo_BannerSalvoStateChanged);
        }

        private void BannerSalvo_BannerSalvoStateChanged(int lineId, BannerPositionType bannerPosition, int bannerIndex)
        {
            // Events for lines that were skipped in Init are dropped.
            if (!m_lineIds.Contains(lineId)) return;
            Dictionary<BannerPositionType, Bitmap> bannerImagesForLine = null;
            if (m_bannerImages.TryGetValue(lineId, out bannerImagesForLine))
            {
                if (bannerImagesForLine.ContainsKey(bannerPosition))
                {
                    lock (m_pauseMutex)
                    {
                        // While paused, salvo changes are dropped, not queued, so the banner keeps
                        // its current image until the next event after Continue.
                        if (!m_paused)
                        {
                            Bitmap bannerImage = null;

                            // Load bannerImage
                            if (bannerIndex > 0 && bannerIndex < 100)
                            {
                                try
                                {
                                    // Only indexes 1 to 99 load a file, named with two digits.
                                    // Index 7 reads "\Banner07.jpg" from the config directory. Any
                                    // other index leaves bannerImage null, which clears the
                                    // banner.
                                    string fileName = Config.GetConfDir() + String.Format("\\Banner{0:D2}.jpg",bannerIndex);
                                    // A missing file or a failed load also leaves bannerImage
                                    // null, so that position's banner is removed.
                                    if (File.Exists(fileName))
                                    {
                                        // A copy, as a bitmap needs its stream for its lifetime.
                                        using (StreamReader sr = new StreamReader(fileName))
                                        using (Bitmap streamImage = new Bitmap(sr.BaseStream))
                                            bannerImage = new Bitmap(streamImage);
                                    }
                                }
                                catch
                                {
                                }
                            }

                            // Update related banner overlay
                            if (bannerImagesForLine[bannerPosition] != null) bannerImagesForLine[bannerPosition].Dispose();
                            // The dispose just above only hits an image the tick has not yet
                            // taken. Once moved, the slot is null and the overlay owns the bitmap,
                            // so two quick salvo changes cannot leak the first image.
                            bannerImagesForLine[bannerPosition] = bannerImage;
                            m_bannerImageHasChanged[lineId][bannerPosition] = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hides every overlay on the line at once. While the flag stays set, Timer_Tick returns
        /// early for all lines, so nothing is shown again until the change ends.
        /// </summary>
        private void LayoutManager_BeginTileLayoutChange(int lineId)
        {
            lock (m_mutex)
            {
                if (!m_lineIds.Contains(lineId)) return;

                m_layoutChangeInProgress[lineId] = true;
                foreach (BannerPositionType position in (BannerPositionType[])Enum.GetValues(typeof(BannerPositionType))) m_bannerOverlays[lineId][position].Hide();
            }
        }

        /// <summary>
        /// Clearing the in-progress flag lets ticks run again, and the layout flag makes the next
        /// tick bring every overlay to front.
        /// </summary>
        private void LayoutManager_EndTileLayoutChange(int lineId, Dictionary<int, Rectangle> tileLayout)
        {
            lock (m_mutex)
            {
                if (!m_lineIds.Contains(lineId)) return;

                m_layoutHasChanged[lineId] = true;
                m_layoutChangeInProgress[lineId] = false;
            }
        }

        /// <summary>
        /// Clears any pause and marks every line as changed, so the first tick after starting
        /// brings all active overlays to front.
        /// </summary>
        public void Start()
        {
            lock (m_pauseMutex)
            {
                m_paused = false;
            }

            lock (m_mutex)
            {
                foreach (int lineId in m_lineIds)
                {
                    m_layoutChangeInProgress[lineId] = false;
                    m_layoutHasChanged[lineId] = true;
                }
            }

            m_timer.Start();
        }

        /// <summary>
        /// Only stops the tick. Overlays keep their current visibility and images.
        /// </summary>
        public void Stop()
        {
            m_timer.Stop();
        }

        /// <summary>
        /// Affects only the salvo handler. Ticks, layout handling and overlay updates keep running.
        /// </summary>
        public void Pause()
        {
            lock (m_pauseMutex)
            {
                m_paused = true;
            }
        }

        public void Continue()
        {
            lock (m_pauseMutex)
            {
                m_paused = false;
            }
        }

        /// <summary>
        /// Each tick moves new images into overlays, calls Update on every overlay and, when
        /// needed, queues them for bring-to-front.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            DateTime systemTime = DateTime.Now;
            // Skips ticks that arrive within 99 ms of the end of the last handled tick, so a burst
            // of queued timer messages does no extra work.
            if ((systemTime - m_lastTickTime).TotalMilliseconds > 99)
            {
                DateTime tickStartSystemTime = systemTime;
                lock (m_mutex)
                {
                    bool bringToFront = false;
                    foreach (int lineId in m_lineIds)
                    {
                        // A layout change on any line aborts the whole tick. m_lastTickTime is
                        // then not updated, so the next timer tick tries again right away.
                        if (m_layoutChangeInProgress[lineId]) return;
                    }
                    foreach (int lineId in m_lineIds)
                    {
                        if (m_layoutHasChanged[lineId])
                        {
                            bringToFront = true;
                            m_layoutHasChanged[lineId] = false;
                        }
                    }

                    TimeSpan bringToFrontSpan = systemTime - m_previousBringToFrontSystemTime;
                    // Bring-to-front also repeats on its own. For example, with the last one at 0
                    // s and this tick at 1.6 s, the span exceeds 1.5 s and all overlays are queued
                    // again.
                    bringToFront = bringToFront || bringToFrontSpan > TimeSpan.FromSeconds(1.5);

                    if (bringToFront) m_previousBringToFrontSystemTime = systemTime;

                    foreach (int lineId in m_lineIds)
                    {
                        foreach (BannerPositionType position in (BannerPositionType[])Enum.GetValues(typeof(BannerPositionType)))
                        {
                            BannerOverlay overlay = m_bannerOverlays[lineId][position];

                            if (m_bannerImageHasChanged[lineId][position])
                            {
                                overlay.BannerImage = m_bannerImages[lineId][position];
                                // Ownership passes to the overlay, whose setter disposes its
                                // previous image. Nulling the slot keeps the salvo handler from
                                // disposing a bitmap that is now in use.
                                m_bannerImages[lineId][position] = null; // moved!
                                m_bannerImageHasChanged[lineId][position] = false;
                            }

                            // Runs for every overlay on every handled tick. Update itself does
                            // work only when something has changed.
                            overlay.Update();

                            if (bringToFront) overlay.InitiateBringToFront();
                        }
                    }
                }
                TimeSpan tickDurationSpan = DateTime.Now - tickStartSystemTime;
                // Only ticks that take longer than 200 ms are logged.
                if (tickDurationSpan.TotalMilliseconds > 200) Logger.Log(Logger.LogType.Debug, "Banner overlay handler duration {0}ms", (Int32)tickDurationSpan.TotalMilliseconds);
                m_lastTickTime = DateTime.Now;
            }
        }

        // Nested classes

        public class BannerOverlay
        {
            // Attributes

            private bool                m_hasChanged = true; 
            /// <summary>
            /// Set when a new source image arrives, so Update drops the old scaled copy before it
            /// scales again.
            /// </summary>
            private bool                m_bannerImageHasChanged = false;
            private BannerPositionType  m_bannerPosition = BannerPositionType.Top;
            /// <summary>
            /// Owned by the overlay. The BannerImage setter disposes the previous one when it is
            /// replaced.
            /// </summary>
            private Bitmap              m_bannerImage = null; // memory is referenced here
            /// <summary>
            /// Width-scaled and possibly cropped copy used as the form's background. It is rebuilt
            /// only when missing or when the client width differs.
            /// </summary>
            private Bitmap              m_scaledBannerImage = null; // memory is referenced here
            private Rectangle           m_clientRectangle = Rectangle.Empty;
            /// <summary>
            /// The window that shows the banner. It is created hidden in the constructor.
            /// </summary>
            private BannerOverlayForm   m_bannerOverlayForm = null; // memory is referenced here

            private DateTime            m_lastBringToFrontTickTime = DateTime.MinValue;
            /// <summary>
            /// Becomes true after the first BringToFront on an active overlay. Show will not make
            /// the form visible before that.
            /// </summary>
            private bool                m_isInFront = false;
            /// <summary>
            /// One timer shared by all overlays. It is created by the first overlay built, and its
            /// Tick handler is bound to that instance.
            /// </summary>
            private static Timer        s_bringToFrontTimer = null;
            /// <summary>
            /// Stops the same overlay from being queued twice while a bring-to-front is still
            /// pending.
            /// </summary>
            private static Dictionary<BannerOverlay, bool> s_bringToFrontFlags = new Dictionary<BannerOverlay, bool>();
            private static List<BannerOverlay> s_pendingBannerOverlays = new List<BannerOverlay>();

            // Constructors

            public BannerOverlay(Rectangle clientRectangle, BannerPositionType bannerPosition)
            {
                m_clientRectangle = clientRectangle;
                m_bannerPosition = bannerPosition;
                m_bannerOverlayForm = new BannerOverlayForm();
                // The form starts invisible. It appears only once Update has set its position, an
                // image is active and BringToFront has run.
                Hide();

                m_bannerOverlayForm.KeyDown += new KeyEventHandler(KeyDownEventHandler);

                // Only the first overlay creates the timer, so BringToFrontTimer_Tick runs as that
                // overlay's instance method and uses its m_lastBringToFrontTickTime for every
                // overlay.
                if (s_bringToFrontTimer == null)
                {
                    s_bringToFrontTimer = new Timer();
                    s_bringToFrontTimer.Interval = 100;
                    s_bringToFrontTimer.Tick += new EventHandler(BringToFrontTimer_Tick);
                    s_bringToFrontTimer.Start();
                }
            }

            // events

            public delegate void KeyDownEventDelegate(object sender, KeyEventArgs e);
            /// <summary>
            /// Static, so one subscriber receives key presses from every overlay form. The form is
            /// passed on as the sender.
            /// </summary>
            public static event KeyDownEventDelegate KeyDownEvent = null;
            private void KeyDownEventHandler(object sender, KeyEventArgs e)
            {
                if (KeyDownEvent != null) KeyDownEvent(sender, e);
            }

            // Properties

            public BannerPositionType BannerPosition
            {
                get { return m_bannerPosition; }

                set
                {
                    // Setting the same position again does not mark the overlay as changed.
                    if (value != m_bannerPosition)
                    {
                        m_bannerPosition = value;
                        m_hasChanged = true;
                    }
                }
            }

            public Bitmap BannerImage
            {
                get
                {
                    return m_bannerImage;
                }

                set
                {
                    // Assigning a new bitmap disposes the old one, so the caller hands over
                    // ownership. Assigning null disposes the current image and deactivates the
                    // overlay.
                    if (value != m_bannerImage)
                    {
                        if (m_bannerImage != null) m_bannerImage.Dispose();
                        m_bannerImage = value;
                        m_bannerImageHasChanged = true;
                        m_hasChanged = true;
                    }
                }
            }

            // Methods

            public void Hide()
            {
                m_bannerOverlayForm.Visible = false;
            }

            /// <summary>
            /// An overlay counts as active only with a non-null image of non-zero width and height.
            /// Inactive overlays are hidden and never queued for bring-to-front.
            /// </summary>
            public bool IsActive
            {
                get
                {
                    if (BannerImage == null) return false;
                    else if (BannerImage.Width == 0 || BannerImage.Height == 0) return false;
                    else return true;
                }
            }

            private void Show()
            {

                // If the form is already visible, or some condition is not met yet, it is only
                // repainted.
                if (!m_bannerOverlayForm.Visible && m_isInFront && m_bannerOverlayForm.PositionIsSet && IsActive) m_bannerOverlayForm.Visible = true;
                else m_bannerOverlayForm.Invalidate();
            }

            public void Update()
            {
                m_bannerOverlayForm.SuspendLayout();
                // Clears the background before the scaled copy is disposed, so the form never
                // paints a disposed bitmap.
                if (m_bannerImageHasChanged)
                {
                    m_bannerOverlayForm.BackgroundImage = null;
                    if (m_scaledBannerImage != null)
                    {
                        m_scaledBannerImage.Dispose();
                        m_scaledBannerImage = null;
                    }
                    m_bannerImageHasChanged = false;
                }

                // Rebuilds and repositions only when something changed. A position change alone
                // reuses the scaled image and moves the form.
                if (m_hasChanged && IsActive)
                {
                    bool mustChangeImage = false;
                    if (m_scaledBannerImage == null) mustChangeImage = true;
                    else if (m_clientRectangle.Width != m_scaledBannerImage.Width) mustChangeImage = true;
                    
                    if (mustChangeImage)
                    {
                        m_bannerOverlayForm.BackgroundImage = null;
                        if (m_scaledBannerImage != null) m_scaledBannerImage.Dispose();

                        // Scales to the full client width and keeps the aspect ratio, with height
                        // rounded to nearest. For example, a 1920x1080 client with a 960x200 image
                        // gives a factor of 2 and a height of 400.
                        double factor = (double)m_clientRectangle.Width / (double)BannerImage.Width;
                        int width = m_clientRectangle.Width;
                        int height = (int)((double)BannerImage.Height * factor + 0.5);

                        // When no scaling is needed, a plain copy is used, so m_scaledBannerImage
                        // can always be disposed without touching BannerImage.
                        if (width == BannerImage.Width) m_scaledBannerImage = new Bitmap(BannerImage);
                        else m_scaledBannerImage = new Bitmap(BannerImage, new Size(width, height));

                        // Remove top and bottom parts for very high banner images
                        int maximumHeight = m_clientRectangle.Height / 3;
                        // Continuing the example, the maximum height is 1080 / 3 = 360. Since 400
                        // > 360, the middle 360 rows are kept, starting at row (400 - 360) / 2 =
                        // 20.
                        if (height > maximumHeight)
                        {
                            Bitmap tempImage = m_scaledBannerImage;
                            m_scaledBannerImage = new Bitmap(width, maximumHeight);
                            using (Graphics g = Graphics.FromImage(m_scaledBannerImage))
                            {
                                Rectangle sourceRectangle = new Rectangle(new Point(0, (height - maximumHeight) / 2), new Size(width, maximumHeight));
                                g.DrawImage(tempImage, 0, 0, sourceRectangle, GraphicsUnit.Pixel);
                            }
                            tempImage.Dispose();
                        }
                    }

                    m_bannerOverlayForm.BackgroundImage = m_scaledBannerImage;
                    m_bannerOverlayForm.Left = m_clientRectangle.Left;
                    // For Center with a 1080-high client and a 360-high image, Top is the client
                    // top + 540 - 180 = 360. Bottom aligns the image to the client's bottom edge,
                    // and every other position aligns it to the top.
                    if (BannerPosition == BannerPositionType.Center)
                        m_bannerOverlayForm.Top = m_clientRectangle.Top + (m_clientRectangle.Height / 2 - (m_scaledBannerImage.Height / 2));
                    else if (BannerPosition == BannerPositionType.Bottom)
                        m_bannerOverlayForm.Top = m_clientRectangle.Top + m_clientRectangle.Height - m_scaledBannerImage.Height;
                    else
                        m_bannerOverlayForm.Top = m_clientRectangle.Top;
                    m_bannerOverlayForm.Width = m_scaledBannerImage.Width;
                    m_bannerOverlayForm.Height = m_scaledBannerImage.Height;
                    // Show checks this flag, so the form is never shown before it has been sized
                    // and placed.
                    m_bannerOverlayForm.PositionIsSet = true;

                    m_hasChanged = false;
                }

                // Runs on every call, so an overlay that has lost its image is hidden even when
                // nothing else has changed.
                if (IsActive) Show(); else Hide();
                m_bannerOverlayForm.ResumeLayout();
            }

            /// <summary>
            /// Adds the overlay to the shared queue once. Further calls while it is still pending
            /// are ignored, and inactive overlays are never queued.
            /// </summary>
            public void InitiateBringToFront()
            {
                bool pendingBringToFront;
                if (!s_bringToFrontFlags.TryGetValue(this, out pendingBringToFront)) pendingBringToFront = false;
                if (!pendingBringToFront)
                {
                    if (this.IsActive)
                    {
                        s_bringToFrontFlags[this] = true;
                        s_pendingBannerOverlays.Add(this);
                    }
                }
            }

            /// <summary>
            /// Runs at most every 200 ms. It works through the queue in order and stops once about
            /// 100 ms have gone by. Any leftovers stay queued for the next round and are logged.
            /// </summary>
            private void BringToFrontTimer_Tick(object sender, EventArgs e)
            {
                DateTime tickStartSystemTime = DateTime.Now;
                if ((tickStartSystemTime - m_lastBringToFrontTickTime).TotalMilliseconds > 200)
                {
                    DateTime tickRunTimeStartSystemTime = tickStartSystemTime;
                    TimeSpan tickBringToFrontDuration = TimeSpan.FromSeconds(0);
                    while (s_pendingBannerOverlays.Count > 0)
                    {
                        BannerOverlay overlay = s_pendingBannerOverlays[0];
                        s_pendingBannerOverlays.RemoveAt(0);
                        // Clearing the flag before the call lets this overlay be queued again by
                        // later ticks.
                        s_bringToFrontFlags[overlay] = false;
                        overlay.BringToFront();

                        tickBringToFrontDuration = DateTime.Now - tickRunTimeStartSystemTime;
                        if (tickBringToFrontDuration.TotalMilliseconds > 100) break;
                    }
                    if (s_pendingBannerOverlays.Count > 0) Logger.Log(Logger.LogType.Debug, "Banner bring to front: {0} left, duration {1}ms", s_pendingBannerOverlays.Count, (Int32)tickBringToFrontDuration.TotalMilliseconds);
                    m_lastBringToFrontTickTime = DateTime.Now;
                }
            }

            /// <summary>
            /// Inactive overlays skip the call and keep m_isInFront unchanged, so Show still will
            /// not reveal them.
            /// </summary>
            public void BringToFront()
            {
                if (!IsActive) return; // no BringToFront necessary for hidden overlays
                m_bannerOverlayForm.BringToFront();
                m_isInFront = true;
            }
        }
    }
}
