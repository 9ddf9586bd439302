using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Diagnostics;

using Bosch.VideoSDK;
using Bosch.VideoSDK.GCALib;
using Bosch.VideoSDK.CameoLib;
using Bosch.VideoSDK.AudioLib;
using Bosch.VideoSDK.AxCameoLib;
using Bosch.VideoSDK.MediaDatabase;
using Bosch.VideoSDK.Device;
using Bosch.VideoSDK.Live;

using Britetec.Util;
using Britetec.VidosLite;


namespace Britetec
{
    public partial class VideoSDKDisplay : UserControl, IDisplay
    {

        /// <summary>
        /// Raised by the OverlayEnabled setter on every assignment, even when the value does not
        /// change; each display handles it by reapplying its overlay and VCA display modes.
        /// </summary>
        public delegate void OverlayEnabledChangedEvent();
        public static event OverlayEnabledChangedEvent OverlayEnabledChanged;

        /// <summary>
        /// These events are static, so one handler receives them from every display instance;
        /// lineId and coderId, read from the display's tile, tell the subscriber which tile an
        /// event belongs to.
        /// </summary>
        public delegate void CameraNameChangedDelegate(int lineId, int coderId, string cameraName);
        public static event CameraNameChangedDelegate CameraNameChanged;

        /// <summary>
        /// A timeStampUtc of DateTime.MinValue with offset 0 is how this class asks subscribers to
        /// clear a tile's timestamp, for example on connect errors, layout changes, freezes and
        /// source removal.
        /// </summary>
        public delegate void VideoTimestampChangedDelegate(int lineId, int coderId, DateTime timeStampUtc, int localTimeOffsetS);
        public static event VideoTimestampChangedDelegate VideoTimestampChanged;

        /// <summary>
        /// The state is true when the video signal is lost or motion or an alarm is reported,
        /// matching the expression used both on stream start and in VideoInput_SignalStateChanged.
        /// </summary>
        public delegate void VideoInputAlarmEventDelegate(int lineId, int coderId, bool state);
        public static event VideoInputAlarmEventDelegate VideoInputAlarmEvent;

        public delegate void PTZIFSpeedsChangedDelegate(int lineId, int coderId, double pan, double tilt, double zoom, double iris, double focus);
        public static event PTZIFSpeedsChangedDelegate PTZIFSpeedsChanged;

        public delegate void PlaybackStateChangedDelegate(int lineId, int coderId, bool state);
        public static event PlaybackStateChangedDelegate PlaybackStateChanged;

        public delegate void PlaybackSpeedChangedDelegate(int lineId, int coderId, int playbackSpeed);
        public static event PlaybackSpeedChangedDelegate PlaybackSpeedChanged;

        public delegate void RecordingModeChangedDelegate(int lineId, int coderId, int recordingMode);
        public static event RecordingModeChangedDelegate RecordingModeChanged;

        /// <summary>
        /// Fired with true when live video is judged frozen by the overlay timer, and with false on
        /// recovery and whenever a tile's overlays are reset.
        /// </summary>
        public delegate void FrozenStateChangedDelegate(int lineId, int coderId, bool state);
        public static event FrozenStateChangedDelegate FrozenStateChanged;

        public static bool DisableSingleDecodeMultipleDisplay = false;

        /// <summary>
        /// Shared by all displays; read by SetWatermarking and by the authenticity handling in
        /// OverlayTimer_Tick.
        /// </summary>
        private static bool s_overlayEnabled = false;
        /// <summary>
        /// Guards only the lazy creation in the DeviceProxies getter, so concurrent first calls
        /// still end up with a single shared collection.
        /// </summary>
        private static object s_deviceProxiesMutex = new object();
        private static ProxyCollection s_deviceProxies = null;
        /// <summary>
        /// Device type values checked against m_deviceProxy.Info.Type when a stream is established;
        /// matching devices get their first-frame handling deferred by the 500 ms first-frame
        /// timer.
        /// </summary>
        private static List<int> s_panoramaCameras = null;
        /// <summary>
        /// Freeze detection only treats an unchanged timestamp as frozen when it is later than this
        /// instant, so streams reporting clock values at or before it are never marked frozen.
        /// </summary>
        private static DateTime s_minTimestamp = new DateTime(2000, 1, 1, 0, 0, 0);
        /// <summary>
        /// Minimum time between two freeze checks of a live stream. With 10000 and the 200 ms
        /// overlay timer, the timestamp is compared about every 10.2 s; once the stream is frozen,
        /// the check runs on every tick so recovery is seen within about 200 ms.
        /// </summary>
        public static int FreezeCheckIntervalMs = 10000; // if more getting the current time takes more time freeze events will be created
        public static bool KeepAspectRatio = true;
        /// <summary>
        /// Kept within 0..100 by the Smoothness setter; ApplySmoothness maps such a value onto
        /// latency settings.
        /// </summary>
        private static int s_smoothness = 100;
        private static Dictionary<int, object[]> s_connectToData = new Dictionary<int, object[]>();
        /// <summary>
        /// When true, DecodeAudio writes volume 0 to the audio stream whatever volume it would
        /// otherwise set.
        /// </summary>
        private static bool s_globalMuteState = false;

        private AudioReceiver m_audioReceiver;
        /// <summary>
        /// Returned by DeviceProxies.GetProxy; DeviceProxies_ConnectResult acts only on results
        /// carrying this id, so results for an earlier source are ignored.
        /// </summary>
        private long m_transactionId;
        private DeviceProxy m_deviceProxy;
        private VideoInput m_videoInput;
        private _IVideoInputEvents_Event m_videoInputEvents;
        private MediaSession m_mediaSession;
        private _IPlaybackControllerEvents_Event m_mediaSessionEvents;
        private _IPlaybackControllerEvents_Event m_playbackControllerEvents;
        private PlaybackController m_playbackController;
        /// <summary>
        /// Its sign picks the DoSkip direction: zero or positive seeks to interval starts, negative
        /// seeks to interval ends. Freeze keeps it across a pause so resuming restores the previous
        /// speed.
        /// </summary>
        private int m_playbackSpeed;
        private SearchSession m_searchSession;
        private bool m_searchInProgress;
        private bool m_skipIsPending;
        private int m_pendingSkip;
        private DateTime m_seekTimeUtc;
        private DateTime m_playbackTimeUtc;
        /// <summary>
        /// Playback-time events arriving before this system time are discarded; DoSkip sets it two
        /// seconds ahead so a position reported before the seek cannot overwrite the skip target.
        /// </summary>
        private DateTime m_systemTimeThresholdForAcceptingPlaybackTimes;
        /// <summary>
        /// Becomes true on the first media session playback-time event; from then on playback
        /// controller playback-time events are ignored, so only one source updates
        /// m_playbackTimeUtc.
        /// </summary>
        private bool m_ignorePlaybackTimeFromPlaybackController;
        /// <summary>
        /// Both maps are keyed by milliseconds since m_2000 rounded to 10 second buckets (starts
        /// down, ends up), so SortedDictionary order lets DoSkip walk events in time order; one
        /// start or end is kept per bucket.
        /// </summary>
        private SortedDictionary<long, DateTime> m_intervalStartTimesUtc;
        private SortedDictionary<long, DateTime> m_intervalEndTimesUtc;
        private AxCameo m_axCameo;
        private Cameo m_cameo;
        private _ICameoEvents_VideoStatusEventHandler m_videoStatusEventHandler;
        private List<string> m_connectRequests;
        private string m_cameraName;
        private AuthenticityEnum m_authenticationStatus;
        private bool m_videoInputAlarm;
        private Britetec.VidosLite.LayoutTile m_tile;
        private bool m_layoutChangeInProgress;
        private bool m_overlayUpdateInProgress;
        /// <summary>
        /// Set when a tile layout change begins so the next overlay tick skips one timestamp
        /// comparison and records nothing for freeze detection.
        /// </summary>
        private bool m_skipOneFrozenCheck;
        private object m_mutex;
        /// <summary>
        /// Once true, VideoSDKDisplay_StateChanged ignores further state changes and
        /// ReconnectTimer_Tick no longer reconnects.
        /// </summary>
        private bool m_firstFrameReceived;
        private bool m_reconnectInProgress;
        private Timer m_reconnectTimer;
        private Timer m_overlayTimer;
        private Timer m_firstFrameTimer;
        /// <summary>
        /// Rate-limits the unauthorized-version overlay to one change per 5 s. Setting it to
        /// DateTime.MaxValue makes the elapsed time negative, so that branch makes no further
        /// change afterwards.
        /// </summary>
        private DateTime m_notAuthorizedOverlayChangedTimeStamp;
        private DateTime m_previousTimestamp;
        private bool m_frozen;
        private DateTime m_lastFrozenCheckTime;
        private bool m_ptzSupported;
        private bool m_irisSupported;
        private bool m_focusSupported;
        private bool m_presetSupported;
        private bool m_isDome;
        /// <summary>
        /// SetPTZIF calls ApplySmoothness(0) on domes when this is non-zero, so the reset happens
        /// at most once until something stores a non-zero value again.
        /// </summary>
        private int m_appliedSmoothness;
        /// <summary>
        /// Set to true the first time a Cameo time with a non-zero seconds field is seen; nothing
        /// in this file sets it back to false, so a later time at second 0 is still reported.
        /// </summary>
        private bool m_timeStampIsValid;
        /// <summary>
        /// Reset to 0 before the first tick of each established stream; ticks where count % 10 == 1
        /// (1, 11, 21 …) give a refresh about every 2 s at 200 ms.
        /// </summary>
        private ulong m_overlayTimerTickCount;
        private bool m_tooHot;
        private bool m_initializationError;
        /// <summary>
        /// Set by Freeze after a successful call; while true, SetPTZIF still fires
        /// PTZIFSpeedsChanged but sends no commands to the camera.
        /// </summary>
        private bool m_videoFreeze;
        /// <summary>
        /// Reference instant subtracted by GetMillisecondsSince2000; the interval map keys and
        /// DoSkip positions are all measured from it.
        /// </summary>
        private DateTime m_2000;
        private int m_audioVolume;
        private DisplayState m_displayState;
        private SourceInfo m_source;


