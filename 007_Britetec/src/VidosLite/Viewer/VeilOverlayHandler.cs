/*
 * Shows image overlays that cover whole screens, one per display line that has a screen, and hides
 * them again. Init creates a hidden VeilOverlay sized to each such screen's bounds. Veil then
 * gives each line the bitmap stored under its number, or null when there is none, and Unveil
 * clears every line. Each overlay's Update copies a newly assigned, non-empty image into its
 * form's background and bounds, then shows the form if the image is active and hides it otherwise.
 * Create must run before Instance is non-null, and Init must run before Veil or Unveil.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Britetec.VidosLite.Viewer
{
    public class VeilOverlayHandler
    {
        #region Singleton

        private static VeilOverlayHandler s_instance;

        public static VeilOverlayHandler Instance { get => s_instance; set => s_instance = value; }

        /// <summary>
        /// Builds the instance only once; later calls keep the existing one, though the public
        /// Instance setter can still replace it.
        /// </summary>
        public static void Create()
        {
            if (s_instance == null)
                s_instance = new VeilOverlayHandler();
        }

        #endregion Singleton

        private VeilOverlayHandler() { }

        /// <summary>
        /// Expects lines keyed 1 through Count; a gap in the numbering makes the indexer throw
        /// KeyNotFoundException. A line whose display has no related screen gets no overlay, and
        /// Veil and Unveil skip it.
        /// </summary>
        public void Init(SortedDictionary<int, Display> displaysByLine)
        {
            for (int i = 1; i <= displaysByLine.Count; i++)
            {
                var screen = displaysByLine[i].RelatedScreen;
                if (screen != null)
                {
                    m_lineIds.Add(i);
                    m_veilOverlays[i] = new VeilOverlay(screen.Bounds);
                }
            }
        }

        /// <summary>
        /// A line missing from veilImages is handed null, which hides its overlay. The overlay
        /// takes over each bitmap it receives and disposes the previous image when replacing it, so
        /// callers must not keep using a replaced bitmap.
        /// </summary>
        public void Veil(SortedDictionary<int, Bitmap> veilImages)
        {
            foreach (int id in m_lineIds)
            {
                Bitmap veilImage;
                if (!veilImages.TryGetValue(id, out veilImage))
                    veilImage = null;
                VeilOverlay veilOverlay = m_veilOverlays[id];
                if (veilOverlay.VeilImage != null && veilOverlay.VeilImage != veilImage)
                {
                    veilOverlay.VeilImage.Dispose();
                }
                veilOverlay.VeilImage = veilImage;
                veilOverlay.Update();
            }
        }

        /// <summary>
        /// Disposes and clears each current image, so the following Update hides every overlay.
        /// </summary>
        public void Unveil()
        {
            foreach (int id in m_lineIds)
            {
                VeilOverlay veilOverlay = m_veilOverlays[id];
                if (veilOverlay.VeilImage != null)
                {
                    veilOverlay.VeilImage.Dispose();
                }
                veilOverlay.VeilImage = null;
                veilOverlay.Update();
            }
        }

        private object m_mutex = new object();

        private List<int> m_lineIds = new List<int>();

        private Dictionary<int, VeilOverlay> m_veilOverlays = new Dictionary<int, VeilOverlay>();

        /// <summary>
        /// Wraps one VeilOverlayForm placed over one screen rectangle.
        /// </summary>
        public class VeilOverlay
        {
            #region distribute KeyDownEvent-events

            public delegate void KeyDownEventDelegate(object sender, KeyEventArgs e);
            /// <summary>
            /// Static, so key presses from every overlay reach the same subscribers, with the form
            /// as sender.
            /// </summary>
            public static event KeyDownEventDelegate KeyDownEvent;

            private void KeyDownEventHandler(object sender, KeyEventArgs e)
            {
                if (KeyDownEvent != null)
                    KeyDownEvent(sender, e);
            }

            #endregion distribute KeyDownEvent-events

            #region PendingVeilOverlayList

            private static List<VeilOverlay> s_pendingVeilOverlays = new List<VeilOverlay>();

            #endregion PendingVeilOverlayList
            /// <summary>
            /// The form starts hidden and stays hidden until Update receives an active image.
            /// </summary>
            public VeilOverlay(Rectangle clientRectangle)
            {
                m_clientRectangle = clientRectangle;
                m_veilOverlayForm = new VeilOverlayForm();
                Hide();
                m_veilOverlayForm.KeyDown += KeyDownEventHandler;
            }

            private bool m_hasChanged = false;
            private Bitmap m_veilImage = null;
            private Rectangle m_clientRectangle = Rectangle.Empty;

            public Bitmap VeilImage
            {
                get
                {
                    return m_veilImage;
                }
                set
                {
                    // Assigning the current bitmap again does nothing. A different bitmap disposes
                    // the old one and sets m_hasChanged.
                    if (value != m_veilImage)
                    {
                        if (m_veilImage != null)
                            m_veilImage.Dispose();
                        m_veilImage = value;
                        m_hasChanged = true;
                    }
                }
            }
            private VeilOverlayForm m_veilOverlayForm = null;
            public void Hide()
            {
                m_veilOverlayForm.Visible = false;
            }

            /// <summary>
            /// A null image, or one with zero width or height, counts as inactive, and Update then
            /// hides the form.
            /// </summary>
            public bool IsActive
            {
                get
                {
                    if (this.VeilImage == null)
                        return false;
                    if ((this.VeilImage.Width == 0) || (this.VeilImage.Height == 0))
                        return false;
                    return true;
                }
            }

            private void Show()
            {
                // Update sets PositionIsSet only after applying the bounds; requiring it here
                // keeps the form from appearing before it is positioned.
                if (m_veilOverlayForm.PositionIsSet && this.IsActive)
                {
                    if (m_veilOverlayForm != null)
                    {
                        m_veilOverlayForm.Visible = true;
                        m_veilOverlayForm.Invalidate();
                        m_veilOverlayForm.BringToFront();
                    }
                }
            }

            /// <summary>
            /// Layout is suspended while the form changes. Background and bounds are applied only
            /// after a new active image, and clearing m_hasChanged makes later calls with the same
            /// image just show or hide the form.
            /// </summary>
            public void Update()
            {
                m_veilOverlayForm.SuspendLayout();
                if (m_hasChanged && this.IsActive)
                {
                    if (m_veilOverlayForm.BackgroundImage != null)
                    {
                        m_veilOverlayForm.BackgroundImage.Dispose();
                        m_veilOverlayForm.BackgroundImage = null;
                    }
                    m_veilOverlayForm.BackgroundImage = VeilImage;
                    m_veilOverlayForm.Left = m_clientRectangle.Left;
                    m_veilOverlayForm.Top = m_clientRectangle.Top;
                    m_veilOverlayForm.Width = m_clientRectangle.Width;
                    m_veilOverlayForm.Height = m_clientRectangle.Height;
                    m_veilOverlayForm.PositionIsSet = true;
                    m_hasChanged = false;
                }
                if (this.IsActive)
                    Show();
                else
                    Hide();
                m_veilOverlayForm.ResumeLayout();
            }
        }
    }
}
