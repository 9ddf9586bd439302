/*
 * Hosts the video tiles of one line as child controls, lays them out on a grid taken from
 * LayoutInfos and paints through a back buffer. UpdateTiles runs on resize and when the active
 * layout changes. It recycles or creates LayoutTile controls, numbers them in reading order as
 * coder ids and hands back previous ids where it can. It parks surplus tiles off-screen in the
 * inactive list and raises the static begin and end events. Repaints are throttled: a 100 ms timer
 * asks for one while this line's static dirty flag is set, and OnPaint clips tiles with regions,
 * draws them and clears the flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Britetec.Util;
using Britetec.VidosLite.Viewer;

namespace Britetec.VidosLite {
  #region Layout Manager
  public partial class LayoutManager : Control {
    [DllImport("user32.dll", EntryPoint = "SendMessageA", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
    private static extern int SendMessage(int hwnd, int wMsg, int wParam, int lParam);
    [DllImport("user32.dll", EntryPoint = "SendNotifyMessageA", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
    private static extern int SendNotifyMessage(int hwnd, int wMsg, int wParam, int lParam);

    public static ITemperatureInfo TemperatureInfo = null;

    /// <summary>
    /// Static, so each constructed manager overwrites the value for all of them.
    /// </summary>
    public static uint DebugMode = 0;

    /// <summary>
    /// One-based line number; it selects this manager's dirty flag and layout config keys, and it
    /// is passed to every tile and layout event.
    /// </summary>
    public int LineId = 0;

    public volatile bool Activated = false;

    /// <summary>
    /// Tiles currently mapped to layout cells; after UpdateTiles they hold coder ids 1 to the cell
    /// count.
    /// </summary>
    public List<Control> ActiveControls = new List<Control>();
    /// <summary>
    /// Tiles kept for reuse: they stay children of this control, placed off-screen, clipped to
    /// nothing and left with coder id 0.
    /// </summary>
    private List<Control> m_inactiveControls = new List<Control>();

    /// <summary>
    /// Guards m_activeTileLayoutInfo for readers such as TilesCount and GetTileBounds; UpdateTiles
    /// reads the field without taking it.
    /// </summary>
    private object m_activeTileLayoutInfoMutex = new object();
    LayoutInfo m_activeTileLayoutInfo = null;

    /// <summary>
    /// One blinker per coder id; the line id is not part of the key.
    /// </summary>
    private Dictionary<int, Blink> m_blinkers = new Dictionary<int, Blink>();

    private Form m_parentForm = null;
    public bool SuppressConnects = false;
    /// <summary>
    /// Size handed to LayoutInfo.CreateLayouts and to every tile; it is fixed at construction,
    /// while tile bounds follow the client rectangle.
    /// </summary>
    private Rectangle m_bounds = new Rectangle(0, 0, 0, 0);

    private System.Windows.Forms.Timer m_timer = new System.Windows.Forms.Timer();

    /// <summary>
    /// Builds the layouts for the given bounds and starts with LayoutInfos[1], the grid built for n
    /// = 2 in CreateLayouts. No tiles exist until UpdateTiles runs, which the Resize handler does.
    /// </summary>
    public LayoutManager(Rectangle bounds, int lineId, Form parentForm, bool suppressConnects, uint debugMode)
      : base() {
      // With Opaque and AllPaintingInWmPaint no separate background erase happens; OnPaint covers
      // the whole area from m_buffer.
      SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque
        | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
      UpdateStyles();
      BackColor = Color.FromArgb(57, 57, 74);
      m_bounds = bounds;
      LineId = lineId;
      m_parentForm = parentForm;
      // Stored in a static, so the last constructed manager decides CameoAspectRatioType for all
      // of them.
      s_cameoAspectRatioType = Config.GetInt32("cameoAspectRatio", 0);
      SuppressConnects = suppressConnects;
      DebugMode = debugMode;

      LayoutInfo.CreateLayouts(this, m_bounds.Size, CameoAspectRatioType);
      lock (m_activeTileLayoutInfoMutex) {
        m_activeTileLayoutInfo = LayoutInfos[1];
      }

      Paint += new PaintEventHandler(LayoutManager_Paint);
      Resize += new EventHandler(LayoutManager_Resize);
      KeyDown += new KeyEventHandler(LayoutManager_KeyDown);

      m_timer.Tick += new EventHandler(Timer_Tick);
      m_timer.Interval = 100; // worst case redraw delay is 100 ms
      m_timer.Start();
    }

    private DateTime m_lastTickTime = DateTime.MinValue;
    /// <summary>
    /// Ticks can arrive closer together than the interval, so work is done only when more than 99
    /// ms have passed since the last handled tick.
    /// </summary>
    private void Timer_Tick(object sender, EventArgs e) {
      DateTime currentTime = DateTime.Now;
      if ((currentTime - m_lastTickTime).TotalMilliseconds > 99) {
        // If no paint has finished in the last 4 s, the in-progress flag is cleared so a request
        // that never reached OnPaint cannot block InitiateRedraw for good, and a redraw is forced
        // even without a dirty flag.
        bool overrun = (currentTime - m_paintFinishedTime).TotalMilliseconds > 4000;
        if (overrun)
          m_paintInProgress = false;
        // No redraw is started while UpdateTiles is rearranging tiles; it requests one itself.
        if ((IsDirty(LineId) || overrun) && !m_layoutChangeInProgess) {
          Logger.Log(Logger.LogType.Debug, "Initiating redraw in timer {0} because {1}", LineId,
            IsDirty(LineId) ? "dirty flag is set" : "last redraw is too long ago");
          InitiateRedraw();
        }
        m_lastTickTime = currentTime;
      }
    }

    /// <summary>
    /// Marks a paint as in progress and records the request time used for the delay log in OnPaint.
    /// Further calls are suppressed until OnPaint clears the flag, or the timer's 4 s overrun does.
    /// </summary>
    public void InitiateRedraw() {
      if (Width == 0 || Height == 0 || m_paintInProgress) {
        //: don't do a WM_PAINT while things are in motion (for example during update of coderids)
        Logger.Log(Logger.LogType.Debug, "Suppressing WM_PAINT ({0})", LineId);
      } else {
        m_paintInProgress = true;
        m_paintRequestedTime = DateTime.Now;
        Invalidate();
        Logger.Log(Logger.LogType.Debug, "Sending WM_PAINT ({0})", LineId);
        // 0x0f is WM_PAINT; the notify variant returns without waiting for the paint to run.
        // Without user32 (Mono on Linux) the Invalidate above requests the paint.
        try {
          SendNotifyMessage(Handle.ToInt32(), 0x0f, 0, 0);
        } catch (EntryPointNotFoundException) {
        }
      }
    }

    private BufferedGraphicsContext m_context = null;
    private BufferedGraphics m_buffer = null;

    /// <summary>
    /// Rebuilds the back buffer at the new client size and lays the tiles out again.
    /// </summary>
    private void LayoutManager_Resize(object sender, EventArgs e) {
      if (m_context == null)
        m_context = BufferedGraphicsManager.Current;
      m_context.MaximumBuffer = new Size(Width + 1, Height + 1);
      // The old buffer matches the old client size, so it is disposed before a new one replaces
      // it. OnPaint draws into m_buffer, so this handler must run before the first paint.
      if (m_buffer != null) {
        m_buffer.Dispose();
        m_buffer = null;
      }
      m_buffer = m_context.Allocate(this.CreateGraphics(),
         new Rectangle(0, 0, Width, Height));
      UpdateTiles();
    }

    private void LayoutManager_KeyDown(object sender, KeyEventArgs e) {
      MainStartup.OnKeyDown(e);
    }

    private void LayoutManager_Paint(object sender, PaintEventArgs e) {
      OnPaint(e);
    }

    private bool m_paintInProgress = false;
    private DateTime m_paintRequestedTime = DateTime.MinValue;
    private DateTime m_paintFinishedTime = DateTime.MinValue;
    /// <summary>
    /// Performs the throttled paint: each active tile and its descendants get clip regions, then
    /// all tiles are drawn into m_buffer and copied to the screen.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) {
      DateTime startTime = DateTime.Now;
      // A paint within 100 ms of the last finished one is dropped, and the dirty flag makes the
      // timer request it again. Example: the previous paint ended at 10.000 s and this one starts
      // at 10.060 s, so it is skipped and a later tick repeats it.
      if ((startTime - m_paintFinishedTime).TotalMilliseconds < 100) {
        Logger.Log(Logger.LogType.Debug, "Skipping redraw ({0})", LineId);
        SetDirtyFlag(LineId);
        m_paintInProgress = false;
      } else {
        // Time from InitiateRedraw to this paint, used only for the log below; it is zero if no
        // request was ever recorded.
        TimeSpan delay = TimeSpan.FromMilliseconds(0);
        if (m_paintRequestedTime != DateTime.MinValue) {
          delay = startTime - m_paintRequestedTime;
        }

        // Each active tile is clipped to the bounds of the child that holds a visible
        // VideoSDKDisplay, and it is clipped away entirely when it has none.
        foreach (Control control in ActiveControls) {
          Rectangle imageRegion = new Rectangle(0, 0, 0, 0);
          Rectangle videoRegion = new Rectangle(0, 0, 0, 0);
          // Both regions are declared per tile, so a region found under one child also applies to
          // the children that follow it.
          foreach (Control control_ in control.Controls) {
            foreach (Control control__ in control_.Controls) {
              // Every grandchild of a tile must implement IDisplay, otherwise this cast throws.
              if (((IDisplay)control__).GetVisible()) {
                if (control__ is VideoSDKDisplay) {
                  // imageRegion is in the child's own coordinates, videoRegion in the tile's.
                  imageRegion = new Rectangle(0, 0, control_.Width, control_.Height);
                  videoRegion = new Rectangle(control_.Left, control_.Top, control_.Width, control_.Height);
                }
              }
            }
            foreach (Control control2 in control_.Controls) {
              foreach (Control control3 in control2.Controls) {
                SetRegion(control3, imageRegion);
              }
              SetRegion(control2, imageRegion);
            }
            SetRegion(control_, imageRegion);
          }
          SetRegion(control, videoRegion);
        }
        // Inactive tiles and all their descendants get empty regions, so nothing of them shows.
        foreach (Control control in m_inactiveControls) {
          Rectangle imageRegion = new Rectangle(0, 0, 0, 0);
          foreach (Control control_ in control.Controls) {
            foreach (Control control__ in control_.Controls) {
              foreach (Control control4 in control__.Controls) {
                SetRegion(control4, imageRegion);
              }
              SetRegion(control__, imageRegion);
            }
            SetRegion(control_, imageRegion);
          }
          SetRegion(control, imageRegion);
        }

        // m_buffer is the buffer allocated in the Resize handler.
        Redraw(m_buffer.Graphics);
        m_buffer.Render(e.Graphics);
        DateTime endTime = DateTime.Now;
        TimeSpan duration = endTime - startTime;
        if (delay.TotalMilliseconds > 100 || duration.TotalMilliseconds > 100) {
          Logger.Log(Logger.LogType.Debug, "Redraw processing time {0}ms ({1}), delay {2}ms", (int)duration.TotalMilliseconds, LineId, (int)delay.TotalMilliseconds);
        }

        // The flag and the finish time feed both the 100 ms skip above and the timer's 4 s overrun
        // check.
        ClearDirtyFlag(LineId);
        m_paintFinishedTime = endTime;
        m_paintInProgress = false;
      }
    }

    /// <summary>
    /// Replaces the control's clip region; an empty rectangle clips away the whole control.
    /// </summary>
    private void SetRegion(Control control, Rectangle region) {
      control.Region = new Region(region);
      // Mono's X11 windows are not shaped by a region, so there an empty region hides the control.
      if (s_regionsDoNotShape)
        control.Visible = region.Width > 0 && region.Height > 0;
    }

    /// <summary>
    /// Mono is recognised by the presence of its Mono.Runtime type.
    /// </summary>
    private static readonly bool s_regionsDoNotShape = Type.GetType("Mono.Runtime") != null;

    #region Dirty Flag

    /// <summary>
    /// One flag per line id 1 to 4. All start set, so the timer asks for a first paint of each
    /// line.
    /// </summary>
    private static bool[] s_dirty = new bool[] { true, true, true, true };

    /// <summary>
    /// Line ids outside 1 to 4 are ignored here and in ClearDirtyFlag, and IsDirty reports false
    /// for them.
    /// </summary>
    public static void SetDirtyFlag(int lineId) {
      if (lineId < 1 || lineId > s_dirty.Length)
        return;
      s_dirty[lineId - 1] = true;
    }

    public static void ClearDirtyFlag(int lineId) {
      if (lineId < 1 || lineId > s_dirty.Length)
        return;
      s_dirty[lineId - 1] = false;
    }

    public static bool IsDirty(int lineId) {
      if (lineId < 1 || lineId > s_dirty.Length)
        return false;
      return s_dirty[lineId - 1];
    }

    #endregion

    #region PlaybackSpeed

    private static object s_playbackSpeedsMutex = new object();
    /// <summary>
    /// Maps line id to a map of coder id to playback speed; it is static and shared by all
    /// managers, so every access takes s_playbackSpeedsMutex.
    /// </summary>
    private static Dictionary<int, Dictionary<int, int>> s_playbackSpeeds = new Dictionary<int, Dictionary<int, int>>();

    /// <summary>
    /// Creates a line's inner map on first use and overwrites any earlier speed for the same coder.
    /// </summary>
    public static void SetPlaybackSpeed(int lineId, int coderId, int playbackSpeed) {
      lock (s_playbackSpeedsMutex) {
        Dictionary<int, int> coderIdsPlayBackSpeedMap;
        if (!s_playbackSpeeds.TryGetValue(lineId, out coderIdsPlayBackSpeedMap)) {
          coderIdsPlayBackSpeedMap = new Dictionary<int, int>();
          s_playbackSpeeds[lineId] = coderIdsPlayBackSpeedMap;
        }
        coderIdsPlayBackSpeedMap[coderId] = playbackSpeed;
      }
    }

    /// <summary>
    /// Returns false with playbackSpeed 0 when either the line or the coder has no entry.
    /// </summary>
    public static bool TryGetPlaybackSpeed(int lineId, int coderId, out int playbackSpeed) {
      lock (s_playbackSpeedsMutex) {
        playbackSpeed = 0;
        Dictionary<int, int> coderIdsPlayBackSpeedMap;
        if (s_playbackSpeeds.TryGetValue(lineId, out coderIdsPlayBackSpeedMap)) {
          if (coderIdsPlayBackSpeedMap.ContainsKey(coderId)) {
            playbackSpeed = coderIdsPlayBackSpeedMap[coderId];
            return true;
          }
        }
        return false;
      }
    }
    #endregion

    #region Tile Layout

    #region Cameo Aspect Ratio (Types of Aspect Ratios)
    private static int s_cameoAspectRatioType = 0;
    /// <summary>
    /// Values of the cameoAspectRatio config setting. CreateLayouts also accepts any other value as
    /// a width per 100 units of height, clamped to 25..400.
    /// </summary>
    public struct AspectRatio {
      public const int c_4_3 = 0;
      public const int c_16_9 = 1;
      public const int c_9_16 = 2;    // Portrait
      public const int c_3_4 = 3;
    }
    #endregion

    public static int CameoAspectRatioType {
      get { return s_cameoAspectRatioType; }
    }

    public delegate void BeginTileLayoutChangeDelegate(int lineId);
    /// <summary>
    /// Static events shared by all managers, so handlers tell lines apart by the lineId argument.
    /// </summary>
    public static event BeginTileLayoutChangeDelegate BeginTileLayoutChange;

    public delegate void EndTileLayoutChangeDelegate(int lineId, Dictionary<int, Rectangle> tileLayout);
    public static event EndTileLayoutChangeDelegate EndTileLayoutChange;

		/// <summary>
		/// Raises the static events for callers outside UpdateTiles, such as LeaveFullScreen.
		/// </summary>
		public void BeginLayoutChange(int lineId) {
			if (BeginTileLayoutChange != null)
				BeginTileLayoutChange(lineId);
		}

    public void EndLayoutChange(int lineId, Dictionary<int, Rectangle> tileLayout) {
			if (EndTileLayoutChange != null)
				EndTileLayoutChange(lineId, tileLayout);
		}
    #region Video Memory Load
    /// <summary>
    /// Sums the VideoMemoryLoad of every active tile; each entry must be a LayoutTile.
    /// </summary>
    public int VideoMemoryLoad {
      get {
        int videoMemoryLoad = 0;
        foreach (Control control in ActiveControls) {
          LayoutTile layoutTile = control as LayoutTile;
          videoMemoryLoad += layoutTile.VideoMemoryLoad;
        }
        return videoMemoryLoad;
      }
    }
    #endregion

    /// <summary>
    /// Cell count of the active layout, which after UpdateTiles equals the number of active tiles.
    /// </summary>
    public int TilesCount {
      get {
        lock (m_activeTileLayoutInfoMutex) {
          return m_activeTileLayoutInfo.Rectangles.Count;
        }
      }
    }

    /// <summary>
    /// Set for the whole of UpdateTiles so Timer_Tick does not start a redraw midway.
    /// </summary>
    private bool m_layoutChangeInProgess = false;

    /// <summary>
    /// Rebuilds the tile set for the active layout. The old active tiles stay in the list while one
    /// tile per cell is added, either recycled from the inactive list or newly created. All tiles
    /// are renumbered, tiles that can reclaim their previous coder id swap back to it, and any tile
    /// whose id exceeds the cell count moves to the inactive list. Finally every child gets bounds
    /// for its id, a redraw is requested and EndTileLayoutChange receives the inset cell
    /// rectangles.
    /// </summary>
    public void UpdateTiles() {
      m_layoutChangeInProgess = true;
			if (BeginTileLayoutChange != null)
				BeginTileLayoutChange(LineId);
      for (int i = 0; i < m_activeTileLayoutInfo.Rectangles.Count; i++) {
        LayoutTile layoutTile = null;
        if (m_inactiveControls.Count > 0) {
          layoutTile = (LayoutTile)m_inactiveControls[0];
          m_inactiveControls.RemoveAt(0);
          layoutTile.UpdateEmbedding(m_bounds.Size);
        } else {
          layoutTile = new LayoutTile(LineId, m_bounds.Size, SuppressConnects);
          this.Controls.Add(layoutTile);
        }

        ActiveControls.Add(layoutTile);
      }

      // Tiles added first get the highest ids. With 4 old and 4 new tiles, the old ones get 8, 7,
      // 6 and 5 at off-screen bounds and the new ones fill cells 4 to 1; UpdateCoderIds reads this
      // order back from Top and Left.
      for (int i = 0; i < ActiveControls.Count; i++) {
        LayoutTile layoutTile = ActiveControls[i] as LayoutTile;
        Rectangle tileBounds = GetTileBounds(ActiveControls.Count-i);
        layoutTile.SetBounds(tileBounds);
      }
      // Make sure that mapping of controls to coders is as intuitive as possible.
      // Give the coder IDs far apart as possible to the controls, that is as close as possible to the original order
      UpdateCoderIds();

      // Make sure no coder is mapped to multiple tiles.
      // If there is an ambiguity determine the preferred video platform by the order in which coder IDs are assigned to tiles.
      // Even when a sorting procedure changes the order use the last order of coder id assignment.
      bool converged = false;
      // A tile takes back its previous id only if the tile now holding it has no Source. Example
      // with 4 cells: old tile A, previously 2, now has 6, and new tile B holds 2 without a
      // source; they swap, A keeps cell 2 and B goes inactive. Each swap zeroes both
      // PreviousCoderIds, so the loop ends.
      while (!converged) {
        converged = true;
        foreach (Control control in ActiveControls) {
          LayoutTile layoutTile = control as LayoutTile;
          foreach (Control otherControl in ActiveControls) {
            LayoutTile otherLayoutTile = otherControl as LayoutTile;
            if (layoutTile.CoderId == otherLayoutTile.CoderId)
              continue;
            if (layoutTile.PreviousCoderId > 0
              && layoutTile.CoderId != layoutTile.PreviousCoderId
              && layoutTile.PreviousCoderId == otherLayoutTile.CoderId
              && otherLayoutTile.Source == null) {
                int isCoderId = layoutTile.CoderId;
                layoutTile.CoderId = otherLayoutTile.CoderId;
                otherLayoutTile.CoderId = isCoderId;
                layoutTile.PreviousCoderId = 0;
                otherLayoutTile.PreviousCoderId = 0;
                converged = false;
                break;
            }
          }
          if (converged == false)
            break;
        }
      }

      // Iterates a copy because ActiveControls is changed inside the loop.
      List<Control> controlsCopy = new List<Control>(ActiveControls);
      foreach (Control control in controlsCopy) {
        LayoutTile layoutTile = control as LayoutTile;
        // Ids above the cell count mark the surplus tiles, including old off-screen tiles that
        // found no swap.
        if (layoutTile.CoderId > m_activeTileLayoutInfo.Rectangles.Count) {
          ActiveControls.Remove(control);
          m_inactiveControls.Add(control);
        }
      }
      int cameoDistance = LayoutTile.CameoDistance;
      Dictionary<int, Rectangle> tileLayout = new Dictionary<int, Rectangle>();
      // Runs over all children, inactive ones included, so those receive the off-screen bounds for
      // their id; only ids 1 to the cell count enter tileLayout.
      for (int i = 0; i < Controls.Count; i++) {
        LayoutTile layoutTile = Controls[i] as LayoutTile;
        layoutTile.TabIndex = i;
        int coderId = layoutTile.CoderId;
        Rectangle tileBounds = GetTileBounds(coderId);
        if (coderId >= 1 && coderId <= m_activeTileLayoutInfo.Rectangles.Count) {
          // The same inset that GetInnerRectangle applies.
          if (tileBounds.Width > 2 * cameoDistance && tileBounds.Height > 2 * cameoDistance)
            tileLayout[coderId] = new Rectangle(tileBounds.Left + cameoDistance, tileBounds.Top + cameoDistance,
              tileBounds.Width - 2 * cameoDistance, tileBounds.Height - 2 * cameoDistance);
          else
            tileLayout[coderId] = new Rectangle(tileBounds.Left, tileBounds.Top,
              tileBounds.Width, tileBounds.Height);
        }
        layoutTile.SetBounds(tileBounds);
      }
      Logger.Log(Logger.LogType.Debug, "Initiating redraw in update tiles {0}", LineId);
      // Requested while m_layoutChangeInProgess is still set, so the timer cannot add a second
      // request during the change.
      InitiateRedraw();
      // Invisible tiles must not have a coder id.
      // After this point 'm_inactiveControls' must contain all invisible controls.
      foreach (Control control in m_inactiveControls) {
        LayoutTile layoutTile = control as LayoutTile;
        // Only tiles still carrying a current or previous id are disconnected, so tiles that were
        // already cleared are left alone.
        if (layoutTile.CoderId != 0 || layoutTile.PreviousCoderId != 0) {
          layoutTile.Disconnect(true);
          layoutTile.CoderId = 0;
          layoutTile.PreviousCoderId = 0;
        }
      }
      if (EndTileLayoutChange != null)
				EndTileLayoutChange(LineId, tileLayout);
      m_layoutChangeInProgess = false;
    }

    /// <summary>
    /// Draws every active tile at this control's position plus the tile's own. A full-screen tile
    /// is drawn a second time at the end so it lies on top of its neighbours; if several are
    /// full-screen, only the last one in the list is drawn again.
    /// </summary>
    void Redraw(Graphics graphics) {
      graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
      graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighSpeed;
      Control fullScreenControl = null;
      foreach (Control control in ActiveControls) {
        ((LayoutTile)control).Redraw(graphics, Left + control.Left, Top + control.Top);
        if (((LayoutTile)control).IsInFullScreenMode)
          fullScreenControl = control;
      }
      if (fullScreenControl != null)
        ((LayoutTile)fullScreenControl).Redraw(graphics, Left + fullScreenControl.Left, Top + fullScreenControl.Top);
    }
    #endregion

    public LayoutInfo ActiveTileLayoutInfo {
      get {
        lock (m_activeTileLayoutInfoMutex) {
          return m_activeTileLayoutInfo;
        }
      }
      set {
        // LayoutInfo.Equals compares only the layout code and the cell count, so assigning an
        // equal layout does not rebuild the tiles; value must not be null.
        if (value.Equals(m_activeTileLayoutInfo))
          return;
        lock (m_activeTileLayoutInfoMutex) {
          m_activeTileLayoutInfo = value;
        }
        UpdateTiles();
      }
    }

    /// <summary>
    /// Linear search of the active tiles; returns null when no active tile has the id, for example
    /// id 0.
    /// </summary>
    public LayoutTile GetTileByCoderId(int coderId) {
      foreach (LayoutTile layoutTile in ActiveControls) {
        if (layoutTile.CoderId == coderId)
          return layoutTile;
      }
      return null;
    }

    /// <summary>
    /// Numbers the active tiles 1..N top to bottom, then left to right, keeping each old id in
    /// PreviousCoderId for the swap loop in UpdateTiles. Example: tiles at (Left, Top) (0,0),
    /// (300,0) and (0,200) get 1, 2 and 3.
    /// </summary>
    private void UpdateCoderIds() {
      List<LayoutTile> sortedTiles = new List<LayoutTile>();
      for (int i = 0; i < ActiveControls.Count; i++) {
        LayoutTile layoutTile = ActiveControls[i] as LayoutTile;
        if (layoutTile != null)
          sortedTiles.Add(layoutTile);
      }
      sortedTiles.Sort((LayoutTile a, LayoutTile b) => {
        int result = a.Top - b.Top;
        if (result == 0)
          result = a.Left - b.Left;
        return result;
      });
      for (int i = 0; i < sortedTiles.Count; i++) {
        sortedTiles[i].PreviousCoderId = sortedTiles[i].CoderId;
        sortedTiles[i].CoderId = i + 1;
      }
    }

    /// <summary>
    /// Scales a normalized cell in 0..1 to client pixels. Width and height come from the truncated
    /// right and bottom edges, so neighbouring cells meet without gaps. At a client width of 1000,
    /// cells 0–1/3, 1/3–2/3 and 2/3–1 get left edges 0, 333 and 666 and widths 333, 333 and 334.
    /// </summary>
    private Rectangle GetTileBounds(RectangleF layoutRectangle) {
      double realWidth = ClientRectangle.Width;
      double realHeight = ClientRectangle.Height;
      Rectangle rectangle = new Rectangle((int)(layoutRectangle.X * realWidth), (int)(layoutRectangle.Y * realHeight), 0, 0);
      rectangle.Width = (int)(layoutRectangle.Right * realWidth) - rectangle.Left;
      rectangle.Height = (int)(layoutRectangle.Bottom * realHeight) - rectangle.Top;
      return rectangle;
    }

    /// <summary>
    /// Coder ids are 1-based indexes into the active layout's cells.
    /// </summary>
    public Rectangle GetTileBounds(int coderId) {
      lock (m_activeTileLayoutInfoMutex) {
        // Any id outside the layout, including 0, gets the size of cell 1 placed off-screen at x =
        // 12000 + id, y = 12000. The distinct x keeps such tiles sorted by id in UpdateCoderIds;
        // the layout needs at least one cell.
        if (coderId < 1 || coderId > m_activeTileLayoutInfo.Rectangles.Count) {
          Rectangle rectangle = GetTileBounds(m_activeTileLayoutInfo.Rectangles[0]);
          return new Rectangle(12000 + coderId, 12000, rectangle.Width, rectangle.Height);
        }
        return GetTileBounds(m_activeTileLayoutInfo.Rectangles[coderId - 1]);
      }
    }

    /// <summary>
    /// Replaces any blinker already running for the coder id, so at most one timer per coder is
    /// active.
    /// </summary>
    public void StartBlinking(int lineId, int coderId, int mode) {
      StopBlinking(lineId, coderId);
      m_blinkers[coderId] = new Blink(this, lineId, coderId, mode);
    }

    /// <summary>
    /// Stopping also clears the tile's red frame.
    /// </summary>
    public void StopBlinking(int lineId, int coderId) {
      if (m_blinkers.ContainsKey(coderId)) {
        m_blinkers[coderId].Stop();
        m_blinkers.Remove(coderId);
      }
    }

    #region LayoutTile/ActiveTiles events

		/// <summary>
		/// Takes every child tile out of full-screen and picture-in-picture. The begin and end
		/// events are raised only when at least one tile was in either mode, and then the end event
		/// gets each tile's inset bounds keyed by its coder id.
		/// </summary>
		public void LeaveFullScreen() {
      bool modifyLayout = false;
			foreach (LayoutTile layoutTile in Controls) {
				if (layoutTile.IsInFullScreenMode || layoutTile.IsPictureInPictureMode) {
          modifyLayout = true;
          break;
        }
			}
      if (modifyLayout)
        BeginLayoutChange(LineId);
      Dictionary<int, Rectangle> tileLayout = new Dictionary<int, Rectangle>();
      foreach (LayoutTile layoutTile in Controls) {
        layoutTile.SetFullScreen(false);
        layoutTile.SetPictureInPicture(false);
        if (modifyLayout)
          tileLayout[layoutTile.CoderId] = GetInnerRectangle(layoutTile.Bounds);
      }
      if (modifyLayout)
        EndLayoutChange(LineId, tileLayout);
      Invalidate(); // this is for only in case of EndLayoutChange() did not call UpdateTiles()
      SetDirtyFlag(LineId);
    }

    /// <summary>
    /// Insets bounds by CameoDistance on each side when both sides exceed twice that distance,
    /// otherwise returns them unchanged. Example: a distance of 4 turns 100x80 at (10,20) into
    /// 92x72 at (14,24), while a rectangle 6 pixels wide is returned as it is.
    /// </summary>
    public Rectangle GetInnerRectangle(Rectangle bounds) {
      int cameoDistance = LayoutTile.CameoDistance;
      if (bounds.Width > 2 * cameoDistance && bounds.Height > 2 * cameoDistance)
        return new Rectangle(bounds.Left + cameoDistance, bounds.Top + cameoDistance,
          bounds.Width - 2 * cameoDistance, bounds.Height - 2 * cameoDistance);
      else
        return new Rectangle(bounds.Left, bounds.Top, bounds.Width, bounds.Height);
    }
    #endregion
  }
  #endregion
}