        /// <summary>
        /// The private constructor prevents instances; the type exists so its static method can
        /// reach AxHost's protected helper that turns a COM IPicture into a System.Drawing.Image.
        /// </summary>
        private class PictureDispHost : AxHost
        {
            private PictureDispHost()
                : base(string.Empty)
            {
            }

            public static new Image GetPictureFromIPicture(object picture)
            {
                return AxHost.GetPictureFromIPicture(picture);
            }
        }


        /// <summary>
        /// Checks whether a Cameo ActiveX instance can be created by briefly adding one, parked
        /// off-screen at 12000,12000, to the given control so its handle and OCX get created, then
        /// testing GetOcx. The control is removed and disposed before returning. A false result,
        /// including any exception, tells the caller to try again later, as the warning says.
        /// </summary>
        public static bool TryActivation(Control control)
        {
            bool activationSucceeded = false;

            try
            {
                AxCameo activationControl = new AxCameo();
                if (activationControl != null)
                {
                    activationControl.Location = new Point(12000, 12000);
                    control.Controls.Add(activationControl);
                    activationSucceeded = (activationControl.GetOcx() != null);
                    control.Controls.Remove(activationControl);
                    activationControl.Dispose();
                    activationControl = null;

                    if (activationSucceeded)
                    {
                        Logger.Log(Logger.LogType.Debug, "Cameo activeX control is activated");
                    }
                    else
                    {
                        Logger.Log(Logger.LogType.WarningMinor, "Cameo activeX control is not yet activated, trying again in a few milliseconds");
                    }
                }
                else
                {
                    Logger.Log(Logger.LogType.Industrial, "Failed to create cameo activeX control");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogType.Industrial, "Failed to check cameo activeX control activation status: " + ex.Message);
            }

            return activationSucceeded;
        }

        /// <summary>
        /// Handles this display's own StateChanged events, which Dispose detaches. Only the period
        /// before the first frame matters: reaching Display marks the first frame, while
        /// ConnectError clears the tile's overlays and arms a one-shot 20 s reconnect.
        /// </summary>
        private void VideoSDKDisplay_StateChanged(object sender, EventArgs e)
        {
            if (!m_firstFrameReceived)
            {
                if (((VideoSDKDisplay)sender).State == DisplayState.Display)
                {
                    m_firstFrameReceived = true;
                    return;
                }
                else if (((VideoSDKDisplay)sender).State == DisplayState.ConnectError)
                {
                    // Tile ids are copied under m_mutex, the lock the layout-change handlers and
                    // overlay timer use, and the events are then fired outside the lock.
                    int lineId;
                    int coderId;
                    lock (m_mutex)
                    {
                        lineId = m_tile.LineId;
                        coderId = m_tile.CoderId;
                    }

                    if (VideoTimestampChanged != null)
                    {
                        VideoTimestampChanged(lineId, coderId, DateTime.MinValue, 0);
                    }

                    if (CameraNameChanged != null)
                    {
                        CameraNameChanged(lineId, coderId, "");
                    }

                    if (VideoInputAlarmEvent != null)
                    {
                        VideoInputAlarmEvent(lineId, coderId, false);
                    }

                    if (FrozenStateChanged != null)
                    {
                        FrozenStateChanged(lineId, coderId, false);
                    }

                    // m_reconnectInProgress keeps repeated ConnectError notifications from
                    // restarting the 20 s wait; ReconnectTimer_Tick clears it, as does a new
                    // Source.
                    if (!m_reconnectInProgress)
                    {
                        if (m_reconnectTimer == null)
                        {
                            m_reconnectTimer = new Timer();
                            m_reconnectTimer.Tick += new EventHandler(ReconnectTimer_Tick);
                            m_reconnectTimer.Interval = 20000;
                        }
                        // Stop before Start restarts the interval on the reused timer, so the wait
                        // is a full 20 s from this error.
                        m_reconnectTimer.Stop();
                        m_reconnectInProgress = true; // cleared in the event handler
                        m_reconnectTimer.Start();
                    }
                }
            }
        }


        /// <summary>
        /// Hiding moves the control to 12000,12000 with its old width and height instead of setting
        /// Visible; GetVisible tests the same 12000 position, so both methods must change together.
        /// </summary>
        public void SetVisible(bool visible)
        {
            if (visible)
            {
                Dock = DockStyle.Fill;
            }
            else
            {
                Rectangle r = this.Bounds;
                Dock = DockStyle.None;
                SetBounds(12000, 12000, r.Width, r.Height);
            }
        }


        public bool GetVisible()
        {
            return (this.Left < 12000);
        }


        /// <summary>
        /// Runs before a tile layout change on a line. It polls every 1 ms until no overlay tick is
        /// running, then sets m_layoutChangeInProgress under the same lock, so OverlayTimer_Tick
        /// returns early until EndTileLayoutChange clears the flag. Tiles on other lines, or with
        /// coder id 0, are left alone.
        /// </summary>
        private void LayoutManager_BeginTileLayoutChange(int lineId)
        {
            int coderId;
            while (true)
            {
                // needed for the video status event
                lock (m_mutex)
                {
                    if (lineId != m_tile.LineId)
                    {
                        // tile is not affected
                        return;
                    }
                    if (m_tile.CoderId == 0)
                    {
                        // tile is not affected
                        return;
                    }
                    if (m_overlayUpdateInProgress == false)
                    {
                        m_layoutChangeInProgress = true;
                        // The next freeze check is skipped so the first tick after the change
                        // cannot compare timestamps across the layout change.
                        m_skipOneFrozenCheck = true;
                        coderId = m_tile.CoderId;
                        break;
                    }
                }
                System.Threading.Thread.Sleep(1);
            }

            // clear snapshot stamp
            if (VideoTimestampChanged != null)
            {
                VideoTimestampChanged(lineId, coderId, DateTime.MinValue, 0);
            }

            // clear overlay
            if (CameraNameChanged != null)
            {
                CameraNameChanged(lineId, coderId, "");
            }

            // clear alarm state
            if (VideoInputAlarmEvent != null)
            {
                VideoInputAlarmEvent(lineId, coderId, false);
            }

            if (FrozenStateChanged != null)
            {
                FrozenStateChanged(lineId, coderId, false);
            }
        }


        /// <summary>
        /// Counterpart of LayoutManager_BeginTileLayoutChange: it restores alarm, camera name and
        /// timestamp only if the stream is not frozen (a frozen tile keeps them cleared), then
        /// clears m_layoutChangeInProgress so overlay ticks resume.
        /// </summary>
        private void LayoutManager_EndTileLayoutChange(int lineId, Dictionary<int, Rectangle> tileLayout)
        {
            int coderId;
            lock (m_mutex)
            {
                if (lineId != m_tile.LineId)
                {
                    // tile is not affected
                    return;
                }
                if (m_tile.CoderId == 0)
                {
                    // tile is not affected
                    return;
                }
                coderId = m_tile.CoderId;
            }

            // restore snapshot stamp
            if (!m_frozen)
            {
                // restore alarm and overlay
                if (VideoInputAlarmEvent != null)
                {
                    VideoInputAlarmEvent(lineId, coderId, m_videoInputAlarm);
                }
                if (CameraNameChanged != null)
                {
                    CameraNameChanged(lineId, coderId, m_cameraName);
                }

                if (m_cameo != null)
                {
                    CameoInformation info = m_cameo.CameoInformation;
                    if (info != null)
                    {
                        DateTime time = info.Time;
                        // Same validity rule as the overlay tick: a non-zero seconds field marks
                        // the timestamp valid, after which it stays valid.
                        if (time.Second > 0)
                        {
                            m_timeStampIsValid = true;
                        }

                        if (VideoTimestampChanged != null)
                        {
                            if (m_timeStampIsValid)
                            {
                                VideoTimestampChanged(lineId, coderId, time, info.TimeZoneOffset);
                            }
                            else
                            {
                                VideoTimestampChanged(lineId, coderId, DateTime.MinValue, 0);
                            }
                        }
                    }
                }
            }

            lock (m_mutex)
            {
                m_layoutChangeInProgress = false;
            }
        }


        private void VideoSDKDisplay_Paint(object sender, PaintEventArgs e)
        {
        }


        public void Redraw(Graphics graphics, int left, int top)
        {
        }


        protected override void OnPaint(PaintEventArgs e)
        {
        }


        /// <summary>
        /// Source = null runs first for both disposing values, disconnecting the video, returning
        /// the device proxy and clearing the tile's overlays.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            Source = null;

