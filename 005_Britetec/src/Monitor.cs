/*
 * Hosts one tile's picture and switches sources without leaving the tile blank. Child 0 is the
 * EmptyDisplay added by the constructor, and up to two VideoSDKDisplay panels are added at indexes
 * 1 and 2. Setting Source picks a child, and SwitchActiveControl makes it the hidden initializing
 * display. Once that display reports Display or ConnectError, Replace shows it, hides and
 * disconnects the previous control, and moves audio to the new one. PTZ, preset, freeze,
 * recording, snapshot, mute and playback calls are forwarded to the current video panel.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Threading;
using Bosch.VideoSDK;
using Bosch.VideoSDK.AxCameoLib;
using Britetec.Util;
using Britetec.VidosLite;

namespace Britetec
{
    public class Monitor : Control
    {
        public delegate void EmptyDisplayReplacementEventDelegate(int lineId, int coderId);
        public delegate void Monitor_DisplayStateChangedDelegate();

        private static Object m_mutex = new Object();

        private LayoutTile m_tile;

        public Control CurrentControl;
        private delegate void InitializingDisplay_StateChangedDelegate(IDisplay display);
        /// <summary>
        /// This is the child waiting to become current, or null when no switch is pending; it is
        /// subscribed to StateChanged while it is set.
        /// </summary>
        private Control m_initializingControl = null;

        private SourceInfo m_source;

        /// <summary>
        /// The handler is static, so one handler serves every monitor; it is called when a new
        /// video panel cannot be created.
        /// </summary>
        public static EventHandler InitiateCloseHandler;

        public event Monitor_DisplayStateChangedDelegate DisplayStateChanged;
        /// <summary>
        /// This field holds the last Display or ConnectError state reported by an initializing
        /// display. SwitchActiveControl resets it to Idle when the empty display is chosen after a
        /// connect error.
        /// </summary>
        private DisplayState m_displayState;

        public Monitor(LayoutTile tile)
        {
            m_tile = tile;
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque
                    | ControlStyles.AllPaintingInWmPaint, true);
            UpdateStyles();

            BackColor = System.Drawing.Color.FromArgb(57, 57, 74);
            this.Name = "Monitor";
            this.Size = new System.Drawing.Size(352, 352);

            EmptyDisplay empty = new EmptyDisplay(tile.LineId);
            empty.BackColor = System.Drawing.Color.FromArgb(57, 57, 74);
            Controls.Add(empty); 
            empty.Dock = DockStyle.Fill;

            this.Paint += new PaintEventHandler(Monitor_Paint);

            // Index 0 is the EmptyDisplay just added. Its state is already Display, so this call
            // makes it current at once.
            SwitchActiveControl(0);
        }

        public AxCameo AxCameoControl
        {
            get
            {
                VideoSDKDisplay display = CurrentControl as VideoSDKDisplay;
                if (display == null)
                {
                    return null;
                }
                return display.AxCameoControl;
            }
        }

        public DisplayState State
        {
            get
            {
                return m_displayState;
            }
        }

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
                    // switch to empty display (if active display is not already empty)
                    SwitchActiveControl(0);
                }
                else
                {
                    // Controls.Count shows how many panels exist: 1 means only the empty display,
                    // 2 means one video panel and 3 means two. Example: if panel 1 is showing
                    // video and no switch is pending, a new source creates panel 2, so the old
                    // picture stays up until the new one is ready.
                    if (Controls.Count == 1)
                    {
                        // create video panel and switch to it
                        SwitchActiveControl(1);
                    }
                    else if (Controls.Count == 2) // there is already one video panel
                    {
                        // A panel that is still connecting is reused instead of another being
                        // created. SwitchActiveControl first clears its source and then assigns
                        // the new one.
                        if (Controls[1] == m_initializingControl)
                        {
                            SwitchActiveControl(1); // reuse this video panel
                        }
                        else
                        {
                            if (((IDisplay) Controls[1]).GetVisible()) // active
                            {
                                // create new one
                                SwitchActiveControl(2);
                            }
                            else
                            {
                                // reuse inactive one
                                SwitchActiveControl(1);
                            }
                        }
                    }
                    else if (Controls.Count == 3) // there were 2 video panels
                    {
                        if (Controls[1] == m_initializingControl)
                        {
                            SwitchActiveControl(1); // reuse this video panel
                        }
                        else if (Controls[2] == m_initializingControl)
                        {
                            SwitchActiveControl(2); // reuse this video panel
                        }
                        else
                        {
                            // With neither panel pending, the panel that is off screen takes the
                            // new source, so the visible picture keeps running during the switch.
                            if (((IDisplay)Controls[1]).GetVisible()) // active
                            {
                                // reuse inactive one
                                SwitchActiveControl(2);
                            }
                            else
                            {
                                // reuse inactive one
                                SwitchActiveControl(1);
                            }
                        }
                    }
                }
            }
        }

        private void SwitchActiveControl(int targetIndex)
        {
            // Both callers ask for an index no greater than Controls.Count, so a missing target is
            // always the next slot, and Add places it at targetIndex.
            if (Controls.Count <= targetIndex)
            {
                // create a new video display
                VideoSDKDisplay startingDisplay = new VideoSDKDisplay(this, m_tile);
                if (startingDisplay.Initialized)
                {
                    Controls.Add(startingDisplay);
                    startingDisplay.Dock = DockStyle.Fill;
                    startingDisplay.SetVisible(false);
                }
                else
                {
                    // Without a new panel the tile cannot show video. After logging and a
                    // two-second pause, the static close handler is asked to shut down, and the
                    // switch is abandoned with the current state left as it was.
                    Logger.Log(Logger.LogType.Error, "Failed to create a new video panel, closing application");
                    Thread.Sleep(2000);
                    if (Monitor.InitiateCloseHandler != null)
                    {
                        Monitor.InitiateCloseHandler(this, EventArgs.Empty);
                    }
                    return;
                }
            }

            // clean up last initializing display
            if (m_initializingControl != null)
            {
                ((IDisplay) m_initializingControl).DecodeAudio = false;
                ((IDisplay) m_initializingControl).StateChanged -= new EventHandler(InitializingDisplay_StateChanged);

                // The abandoned display loses its audio, its StateChanged subscription and its
                // source, so it can no longer trigger Replace. If the target is this same panel,
                // it is disconnected here too and gets the source again below, which restarts its
                // connection.
                VideoSDKDisplay display = m_initializingControl as VideoSDKDisplay;
                if (display != null)
                {
                    display.Source = null;
                }
                m_initializingControl = null;
            }

            // switch to new initializing display
            m_initializingControl = Controls[targetIndex];
            m_initializingControl.Size = this.Size;

            // keep the new one hidden until it is ready
            if (CurrentControl != null)
            {
                // The new display is hidden only when something else is already current. On the
                // first call CurrentControl is null, so the empty display stays shown.
                if (m_initializingControl != CurrentControl)
                {
                    ((IDisplay)m_initializingControl).SetVisible(false);
                }
            }
            ((IDisplay) m_initializingControl).ResetState();

            VideoSDKDisplay videoDisplay = m_initializingControl as VideoSDKDisplay;
            if (videoDisplay != null)
            {
                videoDisplay.Source = m_source;
            }
            else if (m_initializingControl is EmptyDisplay && m_displayState == DisplayState.ConnectError)
            {
                // Choosing the empty display after a connect error sets the monitor state back to
                // Idle. The ConnectError mark goes on the empty display only when targetIndex is
                // above 0.
                if (targetIndex > 0)
                {
                    ((EmptyDisplay) m_initializingControl).SetConnectErrorState();
                }
                m_displayState = DisplayState.Idle;
            }

            ((IDisplay) m_initializingControl).StateChanged += new EventHandler(InitializingDisplay_StateChanged);
            // The subscription is made before this check, and a display that is already in Display
            // or ConnectError is swapped in immediately. The reset EmptyDisplay is one such
            // display.
            if (((IDisplay) m_initializingControl).State == DisplayState.Display 
                || ((IDisplay) m_initializingControl).State == DisplayState.ConnectError)
            {
                Replace();
            }
        }

        /// <summary>
        /// This static event fires with the tile's line and coder ids whenever an empty display
        /// becomes current on any monitor.
        /// </summary>
        public static event EmptyDisplayReplacementEventDelegate EmptyDisplayReplacementEvent;

        private void Replace()
        {
            // remove replacement handler
            ((IDisplay)m_initializingControl).StateChanged -= new EventHandler(InitializingDisplay_StateChanged); 

            // Only swaps to the empty display are announced here; every swap raises
            // DisplayStateChanged at the end.
            if (m_initializingControl is EmptyDisplay && Monitor.EmptyDisplayReplacementEvent != null)
            {
                Monitor.EmptyDisplayReplacementEvent(m_tile.LineId, m_tile.CoderId);
            }

            // the new display becomes visible now
            ((IDisplay) m_initializingControl).SetVisible(true);

            // we can remove the old one now
            if (CurrentControl != null)
            {
                // The old control is hidden only after the new one is shown, so the tile never
                // shows neither. If both are the same control, it stays shown.
                if (CurrentControl != m_initializingControl)
                {
                    ((IDisplay)CurrentControl).SetVisible(false);
                }
            }

            if (CurrentControl is IDisplay)
            {
                ((IDisplay)CurrentControl).DecodeAudio = false;
            }
            // The old panel loses audio above and its source here, which disconnects it while it
            // stays in Controls for later reuse.
            if (CurrentControl != null)
            {
                VideoSDKDisplay oldDisplay = CurrentControl as VideoSDKDisplay;
                if (oldDisplay != null)
                {
                    oldDisplay.Source = null;
                }
            }

            CurrentControl = m_initializingControl;
            m_initializingControl = null;

            // Audio follows the current control; for the empty display the setter does nothing.
            if (CurrentControl is IDisplay)
            {
                ((IDisplay)CurrentControl).DecodeAudio = true;
            }

            if (m_source != null)
            {
                Logger.Log(Logger.LogType.Debug, "Successfully connected to {0}", m_source.HostWithPort);
            }
            if (DisplayStateChanged != null)
            {
                DisplayStateChanged();
            }
        }

        public void InitializingDisplay_StateChanged(object sender, EventArgs e)
        {
            IDisplay display = sender as IDisplay;

            // Events from a display that is no longer the initializing one are ignored, so a panel
            // that was abandoned earlier cannot replace the current one.
            if (display != m_initializingControl as IDisplay)
            {
                return;
            }

            Logger.Log(Logger.LogType.Debug, "State of initializing display changed to {0}", display.State.ToString());

            // Only Display and ConnectError end the wait; other states keep the panel hidden.
            // DisplayStateChanged fires inside Replace and then once more below.
            if (display.State == DisplayState.Display || display.State == DisplayState.ConnectError)
            {
                m_displayState = display.State;
                Replace();
                if (DisplayStateChanged != null)
                {
                    DisplayStateChanged();
                }
            }
        }

        public bool SetPTZIF(double pan, double tilt, double zoom, double iris, double focus)
        {
            VideoSDKDisplay display = null;
            if (CurrentControl != null)
            {
                display = CurrentControl as VideoSDKDisplay;
            }
            // While the empty display is current, PTZ values go to the panel that is still
            // connecting, so they reach the camera before its video appears.
            if (display == null && m_initializingControl != null)
            {
                display = m_initializingControl as VideoSDKDisplay;
            }
            if (display == null)
            {
                return false;
            }

            return display.SetPTZIF(pan, tilt, zoom, iris, focus);
        }

        public bool SetPreset(int preset)
        {
            VideoSDKDisplay display = null;
            if (CurrentControl != null)
            {
                display = CurrentControl as VideoSDKDisplay;
            }
            // This uses the same fallback as SetPTZIF: a connecting panel takes the preset when no
            // video is current.
            if (display == null && m_initializingControl != null)
            {
                display = m_initializingControl as VideoSDKDisplay;
            }
            if (display == null)
            {
                return false;
            }

            return display.SetPreset(preset);
        }

        public bool Freeze(bool video, bool vca)
        {
            VideoSDKDisplay display = null;
            if (CurrentControl != null)
            {
                display = CurrentControl as VideoSDKDisplay;
            }
            // Freeze, recording, snapshot, mute and playback act only on the current video panel
            // and never fall back to a connecting one.
            if (display == null)
            {
                return false;
            }

            return display.Freeze(video, vca);
        }

        public bool SetRecordingMode(int recordingMode)
        {
            VideoSDKDisplay display = null;
            if (CurrentControl != null)
            {
                display = CurrentControl as VideoSDKDisplay;
            }
            if (display == null)
            {
                return false;
            }

            return display.SetRecordingMode(recordingMode);
        }

        public void GetSnapshot(out DateTime timeStampUtc, out int localTimeOffsetS, out Bitmap snapshot)
        {
            // These defaults are returned when no video panel is current: MinValue, a zero offset
            // and a null bitmap.
            timeStampUtc = DateTime.MinValue;
            localTimeOffsetS = 0;
            snapshot = null;

            VideoSDKDisplay display = null;
            if (CurrentControl != null)
            {
                display = CurrentControl as VideoSDKDisplay;
            }
            if (display != null)
            {
                display.GetSnapshot(out timeStampUtc, out localTimeOffsetS, out snapshot);
            }
        }

        public void Mute(bool muteOn)
        {
            VideoSDKDisplay display = null;
            if (CurrentControl != null)
            {
                display = CurrentControl as VideoSDKDisplay;
            }
            if (display != null)
            {
                // Muting means turning off audio decoding on the current panel.
                display.DecodeAudio = !muteOn;
            }
        }

        public bool SetPlaybackSpeed(int steps, int playbackSpeed)
        {
            VideoSDKDisplay display = null;
            if (CurrentControl != null)
            {
                display = CurrentControl as VideoSDKDisplay;
            }
            if (display == null)
            {
                return false;
            }
            return display.SetPlaybackSpeed(steps, playbackSpeed);
        }

        public bool SetPlaybackSkip(int skip)
        {
            VideoSDKDisplay display = null;
            if (CurrentControl != null)
            {
                display = CurrentControl as VideoSDKDisplay;
            }
            if (display == null)
            {
                return false;
            }
            return display.SetPlaybackSkip(skip);
        }

        private void Monitor_Paint(object sender, PaintEventArgs e)
        {
        }

        /// <summary>
        /// Opaque user painting with empty handlers leaves all drawing to the child displays.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
        }
    }
}
