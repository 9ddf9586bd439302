/*
 * Drives video onto the output lines and channels of a monitor wall from a one-second timer, in a
 * mode chosen from the command-line arguments. In salvo mode, registered Salvo objects per line
 * and coder choose the next encoder, and ConnectVideo connects devices on demand. The performance
 * test adds one stream at a time per video until overload, the coder limit or the layout limit
 * ends the ramp, and writes results. The random test and the restricted-random and well-defined
 * tests play sources and layouts; the last two are built from XML test description files that
 * InitTest loads and cross-checks. Timer_Tick dispatches to the current mode's step method, and
 * the steps share m_elapsedS, the device maps and the pending connect and disconnect counters.
 * Every access to m_salvos holds m_salvoMutex, and overload is judged from the SDK's global frame
 * statistics read through m_core.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Bosch.VideoSDK;
using Bosch.VideoSDK.Device;
using Bosch.VideoSDK.GCALib;
using Bosch.VideoSDK.Live;
using Britetec.Util;

namespace Britetec.VidosLite.Viewer
{
    public partial class Stimulator
    {
        /// <summary>
        /// Starts in salvo mode. The constructor switches to a test mode only when arguments are
        /// given, and InitTest falls back to salvo mode whenever a test file set cannot be used.
        /// </summary>
        private StimulatorMode m_mode = StimulatorMode.Salvo;

        private string m_monitorWallUrl = "127.0.0.1";
        /// <summary>
        /// Frame-rate cap of the video SDK display, passed to the constructor. Only positive values
        /// take effect: they turn on the aborted-render-job correction in DeviceIsInOverload and
        /// the "max fps" note in LogReport.
        /// </summary>
        private int m_videoSdkFrameRateLimitHz = -1;
        private int m_numExpectedConnections = 0;
        private int m_numConnections = 0;

        private Core m_core = new CoreClass();
        private DeviceConnector m_deviceConnector = new DeviceConnectorClass();
        /// <summary>
        /// Monitor wall device whose VideoOutputs and Channels are addressed with 1-based indices
        /// throughout; only SetLayout tests it for null.
        /// </summary>
        private DeviceProxy m_monitorWall = null;
        /// <summary>
        /// Set by ReadStatistics when the SDK reports any hardware H.264 or H.265 decoder. It
        /// switches the overload threshold in DeviceIsInOverload from 1/20 to 1/3 of the received
        /// frames.
        /// </summary>
        private bool m_isHardwareDecoder = false;
        /// <summary>
        /// Per device URL, whether ConnectVideo has started an asynchronous connect. While an entry
        /// is true, later requests for the same URL do not start another ConnectAsync.
        /// </summary>
        private Dictionary<string, bool> m_connecting = new Dictionary<string, bool>();
        /// <summary>
        /// Connected device proxies by URL. ConnectVideo streams only from a URL found here, and
        /// DoSalvoStep disconnects and removes every entry that no salvo still refers to. The
        /// random and test-file modes pick their sources from this map.
        /// </summary>
        private Dictionary<string, DeviceProxy> m_devices = new Dictionary<string, DeviceProxy>();
        private List<VideoOutputChannel> m_videoOutputChannels = new List<VideoOutputChannel>();

        /// <summary>
        /// Windows Forms timer, so Timer_Tick runs on the UI message thread. The constructor sets a
        /// 1000 ms interval, which makes each tick one second of m_elapsedS.
        /// </summary>
        private System.Windows.Forms.Timer m_timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Seconds of test time. Timer_Tick adds one after each tick, except when the performance
        /// step returns false, so in that mode it counts only ticks where the ramp went on. The
        /// performance step also sets it back to 0 at the start of each ramp.
        /// </summary>
        private int m_elapsedS = 0;
        /// <summary>
        /// Seeded from the clock ticks cast to int. It picks random layouts and sources in the
        /// random modes and start positions within source salvos.
        /// </summary>
        private Random m_random = new Random((int)DateTime.Now.Ticks);

        /// <summary>
        /// Source URLs gathered by the constructor from url= arguments, from the .mp4 files of the
        /// Videos directory or from the loaded test sources.
        /// </summary>
        private List<string> m_deviceUrls = new List<string>();
        /// <summary>
        /// Prog id per URL. ConnectVideo prefers an entry here over the encoder's own ProgId, even
        /// when the entry is empty.
        /// </summary>
        private Dictionary<string, string> m_progIds = new Dictionary<string, string>();

        /// <summary>
        /// Per-video data for the performance test, all keyed by the same int key. The ramp takes
        /// the key at position m_videoIndex in the ascending key list of m_sortedWidths and reads
        /// device, size, bit rate, frame rate, GOP structure and codec for that key.
        /// </summary>
        private SortedDictionary<int, DeviceProxy> m_sortedDevices = new SortedDictionary<int, DeviceProxy>();
        private SortedDictionary<int, int> m_sortedWidths = new SortedDictionary<int, int>();
        private SortedDictionary<int, int> m_sortedHeights = new SortedDictionary<int, int>();
        private SortedDictionary<int, int> m_sortedBitRates = new SortedDictionary<int, int>();
        private SortedDictionary<int, int> m_sortedFrameRates = new SortedDictionary<int, int>();
        private SortedDictionary<int, string> m_sortedGopStructures = new SortedDictionary<int, string>();
        private SortedDictionary<int, string> m_sortedCodecs = new SortedDictionary<int, string>();

        /// <summary>
        /// Seconds between random layout changes in the random test; a positive layout= argument
        /// sets it.
        /// </summary>
        private int m_layoutCycleTimeS = 20;
        /// <summary>
        /// Length in seconds of a ramp step in the performance test and of a source change in the
        /// random test, counted in m_elapsedS.
        /// </summary>
        private int m_salvoCycleTimeS = 5;
        /// <summary>
        /// Caps the number of output lines any test mode uses, even if the wall has more.
        /// </summary>
        private int m_maxLine = 4;
        /// <summary>
        /// Per-line stream cap. The performance ramp ends once the last line reaches it, and the
        /// random test fills no more channels per line than this.
        /// </summary>
        private int m_maxCoder = 30;
        /// <summary>
        /// Frame rate of the video under test, set on every performance step from
        /// m_sortedFrameRates. DeviceIsInOverload compares the measured rate with 80 percent of it.
        /// </summary>
        private int m_expectedFrameRate = 0;

        /// <summary>
        /// True whenever any argument was given; Timer_Tick then logs the statistics on every
        /// advancing tick.
        /// </summary>
        private bool m_writeLog = false;
        /// <summary>
        /// Log for statistics lines and for loading test files. It is null when no arguments were
        /// given or the file could not be created, and every write checks for null.
        /// </summary>
        private StreamWriter m_logWriter = null;
        /// <summary>
        /// Performance result file with a time stamp in its name; null when it cannot be created.
        /// </summary>
        private StreamWriter m_resultWriter = null;
        /// <summary>
        /// Streams connected in the current ramp, which is also the 1-based number of the latest
        /// stream added.
        /// </summary>
        private int m_numVideos = 0;
        /// <summary>
        /// Latest ramp result per resolution key, that is, the stream count counted as supported
        /// when the ramp ended.
        /// </summary>
        private Dictionary<int, int> m_numSupportedVideos = new Dictionary<int, int>();
        /// <summary>
        /// Highest result ever recorded per key, kept by AddToNumSupportedVideosHistory.
        /// </summary>
        private Dictionary<int, int> m_maxNumSupportedVideos = new Dictionary<int, int>();
        /// <summary>
        /// Every result per key in recording order; LogReport prints them newest first.
        /// </summary>
        private Dictionary<int, List<int>> m_numSupportedVideosHistory = new Dictionary<int, List<int>>();
        /// <summary>
        /// Temperature reading at the end of the latest ramp per key; the next map holds all sensor
        /// readings. Both feed the result lines and the summary.
        /// </summary>
        private Dictionary<int, int> m_temperaturesAtRampEnd = new Dictionary<int, int>();
        private Dictionary<int, int[]> m_allTemperaturesAtRampEnd = new Dictionary<int, int[]>();
        /// <summary>
        /// Position, in the key list of m_sortedWidths, of the video whose ramp is running. It
        /// wraps to 0 after the last key, which triggers LogReport.
        /// </summary>
        private int m_videoIndex = 0;
        /// <summary>
        /// Connects and disconnects that have been started but not yet reported by the channel
        /// events. The performance step does nothing while either count is above zero.
        /// </summary>
        private int m_numPendingConnects = 0;
        private int m_numPendingDisconnects = 0;
        /// <summary>
        /// Ticks the performance step stays idle. The statistics are reset when it reaches zero, so
        /// the next measurement starts clean.
        /// </summary>
        private int m_skipCount = 0;
        /// <summary>
        /// Ticks still to wait at a ramp step while the device reaches thermal equilibrium; zero
        /// means no wait is running.
        /// </summary>
        private int m_waitCountForThermalEquilibrium = 0;

        /// <summary>
        /// Guards m_salvos; every public salvo method and DoSalvoStep hold it for each access.
        /// </summary>
        private object m_salvoMutex = new object();
        /// <summary>
        /// Salvos by output line and then by coder (channel) id. There is at most one salvo per
        /// tile, and adding one replaces the old one.
        /// </summary>
        private Dictionary<int, Dictionary<int, Salvo>> m_salvos = new Dictionary<int, Dictionary<int, Salvo>>();

        /// <summary>
        /// Request to show Encoder on output line LineId, channel CoderId. A null Encoder makes
        /// ConnectVideo clear the channel.
        /// </summary>
        public class ConnectInfo
        {
            public int LineId = 0;
            public int CoderId = 0;
            public EncoderInfo Encoder = null;
            public ConnectInfo(int lineId, int coderId, EncoderInfo encoder)
            {
                LineId = lineId;
                CoderId = coderId;
                Encoder = encoder;
            }
        }

        /// <summary>
        /// Connect requests waiting for their device proxy, keyed by encoder URL, then output line,
        /// then coder. ConnectVideo keeps at most one request per line and coder here.
        /// </summary>
        private Dictionary<string, Dictionary<int, Dictionary<int, ConnectInfo>>> m_pendingConnectInfos = new Dictionary<string, Dictionary<int, Dictionary<int, ConnectInfo>>>();

        private string m_videosDirectoryName = "";
        private string m_testDirectoryName = "";
        /// <summary>
        /// Test description objects loaded by InitTest, each keyed by its Id. The consistency
        /// checks remove any object whose references do not resolve.
        /// </summary>
        private Dictionary<string, TestSource> m_testSources = new Dictionary<string, TestSource>();
        private Dictionary<string, TestSourceSalvo> m_testSourceSalvos = new Dictionary<string, TestSourceSalvo>();
        private Dictionary<string, TestLayout> m_testLayouts = new Dictionary<string, TestLayout>();
        private Dictionary<string, TestTile> m_testTiles = new Dictionary<string, TestTile>();
        private Dictionary<string, TestPatternSingleTile> m_testPatternsSingleTile = new Dictionary<string, TestPatternSingleTile>();
        private Dictionary<string, TestPatternMultipleTiles> m_testPatternsMultipleTiles = new Dictionary<string, TestPatternMultipleTiles>();
        private Dictionary<string, TestPatternRandom> m_testPatternsRandom = new Dictionary<string, TestPatternRandom>();
        private Dictionary<string, TestPatternWellDefined> m_testPatternsWellDefined = new Dictionary<string, TestPatternWellDefined>();
        /// <summary>
        /// Parsed test control file; null when no file was given or it did not deserialize.
        /// </summary>
        private TestControl m_testTestControl = null;
        /// <summary>
        /// Per output line, the next index into the random pattern's LayoutIds. Layouts are taken
        /// in list order, not at random.
        /// </summary>
        private Dictionary<int, int> m_restrictedRandomTestLayoutIndex = new Dictionary<int, int>();
        private Dictionary<int, string> m_testSalvoIds = new Dictionary<int, string>();
        private Dictionary<int, int> m_testSalvoIndex = new Dictionary<int, int>();
        private Dictionary<int, int> m_testNextSalvoCycleTimeS = new Dictionary<int, int>();
        /// <summary>
        /// Per output line, the next index into the well-defined pattern's PatternMultipleTilesIds.
        /// </summary>
        private Dictionary<int, int> m_wellDefinedTestPatternMultipleTilesIndex = new Dictionary<int, int>();
        /// <summary>
        /// When the frame statistics were last reset. It stays MinValue until the first reset, and
        /// until then the measured frame rate stays zero.
        /// </summary>
        private DateTime m_statisticsStartSystemTime = DateTime.MinValue;

        /// <summary>
        /// With no arguments the object stays in salvo mode with no log or result files. Any
        /// argument turns on logging and makes the performance test the default. Arguments apply in
        /// order, so a later one can override an earlier one.
        /// </summary>
        public Stimulator(string[] args, int videoSdkFrameRateLimitHz)
        {
            if (args.Length != 0)
            {
                m_writeLog = true;
                try
                {
                    if (m_logWriter != null) m_logWriter.Close();
                    // The log file name is fixed, so each run overwrites the last log; result
                    // files carry a time stamp and accumulate.
                    m_logWriter = new StreamWriter(Config.LogDir + @"\Stimulator.txt");
                }
                catch
                {
                    m_logWriter = null;
                }
                try
                {
                    if (m_resultWriter != null) m_resultWriter.Close();
                    m_resultWriter = new StreamWriter(Config.LogDir + String.Format(@"\PerformanceTestResults_{0}.txt", GetTimeStamp()));
                }
                catch
                {
                    m_resultWriter = null;
                }
                m_mode = StimulatorMode.PerformanceTest;
                
                foreach (string arg in args)
                {
                    // ctq matches in any letter case. It resets the performance test to 10 s
                    // steps, 4 lines and 30 coders, and sets DisableSingleDecodeMultipleDisplay on
                    // the display class.
                    if (arg.ToLower() == "ctq")
                    {
                        m_salvoCycleTimeS = 10;
                        m_maxLine = 4;
                        m_maxCoder = 30;
                        m_mode = StimulatorMode.PerformanceTest;
                        Britetec.VideoSDKDisplay.DisableSingleDecodeMultipleDisplay = true;
                    }
                    else
                    {
                        // Other arguments are key=value, split at the first '='. An argument
                        // without '=', or one that starts with it, is ignored, as is an unknown
                        // key. For example, maxLine=2 gives key maxLine and value 2.
                        int pos = arg.IndexOf("=");
                        if (pos > 0)
                        {
	                        string        key = arg.Substring(0, pos);
	                        string        val = arg.Substring(pos+1);
	                        if (key == "testControlFile")
	                        {
                                // InitTest loads the test files and may change the mode; the break
                                // ignores every argument after testControlFile.
                                InitTest(val);
                                break;
	                        }
	                        else if (key == "url")
	                        {
		                        m_deviceUrls.Add(val);
		                        // URLs that begin with rtsp get the RTSP device proxy prog id; all
		                        // others get an empty entry.
		                        if (val.IndexOf("rtsp") == 0) m_progIds[val] = "GCA.RTSP.DeviceProxy";
		                        else m_progIds[val] = "";
	                        }
	                        else if (key == "layout")
	                        {
		                        int layoutCycleTimeS = 0;
		                        // Only a positive whole number is taken. For example, layout=30
		                        // switches to the random test with a 30 s layout cycle. salvo,
		                        // maxLine and maxCoder follow the same rule: text that is not a
		                        // number, or a value of zero or less, keeps the default.
		                        if (Int32.TryParse(val, out layoutCycleTimeS))
		                        {
			                        if (layoutCycleTimeS > 0)
			                        {
				                        m_layoutCycleTimeS = layoutCycleTimeS;
				                        m_mode = StimulatorMode.RandomTest;
			                        }
		                        }
	                        }
	                        else if (key == "salvo")
	                        {
		                        int salvoCycleTimeS = 0;
		                        if (Int32.TryParse(val, out salvoCycleTimeS))
		                        {
			                        if (salvoCycleTimeS > 0) m_salvoCycleTimeS = salvoCycleTimeS;
		                        }
	                        }
	                        else if (key == "maxLine")
	                        {
		                        int maxLine = 0;
		                        if (Int32.TryParse(val, out maxLine))
		                        {
			                        if (maxLine > 0) m_maxLine = maxLine;
		                        }
	                        }
	                        else if (key == "maxCoder")
	                        {
		                        int maxCoder = 0;
		                        if (Int32.TryParse(val, out maxCoder))
		                        {
			                        if (maxCoder > 0) m_maxCoder = maxCoder;
		                        }
	                        }
                        }
                    }
                }
                // Salvo mode can only be reached here through InitTest rejecting the test files,
                // and then no sources are gathered.
                if (m_mode != StimulatorMode.Salvo)
                {
                    // The Videos folder is the first that exists of the working directory's Videos
                    // and C:\ to F:\Videos. If none exists, the last candidate stays set but no
                    // files are added.
                    m_videosDirectoryName = Directory.GetCurrentDirectory() + @"\Videos";
                    if (!Directory.Exists(m_videosDirectoryName)) m_videosDirectoryName = @"C:\Videos";
                    if (!Directory.Exists(m_videosDirectoryName)) m_videosDirectoryName = @"D:\Videos";
                    if (!Directory.Exists(m_videosDirectoryName)) m_videosDirectoryName = @"E:\Videos";
                    if (!Directory.Exists(m_videosDirectoryName)) m_videosDirectoryName = @"F:\Videos";
	                if (m_mode == StimulatorMode.RandomTest || m_mode == StimulatorMode.PerformanceTest)
	                {
                        if (Directory.Exists(m_videosDirectoryName))
                        {
                            string[] fileNames = Directory.GetFiles(m_videosDirectoryName, "*.mp4", SearchOption.AllDirectories);
                            foreach (string fileName in fileNames)
                            {
		                        m_deviceUrls.Add("file://" + fileName);
		                        m_progIds[m_deviceUrls[m_deviceUrls.Count-1]] = "GCA.VIP.DeviceProxy";
		                    }
		                }
	                }
	                else
	                {
		                // In the two test-file modes the sources are the loaded TestSource
		                // entries, each with its own prog id.
		                foreach (TestSource testSource in m_testSources.Values)
		                {
		                    m_deviceUrls.Add(testSource.Url);
		                    m_progIds[m_deviceUrls[m_deviceUrls.Count-1]] = testSource.ProgId;
		                }
	                }
                }
            }
            // The tick handler and the 1 s interval are set in every mode, including salvo mode.
            m_videoSdkFrameRateLimitHz = videoSdkFrameRateLimitHz;
            m_timer.Interval = 1000;
            m_timer.Tick += new EventHandler(Timer_Tick);
        }

        /// <summary>
        /// Local time as yyyyMMdd_HHmmss, then an underscore and three-digit milliseconds; used in
        /// result file names.
        /// </summary>
        private string GetTimeStamp()
        {
            DateTime myDateTime = DateTime.Now;
            return String.Format("{0}_{1:D3}", myDateTime.ToString("yyyyMMdd_HHmmss"), myDateTime.Millisecond);
        }

        /// <summary>
        /// Writes a complete example set of test description files to the given directory, built
        /// from what the machine offers. It creates a source per .mp4 file and one salvo of them
        /// all, a tile and single-tile pattern per channel of each wall output, and a layout and
        /// multiple-tiles pattern per parsable supported layout. It then adds one random pattern,
        /// one well-defined pattern and a control file that selects the well-defined one. The ids
        /// follow the schemes the test modes decode, such as tile id line*100 + coder.
        /// </summary>
        private void CreateTestExamples(string examplesDirectoryName)
        {
            if (!Directory.Exists(examplesDirectoryName)) Directory.CreateDirectory(examplesDirectoryName);

	        List<string> testSourceIds = new List<string>();
	        string testSourceSalvoId = "";
	        // Without any .mp4 file nothing more is written. Without the Videos folder the rest is
	        // still written, with an empty salvo id in the single-tile and random patterns.
	        if (Directory.Exists(m_videosDirectoryName))
            {
                string[] fileNames = Directory.GetFiles(m_videosDirectoryName, "*.mp4", SearchOption.AllDirectories);
                foreach (string fileName in fileNames)
                {
                    // The id is the file name without its folder and without .mp4; for example,
                    // ...\Videos\clip1.mp4 gives clip1.
                    string id = fileName.Substring(fileName.LastIndexOf(@"\") + 1).Replace(".mp4", "");
                    string url = @"file://" + fileName;
                    TestSource testSource = new TestSource();
                    testSource.Url = url;
                    testSource.ProgId = "GCA.VIP.DeviceProxy";
                    testSource.Line = -1;
                    testSource.Coder = 0;
                    testSource.Id = id;
                    testSource.Serialize(examplesDirectoryName);
                    testSourceIds.Add(testSource.Id);
                }
                if (testSourceIds.Count > 0)
                {
                    TestSourceSalvo testSourceSalvo = new TestSourceSalvo();
                    testSourceSalvo.SourceIds = testSourceIds.ToArray();
                    testSourceSalvo.DwellTimeS = 5;
                    testSourceSalvo.Id = String.Format("All_{0}s", testSourceSalvo.DwellTimeS);
                    testSourceSalvo.Serialize(examplesDirectoryName);
                    testSourceSalvoId = testSourceSalvo.Id;
                }
                else return;
            }
            // Output lines are numbered from 1 in the order the wall lists them, and coders from 1
            // within each line.
            int line = 1;
            List<string> patternsMultipleTilesIds = new List<string>();
            List<string> patternMultipleTilesIds = new List<string>();
	        foreach (VideoOutput videoOutput in m_monitorWall.VideoOutputs)
	        {
	            int coder = 1;
	            foreach (VideoOutputChannel videoOutputChannel in videoOutput.Channels)
		        {
		            TestTile testTile = new TestTile();
		            testTile.Line = line;
		            testTile.Coder = coder;
		            testTile.Id = "" + (testTile.Line*100 + testTile.Coder);
		            testTile.Serialize(examplesDirectoryName);
	                TestPatternSingleTile testPatternSingleTile = new TestPatternSingleTile();
	                testPatternSingleTile.TileId = testTile.Id;
	                testPatternSingleTile.SourceSalvoId = testSourceSalvoId;
	                testPatternSingleTile.Id = testTile.Id;
	                testPatternSingleTile.Serialize(examplesDirectoryName);
	                coder++;
		        }
	            foreach (DisplayLayout displayLayout in videoOutput.SupportedLayouts)
		        {
		            TestLayout testLayout = null;
		            string description = displayLayout.Description;
		            // A description that starts with Single becomes a 1x1 layout without
		            // thumbnails.
		            if (description.IndexOf("Single") == 0)
		            {
		                testLayout = new TestLayout();
		                testLayout.Line = line;
		                testLayout.Columns = 1;
		                testLayout.Rows = 1;
		                testLayout.Thumbnails = 0;
		            }
		            else
		            {
			            // Other descriptions are read as columns x rows with an optional thumbnail
			            // count. For example, "3x3, 4 thumbs" becomes "3x3,4" and the tokens 3, 3
			            // and 4. A description whose first two tokens are not numbers gets no
			            // layout.
			            string[] tokens = description.Replace("thumbs", "").Replace(" ", "").Split(new char[] {'x', ','});
			            if (tokens.Length >= 2)
			            {
			                int cols = 0;
			                if (Int32.TryParse(tokens[0], out cols))
			                {
			                    int rows = 0;
			                    if (Int32.TryParse(tokens[1], out rows))
			                    {
			                        int thumbs = 0;
			                        if (tokens.Length > 2)
			                        {
			                            if (!Int32.TryParse(tokens[2], out thumbs)) thumbs = 0;
			                        }
		                            testLayout = new TestLayout();
		                            testLayout.Line = line;
		                            testLayout.Columns = cols;
		                            testLayout.Rows = rows;
		                            testLayout.Thumbnails = thumbs;
			                    }
			                }
			            }
			        }
			        if (testLayout != null)
			        {
		                // The layout id is line_CxR_T, e.g. 2_3x3_4, and the multiple-tiles
		                // pattern reuses the same id.
		                testLayout.Id = String.Format("{0}_{1}x{2}_{3}", line, testLayout.Columns, testLayout.Rows, testLayout.Thumbnails);
		                testLayout.Serialize(examplesDirectoryName);
		                TestPatternMultipleTiles testPatternMultipleTiles = new TestPatternMultipleTiles();
		                testPatternMultipleTiles.LayoutId = testLayout.Id;
		                List<string> tileIds = new List<string>();
		                int numTiles = testLayout.Columns*testLayout.Rows + testLayout.Thumbnails;
		                for (int tile = 0; tile < numTiles; tile++) tileIds.Add("" + (line*100 + tile + 1));
		                testPatternMultipleTiles.PatternSingleTileIds = tileIds.ToArray();
		                testPatternMultipleTiles.Id = testLayout.Id;
		                testPatternMultipleTiles.Serialize(examplesDirectoryName);
                        patternsMultipleTilesIds.Add(testLayout.Id);
                        patternMultipleTilesIds.Add(testPatternMultipleTiles.Id);
                    }
		        }
		        line++;
		    }
            // The random pattern covers every example layout with a 30 s dwell and the one salvo.
            TestPatternRandom testPatternRandom = new TestPatternRandom();
            testPatternRandom.LayoutIds = patternsMultipleTilesIds.ToArray();
            testPatternRandom.SourceSalvoIds = new string[] { testSourceSalvoId };
            testPatternRandom.DwellTimeS = 30;
            testPatternRandom.Id = String.Format("All_{0}s", testPatternRandom.DwellTimeS);
            testPatternRandom.Serialize(examplesDirectoryName);
            // The well-defined pattern steps through every multiple-tiles pattern with a 30 s
            // dwell, and the control file below selects it.
            TestPatternWellDefined testPatternWellDefined = new TestPatternWellDefined();
            testPatternWellDefined.PatternMultipleTilesIds = patternMultipleTilesIds.ToArray();
            testPatternWellDefined.DwellTimeS = 30;
            testPatternWellDefined.Id = String.Format("All_{0}s", testPatternWellDefined.DwellTimeS);
            testPatternWellDefined.Serialize(examplesDirectoryName);
            TestControl testControl = new TestControl();
            testControl.Name = "Test1";
            testControl.PatternType = TestPatternTypeEnum.WellDefined;
            testControl.PatternWellDefinedId = testPatternWellDefined.Id;
            testControl.Serialize(examplesDirectoryName);
        }

        /// <summary>
        /// Reads the test control file. Unless it asks for the CTQ pattern type, it loads every XML
        /// description file in the same directory, drops those whose references do not resolve and
        /// picks the test mode from the control file's pattern type. Any exception, such as an
        /// unreadable file, falls back to salvo mode, and so do a missing pattern and an unknown
        /// pattern type.
        /// </summary>
        private void InitTest(string testControlFileName)
        {
            try
            {
                m_testTestControl = null;
                StreamReader reader = new StreamReader(testControlFileName);
                string xml = reader.ReadToEnd();
                reader.Close();
                // A control file that does not deserialize leaves the mode as the constructor set
                // it.
                m_testTestControl = TestControl.Deserialize(xml);
                if (m_testTestControl != null)
                {
	                // CTQ uses the same settings as the ctq argument and needs no other files.
	                if (m_testTestControl.PatternType == TestPatternTypeEnum.CTQ)
	                {
	                    m_mode = StimulatorMode.PerformanceTest;
	                    m_salvoCycleTimeS = 10;
	                    m_maxLine = 4;
	                    m_maxCoder = 30;
	                    return;
	                }
	                m_testDirectoryName = Path.GetDirectoryName(testControlFileName);
                    // Only the top level of the control file's directory is searched. Files whose
                    // type prefix matches none of the cases below go into no map.
                    string[] fileNames = Directory.GetFiles(m_testDirectoryName, "*.xml");
                    foreach (string fileName in fileNames)
                    {
                        // The type is the file name part before the first underscore. For example,
                        // ...\TestLayout_1_2x2_0.xml gives TestLayout. Names without an underscore
                        // after the last path separator are skipped.
                        int typeStart = fileName.LastIndexOf(Path.DirectorySeparatorChar) + 1;
                        int typeEnd = fileName.IndexOf("_", typeStart) - 1;
                        if (typeStart > 0 && typeEnd > typeStart)
                        {
                            reader = new StreamReader(fileName);
                            xml = reader.ReadToEnd();
                            reader.Close();
                            // For TestLayout_1_2x2_0.xml, typeStart points at the T and typeEnd at
                            // the last character before the underscore, so the substring is
                            // TestLayout.
                            string type = fileName.Substring(typeStart, typeEnd-typeStart+1);
                            string xmlHeader = @"<?xmlversion=""1.0""encoding=""utf - 16""?><TestLayoutxmlns:xsd=""http://www.w3.org/2001/XMLSchema""xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">";
                            switch (type)
                            {
                                case "TestSource":
                                    TestSource testSource = TestSource.Deserialize(xml);
                                    if (testSource != null)
                                    {
                                        m_testSources[testSource.Id] = testSource;
                                        // Each loaded object is logged as its serialized XML with
                                        // tabs, line breaks and spaces removed. A later file with
                                        // the same Id replaces an earlier one in the map.
                                        if (m_logWriter != null) m_logWriter.WriteLine("Found test source " + testSource.Serialize().Replace(xmlHeader, "").Replace("\t", "").Replace("\r", "").Replace("\n", "").Replace(" ",""));
                                    }
                                    else
                                    {
                                        if (m_logWriter != null) m_logWriter.WriteLine("Error: Failed to deserialize test source " + fileName);
                                    }
                                    break;
                                case "TestSourceSalvo":
                                    TestSourceSalvo testSourceSalvo = TestSourceSalvo.Deserialize(xml);
                                    if (testSourceSalvo != null)
                                    {
                                        m_testSourceSalvos[testSourceSalvo.Id] = testSourceSalvo;
                                        if (m_logWriter != null) m_logWriter.WriteLine("Found test source salvo " + testSourceSalvo.Serialize().Replace(xmlHeader, "").Replace("\t", "").Replace("\r", "").Replace("\n", "").Replace(" ", ""));
                                    }
                                    else
                                    {
                                        if (m_logWriter != null) m_logWriter.WriteLine("Error: Failed to deserialize test source salvo " + fileName);
                                    }
                                    break;
                                case "TestLayout":
                                    TestLayout testLayout = TestLayout.Deserialize(xml);
                                    if (testLayout != null)
                                    {
                                        m_testLayouts[testLayout.Id] = testLayout;
                                        if (m_logWriter != null) m_logWriter.WriteLine("Found test layout " + testLayout.Serialize().Replace(xmlHeader, "").Replace("\t", "").Replace("\r", "").Replace("\n", "").Replace(" ", ""));
                                    }
                                    else
                                    {
                                        if (m_logWriter != null) m_logWriter.WriteLine("Error: Failed to deserialize test layout " + fileName);
                                    }
                                    break;
                                case "TestTile":
                                    TestTile testTile = TestTile.Deserialize(xml);
                                    if (testTile != null)
                                    {
                                        m_testTiles[testTile.Id] = testTile;
                                        if (m_logWriter != null) m_logWriter.WriteLine("Found test tile " + testTile.Serialize().Replace(xmlHeader, "").Replace("\t", "").Replace("\r", "").Replace("\n", "").Replace(" ", ""));
                                    }
                                    else
                                    {
                                        if (m_logWriter != null) m_logWriter.WriteLine("Error: Failed to deserialize test tile " + fileName);
                                    }
                                    break;
                                case "TestPatternSingleTile":
                                    TestPatternSingleTile testPatternSingleTile = TestPatternSingleTile.Deserialize(xml);
                                    if (testPatternSingleTile != null)
                                    {
                                        m_testPatternsSingleTile[testPatternSingleTile.Id] = testPatternSingleTile;
                                        if (m_logWriter != null) m_logWriter.WriteLine("Found test pattern single tile " + testPatternSingleTile.Serialize().Replace(xmlHeader, "").Replace("\t", "").Replace("\r", "").Replace("\n", "").Replace(" ", ""));
                                    }
                                    else
                                    {
                                        if (m_logWriter != null) m_logWriter.WriteLine("Error: Failed to deserialize test pattern for single tile " + fileName);
                                    }
                                    break;
                                case "TestPatternMultipleTiles":
                                    TestPatternMultipleTiles testPatternMultipleTiles = TestPatternMultipleTiles.Deserialize(xml);
                                    if (testPatternMultipleTiles != null)
                                    {
                                        m_testPatternsMultipleTiles[testPatternMultipleTiles.Id] = testPatternMultipleTiles;
                                        if (m_logWriter != null) m_logWriter.WriteLine("Found test pattern multiple tiles " + testPatternMultipleTiles.Serialize().Replace(xmlHeader, "").Replace("\t", "").Replace("\r", "").Replace("\n", "").Replace(" ",""));
                                    }
                                    else
                                    {
                                        if (m_logWriter != null) m_logWriter.WriteLine("Error: Failed to deserialize test pattern for multiple tiles " + fileName);
                                    }
                                    break;
                                case "TestPatternRandom":
                                    TestPatternRandom testPatternRandom = TestPatternRandom.Deserialize(xml);
                                    if (testPatternRandom != null)
                                    {
                                        m_testPatternsRandom[testPatternRandom.Id] = testPatternRandom;
                                        if (m_logWriter != null) m_logWriter.WriteLine("Found random test pattern " + testPatternRandom.Serialize().Replace(xmlHeader, "").Replace("\t", "").Replace("\r", "").Replace("\n", "").Replace(" ",""));
                                    }
                                    else
                                    {
                                        if (m_logWriter != null) m_logWriter.WriteLine("Error: Failed to deserialize random test pattern " + fileName);
                                    }
                                    break;
                                case "TestPatternWellDefined":
                                    TestPatternWellDefined testPatternWellDefined = TestPatternWellDefined.Deserialize(xml);
                                    if (testPatternWellDefined != null)
                                    {
                                        m_testPatternsWellDefined[testPatternWellDefined.Id] = testPatternWellDefined;
                                        if (m_logWriter != null) m_logWriter.WriteLine("Found well defined test pattern " + testPatternWellDefined.Serialize().Replace(xmlHeader, "").Replace("\t", "").Replace("\r", "").Replace("\n", "").Replace(" ",""));
                                    }
                                    else
                                    {
                                        if (m_logWriter != null) m_logWriter.WriteLine("Error: Failed to deserialize well defined test pattern " + fileName);
                                    }
                                    break;
                            }
                        }
                    }
                    // Consistency checks
                    List<string> salvoIds = new List<string>(m_testSourceSalvos.Keys);
                    // The checks run from the lowest level up, so an object dropped here also
                    // fails any check further down that refers to it. Salvos need sources,
                    // single-tile patterns need tiles and salvos, and multiple-tiles patterns need
                    // layouts and single-tile patterns. Random patterns need salvos and layouts,
                    // and well-defined patterns need multiple-tiles patterns.
                    foreach (string salvoId in salvoIds)
                    {
                        foreach (string sourceId in m_testSourceSalvos[salvoId].SourceIds)
                        {
                            if (!m_testSources.ContainsKey(sourceId))
                            {
                                if (m_logWriter != null) m_logWriter.WriteLine("Warning: Test source " + sourceId + " referenced in test source salvo " + salvoId + " not found");
                                m_testSourceSalvos.Remove(salvoId);
                            }
                        }
                    }
                    List<string> singleTilePatternIds = new List<string>(m_testPatternsSingleTile.Keys);
                    foreach (string singleTilePatternId in singleTilePatternIds)
                    {
                        if (!m_testTiles.ContainsKey(m_testPatternsSingleTile[singleTilePatternId].TileId))
                        {
                            if (m_logWriter != null) m_logWriter.WriteLine("Warning: Test tile " + m_testPatternsSingleTile[singleTilePatternId].TileId + " referenced in test pattern for single tile " + singleTilePatternId + " not found");
                            m_testPatternsSingleTile.Remove(singleTilePatternId);
                            continue;
                        }
                        if (!m_testSourceSalvos.ContainsKey(m_testPatternsSingleTile[singleTilePatternId].SourceSalvoId))
                        {
                            if (m_logWriter != null) m_logWriter.WriteLine("Warning: Test source salvo " + m_testPatternsSingleTile[singleTilePatternId].SourceSalvoId + " referenced in test pattern for single tile " + singleTilePatternId + " not found");
                            m_testPatternsSingleTile.Remove(singleTilePatternId);
                        }
                    }
                    List<string> multipleTilesPatternIds = new List<string>(m_testPatternsMultipleTiles.Keys);
                    foreach (string multipleTilesPatternId in multipleTilesPatternIds)
                    {
                        if (!m_testLayouts.ContainsKey(m_testPatternsMultipleTiles[multipleTilesPatternId].LayoutId))
                        {
                            if (m_logWriter != null) m_logWriter.WriteLine("Warning: Test layout " + m_testPatternsMultipleTiles[multipleTilesPatternId].LayoutId + " referenced in test pattern for multiple tiles " + multipleTilesPatternId + " not found");
                            m_testPatternsMultipleTiles.Remove(multipleTilesPatternId);
                            continue;
                        }
                        foreach (string singleTilePatternId in m_testPatternsMultipleTiles[multipleTilesPatternId].PatternSingleTileIds)
                        {
	                        if (!m_testPatternsSingleTile.ContainsKey(singleTilePatternId))
	                        {
	                            if (m_logWriter != null) m_logWriter.WriteLine("Warning: Test pattern for single tile " + singleTilePatternId + " referenced in test pattern for multiple tiles " + multipleTilesPatternId + " not found");
	                            m_testPatternsMultipleTiles.Remove(multipleTilesPatternId);
	                        }
	                    }
                    }
                    List<string> randomPatternIds = new List<string>(m_testPatternsRandom.Keys);
                    foreach (string randomPatternId in randomPatternIds)
                    {
                        foreach (string salvoId in m_testPatternsRandom[randomPatternId].SourceSalvoIds)
                        {
                            if (!m_testSourceSalvos.ContainsKey(salvoId))
                            {
                                if (m_logWriter != null) m_logWriter.WriteLine("Warning: Test source salvo " + salvoId + " referenced in random test pattern " + randomPatternId + " not found");
                                m_testPatternsRandom.Remove(randomPatternId);
                            }
                        }
                        // The layout check is skipped for a pattern the salvo check has already
                        // dropped.
                        if (!m_testPatternsRandom.ContainsKey(randomPatternId)) continue;
                        foreach (string layoutId in m_testPatternsRandom[randomPatternId].LayoutIds)
                        {
                            if (!m_testLayouts.ContainsKey(layoutId))
                            {
                                if (m_logWriter != null) m_logWriter.WriteLine("Warning: Test layout " + layoutId + " referenced in random test pattern " + randomPatternId + " not found");
                                m_testPatternsRandom.Remove(randomPatternId);
                            }
                        }
                    }
                    List<string> wellDefinedPatternIds = new List<string>(m_testPatternsWellDefined.Keys);
                    foreach (string wellDefinedPatternId in wellDefinedPatternIds)
                    {
                        foreach (string multipleTilesPatternId in m_testPatternsWellDefined[wellDefinedPatternId].PatternMultipleTilesIds)
                        {
	                        if (!m_testPatternsMultipleTiles.ContainsKey(multipleTilesPatternId))
	                        {
	                            if (m_logWriter != null) m_logWriter.WriteLine("Warning: Test pattern for multiple tiles " + multipleTilesPatternId + " referenced in well defined test pattern " + wellDefinedPatternId + " not found");
	                            m_testPatternsWellDefined.Remove(wellDefinedPatternId);
	                        }
	                    }
                    }
                    // The test starts only if the pattern named in the control file survived the
                    // checks; the mode set here selects the step method in Timer_Tick.
                    if (m_testTestControl.PatternType == TestPatternTypeEnum.Random)
                    {
                        if (m_testPatternsRandom.ContainsKey(m_testTestControl.PatternRandomId))
                        {
                            m_mode = StimulatorMode.RestrictedRandomTest;
                        }
                        else
                        {
                            if (m_logWriter != null) m_logWriter.WriteLine("Error: Random test pattern " + m_testTestControl.PatternRandomId + " referenced in test control file not found, test cannot start");
                            m_mode = StimulatorMode.Salvo;
                            return;
                        }
                    }
                    else if (m_testTestControl.PatternType == TestPatternTypeEnum.WellDefined)
                    {
                        if (m_testPatternsWellDefined.ContainsKey(m_testTestControl.PatternWellDefinedId))
                        {
                            m_mode = StimulatorMode.WellDefinedTest;
                        }
                        else
                        {
                            if (m_logWriter != null) m_logWriter.WriteLine("Error: Well defined test pattern " + m_testTestControl.PatternWellDefinedId + " referenced in test control file not found, test cannot start");
                            m_mode = StimulatorMode.Salvo;
                            return;
                        }
                    }
                    else
                    {
                        if (m_logWriter != null) m_logWriter.WriteLine("Error: Unknown test pattern type " + m_testTestControl.PatternType + " requested in test control file, test cannot start");
                        m_mode = StimulatorMode.Salvo;
                        return;
                    }
                }
            }
            catch
            {
                m_mode = StimulatorMode.Salvo;
            }
        }

        /// <summary>
        /// Sets the layout of output line lineId (1-based) to the supported layout whose LayoutID
        /// equals layoutCode. It returns false when there is no wall, the line is out of range or
        /// no layout matches.
        /// </summary>
        public bool SetLayout(int lineId, int layoutCode)
        {
            if (m_monitorWall != null)
            {
                if (lineId < 1 || lineId > m_monitorWall.VideoOutputs.Count) return false;
                DisplayLayout[] displayLayouts = m_monitorWall.VideoOutputs[lineId].SupportedLayouts;
                // The current configuration is fetched and only its Layout is changed, so its
                // other settings are written back unchanged.
                DisplayConfiguration displayConfiguration = m_monitorWall.VideoOutputs[lineId].GetDisplayConfiguration();
                foreach (DisplayLayout displayLayout in displayLayouts)
                {
	                if (displayLayout.LayoutID == layoutCode)
	                {
	                    displayConfiguration.Layout = displayLayout;
	                    m_monitorWall.VideoOutputs[lineId].SetDisplayConfiguration(displayConfiguration);
	                    return true;
	                }
	            }
            }
            return false;
        }

        /// <summary>
        /// Registers a salvo for its line and coder and replaces any salvo already there;
        /// DoSalvoStep plays it from the next tick on.
        /// </summary>
        public void AddSalvo(Salvo salvo)
        {
            lock (m_salvoMutex)
            {
	            if (!m_salvos.ContainsKey(salvo.LineId)) m_salvos[salvo.LineId] = new Dictionary<int, Salvo>();
	            m_salvos[salvo.LineId][salvo.CoderId] = salvo;
	        }
        }

        /// <summary>
        /// Counts, over all lines, the registered image-processing salvos whose detector type is
        /// FoddDetector.
        /// </summary>
        public int GetNumActiveFoddChannels()
        {
            int result = 0;
            lock (m_salvoMutex)
            {
                foreach (Dictionary<int, Salvo> salvoPerSalvoLine in m_salvos.Values)
                {
                    foreach (Salvo salvo in salvoPerSalvoLine.Values)
                    {
                        if (salvo is ImageProcessingSalvo)
                        {
                            if (((ImageProcessingSalvo)salvo).GetDetectorType() == typeof(FoddDetector)) result++;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The cameras of the image-processing salvo that runs salvo{salvoId}, whose images take
        /// the markups; null when none does.
        /// </summary>
        public List<EncoderInfo> GetEncoderInfos(int salvoId)
        {
            lock (m_salvoMutex)
            {
                foreach (Dictionary<int, Salvo> salvoPerSalvoLine in m_salvos.Values)
                {
                    foreach (Salvo salvo in salvoPerSalvoLine.Values)
                    {
                        // The first match is returned; when several salvos match, the enumeration
                        // order of the dictionaries decides.
                        if (salvo is ImageProcessingSalvo && salvo.EncoderInfos.Exists(encoderInfo => encoderInfo.SalvoIndex == salvoId)) return salvo.EncoderInfos;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Sets ResumeTime on every salvo of the line to timeoutS seconds from now, or to
        /// DateTime.MaxValue when timeoutS is Int32.MaxValue. A line without salvos is ignored.
        /// </summary>
        public void PauseSalvos(int lineId, int timeoutS)
        {
	        lock (m_salvoMutex)
	        {
		        if (m_salvos.TryGetValue(lineId, out Dictionary<int, Salvo> salvoPerSalvoLine))
		        {
				    foreach (Salvo salvo in salvoPerSalvoLine.Values)
				    {
					    if (timeoutS < Int32.MaxValue) salvo.ResumeTime = DateTime.Now + TimeSpan.FromSeconds(timeoutS);
					    else salvo.ResumeTime = DateTime.MaxValue;
				    }
		        }
		    }
        }

        /// <summary>
        /// Sets ResumeTime to now for every salvo of the line, which ends a pause set by
        /// PauseSalvos.
        /// </summary>
        public void ContinueSalvos(int lineId)
        {
	        lock (m_salvoMutex)
	        {
		        if (m_salvos.TryGetValue(lineId, out Dictionary<int, Salvo> salvoPerSalvoLine))
		        {
				    foreach (Salvo salvo in salvoPerSalvoLine.Values) salvo.ResumeTime = DateTime.Now;
		        }
		    }
        }

        /// <summary>
        /// Cleanup runs before the salvo is removed, and the line entry goes once it has no salvos
        /// left. An unknown line or coder changes nothing.
        /// </summary>
        public void RemoveSalvo(int lineId, int coderId)
        {
	        lock (m_salvoMutex)
	        {
	            if (m_salvos.ContainsKey(lineId))
	            {
	                if (m_salvos[lineId].ContainsKey(coderId))
	                {
	                    m_salvos[lineId][coderId].Cleanup();
	                    m_salvos[lineId].Remove(coderId);
	                }
	                if (m_salvos[lineId].Count == 0) m_salvos.Remove(lineId);
	            }
	        }
        }

        /// <summary>
        /// Channel event handlers that undo the counts added when a Disconnect or ConnectTo is
        /// started, so the performance step can wait until all of them have finished.
        /// </summary>
        private void VideoOutputChannel_Disconnection(MediaSession mediaSession, short status)
        {
            m_numPendingDisconnects--;
        }

        private void VideoOutputChannel_Connection(MediaSession mediaSession)
        {
            m_numPendingConnects--;
        }

        /// <summary>
        /// Runs one second of the current mode. Exceptions from any step are swallowed and
        /// m_elapsedS still advances. Only a false result from the performance step skips both the
        /// statistics log and the advance, so that step repeats at the same elapsed second.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            try
            {
	            if (m_mode == StimulatorMode.Salvo) DoSalvoStep();
	            else if (m_mode == StimulatorMode.PerformanceTest)  { if (!DoPerformanceTestStep()) return; }
	            else if (m_mode == StimulatorMode.RandomTest) DoRandomTestStep();
	            else if (m_mode == StimulatorMode.RestrictedRandomTest) DoRestrictedRandomTestStep();
	            else if (m_mode == StimulatorMode.WellDefinedTest) DoWellDefinedTestStep();
	            // With logging on, the frame statistics and the overload verdict are logged on
	            // every advancing tick.
	            if (m_writeLog) ReadStatistics();
	        }
	        catch
	        {
	        }
	        m_elapsedS++;
        }

        /// <summary>
        /// Shows connectInfo.Encoder on the requested line and channel, or clears the channel. If
        /// the encoder's device is not connected yet, the request is parked in
        /// m_pendingConnectInfos and ConnectAsync is started once per URL. With presetOnly, a
        /// channel that already has a media session only has its camera sent to the preset. When no
        /// connect is started or left waiting, the channel is disconnected.
        /// </summary>
        public void ConnectVideo(ConnectInfo connectInfo, bool presetOnly)
        {
            // Drops every pending request for the same line and coder, from any URL, so at most
            // the newest request per channel remains. Each removal restarts the scan, because
            // changing a Dictionary while enumerating it makes the enumerator throw. Inner maps
            // that become empty are pruned along the way.
            bool retry = true;
            while (retry)
            {
                retry = false;
                foreach (string urlKey in m_pendingConnectInfos.Keys)
                {
                    foreach (int lineKey in m_pendingConnectInfos[urlKey].Keys)
                    {
                        foreach (int coderKey in m_pendingConnectInfos[urlKey][lineKey].Keys)
                        {
							if (m_pendingConnectInfos[urlKey][lineKey][coderKey].LineId == connectInfo.LineId && m_pendingConnectInfos[urlKey][lineKey][coderKey].CoderId == connectInfo.CoderId)
	                        {
	                            m_pendingConnectInfos[urlKey][lineKey].Remove(coderKey);
	                            retry = true;
	                            break;
	                        }
	                    }
	                    if (m_pendingConnectInfos[urlKey][lineKey].Count == 0)
	                    {
	                        m_pendingConnectInfos[urlKey].Remove(lineKey);
	                        break;
	                    }
	                }
	                if (m_pendingConnectInfos[urlKey].Count == 0)
	                {
	                    m_pendingConnectInfos.Remove(urlKey);
	                    break;
	                }
	            }
            }
            // allDone stays true, so the channel is disconnected at the end, in these cases: no
            // encoder, an encoder input out of range, a failed ConnectTo, or an unconnected device
            // whose URL already has an m_connecting entry.
            bool allDone = true;
            int numVideoOutputs = m_monitorWall.VideoOutputs.Count;
            if (connectInfo.LineId > 0 && connectInfo.LineId <= numVideoOutputs)
            {
                // Nothing at all happens for a line outside the wall or a coder beyond the cameo
                // count of the current layout.
                int numCoders = m_monitorWall.VideoOutputs[connectInfo.LineId].GetDisplayConfiguration().Layout.CameoCount;
                if (connectInfo.CoderId > 0 && connectInfo.CoderId <= numCoders)
                {
                    VideoOutputChannel videoOutputChannel = m_monitorWall.VideoOutputs[connectInfo.LineId].Channels[(short)connectInfo.CoderId];
                    if (connectInfo.Encoder != null)
                    {
                        DeviceProxy deviceProxy = null;
                        if (m_devices.ContainsKey(connectInfo.Encoder.Url)) deviceProxy = m_devices[connectInfo.Encoder.Url];
                        if (deviceProxy == null)
                        {
                            if (!m_pendingConnectInfos.ContainsKey(connectInfo.Encoder.Url)) m_pendingConnectInfos[connectInfo.Encoder.Url] = new Dictionary<int, Dictionary<int, ConnectInfo>>();
                            if (!m_pendingConnectInfos[connectInfo.Encoder.Url].ContainsKey(connectInfo.LineId)) m_pendingConnectInfos[connectInfo.Encoder.Url][connectInfo.LineId] = new Dictionary<int, ConnectInfo>();
                            m_pendingConnectInfos[connectInfo.Encoder.Url][connectInfo.LineId][connectInfo.CoderId] = connectInfo;
	                        bool isConnecting = false;
                            // For a URL with no m_connecting entry yet, the channel keeps its
                            // current video while the device connects.
                            if (m_connecting.ContainsKey(connectInfo.Encoder.Url)) isConnecting = m_connecting[connectInfo.Encoder.Url];
                            else allDone = false;
                            // Unless the URL is already marked as connecting, it is marked and a
                            // connect is started; the request parked above waits for it.
                            if (!isConnecting)
                            {
		                        m_connecting[connectInfo.Encoder.Url] = true;
	                            string progId = connectInfo.Encoder.ProgId;
                                // An m_progIds entry for the URL overrides the encoder's own prog
                                // id.
                                if (m_progIds.ContainsKey(connectInfo.Encoder.Url)) progId = m_progIds[connectInfo.Encoder.Url];
	                            m_deviceConnector.ConnectAsync(connectInfo.Encoder.Url, progId);
	                        }
                        }
                        else
                        {
                            // An empty encoder name is filled in from the device info.
                            if (connectInfo.Encoder.Name == "") connectInfo.Encoder.Name = deviceProxy.Info.Name;
                            int numCameras = deviceProxy.VideoInputs.Count;
                            // Encoder.LineId selects the device's camera input and must lie
                            // between 1 and the number of inputs.
                            if (connectInfo.Encoder.LineId > 0 && connectInfo.Encoder.LineId <= numCameras)
                            {
                                try
                                {
		                            // A preset of -1 or less means no preset. Failures to move the
		                            // camera are ignored, so the video is still connected.
		                            if (connectInfo.Encoder.Preset > -1)
		                            {
		                                CameraController cameraController = deviceProxy.VideoInputs[(short)connectInfo.Encoder.LineId].CameraController;
		                                if (cameraController != null) cameraController.GotoPreset(connectInfo.Encoder.Preset);
		                            }
		                        }
		                        catch
		                        {
		                        }
		                        MediaSession mediaSession = videoOutputChannel.MediaSession;
                                // With presetOnly and an existing session the current video stays
                                // and only the preset was applied; without a session the stream is
                                // connected.
                                if (presetOnly && mediaSession != null) allDone = false;
                                else
                                {
				                    DataStream stream = deviceProxy.VideoInputs[(short)connectInfo.Encoder.LineId].Stream;
				                    try
				                    {
				                        // An explicit Encoder.CoderId that differs from the
				                        // default stream's encoder gets a new stream set to that
				                        // encoder. If that fails, the default stream is used.
				                        if (connectInfo.Encoder.CoderId > 0 && connectInfo.Encoder.CoderId != stream.Encoder)
				                        {
				                            stream = deviceProxy.VideoInputs[(short)connectInfo.Encoder.LineId].CreateStream();
				                            stream.Encoder = connectInfo.Encoder.CoderId;
				                        }
				                    }
				                    catch
				                    {
				                        stream = deviceProxy.VideoInputs[(short)connectInfo.Encoder.LineId].Stream;
                                    }
		                            try
		                            {
		                                // Audio and back-channel flags are combined from the
		                                // encoder settings; with neither set the flags are 0.
		                                AudioChannelFlags audioFlags = 0;
		                                if (connectInfo.Encoder.Audio) audioFlags = audioFlags | AudioChannelFlags.AudioChannelFlags_Audio;
		                                if (connectInfo.Encoder.AudioBackchannel) audioFlags = audioFlags | AudioChannelFlags.AudioChannelFlags_Backchannel;
		                                videoOutputChannel.ConnectTo(stream, audioFlags);
		                                Logger.Log(Logger.LogType.Info, "Stimulator shows camera {0:X3} ({1} input {2}) on line {3} coder {4}", connectInfo.Encoder.CameraIndex, connectInfo.Encoder.Name, connectInfo.Encoder.LineId, connectInfo.LineId, connectInfo.CoderId);
		                                // The connect counts as pending until the channel's
		                                // Connection event arrives.
		                                m_numPendingConnects++;
		                                allDone = false;
		                            }
		                            catch
		                            {
		                            }
		                        }
                            }
                        }
                    }
                    if (allDone)
                    {
                        MediaSession mediaSession = videoOutputChannel.MediaSession;
                        if (mediaSession != null)
                        {
                            // Only a session with a non-empty id is counted as a pending
                            // disconnect.
                            if (mediaSession.SessionID != "") m_numPendingDisconnects++;
                        }
                        videoOutputChannel.Disconnect();
                    }
                }
            }
        }

        /// <summary>
        /// Runs one salvo tick under m_salvoMutex. First, devices that no salvo's encoder list
        /// refers to any more are disconnected and removed. Then each salvo on an existing line,
        /// whose coder lies within the current layout's cameo count, is asked through GetNext for
        /// the encoder due at m_elapsedS, and ConnectVideo shows it with the returned presetOnly
        /// flag.
        /// </summary>
        private void DoSalvoStep()
        {
            lock (m_salvoMutex)
            {
                // deleteList starts with every connected URL marked for removal; URLs found in any
                // salvo are unmarked.
                Dictionary<string, bool> deleteList = new Dictionary<string, bool>();
                foreach (string url in m_devices.Keys) deleteList[url] = true;
	            foreach (int lineId in m_salvos.Keys)
	            {
	                foreach (int coderId in m_salvos[lineId].Keys)
	                {
		                Salvo salvo = m_salvos[lineId][coderId];
		                List<string> current = salvo.GetEncoderUrls();
			            foreach (string url in current)
			            {
			                if (deleteList.ContainsKey(url)) deleteList[url] = false;
			            }
		            }
		        }
	            foreach (string url in deleteList.Keys)
	            {
	                if (deleteList[url])
	                {
	                    m_devices[url].Disconnect();
	                    m_devices.Remove(url);
	                }
	            }
	            int numVideoOutputs = m_monitorWall.VideoOutputs.Count;
                foreach (int lineId in m_salvos.Keys)
                {
                    if (lineId > 0 && lineId <= numVideoOutputs)
                    {
	                    // Salvos for channels beyond the current layout stay registered but are
	                    // not played until a layout with enough cameos is set.
	                    int numCoders = m_monitorWall.VideoOutputs[lineId].GetDisplayConfiguration().Layout.CameoCount;
	                    foreach (int coderId in m_salvos[lineId].Keys)
	                    {
	                        if (coderId > 0 && coderId <= numCoders)
	                        {
	                            Salvo salvo = m_salvos[lineId][coderId];
	                            EncoderInfo next = null;
	                            bool presetOnly = false;
	                            if (salvo.GetNext(m_elapsedS, out next, out presetOnly)) ConnectVideo(new ConnectInfo(lineId, coderId, next), presetOnly);
	                        }
	                    }
	                }
	            }
		    }
        }

        /// <summary>
        /// Appends a ramp result to the key's history and raises the recorded maximum when needed;
        /// the first result of a key becomes its maximum.
        /// </summary>
        private void AddToNumSupportedVideosHistory(int key, int numSupportedVideos)
        {
            List<int> list;
            if (!m_numSupportedVideosHistory.TryGetValue(key, out list))
            {
                list = new List<int>();
                m_numSupportedVideosHistory[key] = list;
            }
            list.Add(numSupportedVideos);
            if (m_maxNumSupportedVideos.ContainsKey(key))
            {
                if (m_maxNumSupportedVideos[key] < numSupportedVideos) m_maxNumSupportedVideos[key] = numSupportedVideos;
            }
            else m_maxNumSupportedVideos[key] = numSupportedVideos;
        }

        /// <summary>
        /// Runs one tick of the performance ramp for the video at m_videoIndex. Every
        /// m_salvoCycleTimeS seconds it judges the previous step and, unless the ramp ends, adds
        /// one more stream, filling the lines round robin and enlarging their layouts as needed. A
        /// ramp ends on overload, at the coder limit or when no layout has enough cameos; the
        /// result is written and the next video starts after 10 idle ticks. Returning false keeps
        /// m_elapsedS unchanged, so waits and retries repeat at the same second.
        /// </summary>
        private bool DoPerformanceTestStep()
        {
            // Nothing happens until every started connect and disconnect has been reported.
            if (m_numPendingConnects > 0 || m_numPendingDisconnects > 0) return false;
	        int numVideoOutputs = m_monitorWall.VideoOutputs.Count;
	        if (numVideoOutputs > m_maxLine) numVideoOutputs = m_maxLine;
	        // A ramp starts from a clear wall. At second 0 every live channel is disconnected, and
	        // the step waits until those disconnects are reported.
	        if (m_elapsedS == 0)
	        {
	            if (DisconnectAll(numVideoOutputs)) return false;
	        }
	        // If the device is already thermally overloaded right after the first stream, the ramp
	        // pauses in rounds of 20 ticks for as long as the overload lasts.
	        if (LayoutManager.TemperatureInfo != null)
	        {
	            if (LayoutManager.TemperatureInfo.ThermalOverload)
	            {
	                if (m_numVideos == 1 && m_elapsedS == 1)
	                {
	                    m_skipCount = 20;
                        return false;
	                }
	            }
	        }
	        // Idle ticks after a ramp or a thermal pause. On the last one the frame statistics are
	        // reset, so the next measurement starts from zero.
	        if (m_skipCount > 0)
	        {
	            m_skipCount--;
	            if (m_skipCount == 0) ResetStatistics();
	            return false;
	        }
	        // After the start, the step waits until the SDK reports received frames.
	        if (m_elapsedS > 0)
	        {
	            if (ReceivedFrames() == 0) return false;
	        }
	        List<int> sortedWidthKeys = new List<int>(m_sortedWidths.Keys);
	        // Key of the video under test, taken by position from the ascending key list; the
	        // result lines and the new stream below both use it.
	        int resolutionKey = sortedWidthKeys[m_videoIndex];
	        DateTime myDateTime = DateTime.Now;
	        string timeStamp = String.Format("{0}.{1:D3}\t", myDateTime.ToString("yyyy-MM-dd HH:mm:ss"), myDateTime.Millisecond);
	        // Text for the result lines, e.g. "1920x1080 (2073kPix, ...), one line: "; the kPix
	        // value is width times height divided by 1000 in integer arithmetic.
	        string resolutionDescription = String.Format("{0}x{1} ({2}kPix, {3}kbps, {4}fps, {5}, {6}), {7}: ", m_sortedWidths[resolutionKey], m_sortedHeights[resolutionKey], m_sortedWidths[resolutionKey] * m_sortedHeights[resolutionKey] / 1000, m_sortedBitRates[resolutionKey], m_sortedFrameRates[resolutionKey], m_sortedGopStructures[resolutionKey], m_sortedCodecs[resolutionKey], numVideoOutputs == 1 ? "one line" : "two lines");
		    m_expectedFrameRate = m_sortedFrameRates[resolutionKey];
	        // Step boundary: judge the last step, then add a stream. Halfway between boundaries
	        // the statistics are reset in the else branch below, so each judgment covers the
	        // second half of a step. With 10 s steps, for example, the reset comes at second 5 and
	        // the judgment at second 10.
	        if ((m_elapsedS % m_salvoCycleTimeS) == 0)
	        {
	            if (m_elapsedS > 0)
		        {
		            bool doExtendRamp = false;
		            bool doGoOn = false;
		            bool fullScreenReached = false;
		            // Thermal checks apply only on later ramps of a key that already has a result,
		            // and only when temperature info exists. Reaching the previous result holds
		            // the ramp for 1200 ticks, and each step beyond it holds for 120 ticks.
		            // Otherwise, fully filled screens hold it for 300 ticks.
		            if (LayoutManager.TemperatureInfo != null)
		            {
		                if (m_numSupportedVideos.ContainsKey(resolutionKey))
		                {
		                    if (m_numVideos == m_numSupportedVideos[resolutionKey])
		                    {
                                doExtendRamp = true;
		                        if (m_waitCountForThermalEquilibrium == 0) m_waitCountForThermalEquilibrium = 1200;  // allow 20 minutes for thermal equilibrium to be reached
		                    }
		                    else if (m_numVideos > m_numSupportedVideos[resolutionKey])
		                    {
		                        doGoOn = true;
		                        if (m_waitCountForThermalEquilibrium == 0) m_waitCountForThermalEquilibrium = 120;
		                    }
		                    // Sum of cameos over the lines in use; when it equals the stream
		                    // count, every cameo shows video.
		                    int windowsScreens = 0;
		                    for (int lineIndex = 0; lineIndex < numVideoOutputs; lineIndex++)
		                    {
		                        DisplayConfiguration displayConfiguration = m_monitorWall.VideoOutputs[lineIndex+1].GetDisplayConfiguration();
		                        windowsScreens = windowsScreens + displayConfiguration.Layout.CameoCount;
		                    }
		                    if (windowsScreens == m_numVideos)
		                    {
                                fullScreenReached = true;
		                        if (!doExtendRamp && !doGoOn)
		                        {
			                        if (m_waitCountForThermalEquilibrium == 0) m_waitCountForThermalEquilibrium = 300;  // allow 5 minutes for stabilization
			                    }
		                    }
		                }
		            }
		            bool doSkip = false;
		            int streamsPerCoder = ((m_numVideos-1) / numVideoOutputs) + 1;
		            if (((m_numVideos-1) % numVideoOutputs) + 1 == numVideoOutputs)
		            {
		                if (streamsPerCoder == m_maxCoder) doSkip = true;
		            }
		            // DeviceIsInOverload uses the counters since the last reset and the current
		            // m_numVideos.
		            bool isInOverload = DeviceIsInOverload();
		            // During a thermal wait the coder limit does not end the ramp, but overload
		            // still does on any tick of the wait.
		            if (isInOverload || (doSkip && m_waitCountForThermalEquilibrium == 0))
		            {
		                if (isInOverload) ReadStatistics();
		                // On overload the newest stream is not counted, so an overload at 12
		                // streams records 11; at the coder limit all streams count.
		                bool isFirstTry = !m_numSupportedVideos.ContainsKey(resolutionKey);
		                int oldResult;
		                if (!m_numSupportedVideos.TryGetValue(resolutionKey, out oldResult)) oldResult = 0;
		                if (isInOverload) m_numSupportedVideos[resolutionKey] = m_numVideos-1;
		                else m_numSupportedVideos[resolutionKey] = m_numVideos;
		                AddToNumSupportedVideosHistory(resolutionKey, m_numSupportedVideos[resolutionKey]);
		                if (LayoutManager.TemperatureInfo != null)
		                {
		                    m_temperaturesAtRampEnd[resolutionKey] = LayoutManager.TemperatureInfo.Temperature;
		                    m_allTemperaturesAtRampEnd[resolutionKey] = LayoutManager.TemperatureInfo.AllTemperatures;
		                }
		                if (m_resultWriter != null)
		                {
		                    string temperature = "";
		                    if (LayoutManager.TemperatureInfo != null)
		                    {
		                        if (LayoutManager.TemperatureInfo.ThermalOverload) temperature = " (thermal overload)";
		                        else temperature = String.Format(" ({0}°C)", LayoutManager.TemperatureInfo.Temperature);
		                    }
		                    if (doExtendRamp)
		                    {
		                        if (isInOverload) m_resultWriter.WriteLine(timeStamp + resolutionDescription + String.Format("At least one cameo less ({0} or less) supported in thermal equilibrium", m_numSupportedVideos[resolutionKey]) + temperature);
		                        else m_resultWriter.WriteLine(timeStamp + resolutionDescription + String.Format("Again at least {0} cameos supported also in thermal equilibrium", m_numSupportedVideos[resolutionKey]) + temperature);
		                    }
		                    else if (doGoOn)
		                    {
		                        if (isInOverload) m_resultWriter.WriteLine(timeStamp + resolutionDescription + String.Format("  (Continued) up to {0} cameos supported before overload (overall max: {1}), which is {2} last time", m_numSupportedVideos[resolutionKey], m_maxNumSupportedVideos[resolutionKey], m_numSupportedVideos[resolutionKey] > oldResult ? "more than" : "the same as") + temperature);
		                        else m_resultWriter.WriteLine(timeStamp + resolutionDescription + String.Format("  (Continued) at least {0} cameos supported (coder limit was reached), which is {1} last time", m_numSupportedVideos[resolutionKey], m_numSupportedVideos[resolutionKey] > oldResult ? "more than" : "the same as") + temperature);
		                    }
		                    else 
		                    {
		                        if (isFirstTry)
		                        {
		                            if (isInOverload) m_resultWriter.WriteLine(timeStamp + resolutionDescription + String.Format("Up to {0} cameos supported on first trial before overload", m_numSupportedVideos[resolutionKey]) + temperature);
		                            else m_resultWriter.WriteLine(timeStamp + resolutionDescription + String.Format("At least {0} cameos supported on first trial (coder limit was reached)", m_numSupportedVideos[resolutionKey]) + temperature);
		                        }
		                        else
		                        {
		                            if (isInOverload) m_resultWriter.WriteLine(timeStamp + resolutionDescription + String.Format("Up to {0} cameos supported before overload (overall max: {1})", m_numSupportedVideos[resolutionKey], m_maxNumSupportedVideos[resolutionKey]) + temperature);
		                            else m_resultWriter.WriteLine(timeStamp + resolutionDescription + String.Format("At least {0} cameos supported (coder limit was reached)", m_numSupportedVideos[resolutionKey]) + temperature);
		                        }
		                    }
		                    m_resultWriter.Flush();
		                }
		                // Prepares the next video: counters go to zero, the key index moves on,
		                // the full report is written after the last key, and then 10 idle ticks
		                // follow.
		                m_elapsedS = 0;
		                m_numVideos = 0;
		                m_waitCountForThermalEquilibrium = 0;
		                m_videoIndex++;
		                if (m_videoIndex >= m_sortedDevices.Count)
		                {
		                    m_videoIndex = 0;
		                    LogReport(numVideoOutputs, sortedWidthKeys, timeStamp);
		                }
		                m_skipCount = 10;
                        return false;
                    }
                    // Each waiting tick returns false, so m_elapsedS stays on the boundary and the
                    // judgment above, including the overload check, repeats every second until the
                    // wait runs out. The half-step statistics reset does not happen during the
                    // wait, so the measurement window grows.
                    if (doExtendRamp)
                    {
                        m_waitCountForThermalEquilibrium--;
                        if (m_waitCountForThermalEquilibrium > 0) return false;
		                if (m_resultWriter != null)
		                {
		                    string temperature = String.Format(" ({0}°C)", LayoutManager.TemperatureInfo.Temperature);
		                    m_resultWriter.WriteLine(timeStamp + resolutionDescription + String.Format("Again up to {0} cameos supported also in thermal equilibrium, continuing ramp to find new max", m_numSupportedVideos[resolutionKey]) + temperature);
		                    m_resultWriter.Flush();
		                }
		            }
		            else if (doGoOn)
		            {
                        m_waitCountForThermalEquilibrium--;
                        if (m_waitCountForThermalEquilibrium > 0) return false;
                    }
		            else if (fullScreenReached)
		            {
                        // Screens are full but the stream count is below any earlier result: after
                        // 300 ticks an intermediate line is written and the ramp goes on.
                        m_waitCountForThermalEquilibrium--;
                        if (m_waitCountForThermalEquilibrium > 0) return false;
		                if (m_resultWriter != null)
		                {
		                    string temperature = String.Format(" ({0}°C)", LayoutManager.TemperatureInfo.Temperature);
		                    m_resultWriter.WriteLine(timeStamp + resolutionDescription + String.Format("  (Intermediate) Fully filled screen(s) with {0} cameos supported also in thermal equilibrium, continuing ramp", m_numVideos) + temperature);
		                    m_resultWriter.Flush();
		                }
		            }
		        }
		        // numChangeLayout is the side n of the smallest n x n layout that holds the
		        // fullest line. For 5 streams on 2 lines, sqrt(2.5) = 1.58 gives 2, so 2x2. For 8
		        // streams, sqrt(4) minus 1e-6 is 1.999999, which still gives 2; the small offset
		        // keeps exact squares from stepping up.
		        m_numVideos++;
		        int numChangeLayout = (int) (Math.Sqrt((double)m_numVideos/(double)numVideoOutputs) - 1e-6) + 1;
	            for (int lineIndex = 0; lineIndex < numVideoOutputs; lineIndex++)
	            {
	                // First try to set an nxn layout for this line
	                bool ok = false;
	                // Every line in use gets the same layout. An n x n layout described like 2x2
	                // is preferred, or Single when n is 1; otherwise the first layout with at
	                // least ceil(streams/lines) cameos is used.
	                while (!ok)
	                {
		                DisplayLayout[] displayLayouts = m_monitorWall.VideoOutputs[lineIndex+1].SupportedLayouts;
		                DisplayConfiguration displayConfiguration = m_monitorWall.VideoOutputs[lineIndex+1].GetDisplayConfiguration();
                        foreach (DisplayLayout displayLayout in displayLayouts)
                        {
	                        if (displayLayout.Description == String.Format("{0}x{0}",numChangeLayout) ||
		                        numChangeLayout == 1 && displayLayout.Description == "Single")
	                        {
		                        displayConfiguration.Layout = displayLayout;
		                        m_monitorWall.VideoOutputs[lineIndex+1].SetDisplayConfiguration(displayConfiguration);
		                        ok = true;
		                        break;
		                    }
		                }
		                // If this was not possible, search for any other layout that has enough cameos
		                if (!ok)
		                {
			                foreach (DisplayLayout displayLayout in displayLayouts)
			                {
				                if (displayLayout.CameoCount >= (m_numVideos-1)/numVideoOutputs + 1)
				                {
					                displayConfiguration.Layout = displayLayout;
					                m_monitorWall.VideoOutputs[lineIndex+1].SetDisplayConfiguration(displayConfiguration);
					                ok = true;
					                break;
					            }
					        }
					    }
                        // No layout fits, so the ramp ends at the previous stream count as the
                        // layout limit. The while body therefore runs only once per line.
                        if (!ok) // we found the maximum supported number of videos
		                {
	                        m_numSupportedVideos[resolutionKey] = m_numVideos-1;
	                        AddToNumSupportedVideosHistory(resolutionKey, m_numSupportedVideos[resolutionKey]);
		                    if (LayoutManager.TemperatureInfo != null)
		                    {
		                        m_temperaturesAtRampEnd[resolutionKey] = LayoutManager.TemperatureInfo.Temperature;
		                        m_allTemperaturesAtRampEnd[resolutionKey] = LayoutManager.TemperatureInfo.AllTemperatures;
		                    }
		                    if (m_resultWriter != null)
		                    {
		                        string temperature = "";
		                        if (LayoutManager.TemperatureInfo != null)
		                        {
		                            if (LayoutManager.TemperatureInfo.ThermalOverload) temperature = " (thermal overload)";
		                            else temperature = String.Format(" ({0}°C)", LayoutManager.TemperatureInfo.Temperature);
		                        }
	                            m_resultWriter.WriteLine(timeStamp + resolutionDescription + String.Format("At least {0} cameos supported (layout limit was reached)", m_numSupportedVideos[resolutionKey]) + temperature);
		                        m_resultWriter.Flush();
		                    }
	                        m_elapsedS = 0;
	                        m_numVideos = 0;
		                    m_waitCountForThermalEquilibrium = 0;
	                        m_videoIndex++;
	                        if (m_videoIndex >= m_sortedDevices.Count)
	                        {
	                            m_videoIndex = 0;
	                            LogReport(numVideoOutputs, sortedWidthKeys, timeStamp);
	                        }
                            m_skipCount = 10;
                            return false;
                        }
					}
                }
                // m_videoIndex has not changed since the start of this step, so this is the same
                // key.
                resolutionKey = sortedWidthKeys[m_videoIndex];
                if (m_elapsedS == 0)
                {
	                if (m_logWriter != null) m_logWriter.WriteLine(String.Format("Starting ramp for resolution {0}x{1} ({2}kPix, {3}kbps, {4}fps, {5}, {6})", m_sortedWidths[resolutionKey], m_sortedHeights[resolutionKey], m_sortedWidths[resolutionKey] * m_sortedHeights[resolutionKey] / 1000, m_sortedBitRates[resolutionKey], m_sortedFrameRates[resolutionKey], m_sortedGopStructures[resolutionKey], m_sortedCodecs[resolutionKey]));
	            }
	            DeviceProxy deviceProxy = m_sortedDevices[resolutionKey];
                DataStream stream = null;
                // File sources play through a session from the device's media database; camera
                // devices use input 1.
                if (deviceProxy.Info.URL.IndexOf("file://") == 0) stream = ((IMediaSession)deviceProxy.MediaDatabase.GetMediaSession(-1, null)).GetVideoStream();
                else stream = deviceProxy.VideoInputs[(short)1].Stream;
	            int coderIndex = (m_numVideos-1) % numVideoOutputs;
	            int coderInputIndex = (m_numVideos-1) / numVideoOutputs;
                m_monitorWall.VideoOutputs[coderIndex+1].Channels[(short)(coderInputIndex+1)].ConnectTo(stream, AudioChannelFlags.AudioChannelFlags_Audio);
	            m_numPendingConnects++;
	        }
	        else if ((m_elapsedS % m_salvoCycleTimeS) == (m_salvoCycleTimeS/2)) ResetStatistics();
	        // True lets Timer_Tick log the statistics and advance m_elapsedS.
	        return true;
	    }

        /// <summary>
        /// Writes a summary block to the result file after every key has had one more ramp. The
        /// block gives one line per key with its latest result, its earlier results in parentheses
        /// newest first, the temperature at ramp end and all sensor readings. The heading and the
        /// per-key lines are written only when the number of lines in use equals the number of
        /// screens; the separator lines are always written.
        /// </summary>
        private void LogReport(int numVideoOutputs, List<int> allKeys, string timeStamp)
        {
            m_resultWriter.WriteLine("----------------------------------------------------------------------------------------");
            List<Screen> screens = Display.GetScreens();
		    if (numVideoOutputs == screens.Count)
		    {
			    string displayDetails = "";
			    for (int screenIndex = 0; screenIndex < screens.Count; screenIndex++)
			    {
				    // Each screen shows its size from the screen bounds and its refresh rate from
				    // Display.MonitorDetails at the same index, plus the SDK frame cap when it is
				    // positive, e.g. "1920x1080 (60Hz, max 30fps)".
				    displayDetails += String.Format("{0}{1}x{2} ({3}Hz{4})", screenIndex > 0 ? ", " : "", screens[screenIndex].Bounds.Width, screens[screenIndex].Bounds.Height, Display.MonitorDetails[screenIndex].RefreshRate, m_videoSdkFrameRateLimitHz > 0 ? String.Format(", max {0}fps", m_videoSdkFrameRateLimitHz) : "");
			    }
		        m_resultWriter.WriteLine(timeStamp + "Summary for " + displayDetails);
		        for (int key = 0; key < allKeys.Count; key++)
		        {
		            int resolutionKey = allKeys[key];
			        string resDescr = String.Format("{0}x{1}p{2}: ", m_sortedWidths[resolutionKey], m_sortedHeights[resolutionKey], m_sortedFrameRates[resolutionKey]);
			        string paramsDescr = String.Format(" ({0}kPix, {1}kbps, {2}, {3})", m_sortedWidths[resolutionKey] * m_sortedHeights[resolutionKey] / 1000, m_sortedBitRates[resolutionKey], m_sortedGopStructures[resolutionKey], m_sortedCodecs[resolutionKey]);
			        StringBuilder tempDescrBld = new StringBuilder();
		            int[] temps;
		            // Sensor readings appear in brackets, e.g. " [55°, 61°]"; a key without
		            // readings gets nothing.
		            if (m_allTemperaturesAtRampEnd.TryGetValue(resolutionKey, out temps))
		            {
		                if (temps.Length > 0) tempDescrBld.Append(" [");
		                for (int tempIndex = 0; tempIndex < temps.Length; tempIndex++)
		                {
		                    if (tempIndex > 0) tempDescrBld.Append(", ");
		                    tempDescrBld.AppendFormat("{0}°", temps[tempIndex]);
		                }
		                if (temps.Length > 0) tempDescrBld.Append("]");
		            }
		            // Every key has a history here, since m_videoIndex moves on only after a
		            // result is recorded. For example, the history 12, 14, 13 prints as "13 (14,
		            // 12)".
		            List<int> numSupportedVideosList = m_numSupportedVideosHistory[resolutionKey];
		            StringBuilder numSupportedVideosBld = new StringBuilder();
		            numSupportedVideosBld.Append(numSupportedVideosList[numSupportedVideosList.Count-1].ToString());
		            if (numSupportedVideosList.Count > 1) numSupportedVideosBld.Append(" (");
		            for (int supportedIndex = numSupportedVideosList.Count-2; supportedIndex >= 0; supportedIndex--)
		            {
		                if (supportedIndex < numSupportedVideosList.Count-2) numSupportedVideosBld.Append(", ");
		                numSupportedVideosBld.Append(numSupportedVideosList[supportedIndex].ToString());
		            }
		            if (numSupportedVideosList.Count > 1) numSupportedVideosBld.Append(")");
			        m_resultWriter.WriteLine(resDescr + String.Format("{0} streams supported{1} ", numSupportedVideosBld.ToString(), m_temperaturesAtRampEnd.ContainsKey(resolutionKey) ? String.Format(" at {0}°C", m_temperaturesAtRampEnd[resolutionKey]) : "") + paramsDescr + tempDescrBld.ToString());
			    }
			}
            m_resultWriter.WriteLine("----------------------------------------------------------------------------------------");
            m_resultWriter.Flush();
        }

        /// <summary>
        /// Disconnects every channel of the current layout, on the first numVideoOutputs lines,
        /// whose session has a non-empty id, and counts each one as pending. It returns true when
        /// disconnects are pending and the caller must wait.
        /// </summary>
        private bool DisconnectAll(int numVideoOutputs)
        {
            for (int lineIndex = 0; lineIndex < numVideoOutputs; lineIndex++)
            {
	            int numCoders = m_monitorWall.VideoOutputs[lineIndex+1].GetDisplayConfiguration().Layout.CameoCount;
		        for (int coderIndex = 0; coderIndex < numCoders; coderIndex++)
		        {
		            VideoOutputChannel videoOutputChannel = m_monitorWall.VideoOutputs[lineIndex+1].Channels[(short)(coderIndex+1)];
		            MediaSession mediaSession = videoOutputChannel.MediaSession;
		            if (mediaSession != null)
		            {
		                if (mediaSession.SessionID != "")
		                {
		                    videoOutputChannel.Disconnect();
		                    m_numPendingDisconnects++;
		                }
		            }
		        }
		    }
            return m_numPendingDisconnects > 0;
        }

        /// <summary>
        /// Received-frame counter from the SDK statistics; 0 when it cannot be read.
        /// </summary>
        private ulong ReceivedFrames()
        {
            return ReadStatistic("global.mediastream.video.nbReceivedFrames");
        }

        /// <summary>
        /// Overload check with the current counters, discarding the measured rate and the reason.
        /// </summary>
        private bool DeviceIsInOverload()
        {
            ulong nbReceivedFrames = ReadStatistic("global.mediastream.video.nbReceivedFrames");
            ulong nbRenderJobs = ReadStatistic("global.mediastream.video.nbRenderJobs");
            ulong nbAbortedRenderJobs = ReadStatistic("global.mediastream.video.nbAbortedRenderJobs");
            double dummy;
            string dummyString;
            return DeviceIsInOverload(nbReceivedFrames, nbRenderJobs, ref nbAbortedRenderJobs, out dummy, out dummyString);
        }

        /// <summary>
        /// Judges overload from three counters gathered since the last reset. It reports overload
        /// when the frame rate per stream is below 80 percent of m_expectedFrameRate, when received
        /// frames exceed render jobs by more than the threshold, or when aborted render jobs exceed
        /// the threshold. reason names the failed test, and nbAbortedRenderJobs returns the
        /// corrected count.
        /// </summary>
        private bool DeviceIsInOverload(ulong nbReceivedFrames, ulong nbRenderJobs, ref ulong nbAbortedRenderJobs, out double measuredFrameRate, out string reason)
        {
            reason = "";
            measuredFrameRate = 0;
            DateTime now = DateTime.Now;
            ulong correction = 0;
            if (m_statisticsStartSystemTime != DateTime.MinValue)
            {
	            double elapsedSeconds = (now - m_statisticsStartSystemTime).TotalSeconds;
	            if (elapsedSeconds > 0 && m_numVideos > 0)
	            {
	                // For example, 960 frames in 10 s over 4 streams gives 24 fps, which is not
	                // below 0.8*30 = 24, so a 30 fps video passes this test.
	                measuredFrameRate = (double)nbReceivedFrames / elapsedSeconds / m_numVideos;
	                if (m_videoSdkFrameRateLimitHz > 0)
	                {
	                    // Frames above the SDK cap are expected to be aborted. With a 30 fps
	                    // video, a 25 Hz cap, 10 s and 4 streams, 5*10*4 = 200 aborts are
	                    // subtracted below.
	                    if (m_expectedFrameRate > m_videoSdkFrameRateLimitHz) correction = (ulong)((m_expectedFrameRate-m_videoSdkFrameRateLimitHz) * elapsedSeconds * m_numVideos);
	                }
	            }
	        }
	        if (m_videoSdkFrameRateLimitHz > 0)
	        {
	            // The rest is scaled by 60/cap in integer arithmetic, e.g. 2 for a 30 Hz or a 25
	            // Hz cap and 1 for a 60 Hz cap. Fewer aborts than the correction count as none.
	            if (nbAbortedRenderJobs > correction) nbAbortedRenderJobs = (nbAbortedRenderJobs-correction) * (ulong) (60/m_videoSdkFrameRateLimitHz);
	            else nbAbortedRenderJobs = 0;
	        }
	        ulong threshold;
	        // For example, 1000 received frames give a threshold of 50 in software or 333 in
	        // hardware. With 940 render jobs, software fails the test, since 1000 > 940 + 50.
	        if (m_isHardwareDecoder) threshold = nbReceivedFrames / 3;
	        else threshold = nbReceivedFrames / 20;
	        if (measuredFrameRate > 0 && measuredFrameRate < m_expectedFrameRate*0.8)
	        {
	            reason = "measured frame rate less than 0.8 of expected frame rate";
	            return true;
	        }
	        else if (nbReceivedFrames > nbRenderJobs + threshold)
	        {
	            if (m_isHardwareDecoder) reason = String.Format("number of received frames exceeds number of render jobs by 1/3 of the number of received frames");
	            else reason = String.Format("number of received frames exceeds number of render jobs by 5 percent of the number of received frames");
	            return true;
	        }
	        else if (nbAbortedRenderJobs > threshold)
	        {
	            if (m_isHardwareDecoder) reason = String.Format("number of actual aborted render jobs exceeds 1/3 of the number of received frames"); 
	            else reason = String.Format("number of actual aborted render jobs exceeds 5 percent of the number of received frames"); 
	            return true;
	        }
	        return false;
        }

        /// <summary>
        /// On each line in use, clears all channels at second 0 and picks a random supported layout
        /// every m_layoutCycleTimeS seconds. Every m_salvoCycleTimeS seconds it connects a randomly
        /// chosen connected device to each channel of the current layout, up to m_maxCoder
        /// channels. With no connected devices the channels are left as they are.
        /// </summary>
        private void DoRandomTestStep()
        {
	        int numVideoOutputs = m_monitorWall.VideoOutputs.Count;
	        if (numVideoOutputs > m_maxLine) numVideoOutputs = m_maxLine;
	        for (int lineIndex = 0; lineIndex < numVideoOutputs; lineIndex++)
	        {
	            if (m_elapsedS == 0)
	            {
	                int numCoders = m_monitorWall.VideoOutputs[lineIndex+1].GetDisplayConfiguration().Layout.CameoCount;
		            for (int coderIndex = 0; coderIndex < numCoders; coderIndex++)
		            {
                        m_monitorWall.VideoOutputs[lineIndex+1].Channels[(short)(coderIndex+1)].Disconnect();
		            }
		        }
		        if (m_elapsedS % m_layoutCycleTimeS == 0)
		        {
		            DisplayLayout[] displayLayouts = m_monitorWall.VideoOutputs[lineIndex+1].SupportedLayouts;
		            DisplayConfiguration displayConfiguration = m_monitorWall.VideoOutputs[lineIndex+1].GetDisplayConfiguration();
		            displayConfiguration.Layout = displayLayouts[m_random.Next(displayLayouts.Length)];
		            m_monitorWall.VideoOutputs[lineIndex+1].SetDisplayConfiguration(displayConfiguration);
		        }
		        if (m_elapsedS % m_salvoCycleTimeS == 0)
		        {
	                // The cameo count is read after any layout change above, so the new layout is
	                // the one filled.
	                int numCoders = m_monitorWall.VideoOutputs[lineIndex+1].GetDisplayConfiguration().Layout.CameoCount;
	                if (numCoders > m_maxCoder) numCoders = m_maxCoder;
		            for (int coderIndex = 0; coderIndex < numCoders; coderIndex++)
		            {
		                List<string> urlKeys = new List<string>(m_devices.Keys);
		                if (urlKeys.Count > 0)
		                {
		                    DeviceProxy deviceProxy = m_devices[urlKeys[m_random.Next(urlKeys.Count)]];
                            DataStream stream = null;
                            // File sources play through a media database session and camera
                            // devices through input 1, as in the performance test.
                            if (deviceProxy.Info.URL.IndexOf("file://") == 0) stream = ((IMediaSession)deviceProxy.MediaDatabase.GetMediaSession(-1, null)).GetVideoStream();
                            else stream = deviceProxy.VideoInputs[(short)1].Stream;
		                    m_monitorWall.VideoOutputs[lineIndex+1].Channels[(short)(coderIndex+1)].ConnectTo(stream, AudioChannelFlags.AudioChannelFlags_Audio);
		                    m_numPendingConnects++;
		                }
		            }
		        }
		    }
        }

        /// <summary>
        /// Plays the random test pattern named in the control file. At each pattern dwell boundary,
        /// every line in use gets the pattern's next layout that belongs to it. Each tile of that
        /// layout gets a randomly chosen source salvo and start position. Between boundaries, each
        /// tile steps through its salvo's sources once per salvo dwell time, staggered by coder.
        /// </summary>
        private void DoRestrictedRandomTestStep()
        {
	        int numVideoOutputs = m_monitorWall.VideoOutputs.Count;
	        if (numVideoOutputs > m_maxLine) numVideoOutputs = m_maxLine;
	        TestPatternRandom testPatternRandom = m_testPatternsRandom[m_testTestControl.PatternRandomId];
	        for (int lineIndex = 0; lineIndex < numVideoOutputs; lineIndex++)
	        {
	            int line = lineIndex + 1;
	            if (m_elapsedS == 0)
	            {
	                // Second 0 also restarts the line's layout sequence.
	                m_restrictedRandomTestLayoutIndex[line] = 0;
	                int numCoders = m_monitorWall.VideoOutputs[line].GetDisplayConfiguration().Layout.CameoCount;
		            for (int coderIndex = 0; coderIndex < numCoders; coderIndex++)
		            {
                        m_monitorWall.VideoOutputs[line].Channels[(short)(coderIndex+1)].Disconnect();
		            }
		        }
	            if ((m_elapsedS % testPatternRandom.DwellTimeS) == 0)
	            {
	                TestLayout testLayout = null;
	                int loop = 0;
	                // Takes layouts from LayoutIds in order, wrapping, until one belongs to this
	                // line. After about 1000 tries without a match, the line keeps its layout and
	                // gets no new tiles.
	                while (testLayout == null)
	                {
		                testLayout = m_testLayouts[testPatternRandom.LayoutIds[m_restrictedRandomTestLayoutIndex[line]]];
	                    m_restrictedRandomTestLayoutIndex[line]++;
	                    if (m_restrictedRandomTestLayoutIndex[line] >= testPatternRandom.LayoutIds.Length) m_restrictedRandomTestLayoutIndex[line] = 0;
	                    if (testLayout.Line != line) testLayout = null;
	                    if (loop++ > 1000) break;
	                }
	                if (testLayout != null)
	                {
	                    string layoutString = "Single";
	                    // The wall layout is found by matching the start of its description with
	                    // spaces removed: Single for 1x1 without thumbnails, otherwise e.g. 2x2 or
	                    // 3x3,4thumbs. If none matches, the layout stays unchanged but tiles are
	                    // still assigned.
	                    if (testLayout.Columns > 1 || testLayout.Rows > 1 || testLayout.Thumbnails > 0) layoutString = String.Format("{0}x{1}{2}", testLayout.Columns, testLayout.Rows, testLayout.Thumbnails > 0 ? String.Format(",{0}thumbs", testLayout.Thumbnails) : "");
	                    foreach (DisplayLayout displayLayout in m_monitorWall.VideoOutputs[line].SupportedLayouts)
	                    {
	                        if (displayLayout.Description.Replace(" ", "").IndexOf(layoutString) == 0)
	                        {
	                            DisplayConfiguration displayConfiguration = m_monitorWall.VideoOutputs[line].GetDisplayConfiguration();
	                            displayConfiguration.Layout = displayLayout;
		                        m_monitorWall.VideoOutputs[line].SetDisplayConfiguration(displayConfiguration);
		                        break;
		                    }
	                    }
                        if (line == 1)
                        {
                            m_testSalvoIds.Clear();
                            m_testSalvoIndex.Clear();
                            m_testNextSalvoCycleTimeS.Clear();
                        }
                        int numTilesPerLine = testLayout.Columns*testLayout.Rows + testLayout.Thumbnails;
                        for (int coder = 1; coder <= numTilesPerLine; coder++)
                        {
                            int tileId = line*100 + coder;
                            m_testSalvoIds[tileId] = testPatternRandom.SourceSalvoIds[m_random.Next(testPatternRandom.SourceSalvoIds.Length)];
                            m_testSalvoIndex[tileId] = m_random.Next(m_testSourceSalvos[m_testSalvoIds[tileId]].SourceIds.Length);
                            // The first switch comes after one full salvo dwell plus coder mod
                            // dwell seconds, which staggers the tiles. At second 30 with a 5 s
                            // dwell, for example, coder 7 switches at 30 + 5 + 2 = 37.
                            m_testNextSalvoCycleTimeS[tileId] = m_elapsedS + (m_testSourceSalvos[m_testSalvoIds[tileId]].DwellTimeS + (coder % m_testSourceSalvos[m_testSalvoIds[tileId]].DwellTimeS));
                        }
                    }
                }
            }
	        List<int> tileIdKeys = new List<int>(m_testSalvoIndex.Keys);
	        foreach (int tileId in tileIdKeys)
	        {
	            int line = tileId / 100;
	            int coder = tileId % 100;
	            // At a pattern boundary every tile shows its current source at once; between
	            // boundaries a tile switches when its time is due.
	            if (m_elapsedS % testPatternRandom.DwellTimeS == 0 || m_elapsedS >= m_testNextSalvoCycleTimeS[tileId])
	            {
	                TestSource testSource = m_testSources[m_testSourceSalvos[m_testSalvoIds[tileId]].SourceIds[m_testSalvoIndex[tileId]]];
	                DeviceProxy deviceProxy = null;
	                // A source whose device is not connected is skipped this turn, but the index
	                // still advances.
	                if (m_devices.TryGetValue(testSource.Url, out deviceProxy))
	                {
                        DataStream stream = null;
                        // For camera devices, testSource.Line picks the input, clamped to the
                        // range 1 to the number of inputs.
                        if (deviceProxy.Info.URL.IndexOf("file://") == 0) stream = ((IMediaSession)deviceProxy.MediaDatabase.GetMediaSession(-1, null)).GetVideoStream();
                        else stream = deviceProxy.VideoInputs[(short)Math.Max(Math.Min(testSource.Line, deviceProxy.VideoInputs.Count), 1)].Stream;
                        m_monitorWall.VideoOutputs[line].Channels[(short)coder].ConnectTo(stream, AudioChannelFlags.AudioChannelFlags_Audio);
	                    m_numPendingConnects++;
		            }
	                m_testSalvoIndex[tileId]++;
                    if (m_testSalvoIndex[tileId] >= m_testSourceSalvos[m_testSalvoIds[tileId]].SourceIds.Length) m_testSalvoIndex[tileId] = 0;
                    // At a boundary, the next switch time was already set when the tiles were
                    // assigned, so it is advanced only between boundaries.
                    if (m_elapsedS % testPatternRandom.DwellTimeS != 0) m_testNextSalvoCycleTimeS[tileId] += m_testSourceSalvos[m_testSalvoIds[tileId]].DwellTimeS;
		        }
		    }
        }

        /// <summary>
        /// Follows the same flow as DoRestrictedRandomTestStep, but with fixed choices. Each line
        /// steps in order through the well-defined pattern's multiple-tiles patterns. Each tile
        /// takes its position and source salvo from the pattern's single-tile patterns; only the
        /// start position within the salvo is random.
        /// </summary>
        private void DoWellDefinedTestStep()
        {
	        int numVideoOutputs = m_monitorWall.VideoOutputs.Count;
	        if (numVideoOutputs > m_maxLine) numVideoOutputs = m_maxLine;
	        TestPatternWellDefined testPatternWellDefined = m_testPatternsWellDefined[m_testTestControl.PatternWellDefinedId];
	        for (int lineIndex = 0; lineIndex < numVideoOutputs; lineIndex++)
	        {
	            int line = lineIndex + 1;
	            if (m_elapsedS == 0)
	            {
	                m_wellDefinedTestPatternMultipleTilesIndex[line] = 0;
	                int numCoders = m_monitorWall.VideoOutputs[line].GetDisplayConfiguration().Layout.CameoCount;
		            for (int coderIndex = 0; coderIndex < numCoders; coderIndex++)
		            {
                        m_monitorWall.VideoOutputs[line].Channels[(short)(coderIndex+1)].Disconnect();
		            }
		        }
	            if ((m_elapsedS % testPatternWellDefined.DwellTimeS) == 0)
	            {
	                TestPatternMultipleTiles testPatternMultipleTiles = null;
	                TestLayout testLayout = null;
	                int loop = 0;
	                // Picks the next multiple-tiles pattern whose layout is on this line,
	                // wrapping, with the same bound of about 1000 tries.
	                while (testLayout == null)
	                {
		                testPatternMultipleTiles = m_testPatternsMultipleTiles[testPatternWellDefined.PatternMultipleTilesIds[m_wellDefinedTestPatternMultipleTilesIndex[line]]];
		                testLayout = m_testLayouts[testPatternMultipleTiles.LayoutId];
	                    m_wellDefinedTestPatternMultipleTilesIndex[line]++;
	                    if (m_wellDefinedTestPatternMultipleTilesIndex[line] >= testPatternWellDefined.PatternMultipleTilesIds.Length) m_wellDefinedTestPatternMultipleTilesIndex[line] = 0;
	                    if (testLayout.Line != line) testLayout = null;
	                    if (loop++ > 1000) break;
	                }
	                if (testLayout != null)
	                {
	                    string layoutString = "Single";
	                    if (testLayout.Columns > 1 || testLayout.Rows > 1 || testLayout.Thumbnails > 0) layoutString = String.Format("{0}x{1}{2}", testLayout.Columns, testLayout.Rows, testLayout.Thumbnails > 0 ? String.Format(",{0}thumbs", testLayout.Thumbnails) : "");
	                    foreach (DisplayLayout displayLayout in m_monitorWall.VideoOutputs[line].SupportedLayouts)
	                    {
	                        if (displayLayout.Description.Replace(" ", "").IndexOf(layoutString) == 0)
	                        {
	                            DisplayConfiguration displayConfiguration = m_monitorWall.VideoOutputs[line].GetDisplayConfiguration();
	                            displayConfiguration.Layout = displayLayout;
		                        m_monitorWall.VideoOutputs[line].SetDisplayConfiguration(displayConfiguration);
		                        break;
		                    }
	                    }
	                    if (line == 1)
	                    {
	                        m_testSalvoIds.Clear();
                            m_testSalvoIndex.Clear();
                            m_testNextSalvoCycleTimeS.Clear();
                        }
                        foreach (string singleTilePatternId in testPatternMultipleTiles.PatternSingleTileIds)
                        {
                            TestPatternSingleTile testPatternSingleTile = m_testPatternsSingleTile[singleTilePatternId];
                            TestTile testTile = m_testTiles[testPatternSingleTile.TileId];
                            // The tile id comes from the tile's own line and coder, so a pattern
                            // can address channels on a different line than its layout's.
                            int tileId = testTile.Line*100 + testTile.Coder;
                            m_testSalvoIds[tileId] = testPatternSingleTile.SourceSalvoId;
                            m_testSalvoIndex[tileId] = m_random.Next(m_testSourceSalvos[m_testSalvoIds[tileId]].SourceIds.Length);
                            m_testNextSalvoCycleTimeS[tileId] = m_elapsedS + (m_testSourceSalvos[m_testSalvoIds[tileId]].DwellTimeS + (testTile.Coder % m_testSourceSalvos[m_testSalvoIds[tileId]].DwellTimeS));
                        }
                    }
                }
            }
	        List<int> tileIdKeys = new List<int>(m_testSalvoIndex.Keys);
	        foreach (int tileId in tileIdKeys)
	        {
	            int line = tileId / 100;
	            int coder = tileId % 100;
	            if (m_elapsedS % testPatternWellDefined.DwellTimeS == 0 || m_elapsedS >= m_testNextSalvoCycleTimeS[tileId])
	            {
	                TestSource testSource = m_testSources[m_testSourceSalvos[m_testSalvoIds[tileId]].SourceIds[m_testSalvoIndex[tileId]]];
	                DeviceProxy deviceProxy = null;
	                if (m_devices.TryGetValue(testSource.Url, out deviceProxy))
	                {
                        DataStream stream = null;
                        if (deviceProxy.Info.URL.IndexOf("file://") == 0) stream = ((IMediaSession)deviceProxy.MediaDatabase.GetMediaSession(-1, null)).GetVideoStream();
                        else stream = deviceProxy.VideoInputs[(short)Math.Max(Math.Min(testSource.Line, deviceProxy.VideoInputs.Count), 1)].Stream;
                        m_monitorWall.VideoOutputs[line].Channels[(short)coder].ConnectTo(stream, AudioChannelFlags.AudioChannelFlags_Audio);
	                    m_numPendingConnects++;
		            }
	                m_testSalvoIndex[tileId]++;
                    if (m_testSalvoIndex[tileId] >= m_testSourceSalvos[m_testSalvoIds[tileId]].SourceIds.Length) m_testSalvoIndex[tileId] = 0;
                    // As in the restricted random test, the next switch time is advanced only
                    // between pattern boundaries.
                    if (m_elapsedS % testPatternWellDefined.DwellTimeS != 0) m_testNextSalvoCycleTimeS[tileId] += m_testSourceSalvos[m_testSalvoIds[tileId]].DwellTimeS;
		        }
		    }
        }

        /// <summary>
        /// Resets the three frame counters used for overload and records the time, which starts the
        /// window for the measured frame rate.
        /// </summary>
        private void ResetStatistics()
        {
            ResetStatistic("global.mediastream.video.nbReceivedFrames");
            ResetStatistic("global.mediastream.video.nbRenderJobs");
            ResetStatistic("global.mediastream.video.nbAbortedRenderJobs");
            m_statisticsStartSystemTime = DateTime.Now;
        }

        /// <summary>
        /// Failures to look up or reset a statistic are ignored.
        /// </summary>
        private void ResetStatistic(string name)
        {
	        IStatistic statistic = null;
	        try
	        {
	            statistic = m_core.GetStatisticsValue(name);
	        }
	        catch
	        {
	            statistic = null;
	        }
            if (statistic != null)
            {
                try
                {
                    statistic.Reset();
                }
                catch
                {
                }
	        }
        }

        /// <summary>
        /// Reads the decoder and frame counters and updates m_isHardwareDecoder before judging
        /// overload. It then logs one pipe-separated line with the elapsed second, the counters,
        /// the corrected aborted jobs, the rounded frame rate and the overload verdict with its
        /// reason.
        /// </summary>
        private void ReadStatistics()
        {
            ulong numDecoderInstances = ReadStatistic("core.decoder.video.numDecoderInstances");
            ulong numHardwareDecodersH264 = ReadStatistic("core.decoder.numHardwareDecodersH264");
            ulong numHardwareDecodersH265 = ReadStatistic("core.decoder.numHardwareDecodersH265");
            m_isHardwareDecoder = numHardwareDecodersH264 + numHardwareDecodersH265 > 0;
            ulong nbReceivedFrames = ReadStatistic("global.mediastream.video.nbReceivedFrames");
            ulong nbRenderJobs = ReadStatistic("global.mediastream.video.nbRenderJobs");
            ulong nbAbortedRenderJobs = ReadStatistic("global.mediastream.video.nbAbortedRenderJobs");
            double measuredFrameRate;
            string reason;
            bool isInOverload = DeviceIsInOverload(nbReceivedFrames, nbRenderJobs, ref nbAbortedRenderJobs, out measuredFrameRate, out reason);
	        if (m_logWriter != null)
	        {
	            DateTime myDateTime = DateTime.Now;
	            string timeStamp = String.Format("{0}.{1:D3}\t", myDateTime.ToString("yyyy-MM-dd HH:mm:ss"), myDateTime.Millisecond);
	            m_logWriter.WriteLine(timeStamp + String.Format("|{0}|NumDec {1}|NumHwDecH264 {2}|NumHwDecH265 {3}|RecFrames {4}|RenderJobs {5}|AbortedRenderJobs {6}|FrameRate {7}fps|Overload {8}", m_elapsedS, numDecoderInstances, numHardwareDecodersH264, numHardwareDecodersH265, nbReceivedFrames, nbRenderJobs, nbAbortedRenderJobs, (int)(measuredFrameRate+0.5), isInOverload) + (isInOverload ? String.Format("|({0})", reason) : ""));
	            m_logWriter.Flush();
	        }
        }

        /// <summary>
        /// Reads a named SDK statistic as a ulong. A failing lookup, a null Count or a failing
        /// conversion gives 0.
        /// </summary>
        private ulong ReadStatistic(string name)
        {
	        IStatistic statistic = null;
	        try
	        {
	            statistic = m_core.GetStatisticsValue(name);
	        }
	        catch
	        {
	            statistic = null;
	        }
	        ulong result = 0;
	        if (statistic != null)
	        {
                try
                {
                    if (statistic.Count != null) result = (ulong)statistic.Count;
                }
                catch
                {
                    result = 0;
                }
	        }
	        return result;
        }
    }
}