            if (disposing)
            {
                if (m_reconnectTimer != null)
                {
                    m_reconnectTimer.Stop();
                    m_reconnectTimer.Tick -= new EventHandler(ReconnectTimer_Tick);
                    m_reconnectTimer.Dispose();
                    m_reconnectTimer = null;
                }
                m_reconnectInProgress = false;

                if (m_overlayTimer != null)
                {
                    m_overlayTimer.Stop();
                    m_overlayTimer.Tick -= new EventHandler(OverlayTimer_Tick);
                    m_overlayTimer.Dispose();
                    m_overlayTimer = null;
                }

                if (m_firstFrameTimer != null)
                {
                    m_firstFrameTimer.Stop();
                    m_firstFrameTimer.Tick -= new EventHandler(FirstFrameTimer_Tick);
                    m_firstFrameTimer.Dispose();
                    m_firstFrameTimer = null;
                }

                // The LayoutManager, DeviceProxies and OverlayEnabledChanged events are static, so
                // their handlers are detached here; a static event otherwise keeps a reference to
                // this instance and keeps calling it.
                LayoutManager.BeginTileLayoutChange -= new LayoutManager.BeginTileLayoutChangeDelegate(LayoutManager_BeginTileLayoutChange);
                LayoutManager.EndTileLayoutChange -= new LayoutManager.EndTileLayoutChangeDelegate(LayoutManager_EndTileLayoutChange);

                DeviceProxies.ConnectResult -= new ProxyCollection.ConnectResultEvent(DeviceProxies_ConnectResult);
                DeviceProxies.ConnectionLost -= new ProxyCollection.ConnectionLostEvent(DeviceProxies_ConnectionLost);

                OverlayEnabledChanged -= new OverlayEnabledChangedEvent(VideoSDKDisplay_OverlayEnabledChanged);
                StateChanged -= new EventHandler(VideoSDKDisplay_StateChanged);

                // Only the VideoStatus handler is detached from m_cameo; the control that owns it
                // is disposed through m_axCameo below.
                if (m_cameo != null)
                {
                    ((_ICameoEvents_Event)m_cameo).VideoStatus -= m_videoStatusEventHandler;
                    m_videoStatusEventHandler = null;
                    m_cameo = null;
                }
                if (m_axCameo != null)
                {
                    m_axCameo.Dispose();
                    m_axCameo = null;
                }

                m_audioReceiver = null;
            }

            base.Dispose(disposing);
            // A full optimized collection after every dispose, so the released COM wrappers can be
            // finalized sooner.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Optimized);
        }


        /// <summary>
        /// Applies to displays through ApplySmoothness. Example: assigning 150 stores 100, -5
        /// stores 0, and 40 stores 40.
        /// </summary>
        public static int Smoothness
        {
            get { return s_smoothness; }
            set
            {
                if (value > 100)
                {
                    s_smoothness = 100;
                }
                else if (value < 0)
                {
                    s_smoothness = 0;
                }
                else
                {
                    s_smoothness = value;
                }
            }
        }


        public static bool OverlayEnabled
        {
            get
            {
                return s_overlayEnabled;
            }

            set
            {
                s_overlayEnabled = value;
                if (OverlayEnabledChanged != null)
                {
                    OverlayEnabledChanged();
                }
            }
        }


        /// <summary>
        /// Created on first access under s_deviceProxiesMutex, so every display shares one
        /// ProxyCollection and one set of ConnectResult and ConnectionLost events.
        /// </summary>
        public static ProxyCollection DeviceProxies
        {
            get
            {
                lock (s_deviceProxiesMutex)
                {
                    if (s_deviceProxies == null)
                    {
                        s_deviceProxies = new ProxyCollection();
                    }
                    return s_deviceProxies;
                }
            }
        }


        public AxCameo AxCameoControl
        {
            get
            {
                return m_axCameo;
            }
        }


        /// <summary>
        /// True only when the Cameo control, its Cameo object and the audio receiver all exist and
        /// no initialization error was recorded.
        /// </summary>
        public bool Initialized
        {
            get
            {
                return (m_axCameo != null) && (m_cameo != null) && (m_audioReceiver != null) && (m_initializationError == false);
            }
        }


        /// <summary>
        /// Cameo callback. Real events carry non-null param1 and param2; FirstFrameTimer_Tick calls
        /// in with nulls to force the deferred established handling. Statuses are first forwarded
        /// to the enclosing LayoutTile, then the switch updates display state.
        /// </summary>
        private void Cameo_VideoStatus(VideoStatusEnum status, object param1, object param2)
        {
            
            if (m_source == null)
            {
                return;
            }

            Logger.Log(Logger.LogType.Debug, "VideoStatus changed: " + status.ToString() + "  " + m_source.HostWithPort + "_" + m_source.EncoderLine);

            // Only real events are forwarded, and four statuses (two of them freeze on and off)
            // are never forwarded; the tile is found as the parent of this control's parent.
            if ((param1 != null) && (param2 != null) && (status != (VideoStatusEnum)7) && (status != (VideoStatusEnum)8) && (status != VideoStatusEnum.STATUS_FREEZE_ON) && (status != VideoStatusEnum.STATUS_FREEZE_OFF))
            {
                Britetec.VidosLite.LayoutTile tile = null;
                lock (m_mutex)
                {
                    if ((this.Parent != null) && (this.Parent.Parent is Britetec.VidosLite.LayoutTile))
                    {
                        tile = (Britetec.VidosLite.LayoutTile)this.Parent.Parent;
                    }
                }
                if (tile != null)
                {
                    Logger.Log(Logger.LogType.Info, "Sending VideoStatus changed event: " + status.ToString() + "  " + m_source.HostWithPort + "_" + m_source.EncoderLine);
                    tile.SendVideoOutputStatusChange((int)status);
                }
            }
        
            switch(status)
            {
                case VideoStatusEnum.STATUS_ESTABLISHED:
                    // frame received by cameo
                    // this event is sometimes delayed, force firing after 500 ms if nothing came earlier

                    if ((param1 != null) && (param2 != null) && (m_deviceProxy != null))
                    {
                        if ((s_panoramaCameras.Contains((int)m_deviceProxy.Info.Type)) || (m_source.ViewType > 0))
                        {
                            // wait shortly
                            if (m_firstFrameTimer == null)
                            {
                                m_firstFrameTimer = new Timer();
                                m_firstFrameTimer.Tick += new EventHandler(FirstFrameTimer_Tick);
                                m_firstFrameTimer.Interval = 500;
                            }
                            m_firstFrameTimer.Stop();
                            m_firstFrameTimer.Start();
                            break;
                        }
                    }

                    // not so important, 1-2 cameos wont wait
                    if (m_displayState == DisplayState.Display)
                    {
                        break;
                    }

                    // start overlay periodic checking
                    m_displayState = DisplayState.Display;
                    ApplyViewSettings();
                    if (StateChanged != null)
                    {
                        StateChanged(this, new EventArgs());
                    }

                    if (m_videoInput != null)
                    {
                        try
                        {
                            // check alarm sources
                            m_videoInputAlarm = (m_videoInput.GetSignalState() == false)
                                || (m_videoInput.GetMotionState() == true)
                                || (m_videoInput.GetAlarmState() == true);
                        }
                        catch
                        {
                            m_videoInputAlarm = false;
                        }
                    }
                    else
                    {
                        m_videoInputAlarm = false;
                    }

                    if (VideoInputAlarmEvent != null)
                    {
                        int lineId;
                        int coderId;
                        lock (m_mutex)
                        {
                            lineId = m_tile.LineId;
                            coderId = m_tile.CoderId;
                        }

                        VideoInputAlarmEvent(lineId, coderId, m_videoInputAlarm);
                    }

                    if (m_overlayTimer == null)
                    {
                        m_overlayTimer = new Timer();
                        m_overlayTimer.Tick += new EventHandler(OverlayTimer_Tick);
                        m_overlayTimer.Interval = 200;
                    }

                    // The count is reset and a tick runs at once, making the count 1, so the first
                    // tick sends the camera name (1 % 10 == 1) without waiting 200 ms.
                    m_overlayTimer.Stop();
                    m_overlayTimerTickCount = 0;

                    OverlayTimer_Tick(this, new EventArgs());
                    m_overlayTimer.Start();
                    break;

                // View settings are reapplied when freezing ends, so zoom and dewarping match the
                // source again.
                case VideoStatusEnum.STATUS_FREEZE_OFF:
                    ApplyViewSettings();
                    break;

                case (VideoStatusEnum)0x1000:
                    // connection failed
                    Logger.Log(Logger.LogType.Info, "Connect failure: " + m_source.HostWithPort + "_" + m_source.EncoderLine);
                    // StateChanged fires only on entering ConnectError; repeated failures while
                    // already in that state stay silent.
                    if (m_displayState == DisplayState.ConnectError) break;
                    m_displayState = DisplayState.ConnectError;
                    if (StateChanged != null)
                    {
                        StateChanged(this, new EventArgs());
                    }
                    break;
            }
        }


        /// <summary>
        /// One-shot: the timer is stopped and the in-progress flag cleared first. It reconnects
        /// only if a source is still set and no frame arrived. The ProgID prefix and suffix are
        /// stripped, so "GCA.Foo.DeviceProxy" becomes "Foo".
        /// </summary>
        private void ReconnectTimer_Tick(object sender, EventArgs e)
        {
            m_reconnectTimer.Stop();
            m_reconnectInProgress = false;
            if ((m_source != null) && (m_firstFrameReceived == false))
            {
                m_tile.ConnectVideo(m_source.Url, m_source.Encoder, m_source.EncoderLine, m_source.Flags, m_source.AllowAudio, m_source.VideoSDKConnectProgID.Replace("GCA.", "").Replace(".DeviceProxy", ""), m_source.ViewType, m_source.CenterX, m_source.CenterY, m_source.Pan, m_source.Tilt, m_source.Scale, m_source.Preset);
            }
        }


