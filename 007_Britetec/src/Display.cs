using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices;
using Britetec.VidosLite;

namespace Britetec
{
  #region struct SourceInfo
  /// <summary>
  /// Properties of a video stream used for initialization
  /// of monitors in the monitor wall.
  /// </summary>
  public class SourceInfo
  {
    #region private fields
    private string m_url               = "";
    private int m_encoder              = 1;
    private int m_encoderLine          = 1;
    private string m_onvifTransportProtocol = "";
    private string m_onvifProfileToken = "";

    #endregion private fields
    #region public fields

    public string Coding                   = "";
    public string VideoSDKConnectProgID    = "";
    public int ViewType                    = 0;

    public double CenterX                  = 0.0;
    public double CenterY                  = 0.0;
    public double Pan                      = 0.0;
    public double Tilt                     = 0.0;
    public double Scale                    = 0.0;
    public int Preset                      = -1;

    public Bosch.VideoSDK.DataStream VideoDataStream = null;
    public Bosch.VideoSDK.DataStream AudioDataStream = null;
    public bool AllowAudio                 = false;
    public bool MetadataOverlayEnabled     = false;
    public bool Recording                  = false;
    public int Flags                       = 0;
    public enum PullTypeEnum {None = 0, Jpeg = 1 }
    public PullTypeEnum Pull               = PullTypeEnum.None;
    #endregion public fields

    #region public properties

    /// <summary>
    /// Setting any of the five identity properties recomputes Hash, so Hash always matches the
    /// current url, encoder, line and ONVIF values.
    /// </summary>
    public string Url
    {
      get 
      {
        return m_url; 
      }
      set 
      {
        m_url = value;
        UpdateHash();
      }
    }

    public int Encoder
    {
      get
      {
        return m_encoder; 
      }
      set 
      {
        m_encoder = value;
        UpdateHash();
      }
    }

    public int EncoderLine
    {
      get 
      {
        return m_encoderLine;
      }
      set 
      {
        m_encoderLine = value;
        UpdateHash();
      }
    }

    public string OnvifTransportProtocol
    {
      get 
      {
        return m_onvifTransportProtocol;
      }
      set 
      {
        m_onvifTransportProtocol = value;
        UpdateHash();
      }
    }

    public string OnvifProfileToken
    {
      get
      {
        return m_onvifProfileToken;
      }
      set
      {
        m_onvifProfileToken = value;
        UpdateHash();
      }
    }

    /// <summary>
    //return m_url without protocol and path ('http/rtsp' and after '/')
    //used in 'Monitor::Replace()'
    /// </summary>
    public string HostWithPort
    {
      get
      {
        return GetHostWithPort(m_url);
      }
    }

    static public string GetHostWithPort(string url)
    {
      // The check is case-insensitive and only matches a leading "rtsp"; for RTSP urls the path is
      // kept, so two RTSP streams on the same host stay distinct.
      bool isRTSP = url.ToLower().IndexOf("rtsp") == 0;

      // remove internal strings
      string hp = url.Replace( "/onvif/device_service", "" );

      // remove 'protocol://'
      int idxPro = hp.IndexOf("://");
      if (0 <= idxPro)
        hp = hp.Substring(idxPro + 3);

      // remove 'username:password@' (credentials)
      int idxCred = hp.IndexOf("@");
      if (0 <= idxCred)
        hp = hp.Substring(idxCred + 1);

      // remove '/path'
      if (!isRTSP)
      {
        int idxPath = hp.IndexOf("/");
        if (0 <= idxPath)
          hp = hp.Substring(0,idxPath);
      }

      // remove ' 123'
      int idxSpace = hp.IndexOf(" ");
      if (0 <= idxSpace)
        hp = hp.Substring(0,idxSpace);

      return hp;
    }


