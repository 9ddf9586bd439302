/*
 * Hosts one video tile's Cameo ActiveX view. It obtains a shared device proxy for the assigned
 * SourceInfo, tracks the display state from Cameo video-status callbacks, and republishes per-tile
 * information through static events keyed by line and coder ids: camera name, timestamp, alarm,
 * frozen state, frame rates and playback position. A 200 ms overlay timer, started when the
 * decoder reports OK, does most of the periodic work: freeze detection, text overlays for thermal,
 * license and authenticity conditions, and saving digital zoom or dewarping settings to Config.
 * Tile layout changes pause that timer through a handshake on m_mutex. PTZ, preset, relay, freeze
 * and playback commands go to the camera or playback controller, and each unsupported capability
 * is switched off after its first failure.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Forms;
using Britetec.Util;
using Britetec.VidosLite;
using static Britetec.BritetecMath;
using Bosch.VideoSDK;           //SDK 6.0.15
using Bosch.VideoSDK.AudioLib;  //SDK 6.0.15
using Bosch.VideoSDK.CameoLib;  //SDK 6.0.15
using Bosch.VideoSDK.Device;    //SDK 6.0.15
using Bosch.VideoSDK.Live;
using Bosch.VideoSDK.GCALib;
using Bosch.VideoSDK.ONVIFLib;
using Bosch.VideoSDK.AxCameoLib;    //SDK 6.0.15
using Bosch.VideoSDK.MediaDatabase;
using Bosch.VideoSDK.StreamItemsLib;

namespace Britetec
{
  public partial class VideoSDKDisplay : UserControl, IDisplay
  {
    #region .. public events ..

    /// <summary>
    /// Raised by the VideoMemoryLoad setter only when the value actually changes; it carries no
    /// arguments, so listeners must read VideoMemoryLoad from the displays themselves.
    /// </summary>
    public static event VideoMemoryLoadChangedEvent VideoMemoryLoadChanged;
    public delegate void VideoMemoryLoadChangedEvent();

    /// <summary>
    /// Raised by every assignment to MetadataOverlayMode, even when the value is unchanged; each
    /// display reacts through VideoSDKDisplay_MetadataOverlayModeChanged and reapplies its overlay
    /// settings.
    /// </summary>
    public static event MetadataOverlayModeChangedEvent MetadataOverlayModeChanged;
    public delegate void MetadataOverlayModeChangedEvent();
    public static bool DisableSingleDecodeMultipleDisplay = false;
    /// <summary>
    /// Bit mask ANDed with MetadataOverlayMode in SetMetadataOverlayMode before the result is cast
    /// to the VCA display mode, so bits outside it never reach the VCA display.
    /// </summary>
    public static uint MetadataOverlayModeFilter = 0x80F000FFu;
    public static uint DefaultMetadataOverlayMode = 133u;
    /// <summary>
    /// Zero means metadata overlay is off, which is exactly what MetadataOverlayEnabled tests.
    /// </summary>
    private static uint s_metadataOverlayMode = 0;

    /// <summary>
    /// The per-tile events below are static and shared by all displays; lineId and coderId name the
    /// tile a value belongs to. An empty name, DateTime.MinValue or false is sent to blank a tile's
    /// info when its stream is lost, frozen or being re-laid out.
    /// </summary>
    public static event CameraNameChangedDelegate CameraNameChanged;
    public delegate void CameraNameChangedDelegate(int lineId, int coderId, string cameraName);

    public static event VideoTimestampChangedDelegate VideoTimestampChanged;
    public delegate void VideoTimestampChangedDelegate(int lineId, int coderId, DateTime timeStampUtc, int localTimeOffsetS);

    public static event VideoInputAlarmEventDelegate VideoInputAlarmEvent;
    public delegate void VideoInputAlarmEventDelegate(int lineId, int coderId, bool state);

    public static event PTZIFSpeedsChangedDelegate PTZIFSpeedsChanged;
    public delegate void PTZIFSpeedsChangedDelegate(int lineId, int coderId, double pan, double tilt, double zoom, double iris, double focus);

    public static event PlaybackStateChangedDelegate PlaybackStateChanged;
    public delegate void PlaybackStateChangedDelegate(int lineId, int coderId, bool state);

    public static event PlaybackSpeedChangedDelegate PlaybackSpeedChanged;
    public delegate void PlaybackSpeedChangedDelegate(int lineId, int coderId, int playbackSpeed);

    public static event PlaybackTimeChangedDelegate PlaybackTimeChanged;
    public delegate void PlaybackTimeChangedDelegate(int lineId, int coderId, DateTime playbackTimeUtc);

    public static event RecordingModeChangedDelegate RecordingModeChanged;
    public delegate void RecordingModeChangedDelegate(int lineId, int coderId, int recordingMode);

    public static event PTZKeyboardEventAvailableDelegate PTZKeyboardEventAvailable;
    public delegate void PTZKeyboardEventAvailableDelegate(int lineId, int coderId, int ptzKeyboardEvent);

    public static event FrozenStateChangedDelegate FrozenStateChanged;
    public delegate void FrozenStateChangedDelegate(int lineId, int coderId, bool state);

    public static event FrameRatesChangedDelegate FrameRatesChanged;
    public delegate void FrameRatesChangedDelegate(int lineId, int coderId, double encodedFrameRate, double decodedFrameRate);

    public static event DigitalFocusChangedDelegate DigitalFocusChanged;
    public delegate void DigitalFocusChangedDelegate(int lineId, int coderId, int digitalFocus);

    /// <summary>
    /// Broadcasts a digital focus value to every display; VideoSDKDisplay_DigitalFocusChanged in
    /// each instance drops calls whose ids do not match its own tile.
    /// </summary>
    public static void FireDigitalFocusChanged(int lineId, int coderId, int digitalFocus)
    {
      if (DigitalFocusChanged != null)
        DigitalFocusChanged(lineId, coderId, digitalFocus);
    }

    public static event SaveFavoriteEventDelegate SaveFavoriteEvent;
    public delegate void SaveFavoriteEventDelegate(int favoriteKey);

    /// <summary>
    /// Broadcasts a favorite key; each display's VideoSDKDisplay_SaveFavoriteEvent then stores its
    /// current zoom or dewarping view under that key.
    /// </summary>
    public static void FireSaveFavoriteEvent(int favoriteKey)
    {
      if (SaveFavoriteEvent != null)
        SaveFavoriteEvent(favoriteKey);
    }

    /// <summary>
    /// StateChanged is per instance and is raised before the static DisplayStateChanged in
    /// FireStateChanged; this class also handles its own StateChanged to drive unveiling and
    /// reconnects.
    /// </summary>
    public event EventHandler StateChanged;
    public static event DisplayStateChangedDelegate DisplayStateChanged;
    public delegate void DisplayStateChangedDelegate(int lineId, int coderId, DisplayStateEnum displayState, string displayStateMessage);
    #endregion

    #region .. public methods ..

    /// <summary>
    /// Checks whether the Cameo ActiveX control can be created by briefly adding a throwaway
    /// instance to the given control far off screen at 12000,12000. GetOcx returns non-null only
    /// once the control is really instantiated. Returns false on failure or on any exception, and
    /// the warning text expects the caller to try again shortly.
    /// </summary>
    public static bool TryActivation(Control control)
    {
      try
      {
        AxCameo axCameo = new AxCameo();
        if (axCameo != null)
        {
          axCameo.Location = new Point(12000, 12000);
          control.Controls.Add(axCameo);
          // Adding the control to a parent is what creates the ActiveX, so the result must be read
          // before the control is removed and disposed.
          bool result = axCameo.GetOcx() != null;
          control.Controls.Remove(axCameo);
          axCameo.Dispose();
          axCameo = null;
          //
          if (result)
            Logger.Log(Logger.LogType.Debug, "Cameo activeX control is activated");
          else
            Logger.Log(Logger.LogType.Warning, "Cameo activeX control is not yet activated, trying again in a few milliseconds");
          //
          return result;
        }
        else
        {
          Logger.Log(Logger.LogType.Error, "Failed to create cameo activeX control");
        }
      }
      catch (Exception ex)
      {
        Logger.Log(Logger.LogType.Error, "Failed to check cameo activeX control activation status: " + ex.Message);
      }
      return false;
    }

    /// <summary>
    /// Only sets the shared static flag, under s_triggerD3D11DeviceResetMutex so that readers
    /// holding the same lock see a consistent value.
    /// </summary>
    public static void TriggerD3D11DeviceReset()
    {
      lock (s_triggerD3D11DeviceResetMutex)
      {
        s_triggerD3D11DeviceReset = true;
      }
    }

    /// <summary>
    /// Forwards key-down events raised inside the Cameo control to the application's key handler,
    /// casting wParam to Keys; key-up and other events, and lParam, are ignored.
    /// </summary>
    private void Cameo_KeyAction(KeyEventEnum evt, ulong wParam, ulong lParam)
    {
      if (evt == KeyEventEnum.KEY_EVENT_KEY_DOWN)
        Britetec.VidosLite.Viewer.MainStartup.OnKeyDown(new KeyEventArgs((Keys)(int)wParam));
    }

    /// <summary>
    /// The unveil timer is static, so this runs once for whichever display delivered the first
    /// frame; it tears the timer down before calling Unveil, so a later first frame can create a
    /// fresh one.
    /// </summary>
    private void UnveilTimer_Tick(object sender, EventArgs e)
    {
      s_unveilTimer.Stop();
      s_unveilTimer.Tick -= new EventHandler(UnveilTimer_Tick);
      s_unveilTimer.Dispose();
      s_unveilTimer = null;
      Britetec.VidosLite.Viewer.MainStartup.Unveil();
    }

    /// <summary>
    /// Passes force=true so the persistence mode is reread from Config now instead of taken from
    /// the one-second cache, and Int32.MinValue as camera key so no per-camera-key entry is
    /// written.
    /// </summary>
    private void VideoSDKDisplay_SaveFavoriteEvent(int favoriteKey)
    {
      if (m_cameo != null)
      {
        IView view = m_cameo.View as IView;
        if (view != null)
          UpdateZoomSettingsInConfig(view, GetDigitalZoomPersistenceMode(true), Int32.MinValue, favoriteKey);
      }
    }

    /// <summary>
    /// Handles this display's own StateChanged and acts only until the first frame. Reaching
    /// Display starts the shared unveil timer; a ConnectError blanks the tile's info and schedules
    /// a reconnect attempt after 20 s. Once m_firstFrameReceived is set, neither branch runs again.
    /// </summary>
    private void VideoSDKDisplay_StateChanged(object sender, EventArgs e)
    {
      if (!m_firstFrameReceived)
      {
        if (((VideoSDKDisplay)sender).State == DisplayStateEnum.Display)
        {
          m_firstFrameReceived = true;
          // A tile's first frame lifts the veil a second later.
          if (s_unveilTimer == null)
          {
            s_unveilTimer = new System.Windows.Forms.Timer();
            s_unveilTimer.Tick += new EventHandler(UnveilTimer_Tick);
            s_unveilTimer.Interval = 1000;
            s_unveilTimer.Start();
          }
        }
        else if (((VideoSDKDisplay)sender).State == DisplayStateEnum.ConnectError)
        {
          int lineId; int coderId;
          lock (m_mutex)
          {
            lineId = m_tile.LineId;
            coderId = m_tile.CoderId;
          }
          if (VideoTimestampChanged != null)
            VideoTimestampChanged(lineId, coderId, DateTime.MinValue, 0);
          if (CameraNameChanged != null)
            CameraNameChanged(lineId, coderId, "");
          if (VideoInputAlarmEvent != null)
            VideoInputAlarmEvent(lineId, coderId, false);
          if (FrozenStateChanged != null)
            FrozenStateChanged(lineId, coderId, false);
          // m_reconnectInProgress keeps repeated ConnectError notifications from restarting the 20
          // s countdown; ReconnectTimer_Tick and the Source setter clear it.
          if (!m_reconnectInProgress)
          {
            if (m_reconnectTimer == null)
            {
              m_reconnectTimer = new System.Windows.Forms.Timer();
              m_reconnectTimer.Tick += new EventHandler(ReconnectTimer_Tick);
              m_reconnectTimer.Interval = 20000;
            }
            m_reconnectTimer.Stop();
            m_reconnectInProgress = true;
            m_reconnectTimer.Start();
          }
        }
      }
    }

    /// <summary>
    /// Applies a broadcast digital focus value only when the ids match this tile and the stream is
    /// pulled; the value is written into the video data stream's Volume property. The first
    /// exception marks the feature unsupported for this display, and later calls then return
    /// immediately.
    /// </summary>
    private void VideoSDKDisplay_DigitalFocusChanged(int lineId, int coderId, int digitalFocus)
    {
      if (!m_digitalFocusSupported)
        return;
      lock (m_mutex)
      {
        if (lineId != m_tile.LineId)
          return;
        if (coderId != m_tile.CoderId)
          return;
      }
      if (m_source != null)
      {
        if (m_source.VideoDataStream != null)
        {
          if (m_source.Pull != SourceInfo.PullTypeEnum.None)
          {
            try
            {
              m_source.VideoDataStream.Volume = digitalFocus;
            }
            catch
            {
              Logger.Log(Logger.LogType.Warning, "Digital focus is not supported");
              m_digitalFocusSupported = false;
            }
          }
        }
      }
    }

    /// <summary>
    /// Hiding moves the control to 12000,12000 at its current size instead of using Visible;
    /// GetVisible relies on this by testing Left.
    /// </summary>
    public void SetVisible(bool visible)
    {
      if (visible)
      {
        Dock = DockStyle.Fill;
      }
      else
      {
        Rectangle r = Bounds;
        Dock = DockStyle.None;
        SetBounds(12000, 12000, r.Width, r.Height);
      }
    }

    /// <summary>
    /// True whenever the control sits left of the off-screen position used by SetVisible(false).
    /// </summary>
    public bool GetVisible()
    {
      return Left < 12000;
    }

    /// <summary>
    /// Pauses overlay updates for a tile that is being re-laid out. It loops, sleeping 1 ms per
    /// round, until OverlayTimer_Tick is not inside an update, then sets m_layoutChangeInProgress
    /// under the same lock so the next tick returns early, and blanks the tile's info. Tiles on
    /// another line or with coder id 0 are ignored.
    /// </summary>
    private void LayoutManager_BeginTileLayoutChange(int lineId)
    {
      int coderId;
      while (true)
      {
        lock (m_mutex)
        {
          if (lineId != m_tile.LineId)
            return;
          if (m_tile.CoderId == 0)
            return;
          if (!m_overlayUpdateInProgress)
          {
            m_layoutChangeInProgress = true;
            // Makes the first overlay tick after the change skip the freeze comparison instead of
            // judging a timestamp gap that spans the pause.
            m_skipOneFrozenCheck = true;
            coderId = m_tile.CoderId;
            break;
          }
        }
        //wait a short time for m_overlayUpdateInProgress to become false
        Thread.Sleep(1);
      }
      //
      if (VideoTimestampChanged != null)
        VideoTimestampChanged(lineId, coderId, DateTime.MinValue, 0);
      if (CameraNameChanged != null)
        CameraNameChanged(lineId, coderId, "");
      if (VideoInputAlarmEvent != null)
        VideoInputAlarmEvent(lineId, coderId, false);
      if (FrozenStateChanged != null)
        FrozenStateChanged(lineId, coderId, false);
    }

    /// <summary>
    /// Ends the pause started by LayoutManager_BeginTileLayoutChange. Unless the stream is frozen,
    /// it resends the stored alarm state, the camera name and the current timestamp, then clears
    /// m_layoutChangeInProgress so OverlayTimer_Tick resumes. For coder id 0 the flag is cleared
    /// and nothing is sent.
    /// </summary>
    private void LayoutManager_EndTileLayoutChange(int lineId, Dictionary<int, Rectangle> tileLayout)
    {
      int coderId;
      lock (m_mutex)
      {
        if (lineId != m_tile.LineId)
          return;
        if (m_tile.CoderId == 0)
        {
          m_layoutChangeInProgress = false;
          return;
        }
        coderId = m_tile.CoderId;
      }
      if (!m_frozen)
      {
        if (VideoInputAlarmEvent != null)
          VideoInputAlarmEvent(lineId, coderId, m_videoInputAlarm);
        if (CameraNameChanged != null)
          CameraNameChanged(lineId, coderId, m_cameraName);
        if (m_cameo != null)
        {
          CameoInformation cameoInformation = m_cameo.CameoInformation;
          if (cameoInformation != null)
          {
            DateTime timeStampUtc = cameoInformation.Time;
            // In this class m_timeStampIsValid is only ever set to true, here and in
            // OverlayTimer_Tick; until a reading has a non-zero seconds field, MinValue is sent so
            // the tile shows no time.
            if (timeStampUtc.Second > 0)
              m_timeStampIsValid = true;
            if (VideoTimestampChanged != null)
            {
              if (m_timeStampIsValid)
                VideoTimestampChanged(lineId, coderId, timeStampUtc, GetLocalTimeOffset(cameoInformation));
              else
                VideoTimestampChanged(lineId, coderId, DateTime.MinValue, 0);
            }
          }
        }
      }
      lock (m_mutex)
      {
        m_layoutChangeInProgress = false;
      }
    }

    private void VideoSDKDisplay_KeyDown(object sender, KeyEventArgs e)
    {
      Britetec.VidosLite.Viewer.MainStartup.OnKeyDown(e);
    }

    private void VideoSDKDisplay_Paint(object sender, PaintEventArgs e)
    {
    }

    public void Redraw(Graphics graphics, int left, int top)
    {
    }

    /// <summary>
    /// Does not call base.OnPaint, so the Paint event is not raised from here and the control draws
    /// nothing of its own.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
    }

    /// <summary>
    /// Setting Source to null first disconnects the stream, blanks the tile's info and returns the
    /// device proxy while the Cameo objects still exist. The static events this instance is
    /// attached to are detached because a static event holds a reference to the instance and would
    /// keep it alive. GC.Collect at the end runs even when disposing is false.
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
        //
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
        //
        LayoutManager.BeginTileLayoutChange -= new LayoutManager.BeginTileLayoutChangeDelegate(LayoutManager_BeginTileLayoutChange);
        LayoutManager.EndTileLayoutChange -= new LayoutManager.EndTileLayoutChangeDelegate(LayoutManager_EndTileLayoutChange);
        DeviceProxies.ConnectResult -= new ProxyCollection.ConnectResultEvent(DeviceProxies_ConnectResult);
        DeviceProxies.ConnectionLost -= new ProxyCollection.ConnectionLostEvent(DeviceProxies_ConnectionLost);
        VideoSDKDisplay.MetadataOverlayModeChanged -= new MetadataOverlayModeChangedEvent(VideoSDKDisplay_MetadataOverlayModeChanged);
        StateChanged -= new EventHandler(VideoSDKDisplay_StateChanged);
        if (m_cameo != null)
        {
          m_cameo.VideoStatus -= m_videoStatusEventHandler;
          m_videoStatusEventHandler = null;
          m_cameo.KeyAction -= m_keyActionEventHandler;
          m_keyActionEventHandler = null;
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
      GC.Collect(GC.MaxGeneration, GCCollectionMode.Optimized);
    }

    private uint m_debugMode = 0;
    private bool m_bvipLiveExports = false;
    private bool m_isBvipLiveStream = false;
    private bool m_mediaFileWritten = false;
    private AudioReceiver m_audioReceiver = null;
    private long m_transactionId = 0;
    private DeviceProxy m_deviceProxy = null;
    private INameValuePair m_deviceProxyAttributes = null;
    private VideoInput m_videoInput = null;
    private _IVideoInputEvents_Event m_videoInputEvents = null;
    private MediaSession m_mediaSession = null;
    private _IPlaybackControllerEvents_Event m_mediaSessionEvents = null;
    private _IPlaybackControllerEvents_Event m_playbackControllerEvents = null;
    private Bosch.VideoSDK.MediaDatabase.PlaybackController m_playbackController = null;
    private int m_playbackSpeed = 0;
    private SearchSession m_searchSession = null;
    private bool m_searchInProgress = false;
    private bool m_skipIsPending = false;
    private int m_pendingSkip = 0;
    /// <summary>
    /// Until this wall-clock time, playback time events are dropped; DoSkip sets it two seconds
    /// ahead so the position it seeks to is not overwritten by times reported from before the seek.
    /// </summary>
    private DateTime m_systemTimeThresholdForAcceptingPlaybackTimes = DateTime.MinValue;
    private bool m_ignorePlaybackTimeFromPlaybackController = false;
    /// <summary>
    /// Start and end times of recorded intervals from event search, keyed by milliseconds since
    /// m_2000 rounded to 10 s steps (see SearchSession_ResultAvailable); SortedDictionary keeps the
    /// keys ascending, which DoSkip relies on when it indexes them.
    /// </summary>
    private SortedDictionary<long, DateTime> m_intervalStartTimesUtc = null;
    private SortedDictionary<long, DateTime> m_intervalEndTimesUtc = null;

    private AxCameo m_axCameo = null;

    private int m_videoMemoryLoad = 0;
    private uint m_width = 0;
    private uint m_height = 0;
    private MediaFileWriter m_mediaFileWriter = null;

    /// <summary>
    /// Resolution class of the current stream as a VideoMemoryCostIndicator value, set from
    /// eVsResolutionChanged in Cameo_VideoStatus.
    /// </summary>
    public int VideoMemoryLoad
    {
      get
      {
        return m_videoMemoryLoad;
      }
      set
      {
        if (value != m_videoMemoryLoad)
        {
          m_videoMemoryLoad = value;
          if (VideoMemoryLoadChanged != null)
            VideoMemoryLoadChanged();
        }
      }
    }

    private Cameo m_cameo = null;
    private bool m_cameoAtLeastOnceConnected = false;
    private _ICameoEvents_VideoStatusEventHandler m_videoStatusEventHandler = null;
    private _ICameoEvents_KeyActionEventHandler m_keyActionEventHandler = null;
    private List<string> m_connectRequests = new List<string>();
    private string m_cameraName = "";
    /// <summary>
    /// Stays true until Cameo reports a non-empty camera name; while it is true, OverlayTimer_Tick
    /// falls back to the video input name and then to the device name.
    /// </summary>
    private bool m_allowAlternativeCameraNames = true;
    private AuthenticityEnum m_authenticationStatus = AuthenticityEnum.AUTH_UNKNOWN;
    private bool m_signalState = true;
    private bool m_motion = false;
    private bool m_alarm = false;
    /// <summary>
    /// Combined flag sent in VideoInputAlarmEvent: true when the signal is lost, motion is detected
    /// or an alarm is active.
    /// </summary>
    private bool m_videoInputAlarm = false;
    private LayoutTile m_tile = null;
    private bool m_layoutChangeInProgress = false;
    /// <summary>
    /// Set by OverlayTimer_Tick under m_mutex for the length of one tick;
    /// LayoutManager_BeginTileLayoutChange waits for it to clear before pausing updates.
    /// </summary>
    private bool m_overlayUpdateInProgress = false;
    private bool m_skipOneFrozenCheck = false;
    /// <summary>
    /// Guards reads of m_tile's ids and the handshake between the layout-change and overlay-update
    /// flags.
    /// </summary>
    private object m_mutex = new object();
    private bool m_firstFrameReceived = false;
    private bool m_reconnectInProgress = false;
    private System.Windows.Forms.Timer m_reconnectTimer = null;
    private System.Windows.Forms.Timer m_overlayTimer = null;
    private System.Windows.Forms.Timer m_firstFrameTimer = null;
    private DateTime m_notAuthorizedOverlayChangedTimeStamp = DateTime.MinValue;
    private DateTime m_previousTimestamp = DateTime.MinValue;
    /// <summary>
    /// True while the freeze check finds the live timestamp unchanged; while it is set, name,
    /// timestamp and alarm updates are withheld so the tile stays blank.
    /// </summary>
    private bool m_frozen = false;
    private DateTime m_lastFrozenCheckTime = DateTime.MinValue;
    /// <summary>
    /// Capability flags start true, and each is cleared for good on this display by the first
    /// exception from the matching call, so an unsupported feature is not retried.
    /// </summary>
    private bool m_ptzSupported = true;
    private bool m_irisSupported = true;
    private bool m_focusSupported = true;
    private bool m_gotoPresetSupported = true;
    private bool m_storePresetSupported = true;
    private bool m_relaySupported = true;
    private bool m_digitalFocusSupported = true;
    private bool m_isDome = false;
    /// <summary>
    /// Smoothness last passed to ApplySmoothness; on domes, PTZ, iris and focus commands set it to
    /// 0 before moving.
    /// </summary>
    private int m_appliedSmoothness = 0;
    private bool m_timeStampIsValid = false;

    /// <summary>
    /// Handles Cameo video status callbacks in two passes. The first switch runs only for real
    /// callbacks, where both parameters are non-null: it decodes resolution changes and forwards
    /// most other statuses to the enclosing LayoutTile. The second switch updates the display
    /// state: a socket connect error moves to ConnectError, decoder OK moves to Display and starts
    /// the overlay timer, and a size change reapplies the view settings.
    /// </summary>
    private void Cameo_VideoStatus(VideoStatusEnum status, object param1, object param2)
    {
      if (m_source == null)
        return;
      Logger.Log(Logger.LogType.Debug, "VideoStatus changed: " + status.ToString() + "  " + m_source.HostWithPort + "_" + m_source.EncoderLine.ToString());
      if (param1 != null && param2 != null)
      {
        switch (status)
        {
          case VideoStatusEnum.eVsAgcLevelChanged:
          case VideoStatusEnum.eVsAudioEvent:
          case VideoStatusEnum.eVsVideoSizeChanged:
            break;
          case VideoStatusEnum.eVsResolutionChanged:
            try
            {
              // The parameter packs width in the low 16 bits and height in the high 16 bits; for
              // 1920x1080 it is 1080*65536+1920 = 70780800, giving m_width 1920 and m_height 1080.
              uint value = UInt32.Parse(param1.ToString());
              m_width = value & 0xFFFF;
              m_height = (value & 0xFFFF0000) >> 16;
              // The pixel count picks the memory class, and every test is a strict greater-than:
              // 1920x1080 gives 2073600, which is not above 5026560 and not above 1920*1080 itself
              // but is above 1280*720, so it is classed FHD.
              uint t = m_width * m_height;
              if (t > 5026560)
                VideoMemoryLoad = (int)VideoMemoryCostIndicator.UHD;
              else if (t > 1920 * 1080)
                VideoMemoryLoad = (int)VideoMemoryCostIndicator.SubUHD;
              else if (t > 1280 * 720)
                VideoMemoryLoad = (int)VideoMemoryCostIndicator.FHD;
              else if (t > 331776)
                VideoMemoryLoad = (int)VideoMemoryCostIndicator.HD;
              else
                VideoMemoryLoad = (int)VideoMemoryCostIndicator.SubHD;
              Logger.Log(Logger.LogType.Info, "Video resolution changed to {0}x{1} for {2}_{3}", m_width, m_height, m_source.HostWithPort, m_source.EncoderLine);
            }
            catch
            {
            }
            break;
          default:
            // Other statuses are reported to the LayoutTile two levels up the parent chain, but
            // only when this control is actually placed there.
            LayoutTile lt = null;
            lock (m_mutex)
            {
              if (this.Parent != null && this.Parent.Parent is LayoutTile)
                lt = (LayoutTile)this.Parent.Parent;
            }
            if (lt != null)
            {
              Logger.Log(Logger.LogType.Info, "Sending VideoStatus changed event: " + status.ToString() + "  " + m_source.HostWithPort + "_" + m_source.EncoderLine.ToString());
              lt.SendVideoOutputStatusChange((int)status);
            }
            break;
        }
      }
      switch (status)
      {
        case VideoStatusEnum.eVsNosocktConnErr:
          // Connection failure event (live mode only)
          Logger.Log(Logger.LogType.Info, "Connect failure: " + m_source.HostWithPort + "_" + m_source.EncoderLine.ToString());
          // Repeated connect errors do not raise StateChanged again; only the transition into
          // ConnectError does.
          if (m_displayState == DisplayStateEnum.ConnectError)
            break;
          m_displayState = DisplayStateEnum.ConnectError;
          m_displayStateMessage = String.Format(
            "Video stream connect failure for {0}.",
            ProxyCollection.GetUrlWithoutPassword(m_source.Url));
          FireStateChanged();
          break;

        case VideoStatusEnum.eVsDecoderOk:
          // Always interpret the "Decoder OK" event as resetting the error state.
          //
          if (param1 != null && param2 != null)
          {
            // Each real decoder OK for a panorama type or a source with a view type restarts a 500
            // ms delay; the replay from FirstFrameTimer_Tick passes null parameters, so it falls
            // through to the state change below.
            if (m_deviceProxy != null)
            {
              if (s_panoramaCameras.Contains((int)m_deviceProxy.Info.Type) || m_source.ViewType > 0)
              {
                //make sure the dewarping features work before displaying
                if (m_firstFrameTimer == null)
                {
                  m_firstFrameTimer = new System.Windows.Forms.Timer();
                  m_firstFrameTimer.Tick += new EventHandler(FirstFrameTimer_Tick);
                  m_firstFrameTimer.Interval = 500;
                }
                m_firstFrameTimer.Stop();
                m_firstFrameTimer.Start();
                break;
              }
            }
          }
          // Already displaying: the view settings, alarm state and overlay timer are left as they
          // are.
          if (m_displayState == DisplayStateEnum.Display)
            break;
          m_displayState = DisplayStateEnum.Display;
          m_displayStateMessage = String.Format("Ok");
          //
          int lineId; int coderId;
          lock (m_mutex)
          {
            lineId = m_tile.LineId;
            coderId = m_tile.CoderId;
          }
          ApplyViewSettings(lineId, coderId);
          //
          FireStateChanged();
          //
          if (m_videoInput != null)
          {
            try
            {
              // ONVIF and RTSP connections get no signal state query and are treated as having
              // signal, as VideoInput_SignalStateChanged does too.
              string progId = m_source.VideoSDKConnectProgID.ToLower();
              if (!progId.Contains("onvif") && !progId.Contains("rtsp"))
                m_signalState = m_videoInput.GetSignalState();
              else
                m_signalState = true;
              m_motion = m_videoInput.GetMotionState();
              m_alarm = m_videoInput.GetAlarmState();
              // By De Morgan this equals !m_signalState || m_motion || m_alarm, the same formula
              // VideoInput_SignalStateChanged uses; for example, signal present, no motion and no
              // alarm gives false.
              m_videoInputAlarm = !(m_signalState && !m_motion) || m_alarm;
            }
            catch
            {
              m_signalState = true;
              m_motion = false;
              m_alarm = false;
              m_videoInputAlarm = false;
            }
          }
          else
          {
            //no video input no alarm available
            m_signalState = true;
            m_motion = false;
            m_alarm = false;
            m_videoInputAlarm = false;
          }

          if (VideoInputAlarmEvent != null)
            VideoInputAlarmEvent(lineId, coderId, m_videoInputAlarm);
          if (m_overlayTimer == null)
          {
            m_overlayTimer = new System.Windows.Forms.Timer();
            m_overlayTimer.Tick += new EventHandler(OverlayTimer_Tick);
            m_overlayTimer.Interval = 200;
          }
          m_overlayTimer.Stop();
          // Resetting the count to 0 and ticking once by hand makes that first tick number 1, so
          // the count-modulo-10 updates (camera name, frame rates) run immediately instead of
          // waiting for later ticks.
          m_overlayTimerTickCount = 0;
          OverlayTimer_Tick(this, EventArgs.Empty);
          m_overlayTimer.Start();
          break;

        case VideoStatusEnum.eVsVideoSizeChanged:
          //in v6 digital PTZ is reset by Cameo when sizing, so reinstate user settings
          int lineId2; int coderId2;
          lock (m_mutex)
          {
            lineId2 = m_tile.LineId;
            coderId2 = m_tile.CoderId;
          }
          ApplyViewSettings(lineId2, coderId2); //to update dock panel values
          break;
      }
    }

    /// <summary>
    /// Stops the media file writer once more than 16 seconds have elapsed; exceptions from stopping
    /// are ignored.
    /// </summary>
    private void MediaFileWriterProgressCallback(int totalEstSec, int elapsedSec, int kBytesWritten, Time64 currentRecTime, int errorCount)
    {
      try
      {
        if (elapsedSec > 16)
        {
          if (m_mediaFileWriter != null)
            m_mediaFileWriter.StopRecording();
        }
      }
      catch
      {
      }
    }

    /// <summary>
    /// Runs once, 20 s after a ConnectError before the first frame. If a source is still assigned
    /// and no frame has arrived, the tile is asked to connect the same source again, with the GCA.
    /// prefix and the .DeviceProxy suffix removed from the ProgID.
    /// </summary>
    private void ReconnectTimer_Tick(object sender, EventArgs e)
    {
      m_reconnectTimer.Stop();
      m_reconnectInProgress = false;
      if (m_source != null)
        if (!m_firstFrameReceived)
          m_tile.ConnectVideo(m_source.Url, m_source.Encoder, m_source.EncoderLine, m_source.Flags, m_source.AllowAudio,
            m_source.VideoSDKConnectProgID.Replace("GCA.", "").Replace(".DeviceProxy", ""),
            m_source.ViewType, m_source.CenterX, m_source.CenterY, m_source.Pan, m_source.Tilt, m_source.Scale, m_source.Preset,
            m_source.OnvifTransportProtocol, m_source.OnvifProfileToken);
    }

    /// <summary>
    /// Replays decoder OK with null parameters after the 500 ms panorama delay; null parameters
    /// bypass both the status forwarding and the delay branch in Cameo_VideoStatus.
    /// </summary>
    private void FirstFrameTimer_Tick(object sender, EventArgs e)
    {
      m_firstFrameTimer.Stop();
      Cameo_VideoStatus(VideoStatusEnum.eVsDecoderOk, null, null);
    }

    /// <summary>
    /// Incremented on each overlay tick; ticks where the count modulo 10 is 1 (the 1st, 11th, 21st
    /// and so on, about every 2 s at 200 ms) resend the camera name and frame rates.
    /// </summary>
    private ulong m_overlayTimerTickCount = 0;
    private bool m_tooHot = false;
    private bool m_initializationError = false;
    private int m_panSpeed = 0;
    private int m_tiltSpeed = 0;
    private int m_zoomSpeed = 0;
    private List<StreamItemProvider> m_streamItemProviders = new List<StreamItemProvider>();
    private StreamItemProcessor m_streamItemProcessor = null;
    private FrameRateCalculator m_decodedFrameRateCalculator = null;

    /// <summary>
    /// Runs every 200 ms on the UI timer once the decoder is OK. It returns at once while a tile
    /// layout change is in progress; otherwise it marks itself busy under m_mutex, maintains the
    /// dewarping and zoom settings, publishes the camera name and timestamp, and checks a live
    /// stream for a frozen timestamp. It then updates the authenticity date/time overlay and the
    /// text overlay for thermal, license and authorization conditions, and clears the busy flag.
    /// When Cameo has no information object, blank info is broadcast every 10th tick.
    /// </summary>
    private void OverlayTimer_Tick(object sender, EventArgs e)
    {
      m_overlayTimerTickCount++;
      int lineId; int coderId;
      lock (m_mutex)
      {
        if (m_layoutChangeInProgress)
          return;
        lineId = m_tile.LineId;
        coderId = m_tile.CoderId;
        m_overlayUpdateInProgress = true;
      }

      DateTime nowDateTime = DateTime.Now;
      if (m_cameo != null)
      {
        IView view = m_cameo.View as IView;
        if (view != null)
        {
          if (view.Type == ViewEnum.ViewTypeDewarping)
          {
            if (view.Dewarping != null)
            {
              // A dewarping scale strictly between 0 and 0.8 is treated as zoomed out: any motion
              // is stopped, the view is recentred and the settings are saved at once. Below 0.8,
              // dewarping is switched off, which is why SetPTZIF re-enables it at 0.801.
              if (view.Dewarping.Scale > 0 && view.Dewarping.Scale < 0.8)
              {
                if (view.Dewarping.Enabled)
                {
                  SetPTZIF(0, 0, 0, 0, 0);
                  view.Dewarping.Set(0, 0, 0);
                }
                UpdateZoomSettingsInConfig(view, GetDigitalZoomPersistenceMode(false), TryGetCameraKey(), Int32.MinValue);
                m_updateZoomSettingsInConfigSystemTime = nowDateTime;
              }
              if (view.Dewarping.Scale < 0.8)
                view.Dewarping.Enabled = false;
            }
          }
          //
          if ((nowDateTime - m_updateZoomSettingsInConfigSystemTime).TotalSeconds > 1)
          {
            UpdateZoomSettingsInConfig(view, GetDigitalZoomPersistenceMode(false), TryGetCameraKey(), Int32.MinValue);
            m_updateZoomSettingsInConfigSystemTime = nowDateTime;
          }
        }

        CameoInformation cameoInformation = m_cameo.CameoInformation;
        if (cameoInformation != null)
        {
          DateTime timeStampUtc = cameoInformation.Time;
          bool onlyOnChange = true;
          if (!m_frozen)
          {
            string cameraName = "";
            if (cameoInformation.CameraName != null)
            {
              cameraName = cameoInformation.CameraName;
              if (cameraName != "")
                m_allowAlternativeCameraNames = false;
            }
            if (m_allowAlternativeCameraNames)
            {
              if (cameraName == "")
              {
                if (m_videoInput != null)
                {
                  if (m_videoInput.Name != null)
                    cameraName = m_videoInput.Name;
                }
              }
              if (cameraName == "")
              {
                if (m_deviceProxy != null)
                {
                  if (m_deviceProxy.Info != null)
                  {
                    if (m_deviceProxy.Info.Name != null)
                      cameraName = m_deviceProxy.Info.Name;
                  }
                }
              }
            }
            // Sent on a change and also on every 10th tick, so the name is resent at least every 2
            // s even when it has not changed.
            if (m_cameraName != cameraName || (m_overlayTimerTickCount % 10 == 1))
            {
              m_cameraName = cameraName;
              if (CameraNameChanged != null)
                CameraNameChanged(lineId, coderId, m_cameraName);
            }
            //
            if (timeStampUtc.Second > 0)
              m_timeStampIsValid = true;
            if (VideoTimestampChanged != null)
            {
              if (m_timeStampIsValid)
                VideoTimestampChanged(lineId, coderId, timeStampUtc, GetLocalTimeOffset(cameoInformation));
              else
                VideoTimestampChanged(lineId, coderId, DateTime.MinValue, 0);
            }
          }
          //
          if (m_source != null)
          {
            if (!m_source.Recording)
            {
              // A BVIP live export starts only when the option is enabled, the stream is BVIP
              // live, the width is known and there is no writer or written file yet; the codec
              // name is the CodingEnum name with "ce" removed.
              if (m_bvipLiveExports && m_isBvipLiveStream && m_mediaFileWriter == null && m_width > 0 && !m_mediaFileWritten)
                StartBvipLiveExport(((CodingEnum)cameoInformation.Coding).ToString().Replace("ce", ""));
              if (m_skipOneFrozenCheck)
                m_skipOneFrozenCheck = false;
              else
              {
                // The freeze test runs on every tick while frozen, on the first tick, and then
                // once FreezeCheckIntervalMs (10 s by default) has passed since the last check.
                // The first run only records the timestamp, because m_previousTimestamp is still
                // MinValue.
                bool frozen = m_frozen;
                if (m_lastFrozenCheckTime == DateTime.MinValue)
                {
                  frozen = true;
                }
                else if ((nowDateTime - m_lastFrozenCheckTime).TotalMilliseconds > FreezeCheckIntervalMs)
                {
                  frozen = true;
                }
                if (frozen)
                {
                  if (m_previousTimestamp != DateTime.MinValue)
                  {
                    // The stream counts as frozen when it is displayed, its timestamp has not
                    // advanced by at least 1 ms since the previous check, is not exactly midnight
                    // and lies after 2000-01-01; for example, two checks 10 s apart that both read
                    // 12:00:05.000 mark it frozen.
                    TimeSpan d = timeStampUtc - m_previousTimestamp;
                    bool frozen2 = false;
                    if (m_displayState == DisplayStateEnum.Display && d.TotalMilliseconds < 1 && //timestamps without a change since x1542 do not increment milliseconds anymore and do not reliably increment seconds
                      (timeStampUtc.Hour != 0 || timeStampUtc.Minute != 0 || timeStampUtc.Second != 0) && timeStampUtc > s_minTimestamp)
                      frozen2 = true;
                    // Only a change of state is published. Entering frozen blanks the info and
                    // then reports frozen; leaving frozen reports unfrozen and then restores the
                    // alarm, name and timestamp, in that order.
                    if (frozen2 != m_frozen)
                    {
                      if (frozen2)
                      {
                        //timestamp is frozen so reinstate these info items
                        if (VideoTimestampChanged != null)
                          VideoTimestampChanged(lineId, coderId, DateTime.MinValue, 0);
                        if (CameraNameChanged != null)
                          CameraNameChanged(lineId, coderId, "");
                        if (VideoInputAlarmEvent != null)
                          VideoInputAlarmEvent(lineId, coderId, false);
                      }
                      if (FrozenStateChanged != null)
                        FrozenStateChanged(lineId, coderId, frozen2);
                      if (!frozen2)
                      {
                        if (VideoInputAlarmEvent != null)
                          VideoInputAlarmEvent(lineId, coderId, m_videoInputAlarm);
                        if (CameraNameChanged != null)
                          CameraNameChanged(lineId, coderId, m_cameraName);
                        if (VideoTimestampChanged != null)
                        {
                          if (m_timeStampIsValid)
                            VideoTimestampChanged(lineId, coderId, timeStampUtc, GetLocalTimeOffset(cameoInformation));
                          else
                            VideoTimestampChanged(lineId, coderId, DateTime.MinValue, 0);
                        }
                      }
                      m_frozen = frozen2;
                    }
                  }
                  m_previousTimestamp = timeStampUtc;
                  m_lastFrozenCheckTime = nowDateTime;
                }
              }
            }
          }
          //
          if (m_authenticationStatus != cameoInformation.AuthenticationStatus)
          {
            m_authenticationStatus = cameoInformation.AuthenticationStatus;
            //
            if (!SecurityExceptions.IsSet(SecurityExceptionEnum.IgnoreMissingVideoAuthenticity))
            {
              if (!MetadataOverlayEnabled)
              {
                try
                {
                  OverlayModeEnum overlayMode = m_cameo.OverlayMode & OverlayModeEnum.OVERL_DATE_TIME;
                  if (m_authenticationStatus == AuthenticityEnum.AUTH_OK)
                  {
                    //supposed to be verified
                    if (overlayMode == OverlayModeEnum.OVERL_DATE_TIME)
                      m_cameo.OverlayMode = m_cameo.OverlayMode & ~OverlayModeEnum.OVERL_DATE_TIME;
                  }
                  else
                  {
                    //not supposed to be verified
                    if (overlayMode != OverlayModeEnum.OVERL_DATE_TIME)
                      m_cameo.OverlayMode = m_cameo.OverlayMode | OverlayModeEnum.OVERL_DATE_TIME;
                  }
                }
                catch (Exception ex)
                {
                  ErrorHandler.CheckException(ex, @"Error setting cameo.OverlayMode");
                }
              }
            }
          }
          //
          if (LayoutManager.TemperatureInfo != null)
          {
            if (LayoutManager.TemperatureInfo.ThermalOverload || m_tooHot)
            {
              if (LayoutManager.TemperatureInfo.ThermalOverload && !m_tooHot)
              {
                m_cameo.OverlayMode = m_cameo.OverlayMode | OverlayModeEnum.OVERL_TEXT; //system is too hot
                m_cameo.TextOverlay.Text = "Thermal overload!";
                m_tooHot = true;
              }
              else if (!LayoutManager.TemperatureInfo.ThermalOverload && m_tooHot)
              {
                m_cameo.OverlayMode = m_cameo.OverlayMode & (~OverlayModeEnum.OVERL_TEXT);
                m_cameo.TextOverlay.Text = "";
                m_tooHot = false;
              }
            }
          }
          if (!m_tooHot)
          {
            // A missing license for this line puts "License is missing!" in the text overlay
            // whenever the text is empty or the text overlay bit is off.
            if (!LicenseManager.GetInstance().HasLicense(m_tile.LineId))
            {
              if (m_cameo.TextOverlay.Text == null || m_cameo.TextOverlay.Text == "" || ((m_cameo.OverlayMode & OverlayModeEnum.OVERL_TEXT) != OverlayModeEnum.OVERL_TEXT))
              {
                m_cameo.OverlayMode = m_cameo.OverlayMode | OverlayModeEnum.OVERL_TEXT; //license is not valid
                m_cameo.TextOverlay.Text = "License is missing!";
              }
            }
            else if (LicenseManager.NeedsAuthorization && !LicenseManager.IsAuthorized)
            {
              // Reevaluated every 5 s. Empty text first shows "Unauthorized Version!"; on the next
              // pass that text is replaced by the authenticity warning if authenticity is
              // unverified. Otherwise it is cleared and the timestamp set to MaxValue, so the
              // interval is negative from then on and this branch never changes the overlay again.
              TimeSpan interval = nowDateTime - m_notAuthorizedOverlayChangedTimeStamp;
              if (interval > TimeSpan.FromSeconds(5))
              {
                if (m_cameo.TextOverlay.Text == null || m_cameo.TextOverlay.Text == "")
                {
                  m_cameo.OverlayMode = m_cameo.OverlayMode | OverlayModeEnum.OVERL_TEXT; //software version is not valid
                  m_cameo.TextOverlay.Text = "Unauthorized Version!";
                  m_notAuthorizedOverlayChangedTimeStamp = nowDateTime;
                }
                else if (m_authenticationStatus == AuthenticityEnum.AUTH_NOT_VERIFIED &&
                  !SecurityExceptions.IsSet(SecurityExceptionEnum.IgnoreMissingVideoAuthenticity))
                {
                  m_cameo.OverlayMode = m_cameo.OverlayMode | OverlayModeEnum.OVERL_TEXT; //video authenticity not verified
                  m_cameo.TextOverlay.Text = "Authenticity not verified!";
                  m_notAuthorizedOverlayChangedTimeStamp = nowDateTime;
                }
                else
                {
                  m_cameo.OverlayMode = m_cameo.OverlayMode & (~OverlayModeEnum.OVERL_TEXT);
                  m_cameo.TextOverlay.Text = "";
                  m_notAuthorizedOverlayChangedTimeStamp = DateTime.MaxValue; //forever 
                }
              }
            }
            else
            {
              // Licensed and authorized: the authenticity warning is added when the text overlay
              // bit is off, and the text overlay is cleared when the warning no longer applies.
              if (m_authenticationStatus == AuthenticityEnum.AUTH_NOT_VERIFIED &&
                !SecurityExceptions.IsSet(SecurityExceptionEnum.IgnoreMissingVideoAuthenticity))
              {
                if ((m_cameo.OverlayMode & OverlayModeEnum.OVERL_TEXT) == 0)
                {
                  m_cameo.OverlayMode = m_cameo.OverlayMode | OverlayModeEnum.OVERL_TEXT; //video authenticity not verified
                  m_cameo.TextOverlay.Text = "Authenticity not verified!";
                }
              }
              else
              {
                if ((m_cameo.OverlayMode & OverlayModeEnum.OVERL_TEXT) != 0)
                {
                  m_cameo.OverlayMode = m_cameo.OverlayMode & (~OverlayModeEnum.OVERL_TEXT);
                  m_cameo.TextOverlay.Text = "";
                }
              }
            }
          }
        }
        else
        {
          if ((m_overlayTimerTickCount % 10 == 1)) //only occasionally, sometimes camera time makes no sense
          {
            if (VideoTimestampChanged != null)
              VideoTimestampChanged(lineId, coderId, DateTime.MinValue, 0);
            if (CameraNameChanged != null)
              CameraNameChanged(lineId, coderId, "");
            if (VideoInputAlarmEvent != null)
              VideoInputAlarmEvent(lineId, coderId, false);
            if (FrozenStateChanged != null)
              FrozenStateChanged(lineId, coderId, false);
          }
        }
        if ((m_overlayTimerTickCount % 10 == 1)) //only occasionally
        {
          //encoded frame rate
          double encodedFrameRate = 0;
          // Only the encoded rate is measured here; the decoded rate is always sent as 0 from this
          // method.
          if (m_streamItemProcessor != null)
            encodedFrameRate = m_streamItemProcessor.EncodedFrameRateCalculator.FrameRateFps;
          if (FrameRatesChanged != null)
            FrameRatesChanged(lineId, coderId, encodedFrameRate, 0);
        }
      }
      //
      lock (m_mutex)
      {
        m_overlayUpdateInProgress = false;
      }
    }

    /// <summary>
    /// One-shot read: a value stored under the line/coder key is moved into m_cachedSettings and
    /// that key's element is removed from Config, so it is applied to this connect only. When no
    /// value is stored, the value cached by an earlier read is returned.
    /// </summary>
    private string GetDigitalZoomSettingsFromConfig(
      string settingsType, int lineId, int coderId)
    {
      string cachedSettings = Config.GetString(String.Format("streamDZSettings/ID_{0}_{1}/{2}", lineId, coderId, settingsType), "");
      if (cachedSettings != "")
      { //the zoom module is buggy: apply settings later (else unexpected effects on next connect)
        Config.RemoveElement(String.Format("streamDZSettings/ID_{0}_{1}", lineId, coderId), false);
        m_cachedSettings = cachedSettings;
      }
      //
      return m_cachedSettings;
    }

    /// <summary>
    /// Reads settings for the given persistence mode, and NotStored returns an empty string. A
    /// pending one-shot line/coder value wins and is consumed as in the other overload. Otherwise
    /// PerSource and PerSourceAndSink read their own keys built from Source.Hash and clear the
    /// cache, while any other mode returns the cached one-shot value.
    /// </summary>
    private string GetDigitalZoomSettingsFromConfig(
      DigitalZoomPersistenceMode digitalZoomPersistenceMode, string settingsType, int lineId, int coderId)
    {
      string cachedSettings = "";
      if (digitalZoomPersistenceMode != DigitalZoomPersistenceMode.NotStored)
      {
        // The "not found" default tells a missing key apart from one stored as an empty string,
        // which the other overload cannot do.
        cachedSettings = Config.GetString(String.Format("streamDZSettings/ID_{0}_{1}/{2}", lineId, coderId, settingsType), "not found");
        if (cachedSettings == "not found")
        { //the zoom module is buggy: apply settings later (else unexpected effects on next connect)
          if (digitalZoomPersistenceMode == DigitalZoomPersistenceMode.PerSource)
          {
            //per source (for now irrespective of the connection type: e.g. DC1394/RTSP/ONVIF/GCA)
            cachedSettings = Config.GetString(String.Format("streamDZSettings/ID_{0}/{1}", Source.Hash, settingsType), "");
            m_cachedSettings = "";
          }
          else if (digitalZoomPersistenceMode == DigitalZoomPersistenceMode.PerSourceAndSink)
          {
            //per source (for now irrespective of the connection type: e.g. DC1394/RTSP/ONVIF/GCA)
            cachedSettings = Config.GetString(String.Format("streamDZSettings/ID_{0}_{1}_{2}/{3}", lineId, coderId, Source.Hash, settingsType), "");
            m_cachedSettings = "";
          }
          else
            cachedSettings = m_cachedSettings;
        }
        else
        { //the zoom module is buggy: apply settings later (else unexpected effects on next connect)
          Config.RemoveElement(String.Format("streamDZSettings/ID_{0}_{1}", lineId, coderId), false);
          m_cachedSettings = cachedSettings;
        }
      }
      //
      return cachedSettings;
    }

    /// <summary>
    /// Restores the view after connecting or resizing in three steps, each later step overriding
    /// the earlier one. First comes the source's view type: 1 is digital zoom, 2 is dewarping, and
    /// anything else turns dewarping off. Then either the source's preset or a one-shot line/coder
    /// value, then the value saved under the persistence mode. Finally the resulting view is
    /// written back through UpdateZoomSettingsInConfig.
    /// </summary>
    private void ApplyViewSettings(int lineId, int coderId)
    {
      if (m_source == null)
        return;

      if (m_cameo != null)
      {
        IView view = m_cameo.View as IView;
        if (view != null)
        {
          if (m_source.ViewType == 1)
          {
            if (view.Type == ViewEnum.ViewTypeDigital)
            {
              if (view.Zoom != null)
              {
                try
                {
                  view.Zoom.Set(m_source.CenterX, m_source.CenterY, m_source.Scale);
                }
                catch (Exception ex)
                {
                  Logger.Log(Logger.LogType.Warning, "Failed to apply zoom view settings: " + ex.Message);
                }
              }
            }
            else if (view.Type == ViewEnum.ViewTypeDewarping)
            {
              if (view.Dewarping != null)
              {
                if (view.Dewarping.Enabled)
                  view.Dewarping.Set(0, 0, 0);
                view.Dewarping.Enabled = false;
              }
            }
          }
          else if (m_source.ViewType == 2)
          {
            if (view.Type == ViewEnum.ViewTypeDewarping)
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
                  Logger.Log(Logger.LogType.Warning, "Failed to apply dewarping view settings: " + ex.Message);
                }
              }
            }
          }
          else
          {  //m_source.ViewType == 0 or invalid
            if (view.Type == ViewEnum.ViewTypeDewarping)
            {
              if (view.Dewarping != null)
              {
                if (view.Dewarping.Enabled)
                  view.Dewarping.Set(0, 0, 0);
                view.Dewarping.Enabled = false;
              }
            }
          }
          //
          if (m_source.Preset >= 0)
          {
            if (view.Type == ViewEnum.ViewTypeDigital)
            {
              if (view.Zoom != null)
                SetPreset(false, m_source.Preset);
            }
            else if (view.Type == ViewEnum.ViewTypeDewarping)
            {
              if (view.Dewarping != null)
                SetPreset(false, m_source.Preset);
            }
          }
          else
          {
            if (view.Type == ViewEnum.ViewTypeDigital)
            {
              if (view.Zoom != null)
              {
                try
                {
                  string settings = GetDigitalZoomSettingsFromConfig("digitalZoom", lineId, coderId);
                  if (settings != "")
                  {
                    double centerX, centerY, scaleFactor;
                    if (TryParseSettings(settings, out centerX, out centerY, out scaleFactor))
                      view.Zoom.Set(centerX, centerY, scaleFactor);
                  }
                }
                catch (Exception ex)
                {
                  Logger.Log(Logger.LogType.Warning, "Failed to apply preset zoom view settings: " + ex.Message);
                }
              }
            }
            else if (view.Type == ViewEnum.ViewTypeDewarping)
            {
              if (view.Dewarping != null)
              {
                try
                {
                  string settings = GetDigitalZoomSettingsFromConfig("dewarpingZoom", lineId, coderId);
                  if (settings != "")
                  {
                    double pan, tilt, scaleFactor;
                    if (TryParseSettings(settings, out pan, out tilt, out scaleFactor))
                    {
                      view.Dewarping.Enabled = true;
                      view.Dewarping.Set(pan, tilt, scaleFactor);
                    }
                  }
                }
                catch (Exception ex)
                {
                  Logger.Log(Logger.LogType.Warning, "Failed to apply preset dewarping view settings: " + ex.Message);
                }
              }
            }
          }
          //
          DigitalZoomPersistenceMode digitalZoomPersistenceMode = GetDigitalZoomPersistenceMode(false);
          if (digitalZoomPersistenceMode != DigitalZoomPersistenceMode.NotStored)
          {
            if (view.Type == ViewEnum.ViewTypeDigital)
            {
              if (view.Zoom != null)
              {
                try
                {
                  string settings = GetDigitalZoomSettingsFromConfig(digitalZoomPersistenceMode, "digitalZoom", lineId, coderId);
                  if (settings != "")
                  {
                    double centerX, centerY, scaleFactor;
                    if (TryParseSettings(settings, out centerX, out centerY, out scaleFactor))
                      view.Zoom.Set(centerX, centerY, scaleFactor);
                  }
                }
                catch (Exception ex)
                {
                  Logger.Log(Logger.LogType.Warning, "Failed to apply previous zoom view settings: " + ex.Message);
                }
              }
            }
            else if (view.Type == ViewEnum.ViewTypeDewarping)
            {
              if (view.Dewarping != null)
              {
                try
                {
                  string settings = GetDigitalZoomSettingsFromConfig(digitalZoomPersistenceMode, "dewarpingZoom", lineId, coderId);
                  if (settings != "")
                  {
                    double pan, tilt, scaleFactor;
                    if (TryParseSettings(settings, out pan, out tilt, out scaleFactor))
                    {
                      view.Dewarping.Enabled = true;
                      view.Dewarping.Set(pan, tilt, scaleFactor);
                    }
                  }
                }
                catch (Exception ex)
                {
                  Logger.Log(Logger.LogType.Warning, "Failed to apply previous dewarping view settings: " + ex.Message);
                }
              }
            }
          }
          //
          UpdateZoomSettingsInConfig(view, GetDigitalZoomPersistenceMode(false), TryGetCameraKey(), Int32.MinValue);
        }
      }
    }

    /// <summary>
    /// Parses three space-separated numbers such as "0.500000 0.500000 1.000000", the F6 format
    /// written elsewhere in this class; extra words are ignored, and fewer than three words or any
    /// unparsable word returns false. Double.TryParse and String.Format both use the current
    /// culture, so values round-trip under the same culture.
    /// </summary>
    private bool TryParseSettings(string settings, out double a, out double b, out double c)
    {
      a = 0; b = 0; c = 0;
      String[] words = settings.Split(new char[] { ' ' });
      if (words == null)
        return false;
      if (words.Length < 3)
        return false;
      if (!Double.TryParse(words[0], out a))
        return false;
      if (!Double.TryParse(words[1], out b))
        return false;
      if (!Double.TryParse(words[2], out c))
        return false;
      return true;
    }

    /// <summary>
    /// Writes the formatted view settings to up to three Config places, each skipped when the value
    /// equals the last one written there. The current value goes under line/coder; a persisted copy
    /// depends on the mode (per source hash, per line/coder plus hash, or per camera key when one
    /// is known); and, for any stored mode, a per-favorite copy is written when favoriteKey is 0 or
    /// more.
    /// </summary>
    private void StoreDigitalZoomSettingsInConfig(DigitalZoomPersistenceMode digitalZoomPersistenceMode, string settingsType, 
      string settings, int cameraKey, int favoriteKey, int lineId, int coderId)
    {
      if (settings != m_previousSettings)
      {
        Config.SetString(String.Format("line{0}/coder{1}/{2}", lineId, coderId, settingsType), settings, false);
        m_previousSettings = settings;
      }
      //
      if (digitalZoomPersistenceMode == DigitalZoomPersistenceMode.PerSource)
      {
        //per source (for now irrespective of the connection type: e.g. DC1394/RTSP/ONVIF/GCA)
        if (settings != m_previousPersistedSettingsPerSource)
        {
          Config.SetString(String.Format("streamDZSettings/ID_{0}/{1}", Source.Hash, settingsType), settings, false);
          m_previousPersistedSettingsPerSource = settings;
        }
      }
      else if (digitalZoomPersistenceMode == DigitalZoomPersistenceMode.PerSourceAndSink)
      {
        //per source and/or sink (for now irrespective of the connection type: e.g. DC1394/RTSP/ONVIF/GCA)
        if (settings != m_previousPersistedSettingsPerSourceAndSink)
        {
          Config.SetString(String.Format("streamDZSettings/ID_{0}_{1}_{2}/{3}", lineId, coderId, Source.Hash, settingsType), settings, false);
          m_previousPersistedSettingsPerSourceAndSink = settings;
        }
      }
      else if (digitalZoomPersistenceMode == DigitalZoomPersistenceMode.PerCameraKey)
      {
        //per camera key
        if (settings != m_previousPersistedSettingsPerCameraKey)
        {
          // Without a camera key, the last-written value is not updated either, so the write is
          // attempted again on the next call.
          if (cameraKey >= 0)
          {
            Config.SetString(String.Format("streamDZSettings/ID_{0}/{1}", cameraKey, settingsType), settings, false);
            m_previousPersistedSettingsPerCameraKey = settings;
          }
        }
      }
      if (digitalZoomPersistenceMode != DigitalZoomPersistenceMode.NotStored)
      {
        //per favorite and source togehter
        if (settings != m_previousPersistedSettingsPerFavorite)
        {
          if (favoriteKey >= 0)
          {
            Config.SetString(String.Format("streamDZSettings/ID_{0}_{1}_{2}/{3}", favoriteKey, lineId, coderId, settingsType), settings, false);
            m_previousPersistedSettingsPerFavorite = settings;
          }
        }
      }
    }

    /// <summary>
    /// Captures the current view as "x y scale" with six decimals and stores it. On a switch
    /// between digital zoom and dewarping, the other type's line/coder entry is cleared and every
    /// last-written value is set to "-", which no formatted setting can equal, so the next store
    /// writes everything again. A view of neither type clears both entries and leaves
    /// m_previousSettings empty, so later calls skip the clearing.
    /// </summary>
    private void UpdateZoomSettingsInConfig(IView view, 
      DigitalZoomPersistenceMode digitalZoomPersistenceMode, int cameraKey, int favoriteKey)
    {
      int lineId; int coderId;
      lock (m_mutex)
      {
        lineId = m_tile.LineId;
        coderId = m_tile.CoderId;
      }

      if (view.Type == ViewEnum.ViewTypeDigital)
      {
        if ((int)view.Type != m_previousViewType)
        { //coming from dewarping
          Config.SetString(String.Format("line{0}/coder{1}/dewarpingZoom", lineId, coderId), "", false);
          m_previousViewType = (int)view.Type;
          //
          m_previousSettings = "-";
          m_previousPersistedSettingsPerSource = "-";
          m_previousPersistedSettingsPerSourceAndSink = "-";
          m_previousPersistedSettingsPerFavorite = "-";
          m_previousPersistedSettingsPerCameraKey = "-";
        }
        string currentSettings = "";
        if (view.Zoom != null)
          currentSettings = String.Format("{0:F6} {1:F6} {2:F6}", view.Zoom.CenterX, view.Zoom.CenterY, view.Zoom.Scale);
        if (currentSettings != "")
          StoreDigitalZoomSettingsInConfig(digitalZoomPersistenceMode, "digitalZoom", currentSettings, cameraKey, favoriteKey, lineId, coderId);
      }
      else if (view.Type == ViewEnum.ViewTypeDewarping)
      {
        if ((int)view.Type != m_previousViewType)
        { //coming from digital
          Config.SetString(String.Format("line{0}/coder{1}/digitalZoom", lineId, coderId), "", false);
          m_previousViewType = (int)view.Type;
          //
          m_previousSettings = "-";
          m_previousPersistedSettingsPerSource = "-";
          m_previousPersistedSettingsPerSourceAndSink = "-";
          m_previousPersistedSettingsPerFavorite = "-";
          m_previousPersistedSettingsPerCameraKey = "-";
        }
        string currentSettings = "";
        if (view.Dewarping != null)
        {
          // A disabled dewarping view produces no settings string, so nothing is stored while
          // dewarping is off.
          if (view.Dewarping.Enabled)
            currentSettings = String.Format("{0:F6} {1:F6} {2:F6}", view.Dewarping.Pan, view.Dewarping.Tilt, view.Dewarping.Scale);
        }
        if (currentSettings != "")
          StoreDigitalZoomSettingsInConfig(digitalZoomPersistenceMode, "dewarpingZoom", currentSettings, cameraKey, favoriteKey, lineId, coderId);
      }
      else
      {
        if ((int)view.Type != m_previousViewType || m_previousSettings != "")
        {
          Config.SetString(String.Format("line{0}/coder{1}/dewarpingZoom", lineId, coderId), "", false);
          Config.SetString(String.Format("line{0}/coder{1}/digitalZoom", lineId, coderId), "", false);
        }
        m_previousViewType = 0;
        m_previousSettings = "";
        m_previousPersistedSettingsPerSource = "-";
        m_previousPersistedSettingsPerSourceAndSink = "-";
        m_previousPersistedSettingsPerFavorite = "-";
        m_previousPersistedSettingsPerCameraKey = "-";
      }
    }

    /// <summary>
    /// Wall-clock time of the last periodic save, used by OverlayTimer_Tick to save at most about
    /// once a second.
    /// </summary>
    private DateTime m_updateZoomSettingsInConfigSystemTime = DateTime.MinValue;
    /// <summary>
    /// Last one-shot line/coder settings read from Config by GetDigitalZoomSettingsFromConfig,
    /// reused until a new value is read or a persisted mode clears it.
    /// </summary>
    private string m_cachedSettings = "";
    /// <summary>
    /// Last view type seen by UpdateZoomSettingsInConfig as an int, 0 after a view that is neither
    /// digital nor dewarping; a mismatch triggers the reset of the fields below.
    /// </summary>
    private int m_previousViewType = 0;
    private string m_previousSettings = "";
    private string m_previousPersistedSettingsPerSource = "";
    private string m_previousPersistedSettingsPerSourceAndSink = "";
    private string m_previousPersistedSettingsPerFavorite = "";
    private string m_previousPersistedSettingsPerCameraKey = "";

    private DigitalZoomPersistenceMode m_digitalZoomPersistenceMode = DigitalZoomPersistenceMode.NotStored;
    private DateTime m_digitalZoomPersistenceModeSystemTime = DateTime.MinValue;

    /// <summary>
    /// Rereads the persistence mode from Config at most once per second unless force is true; a
    /// missing entry means NotStored.
    /// </summary>
    private DigitalZoomPersistenceMode GetDigitalZoomPersistenceMode(bool force)
    {
      DateTime system = DateTime.Now;
      if (force || (system - m_digitalZoomPersistenceModeSystemTime).TotalSeconds > 1)
      {
        m_digitalZoomPersistenceMode = (DigitalZoomPersistenceMode)Config.GetInt32("digitalZoomPersistenceMode", (int)DigitalZoomPersistenceMode.NotStored);
        m_digitalZoomPersistenceModeSystemTime = system;
      }
      return m_digitalZoomPersistenceMode;
    }

    /// <summary>
    /// Returns the tile's camera key when it is 0 or more, and Int32.MinValue otherwise, which
    /// StoreDigitalZoomSettingsInConfig treats as no key.
    /// </summary>
    private int TryGetCameraKey()
    {
      int cameraKey = Int32.MinValue;
      if (m_tile != null)
      {
        if (m_tile.TileInfo != null)
        {
          if (m_tile.TileInfo.CameraKey >= 0)
            cameraKey = m_tile.TileInfo.CameraKey;
        }
      }
      return cameraKey;
    }

    private DateTime m_getSensitivitySystemTime = DateTime.MinValue;
    private double m_sensitivityP = 50;
    private double m_sensitivityT = 50;
    private double m_sensitivityZ = 50;
    private double m_sensitivityI = 50;
    private double m_sensitivityF = 50;

    /// <summary>
    /// Sensitivities are reread from Config at most every 10 s, each defaulting to 100. The first
    /// call always reads, because the timestamp starts at MinValue, so the initial values of 50 are
    /// never returned.
    /// </summary>
    private void GetSensitivityPTZIF(out double sensitivityP, out double sensitivityT, out double sensitivityZ, out double sensitivityI, out double sensitivityF)
    {
      DateTime nowDateTime = DateTime.Now;
      if ((nowDateTime - m_getSensitivitySystemTime).TotalSeconds > 10)
      {
        m_sensitivityP = Config.GetInt32("ptzifSensitivity/p", 100);
        m_sensitivityT = Config.GetInt32("ptzifSensitivity/t", 100);
        m_sensitivityZ = Config.GetInt32("ptzifSensitivity/z", 100);
        m_sensitivityI = Config.GetInt32("ptzifSensitivity/i", 100);
        m_sensitivityF = Config.GetInt32("ptzifSensitivity/f", 100);
        m_getSensitivitySystemTime = nowDateTime;
      }
      sensitivityP = m_sensitivityP;
      sensitivityT = m_sensitivityT;
      sensitivityZ = m_sensitivityZ;
      sensitivityI = m_sensitivityI;
      sensitivityF = m_sensitivityF;
    }

    /// <summary>
    /// Limits a speed to -100..100; for example, 1.5 times sensitivity 100 gives 150, which is sent
    /// as 100.
    /// </summary>
    private double ClipSpeed(double speed)
    {
      if (speed > 100)
        return 100;
      else if (speed < -100)
        return -100;
      else
        return speed;
    }

    /// <summary>
    /// Sends one all-zero command only while a pan, tilt or zoom speed is still recorded as
    /// non-zero.
    /// </summary>
    public void StopPTZIF()
    {
      if (m_panSpeed != 0 || m_tiltSpeed != 0 || m_zoomSpeed != 0)
        SetPTZIF(0, 0, 0, 0, 0);
    }

    private bool m_videoFreeze = false;

    /// <summary>
    /// Drives continuous pan, tilt, zoom, iris and focus, each input scaled by its sensitivity and
    /// clipped to -100..100; for example, pan 0.5 with sensitivity 100 sends 50. PTZIFSpeedsChanged
    /// fires before the freeze check, so listeners see requests even while video is frozen, when
    /// nothing is sent but true is returned. Returns false when there is no view or controller, or
    /// on an outer exception.
    /// </summary>
    public bool SetPTZIF(double pan, double tilt, double zoom, double iris, double focus)
    {
      if (m_cameo == null)
        return false;
      //
      int lineId; int coderId;
      lock (m_mutex)
      {
        lineId = m_tile.LineId;
        coderId = m_tile.CoderId;
      }
      if (PTZIFSpeedsChanged != null)
        PTZIFSpeedsChanged(lineId, coderId, pan, tilt, zoom, iris, focus);
      //
      if (m_videoFreeze == true)
        return true;
      //
      try
      {
        IView view = m_cameo.View as IView;
        if (view == null)
          return false;
        if (view != null)
        {
          bool stop = false;
          if (view.Type == ViewEnum.ViewTypeDewarping)
          {
            if (view.Dewarping != null)
            {
              // Zooming in on a dewarping view that is off turns dewarping on at scale 0.801, just
              // above the 0.8 below which OverlayTimer_Tick switches it off again.
              if (!view.Dewarping.Enabled && zoom > 0)
              {
                view.Dewarping.Enabled = true;
                view.Dewarping.Set(0, 0, 0.801);
                UpdateZoomSettingsInConfig(view, GetDigitalZoomPersistenceMode(false), TryGetCameraKey(), Int32.MinValue);
              }
              // While dewarping stays off, stop is true and the PTZ call below is skipped unless
              // some speed is still recorded as non-zero.
              stop = !view.Dewarping.Enabled;
            }
          }
          //
          ICameraController3 cameraController = view.CameraController as ICameraController3;
          if (cameraController == null)
            return false;
          if (cameraController != null)
          {
            double sensitivityP; double sensitivityT; double sensitivityZ; double sensitivityI; double sensitivityF;
            GetSensitivityPTZIF(out sensitivityP, out sensitivityT, out sensitivityZ, out sensitivityI, out sensitivityF);
            if (m_ptzSupported)
            {
              try
              {
                // Domes get smoothness 0 before any manual movement; m_appliedSmoothness keeps
                // this from being repeated for every command.
                if (m_isDome && m_appliedSmoothness != 0)
                  ApplySmoothness(0);
                //
                int tryPanSpeed = (int)ClipSpeed(pan * sensitivityP);
                int tryTiltSpeed = (int)ClipSpeed(tilt * sensitivityT);
                int tryZoomSpeed = (int)ClipSpeed(zoom * sensitivityZ);
                //to prevent getting stuck in a full speed zoom, reset is required first
                if (!stop || m_panSpeed != 0 || m_tiltSpeed != 0 || m_zoomSpeed != 0)
                {
                  cameraController.PTZ(tryPanSpeed, tryTiltSpeed, tryZoomSpeed, Bosch.VideoSDK.Live.PTZModeEnum.ePTZcontPattern);
                  // Speeds are recorded only after the controller accepted them, which StopPTZIF
                  // relies on.
                  m_panSpeed = tryPanSpeed;
                  m_tiltSpeed = tryTiltSpeed;
                  m_zoomSpeed = tryZoomSpeed;
                }
                //
                UpdateZoomSettingsInConfig(view, GetDigitalZoomPersistenceMode(false), TryGetCameraKey(), Int32.MinValue);
              }
              catch
              {
                Logger.Log(Logger.LogType.Warning, "PTZ is not supported");
                m_ptzSupported = false;
              }
            }
            if (m_irisSupported)
            {
              try
              {
                if (m_isDome && m_appliedSmoothness != 0)
                  ApplySmoothness(0);
                //
                cameraController.Iris((int)ClipSpeed(iris * sensitivityI));
              }
              catch
              {
                Logger.Log(Logger.LogType.Warning, "Iris is not supported");
                m_irisSupported = false;
              }
            }
            if (m_focusSupported)
            {
              try
              {
                if (m_isDome && m_appliedSmoothness != 0)
                  ApplySmoothness(0);
                //
                cameraController.Focus((int)ClipSpeed(focus * sensitivityF));
              }
              catch
              {
                Logger.Log(Logger.LogType.Warning, "Focus is not supported");
                m_focusSupported = false;
              }
            }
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
    /// Domes outside a dewarping view use the camera's own presets. All other views emulate presets
    /// by saving or loading their digital zoom or dewarping settings in Config under Source.Hash
    /// and the preset index modulo 10. Negative presets return false, and so does a load whose
    /// stored settings cannot be parsed.
    /// </summary>
    public bool SetPreset(bool store, int preset)
    {
      if (m_cameo == null)
        return false;
      if (preset < 0)
        return false;
      try
      {
        IView view = m_cameo.View as IView;
        if (view == null)
          return false;
        if (m_isDome && view.Type != ViewEnum.ViewTypeDewarping)
        {
          ICameraController3 cameraController = view.CameraController as ICameraController3;
          if (cameraController == null)
            return false;
          if (cameraController != null)
          {
            if (store)
            {
              if (m_storePresetSupported)
              {
                try
                {
                  cameraController.SetPreset(preset);
                }
                catch
                {
                  Logger.Log(Logger.LogType.Warning, "Store preset is not supported");
                  m_storePresetSupported = false;
                }
              }
            }
            else
            {
              if (m_gotoPresetSupported)
              {
                try
                {
                  cameraController.GotoPreset(preset);
                }
                catch
                {
                  Logger.Log(Logger.LogType.Warning, "Goto preset is not supported");
                  m_gotoPresetSupported = false;
                }
              }
            }
          }
        }
        else
        {
          int maxPresets = 10; // Cameo system define
          int realPreset = preset % maxPresets; // emulation: always modulo preset count ONVIF

          if (store) // save view
          {
            String viewType = "";
            String settings = "";
            if (view.Type == ViewEnum.ViewTypeDigital)
            {
              if (view.Zoom != null)
              {
                try
                {
                  viewType = "digitalZoom";
                  settings = String.Format("{0:F6} {1:F6} {2:F6}", view.Zoom.CenterX, view.Zoom.CenterY, view.Zoom.Scale);
                }
                catch (Exception ex)
                {
                  Logger.Log(Logger.LogType.Warning, "Failed to store zoom view settings: " + ex.Message);
                }
              }
            }
            else if (view.Type == ViewEnum.ViewTypeDewarping)
            {
              if (view.Dewarping != null)
              {
                try
                {
                  viewType = "dewarpingZoom";
                  if (view.Dewarping.Enabled)
                    settings = String.Format("{0:F6} {1:F6} {2:F6}", view.Dewarping.Pan, view.Dewarping.Tilt, view.Dewarping.Scale);
                }
                catch (Exception ex)
                {
                  Logger.Log(Logger.LogType.Warning, "Failed to store dewarping view settings: " + ex.Message);
                }
              }
            }
            else
              return false;
            if (viewType != "")
            {
              if (m_source != null)
                m_source.Preset = realPreset;

              // Stored under streamDZSettings/ID_{hash}_{preset}; for example, preset 13 on a
              // source with hash H is saved as preset 3 under ID_H_3. A disabled dewarping view
              // stores an empty string, which a later load treats like a preset never saved.
              Config.SetString(String.Format("streamDZSettings/ID_{0}_{1}/{2}", Source.Hash, realPreset, viewType), settings, false);
            }
          }
          else
          { // load view
            if (view.Type == ViewEnum.ViewTypeDigital)
            {
              if (view.Zoom != null)
              {
                String settings = Config.GetString(String.Format("streamDZSettings/ID_{0}_{1}/digitalZoom", Source.Hash, realPreset), "");
                try
                {
                  if (settings == "") // preset has not been changed, return to centered view
                    view.Zoom.Set(0.5, 0.5, 1.0);
                  else
                  {
                    Double centerX; Double centerY; Double scaleFactor;
                    if (TryParseSettings(settings, out centerX, out centerY, out scaleFactor))
                    {
                      if (m_source != null)
                        m_source.Preset = realPreset;

                      view.Zoom.Set(centerX, centerY, scaleFactor);
                    }
                    else
                      return false;
                  }
                }
                catch (Exception ex)
                {
                  Logger.Log(Logger.LogType.Warning, "Failed to apply stored zoom view settings: " + ex.Message);
                }
              }
            }
            else if (view.Type == ViewEnum.ViewTypeDewarping)
            {
              if (view.Dewarping != null)
              {
                String settings = Config.GetString(String.Format("streamDZSettings/ID_{0}_{1}/dewarpingZoom", Source.Hash, realPreset), "");
                try
                {
                  if (settings == "") // preset has not been changed, return to centered view
                  {
                    view.Dewarping.Set(0, 0, 0);
                    view.Dewarping.Enabled = false;
                  }
                  else
                  {
                    Double pan; Double tilt; Double scaleFactor;
                    if (TryParseSettings(settings, out pan, out tilt, out scaleFactor))
                    {
                      if (m_source != null)
                        m_source.Preset = realPreset;

                      view.Dewarping.Enabled = true;
                      view.Dewarping.Set(pan, tilt, scaleFactor);
                    }
                    else
                      return false;
                  }
                }
                catch (Exception ex)
                {
                  Logger.Log(Logger.LogType.Warning, "Failed to apply stored dewarping view settings: " + ex.Message);
                }
              }
            }
            else
              return false;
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
    /// Relays are addressed with the one-based index directly, after checking that it lies in
    /// 1..Count, and disabled relays are skipped. The inner catch only logs and clears
    /// m_relaySupported, so a failed relay call still returns true, and once the flag is cleared
    /// the method does nothing and returns true.
    /// </summary>
    public bool SetRelayState(int oneBasedIndex, bool state)
    {
      try
      {
        if (m_relaySupported)
        {
          try
          {
            if (m_deviceProxy != null)
            {
              if (m_deviceProxy.Relays != null)
              {
                if (oneBasedIndex > 0 && oneBasedIndex <= m_deviceProxy.Relays.Count)
                {
                  if (m_deviceProxy.Relays[oneBasedIndex].Enabled)
                    m_deviceProxy.Relays[oneBasedIndex].SetState(state);
                }
              }
            }
          }
          catch
          {
            Logger.Log(Logger.LogType.Warning, "Relay is not supported");
            m_relaySupported = false;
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
    /// For playback, freezing is a pause: SetPlaybackSpeed(0, 0) stops playback and the old speed
    /// is put back into m_playbackSpeed, so unfreezing resumes at that speed. Live video uses
    /// Cameo's frame freeze. m_videoFreeze changes only on success, and while it is set SetPTZIF
    /// sends nothing.
    /// </summary>
    public bool Freeze(bool video, bool vca)
    {
      if (m_cameo == null)
        return false;
      if (m_source == null)
        return false;
      try
      {
        if (m_source.Recording)
        {
          if (video)
          {
            int playbackSpeed = m_playbackSpeed;
            SetPlaybackSpeed(0, 0);
            m_playbackSpeed = playbackSpeed;
          }
          else
            SetPlaybackSpeed(0, m_playbackSpeed);
        }
        else
        {
          m_cameo.FreezeFrame(video, vca);
        }
      }
      catch (Exception ex)
      {
        Logger.Log(Logger.LogType.Warning, "Freeze problem: " + ex.Message);
        return false;
      }
      m_videoFreeze = video;
      return true;
    }

    /// <summary>
    /// Only reports the requested recording mode to listeners with this tile's ids; nothing is sent
    /// to the device here.
    /// </summary>
    public bool SetRecordingMode(int recordingMode)
    {
      if (m_cameo == null)
        return false;
      if (m_source == null)
        return false;
      if (RecordingModeChanged != null)
      {
        int lineId; int coderId;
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
    /// Only relays the keyboard event code to listeners with this tile's ids.
    /// </summary>
    public bool NotifyPTZKeyboardEvent(int ptzKeyboardEvent)
    {
      if (m_cameo == null)
        return false;
      if (m_source == null)
        return false;
      if (PTZKeyboardEventAvailable != null)
      {
        int lineId; int coderId;
        lock (m_mutex)
        {
          lineId = m_tile.LineId;
          coderId = m_tile.CoderId;
        }
        Logger.Log(Logger.LogType.Debug, "Firing ptz keyboard event available ({0}, {1}, {2})", lineId, coderId, ptzKeyboardEvent);
        PTZKeyboardEventAvailable(lineId, coderId, ptzKeyboardEvent);
      }
      return true;
    }

    /// <summary>
    /// The speed is stored before any check, so it is remembered even with nothing connected, and
    /// PlaybackSpeedChanged fires before the controller and stream are checked. A non-zero steps
    /// value steps the video data stream by that count after Play.
    /// </summary>
    public bool SetPlaybackSpeed(int steps, int playbackSpeed)
    {
      if (m_playbackSpeed != playbackSpeed)
        Logger.Log(Logger.LogType.Debug, "Playback: Setting new playback speed {0}", playbackSpeed);
      m_playbackSpeed = playbackSpeed;
      //
      if (m_cameo == null)
        return false;
      if (m_source == null)
        return false;
      //
      if (PlaybackSpeedChanged != null)
      {
        int lineId; int coderId;
        lock (m_mutex)
        {
          lineId = m_tile.LineId;
          coderId = m_tile.CoderId;
        }
        Logger.Log(Logger.LogType.Debug, "Playback: Firing playback speed changed event in set playback speed ({0}, {1}, {2})", lineId, coderId, m_playbackSpeed);
        PlaybackSpeedChanged(lineId, coderId, m_playbackSpeed);
      }
      //
      if (m_playbackController == null)
        return false;
      if (m_source.VideoDataStream == null)
        return false;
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

    /// <summary>
    /// The requested time is kept as the external seek time even when no controller is ready, and
    /// SeekTimeUtc prefers it over the internal one. Seeking does not update PlaybackTimeUtc; that
    /// follows from the playback time events.
    /// </summary>
    public bool SetPlaybackTime(DateTime playbackTimeUtc)
    {
      if (m_cameo == null)
        return false;
      if (m_source == null)
        return false;
      m_externalSeekTimeUtc = playbackTimeUtc;
      if (m_playbackController == null)
        return false;
      if (m_source.VideoDataStream == null)
        return false;
      //
      if (PlaybackTimeUtc != playbackTimeUtc)
      {
        int lineId; int coderId;
        lock (m_mutex)
        {
          lineId = m_tile.LineId;
          coderId = m_tile.CoderId;
        }
        Logger.Log(Logger.LogType.Debug, "Playback: Setting new playback time {0} at line {1}, coder {2}",
          GenericLogger.GetTimeStamp(playbackTimeUtc), lineId, coderId);
      }
      try
      {
        Time64 newTime = new Time64();
        newTime.UTC = playbackTimeUtc;
        m_playbackController.Seek(newTime);
      }
      catch
      {
        return false;
      }
      return true;
    }

    private DateTime m_playbackTimeUtc = DateTime.MinValue;
    private DateTime m_internalSeekTimeUtc = DateTime.MinValue;
    private DateTime m_externalSeekTimeUtc = DateTime.MinValue;

    /// <summary>
    /// Every set raises PlaybackTimeChanged, even when the value is unchanged; DoSkip writes the
    /// backing field instead, so no event is raised there.
    /// </summary>
    private DateTime PlaybackTimeUtc
    {
      get
      {
        return m_playbackTimeUtc;
      }
      set
      {
        m_playbackTimeUtc = value;
        if (PlaybackTimeChanged != null)
        {
          int lineId; int coderId;
          lock (m_mutex)
          {
            lineId = m_tile.LineId;
            coderId = m_tile.CoderId;
          }
          PlaybackTimeChanged(lineId, coderId, m_playbackTimeUtc);
        }
      }
    }

    private DateTime SeekTimeUtc
    {
      get
      {
        if (m_externalSeekTimeUtc != DateTime.MinValue)
          return m_externalSeekTimeUtc;
        else
          return m_internalSeekTimeUtc;
      }
    }

    /// <summary>
    /// Reference date for turning DateTimes into millisecond keys for the interval dictionaries;
    /// for example, 2000-01-01 00:00:10 becomes 10000.
    /// </summary>
    private DateTime m_2000 = new DateTime(2000, 1, 1, 0, 0, 0);

    private long GetMillisecondsSince2000(DateTime time)
    {
      return (long)(time - m_2000).TotalMilliseconds;
    }

    /// <summary>
    /// Jumps skip recorded intervals away from the current playback time, using the cached search
    /// results. Moving forward or paused, the current interval is the last one starting at or
    /// before the playback time, and the seek goes to a start time. In reverse, it is the first of
    /// the trailing intervals ending after the playback time, and the seek goes to an end time.
    /// Targets outside the list are clamped and the overflow is returned in remainingSkip; false
    /// means no intervals are cached.
    /// </summary>
    private bool DoSkip(int skip, out int remainingSkip)
    {
      remainingSkip = 0;
      //
      if (m_intervalStartTimesUtc.Count > 0)
      {
        long playbackTimeMs = GetMillisecondsSince2000(PlaybackTimeUtc);
        Time64 time = new Time64();
        //
        if (m_playbackSpeed >= 0)
        {
          List<long> intervalStartTimesMs = new List<long>(m_intervalStartTimesUtc.Keys);
          int currentIndex = 0;
          for (int i = 0; i < intervalStartTimesMs.Count; i++)
          {
            if (intervalStartTimesMs[i] <= playbackTimeMs)
              currentIndex = i;
            else
              break;
          }
          // Example: starts at 0, 10000 and 20000 ms, playback at 15000 and skip +3 give current
          // index 1 and target 4, which is clamped to 2 with remainingSkip 2.
          int index = currentIndex + skip;
          if (index < 0)
          {
            remainingSkip = index;
            index = 0;
            Logger.Log(Logger.LogType.Debug,
              "Playback: Clipping skip count {0} (remaining skip {1}), target index is {2} (current index: {3})",
              skip, remainingSkip, index, currentIndex);
          }
          else if (index >= intervalStartTimesMs.Count)
          {
            int lastIndex = intervalStartTimesMs.Count - 1;
            remainingSkip = index - lastIndex;
            index = lastIndex;
            Logger.Log(Logger.LogType.Debug,
              "Playback: Clipping skip count {0} (remaining skip {1}), target index is {2} (current index: {3})",
              skip, remainingSkip, index, currentIndex);
          }
          time.UTC = m_intervalStartTimesUtc[intervalStartTimesMs[index]];
          Logger.Log(Logger.LogType.Debug,
            "Playback: Skip in {0}, seeking to start time {1} (UTC) of interval with index {2} (current index: {3})",
            m_playbackSpeed == 0 ? "pause mode" : "forward direction",
            GenericLogger.GetTimeStamp(time.UTC), index, currentIndex);
        }
        else
        {
          List<long> intervalEndTimesMs = new List<long>(m_intervalEndTimesUtc.Keys);
          int currentIndex = 0;
          // Scans from the end while end times lie after the playback time; for example, ends at
          // 10000, 20000 and 30000 with playback at 15000 stop at index 1, so skip -1 seeks to the
          // end at 10000. If no end lies after the playback time, the index stays 0.
          for (int i = intervalEndTimesMs.Count - 1; i >= 0; i--)
          {
            if (intervalEndTimesMs[i] > playbackTimeMs)
              currentIndex = i;
            else
              break;
          }
          int index = currentIndex + skip;
          if (index < 0)
          {
            remainingSkip = index;
            index = 0;
            Logger.Log(Logger.LogType.Debug,
              "Playback: Clipping skip count {0} (remaining skip {1}), target index is {2} (current index: {3})",
              skip, remainingSkip, index, currentIndex);
          }
          else if (index >= intervalEndTimesMs.Count)
          {
            int lastIndex = intervalEndTimesMs.Count - 1;
            remainingSkip = index - lastIndex;
            index = lastIndex;
            Logger.Log(Logger.LogType.Debug,
              "Playback: Clipping skip count {0} (remaining skip {1}), target index is {2} (current index: {3})",
              skip, remainingSkip, index, currentIndex);
          }
          time.UTC = m_intervalEndTimesUtc[intervalEndTimesMs[index]];
          Logger.Log(Logger.LogType.Debug,
            "Playback: Skip in reverse direction, seeking to end time {0} (UTC) of interval with index {1} (current index: {2})",
            GenericLogger.GetTimeStamp(time.UTC), index, currentIndex);
        }
        m_playbackController.Seek(time);
        m_systemTimeThresholdForAcceptingPlaybackTimes = DateTime.Now + TimeSpan.FromSeconds(2); //no playback times accepted until this
        m_playbackTimeUtc = time.UTC;
        return true;
      }
      else
      {
        Logger.Log(Logger.LogType.Debug, "Playback: Skip not possible, no intervals in cache");
        return false;
      }
    }
    #endregion

    #region .. properties ..
    /// <summary>
    /// Global smoothness shared by all displays and clamped to 0..100 by the setter; for example,
    /// 150 is stored as 100.
    /// </summary>
    private static int s_smoothness = 100;
    private static System.Collections.Generic.Dictionary<int, object[]> s_connectToData = new System.Collections.Generic.Dictionary<int, object[]>();

    public static int Smoothness
    {
      get
      {
        return s_smoothness;
      }
      set
      {
        if (value > 100)
          s_smoothness = 100;
        else if (value < 0)
          s_smoothness = 0;
        else
          s_smoothness = value;
      }
    }

    public static bool MetadataOverlayEnabled
    {
      get
      {
        return s_metadataOverlayMode != 0;
      }
    }

    public static uint MetadataOverlayMode
    {
      get
      {
        return s_metadataOverlayMode;
      }
      set
      {
        s_metadataOverlayMode = value;
        if (MetadataOverlayModeChanged != null)
          MetadataOverlayModeChanged();
      }
    }

    [NonSerialized]
    private static object s_deviceProxiesMutex = new object();

    [NonSerialized]
    private static ProxyCollection s_deviceProxies = null;

    /// <summary>
    /// Created lazily on first use under s_deviceProxiesMutex, so all displays share one
    /// ProxyCollection and concurrent first calls still create only one.
    /// </summary>
    public static ProxyCollection DeviceProxies
    {
      get
      {
        lock (s_deviceProxiesMutex)
        {
          if (s_deviceProxies == null)
            s_deviceProxies = new ProxyCollection();
          return s_deviceProxies;
        }
      }
    }

    private static System.Windows.Forms.Timer s_unveilTimer = null;

    [NonSerialized]
    private static System.Collections.Generic.List<int> s_panoramaCameras = null;

    /// <summary>
    /// Minimum time between two freeze comparisons in OverlayTimer_Tick.
    /// </summary>
    public static int FreezeCheckIntervalMs = 10000;
    public static bool KeepAspectRatio = true;

    /// <summary>
    /// Timestamps on or before this date never count as frozen.
    /// </summary>
    [NonSerialized]
    private static DateTime s_minTimestamp = new DateTime(2000, 1, 1, 0, 0, 0);

    private static System.Guid LogicalChannelType_Video = new Guid("C22856B1-AF2D-456F-87D4-1D29AA00B5E9");
    private static System.Guid LogicalChannelType_Vcd   = new Guid("2EE646E2-9BEB-4CEC-B681-F64B1CF2541D");

    private static int s_videoSdkVersion = 0;

    public AxCameo AxCameoControl
    {
      get
      {
        return m_axCameo;
      }
    }

    /// <summary>
    /// True only when the ActiveX host, the Cameo object and the audio receiver all exist and no
    /// initialization error was recorded.
    /// </summary>
    public bool Initialized
    {
      get
      {
        return m_axCameo != null && m_cameo != null && m_audioReceiver != null && !m_initializationError;
      }
    }

    [NonSerialized]
    private static object s_triggerD3D11DeviceResetMutex = new object();

    [NonSerialized]
    private static bool s_triggerD3D11DeviceReset = false;

    private static ulong s_videoStreamCount = 0;

    private static bool s_globalMuteState = false;

    /// <summary>
    /// Only stores the flag; it takes effect the next time DecodeAudio is set.
    /// </summary>
    public static bool GlobalMuteState
    {
      set
      {
        s_globalMuteState = value;
      }
    }

    private int m_audioVolume = 0;

    /// <summary>
    /// Sets the stream volume to 100 or 0, but to 0 whenever global mute is on; the chosen volume
    /// is remembered even when no audio stream exists.
    /// </summary>
    public bool DecodeAudio
    {
      set
      {
        if (value)
          m_audioVolume = 100;
        else
          m_audioVolume = 0;
        if (m_source != null)
        {
          try
          {
            if (m_source.AudioDataStream != null)
              m_source.AudioDataStream.Volume = s_globalMuteState ? 0 : m_audioVolume;
          }
          catch (Exception ex)
          {
            Britetec.Util.ErrorHandler.CheckException(ex, @"Error setting audio volume");
          }
        }
      }
    }

    private DisplayStateEnum m_displayState = DisplayStateEnum.Idle;
    private string m_displayStateMessage = "";

    public DisplayStateEnum State
    {
      get
      {
        return m_displayState;
      }
    }

    public string StateMessage
    {
      get
      {
        return m_displayStateMessage;
      }
    }

    /// <summary>
    /// Returns to Idle without raising StateChanged; the Source setter raises it afterwards when
    /// needed.
    /// </summary>
    public void ResetState()
    {
      m_displayState = DisplayStateEnum.Idle;
      m_displayStateMessage = "";
    }

    /// <summary>
    /// Raises the instance event first and then the static one with the tile's ids, both on the
    /// calling thread.
    /// </summary>
    private void FireStateChanged()
    {
      if (StateChanged != null)
        StateChanged(this, EventArgs.Empty);
      //
      if (DisplayStateChanged != null)
      {
        int lineId; int coderId;
        lock (m_mutex)
        {
          lineId = m_tile.LineId;
          coderId = m_tile.CoderId;
        }
        DisplayStateChanged(lineId, coderId, m_displayState, m_displayStateMessage);
      }
    }

    private SourceInfo m_source = null;

    /// <summary>
    /// Assigning a source always stops the reconnect, overlay and first-frame timers and
    /// disconnects the current video before m_source changes. Null clears the cached info, blanks
    /// the tile, resets the state to Idle and returns the proxy. A new source requests a proxy for
    /// its URL and ProgID; a proxy available at once is connected and kept, or returned if
    /// ConnectVideo fails, while a later answer arrives in DeviceProxies_ConnectResult and is
    /// matched by m_transactionId.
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
          m_reconnectTimer.Stop();
        m_reconnectInProgress = false;
        if (m_overlayTimer != null)
          m_overlayTimer.Stop();
        if (m_firstFrameTimer != null)
          m_firstFrameTimer.Stop();
        bool fireStateChanged;
        if (value == null)
        {
          m_cameraName = "";
          m_allowAlternativeCameraNames = true;
          m_signalState = true;
          m_motion = false;
          m_alarm = false;
          m_videoInputAlarm = false;
          m_authenticationStatus = AuthenticityEnum.AUTH_UNKNOWN;
          int lineId; int coderId;
          lock (m_mutex)
          {
            lineId = m_tile.LineId;
            coderId = m_tile.CoderId;
          }
          if (VideoTimestampChanged != null)
            VideoTimestampChanged(lineId, coderId, DateTime.MinValue, 0);
          if (CameraNameChanged != null)
            CameraNameChanged(lineId, coderId, "");
          if (VideoInputAlarmEvent != null)
            VideoInputAlarmEvent(lineId, coderId, false);
          if (FrozenStateChanged != null)
            FrozenStateChanged(lineId, coderId, false);
        }
        DisconnectVideo();
        m_source = value;
        fireStateChanged = false;
        if (m_source == null)
        {
          fireStateChanged = true;
          ResetState();
          if (m_deviceProxy != null)
            DeviceProxies.ReturnProxy(ref m_deviceProxy);
        }
        else
        {
          DeviceProxy newDeviceProxy;
          bool result = DeviceProxies.GetProxy(m_source.Url, m_source.VideoSDKConnectProgID, 
            out newDeviceProxy, out m_transactionId);
          if (result == false)
          {
            m_displayState = DisplayStateEnum.ConnectError;
            m_displayStateMessage = String.Format(
              "Device proxy of type \"{0}\" not available for {1}.",
              m_source.VideoSDKConnectProgID, ProxyCollection.GetUrlWithoutPassword(m_source.Url));
            fireStateChanged = true;
          }
          // The previous proxy is released only after the new one has been requested.
          if (m_deviceProxy != null)
            DeviceProxies.ReturnProxy(ref m_deviceProxy);
          if (newDeviceProxy != null)
          {
            if (ConnectVideo(newDeviceProxy))
              SetDeviceProxy(newDeviceProxy);
            else
              DeviceProxies.ReturnProxy(ref newDeviceProxy);
          }
        }
        if (fireStateChanged)
          FireStateChanged();
      }
    }

    /// <summary>
    /// Keeps the proxy and, if it also exposes name/value attributes, sets their Name to "LTO";
    /// GetLocalTimeOffset later parses that attribute's Value. Exceptions here are ignored.
    /// </summary>
    private void SetDeviceProxy(DeviceProxy proxy)
    {
      m_deviceProxy = proxy;
      try
      {
        m_deviceProxyAttributes = m_deviceProxy as INameValuePair;
        if (m_deviceProxyAttributes != null)
          m_deviceProxyAttributes.Name = "LTO";
      }
      catch
      {
      }
    }

    /// <summary>
    /// Every display receives every proxy result, and only the one whose m_transactionId matches
    /// acts on it. A proxy with the same plain URL is connected and kept, and refCount is
    /// incremented through the ref parameter. A URL mismatch or a null proxy puts the display into
    /// ConnectError, using the supplied message when it is not empty.
    /// </summary>
    private void DeviceProxies_ConnectResult(DeviceProxy proxy, long transactionId, ref uint refCount, string message)
    {
      if (m_transactionId == transactionId)
      {
        if (m_source != null)
        {
          if (proxy != null)
          {
            if (ProxyCollection.GetPlainURL(m_source.Url) == ProxyCollection.GetPlainURL(proxy.Info.URL))
            {
              if (ConnectVideo(proxy))
              {
                SetDeviceProxy(proxy);
                refCount++;
              }
            }
            else
            {
              m_displayState = DisplayStateEnum.ConnectError;
              m_displayStateMessage = String.Format(
                "Device proxy URL mismatch: Expected {0} instead of {1}.",
                ProxyCollection.GetUrlWithoutPassword(ProxyCollection.GetPlainURL(m_source.Url)), 
                ProxyCollection.GetUrlWithoutPassword(ProxyCollection.GetPlainURL(proxy.Info.URL)));
              FireStateChanged();
            }
          }
          else
          {
            m_displayState = DisplayStateEnum.ConnectError;
            if (message == "")
              m_displayStateMessage = String.Format(
                "Device proxy not available for {0}.", ProxyCollection.GetUrlWithoutPassword(m_source.Url));
            else
              m_displayStateMessage = message;
            FireStateChanged();
          }
        }
      }
    }

    /// <summary>
    /// Reacts only when the lost proxy is the one this display holds.
    /// </summary>
    private void DeviceProxies_ConnectionLost(DeviceProxy proxy)
    {
      if (m_deviceProxy == proxy)
      {
        m_displayState = DisplayStateEnum.ConnectError;
        m_displayStateMessage = String.Format(
          "Device proxy connection loss for {0}.", m_source != null ? ProxyCollection.GetUrlWithoutPassword(m_source.Url) : "?");
        FireStateChanged();
      }
    }

    /// <summary>
    /// Reads the configured fallback protocol; anything other than the two UDP values means TCP,
    /// and exactly one of the three outputs is true.
    /// </summary>
    private static void GetStreamingProtocolFallback(out bool useTcp, out bool forceUnicast, out bool forceMulticast)
    {
      FallbackStreamingProtocolType fallback = (FallbackStreamingProtocolType)Config.GetInt32("fallbackStreamingProtocol", 0);
      if (fallback == FallbackStreamingProtocolType.FallbackToUdpMulticast)
      {
        useTcp = false; forceUnicast = false; forceMulticast = true;
      }
      else if (fallback == FallbackStreamingProtocolType.FallbackToUdpUnicast)
      {
        useTcp = false; forceUnicast = true; forceMulticast = false;
      }
      else
      { //FallbackToTcp
        useTcp = true; forceUnicast = false; forceMulticast = false;
      }
    }
    #endregion

    #region .. private methods ..

    /// <summary>
    /// Media session playback times take precedence: the first event sets
    /// m_ignorePlaybackTimeFromPlaybackController, after which
    /// PlaybackControllerEvents_PlaybackTime returns at once. Both handlers drop times until the
    /// threshold set by DoSkip has passed.
    /// </summary>
    private void MediaSessionEvents_PlaybackTime(Time64 currentPlaybackTime)
    {
      DateTime nowDateTime = DateTime.Now;
      if (nowDateTime > m_systemTimeThresholdForAcceptingPlaybackTimes)
      {
        if (currentPlaybackTime != null)
          PlaybackTimeUtc = currentPlaybackTime.UTC;
      }
      //
      if (!m_ignorePlaybackTimeFromPlaybackController)
        Logger.Log(Logger.LogType.Debug, "Playback: Ignoring playback time events from playback controller since media session playback time events are available");
      m_ignorePlaybackTimeFromPlaybackController = true;
    }

    private void PlaybackControllerEvents_PlaybackTime(Time64 currentPlaybackTime)
    {
      if (m_ignorePlaybackTimeFromPlaybackController)
        return;
      DateTime nowDateTime = DateTime.Now;
      if (nowDateTime > m_systemTimeThresholdForAcceptingPlaybackTimes)
      {
        if (currentPlaybackTime != null)
          PlaybackTimeUtc = currentPlaybackTime.UTC;
      }
    }

    /// <summary>
    /// Maps smoothness 0..100 linearly onto the latency estimator and controller, with 50 as the
    /// midpoint giving outlier threshold 3, debounce 20 ms and correction window 1000 ms. 0 gives
    /// 50, 0 ms and 500 ms, and 100 gives 0, 100 ms and 1000 ms. It applies only to a live stream
    /// whose timing receiver exposes both configuration objects, and returns silently otherwise.
    /// </summary>
    private void ApplySmoothness(int smoothness)
    {
      // Recorded even when the settings cannot be applied below, so SetPTZIF does not retry while
      // the value stays 0.
      m_appliedSmoothness = smoothness;
      try
      {
        if (Source == null)
          return;
        if (Source.Recording)
          return;
        if (Source.VideoDataStream == null)
          return;
        ILiveDataStream liveDataStream = Source.VideoDataStream as ILiveDataStream;
        if (liveDataStream == null)
          return;
        IMediaItemTimingReceiver timingReceiver = liveDataStream.TimingReceiver;
        if (timingReceiver == null)
          return;
        IBasicLatencyStatisticsEstimator statisticsEstimator = timingReceiver as IBasicLatencyStatisticsEstimator;
        if (statisticsEstimator == null)
          return;
        IBasicLatencyStatisticsConfig statisticsEstimatorConfig = statisticsEstimator.Config;
        if (statisticsEstimatorConfig == null)
          return;
        ILatencyStatisticsReceiver latencyStatisticsReceiver = statisticsEstimator.LatencyStatisticsReceiver;
        if (latencyStatisticsReceiver == null)
          return;
        IBasicLatencyController latencyController = latencyStatisticsReceiver as IBasicLatencyController;
        if (latencyController == null)
          return;
        IBasicLatencyConfig latencyControllerConfig = latencyController.Config;
        if (latencyControllerConfig == null)
          return;
        int outlierThreshold = 3;
        int debounceThresholdInMs = 20;
        int correctionWindowInMs = 1000;
        // Integer arithmetic truncates toward zero: smoothness 25 gives 50 + (-47*25)/50 = 50 - 23
        // = 27, debounce 10 ms and window 750 ms; smoothness 75 gives 3 + (-75)/50 = 2, debounce
        // 60 ms and window 1000 ms.
        if (smoothness < 50)
        {
          outlierThreshold = 50 + ((3 - 50) * smoothness) / 50;
          debounceThresholdInMs = (20 * smoothness) / 50;
          correctionWindowInMs = 500 + ((1000 - 500) * smoothness) / 50;
        }
        else if (smoothness > 50)
        {
          outlierThreshold = 3 + ((0 - 3) * (smoothness - 50)) / 50;
          debounceThresholdInMs = 20 + ((100 - 20) * (smoothness - 50)) / 50;
          correctionWindowInMs = 1000;
        }
        statisticsEstimatorConfig.OutlierThreshold = outlierThreshold;
        latencyControllerConfig.DebounceThresholdInMs = debounceThresholdInMs;
        latencyControllerConfig.CorrectionWindowInMs = correctionWindowInMs;
      }
      catch (Exception ex)
      {
        Britetec.Util.ErrorHandler.CheckException(ex, @"Failed to apply video smoothness");
      }
    }

    /// <summary>
    /// Adds one search result to the interval caches. The start key is the start rounded down to a
    /// 10 s step and the end key is the end moved up to the next step, so 12345 ms since m_2000
    /// gives start key 10000 and end key 20000, and exactly 20000 gives end key 30000. Within one
    /// step, the earliest start and the latest end are kept.
    /// </summary>
    private void SearchSession_ResultAvailable(SearchTypeEnum type, SearchResult result, SearchSession searchSession)
    {
      Logger.Log(Logger.LogType.Debug, "Playback: Event search result {0} - {1} (UTC) [{2}]",
        GenericLogger.GetTimeStamp(result.StartTime.UTC), GenericLogger.GetTimeStamp(result.EndTime.UTC),
        result.EventType.ToString().Replace("ete", ""));
      long startMs = (GetMillisecondsSince2000(result.StartTime.UTC) / 10000) * 10000;
      DateTime startUtc;
      if (m_intervalStartTimesUtc.TryGetValue(startMs, out startUtc))
      {
        if (startUtc > result.StartTime.UTC)
          m_intervalStartTimesUtc[startMs] = result.StartTime.UTC;
      }
      else
        m_intervalStartTimesUtc[startMs] = result.StartTime.UTC;
      long endMs = ((GetMillisecondsSince2000(result.EndTime.UTC) / 10000) + 1) * 10000;
      DateTime endUtc;
      if (m_intervalEndTimesUtc.TryGetValue(endMs, out endUtc))
      {
        if (endUtc < result.EndTime.UTC)
          m_intervalEndTimesUtc[endMs] = result.EndTime.UTC;
      }
      else
        m_intervalEndTimesUtc[endMs] = result.EndTime.UTC;
    }

    /// <summary>
    /// Switches Cameo's overlays all on or all off with the global metadata mode. The VCA display
    /// mode becomes the global mode masked by MetadataOverlayModeFilter only when the source also
    /// allows metadata overlay. Each property is written only when it differs, and the two steps
    /// fail independently.
    /// </summary>
    private void SetMetadataOverlayMode()
    {
      if (m_source != null)
      {
        try
        {
          OverlayModeEnum overlayMode;
          if (MetadataOverlayEnabled)
            overlayMode = OverlayModeEnum.OVERL_ALL;
          else
            overlayMode = OverlayModeEnum.OVERL_NONE;
          if (m_cameo != null)
          {
            if (m_cameo.OverlayMode != overlayMode)
              m_cameo.OverlayMode = overlayMode;
          }
        }
        catch (Exception ex)
        {
          Britetec.Util.ErrorHandler.CheckException(ex, @"Error setting cameo.OverlayMode on/off");
        }
        try
        {
          Bosch.VideoSDK.Live.VcaDisplayModes vcaDisplayMode;
          if (MetadataOverlayEnabled && m_source.MetadataOverlayEnabled)
            vcaDisplayMode = (Bosch.VideoSDK.Live.VcaDisplayModes)(int)(MetadataOverlayMode & MetadataOverlayModeFilter);
          else
            vcaDisplayMode = Bosch.VideoSDK.Live.VcaDisplayModes.eVcaDispNone;
          Bosch.VideoSDK.Live.VcaConfig vcaConfig = m_cameo.VcaConfig as Bosch.VideoSDK.Live.VcaConfig;
          if (vcaConfig.DisplayMode != vcaDisplayMode)
            vcaConfig.DisplayMode = vcaDisplayMode;
        }
        catch (Exception ex)
        {
          Britetec.Util.ErrorHandler.CheckException(ex, @"Error setting vcaConfig.DisplayMode on/off");
        }
      }
    }

    /// <summary>
    /// ONVIF and RTSP sources always count as having signal. The combined alarm (signal lost,
    /// motion or alarm) is published only when something changed and the stream is not frozen, but
    /// the stored states update either way, so this handler does not send a change that happened
    /// during a freeze later.
    /// </summary>
    private void VideoInput_SignalStateChanged(VideoInput eventSource, bool signalState, bool motion, bool alarm)
    {
      bool videoInputAlarm;
      if (m_source != null)
      {
        string progId = m_source.VideoSDKConnectProgID.ToLower();
        if (progId.Contains("onvif") || progId.Contains("rtsp"))
          signalState = true;
      }
      videoInputAlarm = !signalState || motion || alarm;
      if (signalState != m_signalState || motion != m_motion || alarm != m_alarm ||
        videoInputAlarm != m_videoInputAlarm)
      {
        if (!m_frozen)
        {
          if (VideoInputAlarmEvent != null)
          {
            int lineId; int coderId;
            lock (m_mutex)
            {
              lineId = m_tile.LineId;
              coderId = m_tile.CoderId;
            }
            VideoInputAlarmEvent(lineId, coderId, videoInputAlarm);
          }
        }
        m_signalState = signalState;
        m_motion = motion;
        m_alarm = alarm;
        m_videoInputAlarm = videoInputAlarm;
      }
    }

    /// <summary>
    /// The static MetadataOverlayModeChanged event can be raised from any thread; Invoke runs the
    /// update synchronously on the control's own thread.
    /// </summary>
    public void VideoSDKDisplay_MetadataOverlayModeChanged()
    {
      if (InvokeRequired)
        Invoke(new VideoSDKDisplay_MetadataOverlayModeChangedDelegate(VideoSDKDisplay_MetadataOverlayModeChangedSync));
      else
        VideoSDKDisplay_MetadataOverlayModeChangedSync();
    }

    private delegate void VideoSDKDisplay_MetadataOverlayModeChangedDelegate();

    private void VideoSDKDisplay_MetadataOverlayModeChangedSync()
    {
      SetMetadataOverlayMode();
    }

    /// <summary>
    /// Outputs MinValue, 0 and null unless Cameo provides an image object. Image is either a
    /// managed Image or a COM picture converted through AxHost, and the new Bitmap is a separate
    /// copy. Errors are logged, not thrown.
    /// </summary>
    public void GetSnapshot(out DateTime timeStampUtc, out int localTimeOffsetS, out Bitmap snapshot)
    {
      timeStampUtc = DateTime.MinValue;
      localTimeOffsetS = 0;
      snapshot = null;
      //
      try
      {
        if (m_cameo != null)
        {
          CameoImageObject cameoImageObject = m_cameo.ImageObject;
          if (cameoImageObject != null)
          {
            if (cameoImageObject.Information != null)
            {
              timeStampUtc = cameoImageObject.Information.Time;
              localTimeOffsetS = GetLocalTimeOffset(cameoImageObject.Information);
            }
            Image image = cameoImageObject.Image as Image ?? PictureDispHost.GetPictureFromIPicture(cameoImageObject.Image);
            if (image != null)
              snapshot = new Bitmap(image);
          }
        }
      }
      catch (Exception ex)
      {
        Logger.Log(Logger.LogType.Error, "Failed to create coder snapshot: " + ex.Message);
      }
    }

    /// <summary>
    /// Gives access to AxHost.GetPictureFromIPicture, which is protected static; the private
    /// constructor keeps the class from being instantiated elsewhere.
    /// </summary>
    private class PictureDispHost : System.Windows.Forms.AxHost
    {
      private PictureDispHost()
        : base("")
      {
      }

      public static Image GetPictureFromIPicture(object picture)
      {
        return System.Windows.Forms.AxHost.GetPictureFromIPicture(picture);
      }
    }

    /// <summary>
    /// Prefers the offset Cameo reports. When that is 0, the device proxy attribute value is parsed
    /// as an integer, and an empty or unparsable value, or any exception, leaves 0.
    /// </summary>
    private int GetLocalTimeOffset(CameoInformation info)
    {
      int localTimeOffset = 0;
      try
      {
        localTimeOffset = info.TimeZoneOffset;
        if (localTimeOffset == 0)
        {
          if (m_deviceProxyAttributes != null)
          {
            string interpretation = m_deviceProxyAttributes.Value;
            if (interpretation.Length > 0)
            {
              if (!Int32.TryParse(interpretation, out localTimeOffset))
                localTimeOffset = 0;
            }
          }
        }
      }
      catch
      {
      }
      return localTimeOffset;
    }
    #endregion
  }
}