        /// <summary>
        /// One-shot: calling Cameo_VideoStatus with null parameters runs the established handling
        /// without forwarding the status to the tile and without deferring it again.
        /// </summary>
        private void FirstFrameTimer_Tick(object sender, EventArgs e)
        {
            m_firstFrameTimer.Stop();
            Cameo_VideoStatus(VideoStatusEnum.STATUS_ESTABLISHED, null, null);
        }


        /// <summary>
        /// Runs every 200 ms once a stream is established. m_overlayUpdateInProgress is held from
        /// here to the end so LayoutManager_BeginTileLayoutChange waits for a running tick; if a
        /// layout change is already in progress the tick returns before setting it.
        /// </summary>
        private void OverlayTimer_Tick(object sender, EventArgs e)
        {
            m_overlayTimerTickCount++;

            int lineId;
            int coderId;
            lock (m_mutex)
            {
                if (m_layoutChangeInProgress)
                {
                    return;
                }

                lineId = m_tile.LineId;
                coderId = m_tile.CoderId;
                m_overlayUpdateInProgress = true;
            }

            DateTime now = DateTime.Now;

            if (m_cameo != null)
            {
                IView view = m_cameo.View as IView;
                // A dewarping view enabled with a scale below 0.8 is switched off and saved.
                // SetPTZIF's digital PTZ enables dewarping at scale 0.8010, just above this limit,
                // so that setting survives the check.
                if ((view != null) && (view.Type == ViewEnum.DEWARPING) && (view.Dewarping != null) && (view.Dewarping.Enabled) && (view.Dewarping.Scale < 0.8))
                {
                    // disable 360 deg image zoom, because of image quality issues
                    view.Dewarping.Enabled = false;
                    UpdateZoomSettingsInConfig(view);
                }

                CameoInformation info = m_cameo.CameoInformation;
                if (info != null)
                {
                    DateTime time = info.Time;

                    // normal operation
                    if (m_frozen == false)
                    {
                        // overlay
                        string cameraName = info.CameraName;
                        if (cameraName != null)
                        {
                            // The name event fires when the name changes and on ticks 1, 11, 21 …
                            // even when it does not, refreshing subscribers about every 2 s.
                            if ((m_cameraName != cameraName) || ((m_overlayTimerTickCount % 10) == 1))
                            {
                                m_cameraName = cameraName;
                                if (CameraNameChanged != null)
                                {
                                    CameraNameChanged(lineId, coderId, m_cameraName);
                                }
                            }
                        }
   
                        // clock
                        if (time.Second > 0)
                        {
                            m_timeStampIsValid = true;
                        }

                        if (VideoTimestampChanged != null)
                        {
                            if (m_timeStampIsValid)
                            {
                                VideoTimestampChanged(lineId, coderId, time, info.TimeZoneOffset);
                            }
                            else
                            {
                                VideoTimestampChanged(lineId, coderId, DateTime.MinValue, 0);
                            }
                        }
                    }

                    // freeze detection for live video
                    if ((m_source != null) && (m_source.Recording == false))
                    {
                        if (m_skipOneFrozenCheck)
                        {
                            m_skipOneFrozenCheck = false;
                        }
                        else
                        {
                            bool tempFrozen = m_frozen;

                            // first check or check interval elapsed
                            if (m_lastFrozenCheckTime == DateTime.MinValue)
                            {
                                tempFrozen = true;
                            }
                            else
                            {
                                TimeSpan timeSpan = now - m_lastFrozenCheckTime;
                                if (timeSpan.TotalMilliseconds > FreezeCheckIntervalMs)
                                {
                                    tempFrozen = true;
                                }
                            }

                            if (tempFrozen)
                            {
                                // The very first check only records the timestamp. Example: at 0 s
                                // the time is T; at about 10.2 s it is still T (less than 1 ms
                                // apart) while showing video, so the stream becomes frozen:
                                // overlays are cleared and FrozenStateChanged(true) fires; the
                                // first later tick with a new time unfreezes and restores them.
                                if (m_previousTimestamp != DateTime.MinValue)
                                {
                                    TimeSpan timeStampDifference = time - m_previousTimestamp;
                                    tempFrozen = false;

                                    // timestamp has not changed since the last check
                                    if (m_displayState == DisplayState.Display && (timeStampDifference.TotalMilliseconds < 1))
                                    {
                                        // a valid timestamp means an IP device, which seems frozen
                                        if ((time.Hour != 0) || (time.Minute != 0) || (time.Second != 0))
                                        {
                                            if (time > s_minTimestamp)
                                            {
                                                tempFrozen = true;
                                            }
                                        }
                                    }

                                    if (tempFrozen != m_frozen)
                                    {
                                        if (tempFrozen)
                                        {
                                            // clear snapshot stamp
                                            if (VideoTimestampChanged != null)
                                            {
                                                VideoTimestampChanged(lineId, coderId, DateTime.MinValue, 0);
                                            }

                                            // clear overlay
                                            if (CameraNameChanged != null)
                                            {
                                                CameraNameChanged(lineId, coderId, "");
                                            }

                                            // clear alarm state
                                            if (VideoInputAlarmEvent != null)
                                            {
                                                VideoInputAlarmEvent(lineId, coderId, false);
                                            }
                                        }

                                        if (FrozenStateChanged != null)
                                        {
                                            FrozenStateChanged(lineId, coderId, tempFrozen);
                                        }

                                        if (tempFrozen == false)
                                        {
                                            // restore alarm state
                                            if (VideoInputAlarmEvent != null)
                                            {
                                                VideoInputAlarmEvent(lineId, coderId, m_videoInputAlarm);
                                            }

                                            // restore overlay
                                            if (CameraNameChanged != null)
                                            {
                                                CameraNameChanged(lineId, coderId, m_cameraName);
                                            }

                                            // restore snapshot stamp
                                            if (VideoTimestampChanged != null)
                                            {
                                                if (m_timeStampIsValid)
                                                {
                                                    VideoTimestampChanged(lineId, coderId, time, info.TimeZoneOffset);
                                                }
                                                else
                                                {
                                                    VideoTimestampChanged(lineId, coderId, DateTime.MinValue, 0);
                                                }
                                            }
                                        }

                                        m_frozen = tempFrozen;
                                    }
                                }

                                // The reference timestamp and check time move forward on every
                                // check, whether or not the frozen state changed.
                                m_previousTimestamp = time;
                                m_lastFrozenCheckTime = now;
                            }
                        }
                    }

                    // authenticity handling
                    if (m_authenticationStatus != info.AuthenticationStatus)
                    {
                        m_authenticationStatus = info.AuthenticationStatus;

                        if ((SecurityExceptions.IsSet(SecurityExceptionEnum.AllowUnauthenticatedCoder) == false) && (OverlayEnabled == false))
                        {
                            try
                            {
                                OverlayModeEnum overlayMode = (m_cameo.OverlayMode & OverlayModeEnum.SHOW_OVERLAY_TEXT);
                                if (m_authenticationStatus == AuthenticityEnum.MESSAGE)
                                {
                                    if (overlayMode == OverlayModeEnum.SHOW_OVERLAY_TEXT)
                                    {
                                        m_cameo.OverlayMode = (m_cameo.OverlayMode & ~OverlayModeEnum.SHOW_OVERLAY_TEXT);
                                    }
                                }
                                else
                                {
                                    if (overlayMode != OverlayModeEnum.SHOW_OVERLAY_TEXT)
                                    {
                                        m_cameo.OverlayMode = (m_cameo.OverlayMode | OverlayModeEnum.SHOW_OVERLAY_TEXT);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                ErrorHandler.CheckException(ex, "Error setting cameo.OverlayMode");
                            }
                        }
                    }

                    // temperature handling
                    if (LayoutManager.TemperatureInfo != null)
                    {
                        if (LayoutManager.TemperatureInfo.TooHot || m_tooHot)
                        {
                            if (LayoutManager.TemperatureInfo.TooHot && (m_tooHot == false))
                            {
                                m_cameo.OverlayMode = (m_cameo.OverlayMode | OverlayModeEnum.ENABLE_OVERLAY_MESSAGING);
                                m_cameo.TextOverlay.Text = "Thermal overload!";
                                m_tooHot = true;
                            }
                            else if ((LayoutManager.TemperatureInfo.TooHot == false) && m_tooHot)
                            {
                                m_cameo.OverlayMode = (m_cameo.OverlayMode & ~OverlayModeEnum.ENABLE_OVERLAY_MESSAGING);
                                m_cameo.TextOverlay.Text = "";
                                m_tooHot = false;
                            }
                        }
                    }

                    // license handling, the overheating message has priority
                    if (m_tooHot == false)
                    {
                        if ((LicenseManager.GetInstance().HasLicense(m_tile.LineId)) == false)
                        {
                            // no license
                            if ((m_cameo.TextOverlay.Text == null) || (m_cameo.TextOverlay.Text == "") || ((m_cameo.OverlayMode & OverlayModeEnum.ENABLE_OVERLAY_MESSAGING) != OverlayModeEnum.ENABLE_OVERLAY_MESSAGING))
                            {
                                m_cameo.OverlayMode = (m_cameo.OverlayMode | OverlayModeEnum.ENABLE_OVERLAY_MESSAGING);
                                m_cameo.TextOverlay.Text = "License is missing!";
                            }
                        }
                        else if (LicenseManager.NeedsAuthorization && (LicenseManager.IsAuthorized == false))
                        {
                            // Every 5 s the text moves on: empty gets "Unauthorized Version!";
                            // then failed authenticity (with unauthenticated coders not allowed)
                            // gets the authenticity text, else the message is cleared and the
                            // MaxValue stamp stops further changes.
                            if ((now - m_notAuthorizedOverlayChangedTimeStamp) > TimeSpan.FromSeconds(5))
                            {
                                // unauthorized version
                                if ((m_cameo.TextOverlay.Text == null) || (m_cameo.TextOverlay.Text == ""))
                                {
                                    m_cameo.OverlayMode = (m_cameo.OverlayMode | OverlayModeEnum.ENABLE_OVERLAY_MESSAGING);
                                    m_cameo.TextOverlay.Text = "Unauthorized Version!";

                                    m_notAuthorizedOverlayChangedTimeStamp = now;
                                }
                                else if ((m_authenticationStatus == AuthenticityEnum.AUTHENTICITY_NOT_OK) && (SecurityExceptions.IsSet(SecurityExceptionEnum.AllowUnauthenticatedCoder) == false))
                                {
                                    // wrong cameo dll/activeX
                                    m_cameo.OverlayMode = (m_cameo.OverlayMode | OverlayModeEnum.ENABLE_OVERLAY_MESSAGING);
                                    m_cameo.TextOverlay.Text = "Authenticity not verified!";

                                    m_notAuthorizedOverlayChangedTimeStamp = now;
                                }
                                else
                                {
                                    m_cameo.OverlayMode = (m_cameo.OverlayMode & ~OverlayModeEnum.ENABLE_OVERLAY_MESSAGING);
                                    m_cameo.TextOverlay.Text = "";

                                    m_notAuthorizedOverlayChangedTimeStamp = DateTime.MaxValue;
                                }
                            }
                        }
                        else if ((m_authenticationStatus == AuthenticityEnum.AUTHENTICITY_NOT_OK) && (SecurityExceptions.IsSet(SecurityExceptionEnum.AllowUnauthenticatedCoder) == false))
                        {
                            // wrong cameo dll/activeX
                            if (((m_cameo.OverlayMode & OverlayModeEnum.ENABLE_OVERLAY_MESSAGING) == 0))
                            {
                                m_cameo.OverlayMode = (m_cameo.OverlayMode | OverlayModeEnum.ENABLE_OVERLAY_MESSAGING);
                                m_cameo.TextOverlay.Text = "Authenticity not verified!";
                            }
                        }
                        else if ((m_cameo.OverlayMode & OverlayModeEnum.ENABLE_OVERLAY_MESSAGING) != 0)
                        {
                            // valid dll was used, no license issues
                            m_cameo.OverlayMode = (m_cameo.OverlayMode & ~OverlayModeEnum.ENABLE_OVERLAY_MESSAGING);
                            m_cameo.TextOverlay.Text = "";
                        }
                    }
                }
                else if ((m_overlayTimerTickCount % 10) == 1) // every 2 secs no update
                {
                    if (VideoTimestampChanged != null)
                    {
                        VideoTimestampChanged(lineId, coderId, DateTime.MinValue, 0);
                    }
                    if (CameraNameChanged != null)
                    {
                        CameraNameChanged(lineId, coderId, "");
                    }
                    if (VideoInputAlarmEvent != null)
                    {
                        VideoInputAlarmEvent(lineId, coderId, false);
                    }
                    if (FrozenStateChanged != null)
                    {
                        FrozenStateChanged(lineId, coderId, false);
                    }
                }
            }

            // Cleared on every path that got past the layout-change test, including when m_cameo
            // is null, so a waiting layout change can proceed.
            lock (m_mutex)
            {
                m_overlayUpdateInProgress = false;
            }

        }


        /// <summary>
        /// Maps the source's ViewType onto the Cameo view. 1 sets centre and scale on a zoom view
        /// and disables dewarping on a dewarping view; 2 enables dewarping with pan, tilt and
        /// scale; anything else disables dewarping. The resulting view is then saved to the
        /// configuration.
        /// </summary>
        private void ApplyViewSettings()
        {
            if (m_source == null)
            {
                return;
            }

            if (m_cameo != null)
            {
                IView view = m_cameo.View as IView;
                if (view != null)
                {
                    if (m_source.ViewType == 1)
                    {
                        if (view.Type == ViewEnum.ZOOM)
                        {
                            if (view.Zoom != null)
                            {
                                try
                                {
                                    view.Zoom.Set(m_source.CenterX, m_source.CenterY, m_source.Scale);
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log(Logger.LogType.WarningMinor, "Failed to apply zoom view settings: " + ex.Message);
                                }
                            }
                        }
                        else if (view.Type == ViewEnum.DEWARPING)
                        {
                            if (view.Dewarping != null)
                            {
                                view.Dewarping.Enabled = false;
                            }

                        }
                    }
                    else if (m_source.ViewType == 2)
                    {
                        if (view.Type == ViewEnum.DEWARPING)
                        {
                            if (view.Dewarping != null)
                            {
                                try
                                {
                                    view.Dewarping.Enabled = true;
                                    view.Dewarping.Set(m_source.Pan, m_source.Tilt, m_source.Scale);
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log(Logger.LogType.WarningMinor, "Failed to apply dewarping view settings: " + ex.Message);
                                }
                            }
                        }
                    }
                    else
                    {
                        if (view.Type == ViewEnum.DEWARPING)
                        {
                            if (view.Dewarping != null)
                            {
                                view.Dewarping.Enabled = false;
                            }
                        }
                    }

                    UpdateZoomSettingsInConfig(view);
                }
            }
        }


        /// <summary>
        /// Saves the current view under keys such as "line3/coder2/digitalZoom" and
        /// ".../dewarpingZoom". Only the key matching the view type gets values; the other is
        /// emptied. Example: centre 0.5, 0.25 and scale 2 give "0.500000 0.250000 2.000000",
        /// formatted with the current culture.
        /// </summary>
        private void UpdateZoomSettingsInConfig(IView view)
        {
            int lineId;
            int coderId;
            lock (m_mutex)
            {
                lineId = m_tile.LineId;
                coderId = m_tile.CoderId;
            }

            if (view.Type == ViewEnum.ZOOM)
            {
                Britetec.VidosLite.Config.SetString(string.Format("line{0}/coder{1}/dewarpingZoom", lineId, coderId), "", false);

                string result = "";
                if (view.Zoom != null)
                {
                    result = string.Format("{0:F6} {1:F6} {2:F6}", view.Zoom.CenterX, view.Zoom.CenterY, view.Zoom.Scale);
                }
                Britetec.VidosLite.Config.SetString(string.Format("line{0}/coder{1}/digitalZoom", lineId, coderId), result, false);
            }
            else if (view.Type == ViewEnum.DEWARPING)
            {
                Britetec.VidosLite.Config.SetString(string.Format("line{0}/coder{1}/digitalZoom", lineId, coderId), "", false);

                string result = "";
                // A disabled dewarping view is stored as an empty string, the same as having no
                // dewarping settings.
                if ((view.Dewarping != null) && (view.Dewarping.Enabled))
                {
                    result = string.Format("{0:F6} {1:F6} {2:F6}", view.Dewarping.Pan, view.Dewarping.Tilt, view.Dewarping.Scale);
                }
                Britetec.VidosLite.Config.SetString(string.Format("line{0}/coder{1}/dewarpingZoom", lineId, coderId), result, false);
            }
            else
            {
                Britetec.VidosLite.Config.SetString(string.Format("line{0}/coder{1}/dewarpingZoom", lineId, coderId), "", false);
                Britetec.VidosLite.Config.SetString(string.Format("line{0}/coder{1}/digitalZoom", lineId, coderId), "", false);
            }
        }


        /// <summary>
        /// Speeds are scaled by 100 and truncated toward zero before being sent, so pan 0.5 becomes
        /// 50 and -0.257 becomes -25. The speed event fires first, even when the video is frozen or
        /// there is no view. The result is false only when the Cameo, view or controller is missing
        /// or the outer block throws; capability failures still return true.
        /// </summary>
        public bool SetPTZIF(double pan, double tilt, double zoom, double iris, double focus)
        {
            if (m_cameo == null)
            {
                return false;
            }

            if (PTZIFSpeedsChanged != null)
            {
                int lineId;
                int coderId;
                lock (m_mutex)
                {
                    lineId = m_tile.LineId;
                    coderId = m_tile.CoderId;
                }

                PTZIFSpeedsChanged(lineId, coderId, pan, tilt, zoom, iris, focus);
            }

            if (m_videoFreeze == false)
            {
                try
                {
                    IView view = m_cameo.View as IView;
                    if (view == null)
                    {
                        return false;
                    }

                    // handle digital ptz
                    if ((view.Type == ViewEnum.DEWARPING) && (view.Dewarping != null) && (view.Dewarping.Enabled == false))
                    {
                        if (zoom > 0)
                        {
                            // digital ptz
                            view.Dewarping.Enabled = true;
                            view.Dewarping.Set(0, 0, 0.8010);
                            UpdateZoomSettingsInConfig(view);
                        }
                    }

                    ICameraController3 cameraController = view.CameraController;
                    if (cameraController == null)
                    {
                        return false;
                    }

                    // A failing PTZ, iris or focus command clears its supported flag, so later
                    // calls skip that capability for this display instead of failing again.
                    if (m_ptzSupported)
                    {
                        try
                        {
                            // Domes get smoothness 0 before the first command; m_appliedSmoothness
                            // then stays 0, so later commands skip this call.
                            if (m_isDome && (m_appliedSmoothness != 0))
                            {
                                ApplySmoothness(0);
                            }

                            cameraController.PTZ((int)(pan * 100), (int)(tilt * 100), (int)(zoom * 100), PTZModeEnum.CONTINUOUS);
                            UpdateZoomSettingsInConfig(view);
                        }
                        catch
                        {
                            Logger.Log(Logger.LogType.WarningMinor, "PTZ is not supported");
                            m_ptzSupported = false;
                        }
                    }
                    if (m_irisSupported)
                    {
                        try
                        {
                            if (m_isDome && (m_appliedSmoothness != 0))
                            {
                                ApplySmoothness(0);
                            }

                            cameraController.Iris((int)(iris * 100));
                        }
                        catch
                        {
                            Logger.Log(Logger.LogType.WarningMinor, "Iris is not supported");
                            m_irisSupported = false;
                        }
                    }
                    if (m_focusSupported)
                    {
                        try
                        {
                            if (m_isDome && (m_appliedSmoothness != 0))
                            {
                                ApplySmoothness(0);
                            }

                            cameraController.Focus((int)(focus * 100));
                        }
                        catch
                        {
                            Logger.Log(Logger.LogType.WarningMinor, "Focus is not supported");
                            m_focusSupported = false;
                        }
                    }
                }
                catch
                {
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Same pattern as SetPTZIF: a missing Cameo, view or controller returns false, while a
        /// failing GotoPreset only clears m_presetSupported and still returns true.
        /// </summary>
        public bool SetPreset(int preset)
        {
            if (m_cameo == null)
            {
                return false;
            }

            try
            {
                IView view = m_cameo.View as IView;
                if (view == null)
                {
                    return false;
                }

                ICameraController3 cameraController = view.CameraController;
                if (cameraController == null)
                {
                    return false;
                }

                if (m_presetSupported)
                {
                    try
                    {
                        cameraController.GotoPreset(preset);
                    }
                    catch
                    {
                        Logger.Log(Logger.LogType.WarningMinor, "Preset is not supported");
                        m_presetSupported = false;
                    }
                }
            }
            catch
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Recorded sources are paused by setting speed 0 and resumed at the remembered speed; live
        /// sources use the Cameo freeze-frame call. m_videoFreeze changes only when this succeeds.
        /// </summary>
        public bool Freeze(bool video, bool vca)
        {
            if (m_cameo == null)
            {
                return false;
            }

            if (m_source == null)
            {
                return false;
            }

            try
            {
                if (m_source.Recording)
                {
                    if (video)
                    {
                        // SetPlaybackSpeed overwrites m_playbackSpeed with 0 (and announces 0), so
                        // the previous speed is put back for the later unfreeze.
                        int playbackSpeed = m_playbackSpeed;
                        SetPlaybackSpeed(0, 0);
                        m_playbackSpeed = playbackSpeed;
                    }
                    else
                    {
                        SetPlaybackSpeed(0, m_playbackSpeed);
                    }
                }
                else
                {
                    m_cameo.FreezeFrame(video, vca);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogType.WarningMinor, "Freeze problem: " + ex.Message);
                return false;
            }

            m_videoFreeze = video;
            return true;
        }


        /// <summary>
        /// Only announces the mode through RecordingModeChanged; it returns true whenever a Cameo
        /// and a source exist, even with no subscriber.
        /// </summary>
        public bool SetRecordingMode(int recordingMode)
        {
            if (m_cameo == null)
            {
                return false;
            }

            if (m_source == null)
            {
                return false;
            }

            if (RecordingModeChanged != null)
            {
                int lineId;
                int coderId;
                lock (m_mutex)
                {
                    lineId = m_tile.LineId;
                    coderId = m_tile.CoderId;
                }

                Logger.Log(Logger.LogType.Debug, "Playback: Firing recording mode changed event ({0}, {1}, {2})", lineId, coderId, recordingMode);
                RecordingModeChanged(lineId, coderId, recordingMode);
            }

            return true;
        }


        /// <summary>
        /// The speed is stored before any check, so even a call that returns false changes the
        /// speed that Freeze and DoSkip later use. The event fires before the controller and stream
        /// checks; steps, when non-zero, are applied to the video stream after Play.
        /// </summary>
        public bool SetPlaybackSpeed(int steps, int playbackSpeed)
        {
            if (m_playbackSpeed != playbackSpeed)
            {
                Logger.Log(Logger.LogType.Debug, "Playback: Setting new playback speed {0}", playbackSpeed);
            }
            m_playbackSpeed = playbackSpeed;

            if (m_cameo == null)
            {
                return false;
            }

            if (m_source == null)
            {
                return false;
            }

            if (PlaybackSpeedChanged != null)
            {
                int lineId;
                int coderId;
                lock (m_mutex)
                {
                    lineId = m_tile.LineId;
                    coderId = m_tile.CoderId;
                }

                Logger.Log(Logger.LogType.Debug, "Playback: Firing playback speed changed event in set playback speed ({0}, {1}, {2})", lineId, coderId, m_playbackSpeed);
                PlaybackSpeedChanged(lineId, coderId, m_playbackSpeed);
            }

            if (m_playbackController == null)
            {
                return false;
            }

            if (m_source.VideoDataStream == null)
            {
                return false;
            }

            try
            {
                m_playbackController.Play(m_playbackSpeed);
                if (steps != 0)
                {
                    Logger.Log(Logger.LogType.Debug, "Playback: Doing {0} steps", steps);
                    m_playbackController.Step(m_source.VideoDataStream, steps);
                }
            }
            catch
            {
                return false;
            }

            return true;
        }


        private long GetMillisecondsSince2000(DateTime time)
        {
            // Truncated to whole milliseconds; this is the unit of the interval map keys and the
            // position DoSkip starts from.
            return (long)((time - m_2000).TotalMilliseconds);
        }


        /// <summary>
        /// Moves skip intervals from the current playback position. Any part that runs past the
        /// first or last cached interval is returned in remainingSkip, negative below the first and
        /// positive above the last; 0 means it was fully applied. False means no intervals are
        /// cached.
        /// </summary>
        private bool DoSkip(int skip, out int remainingSkip)
        {
            remainingSkip = 0;
            if (m_intervalStartTimesUtc.Count > 0)
            {
                // skip to the start time of an event in a certain direction
                long timestampMs = GetMillisecondsSince2000(m_playbackTimeUtc);
                Bosch.VideoSDK.MediaDatabase.Time64 skipTime = new Time64Class();
                if (m_playbackSpeed >= 0)
                {
                    // in forward direction skip to the starts of intervals
                    List<long> keyEvents = new List<long>(m_intervalStartTimesUtc.Keys);

                    // find index of the first event, which start after the timestamp
                    int i = 0;
                    // i ends as the last start at or before the position. Example: keys 10000,
                    // 20000, 30000 and position 25000 give i = 1; skip 1 seeks to the start at key
                    // 30000, skip 3 clips to index 2 with remainingSkip 2, skip -3 clips to index
                    // 0 with remainingSkip -2.
                    for (int j = 0; j < keyEvents.Count; ++j)
                    {
                        if (keyEvents[j] > timestampMs)
                        {
                            break;
                        }

                        i = j;
                    }

                    // apply skip
                    int index = i + skip;
                    if (index < 0)
                    {
                        remainingSkip = index;
                        index = 0;
                       Logger.Log(Logger.LogType.Debug, "Playback: Clipping skip count {0} (remaining skip {1}), target index is {2} (current index: {3})", skip, remainingSkip, index, i);
                    }
                    else if (index >= keyEvents.Count)
                    {
                        int lastIndex = keyEvents.Count - 1;
                        remainingSkip = index - lastIndex;
                        index = lastIndex;
                        Logger.Log(Logger.LogType.Debug, "Playback: Clipping skip count {0} (remaining skip {1}), target index is {2} (current index: {3})", skip, remainingSkip, index, i);
                    }

                    // seek
                    skipTime.UTC = m_intervalStartTimesUtc[keyEvents[index]];
                    Logger.Log(Logger.LogType.Debug, "Playback: Skip in {0}, seeking to start time {1} (UTC) of interval with index {2} (current index: {3})", m_playbackSpeed == 0 ? "pause mode" : "forward direction", Logger.GetTimeStamp(skipTime.UTC), index, i);
                }
                else
                {
                    // in reverse direction skip to the ends of intervals
                    List<long> keyEvents = new List<long>(m_intervalEndTimesUtc.Keys);

                    // find index of the first event, which end before the timestamp
                    int i = 0;
                    // Scanning from the end, i ends as the earliest end key after the position.
                    // Example: end keys 10000, 20000, 30000 and position 25000 give i = 2, and
                    // skip -1 seeks to the end stored under 20000.
                    for (int j = keyEvents.Count - 1; j >= 0; --j)
                    {
                        if (keyEvents[j] <= timestampMs)
                        {
                            break;
                        }

                        i = j;
                    }

                    // apply skip
                    int index = i + skip;
                    if (index < 0)
                    {
                        remainingSkip = index;
                        index = 0;
                        Logger.Log(Logger.LogType.Debug, "Playback: Clipping skip count {0} (remaining skip {1}), target index is {2} (current index: {3})", skip, remainingSkip, index, i);
                    }
                    else if (index >= keyEvents.Count)
                    {
                        int lastIndex = keyEvents.Count - 1;
                        remainingSkip = index - lastIndex;
                        index = lastIndex;
                        Logger.Log(Logger.LogType.Debug, "Playback: Clipping skip count {0} (remaining skip {1}), target index is {2} (current index: {3})", skip, remainingSkip, index, i);
                    }

                    // seek
                    skipTime.UTC = m_intervalEndTimesUtc[keyEvents[index]];
                    Logger.Log(Logger.LogType.Debug, "Playback: Skip in reverse direction, seeking to end time {0} (UTC) of interval with index {1} (current index: {2})", Logger.GetTimeStamp(skipTime.UTC), index, i);
                }
                m_playbackController.Seek(skipTime);

                // assume that the event came a bit late
                m_systemTimeThresholdForAcceptingPlaybackTimes = DateTime.Now + TimeSpan.FromSeconds(2);
                // The position is set to the target right away, so a second skip before playback
                // reports a time starts from the new place.
                m_playbackTimeUtc = skipTime.UTC;

                return true;
            }
            else
            {
                Logger.Log(Logger.LogType.Debug, "Playback: Skip not possible, no intervals in cache");
            }

            return false;
        }


        /// <summary>
        /// Write-only. Stored for DecodeAudio; already playing audio keeps its volume until
        /// DecodeAudio is set again.
        /// </summary>
        public static bool GlobalMuteState
        {
            set
            {
                s_globalMuteState = value;
            }
        }


        /// <summary>
        /// Turns audio on at volume 100 or off at 0; under the global mute 0 is written either way,
        /// while the wanted volume is still remembered in m_audioVolume.
        /// </summary>
        public bool DecodeAudio
        {
            set
            {
                if (value)
	            {
                    m_audioVolume = 100;
	            }
                else
	            {
                    m_audioVolume = 0;
	            }

                if (m_source != null)
                {
                    try
                    {
                        if (m_source.AudioDataStream != null)
                        {
                            m_source.AudioDataStream.Volume = (s_globalMuteState == false) ? m_audioVolume : 0;
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorHandler.CheckException(ex, "Error setting audio volume");
                    }
                }
            }
        }


        public DisplayState State
        {
            get
            {
                return m_displayState;
            }
        }


        /// <summary>
        /// Sets Idle without raising StateChanged, so the next change to Display or ConnectError is
        /// not skipped as a repeat.
        /// </summary>
        public void ResetState()
        {
            m_displayState = DisplayState.Idle;
        }


        public event EventHandler StateChanged;
        /// <summary>
        /// Switching sources stops all three timers, and on null also clears the overlay state.
        /// DisconnectVideo runs before the new value is stored. A new proxy is requested before the
        /// old one is returned; if GetProxy gives none but succeeds, the proxy comes later through
        /// DeviceProxies_ConnectResult.
        /// </summary>
        public SourceInfo Source
        {
            get
            {
                return m_source;
            }
            set
            {
                if (m_reconnectTimer != null)
                {
                    m_reconnectTimer.Stop();
                }
                m_reconnectInProgress = false;

                if (m_overlayTimer != null)
                {
                    m_overlayTimer.Stop();
                }

                if (m_firstFrameTimer != null)
                {
                    m_firstFrameTimer.Stop();
                }

                if (value == null)
                {
                    m_cameraName = "";
                    m_videoInputAlarm = false;
                    // Resetting the stored authenticity status makes the next overlay tick compare
                    // the reported status against this reset value.
                    m_authenticationStatus = (AuthenticityEnum)(-1);
                    int lineId;
                    int coderId;
                    lock (m_mutex)
                    {
                        lineId = m_tile.LineId;
                        coderId = m_tile.CoderId;
                    }

                    if (VideoTimestampChanged != null)
                    {
                        VideoTimestampChanged(lineId, coderId, DateTime.MinValue, 0);
                    }

                    if (CameraNameChanged != null)
                    {
                        CameraNameChanged(lineId, coderId, "");
                    }

                    if (VideoInputAlarmEvent != null)
                    {
                        VideoInputAlarmEvent(lineId, coderId, false);
                    }

                    if (FrozenStateChanged != null)
                    {
                        FrozenStateChanged(lineId, coderId, false);
                    }
                }

                DisconnectVideo();
                m_source = value;

                bool fireEvent = false;
                if (m_source == null)
                {
                    fireEvent = true;
                    m_displayState = DisplayState.Idle;

                    // reclaim proxy
                    if (m_deviceProxy != null)
                    {
                        DeviceProxies.ReturnProxy(ref m_deviceProxy);
                    }
                }
                else
                {
                    // check if the host was already connected
                    DeviceProxy foundDeviceProxy;
                    // A false return means the connection cannot even be started, so the display
                    // goes to ConnectError and StateChanged fires after the proxy handling.
                    if (DeviceProxies.GetProxy(m_source.Url, m_source.VideoSDKConnectProgID, out foundDeviceProxy, out m_transactionId) == false)
                    {
                        m_displayState = DisplayState.ConnectError;
                        fireEvent = true;
                    }

                    // reclaim proxy
                    if (m_deviceProxy != null)
                    {
                        DeviceProxies.ReturnProxy(ref m_deviceProxy);
                    }

                    // connect display
                    if (foundDeviceProxy != null)
                    {
                        // A proxy that ConnectVideo rejects is returned to the collection at once
                        // instead of being kept.
                        if (ConnectVideo(foundDeviceProxy))
                        {
                            m_deviceProxy = foundDeviceProxy;
                        }
                        else
                        {
                            DeviceProxies.ReturnProxy(ref foundDeviceProxy);
                        }
                    }
                }

                if (fireEvent)
                {
                    if (StateChanged != null)
                    {
                        StateChanged(this, new EventArgs());
                    }
                }
            }
        }


        /// <summary>
        /// The static ConnectResult event reaches every display, so only a matching transaction id
        /// with a source still set counts. On success the display keeps the proxy and adds one to
        /// the reference count passed in. A null proxy, or one for another URL, sets ConnectError;
        /// a failed ConnectVideo changes nothing.
        /// </summary>
        private void DeviceProxies_ConnectResult(DeviceProxy proxy, long transactionId, ref uint refCount)
        {
            if ((m_transactionId == transactionId) && (m_source != null))
            {
                if (proxy != null)
                {
                    if (m_source.Url == proxy.Info.URL)
                    {
                        if (ConnectVideo(proxy))
                        {
                            m_deviceProxy = proxy;
                            ++refCount;
                        }
                    }
                    else
                    {
                        // sanity
                        m_displayState = DisplayState.ConnectError;
                        if (StateChanged != null)
                        {
                            StateChanged(this, new EventArgs());
                        }
                    }
                }
                else
                {
                    m_displayState = DisplayState.ConnectError;
                    if (StateChanged != null)
                    {
                        StateChanged(this, new EventArgs());
                    }
                }
            }
        }


        /// <summary>
        /// Only the display using the lost proxy reacts. The ConnectError it announces arms a
        /// reconnect only if no first frame has arrived yet, because VideoSDKDisplay_StateChanged
        /// ignores later changes.
        /// </summary>
        private void DeviceProxies_ConnectionLost(DeviceProxy proxy)
        {
            if (m_deviceProxy == proxy)
            {
                m_displayState = DisplayState.ConnectError;
                if (StateChanged != null)
                {
                    StateChanged(this, new EventArgs());
                }
            }
        }


        /// <summary>
        /// Positions are taken only after the post-skip threshold. The first event also makes
        /// PlaybackControllerEvents_PlaybackTime ignore its own events from then on; the debug line
        /// is logged only on that change.
        /// </summary>
        private void MediaSessionEvents_PlaybackTime(Time64 currentPlaybackTime)
        {
            DateTime now = DateTime.Now;
            if (now > m_systemTimeThresholdForAcceptingPlaybackTimes)
            {
                if (currentPlaybackTime != null)
                {
                    m_playbackTimeUtc = currentPlaybackTime.UTC;
                }
            }

            if (m_ignorePlaybackTimeFromPlaybackController == false)
            {
                Logger.Log(Logger.LogType.Debug, "Playback: Ignoring playback time events from playback controller since media session playback time events are available");
            }
            m_ignorePlaybackTimeFromPlaybackController = true;
        }


        /// <summary>
        /// Fallback source of the playback position, used until the media session reports its first
        /// playback time.
        /// </summary>
        private void PlaybackControllerEvents_PlaybackTime(Time64 currentPlaybackTime)
        {
            if (m_ignorePlaybackTimeFromPlaybackController)
            {
                return;
            }

            DateTime now = DateTime.Now;
            if (now > m_systemTimeThresholdForAcceptingPlaybackTimes)
            {
                if (currentPlaybackTime != null)
                {
                    m_playbackTimeUtc = currentPlaybackTime.UTC;
                }
            }
        }


        /// <summary>
        /// The requested value is stored first, even when it cannot be applied. Only live video
        /// streams are changed; each missing interface along the chain ends the call quietly.
        /// Values interpolate linearly around 50 (outliers 3, debounce 20 ms, window 1000 ms), with
        /// integer division truncating.
        /// </summary>
        private void ApplySmoothness(int smoothness)
        {
            m_appliedSmoothness = smoothness;

            try
            {
                if (this.Source == null)
                {
                    return;
                }

                if (this.Source.Recording)
                {
                    return;
                }

                if (this.Source.VideoDataStream == null)
                {
                    return;
                }

                ILiveDataStream liveDataStream = this.Source.VideoDataStream as ILiveDataStream;
                if (liveDataStream == null)
                {
                    return;
                }

                IMediaItemTimingReceiver mediaItemTimingReceiver = liveDataStream.TimingReceiver;
                if (mediaItemTimingReceiver == null)
                {
                    return;
                }

                IBasicLatencyStatisticsEstimator basicLatencyStatisticsEstimator = mediaItemTimingReceiver as IBasicLatencyStatisticsEstimator;
                if (basicLatencyStatisticsEstimator == null)
                {
                    return;
                }

                IBasicLatencyStatisticsConfig basicLatencyStatisticsConfig = basicLatencyStatisticsEstimator.Config;
                if (basicLatencyStatisticsConfig == null)
                {
                    return;
                }

                ILatencyStatisticsReceiver latencyStatisticsReceiver = basicLatencyStatisticsEstimator.LatencyStatisticsReceiver;
                if (latencyStatisticsReceiver == null)
                {
                    return;
                }

                IBasicLatencyController basicLatencyController = latencyStatisticsReceiver as IBasicLatencyController;
                if (basicLatencyController == null)
                {
                    return;
                }

                IBasicLatencyConfig basicLatencyConfig = basicLatencyController.Config;
                if (basicLatencyConfig == null)
                {
                    return;
                }

                int outlierThreshold = 3;
                int debounceThresholdInMs = 20;
                int correctionWindowInMs = 1000;

                // Example: 0 gives 50, 0 ms and 500 ms; 25 gives 27 (50 - 23, truncated), 10 ms
                // and 750 ms; 75 gives 2, 60 ms and 1000 ms; 100 gives 0, 100 ms and 1000 ms.
                if (smoothness < 50)
                {
                    outlierThreshold = 50 + (-47 * smoothness) / 50;
                    debounceThresholdInMs = (20 * smoothness) / 50;
                    correctionWindowInMs = 500 + (500 * smoothness) / 50;
                }
                else if (smoothness > 50)
                {
                    outlierThreshold = 3 + (-3 * (smoothness - 50)) / 50;
                    debounceThresholdInMs = 20 + (80 * (smoothness - 50)) / 50;
                    correctionWindowInMs = 1000 + (0 * (smoothness - 50)) / 50;
                }

                basicLatencyStatisticsConfig.OutlierThreshold = outlierThreshold;
                basicLatencyConfig.DebounceThresholdInMs = debounceThresholdInMs;
                basicLatencyConfig.CorrectionWindowInMs = correctionWindowInMs;
            }
            catch (Exception ex)
            {
                ErrorHandler.CheckException(ex, "Failed to apply video smoothness");
            }
        }


        /// <summary>
        /// Adds one search result to the interval maps. The start is rounded down to a 10 s bucket
        /// and the end rounded up to the next one; each bucket keeps the earliest start and the
        /// latest end seen. Example: a start at 123456 ms goes under 120000, an end at 123456 ms
        /// goes under 130000.
        /// </summary>
        private void SearchSession_ResultAvailable(SearchTypeEnum type, SearchResult result, SearchSession searchSession)
        {
            Logger.Log(Logger.LogType.Debug, "Playback: Event search result {0} - {1} (UTC) [{2}]",
                Logger.GetTimeStamp(result.StartTime.UTC),
                Logger.GetTimeStamp(result.EndTime.UTC),
                result.EventType.ToString().Replace("ete", ""));

            long timeMapStart = (GetMillisecondsSince2000(result.StartTime.UTC) / 10000) * 10000;
            DateTime userStartTimeUtc;
            if (m_intervalStartTimesUtc.TryGetValue(timeMapStart, out userStartTimeUtc))
            {
                if (userStartTimeUtc > result.StartTime.UTC)
                {
                    m_intervalStartTimesUtc[timeMapStart] = result.StartTime.UTC;
                }
            }
            else
            {
                m_intervalStartTimesUtc[timeMapStart] = result.StartTime.UTC;
            }

            // The +1 moves even an end exactly on a boundary to the next bucket: an end at 120000
            // ms goes under 130000.
            long timeMapEnd = (GetMillisecondsSince2000(result.EndTime.UTC) / 10000 + 1) * 10000;
            DateTime userEndTimeUtc;
            if (m_intervalEndTimesUtc.TryGetValue(timeMapEnd, out userEndTimeUtc))
            {
                if (userEndTimeUtc < result.EndTime.UTC)
                {
                    m_intervalEndTimesUtc[timeMapEnd] = result.EndTime.UTC;
                }
            }
            else
            {
                m_intervalEndTimesUtc[timeMapEnd] = result.EndTime.UTC;
            }
        }


        /// <summary>
        /// Writes the Cameo overlay mode from the global flag and the VCA display mode from both
        /// the global and the source flag, each only when it differs. Separate try blocks mean a
        /// failure in one does not stop the other.
        /// </summary>
        private void SetWatermarking()
        {
            if (m_source == null)
            {
                return;
            }

            try
            {
                OverlayModeEnum overlayMode;
                if (OverlayEnabled)
                {
                    overlayMode = (OverlayModeEnum)63;
                }
                else
                {
                    overlayMode = OverlayModeEnum.NO_OVERLAY;
                }

                if ((m_cameo != null) && (m_cameo.OverlayMode != overlayMode))
                {
                    m_cameo.OverlayMode = overlayMode;
                }
            }
            catch (Exception ex)
            {
                ErrorHandler.CheckException(ex, "Error setting cameo.OverlayMode on/off");
            }

            try
            {
                // VCA overlay
                VcaDisplayModes vcaDisplayMode;
                if (OverlayEnabled && m_source.OverlayEnabled)
                {
                    vcaDisplayMode = (VcaDisplayModes)255;
                }
                else
                {
                    vcaDisplayMode = VcaDisplayModes.VCA_DM_NONE;
                }

                VcaConfig vcaConfig = m_cameo.VcaConfig as VcaConfig;
                if (vcaConfig.DisplayMode != vcaDisplayMode)
                {
                    vcaConfig.DisplayMode = vcaDisplayMode;
                }
            }
            catch (Exception ex)
            {
                ErrorHandler.CheckException(ex, "Error setting vcaConfig.DisplayMode on/off");
            }
        }


        /// <summary>
        /// The event fires only when the combined alarm state changes, and not while the stream is
        /// frozen; the stored state is still updated, so unfreezing and layout restores send the
        /// current value.
        /// </summary>
        private void VideoInput_SignalStateChanged(VideoInput eventSource, bool signalState, bool motion, bool alarm)
        {
            bool currentAlarmState = (signalState == false) || (motion == true) || (alarm == true);
            if (currentAlarmState != m_videoInputAlarm)
            {
                if (m_frozen == false)
                {
                    if (VideoInputAlarmEvent != null)
                    {
                        int lineId;
                        int coderId;
                        lock (m_mutex)
                        {
                            lineId = m_tile.LineId;
                            coderId = m_tile.CoderId;
                        }

                        VideoInputAlarmEvent(lineId, coderId, currentAlarmState);
                    }
                }

                m_videoInputAlarm = currentAlarmState;
            }
        }


        private delegate void VideoSDKDisplay_OverlayEnabledChangedDelegate();

        /// <summary>
        /// The static OverlayEnabledChanged event may be raised on any thread; Invoke runs the
        /// update on this control's UI thread and waits for it to finish.
        /// </summary>
        public void VideoSDKDisplay_OverlayEnabledChanged()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new VideoSDKDisplay_OverlayEnabledChangedDelegate(VideoSDKDisplay_OverlayEnabledChangedSync));
            }
            else
            {
                VideoSDKDisplay_OverlayEnabledChangedSync();
            }
        }


        private void VideoSDKDisplay_OverlayEnabledChangedSync()
        {
            SetWatermarking();
        }


        /// <summary>
        /// On failure the outputs keep their defaults of DateTime.MinValue, 0 and null, though the
        /// timestamp may already be set when converting the image fails. The decoded picture is
        /// copied into a new Bitmap the caller owns.
        /// </summary>
        public void GetSnapshot(out DateTime timeStampUtc, out int localTimeOffsetS, out Bitmap snapshot)
        {
            timeStampUtc = DateTime.MinValue;
            localTimeOffsetS = 0;
            snapshot = null;
            try
            {
                if (m_cameo != null)
                {
                    CameoImageObject imageObject = m_cameo.ImageObject;
                    if (imageObject != null)
                    {
                        if (imageObject.Information != null)
                        {
                            timeStampUtc = imageObject.Information.Time;
                            localTimeOffsetS = imageObject.Information.TimeZoneOffset;
                        }

                        Image decoderSnapshot = PictureDispHost.GetPictureFromIPicture(imageObject.Image);
                        if (decoderSnapshot != null)
                        {
                            snapshot = new Bitmap(decoderSnapshot);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogType.Industrial, "Failed to create coder snapshot: " + ex.Message);
            }
        }
    }
}