    private string m_hash = "";
    /// <summary>
    /// Property for 'Hash'
    /// </summary>
    public string Hash
    {
      get
      {
        return m_hash;
      }
    }
    /// <summary>
    /// Update the 'Hash'
    /// </summary>
    private void UpdateHash()
    {
      // A non-empty profile token selects the ONVIF identity; otherwise the stream is identified
      // by host, encoder line and encoder.
      if ( OnvifProfileToken != "" )
      {
        m_hash = CalcHash(HostWithPort, OnvifTransportProtocol, OnvifProfileToken);
      }
      else
      {
        m_hash = CalcHash(HostWithPort, EncoderLine, Encoder);
      }
    }

    /// <summary>
    /// Process-wide: after the first MD5 failure every later hash is SHA1, so hashes computed
    /// before and after that point differ for the same source.
    /// </summary>
    static private bool s_md5HashSupported = true;

    static public string CalcHash(string hostWithPort, string onvifTransportProtocol, string onvifProfileToken)
    {
      if (s_md5HashSupported)
      {
        string hashMD5 = CalcHashMD5(hostWithPort, onvifTransportProtocol, onvifProfileToken);
        if (hashMD5 != "")
          return hashMD5;
      }
      return CalcHashSHA1(hostWithPort, onvifTransportProtocol, onvifProfileToken);
    }

    static public string CalcHash(string hostWithPort, int encoderLine, int encoder)
    {
      if (s_md5HashSupported)
      {
        string hashMD5 = CalcHashMD5(hostWithPort, encoderLine, encoder);
        if (hashMD5 != "")
          return hashMD5;
      }
      return CalcHashSHA1(hostWithPort, encoderLine, encoder);
    }

    static private string CalcHashSHA1(string hostWithPort, string onvifTransportProtocol, string onvifProfileToken)
    {
      System.Security.Cryptography.SHA1 sha = System.Security.Cryptography.SHA1.Create( );

      string htmlCode = null;

      string vsm = string.Format("{0}_{1}_{2}", hostWithPort, onvifTransportProtocol, onvifProfileToken);
      // ASCII encoding maps non-ASCII characters to '?', so such hosts or tokens can collide.
      byte[] narr = System.Text.Encoding.ASCII.GetBytes(vsm);

      sha.ComputeHash(narr);
      System.Text.StringBuilder sb = new System.Text.StringBuilder( );
      for (int i = 0; i < sha.Hash.Length; i++)
        sb.Append(sha.Hash[i].ToString("x2"));
      htmlCode = sb.ToString( );
      return htmlCode;
    }

    static private string CalcHashSHA1(string hostWithPort, int encoderLine, int encoder)
    {
      System.Security.Cryptography.SHA1 sha = System.Security.Cryptography.SHA1.Create( );

      string htmlCode = null;

      // Encoder and line values below 1 are hashed as 1, so 0 and 1 give the same hash. Example:
      // host "cam:80", line 0, encoder 2 hashes "cam:80_1_2".
      string vsm = string.Format("{0}_{1}_{2}", hostWithPort, Math.Max(1, encoderLine), Math.Max(1, encoder));
      byte[] narr = System.Text.Encoding.ASCII.GetBytes(vsm);

      sha.ComputeHash(narr);
      System.Text.StringBuilder sb = new System.Text.StringBuilder( );
      for (int i = 0; i < sha.Hash.Length; i++)
        sb.Append(sha.Hash[i].ToString("x2"));
      htmlCode = sb.ToString( );
      return htmlCode;
    }

