/*
 * Defines XML records for a CTQ test report and builds the string keys that identify and merge
 * them. A CTQTestReport holds one CTQTestSetupInfo and a list of CTQTestRampRunCollection objects.
 * The setup info carries the model, software version, cameo aspect, rendering mode and ordered
 * lists of display and vocs infos. Each collection pairs one CTQTestRampInfo with runs held in a
 * sorted dictionary keyed by end time. Every class writes itself to a string with XmlSerializer in
 * Serialize, and its static Deserialize returns null on any failure. ToKey strings decide
 * identity: a report merges collections whose ramp info keys match, and a run is skipped when its
 * end-time key is already stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Britetec.VidosLite.Viewer
{
    /// <summary>
    /// Display info for one line: its resolution, display rate and render rate, read and written as
    /// the TestDisplayInfo element.
    /// </summary>
    [XmlRoot(ElementName = "TestDisplayInfo")]
    public class CTQTestDisplayInfo
    {
        #region ctor, dtor and creators

        public CTQTestDisplayInfo(int line, int width, int height, int displayRateHz, int renderRateHz)
        {
            this.Line = line;
            this.Width = width;
            this.Height = height;
            this.DisplayRateHz = displayRateHz;
            this.RenderRateHz = renderRateHz;
        }

        // serializing only

        public CTQTestDisplayInfo()
        {
            // XmlSerializer needs this public parameterless constructor. It starts from all zeros
            // and then assigns each element it reads through the property setters, so any element
            // missing from the XML stays 0.
            this.Line = 0;
            this.Width = 0;
            this.Height = 0;
            this.DisplayRateHz = 0;
            this.RenderRateHz = 0;
        }

        #endregion ctor, dtor and creators

        #region properties

        // When you need to serialize a private field or a read-only property as an XML element or attribute you can apply this attribute to the public property that wraps the private member. 
        // See http://msdn.microsoft.com/en-us/library/system.xml.serialization.xmlelementattribute(v=vs.110).aspx

        [XmlElement(ElementName = "Line")]
        public int Line { get; set; }

        [XmlElement(ElementName = "Width")]
        public int Width { get; set; }

        [XmlElement(ElementName = "Height")]
        public int Height { get; set; }

        [XmlElement(ElementName = "DisplayRateHz")]
        public int DisplayRateHz { get; set; }

        [XmlElement(ElementName = "RenderRateHz")]
        public int RenderRateHz { get; set; }

        #endregion properties

        #region methods

        public string ToKey()
        {
            return string.Format("{0:D2}{1:D4}{2:D4}{3:D2}{4:D2}", this.Line, this.Width, this.Height, this.DisplayRateHz, this.RenderRateHz);
        }

        public override string ToString()
        {
            return string.Format("[display info, {0}, {1}x{2}@{3}Hz, render rate {4}Hz]", this.Line, this.Width, this.Height, this.DisplayRateHz, this.RenderRateHz);
        }

        /// <summary>
        /// Writes through a StringWriter, so the XML declaration in the returned text names UTF-16
        /// encoding. Element names come from the XmlRoot and XmlElement attributes.
        /// </summary>
        public string Serialize()
        {
            StringWriter stringWriter = new System.IO.StringWriter();
            XmlSerializer serializer = new XmlSerializer(this.GetType());
            serializer.Serialize(stringWriter, this);
            return stringWriter.ToString();
        }

        /// <summary>
        /// The catch-all turns malformed XML, a wrong root element, a null string or any other
        /// failure into a null return. Callers must check for null; no exception reaches them.
        /// </summary>
        public static CTQTestDisplayInfo Deserialize(string str)
        {
            try
            {
                StringReader sr = new System.IO.StringReader(str);
                XmlSerializer xs = new XmlSerializer(typeof(CTQTestDisplayInfo));
                return (CTQTestDisplayInfo)xs.Deserialize(sr);
            }
            catch
            {
                return null;
            }
        }

        #endregion
    }

    /// <summary>
    /// Vocs info for one line and encoder: the two divisors, the stream resolution, the frame rate
    /// and the bit rate.
    /// </summary>
    [XmlRoot(ElementName = "TestVocsInfo")]
    public class CTQTestVocsInfo
    {
        #region ctor, dtor and creators

        public CTQTestVocsInfo(int line, int encoder, int sizeDivisor, int rateDivisor, int width, int height, int frameRateFps, int bitRateKbps)
        {
            this.Line = line;
            this.Encoder = encoder;
            this.SizeDivisor = sizeDivisor;
            this.RateDivisor = rateDivisor;
            this.Width = width;
            this.Height = height;
            this.FrameRateFps = frameRateFps;
            this.BitRateKbps = bitRateKbps;
        }

        // serializing only

        public CTQTestVocsInfo()
        {
            // Zero defaults for XmlSerializer, as in the display info; any int element absent from
            // the XML stays 0.
            this.Line = 0;
            this.Encoder = 0;
            this.SizeDivisor = 0;
            this.RateDivisor = 0;
            this.Width = 0;
            this.Height = 0;
            this.FrameRateFps = 0;
            this.BitRateKbps = 0;
        }

        #endregion ctor, dtor and creators

        #region properties

        // When you need to serialize a private field or a read-only property as an XML element or attribute you can apply this attribute to the public property that wraps the private member. 
        // See http://msdn.microsoft.com/en-us/library/system.xml.serialization.xmlelementattribute(v=vs.110).aspx

        [XmlElement(ElementName = "Line")]
        public int Line { get; set; }

        [XmlElement(ElementName = "Encoder")]
        public int Encoder { get; set; }

        [XmlElement(ElementName = "Width")]
        public int Width { get; set; }

        [XmlElement(ElementName = "Height")]
        public int Height { get; set; }

        [XmlElement(ElementName = "SizeDivisor")]
        public int SizeDivisor { get; set; }

        [XmlElement(ElementName = "RateDivisor")]
        public int RateDivisor { get; set; }

        [XmlElement(ElementName = "FrameRateFps")]
        public int FrameRateFps { get; set; }

        [XmlElement(ElementName = "BitRateKbps")]
        public int BitRateKbps { get; set; }

        #endregion properties

        #region methods

        public string ToKey()
        {
            return string.Format("{0:D2}{1:D2}{2:D2}{3:D2}{4:D4}{5:D4}{6:D2}{7:D6}", this.Line, this.Encoder, this.SizeDivisor, this.RateDivisor, this.Width, this.Height, this.FrameRateFps, this.BitRateKbps);
        }

        public override string ToString()
        {
            return string.Format("[vocs info, {0}.{1}, size/{2}, rate/{3}, {4}x{5}@{6}fps, {7}kbps]", this.Line, this.Encoder, this.SizeDivisor, this.RateDivisor, this.Width, this.Height, this.FrameRateFps, this.BitRateKbps);
        }

        public string Serialize()
        {
            StringWriter stringWriter = new System.IO.StringWriter();
            XmlSerializer serializer = new XmlSerializer(this.GetType());
            serializer.Serialize(stringWriter, this);
            return stringWriter.ToString();
        }

        /// <summary>
        /// Same null-on-any-failure contract as the display info's Deserialize.
        /// </summary>
        public static CTQTestVocsInfo Deserialize(string str)
        {
            try
            {
                StringReader sr = new System.IO.StringReader(str);
                XmlSerializer xs = new XmlSerializer(typeof(CTQTestVocsInfo));
                return (CTQTestVocsInfo)xs.Deserialize(sr);
            }
            catch
            {
                return null;
            }
        }

        #endregion methods
    }

    /// <summary>
    /// Test setup: model, software version, cameo aspect and rendering mode, plus the ordered
    /// display and vocs info lists that are folded into its key.
    /// </summary>
    [XmlRoot(ElementName = "TestSetupInfo")]
    public class CTQTestSetupInfo
    {
        #region ctor, dtor and creators

        public CTQTestSetupInfo(string model, string softwareVersion, int cameoAspectX, int cameoAspectY, RenderingModeType renderingMode)
        {
            // Spaces are stripped from the model, so keys built from it contain none. A null model
            // throws here.
            this.Model = model.Replace(" ", "");
            this.SoftwareVersion = softwareVersion;
            this.CameoAspectX = cameoAspectX;
            this.CameoAspectY = cameoAspectY;
            this.RenderingMode = renderingMode;
        }

        // serializing only

        public CTQTestSetupInfo()
        {
            // Defaults used when XmlSerializer builds the object; RenderingMode stays
            // RenderingModeType.Default if the element is absent.
            this.Model = "";
            this.SoftwareVersion = "";
            this.CameoAspectX = 0;
            this.CameoAspectY = 0;
            this.RenderingMode = RenderingModeType.Default;
        }

        #endregion ctor, dtor and creators

        /// <summary>
        /// Appends in call order and does not filter duplicates. ToKey and ToString walk the list
        /// in that order, so adding the same infos in another order gives a different key.
        /// </summary>
        public void AddTestDisplayInfo(CTQTestDisplayInfo testDisplayInfo)
        {
            m_testDisplayInfos.Add(testDisplayInfo);
        }

        public void AddTestVocsInfo(CTQTestVocsInfo testVocsInfo)
        {
            m_testVocsInfos.Add(testVocsInfo);
        }

        #region properties

        // When you need to serialize a private field or a read-only property as an XML element or attribute you can apply this attribute to the public property that wraps the private member. 
        // See http://msdn.microsoft.com/en-us/library/system.xml.serialization.xmlelementattribute(v=vs.110).aspx

        [XmlElement(ElementName = "Model")]
        public string Model { get; set; }

        [XmlElement(ElementName = "SoftwareVersion")]
        public string SoftwareVersion { get; set; }

        [XmlElement(ElementName = "CameoAspectX")]
        public int CameoAspectX { get; set; }

        [XmlElement(ElementName = "CameoAspectY")]
        public int CameoAspectY { get; set; }

        [XmlElement(ElementName = "RenderingMode")]
        public RenderingModeType RenderingMode { get; set; }

        /// <summary>
        /// The getter hands out a copy, so editing the returned array changes nothing; use
        /// AddTestDisplayInfo to add entries. The setter, which XmlSerializer uses when reading,
        /// replaces the list with a copy of the array, and null empties the list.
        /// </summary>
        [XmlArray(ElementName = "TestDisplayInfos"), XmlArrayItem(ElementName = "TestDisplayInfo")]
        public CTQTestDisplayInfo[] TestDisplayInfos
        {
            get { return m_testDisplayInfos.ToArray(); }
            set
            {
                if (value == null)
                    m_testDisplayInfos.Clear();
                else
                    m_testDisplayInfos = new List<CTQTestDisplayInfo>(value);
            }
        }

        /// <summary>
        /// Same copy-out getter and copy-in setter as TestDisplayInfos.
        /// </summary>
        [XmlArray(ElementName = "TestVocsInfos"), XmlArrayItem(ElementName = "TestVocsInfo")]
        public CTQTestVocsInfo[] TestVocsInfos
        {
            get { return m_testVocsInfos.ToArray(); }
            set
            {
                if (value == null)
                    m_testVocsInfos.Clear();
                else
                    m_testVocsInfos = new List<CTQTestVocsInfo>(value);
            }
        }

        #endregion properties

        #region methods

        /// <summary>
        /// Builds Model_SoftwareVersion_XxY_RenderingMode, then appends one underscore-prefixed key
        /// for each display info and then for each vocs info. A setup with two displays and no vocs
        /// infos therefore ends in two underscore-prefixed fourteen-digit display keys. Two setups
        /// share a key only when all these fields and both list orders match.
        /// </summary>
        public string ToKey()
        {
            StringBuilder stringBuilder = new System.Text.StringBuilder();
            stringBuilder.AppendFormat("{0}_{1}_{2}x{3}_{4}", Model, SoftwareVersion, CameoAspectX, CameoAspectY, RenderingMode.ToString());
            foreach (CTQTestDisplayInfo testDisplayInfo in m_testDisplayInfos)
                stringBuilder.AppendFormat("_{0}", testDisplayInfo.ToKey());
            foreach (CTQTestVocsInfo testVocsInfo in m_testVocsInfos)
                stringBuilder.AppendFormat("_{0}", testVocsInfo.ToKey());
            return stringBuilder.ToString();
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = new System.Text.StringBuilder();
            // The resolution tag looks only at the first display: a width above 1920 prints UHD,
            // so 3840 gives UHD and 1920 gives FHD. Indexing element 0 requires at least one
            // display info to have been added; otherwise this throws ArgumentOutOfRangeException.
            stringBuilder.AppendFormat("[setup info, {0}, {1}, {2} display(s), {3}, cameo aspect {4}:{5}, {6}]", Model, SoftwareVersion, m_testDisplayInfos.Count, (m_testDisplayInfos[0].Width > 1920) ? "UHD" : "FHD", CameoAspectX, CameoAspectY, RenderingMode.ToString());
            foreach (CTQTestDisplayInfo testDisplayInfo in m_testDisplayInfos)
                stringBuilder.AppendFormat(", {0}", testDisplayInfo.ToString());
            foreach (CTQTestVocsInfo testVocsInfo in m_testVocsInfos)
                stringBuilder.AppendFormat(", {0}", testVocsInfo.ToString());
            return stringBuilder.ToString();
        }

        public string Serialize()
        {
            StringWriter stringWriter = new System.IO.StringWriter();
            XmlSerializer serializer = new XmlSerializer(this.GetType());
            serializer.Serialize(stringWriter, this);
            return stringWriter.ToString();
        }

        public static CTQTestSetupInfo Deserialize(string str)
        {
            try
            {
                StringReader sr = new System.IO.StringReader(str);
                XmlSerializer xs = new XmlSerializer(typeof(CTQTestSetupInfo));
                return (CTQTestSetupInfo)xs.Deserialize(sr);
            }
            catch
            {
                return null;
            }
        }

        #endregion methods

        /// <summary>
        /// Backing lists for the XML array properties. They start empty, so the Add methods and
        /// ToKey work on a freshly constructed object.
        /// </summary>
        private List<CTQTestDisplayInfo> m_testDisplayInfos = new List<CTQTestDisplayInfo>();
        private List<CTQTestVocsInfo> m_testVocsInfos = new List<CTQTestVocsInfo>();
    }

    /// <summary>
    /// One ramp configuration: whether vocs is active, the codec and GOP structure strings, the
    /// resolution, the frame rate and the bit rate. Its key groups ramp runs into collections.
    /// </summary>
    [XmlRoot(ElementName = "TestRampInfo")]
    public class CTQTestRampInfo
    {
        #region ctor, dtor and creators

        public CTQTestRampInfo(bool vocsActive, string codec, string gopStructure, int width, int height, int frameRateFps, int bitRateKbps)
        {
            this.VocsActive = vocsActive;
            this.Codec = codec;
            this.GopStructure = gopStructure;
            this.Width = width;
            this.Height = height;
            this.FrameRateFps = frameRateFps;
            this.BitRateKbps = bitRateKbps;
        }

        // serializing only

        public CTQTestRampInfo()
        {
            this.VocsActive = false;
            this.Codec = "";
            this.GopStructure = "";
            this.Width = 0;
            this.Height = 0;
            this.FrameRateFps = 0;
            this.BitRateKbps = 0;
        }

        #endregion ctor, dtor and creators

        #region properties

        // When you need to serialize a private field or a read-only property as an XML element or attribute you can apply this attribute to the public property that wraps the private member. 
        // See http://msdn.microsoft.com/en-us/library/system.xml.serialization.xmlelementattribute(v=vs.110).aspx

        [XmlElement(ElementName = "VocsActive")]
        public bool VocsActive { get; set; }

        [XmlElement(ElementName = "Codec")]
        public string Codec { get; set; }

        [XmlElement(ElementName = "GopStructure")]
        public string GopStructure { get; set; }

        [XmlElement(ElementName = "Width")]
        public int Width { get; set; }

        [XmlElement(ElementName = "Height")]
        public int Height { get; set; }

        [XmlElement(ElementName = "FrameRateFps")]
        public int FrameRateFps { get; set; }

        [XmlElement(ElementName = "BitRateKbps")]
        public int BitRateKbps { get; set; }

        #endregion properties

        #region methods

        public string ToKey()
        {
            // The bool prints as True or False, the two strings go in unpadded, and the padded
            // numbers follow. For example, vocs on, codec H264, GOP IP, 1920x1080, 30 fps and 4000
            // kbps give "TrueH264IP1920108030004000".
            return string.Format("{0}{1}{2}{3:D4}{4:D4}{5:D2}{6:D6}", this.VocsActive, this.Codec, this.GopStructure, this.Width, this.Height, this.FrameRateFps, this.BitRateKbps);
        }

        public override string ToString()
        {
            return string.Format("[ramp info, vocs {0}, {1}, {2}, {3}x{4}@{5}fps, {6}kbps]", this.VocsActive ? "on" : "off", this.Codec, this.GopStructure, this.Width, this.Height, this.FrameRateFps, this.BitRateKbps);
        }

        public string Serialize()
        {
            StringWriter stringWriter = new System.IO.StringWriter();
            XmlSerializer serializer = new XmlSerializer(this.GetType());
            serializer.Serialize(stringWriter, this);
            return stringWriter.ToString();
        }

        public static CTQTestRampInfo Deserialize(string str)
        {
            try
            {
                StringReader sr = new System.IO.StringReader(str);
                XmlSerializer xs = new XmlSerializer(typeof(CTQTestRampInfo));
                return (CTQTestRampInfo)xs.Deserialize(sr);
            }
            catch
            {
                return null;
            }
        }

        #endregion methods
    }

    /// <summary>
    /// Result of one ramp run: end time, video count, temperature, whether thermal equilibrium was
    /// reached, and memory load.
    /// </summary>
    [XmlRoot(ElementName = "TestRampRun")]
    public class CTQTestRampRun
    {
        #region ctor, dtor and creators

        public CTQTestRampRun(DateTime endTime, int videoCount, int temperature, bool thermalEquilibrium, int memoryLoadInPercent)
        {
            // The end time is stored as text: eight date digits, underscore, six time digits on a
            // 24-hour clock, underscore, three millisecond digits. Every part has a fixed width,
            // so sorting these strings orders the runs by time. Runs that end in the same
            // millisecond get the same key.
            this.EndTime = string.Format("{0}_{1:D3}", endTime.ToString("yyyyMMdd_HHmmss"), endTime.Millisecond);
            this.VideoCount = videoCount;
            this.Temperature = temperature;
            this.ThermalEquilibrium = thermalEquilibrium;
            this.MemoryLoadInPercent = memoryLoadInPercent;
        }

        // serializing only

        public CTQTestRampRun()
        {
            // A run read from XML without an EndTime element keeps this empty string as its key.
            this.EndTime = "";
            this.VideoCount = 0;
            this.Temperature = 0;
            this.ThermalEquilibrium = false;
            this.MemoryLoadInPercent = 0;
        }

        #endregion ctor, dtor and creators

        #region properties

        // When you need to serialize a private field or a read-only property as an XML element or attribute you can apply this attribute to the public property that wraps the private member. 
        // See http://msdn.microsoft.com/en-us/library/system.xml.serialization.xmlelementattribute(v=vs.110).aspx

        [XmlElement(ElementName = "EndTime")]
        public string EndTime { get; set; }

        [XmlElement(ElementName = "VideoCount")]
        public int VideoCount { get; set; }

        [XmlElement(ElementName = "Temperature")]
        public int Temperature { get; set; }

        [XmlElement(ElementName = "ThermalEquilibrium")]
        public bool ThermalEquilibrium { get; set; }

        [XmlElement(ElementName = "MemoryLoadInPercent")]
        public int MemoryLoadInPercent { get; set; }

        #endregion properties

        #region methods

        /// <summary>
        /// The key is the formatted end time alone. Two runs count as the same run whenever their
        /// end times match, whatever their other fields say.
        /// </summary>
        public string ToKey()
        {
            return EndTime;
        }

        public override string ToString()
        {
            return string.Format("[ramp run, video count {0}, temperature {1}C, {2} thermal equilibrium, memory load {3}%, end time {4}]", this.VideoCount, this.Temperature, this.ThermalEquilibrium ? "in" : "before", this.MemoryLoadInPercent, this.EndTime);
        }

        public string Serialize()
        {
            StringWriter stringWriter = new System.IO.StringWriter();
            XmlSerializer serializer = new XmlSerializer(this.GetType());
            serializer.Serialize(stringWriter, this);
            return stringWriter.ToString();
        }

        public static CTQTestRampRun Deserialize(string str)
        {
            try
            {
                StringReader sr = new System.IO.StringReader(str);
                XmlSerializer xs = new XmlSerializer(typeof(CTQTestRampRun));
                return (CTQTestRampRun)xs.Deserialize(sr);
            }
            catch
            {
                return null;
            }
        }

        #endregion methods
    }

    /// <summary>
    /// Groups the runs recorded for one ramp info. A sorted dictionary holds them, so TestRampRuns
    /// returns them in end-time order.
    /// </summary>
    [XmlRoot(ElementName = "TestRampRunCollection")]
    public class CTQTestRampRunCollection
    {
        #region ctor, dtor and creators

        public CTQTestRampRunCollection(CTQTestRampInfo testRampInfo)
        {
            this.TestRampInfo = testRampInfo;
        }

        // serializing only

        public CTQTestRampRunCollection()
        {
            // TestRampInfo stays null until XmlSerializer fills it. CTQTestReport reads
            // TestRampInfo.ToKey() on every stored collection, so a collection without one makes
            // the report's lookup throw NullReferenceException.
            this.TestRampInfo = null;
        }

        #endregion ctor, dtor and creators

        /// <summary>
        /// Keeps the first run for each end-time key: a later run with the same key is not stored,
        /// and duplicate comes back true. A null run throws when its key is read.
        /// </summary>
        public void AddTestRampRun(CTQTestRampRun testRampRun, out bool duplicate)
        {
            duplicate = false;
            string key = testRampRun.ToKey();
            if (m_testRampRuns.ContainsKey(key))
                duplicate = true;
            else
                m_testRampRuns[key] = testRampRun;
        }

        #region properties

        // When you need to serialize a private field or a read-only property as an XML element or attribute you can apply this attribute to the public property that wraps the private member. 
        // See http://msdn.microsoft.com/en-us/library/system.xml.serialization.xmlelementattribute(v=vs.110).aspx

        [XmlElement(ElementName = "TestRampInfo")]
        public CTQTestRampInfo TestRampInfo { get; set; }

        [XmlArray(ElementName = "TestRampRuns"), XmlArrayItem(ElementName = "TestRampRun")]
        public CTQTestRampRun[] TestRampRuns
        {
            // Copies the values into a new array in ascending key order. Changing that array does
            // not add or remove stored runs.
            get { return new List<CTQTestRampRun>(m_testRampRuns.Values).ToArray(); }
            set
            {
                // Clearing first makes the setter replace the runs rather than extend them. Unlike
                // AddTestRampRun, the indexer here overwrites, so among runs that share an end
                // time the last in the array wins. The array read back can then be shorter than
                // the one written.
                m_testRampRuns.Clear();
                if (value != null)
                {
                    foreach (CTQTestRampRun testRampRun in value)
                        m_testRampRuns[testRampRun.ToKey()] = testRampRun;
                }
            }
        }

        #endregion properties

        #region methods

        public string Serialize()
        {
            StringWriter stringWriter = new System.IO.StringWriter();
            XmlSerializer serializer = new XmlSerializer(this.GetType());
            serializer.Serialize(stringWriter, this);
            return stringWriter.ToString();
        }

        public static CTQTestRampRunCollection Deserialize(string str)
        {
            try
            {
                StringReader sr = new System.IO.StringReader(str);
                XmlSerializer xs = new XmlSerializer(typeof(CTQTestRampRunCollection));
                return (CTQTestRampRunCollection)xs.Deserialize(sr);
            }
            catch
            {
                return null;
            }
        }

        #endregion methods

        /// <summary>
        /// Keyed by CTQTestRampRun.ToKey(), the formatted end time.
        /// </summary>
        private SortedDictionary<string, CTQTestRampRun> m_testRampRuns = new SortedDictionary<string, CTQTestRampRun>();
    }

    /// <summary>
    /// Top-level report: one setup info and the ramp run collections measured with it, each
    /// collection identified by its ramp info key.
    /// </summary>
    [XmlRoot(ElementName = "TestReport")]
    public class CTQTestReport
    {
        #region ctor, dtor and creators

        public CTQTestReport(CTQTestSetupInfo testSetupInfo)
        {
            this.TestSetupInfo = testSetupInfo;
        }

        // serializing only

        public CTQTestReport()
        {
            this.TestSetupInfo = null;
        }
        #endregion ctor, dtor and creators

        /// <summary>
        /// Linear search comparing each collection's ramp info key with the given key; it returns
        /// the first match. AddTestRampRunCollection keeps keys unique, but a list assigned through
        /// TestRampRunCollections is taken as it is.
        /// </summary>
        private bool TryGet(string testRampRunCollectionKey, out CTQTestRampRunCollection testRampRunCollection)
        {
            testRampRunCollection = null;
            foreach (CTQTestRampRunCollection c in m_testRampRunCollections)
            {
                if (c.TestRampInfo.ToKey() == testRampRunCollectionKey)
                {
                    testRampRunCollection = c;
                    return true;
                }
            }
            return false;
        }

        public void AddTestRampRunCollection(CTQTestRampRunCollection testRampRunCollection, out bool duplicate)
        {
            // duplicate starts true and is ANDed with each run's result, so it ends true only when
            // every incoming run was already present. Merging three runs of which two are stored
            // gives true, true, false, so the result is false. A matching collection with no runs
            // leaves it true.
            duplicate = true;
            string key = testRampRunCollection.TestRampInfo.ToKey();
            CTQTestRampRunCollection trrC;
            // When a collection with the same ramp info key exists, the incoming runs are merged
            // into it one by one. The incoming collection object itself is not stored.
            if (TryGet(key, out trrC))
            {
                CTQTestRampRun[] trrs = testRampRunCollection.TestRampRuns;
                foreach (CTQTestRampRun trr in trrs)
                {
                    bool d;
                    trrC.AddTestRampRun(trr, out d);
                    duplicate = duplicate & d;
                }
            }
            else
            {
                // A new key stores the caller's collection object itself, so later changes the
                // caller makes to it show up in the report.
                m_testRampRunCollections.Add(testRampRunCollection);
                duplicate = false;
            }
        }

        #region properties

        // When you need to serialize a private field or a read-only property as an XML element or attribute you can apply this attribute to the public property that wraps the private member. 
        // See http://msdn.microsoft.com/en-us/library/system.xml.serialization.xmlelementattribute(v=vs.110).aspx

        [XmlElement(ElementName = "TestSetupInfo")]
        public CTQTestSetupInfo TestSetupInfo { get; set; }

        [XmlArray(ElementName = "TestRampRunCollections"), XmlArrayItem(ElementName = "TestRampRunCollection")]
        public CTQTestRampRunCollection[] TestRampRunCollections
        {
            // Copy-out getter and copy-in setter as in CTQTestSetupInfo. The setter does no key
            // check, so XML holding two collections with the same ramp info key keeps both.
            get { return m_testRampRunCollections.ToArray(); }
            set
            {
                if (value == null)
                    m_testRampRunCollections.Clear();
                else
                    m_testRampRunCollections = new List<CTQTestRampRunCollection>(value);
            }
        }

        #endregion properties

        #region methods

        /// <summary>
        /// Serializes the whole tree through the array properties: the setup info with its display
        /// and vocs arrays, then each collection with its ramp info and runs.
        /// </summary>
        public string Serialize()
        {
            StringWriter stringWriter = new System.IO.StringWriter();
            XmlSerializer serializer = new XmlSerializer(this.GetType());
            serializer.Serialize(stringWriter, this);
            return stringWriter.ToString();
        }

        /// <summary>
        /// Returns null on any failure, including an error anywhere inside a nested element.
        /// </summary>
        public static CTQTestReport Deserialize(string str)
        {
            try
            {
                StringReader sr = new System.IO.StringReader(str);
                XmlSerializer xs = new XmlSerializer(typeof(CTQTestReport));
                return (CTQTestReport)xs.Deserialize(sr);
            }
            catch
            {
                return null;
            }
        }

        #endregion methods

        private List<CTQTestRampRunCollection> m_testRampRunCollections = new List<CTQTestRampRunCollection>();
    }
}
