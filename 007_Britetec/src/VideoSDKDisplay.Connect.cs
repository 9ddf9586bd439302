/*
 * Builds the Cameo control that shows this display's video, then attaches a device's live stream
 * or recorded media session to it (ConnectVideo) and detaches it again (DisconnectVideo). Each
 * subscription and interface that ConnectVideo obtains is kept in a field, so DisconnectVideo can
 * undo exactly that much, null-checking each one. ConnectVideo calls DisconnectVideo itself when
 * any step throws, so a failed connect leaves nothing attached. StartBvipLiveExport records the
 * connected stream to a file, and SetPlaybackSkip uses the playback controller that a recording
 * connection set up. SetPlaybackSkip returns false when no recording is connected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Britetec.Util;
using Britetec.VidosLite;
using Britetec.VidosLite.Viewer;
using Bosch.VideoSDK;
using Bosch.VideoSDK.AudioLib;
using Bosch.VideoSDK.CameoLib;
using Bosch.VideoSDK.Device;
using Bosch.VideoSDK.Live;
using Bosch.VideoSDK.AxCameoLib;
using Bosch.VideoSDK.MediaDatabase;
using Bosch.VideoSDK.StreamItemsLib;

namespace Britetec
{
  public partial class VideoSDKDisplay
  {
    /// <summary>
    /// Creates the Cameo control that shows this display's stream, and subscribes the events
    /// that Dispose removes. A failure leaves Initialized false; Monitor then closes the
    /// application.
    /// </summary>
    public VideoSDKDisplay(Monitor monitor, LayoutTile tile)
    {
      m_tile = tile;
      m_debugMode = LayoutManager.DebugMode;
      // True only when the BVIPLiveExports bit is set in the DebugMode mask; other bits have no
      // effect on it.
      m_bvipLiveExports = (m_debugMode & (uint)DebugModeType.BVIPLiveExports) != 0;
      // The list is static, so every display shares it; the first display constructed creates it.
      if (s_panoramaCameras == null)
        s_panoramaCameras = new List<int>();
      // Any exception here only sets m_initializationError; the subscriptions after this block
      // still run either way.
      try
      {
        m_axCameo = new AxCameo();
        Controls.Add(m_axCameo);
        m_axCameo.Dock = DockStyle.Fill;
        // The events are subscribed on the underlying ActiveX object returned by GetOcx, not on
        // the AxCameo wrapper.
        m_cameo = (Cameo)m_axCameo.GetOcx();
        m_audioReceiver = new AudioReceiver();
        // The delegates are kept in fields so that the same instances can be removed later.
        m_videoStatusEventHandler = new _ICameoEvents_VideoStatusEventHandler(Cameo_VideoStatus);
        m_cameo.VideoStatus += m_videoStatusEventHandler;
        m_keyActionEventHandler = new _ICameoEvents_KeyActionEventHandler(Cameo_KeyAction);
        m_cameo.KeyAction += m_keyActionEventHandler;
      }
      catch (Exception ex)
      {
        Logger.Log(Logger.LogType.Error, "Failed to create cameo control: " + ex.Message);
        m_initializationError = true;
      }
      LayoutManager.BeginTileLayoutChange += new LayoutManager.BeginTileLayoutChangeDelegate(LayoutManager_BeginTileLayoutChange);
      LayoutManager.EndTileLayoutChange += new LayoutManager.EndTileLayoutChangeDelegate(LayoutManager_EndTileLayoutChange);
      DeviceProxies.ConnectResult += new ProxyCollection.ConnectResultEvent(DeviceProxies_ConnectResult);
      DeviceProxies.ConnectionLost += new ProxyCollection.ConnectionLostEvent(DeviceProxies_ConnectionLost);
      VideoSDKDisplay.MetadataOverlayModeChanged += new MetadataOverlayModeChangedEvent(VideoSDKDisplay_MetadataOverlayModeChanged);
      StateChanged += new EventHandler(VideoSDKDisplay_StateChanged);
    }

    /// <summary>
    /// Shows m_source on the Cameo: input EncoderLine (1-based) of the device, its default stream
    /// or a new one for another Encoder, or for a recording the device's media session. The
    /// Cameo then reports DecoderOk or a connect error. On failure nothing stays attached and
    /// the state becomes ConnectError.
    /// </summary>
    private bool ConnectVideo(DeviceProxy proxy)
    {
      // Returns false here without changing any state or firing StateChanged.
      if (m_source == null || m_cameo == null)
        return false;
      try
      {
        // An EncoderLine that the device does not have throws, which leads to the catch block and
        // ConnectError.
        m_videoInput = proxy.VideoInputs[m_source.EncoderLine];
        // The same object is also held through its event interface, so that DisconnectVideo can
        // unsubscribe through it.
        m_videoInputEvents = m_videoInput;
        m_videoInputEvents.SignalStateChanged += new _IVideoInputEvents_SignalStateChangedEventHandler(VideoInput_SignalStateChanged);
        if (m_source.Recording)
        {
          // Each cast below may give null, and every subscription is guarded against that.
          // m_playbackController is m_mediaSession itself, so both PlaybackTime subscriptions land
          // on the same object and both handlers run for each event.
          m_mediaSession = (MediaSession)proxy.MediaDatabase.GetMediaSession(-1, null);
          m_source.VideoDataStream = m_mediaSession.GetVideoStream();
          m_playbackController = m_mediaSession as Bosch.VideoSDK.MediaDatabase.PlaybackController;
          m_mediaSessionEvents = m_mediaSession as _IPlaybackControllerEvents_Event;
          if (m_mediaSessionEvents != null)
            m_mediaSessionEvents.PlaybackTime += new _IPlaybackControllerEvents_PlaybackTimeEventHandler(MediaSessionEvents_PlaybackTime);
          m_playbackControllerEvents = m_playbackController as _IPlaybackControllerEvents_Event;
          if (m_playbackControllerEvents != null)
            m_playbackControllerEvents.PlaybackTime += new _IPlaybackControllerEvents_PlaybackTimeEventHandler(PlaybackControllerEvents_PlaybackTime);
          // New maps are created for each recording connection. SetPlaybackSkip treats a null
          // start map as "no recording".
          m_intervalStartTimesUtc = new SortedDictionary<long, DateTime>();
          m_intervalEndTimesUtc = new SortedDictionary<long, DateTime>();
          m_searchSession = m_mediaSession as SearchSession;
          if (m_searchSession != null)
            m_searchSession.ResultAvailable += new _ISearchSessionEvents_ResultAvailableEventHandler(SearchSession_ResultAvailable);
        }
        else
        {
          // The input's default stream is used unless a nonzero Encoder is requested that differs
          // from that stream's own. For example, Encoder 2 while the default stream uses 1 creates
          // a new stream set to 2; Encoder 0 always keeps the default.
          DataStream stream = m_videoInput.Stream;
          if (m_source.Encoder > 0 && m_source.Encoder != stream.Encoder)
          {
            stream = m_videoInput.CreateStream();
            stream.Encoder = m_source.Encoder;
          }
          m_source.VideoDataStream = stream;
          // ProgIDs containing "onvif" or "rtsp", in any letter case, are treated as non-BVIP
          // streams. Resetting m_mediaFileWritten allows one StartBvipLiveExport per live
          // connection.
          string progId = m_source.VideoSDKConnectProgID.ToLower();
          m_isBvipLiveStream = !progId.Contains("onvif") && !progId.Contains("rtsp");
          m_mediaFileWritten = false;
        }
        // The processor is attached only to streams that are StreamItemProviders. The provider is
        // remembered so DisconnectVideo can remove the processor from both channels.
        StreamItemProvider provider = m_source.VideoDataStream as StreamItemProvider;
        if (provider != null)
        {
          int lineId; int coderId;
          // Both tile ids are read under a single lock, so the processor receives a matching pair.
          lock (m_mutex)
          {
            lineId = m_tile.LineId;
            coderId = m_tile.CoderId;
          }
          m_streamItemProcessor = new StreamItemProcessor(lineId, coderId, Width, Height, Width);
          provider.AddProcessor(LogicalChannelType_Video, m_streamItemProcessor);
          provider.AddProcessor(LogicalChannelType_Vcd, m_streamItemProcessor);
          m_streamItemProviders.Add(provider);
        }
        m_cameo.SetVideoStream(m_source.VideoDataStream);
        SetMetadataOverlayMode();
        ApplySmoothness(s_smoothness);
      }
      catch (Exception ex)
      {
        // The URL is logged without its password. DisconnectVideo undoes whatever was attached
        // before the failure. The message reads, for example, "Video stream 2 not available for
        // …", and FireStateChanged lets listeners see ConnectError.
        Logger.Log(Logger.LogType.Error, "Failed to connect video of {0}: {1}", ProxyCollection.GetUrlWithoutPassword(m_source.Url), ex.Message);
        DisconnectVideo();
        m_displayState = DisplayStateEnum.ConnectError;
        m_displayStateMessage = String.Format("Video stream {0} not available for {1}.",
          m_source.EncoderLine, ProxyCollection.GetUrlWithoutPassword(m_source.Url));
        FireStateChanged();
        return false;
      }
      return true;
    }

    /// <summary>
    /// Detaches everything ConnectVideo attached; the device proxy itself is returned by the
    /// caller.
    /// </summary>
    private void DisconnectVideo()
    {
      // The Cameo is detached from the stream first, before the sources feeding it are released.
      if (m_cameo != null)
        m_cameo.SetVideoStream(null);
      if (m_videoInputEvents != null)
        m_videoInputEvents.SignalStateChanged -= new _IVideoInputEvents_SignalStateChangedEventHandler(VideoInput_SignalStateChanged);
      m_videoInputEvents = null;
      m_videoInput = null;
      if (m_mediaSessionEvents != null)
        m_mediaSessionEvents.PlaybackTime -= new _IPlaybackControllerEvents_PlaybackTimeEventHandler(MediaSessionEvents_PlaybackTime);
      if (m_playbackControllerEvents != null)
        m_playbackControllerEvents.PlaybackTime -= new _IPlaybackControllerEvents_PlaybackTimeEventHandler(PlaybackControllerEvents_PlaybackTime);
      if (m_searchSession != null)
        m_searchSession.ResultAvailable -= new _ISearchSessionEvents_ResultAvailableEventHandler(SearchSession_ResultAvailable);
      m_mediaSessionEvents = null;
      m_playbackControllerEvents = null;
      m_playbackController = null;
      m_searchSession = null;
      m_mediaSession = null;
      // A failing StopRecording is ignored so that the rest of the teardown still runs.
      if (m_mediaFileWriter != null)
      {
        m_mediaFileWriter.Progress -= new _IMediaFileWriterEvents_ProgressEventHandler(MediaFileWriterProgressCallback);
        try
        {
          m_mediaFileWriter.StopRecording();
        }
        catch
        {
        }
        m_mediaFileWriter = null;
      }
      // The processor is removed from every provider before its Cleanup runs.
      foreach (StreamItemProvider provider in m_streamItemProviders)
      {
        provider.RemoveProcessor(LogicalChannelType_Video, m_streamItemProcessor);
        provider.RemoveProcessor(LogicalChannelType_Vcd, m_streamItemProcessor);
      }
      m_streamItemProviders.Clear();
      if (m_streamItemProcessor != null)
        m_streamItemProcessor.Cleanup();
      m_streamItemProcessor = null;
      if (m_source != null)
        m_source.VideoDataStream = null;
      // Size and memory load drop to 0 while no video is connected.
      m_width = 0;
      m_height = 0;
      VideoMemoryLoad = 0;
    }

    /// <summary>
    /// Debug aid (DebugMode BVIPLiveExports): writes the live stream to a file in the videos
    /// directory, once per connection; MediaFileWriterProgressCallback stops it after about 16 s.
    /// </summary>
    private void StartBvipLiveExport(string coding)
    {
      // The flag is set before the try block, so a failed start is not retried on the same
      // connection.
      m_mediaFileWritten = true;
      try
      {
        string fileName = Path.Combine(Config.GetVideosDir(), String.Format("{0}_{1}_{2:yyyyMMdd_HHmmss}.{3}",
          m_source.HostWithPort.Replace(':', '_'), m_source.EncoderLine, DateTime.Now, coding.ToLower()));
        m_mediaFileWriter = new MediaFileWriterClass();
        m_mediaFileWriter.Progress += new _IMediaFileWriterEvents_ProgressEventHandler(MediaFileWriterProgressCallback);
        // The writer is kept in m_mediaFileWriter even if this call throws, so DisconnectVideo
        // still unsubscribes and stops it.
        m_mediaFileWriter.StartRecording(m_source.VideoDataStream, fileName);
        Logger.Log(Logger.LogType.Info, "Live export started: {0}", fileName);
      }
      catch (Exception ex)
      {
        Logger.Log(Logger.LogType.Warning, "Failed to start live export: " + ex.Message);
      }
    }

    /// <summary>
    /// Moves skip recording intervals from the playback time (see DoSkip).
    /// </summary>
    public bool SetPlaybackSkip(int skip)
    {
      // m_intervalStartTimesUtc is non-null only after a recording connection.
      if (m_cameo == null || m_source == null || m_playbackController == null || m_intervalStartTimesUtc == null)
        return false;
      try
      {
        // The skip that could not be applied is discarded, and any exception from DoSkip gives
        // false.
        int remainingSkip;
        return DoSkip(skip, out remainingSkip);
      }
      catch
      {
        return false;
      }
    }
  }
}