    static private string CalcHashMD5(string hostWithPort, string onvifTransportProtocol, string onvifProfileToken)
    {
      if (!s_md5HashSupported)
        return ""; // md5 support check already found md5 is not supported

      try
      {
        // this is supposed to fail if no MS FIPS driver is installed
        System.Security.Cryptography.MD5 sha = System.Security.Cryptography.MD5.Create( );

        string htmlCode = null;

        string vsm = string.Format("{0}_{1}_{2}", hostWithPort, onvifTransportProtocol, onvifProfileToken);
        byte[] narr = System.Text.Encoding.ASCII.GetBytes(vsm);

        sha.ComputeHash(narr);
        System.Text.StringBuilder sb = new System.Text.StringBuilder( );
        for (int i = 0; i < sha.Hash.Length; i++)
          sb.Append(sha.Hash[i].ToString("x2"));
        htmlCode = sb.ToString( );
        return htmlCode;
      }
      catch
      {
        // Any exception while hashing, not only an unavailable MD5, switches the whole process to
        // SHA1.
        s_md5HashSupported = false; // more than one try no longer needed
        return "";
      }
    }

    static private string CalcHashMD5(string hostWithPort, int encoderLine, int encoder)
    {
      if (!s_md5HashSupported)
        return ""; // md5 support check already found md5 is not supported

      try
      {
        // this is supposed to fail if no MS FIPS driver is installed
        System.Security.Cryptography.MD5 sha = System.Security.Cryptography.MD5.Create( );

        string htmlCode = null;

        string vsm = string.Format("{0}_{1}_{2}", hostWithPort, Math.Max(1, encoderLine), Math.Max(1, encoder));
        byte[] narr = System.Text.Encoding.ASCII.GetBytes(vsm);

        sha.ComputeHash(narr);
        System.Text.StringBuilder sb = new System.Text.StringBuilder( );
        for (int i = 0; i < sha.Hash.Length; i++)
          sb.Append(sha.Hash[i].ToString("x2"));
        htmlCode = sb.ToString( );
        return htmlCode;
      }
      catch
      {
        s_md5HashSupported = false; // more than one try no longer needed
        return "";
      }
    }

    #endregion public properties
  };
  #endregion struct SourceInfo

  #region IDisplay Interface declaration

  /// <summary>
  /// Placeholder tile shown when no source is set or a connection failed; it draws only when Redraw
  /// is called by its owner.
  /// </summary>
  public class EmptyDisplay : Control, IDisplay
  {
    private int m_lineId = 0;

    DisplayStateEnum m_displayState = DisplayStateEnum.Display;

    public EmptyDisplay(int lineId)
    {
      m_lineId = lineId;

      // Opaque with user paint and an empty OnPaint: the control never erases or paints itself, so
      // content comes only from Redraw.
      SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint, true);
      UpdateStyles();

      BackColor = Color.FromArgb(57, 57, 74);

      Paint += new PaintEventHandler(EmptyDisplay_Paint);
    }

    #region IDisplay Members

    public DisplayStateEnum State
    {
      get
      {
        return m_displayState;
      }
    }

    public void SetConnectErrorState()
    {
      m_displayState = DisplayStateEnum.ConnectError;
    }

    public void SetVisible(bool visible)
    {
      if (visible)
        Dock = DockStyle.Fill;
      else
      {
        Rectangle r = Bounds;
        Dock = DockStyle.None;
        // Hidden displays are moved far off-screen instead of being hidden, so they keep their
        // size; GetVisible relies on this 12000 coordinate.
        SetBounds(12000, 12000, r.Width, r.Height);
      }
    }

    public bool GetVisible()
    {
      // Must stay consistent with the off-screen position used in SetVisible.
      return Left < 12000;
    }

    public void ResetState()
    {
      m_displayState = DisplayStateEnum.Display;
    }

    public bool DecodeAudio
    {
      set
      {
      }
    }

    // Event handler, only implemented because we need event handlers with sender!=null
    public event System.EventHandler StateChanged;
    #endregion

    private void EmptyDisplay_Paint(System.Object sender, System.Windows.Forms.PaintEventArgs e)
    {
    }

