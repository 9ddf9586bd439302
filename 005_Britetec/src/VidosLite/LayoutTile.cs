/*
 * A WinForms control that frames one video tile in a layout and hosts a Monitor child that shows
 * the connected source. ConnectVideo builds a SourceInfo from a URL and flag bits and hands it to
 * the Monitor; PTZ, preset, freeze, playback, snapshot and mute calls are passed straight on to
 * it. The tile draws nothing in OnPaint. A parent calls Redraw with a Graphics and offsets, which
 * paints the Monitor's IDisplay children and then the frame around them. The frame color comes
 * from a red-alarm flag or a stack of highlight indices, and each change invalidates the tile and
 * marks its line dirty through LayoutManager.SetDirtyFlag. Full-screen and picture-in-picture
 * modes resize the tile, exclude each other, and restore the saved bounds when they end.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;
using Britetec.Util;
using Britetec.VidosLite;
using System.Drawing;
using System.IO;

namespace Britetec.VidosLite
{
    public class LayoutTile : Control
    {
        /// <summary>
        /// Shared by all tiles and loaded only once, by the first tile constructed (see
        /// s_logoFirstCheck).
        /// </summary>
        private static Bitmap s_noCamLogo = null;
        private static Bitmap s_logo = null;
        /// <summary>
        /// Cleared after the first constructor run, so later tiles reuse the static logos even when
        /// their SuppressConnects value differs.
        /// </summary>
        private static bool s_logoFirstCheck = true;
        /// <summary>
        /// Width in pixels of the margin between the tile edge and the Monitor, read from config
        /// with default 4; it decides both the Monitor inset and which outer frame style is drawn.
        /// </summary>
        private static int s_cameoDistance = Config.GetInt32("CameoDistance", 4);

        private static Pen s_redPen = new Pen(Color.Red);
        private static Pen s_blackPen = new Pen(Color.Black);
        /// <summary>
        /// Indexed by HighlightingIndex: entry 0 is the normal frame color and entries 1 to 4 are
        /// highlight colors; created by the first constructor call.
        /// </summary>
        private static Pen[] s_borderPens = null;
        private static Pen s_highlightedPen = new Pen(Color.White);
        private static Pen s_penl = new Pen(Color.FromArgb(145, 145, 145));  // left bottom
        private static Pen s_penb = new Pen(Appearance.BackColor);           // center background
        private static Pen s_pend = new Pen(Appearance.DarkEdgeColor);       // right top

        /// <summary>
        /// Together with CoderId, used to match alarm events to this tile; also passed to
        /// LayoutManager.SetDirtyFlag.
        /// </summary>
        public int LineId;
        public int PreviousCoderId;
        public int CoderId
        {
            set
            {
                if (m_coderId != value)
                {
                    m_coderId = value;
                    // Reset highlighting (otherwise old sources and new sources may be highlighted at the same time)
                    ClearHighlightingIndex(0);
                }
            }
            get { return m_coderId; }
        }
        /// <summary>
        /// When true, ConnectVideo ignores every request, and a tile constructed first loads the
        /// extended-config logo.
        /// </summary>
        public bool SuppressConnects;
        private Size m_maxSize = new Size(0, 0);
        /// <summary>
        /// Holds the normal bounds while full-screen or picture-in-picture is active, so leaving
        /// either mode can restore them.
        /// </summary>
        private Rectangle m_actualBounds = new Rectangle(0, 0, 0, 0);
        private int m_coderId;
        private Monitor m_monitor;
        /// <summary>
        /// When true, the inner frame is drawn red instead of the highlight color; set by the
        /// red-frame methods and cleared by stopBlinking.
        /// </summary>
        private bool m_redFrame;

        /// <summary>
        /// Null until a constructor has loaded them; Logo can stay null when no logo file is found.
        /// </summary>
        public static Bitmap NoCamLogo { get { return s_noCamLogo; } }
        public static Bitmap Logo { get { return s_logo; } }

        [DllImport("user32.dll")]
        static extern bool SendMessage(IntPtr hWnd, int wMsg, IntPtr wParam, IntPtr lParam);

        [DllImport("unmanaged.dll")]
        public static extern void VideoOutputStatusChange(int screen, int tile, int status);

        public CfgTileInfo TileInfo;

        /// <summary>
        /// Builds the shared pens and logos on first use, sets up user painting, creates the
        /// manually positioned Monitor child, and subscribes to the static alarm event, which
        /// Dispose removes again.
        /// </summary>
        public LayoutTile(int lineId, Size maxSize, bool suppressConnects)
        {
            LineId = lineId;
            m_maxSize = maxSize;
            SuppressConnects = suppressConnects;

            // Create border pens
            if (s_borderPens == null)
            {
                s_borderPens = new Pen[5];
                s_borderPens[0] = new Pen(Color.FromArgb(57, 57, 74));
                s_borderPens[1] = new Pen(Color.White);
                s_borderPens[2] = new Pen(Color.LightYellow);
                s_borderPens[3] = new Pen(Color.LightGreen);
                s_borderPens[4] = new Pen(Color.LightBlue);
            }

            // Opaque plus AllPaintingInWmPaint stops background erasing; together with the empty
            // OnPaint, all visible drawing comes from Redraw.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint, true);
            UpdateStyles();
            BackColor = Color.FromArgb(57, 57, 74);

            if (s_logoFirstCheck)
            {
                // Load NoCam logo from config directory or install directory
                if (s_noCamLogo == null)
                {
                    try
                    {
                        string noCamLogoPath = Config.GetConfDir() + "\\NoCamLogo.jpg";
                        if (File.Exists(noCamLogoPath))
                        {
                            Image image = Appearance.GetImage(noCamLogoPath, true);
                            if (image != null)
                            {
                                // Dividing and then multiplying by 2 rounds each side down to an
                                // even number, e.g. 705x481 becomes 704x480.
                                s_noCamLogo = new Bitmap(image, new Size(image.Width / 2 * 2, image.Height / 2 * 2));
                                image.Dispose();
                            }
                        }
                    }
                    catch { }
                }
                // Falls back in order to a fixed install path, the working directory and then a
                // built-in resource image; the first non-null image is used.
                if (s_noCamLogo == null)
                {
                    Image image = Appearance.GetImage(@"c:\program files (x86)\bosch\FreezeImage.png", true);  
                    if (image == null)
                    {
                        image = Appearance.GetImage(Directory.GetCurrentDirectory() + "\\FreezeImage.png", true);
                        if (image == null)
                        {
                            image = Appearance.GetImage("NoCam_4CIF_neu.png");
                        }
                    }
                    s_noCamLogo = new Bitmap(image, new Size(image.Width / 2 * 2, image.Height / 2 * 2));
                }

                // Only the first constructed tile decides s_logo: the extended-config image when
                // connects are suppressed, otherwise an optional Logo.jpg from the config
                // directory, which leaves s_logo null when the file is absent or unreadable.
                if (SuppressConnects)
                {
                    Image image = Appearance.GetImage("ExtendedConfigMode_4CIF.png");
                    s_logo = new Bitmap(image, new Size(image.Width / 2 * 2, image.Height / 2 * 2));
                }
                else
                {
                    // Load logo from, config directory or install directory
                    try
                    {
                        string logoPath = Config.GetConfDir() + "\\Logo.jpg";
                        if (File.Exists(logoPath))
                        {
                            Image image = Appearance.GetImage(logoPath, true);
                            if (image != null)
                            {
                                s_logo = new Bitmap(image, new Size(image.Width / 2 * 2, image.Height / 2 * 2));
                                image.Dispose();
                            }
                        }
                    }
                    catch { }
                }
                s_logoFirstCheck = false;
            }

            AllowDrop = false;
            Resize += new EventHandler(LayoutTile_Resize);
            Move += new EventHandler(LayoutTile_Move);
            Paint += new PaintEventHandler(LayoutTile_Paint);
            // The Monitor is not docked; SetMonitorPosition places it on every Move and Resize.
            m_monitor = new Monitor(this);
            Controls.Add(m_monitor);
            m_monitor.Dock = System.Windows.Forms.DockStyle.None;
            m_monitor.DisplayStateChanged += new Monitor.Monitor_DisplayStateChangedDelegate(Monitor_DisplayStateChanged);
            VideoSDKDisplay.VideoInputAlarmEvent += new VideoSDKDisplay.VideoInputAlarmEventDelegate(VideoSDKDisplay_VideoInputAlarmEvent);


        }

        /// <summary>
        /// Only stores the area used for full screen and for picture-in-picture placement; the
        /// current bounds are not changed.
        /// </summary>
        public void UpdateEmbedding(Size maxSize)
        {
            m_maxSize = maxSize;
        }

        void LayoutTile_Move(object sender, EventArgs e)
        {
            SetMonitorPosition();
        }

        void LayoutTile_Resize(object sender, EventArgs e)
        {
            SetMonitorPosition();
        }

        /// <summary>
        /// Sets the layout position directly and drops both the full-screen and the
        /// picture-in-picture flag without restoring anything, so the new bounds become the normal
        /// ones.
        /// </summary>
        public void SetBounds(Rectangle bounds)
        {
            Bounds = bounds;
            m_actualBounds = Bounds;
            m_fullScreen = false;
            m_pictureInPicture = false;
        }

        private bool m_fullScreen = false;
        public bool IsInFullScreenMode { get { return m_fullScreen; } }
        private bool m_pictureInPicture = false;
        public bool IsPictureInPictureMode { get { return m_pictureInPicture; } }

        /// <summary>
        /// Entering full screen first ends picture-in-picture, which restores the normal bounds, so
        /// m_actualBounds saves the normal rectangle rather than the shrunken one; the tile then
        /// covers m_maxSize from (0,0). Always returns true.
        /// </summary>
        public bool SetFullScreen(bool state)
        {
            if (state != m_fullScreen)
            {
                if (state)
                {
                    SetPictureInPicture(false);
                    m_actualBounds = Bounds;
                    Bounds = new Rectangle(new Point(0, 0), m_maxSize);
                }
                else
                {
                    Bounds = m_actualBounds;
                } 
                SetMonitorPosition();
                m_fullScreen = state;
            }
            if (m_fullScreen)
            {
                // This is necessary to make sure this tile is not overlapped by a (full screen) tile
                // with higher order in the layout list
                BringToFront();
            }
            return true;
        }

        /// <summary>
        /// Shrinks the tile to half its width and height and keeps it toward the nearer screen
        /// corner, inset by an eighth of its smaller side. Example: bounds (0,0,800,600) with
        /// m_maxSize 1600x1200 give offset min(100,75)=75 and center (400,300), which lies left of
        /// 790 and above 590, so the result is (75,75,400,300). A center right of or below the
        /// screen middle minus 10 anchors the tile to its right or bottom edge instead. Always
        /// returns true.
        /// </summary>
        public bool SetPictureInPicture(bool state)
        {
            if (state != m_pictureInPicture)
            {
                if (state)
                {
                    // Ends full screen first so the saved bounds are the normal ones.
                    SetFullScreen(false);
                    m_actualBounds = Bounds;
                    int offset = Math.Min(m_actualBounds.Width / 8, m_actualBounds.Height / 8);
                    int center_x = m_actualBounds.Left + m_actualBounds.Width / 2;
                    int center_y = m_actualBounds.Top + m_actualBounds.Height / 2;
                    int target_x = 0;
                    int target_y = 0;
                    int target_w = m_actualBounds.Width / 2;
                    int target_h = m_actualBounds.Height / 2;
                    if (center_x < m_maxSize.Width / 2 - 10)
                    {
                        target_x = m_actualBounds.Left + offset;
                    }
                    else
                    {
                        target_x = m_actualBounds.Right - target_w - offset;
                    }
                    if (center_y < m_maxSize.Height / 2 - 10)
                    {
                        target_y = m_actualBounds.Top + offset;
                    }
                    else
                    {
                        target_y = m_actualBounds.Bottom - target_h - offset;
                    }
                    Bounds = new Rectangle(target_x, target_y, target_w, target_h);
                }
                else
                {
                    Bounds = m_actualBounds;
                }
                SetMonitorPosition();
                m_pictureInPicture = state;
            }
            if (m_pictureInPicture)
            {
                // This is necessary to make sure this tile is not overlapped by a (full screen) tile
                // with higher order in the layout list
                BringToFront();
            }
            return true;
        }

        /// <summary>
        /// Example with CameoDistance 4 and a 200x100 display rectangle: the Monitor gets
        /// (4,4,192,92). If either side is not larger than twice the distance, the Monitor fills
        /// the whole rectangle and no inner frame shows around it.
        /// </summary>
        private void SetMonitorPosition()
        {
            Rectangle bounds = DisplayRectangle;
            if (bounds.Width > s_cameoDistance * 2 && bounds.Height > s_cameoDistance * 2)
            {
                bounds.X += s_cameoDistance;
                bounds.Y += s_cameoDistance;
                bounds.Width -= s_cameoDistance * 2;
                bounds.Height -= s_cameoDistance * 2;
            }
            m_monitor.Left = bounds.X;
            m_monitor.Top = bounds.Top;
            m_monitor.Width = bounds.Width;
            m_monitor.Height = bounds.Height;
        }

        /// <summary>
        /// Changing this affects every tile, but existing Monitors are only re-inset at their next
        /// Move or Resize.
        /// </summary>
        public static int CameoDistance
        {
            get { return s_cameoDistance; }
            set { s_cameoDistance = value; }
        }

        /// <summary>
        /// Reports the status with screen set to the parent LayoutManager's LineId and tile set to
        /// CoderId; nothing is sent when the parent is not a LayoutManager.
        /// </summary>
        public void SendVideoOutputStatusChange(int status)
        {
            LayoutManager layoutManager = Parent as LayoutManager;
            if (layoutManager != null)
            {
                VideoOutputStatusChange(layoutManager.LineId, CoderId, status);
            }
        }

        public SourceInfo Source { get { return m_monitor.Source; } }

        const string cKEY_IP_ALARM10 = "alarm_ip[@id=10]";
        const string cKEY_PASSWORD = "password";

        public static string InsertLoginData(string connectUrl)
        {
            if(connectUrl.IndexOf(":*@") > 0)
            {
                string key = cKEY_IP_ALARM10 + "/" + cKEY_PASSWORD;
                string cspPass = Config.GetString(key, "");
                if (cspPass == "")
                {
                    connectUrl = connectUrl.Replace(":*@", "@");
                }
                else
                {
                    connectUrl = connectUrl.Replace(":*@", string.Format(":{0}@", cspPass));
                }
            }
            return connectUrl;
        }
        /// <summary>
        /// Fills a SourceInfo from the arguments and flag bits and assigns it to the Monitor, which
        /// makes the connection; each accepted connect also stops alarm blinking for this tile.
        /// </summary>
        public void ConnectVideo(string url, int encoder, int encoderLine, int flags, bool allowAudio,
            string proxy, int viewType, double centerX, double centerY, 
            double pan, double tilt, double scale, int preset,
            string onvifTransportProtocol, string onvifProfileToken)
        {
            if (SuppressConnects)
            {
                Logger.Log(Logger.LogType.Debug, "Suppressing connect request");
                return;
            }
            SourceInfo source = new SourceInfo();
            source.Url = InsertLoginData(url);
            source.EncoderLine = encoderLine;
            source.Encoder = encoder;
            source.Flags = flags;
            // Bit 4 (value 16) requests recorded video; e.g. flags 16 gives (16>>4)&1 = 1.
            source.Recording = ((flags >> 4) & 1) == 1;
            if (source.Recording)
            {
                int permissions = Config.GetInt32("permissions", 0);
                // Recorded video needs bit 0 of the configured permissions; without it the request
                // becomes live.
                if ((permissions & 1) == 0)
                {
                    // falling back to live video
                    source.Recording = false;
                    Logger.Log(Logger.LogType.Debug, "No permission to view recorded video, falling back to live video");
                }
            }
            if (proxy != "")
            {
                // proxy can be "coderProxy", "coderProxyMpeg4", ....
                source.VideoSDKConnectProgID = "GCA." + proxy + ".DeviceProxy";
            }
            source.ViewType = viewType;
            source.CenterX = centerX;
            source.CenterY = centerY;
            source.Pan = pan;
            source.Tilt = tilt;
            source.Scale = scale;
            source.Preset = preset;
            source.OnvifTransportProtocol = onvifTransportProtocol;
            source.OnvifProfileToken = onvifProfileToken;
            // Only the first matching coding bit counts, in this order: 2 MPEG4, 4 MPEG2, 512
            // H264, 1024 JPEG, 8192 H265; e.g. flags 514 yields MPEG4. With none of these bits
            // set, Coding stays as SourceInfo sets it.
            if((flags & 2) != 0)
                source.Coding = "MPEG4";
            else if ((flags & 4) != 0)
                source.Coding = "MPEG2";
            else if ((flags & 512) != 0)
                source.Coding = "H264";
            else if ((flags & 1024) != 0)
                source.Coding = "JPEG";
            else if ((flags & 8192) != 0)
                source.Coding = "H265";

            // Bit 64 turns the metadata overlay on; nothing here turns it off.
            if ((flags & 64) != 0)
                source.MetadataOverlayEnabled = true;

            source.AllowAudio = allowAudio;
            m_monitor.Source = source;
            stopBlinking();
        }

        public void Disconnect()
        {
            // A null source ends the Monitor's connection; the stored tile configuration is left
            // as it is.
            m_monitor.Source = null;
        }

        /// <summary>
        /// clearConfig: the tile leaves the layout, so its stored connection is cleared too and
        /// is not restored at the next start (a plain Disconnect, as at shutdown, keeps it).
        /// </summary>
        public void Disconnect(bool clearConfig)
        {
            // Skipped when CoderId is 0 or less.
            if (clearConfig && CoderId > 0)
                new CfgTileInfo(LineId, CoderId).SaveToConfig();
            Disconnect();
        }

        public int VideoMemoryLoad { get { return m_monitor.VideoMemoryLoad; } }

        /// <summary>
        /// Unsubscribes from the static alarm event first, since the static event would otherwise
        /// keep calling this tile after disposal; a delegate built from the same method and target
        /// removes the earlier one.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            VideoSDKDisplay.VideoInputAlarmEvent -= new VideoSDKDisplay.VideoInputAlarmEventDelegate(VideoSDKDisplay_VideoInputAlarmEvent);
            Disconnect();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Ordered stack of active highlight indices: the last entry decides the frame color, and
        /// each index appears at most once.
        /// </summary>
        List<int> m_highlightingIndex = new List<int>();
        public int HighlightingIndex
        {
            get
            {
                // With no active highlight this returns 0, the normal border pen.
                if (m_highlightingIndex.Count > 0)
                {
	                return m_highlightingIndex[m_highlightingIndex.Count-1];
                }
                else
                    return 0;
            }
        }

        /// <summary>
        /// Argument 0 clears all highlights, and any other value removes just that entry so the
        /// next most recent one takes effect. The tile is invalidated and its line marked dirty
        /// only when something was removed.
        /// </summary>
        public void ClearHighlightingIndex(int highlightingIndex)
        {
            if (highlightingIndex == 0)
            {
                if (m_highlightingIndex.Count > 0)
                {
                    m_highlightingIndex.Clear();
                    Invalidate();
                    LayoutManager.SetDirtyFlag(LineId);
                }
                return;
            }
            else if (m_highlightingIndex.Contains(highlightingIndex))
            {
                m_highlightingIndex.Remove(highlightingIndex);
                Invalidate();
                LayoutManager.SetDirtyFlag(LineId);
                return;
            }
        }

        public void SetHighlightingIndex(int highlightingIndex)
        {
            // Only 1 to 4 are accepted, the s_borderPens entries other than the normal pen.
            if (highlightingIndex <= 0 || highlightingIndex >= s_borderPens.Length)
                return;

            // A repeated index is moved to the end so it becomes the visible one; e.g. list [2,3]
            // and set 2 gives [3,2] and color index 2.
            if (m_highlightingIndex.Contains(highlightingIndex))
            {
                m_highlightingIndex.Remove(highlightingIndex);
            }
            m_highlightingIndex.Add(highlightingIndex);
            Invalidate();
            LayoutManager.SetDirtyFlag(LineId);
        }

        private void LayoutTile_Paint(object sender, PaintEventArgs e)
        {
        }

        /// <summary>
        /// On redraw the tile paints also its child controls (which are only the AxCameo with
        /// no PictureBox between)
        /// </summary>
        /// <param name="graphics"></param>
        /// <param name="left"></param>
        /// <param name="top"></param>
        public void Redraw(Graphics graphics, int left, int top)
        {
            // Check all child controls if they need repainting and paint them if so.
            foreach (Control c in Controls)
            {
                // Children of the Monitor are drawn at absolute positions built from the tile
                // offset plus the Monitor's and the child's positions, e.g. left 100 + Monitor 4 +
                // display 0 gives 104.
                foreach (Control cc in c.Controls)
                {
                    IDisplay d = cc as IDisplay;
                    if (d.GetVisible())
                    {
                        d.Redraw(graphics, left + c.Left + cc.Left, top + c.Top + cc.Top);
                    }
                }
            }

            // An idle or failed Monitor shows no alarm frame, so the red flag is dropped before
            // drawing.
            if (m_monitor.State == DisplayStateEnum.Idle)
            {
                m_redFrame = false;
            }
            else if (m_monitor.State == DisplayStateEnum.ConnectError)
            {
                m_redFrame = false;
            }

            Rectangle bounds = DisplayRectangle;
            // The inner ring needs more than 2 pixels each way, and the outer frame is drawn only
            // when the margin fits, i.e. more than twice CameoDistance.
            if (bounds.Width > 2 && bounds.Height > 2)
            {
                DrawInnerFrame(graphics, left, top);
            }
            if (bounds.Width > 2 * s_cameoDistance && bounds.Height > 2 * s_cameoDistance)
            {
                DrawOuterFrame(graphics, left, top);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Do not want Control to do its normal painting, so don't call the base class method.
        }

        /// <summary>
        /// Fills the ring between the full display rectangle and the Monitor inset with one solid
        /// color; when the tile is too small for an inset, the whole rectangle is filled.
        /// </summary>
        private void DrawInnerFrame(Graphics graphics, int left, int top)
        {
            Rectangle bounds = DisplayRectangle;
            Region region = new Region(new Rectangle(left + bounds.X, top + bounds.Y, bounds.Width, bounds.Height));

            if (bounds.Width > s_cameoDistance * 2 && bounds.Height > s_cameoDistance * 2)
            {
                region.Exclude(new Rectangle(left + bounds.X + s_cameoDistance, top + bounds.Y + s_cameoDistance,
                    bounds.Width - s_cameoDistance * 2,
                    bounds.Height - s_cameoDistance * 2));
            }
            // Red takes precedence over any highlight color.
            Pen pen = m_redFrame ? s_redPen : s_borderPens[HighlightingIndex];
            graphics.FillRegion(pen.Brush, region);
        }

        /// <summary>
        /// Draws one-pixel bevel and background lines on the outermost pixels, chosen by
        /// CameoDistance. Above 3 it draws background outlines at offsets 0 and 2 with bevel lines
        /// at 1 between them; at exactly 3, a background outline at 0 and a bevel at 1; at exactly
        /// 2, only a bevel at 0. At 1 or less nothing is drawn. Coordinates use the control's Width
        /// and Height, not DisplayRectangle.
        /// </summary>
        private void DrawOuterFrame(Graphics graphics, int left, int top)
        {
            // Draw outer frame (only visible if cameo distance larger than inner frame width)
            // Bevel effect

            if (s_cameoDistance > 3)
            {
                graphics.DrawLines(s_penl, new Point[] {
                            new Point(left+1, top+Height-3),
                            new Point(left+1, top+1), 
                            new Point(left+Width-2, top+1)});

                graphics.DrawLines(s_pend, new Point[] {
                            new Point(left+Width-2, top+2),
                            new Point(left+Width-2, top+Height-2),
                            new Point(left+1, top+Height-2)});

                graphics.DrawLines(s_penb, new Point[] {
                            new Point(left, top), 
                            new Point(left+Width-1, top), 
                            new Point(left+Width-1, top+Height-1), 
                            new Point(left, top+Height-1),
                            new Point(left, top)});

                graphics.DrawLines(s_penb, new Point[]{
                            new Point(left+2, top+2),
                            new Point(left+Width-3, top+2),
                            new Point(left+Width-3, top+Height-3),
                            new Point(left+2, top+Height-3),
                            new Point(left+2, top+2)});
            }
            else if (s_cameoDistance > 2)
            {
                graphics.DrawLines(s_penb, new Point[] {
                            new Point(left, top), 
                            new Point(left+Width-1, top), 
                            new Point(left+Width-1, top+Height-1), 
                            new Point(left, top+Height-1),
                            new Point(left, top)});
                graphics.DrawLines(s_penl, new Point[] {
                            new Point(left+1, top+Height-3),
                            new Point(left+1, top+1), 
                            new Point(left+Width-2, top+1)});

                graphics.DrawLines(s_pend, new Point[] {
                            new Point(left+Width-2, top+2),
                            new Point(left+Width-2, top+Height-2),
                            new Point(left+1, top+Height-2)});
            }


            else if (s_cameoDistance > 1)
            {
                // only one frame - bevel effect (dark left top, light right bottom)
                graphics.DrawLines(s_penl, new Point[] {
                            new Point(left, top+Height-2),
                            new Point(left, top), 
                            new Point(left+Width-1, top)});

                graphics.DrawLines(s_pend, new Point[] {
                            new Point(left+Width-1, top+1),
                            new Point(left+Width-1, top+Height-1),
                            new Point(left, top+Height-1)});

            }
        }

        protected override void WndProc(ref Message m)
        {
            // Forwards WM_COMMAND (0x111) to the hosted control's window with SendMessage, then
            // still lets the base control process the message.
            if (m_monitor.AxCameoControl != null &&
                m.Msg == 0x111)	//  WM_COMMAND
            {
                // redirect WM_COMMAND to Cameo
                SendMessage(m_monitor.AxCameoControl.Handle, m.Msg, m.WParam, m.LParam);
            }
            base.WndProc(ref m);
        }

		/// <summary>
		/// Runs when the Monitor changes state, so the frame, which depends on that state, is
		/// redrawn.
		/// </summary>
		void Monitor_DisplayStateChanged()
		{
            Invalidate();
            LayoutManager.SetDirtyFlag(LineId);
		}

        /// <summary>
        /// Reacts only to alarms for this tile's line and coder. CameoAlarmMode from config,
        /// default 1, is passed to the parent LayoutManager to start blinking, and 0 or less
        /// disables it. Starting needs a LayoutManager parent, while an alarm end always clears the
        /// red frame.
        /// </summary>
        void VideoSDKDisplay_VideoInputAlarmEvent(int lineId, int coderId, bool alarm)
        {
            if (lineId == LineId && coderId == CoderId)
            {
                if (alarm)
                {
                    LayoutManager layoutManager = Parent as LayoutManager;
                    if (layoutManager != null)
                    {
                        int cameoAlarmMode = Config.GetInt32("CameoAlarmMode", 1);
                        if (cameoAlarmMode > 0)
                        {
                            // start alarm
                            layoutManager.StartBlinking(LineId, CoderId, cameoAlarmMode);
                        }
                    }
                }
                else
                {
                    stopBlinking();
                }
            }
        }

        /// <summary>
        /// Stops the parent's blinking for this line and coder when the parent is a LayoutManager,
        /// and always clears the red frame.
        /// </summary>
        private void stopBlinking()
        {
            // stop alarm
            LayoutManager layoutManager = Parent as LayoutManager;
            if (layoutManager != null)
            {
                layoutManager.StopBlinking(LineId, CoderId);
            }
            ClearRedFrame();
        }


        public void ClearRedFrame()
        {
            m_redFrame = false;
            Invalidate();            
            LayoutManager.SetDirtyFlag(LineId);
        }
        /// <summary>
        /// Each red-frame setter invalidates the tile and marks its line dirty so the next Redraw
        /// shows the change; ToggleRedFrame flips the state on each call.
        /// </summary>
        public void SetRedFrame()
        {
            m_redFrame = true;
            Invalidate();
            LayoutManager.SetDirtyFlag(LineId);
        }
        public void ToggleRedFrame()
        {
            m_redFrame = !m_redFrame;
            Invalidate();
            LayoutManager.SetDirtyFlag(LineId);
        }

        public static bool AllowAudio(int lineId, int coderId, ushort flags)
        {
            // Audio allowed for VideoSDK line 1, coder 1, if "client audio" is checked
            if(lineId == 1 && coderId == 1 && ((flags >> 11) &1) == 1)
            {
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Set PTZ features of video displayed with this tile
        /// </summary>
        /// <param name="pan"></param>
        /// <param name="tilt"></param>
        /// <param name="zoom"></param>
        /// <param name="iris"></param>
        /// <param name="focus"></param>
        /// <returns></returns>
        public bool SetPTZIF(double pan, double tilt, double zoom, double iris, double focus)
		{
			// Values are passed on unchanged, and the Monitor's result is returned.
			return m_monitor.SetPTZIF(pan, tilt, zoom, iris, focus);
		}

        /// <summary>
        /// Set PTZIF preset
        /// </summary>
        /// <param name="preset"></param>
        /// <returns></returns>
        public bool SetPreset(int preset)
        {
            // The first Monitor argument is always false here.
            return m_monitor.SetPreset(false, preset);
        }

        /// <summary>
        /// Freeze video and/or VCA
        /// </summary>
        /// <param name="video"></param>
        /// <param name="vca"></param>
        /// <returns></returns>
        public bool Freeze(bool video, bool vca)
        {
            return m_monitor.Freeze(video, vca);
        }

        /// <summary>
        /// Set recording mode
        /// </summary>
        /// <param name="recordingMode"></param>
        /// <returns></returns>
        public bool SetRecordingMode(int recordingMode)
        {
            return m_monitor.SetRecordingMode(recordingMode);
        }

        /// <summary>
        /// Get snapshot
        /// </summary>
        /// <param name="timeStampUtc"></param>
        /// <param name="localTimeOffsetS"></param>
        /// <param name="snapshot"></param>
        public void GetSnapshot(out DateTime timeStampUtc, out int localTimeOffsetS, out Bitmap snapshot)
        {
            m_monitor.GetSnapshot(out timeStampUtc, out localTimeOffsetS, out snapshot);
        }

        /// <summary>
        /// Mute/unmute
        /// </summary>
        /// <param name="muteOn"></param>
        public void Mute(bool muteOn)
        {
            m_monitor.Mute(muteOn);
        }

        /// <summary>
        /// Set playback speed
        /// </summary>
        /// <param name="steps"></param>
        /// <param name="playbackSpeed"></param>
        /// <returns></returns>
        public bool SetPlaybackSpeed(int steps, int playbackSpeed)
        {
            return m_monitor.SetPlaybackSpeed(steps, playbackSpeed);
        }

        /// <summary>
        /// Set playback skip mode
        /// </summary>
        /// <param name="skip"></param>
        /// <returns></returns>
        public bool SetPlaybackSkip(int skip)
        {
            return m_monitor.SetPlaybackSkip(skip);
        }
    }
}
