/*
 * Builds the set of tile layouts a LayoutManager chooses from, each in normalized 0..1 coordinates
 * of its client area. Plain grids come first, then layouts with one large tile and a row and
 * column of thumbs around it. Each layout gets a numeric code and a config entry describing its
 * grid. Blink flashes a red frame on one tile for a few seconds on a timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Britetec.VidosLite {
  partial class LayoutManager {
    #region Layout Infos

    /// <summary>
    /// Filled in order by CreateLayouts, so a layout's Index equals its position here; it is
    /// cleared and rebuilt on every call.
    /// </summary>
    public List<LayoutInfo> LayoutInfos = new List<LayoutInfo>();
    public class LayoutInfo : IDisposable {
      /// <summary>
      /// MaxThumbs limits the thumbs layouts to 2n - 1 thumbs, so n runs from 3 to 8; MaxTiles
      /// limits the plain grids to n = 1..5, since n*n must not exceed 32.
      /// </summary>
      public const int MaxThumbs = 15;
      public const int MaxTiles = 32;

      /// <summary>
      /// landscape is true for width &gt;= height; each layout is also written to the config under
      /// its layout code.
      /// </summary>
      public static bool CreateLayouts(LayoutManager layoutManager, Size size, int cameoAspectRatioType) {
        bool landscape = size.Width >= size.Height;
        int aspectWidth;
        int aspectHeight;
        VideoResolutionChanger.GetAspect(size.Width, size.Height, out aspectWidth, out aspectHeight);

        // Cell width to height ratio. Any value other than the four constants is read as a width
        // per 100 of height, so 150 gives 150:100 and 10 is raised to 25:100.
        int cameoWidth = 4;
        int cameoHeight = 3;
        switch (cameoAspectRatioType) {
          case AspectRatio.c_4_3:
            break;
          case AspectRatio.c_16_9:
            cameoWidth = 16;
            cameoHeight = 9;
            break;
          case AspectRatio.c_9_16:
            cameoWidth = 9;
            cameoHeight = 16;
            break;
          case AspectRatio.c_3_4:
            cameoWidth = 3;
            cameoHeight = 4;
            break;
          default:
            cameoHeight = 100;
            cameoWidth = cameoAspectRatioType;
            if (cameoWidth < 25)
              cameoWidth = 25;
            else if (cameoWidth > 400)
              cameoWidth = 400;
            break;
        }

        layoutManager.LayoutInfos.Clear();
        int index = 0;
				// rectangles with a quadratic tile layout
        for (int n = 1; (n * n) <= MaxTiles; n++) {
          // height is the cell count along the longer side, chosen so cells come close to the
          // cameo ratio and never fewer than n. Example: 1920x1080 with 4:3 cameos and n = 3 gives
          // 3*1920*3/(1080*4) = 4, so 4 columns by 3 rows.
          int height;
          if (landscape)
            height = (n * size.Width * cameoHeight) / (size.Height * cameoWidth);
          else
            height = (n * size.Height * cameoWidth) / (size.Width * cameoHeight);
          if (height < n)
            height = n;
          
          LayoutInfo layoutInfo = new LayoutInfo();
          layoutInfo.Index = index++;
          // The low bits hold n and the bits from 12 up hold height - n; the example above gives 3
          // + (1 << 12) = 4099.
          layoutInfo.LayoutCode = (ushort)(n + ((height - n) << 12));

          float layoutWidth = 1.0F / n;
          float layoutHeight = 1.0F / height;
          int countX = 0;
          int countY = 0;
          // In landscape, layoutHeight (1/height) is the cell width and layoutWidth (1/n) the cell
          // height. Cells are added row by row, the same order UpdateCoderIds uses, so cell i ends
          // up with coder id i + 1.
          if (landscape) {
            countX = height;
            countY = n;
            for (int y = 0; y < countY; y++) {
              for (int x = 0; x < countX; x++) {
                layoutInfo.Rectangles.Add(new RectangleF(x * layoutHeight, y * layoutWidth,
                  layoutHeight, layoutWidth));
              }
            }
          } else {
            countX = n;
            countY = height;
            for (int y = 0; y < countY; y++) {
              for (int x = 0; x < countX; x++) {
                layoutInfo.Rectangles.Add(new RectangleF(x * layoutWidth, y * layoutHeight,
                  layoutWidth, layoutHeight));
              }
            }
          }
          layoutManager.LayoutInfos.Add(layoutInfo);
          // The entry starts with columns and rows, so for the example above it begins "4x3 0x0 0
          // 0".
          Config.SetString(string.Format("line{0}/layout{1}", layoutManager.LineId, layoutInfo.LayoutCode),
					  string.Format("{0}x{1} {2}x{3} {4} {5} {6}x{7} {8}x{9}", countX, countY, 0, 0, 0, 0, aspectWidth, aspectHeight, cameoWidth, cameoHeight), false);		
        }

        // rectangles with thumbs: one huge tile, the rest thumbs around it
        for (int n = 3; (2 * n) <= MaxTiles && ((2 * n - 1) <= MaxThumbs); n++) {
          // The same rule as for the grids: n cells along the short side, height cells along the
          // long side.
          int height;
          if (landscape)
            height = (n * size.Width * cameoHeight) / (size.Height * cameoWidth);
          else
            height = (n * size.Height * cameoWidth) / (size.Width * cameoHeight);
          if (height < n)  // There are at least n rows
            height = n;

          float layoutWidth = 1.0F / n;
          float layoutHeight = 1.0F / height;

          LayoutInfo layoutInfo = new LayoutInfo();
          layoutInfo.Index = index++;
          // For 1920x1080, 4:3 and n = 3 (height 4) this gives 513 + (5 << 4) + (1 << 12) = 4689.
          layoutInfo.LayoutCode = (ushort)(513 + ((2 * n - 1) << 4) + ((height - n) << 12));
					int columns = 0;
					int rows = 0;
					int hugeSlotsX = 0;
					int hugeSlotsY = 0;
          // In landscape the large tile covers the top-left (n-1) by (n-1) cells and is added
          // first, so it gets coder id 1. The rows beside it hold only the columns to its right,
          // and the last row is full. With n = 3 and height 4 that is 1 + 2 + 2 + 4 = 9 tiles;
          // with height equal to n it is 2n, the count the loop limits.
          if (landscape) {
						columns = height;
						rows = n;
						// height - (n - 1) is the number of columns to the right of the large
						// tile.
						hugeSlotsX = height - (n - 1);
						hugeSlotsY = 1;
            for (int row = 0; row < n; row++) {
              for (int column = 0; column < height; column++) {
                if (row == n - 1) {
                  layoutInfo.Rectangles.Add(new RectangleF(column * layoutHeight, row * layoutWidth,
                    layoutHeight, layoutWidth));
                } else {
                  if (column >= n - 1) {
                    layoutInfo.Rectangles.Add(new RectangleF(column * layoutHeight, row * layoutWidth,
                      layoutHeight, layoutWidth));
                  } else if ((column == 0) && (row == 0)) {
                    layoutInfo.Rectangles.Add(new RectangleF(column * layoutHeight, row * layoutWidth,
                      (n - 1) * layoutHeight, (n - 1) * layoutWidth));
                  }
                }
              }
            }
          } else {
						// Portrait mirrors the landscape case: the large tile sits top-left, the
						// last column is full and the rows from n - 1 down are full.
						columns = n;
						rows = height;
						hugeSlotsX =  1;
						hugeSlotsY = height - (n-1);
            for (int row = 0; row < height; row++) {
              for (int column = 0; column < n; column++) {
                if (column == n - 1) {
                  layoutInfo.Rectangles.Add(new RectangleF(column * layoutWidth, row * layoutHeight,
                    layoutWidth, layoutHeight));
                } else {
                  if (row >= n - 1) {
                    layoutInfo.Rectangles.Add(new RectangleF(column * layoutWidth, row * layoutHeight,
                      layoutWidth, layoutHeight));
                  } else if ((column == 0) && (row == 0)) {
                    layoutInfo.Rectangles.Add(new RectangleF(column * layoutWidth, row * layoutHeight,
                      (n - 1) * layoutWidth, (n - 1) * layoutHeight));
                  }
                }
              }
            }
          }
          layoutManager.LayoutInfos.Add(layoutInfo);
          // These entries start with 1x1 and then give the real columns and rows and the two
          // huge-slot counts.
          Config.SetString(
					  string.Format("line{0}/layout{1}", layoutManager.LineId, layoutInfo.LayoutCode),
					  string.Format("{0}x{1} {2}x{3} {4} {5} {6}x{7} {8}x{9}", 1, 1, columns, rows, hugeSlotsX, hugeSlotsY, aspectWidth, aspectHeight, cameoWidth, cameoHeight), false);
        }
        return true;
      }

      /// <summary>
      /// An overload, not an override of object.Equals; two layouts count as equal when code and
      /// cell count match, and cell geometry is not compared.
      /// </summary>
      public bool Equals(LayoutInfo info) {
        return info != null && info.LayoutCode == LayoutCode
          && info.Rectangles.Count == Rectangles.Count;
      }

      /// <summary>
      /// Dispose only empties the cell list.
      /// </summary>
      public void Dispose() {
        Rectangles.Clear();
      }

      public int Index = 0;
      public ushort LayoutCode = 0;
      public List<RectangleF> Rectangles = new List<RectangleF>();
    }
    #endregion
  }

  #region Blink
  /// <summary>
  /// Flashes a red frame on the active tile matching one line and coder id, then clears it.
  /// </summary>
  public class Blink {
    private System.Windows.Forms.Timer m_timerBlink = null;
    private LayoutManager m_layoutManager = null;
    private LayoutTile m_layoutTile = null;
    private int m_blinkCount = 0;
    private int m_mode = 1;

    public int LineId = 0;
    public int CoderId = 0;

    public Blink(LayoutManager layoutManager, int lineId, int coderId, int mode) {
      m_layoutManager = layoutManager;
      LineId = lineId;
      CoderId = coderId;
      m_mode = mode;
      m_timerBlink = new System.Windows.Forms.Timer();
      m_timerBlink.Tick += new EventHandler(TimerBlink_Tick);
      // Ticks come every 100 ms, but TimerBlink_Tick acts only once more than 500 ms have passed
      // since its last step.
      m_timerBlink.Interval = 100;
      m_timerBlink.Start();
    }

    private DateTime m_lastTickTime = DateTime.MinValue;
    private void TimerBlink_Tick(object sender, EventArgs e) {
      DateTime currentTime = DateTime.Now;
      if ((currentTime - m_lastTickTime).TotalMilliseconds > 500) {
        // The tile is looked up only at the first step; if none matches, the later steps change
        // nothing on screen.
        if (m_blinkCount == 0) {
          for (int i = 0; i < m_layoutManager.ActiveControls.Count; i++) {
            LayoutTile layoutTile = m_layoutManager.ActiveControls[i] as LayoutTile;
            if (layoutTile != null) {
              if (layoutTile.LineId == LineId && layoutTile.CoderId == CoderId) {
                m_layoutTile = layoutTile;
                break;
              }
            }
          }
        }
        if (m_layoutTile != null) {
          // Mode 1 toggles the frame at each step; any other mode keeps setting it.
          if (m_mode == 1)
            m_layoutTile.ToggleRedFrame(); 
          else 
            m_layoutTile.SetRedFrame();
        }
        // The step with count 11 is the last of twelve, after which stop clears the frame.
        if (m_blinkCount > 10)
          stop();
        m_blinkCount++;
        m_lastTickTime = currentTime;
      }
    }

    /// <summary>
    /// Can be called more than once; after the first call the null checks in stop make later calls
    /// do nothing.
    /// </summary>
    public void Stop() {
      stop();
    }

    private void stop() {
      if (m_timerBlink != null) {
        m_timerBlink.Stop();
        m_timerBlink.Tick -= new EventHandler(TimerBlink_Tick);
        m_timerBlink.Dispose();
        m_timerBlink = null;
      }
      if (m_layoutTile != null)
        m_layoutTile.ClearRedFrame();
      m_layoutTile = null;
    }
  }
  #endregion
}
