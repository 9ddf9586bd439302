/*
 * Hosts the LayoutTile children for one line in a chosen grid and paints them through a double
 * buffer. The constructor builds the candidate grids with LayoutInfo.CreateLayouts and picks one.
 * Resize allocates the buffer and calls UpdateTiles, which renumbers the tiles, moves surplus
 * tiles to a pool and reports the new geometry through the static layout-change events. Redraws
 * are throttled: a 100 ms timer checks the static per-line dirty flag and calls InitiateRedraw,
 * which allows only one WM_PAINT to be outstanding until OnPaint finishes. Dirty flags and
 * playback speeds are static and shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Britetec.Util;

namespace Britetec.VidosLite
{
    public class LayoutManager : Control
    {
		/// <summary>
		/// Selects which of the two static dirty flags this instance uses; for values other than 1
		/// and 2 the flag helpers do nothing and IsDirty returns false.
		/// </summary>
		public int LineId;
		public static ITemperatureInfo TemperatureInfo = null;

		public delegate void BeginTileLayoutChangeDelegate(int lineId);
        public delegate void EndTileLayoutChangeDelegate(int lineId, Dictionary<int, Rectangle> tileLayout);
		/// <summary>
		/// Static, so handlers hear from every LayoutManager and must use the line id argument to
		/// tell lines apart.
		/// </summary>
		public static event BeginTileLayoutChangeDelegate BeginTileLayoutChange;
        public static event EndTileLayoutChangeDelegate EndTileLayoutChange;
		public bool Activated;

		/// <summary>
		/// Current grid; rectangle n-1 is the fractional area of the tile with CoderId n.
		/// </summary>
		private LayoutInfo m_activeTileLayoutInfo;
        public List<LayoutInfo> LayoutInfos = new List<LayoutInfo>();
		/// <summary>
		/// Tiles placed in the current grid. UpdateTiles moves any tile whose CoderId exceeds the
		/// grid's rectangle count into m_inactiveControls, a pool that it draws from before it
		/// creates new tiles.
		/// </summary>
		public List<Control> ActiveControls = new List<Control>();
		private List<Control> m_inactiveControls = new List<Control>();
		/// <summary>
		/// Keyed only by coder id, so a new blink for the same coder id on another line replaces
		/// the running one.
		/// </summary>
		private Dictionary<int, Blink> m_blinkers = new Dictionary<int, Blink>();

		private Form m_parentForm;

		public struct AspectRatio
		{
			public const int c_4_3 = 0;
			public const int c_16_9 = 1;
			public const int c_9_16 = 2;
			public const int c_3_4 = 3;
		}

		public bool SuppressConnects;
		#region DoubleBuffer stuff

		private Screen m_screen;
        [DllImport("user32.dll", EntryPoint = "SendMessageA", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern int SendMessage(int hwnd, int wMsg, int wParam, int lParam);
		[DllImport("user32.dll", EntryPoint = "SendNotifyMessageA", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Ansi)]
		private static extern int SendNotifyMessage(int hwnd, int wMsg, int wParam, int lParam);

		private Timer m_timer = new Timer();
		private DateTime m_lastTickTime = DateTime.MinValue;
		/// <summary>
		/// The request time only feeds the delay log. The finish time drives both the 100 ms skip
		/// in OnPaint and the 4 s watchdog in Timer_Tick.
		/// </summary>
		private DateTime m_paintRequestedTime = DateTime.MinValue;
		private DateTime m_paintFinishedTime = DateTime.MinValue;

		/// <summary>
		/// Set by InitiateRedraw and cleared by OnPaint or by the watchdog, so at most one WM_PAINT
		/// request is pending.
		/// </summary>
		private bool m_paintInProgress = false;

		/// <summary>
		/// One flag per line at index lineId - 1. Both flags start set, so the first timer tick of
		/// each line requests a paint.
		/// </summary>
		private static bool[] s_dirty = new bool[2] { true, true };

		private static object s_playbackSpeedsMutex = new object();
		private static Dictionary<int, Dictionary<int, int>> s_playbackSpeeds = new Dictionary<int, Dictionary<int, int>>();

		const int c_defaultCameoAspectRatioType = AspectRatio.c_4_3;
		/// <summary>
		/// Static and reread from config by each constructor, so the most recently constructed
		/// instance sets the value that every instance sees.
		/// </summary>
		private static int s_cameoAspectRatioType = c_defaultCameoAspectRatioType;

		private BufferedGraphicsContext m_context;
        private BufferedGraphics m_buffer;

		public LayoutManager(Screen screen, int lineId, Form parentForm, bool suppressConnects)
        {
            // Opaque and AllPaintingInWmPaint stop background erasing, so OnPaint must cover the
            // whole client area from the back buffer.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
            UpdateStyles();

            BackColor = Color.FromArgb(57, 57, 74);

			m_screen = screen;
			LineId = lineId;
			m_parentForm = parentForm;

			s_cameoAspectRatioType = Config.GetInt32("cameoAspectRatio", c_defaultCameoAspectRatioType);
			SuppressConnects = suppressConnects;

			LayoutInfo.CreateLayouts(this, screen.Bounds.Size, CameoAspectRatioType);
			// Index 1 is the two-row grid from the first CreateLayouts loop. On a 1920x1080 screen
			// with 4:3 cameos it gets 2*1920*3/(1080*4) = 2 columns, so it is 2x2. No tiles exist
			// until Resize calls UpdateTiles.
			m_activeTileLayoutInfo = LayoutInfos[1];

			Paint += new PaintEventHandler(LayoutManager_Paint);
            Resize += new EventHandler(LayoutManager_Resize);
			m_timer.Tick += new EventHandler(Timer_Tick);
			m_timer.Interval = 100;
			m_timer.Start();
		}

		/// <summary>
		/// Timer_Tick starts no redraw while UpdateTiles has this set.
		/// </summary>
		private bool m_layoutChangeInProgess = false;

		private void Timer_Tick(object sender, EventArgs e)
		{
			DateTime now = DateTime.Now;
			if ( (now - m_lastTickTime).TotalMilliseconds > 99)
			{
				// If no paint has finished for 4 s, the in-progress flag is cleared so a paint
				// that never ran cannot block redraws, and a redraw is forced even when the flag
				// is clean. The finish time starts at MinValue, so the first tick always redraws.
				bool waitedTooLong = ( (now - m_paintFinishedTime).TotalMilliseconds > 4000 );
				if (waitedTooLong)
				{
					m_paintInProgress = false;
				}

				if ( (IsDirty(LineId) || waitedTooLong) && !m_layoutChangeInProgess )
				{
					Logger.Log(Logger.LogType.Debug, "Initiating redraw in timer {0} because {1}", LineId, IsDirty(LineId) ? "dirty flag is set" : "last redraw is too long ago");
					InitiateRedraw();
				}
				m_lastTickTime = now;
			}
		}

		public void InitiateRedraw()
		{
			// A pending request clears m_paintInProgress itself when OnPaint runs, so a second
			// WM_PAINT is not sent.
			if (Width == 0 || Height == 0 || m_paintInProgress)
			{
				Logger.Log(Logger.LogType.Debug, "Suppressing WM_PAINT ({0})", LineId);
				return;
			}

			m_paintInProgress = true;
			m_paintRequestedTime = DateTime.Now;
			// Invalidate marks the whole control, and then WM_PAINT (0x0f) is sent straight to the
			// handle so that OnPaint runs without waiting for Windows to schedule it.
			Invalidate();
			Logger.Log(Logger.LogType.Debug, "Sending WM_PAINT ({0})", LineId);
			SendNotifyMessage(Handle.ToInt32(), 0x0f, 0, 0);
		}

		private void LayoutManager_Resize(object sender, EventArgs e)
        {
            // Get a reference to the current BufferedGraphicsContext
            if (m_context == null)
            {
                m_context = BufferedGraphicsManager.Current;
            }

            // Sets the maximum size for the primary graphics buffer
            // for the default buffered graphics context.
            m_context.MaximumBuffer = new Size(this.Width + 1, this.Height + 1);

            // Allocates a graphics buffer the size of this form
            // using the pixel format of the Graphics created by
            // the Form.CreateGraphics method, which returns a
            // Graphics object that matches the pixel format of the form.
            // CreateGraphics() Creates a Graphics object to represent
            // the drawing surface for this form region.
            if (m_buffer != null)
            {
                m_buffer.Dispose();
                m_buffer = null;
            }

            m_buffer = m_context.Allocate(CreateGraphics(),
               new Rectangle(0, 0, Width, Height));

            // Tile bounds are fractions of the client area, so every resize recomputes them.
            UpdateTiles();
		}

		private void LayoutManager_Paint(object sender, PaintEventArgs e)
		{
			OnPaint(e);
		}

		#endregion

		/// <summary>
		/// Draws only through the back buffer. First, each active tile's child windows are clipped
		/// to the area of its visible VideoSDKDisplay, or to nothing if there is none, and pooled
		/// tiles are clipped to nothing.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			DateTime now = DateTime.Now;
			TimeSpan sinceLastCompleted = now - m_paintFinishedTime;
			// Paints that come within 100 ms of the last one are dropped, and the dirty flag is
			// set so that the timer requests this paint again.
			if (sinceLastCompleted.TotalMilliseconds < 100)
			{
				Logger.Log(Logger.LogType.Debug, "Skipping redraw ({0})", LineId);
				SetDirtyFlag(LineId);
				m_paintInProgress = false;
				return;
			}

			TimeSpan timeDelay = TimeSpan.FromMilliseconds(0);
			if (m_paintRequestedTime != DateTime.MinValue)
			{
				timeDelay = now - m_paintRequestedTime;
			}

			foreach (Control control in ActiveControls)
			{
				Rectangle region = new Rectangle(0, 0, 0, 0);
				Rectangle screenRegion = new Rectangle(0, 0, 0, 0);

				foreach (Control vplex in control.Controls)
				{
					foreach (Control videoSDK in vplex.Controls)
					{
						// Every grandchild must implement IDisplay, or this cast throws. region
						// keeps the last match and is not reset between sibling children of the
						// same tile.
						if (((IDisplay)videoSDK).GetVisible())
						{
							if (videoSDK is VideoSDKDisplay)
							{
								region = new Rectangle(0, 0, vplex.Width, vplex.Height);
								screenRegion = new Rectangle(vplex.Left, vplex.Top, vplex.Width, vplex.Height);
							}
						}
					}
					foreach (Control child in vplex.Controls)
					{
						foreach (Control child2 in child.Controls)
						{
							SetRegion(child2, region);
						}
						SetRegion(child, region);
					}
					SetRegion(vplex, region);
				}
				SetRegion(control, screenRegion);
			}
			foreach (Control control in m_inactiveControls)
			{
				Rectangle region = new Rectangle(0, 0, 0, 0);

				foreach (Control vplex in control.Controls)
				{
					foreach (Control child in vplex.Controls)
					{
						foreach (Control child2 in child.Controls)
						{
							SetRegion(child2, region);
						}
						SetRegion(child, region);
					}
					SetRegion(vplex, region);
				}
				SetRegion(control, region);
			}
			// m_buffer is created by the Resize handler, so painting relies on a Resize having run
			// first.
			Redraw(m_buffer.Graphics);
			m_buffer.Render(e.Graphics);

			DateTime doneTime = DateTime.Now;
			TimeSpan ts = doneTime - now;
			if (timeDelay.TotalMilliseconds > 100 || ts.TotalMilliseconds > 100)
			{
				Logger.Log(Logger.LogType.Debug, "Redraw processing time {0}ms ({1}), delay {2}ms", (int)ts.TotalMilliseconds, LineId, (int)timeDelay.TotalMilliseconds);
			}
			ClearDirtyFlag(LineId);
			// This starts the 100 ms window in which the next paint is skipped.
			m_paintFinishedTime = doneTime;
			m_paintInProgress = false;
		}

		private void SetRegion(Control control, Rectangle region)
		{
			control.Region = new System.Drawing.Region(region);
		}

		public static void SetDirtyFlag(int lineId)
		{
			if (lineId < 1 || lineId > 2)
			{
				return;
			}
			s_dirty[lineId - 1] = true;
		}

		public static void ClearDirtyFlag(int lineId)
		{
			if (lineId < 1 || lineId > 2)
			{
				return;
			}
			s_dirty[lineId - 1] = false;
		}

		public static bool IsDirty(int lineId)
		{
			if (lineId < 1 || lineId > 2)
			{
				return false;
			}
			return s_dirty[lineId-1];
		}

		public static void SetPlaybackSpeed(int lineId, int coderId, int playbackSpeed)
		{
			lock (s_playbackSpeedsMutex)
			{
				Dictionary<int, int> dict;
				if (!s_playbackSpeeds.TryGetValue(lineId, out dict))
				{
					dict = new Dictionary<int, int>();
					s_playbackSpeeds[lineId] = dict;
				}
				dict[coderId] = playbackSpeed;
			}
		}

		public static bool TryGetPlaybackSpeed(int lineId, int coderId, out int playbackSpeed)
		{
			lock (s_playbackSpeedsMutex)
			{
				playbackSpeed = 0;
				Dictionary<int, int> dict;
				if (s_playbackSpeeds.TryGetValue(lineId, out dict))
				{
					if (dict.ContainsKey(coderId))
					{
						playbackSpeed = dict[coderId];
						return true;
					}
				}
				return false;
			}
		}

		public static int CameoAspectRatioType
		{
			get { return s_cameoAspectRatioType; }
		}

		public void BeginLayoutChange(int lineId)
		{
			if (BeginTileLayoutChange != null)
			{
				BeginTileLayoutChange(lineId);
			}
		}
		public void EndLayoutChange(int lineId, Dictionary<int, Rectangle> tileLayout)
		{
			if (EndTileLayoutChange != null)
			{
				EndTileLayoutChange(lineId, tileLayout);
			}
		}

		/// <summary>
		/// Rebuilds the tile set for the active grid. A new or pooled tile is appended for each
		/// rectangle, and all active tiles are renumbered in reading order. Ids are then swapped
		/// back where a tile can keep its old number, and tiles left with ids beyond the grid go to
		/// the pool. Listeners get BeginTileLayoutChange first and, at the end, EndTileLayoutChange
		/// with the inset bounds of each placed tile.
		/// </summary>
		public void UpdateTiles()
		{
			m_layoutChangeInProgess = true;
			if (BeginTileLayoutChange != null)
			{
				BeginTileLayoutChange(LineId);
			}

			for (int n = 0; n < m_activeTileLayoutInfo.Rectangles.Count; n++)
            {
                LayoutTile tile = null;
				if (m_inactiveControls.Count > 0)
				{
					tile = m_inactiveControls[0] as LayoutTile;
					m_inactiveControls.RemoveAt(0);
					tile.UpdateEmbedding(m_screen.Bounds.Size);
				}
				else
				{
					tile = new LayoutTile(LineId, m_screen.Bounds.Size, SuppressConnects);
					Controls.Add(tile);
				}
				ActiveControls.Add(tile);
            }

			// Earlier tiles get the higher ids. With 8 active tiles on a 4-rectangle grid, indexes
			// 0-3 get ids 8-5 and land off-screen, while indexes 4-7 get ids 4-1 and fill the
			// grid. These positions only seed the sort in UpdateCoderIds.
			for (int i = 0; i < ActiveControls.Count; i++)
            {
                LayoutTile tile = ActiveControls[i] as LayoutTile;
                Rectangle bounds = GetTileBounds(ActiveControls.Count - i);

                tile.SetBounds(bounds);
            }

            UpdateCoderIds();

			// Lets a tile keep its previous id by swapping with the tile that now holds it, but
			// only if that tile has no Source. Going from 2x2 to 1x1, the appended tile becomes 1
			// and the old tile 1 gets an id from 2 to 5. They swap if the appended tile has no
			// Source. Each pass restarts after one swap, zeroing both PreviousCoderIds keeps the
			// pair out of later checks, and the loop ends after a pass with no swap.
			for(;;)
			{
				bool bQuit = true;
				foreach (Control control in ActiveControls)
				{
					LayoutTile tile = control as LayoutTile;
					foreach (Control control2 in ActiveControls)
					{
						LayoutTile tile2 = control2 as LayoutTile;
						if (tile.CoderId != tile2.CoderId && tile.PreviousCoderId > 0 && tile.CoderId != tile.PreviousCoderId &&
							tile.PreviousCoderId == tile2.CoderId && tile2.Source == null)
						{
							int t = tile.CoderId;
							tile.CoderId = tile2.CoderId;
							tile2.CoderId = t;
							tile.PreviousCoderId = 0;
							tile2.PreviousCoderId = 0;
							bQuit = false;
							break;
						}
					}
					if (!bQuit)
					{
						break;
					}
				}
				if (bQuit)
				{
					break;
				}
			}

			List<Control> controlsToRemove = new List<Control>(ActiveControls);
            foreach (Control control in controlsToRemove)
            {
                LayoutTile tile = control as LayoutTile;
                if (tile.CoderId > m_activeTileLayoutInfo.Rectangles.Count)
                {
                    ActiveControls.Remove(control);
					m_inactiveControls.Add(control);
                }
            }

			int nCameoDistance = LayoutTile.CameoDistance;

			Dictionary<int, Rectangle> tileLayout = new Dictionary<int, Rectangle>();
			// Covers every child, pooled tiles included, so pooled tiles also move to their
			// off-screen bounds.
			for (int i = 0; i < Controls.Count; i++)
			{
				LayoutTile tile = Controls[i] as LayoutTile;
				tile.TabIndex = i;
				int nCameo = tile.CoderId;
				Rectangle bounds = GetTileBounds(nCameo);

				if (nCameo >= 1 && nCameo <= m_activeTileLayoutInfo.Rectangles.Count)
				{
					if (bounds.Width > 2 * nCameoDistance && bounds.Height > 2 * nCameoDistance)
					{
						// Insets by the cameo distance on every side and adds one pixel of height.
						// Bounds (0,0,960,540) with distance 2 give (2,2,956,537). Tiles too small
						// for the inset are reported at full size.
						tileLayout[nCameo] = new Rectangle(bounds.Left + nCameoDistance, bounds.Top + nCameoDistance, bounds.Width - 2 * nCameoDistance, bounds.Height - 2 * nCameoDistance + (nCameoDistance > 0 ? 1 : 0));
					}
					else
					{
						tileLayout[nCameo] = new Rectangle(bounds.Left, bounds.Top, bounds.Width, bounds.Height);
					}
				}

				tile.SetBounds(bounds);
			}
			Logger.Log(Logger.LogType.Debug, "Initiating redraw in update tiles {0}", LineId);
            InitiateRedraw();

			// Pooled tiles that still hold an id are disconnected and reset to 0, so when reused
			// they have no previous id and the swap loop skips them.
			foreach( Control control in m_inactiveControls )
			{
				LayoutTile tile = control as LayoutTile;
				if (tile.CoderId != 0 || tile.PreviousCoderId != 0)
				{
					tile.Disconnect();
					tile.CoderId = 0;
					tile.PreviousCoderId = 0;
				}
			}

			if (EndTileLayoutChange != null)
			{
				EndTileLayoutChange(LineId, tileLayout);
			}
			m_layoutChangeInProgess = false;
		}

        /// <summary>
        /// Each tile draws at its own position plus this control's position. A full-screen tile is
        /// drawn a second time after all the others so it ends up on top; if there are several, the
        /// last one in ActiveControls is the one on top.
        /// </summary>
        private void Redraw(Graphics graphics)
        {
            graphics.CompositingQuality = CompositingQuality.HighSpeed;
            graphics.SmoothingMode = SmoothingMode.HighSpeed;

			Control fullScreenTile = null;

			foreach (Control control in ActiveControls)
            {
                LayoutTile tile = control as LayoutTile;
				tile.Redraw(graphics, Left + control.Left, Top + control.Top);
				if (tile.IsInFullScreenMode)
				{
					fullScreenTile = control;
				}
			}

			if (fullScreenTile != null)
			{
				LayoutTile tile = fullScreenTile as LayoutTile;
				tile.Redraw(graphics, Left + fullScreenTile.Left, Top + fullScreenTile.Top);
			}
        }

        public LayoutInfo ActiveTileLayoutInfo
        {
            get
            {
                return m_activeTileLayoutInfo;
            }
            set
            {
                // Equals compares only LayoutCode and rectangle count, so assigning an equal
                // layout does not rebuild the tiles.
                if (value.Equals(m_activeTileLayoutInfo))
                {
                    return;
                }

                m_activeTileLayoutInfo = value;
                UpdateTiles();
            }
        }

        public LayoutTile GetTileByCoderId(int coderId)
        {
            foreach (LayoutTile tile in ActiveControls)
            {
                if (tile.CoderId == coderId)
                {
                    return tile;
                }
            }

            return null;
        }

        /// <summary>
        /// Numbers tiles 1..n by Top and then by Left, and saves each old id in PreviousCoderId; a
        /// 2x2 grid gives 1 2 on the top row and 3 4 below. Off-screen tiles share Top 12000 and
        /// are ordered by their Left of 12000 + id.
        /// </summary>
        void UpdateCoderIds()
        {
            List<LayoutTile> tiles = new List<LayoutTile>();
            for (int i = 0; i < ActiveControls.Count; i++)
            {
                LayoutTile tile = ActiveControls[i] as LayoutTile;
                if (tile != null)
                {
                    tiles.Add(tile);
                }
            }

            tiles.Sort(delegate(LayoutTile a, LayoutTile b)
            {
                int dy = a.Top - b.Top;
                if (dy == 0)
                {
                    dy = a.Left - b.Left;
                }
                return dy;
            });

            for (int i = 0; i < tiles.Count; i++)
            {
                tiles[i].PreviousCoderId = tiles[i].CoderId;
                tiles[i].CoderId = i + 1;
            }
        }

        /// <summary>
        /// Scales each edge separately so that neighbouring tiles share an edge. At a width of
        /// 1001, the two halves become 0..500 and 500..1001, with widths 500 and 501.
        /// </summary>
        private Rectangle GetTileBounds(RectangleF layoutRectangle)
        {
            double width = ClientRectangle.Width;
            double height = ClientRectangle.Height;
            Rectangle rect = new Rectangle((int)(layoutRectangle.X * width), (int)(layoutRectangle.Y * height), 0, 0);
            rect.Width = (int)(layoutRectangle.Right * width) - rect.Left;
            rect.Height = (int)(layoutRectangle.Bottom * height) - rect.Top;
            return rect;
        }

        public Rectangle GetTileBounds(int coderId)
        {
            if (coderId < 1 || coderId > m_activeTileLayoutInfo.Rectangles.Count)
            {
                Rectangle rect = GetTileBounds(m_activeTileLayoutInfo.Rectangles[0]);
                // Ids out of range, 0 included, get the first rectangle's size at (12000 + id,
                // 12000), which is off-screen and has a distinct Left for each id.
                return new Rectangle(12000 + coderId, 12000, rect.Width, rect.Height);
            }
            return GetTileBounds(m_activeTileLayoutInfo.Rectangles[coderId - 1]);
        }

        public void StartBlinking(int lineId, int coderId, int mode)
        {
			StopBlinking(lineId, coderId);
			m_blinkers[coderId] = new Blink(this, lineId, coderId, mode);
		}

		/// <summary>
		/// lineId is unused. A blink that has already ended by itself stays in the dictionary until
		/// this call, and stopping it again has no further effect.
		/// </summary>
		public void StopBlinking(int lineId, int coderId)
		{
			if (m_blinkers.ContainsKey(coderId))
			{
				m_blinkers[coderId].Stop();
				m_blinkers.Remove(coderId);
			}
		}

		/// <summary>
		/// Takes every tile out of full-screen and picture-in-picture mode. The layout-change
		/// events, with each tile's bounds keyed by CoderId, are raised only if some tile was in
		/// either mode. Invalidate together with the dirty flag makes the timer repaint.
		/// </summary>
		public void LeaveFullScreen()
		{
			bool bInFullScreen = false;

			foreach( Control control in Controls )
			{
				LayoutTile tile = control as LayoutTile;
				if (tile.IsInFullScreenMode || tile.IsPictureInPictureMode)
				{
					bInFullScreen = true;
					break;
				}
			}
			if (bInFullScreen)
			{
				BeginLayoutChange(LineId);
			}

			Dictionary<int, Rectangle> tileLayout = new Dictionary<int,Rectangle>();

			foreach( Control control in Controls )
			{
				LayoutTile tile = control as LayoutTile;
				tile.SetFullScreen(false);
				tile.SetPictureInPicture(false);
				
				if (bInFullScreen)
				{
					tileLayout[tile.CoderId] = tile.Bounds;
				}
			}

			if (bInFullScreen)
			{
				EndLayoutChange(LineId, tileLayout);
			}

			Invalidate();
			SetDirtyFlag(LineId);
		}

		#region Inner classes

		public class LayoutInfo:IDisposable
        {
			public int Index;
			public ushort LayoutCode;
			public List<RectangleF> Rectangles = new List<RectangleF>();
			public const int MaxTiles = 32; //max number of cameos that can be created
			public const int MaxThumbs = 15; //cameos smaller than full screen

			/// <summary>
			/// Replaces LayoutInfos with 11 grids. The first loop adds plain grids for r = 1 to 5,
			/// where r*r &lt;= 32. The second adds grids with one large tile for r = 3 to 8, where
			/// 2r - 1 &lt;= 15. Each layout's description is also written to config under
			/// line{LineId}/layout{code}.
			/// </summary>
			public static bool CreateLayouts(LayoutManager layoutManager, Size size, int cameoAspectRatioType)
			{
				bool bHorz = (size.Width >= size.Height);
				int sourceHorz, sourceVert;
				VideoResolutionChanger.GetAspect(size.Width, size.Height, out sourceHorz, out sourceVert);

				int horzFit = 4;
				int vertFit = 3;
				switch (cameoAspectRatioType)
				{
					case AspectRatio.c_16_9:
						horzFit = 16;
						vertFit = 9;
						break;
					case AspectRatio.c_9_16:
						horzFit = 9;
						vertFit = 16;
						break;
					case AspectRatio.c_3_4:
						horzFit = 3;
						vertFit = 4;
						break;
					case AspectRatio.c_4_3:
						break;
					// Any other value v means a v:100 ratio, so 178 gives 1.78:1.
					default:
						vertFit = 100;
						horzFit = cameoAspectRatioType;
						break;
				}

				layoutManager.LayoutInfos.Clear();

                int iter = 0;
                for (int r = 1; r * r <= MaxTiles; r++)
				{
					int c;
					if (bHorz)
                    {
                        // Integer division, raised to r if it falls below. On 1920x1080 with 4:3
                        // and r = 3, this gives 3*1920*3/(1080*4) = 4, so a grid of 3 rows and 4
                        // columns.
                        c = (r * size.Width * vertFit) / (size.Height * horzFit);
                    }
                    else
                    {
                        c = (r * size.Height * horzFit) / (size.Width * vertFit);
                    }
					if (c < r)
                    {
                        c = r;
                    }
					LayoutInfo layoutInfo = new LayoutInfo();
					layoutInfo.Index = iter++;
					layoutInfo.LayoutCode = (ushort) (r + ((c - r) << 12));

					// mx = 1/r is a cell's size along the short side of the screen, and my = 1/c
					// its size along the long side.
					float mx = 1.0f / r;
					float my = 1.0f / c;
					int nCols = 0, nRows = 0;
					if (bHorz)
					{
						nCols = c;
						nRows = r;
						for(int i = 0; i < nRows; i++)
						{
							for(int j = 0; j < nCols; j++)
							{
								layoutInfo.Rectangles.Add(new RectangleF(j*my, i*mx, my, mx));
							}
						}
					}
					else
					{
						nCols = r;
						nRows = c;
						for(int i = 0; i < nRows; i++)
						{
							for(int j = 0; j < nCols; j++)
							{
								layoutInfo.Rectangles.Add(new RectangleF(j*mx, i*my, mx, my));
							}
						}
					}

					layoutManager.LayoutInfos.Add(layoutInfo);
					Config.SetString(string.Format("line{0}/layout{1}", layoutManager.LineId, layoutInfo.LayoutCode), string.Format("{0}x{1} {2}x{3} {4} {5} {6}x{7} {8}x{9}", nCols, nRows, 0, 0, 0, 0, sourceHorz, sourceVert, horzFit, vertFit), false);
				}

				// Tile 1 spans (r-1)x(r-1) cells in the top-left corner, and the remaining cells
				// fill the far side and the last row or column. With r = 3 and k = 4 on a
				// landscape screen, that is one 2x2 tile, four cells in columns 2 and 3 of the
				// first two rows, and four cells in the bottom row, 9 tiles in all; when k equals
				// r the count is 2r.
				for (int r = 3; 2*r <= MaxTiles && 2*r - 1 <= MaxThumbs; r++)
                {
					int k;
					if (bHorz)
                    {
                        k = (r * size.Width * vertFit) / (size.Height * horzFit);
                    }
                    else
                    {
                        k = (r * size.Height * horzFit) / (size.Width * vertFit);
                    }

					if (k < r)
                    {
                        k = r;
                    }
					float mx = 1.0f / r;
					float my = 1.0f / k;

					LayoutInfo layoutInfo = new LayoutInfo();
					layoutInfo.Index = iter++;
					layoutInfo.LayoutCode = (ushort)(513 + (((2 * r) - 1) * 16) + ((k - r) << 12));

					int nCols, nRows, npl = 0, npt = 0;

					if (bHorz)
					{
						nCols = k;
						nRows = r;
						npl = k - (r - 1);
						npt = 1;
						for(int i = 0; i < r; i++)
						{
							for(int j = 0; j < k; j++)
							{
								if (i == r-1)
								{
									layoutInfo.Rectangles.Add(new RectangleF(j*my, i*mx, my, mx));
								}
								else if (j >= r-1)
								{
									layoutInfo.Rectangles.Add(new RectangleF(j*my, i*mx, my, mx));
								}
								else if (j == 0 && i == 0)
								{
									layoutInfo.Rectangles.Add(new RectangleF(j*my, i*mx, (r-1)*my, (r-1)*mx));
								}
							}
						}
					}
					else
					{
						nCols = r;
						nRows = k;
						npl = 1;
						npt = k - (r - 1);
						for(int i = 0; i < k; i++)
						{
							for(int j = 0; j < r; j++)
							{
								if (j == r-1)
								{
									layoutInfo.Rectangles.Add(new RectangleF(j*mx, i*my, mx, my));
								}
								else if (i >= r-1)
								{
									layoutInfo.Rectangles.Add(new RectangleF(j*mx, i*my, mx, my));
								}
								else if (j == 0 && i == 0)
								{
									layoutInfo.Rectangles.Add(new RectangleF(j*mx, i*my, (r-1)*mx, (r-1)*my));
								}
							}
						}
					}

					layoutManager.LayoutInfos.Add(layoutInfo);
					Config.SetString(string.Format("line{0}/layout{1}", layoutManager.LineId, layoutInfo.LayoutCode), string.Format("{0}x{1} {2}x{3} {4} {5} {6}x{7} {8}x{9}", 1, 1, nCols, nRows, npl, npt, sourceHorz, sourceVert, horzFit, vertFit), false);
				}

                return true;
            }

			public bool Equals(LayoutInfo info)
            {
                return info != null && info.LayoutCode == LayoutCode && info.Rectangles.Count == Rectangles.Count;
			}

			public void Dispose()
			{
				Rectangles.Clear();
			}
		}

		#endregion
	}
}