    public void Redraw(Graphics graphics, int left, int top)
    {
      // Idle and other states draw nothing.
      if (State == DisplayStateEnum.Display)
      {
        if (Britetec.VidosLite.LayoutTile.Logo != null)
          DrawBackgroundImage(Britetec.VidosLite.LayoutTile.Logo, graphics, left, top);
        else
          DrawBackgroundImage(graphics, left, top);
      }
      else if (State == DisplayStateEnum.ConnectError)
        DrawBackgroundImage(Britetec.VidosLite.LayoutTile.NoCamLogo, graphics, left, top);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
    }

    public void DrawBackgroundImage(Graphics graphics, int left, int top)
    {
      Rectangle rect = this.ClientRectangle;
      rect.X = left;
      rect.Y = top;
      if (rect.Width <= 0 || rect.Height <= 0)
        return;
      using (var brush = new System.Drawing.Drawing2D.LinearGradientBrush(rect, Color.DarkGray, Color.Gray, 45, false))
      {
        graphics.FillRectangle(brush, rect);
      }
    }

    /// <summary>
    /// Crops the bitmap to the tile's aspect ratio and scales it to fill the tile. Example: a
    /// 400x300 bitmap in a 200x200 tile gives xScale 0.5, yScale 0.667, so the source is 300x300
    /// starting at x 50.
    /// </summary>
    public void DrawBackgroundImage(Bitmap bitmap, Graphics graphics, int left, int top)
    {
      // A zero-sized bitmap divides to infinity or NaN here; a zero-sized tile skips cropping
      // because the scale guards fail.
      float xScale = (float)Width / (float)bitmap.Width;
      float yScale = (float)Height / (float)bitmap.Height;

      float offsetX = 0.0f;
      float offsetY = 0.0f;
      float newWidth = bitmap.Width;
      float newHeight = bitmap.Height;

      // calculate offsets for centered image

      if (xScale < yScale)
      {
        // x image is reduced --> x offset

        if (yScale > 0.0f)
        {
          newWidth = bitmap.Width * xScale / yScale;
          newHeight = bitmap.Height;
          offsetX = (bitmap.Width - newWidth) / 2.0f;
          offsetY = 0.0f;
        }
      }
      else
      {
        // y image si reduced --> y offset

        if (xScale > 0.0f)
        {
          newWidth = bitmap.Width;
          newHeight = bitmap.Height * yScale / xScale;
          offsetX = 0.0f;
          offsetY = (bitmap.Height - newHeight) / 2.0f;
        }
      }

      RectangleF srcrect = new RectangleF(offsetX, offsetY, newWidth, newHeight);

      RectangleF dstrect = new RectangleF(left, top, Width, Height);

      graphics.DrawImage(bitmap, dstrect, srcrect, GraphicsUnit.Pixel);
    }

  }

  /// <summary>
  /// Holds an EmptyDisplay at index 0 and up to two VideoSDKDisplay controls at indexes 1 and 2.
  /// The visible one is CurrentControl, and the one still connecting is m_initializingControl.
  /// </summary>
  public class Monitor : System.Windows.Forms.Control
  {
    #region Event EmptyDisplayReplacement

    public delegate void EmptyDisplayReplacementEventDelegate(int lineId, int coderId);
    public static event EmptyDisplayReplacementEventDelegate EmptyDisplayReplacementEvent;
    static private object m_mutex = new object();
    #endregion Event EmptyDisplayReplacement

    // events
    public delegate void Monitor_DisplayStateChangedDelegate();
    public event Monitor_DisplayStateChangedDelegate DisplayStateChanged;

    public static EventHandler InitiateCloseHandler = null;

    // helper
    private Britetec.VidosLite.LayoutTile m_tile = null;
    public Control CurrentControl=null;
    private Control m_initializingControl=null;
    private SourceInfo m_source = null;

    /////////////////////////////////////////////////////////////////////
    //
    //  A Monitor is an abstract control displaying one Video stream
    //  Abstract control means a control that can display video 
    //  without caring *how* (producer-consumer pattern)
    //
    //  There might be only one Consumer bot several Producer units 
    //  Means:
    //  The Control only binds to one stream at a time
    //  There might be several concurrent Instances if the control 
    //  e.g. to display a video stream in alternating formats and to
    //  switch without loss of time or flickering.
    //  (Legacy: JPEG polling produced regular flickering 
    //   MPEG streaming is too heavy on resources for long term stand by)
    //
    /////////////////////////////////////////////////////////////////////

    public Monitor(Britetec.VidosLite.LayoutTile tile)
    {
      m_tile = tile;

      // set up the control
      SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint, true);
      UpdateStyles();

      BackColor                     = Color.FromArgb(57, 57, 74);
      this.Name                     = "Monitor";
      Size                          = new Size(352, 352);

      // add an empty Video Display
      EmptyDisplay  d               = new EmptyDisplay(tile.LineId);
      d.BackColor                   = Color.FromArgb(57, 57, 74);
      // The empty display must be child 0; SwitchActiveControl(0) and the Source setter depend on
      // that index.
      Controls.Add( d );
      d.Dock                        = DockStyle.Fill;

      Paint                         += new PaintEventHandler(Monitor_Paint);
      KeyDown                       += new KeyEventHandler(Monitor_KeyDown);

      SwitchActiveControl(0);
    }

    /////////////////////////////////////////////////////////////////////
    //
    //  APL Access
    //

    #region AxCameoControl
    // APL wants a reference to AxCameoControl to be connected to a CameoControl in the CARMEN assembly
    public Bosch.VideoSDK.AxCameoLib.AxCameo AxCameoControl
    {
      get 
      {
        VideoSDKDisplay d = (CurrentControl as VideoSDKDisplay);
        if (d != null)
        {
          return d.AxCameoControl;
        }
        else
          return null;
      }
    }

    #endregion

    public DisplayStateEnum State
    {
      get 
      {
        return m_displayState;
      }
    }

    DisplayStateEnum m_displayState = DisplayStateEnum.Idle;

    public SourceInfo Source
    {
      get
      {
        return m_source;
      }
      set
      {
        m_source = value;
        if (value == null)
        {
          SwitchActiveControl(0);     // no source --> Empty display
        }
        else
        {
          // With two video displays, a new source goes to whichever one is not showing, so the old
          // picture stays visible until the new stream reports Display; a display still
          // initializing is reused instead.
          if (Controls.Count == 1)
          {
            SwitchActiveControl(1);   // Connect new control
          }
          else if (Controls.Count == 2)
          {
            if (m_initializingControl == Controls[1])
              SwitchActiveControl(1);   // Retry with initializing control
            else if ((Controls[1] as IDisplay).GetVisible())
              SwitchActiveControl(2);   // Connent second control
            else
              SwitchActiveControl(1);   // Connect first control again
          }
          else if (Controls.Count == 3)
          {
            if (m_initializingControl == Controls[1])
              SwitchActiveControl(1);   // Retry with initializing control
            else if (m_initializingControl == Controls[2])
              SwitchActiveControl(2);   // Retry with initializing control
            else if ((Controls[1] as IDisplay).GetVisible())
              SwitchActiveControl(2);   // Connent second control
            else
              SwitchActiveControl(1);   // Connect first control again
          }
        }
      }
    }

    public int VideoMemoryLoad
    {
      get 
      {
        int retValue = 0;
        foreach(Control ctrl in Controls)
        {
          VideoSDKDisplay AxDisp = ctrl as VideoSDKDisplay;
          if (AxDisp != null)
          {
            retValue += AxDisp.VideoMemoryLoad;
          }
        }
        
        return retValue; 
      }
    }


    //////////////////////////////////////////////////////////////////////
    //
    //  Control switcher
    //

    private void SwitchActiveControl(int targetIndex)
    {
      // Create new video control if necessary
      if (Controls.Count <= targetIndex)
      {
        VideoSDKDisplay vsd = new VideoSDKDisplay( this, m_tile );
        if (vsd.Initialized)
        {
          Controls.Add(vsd);
          vsd.Dock = DockStyle.Fill;
          vsd.SetVisible(false);
        }
        else
        {
          // error handling for vsdk here
          Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Error, "Failed to create a new video panel, closing application");
          Thread.Sleep(2000); // should be a little more harsh, but this fools most startup errors
          if (InitiateCloseHandler != null)
            InitiateCloseHandler(this, EventArgs.Empty);
          return;
        }        
      }

      // cancel initialisation process on control to be replaced, if any
      if (m_initializingControl != null)
      {
        (m_initializingControl as IDisplay).DecodeAudio = false;
        (m_initializingControl as IDisplay).StateChanged -= new System.EventHandler(InitializingDisplay_StateChanged);

        VideoSDKDisplay cameo = m_initializingControl as VideoSDKDisplay;
        if (cameo != null)
        {
          cameo.Source = null; // close the previous source to avoid flooding the system
        }
        m_initializingControl = null;
      }

      m_initializingControl = Controls[targetIndex];

      // Set up the control that we are switching to - m_initializingControl
      m_initializingControl.Size = this.Size;

      //If "CurrentControl" is perminnantly showing then as the new feed may output at a different size
      //the old feed is left behind.
      if (CurrentControl != null)
      {
        if (m_initializingControl != CurrentControl)
        {
          (m_initializingControl as IDisplay).SetVisible(false);
        }
      }

      (m_initializingControl as IDisplay).ResetState();
      VideoSDKDisplay cameo1 = m_initializingControl as VideoSDKDisplay;
      if (cameo1 != null)
      {
        cameo1.Source = m_source;
      }
      else if (m_initializingControl is EmptyDisplay)
      {
        // A connect error recorded on the monitor is handed to the empty display so it shows the
        // no-camera image; at index 0 it is only cleared.
        if (m_displayState == DisplayStateEnum.ConnectError)
        {
          if (targetIndex > 0)
            (m_initializingControl as EmptyDisplay).SetConnectErrorState();
          m_displayState = DisplayStateEnum.Idle;
        }
      }
      (m_initializingControl as IDisplay).StateChanged += new System.EventHandler(InitializingDisplay_StateChanged);

      // A display already in Display or ConnectError will not raise StateChanged again, so it is
      // swapped in immediately.
      if ((m_initializingControl as IDisplay).State == DisplayStateEnum.Display ||
          (m_initializingControl as IDisplay).State == DisplayStateEnum.ConnectError)  // This is ok since changes in display state subsequent to this "if" will call InitializingDisplay_StateChanged which will effectively call replace
        Replace();
    }

    private delegate void InitializingDisplay_StateChangedDelegate(IDisplay display);


    //////////////////////////////////////////////////////////////////////
    //
    //  Operations on video display to be performed by multin control 
    //  inheriting from BRITETECDisplay
    //
    //  All methods are supposed to operate on the current control
    //  If no Video Display is selected (e.g. on first startup or switching
    //  Video Display) the video control can be selected for this function 
    //  by the provider
    //


    public bool SetRelayState(int oneBasedIndex, bool state)
    {
      VideoSDKDisplay ctrl = null;
      if (CurrentControl != null)
        ctrl = CurrentControl as VideoSDKDisplay;
      if (ctrl == null)
      {
        if (m_initializingControl != null)
          ctrl = m_initializingControl as VideoSDKDisplay;
      }
      if (ctrl == null)
        return false;
      return ctrl.SetRelayState(oneBasedIndex, state);
    }

    public void StopPTZIF()
    {
      VideoSDKDisplay ctrl = null;
      if (CurrentControl != null)
        ctrl = CurrentControl as VideoSDKDisplay;
      if (ctrl == null)
      {
        if (m_initializingControl != null)
          ctrl = m_initializingControl as VideoSDKDisplay;
      }
      if (ctrl == null)
        return;
      ctrl.StopPTZIF();
    }

    public bool SetPTZIF(double pan, double tilt, double zoom, double iris, double focus)
    {
      VideoSDKDisplay ctrl = null;
      if (CurrentControl != null)
        ctrl = CurrentControl as VideoSDKDisplay;
      if (ctrl == null)
      {
        if (m_initializingControl != null)
          ctrl = m_initializingControl as VideoSDKDisplay;
      }
      if (ctrl == null)
        return false;
      return ctrl.SetPTZIF(pan, tilt, zoom, iris, focus);
    }

    public bool SetPreset(bool store, int preset)
    {
      VideoSDKDisplay ctrl = null;
      if (CurrentControl != null)
        ctrl = CurrentControl as VideoSDKDisplay;
      if (ctrl == null)
      {
        if (m_initializingControl != null)
          ctrl = m_initializingControl as VideoSDKDisplay;
      }
      if (ctrl == null)
        return false;
      return ctrl.SetPreset(store, preset);
    }

    public bool Freeze(bool video, bool vca)
    {
      VideoSDKDisplay ctrl = null;
      if (CurrentControl != null)
        ctrl = CurrentControl as VideoSDKDisplay;
      if (ctrl == null)
        return false;
      return ctrl.Freeze(video, vca);
    }

    public bool SetRecordingMode(int recordingMode)
    {
      VideoSDKDisplay ctrl = null;
      if (CurrentControl != null)
        ctrl = CurrentControl as VideoSDKDisplay;
      if (ctrl == null)
        return false;
      return ctrl.SetRecordingMode(recordingMode);
    }

    public bool NotifyPTZKeyboardEvent(int ptzKeyboardEvent)
    {
      VideoSDKDisplay ctrl = null;
      if (CurrentControl != null)
        ctrl = CurrentControl as VideoSDKDisplay;
      if (ctrl == null)
        return false;
      return ctrl.NotifyPTZKeyboardEvent(ptzKeyboardEvent);
    }

    /// <summary>
    /// Outputs are preset so callers get MinValue, 0 and null when no video display is visible.
    /// </summary>
    public void GetSnapshot( out DateTime timeStampUtc, out int localTimeOffsetS, out Bitmap snapshot )
    {
      timeStampUtc   = DateTime.MinValue;
      localTimeOffsetS = 0;
      snapshot       = null;

      VideoSDKDisplay ctrl = null;
      if (CurrentControl != null)
        ctrl = CurrentControl as VideoSDKDisplay;
      if (ctrl != null)
        ctrl.GetSnapshot( out timeStampUtc, out localTimeOffsetS, out snapshot );
    }

    public void Mute( bool muteOn )
    {
      VideoSDKDisplay ctrl = null;
      if (CurrentControl != null)
        ctrl = CurrentControl as VideoSDKDisplay;
      if (ctrl != null)
      {
        ctrl.DecodeAudio = !muteOn;
      }
    }

    public bool SetPlaybackSpeed(int steps, int playbackSpeed)
    {
      VideoSDKDisplay ctrl = null;
      if (CurrentControl != null)
        ctrl = CurrentControl as VideoSDKDisplay;
      if (ctrl == null)
        return false;
      return ctrl.SetPlaybackSpeed(steps, playbackSpeed);
    }

    public bool SetPlaybackTime(DateTime playbackTimeUtc)
    {
      VideoSDKDisplay ctrl = null;
      if (CurrentControl != null)
        ctrl = CurrentControl as VideoSDKDisplay;
      if (ctrl == null)
        return false;
      return ctrl.SetPlaybackTime(playbackTimeUtc);
    }

    public bool SetPlaybackSkip(int skip)
    {
      VideoSDKDisplay ctrl = null;
      if (CurrentControl != null)
        ctrl = CurrentControl as VideoSDKDisplay;
      if (ctrl == null)
        return false;
      return ctrl.SetPlaybackSkip(skip);
    }

    //////////////////////////////////////////////////////////////////////
    //
    //  "Initializing display" has reached status "DispayState"
    //  Take action. Swap panels in case of success.
    //
    //  RESTRICTION: THe ConnectError case is for the "EmptyDisplay" type
    //  currently the only one thatb can display the error
    //

    public void InitializingDisplay_StateChanged(object sender, System.EventArgs e)
    {
      IDisplay s = sender as IDisplay;
      // Events from displays that are no longer being initialized are ignored.
      if (s != (m_initializingControl as IDisplay))
        return;

      Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Debug, "State of initializing display changed to {0}", s.State.ToString());
      if (s.State == DisplayStateEnum.Display || s.State == DisplayStateEnum.ConnectError)
      {
        // show and activate new display
        m_displayState = s.State;
        Replace();
        if (DisplayStateChanged != null)
          DisplayStateChanged.Invoke();
      }
    }



    /////////////////////////////////////////////////////////////////////
    //
    //  Feature:
    //  keep the last video in place until the new video stream is 
    //  established and cleanly replace the display on first frame
    //  to avoid flickering and a faded cursor blinking on startup

    void Replace()
    {
      // A video display that failed to connect stays the initializing one, keeping its source for
      // its retry; the empty display, the only one that can show the error, stands in meanwhile.
      if (m_initializingControl is VideoSDKDisplay && (m_initializingControl as IDisplay).State == DisplayStateEnum.ConnectError)
      {
        Control failedControl = m_initializingControl;
        m_displayState = DisplayStateEnum.ConnectError;
        m_initializingControl = Controls[0];
        (m_initializingControl as EmptyDisplay).SetConnectErrorState();
        Replace();
        m_initializingControl = failedControl;
        return;
      }
      (m_initializingControl as IDisplay).StateChanged -= new System.EventHandler(InitializingDisplay_StateChanged);
      // notify EmptyDisplay Replacement success
      if (m_initializingControl is EmptyDisplay)
      {
        // Raised only when switching to the empty display, with the tile's line and coder ids.
        if (EmptyDisplayReplacementEvent != null)
          EmptyDisplayReplacementEvent(m_tile.LineId, m_tile.CoderId);
        (m_initializingControl as IDisplay).SetVisible(true);
      }
      else // display JPEG
      {
        (m_initializingControl as IDisplay).SetVisible(true);
      }

      if (CurrentControl != null)
      {
        if (CurrentControl != m_initializingControl)
        {
          (CurrentControl as IDisplay).SetVisible(false);
        }
      }
      if (CurrentControl is IDisplay)
        (CurrentControl as IDisplay).DecodeAudio = false;

      if (CurrentControl != null)
      {
        var cameoDisplay = CurrentControl as VideoSDKDisplay;
        if (cameoDisplay != null)
        {
          cameoDisplay.Source = null;
        }
      }

      CurrentControl = m_initializingControl;
      m_initializingControl = null;

      if (CurrentControl is IDisplay)
        (CurrentControl as IDisplay).DecodeAudio = true;


      if (m_source != null)
        Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Debug, "Successfully connected to {0}", m_source.HostWithPort);

      if (DisplayStateChanged != null)
        DisplayStateChanged.Invoke();
    }



    /////////////////////////////////////////////////////////////////////
    //
    //  Forward key to App-Control which collects all key events of the monitor wall
    //

    private void Monitor_KeyDown( object sender, System.Windows.Forms.KeyEventArgs e )
    {
      // Key presses on any tile are routed to the shared monitor-wall handler.
      Britetec.VidosLite.Viewer.MainStartup.OnKeyDown( e );
    }

    /////////////////////////////////////////////////////////////////////
    //
    //  Rendering
    //

    private void Monitor_Paint(object sender, PaintEventArgs e)
    {
    }



    #region Event Overrides
    protected override void OnPaint(PaintEventArgs e)
    {
    }
    #endregion Event Overrides
  }
  #endregion IDisplay Interface declaration
}
