/*
 * Translates keyboard key-code strings into viewer and IP matrix actions. SendEvent branches on
 * the first character. Some 'K' keys act at once. Others open a pending message in
 * m_currentMessage. Digit keys build up a number in m_integerCounter, and EXEC completes the
 * pending message and hands it to DispatchMessage. 'S', 'D' and 'J' codes drive playback speed,
 * playback stepping, highlight movement and PTZ, iris or focus. The nested KeyboardState holds the
 * fullscreen, PIP, focus, iris and playback modes that pick the branch a key takes, and it updates
 * keyboard LEDs as modes change.
 */
using System;
using System.Linq;

namespace Britetec.VidosLite.Viewer
{
    /// <summary>
    /// DCZ keyboard input sequence from cctv spec HL00-3152_1.00 Section 6
    /// </summary>
    public class DczInputSequence : KeyCodeReceiver
    {
        /// <summary>
        /// Scale factors for the three-digit joystick fields in the 'J' branch. For example, a pan
        /// field of 005 becomes 5 * 4681 = 23405, and a focus field of 005 becomes 5 * 109 = 545.
        /// </summary>
        private const int c_ptzFactor = 4681;
        private const int c_irisFactor = 109;
        private const int c_focusFactor = 109;

        #region members

        /// <summary>
        /// Only one of the handler and the emulator is set, depending on which constructor ran, so
        /// every device call below is null-guarded. LED updates and IndexZeroBased come only from
        /// the handler.
        /// </summary>
        protected DczKeyboardHandler    m_dczKeyboardHandler = null;
        protected DczKeyboardEmulator   m_dczKeyboardEmulator = null;
        protected IPMatrixController    m_matrixController = null;

        protected KeyboardState         m_keyboardState = null;

        /// <summary>
        /// Holds the digits typed since the last EXEC, CLEAR or Reset. The code here treats an Int
        /// of -1 as no number entered.
        /// </summary>
        protected DigitCounter      m_integerCounter = null;

        /// <summary>
        /// The function key waiting for EXEC to complete it, or for FREEZE in the case of action
        /// 42. Its ActionId string is also the id of the LED that blinks while it is pending. It is
        /// null when nothing is pending.
        /// </summary>
        protected IPMatrixController.Message    m_currentMessage = null;
        #endregion members

        /// <summary>
        /// Hardware path: LEDs are driven, and IndexZeroBased comes from this handler.
        /// </summary>
        public DczInputSequence(DczKeyboardHandler keyboardHandler, IPMatrixController ipMatrixController)
        {
            m_dczKeyboardHandler = keyboardHandler;
            m_keyboardState = new KeyboardState(keyboardHandler);
            m_matrixController = ipMatrixController;
            m_integerCounter = new DigitCounter();
            m_currentMessage = null;
        }

        /// <summary>
        /// Emulator path: there are no LED updates, and IndexZeroBased returns -1.
        /// </summary>
        public DczInputSequence(DczKeyboardEmulator keyboardEmulator, IPMatrixController ipMatrixController)
        {
            m_dczKeyboardEmulator = keyboardEmulator;
            m_keyboardState = new KeyboardState(keyboardEmulator);
            m_matrixController = ipMatrixController;
            m_integerCounter = new DigitCounter();
            m_currentMessage = null;
        }

        /// <summary>
        /// Press counter for the triple-press key 32. The MinValue start makes the first gap exceed
        /// five seconds, so a first press always counts as 1.
        /// </summary>
        private int m_flipKeyboardCount = 0;
        private DateTime m_flipKeyboardSystemTime = DateTime.MinValue;

        private int m_storePresetCount = 0;
        private DateTime m_storePresetSystemTime = DateTime.MinValue;

        /// <summary>
        /// Returns -1 when running against the emulator. The value is passed to OnPTZIF as the
        /// keyboard index.
        /// </summary>
        private int IndexZeroBased { get { return m_dczKeyboardHandler != null ? m_dczKeyboardHandler.IndexZeroBased : -1; } }

        #region visual display helpers

        /// <summary>
        /// Leaves playback only when it is on. It flips the local mode first and then tells the
        /// matrix controller. DispatchMessage calls it before salvo and highlight actions.
        /// </summary>
        private void StopPlayback()
        {
            if (m_keyboardState.PlaybackOn)
            {
                m_keyboardState.TogglePlayback();
                m_matrixController.StopPlayback();
            }
        }

        private void OnToggleFullscreen()
        {
            // Maps the display mode to one byte: 2 for PIP, 1 for fullscreen and 0 for neither.
            // PIP is tested first, though KeyboardState never has both on.
            m_matrixController.OnToggleFullscreen((byte)(m_keyboardState.PipOn ? 2 : m_keyboardState.FullscreenOn ? 1 : 0));
        }
        #endregion

        /// <summary>
        /// Keyboard send event interfaces.
        /// Convert keyboard key code defined in HL00-3152_1.00 Section 6 Table109 to IP matrix keyboard key defined in Section 2 Table 31
        /// </summary>
        public override bool SendEvent(string keyCode)
        {
            // An empty or null keyCode throws here. Codes with an unhandled first character fall
            // through and still return true.
            switch (keyCode[0])
            {
                case 'K':
                    // Only four-character codes are handled, with '+' at index 1 marking a press.
                    // Any other second character is ignored.
                    if (keyCode.Length == 4)
                    {
                        int keyValue = KeyCodeToValue(keyCode);

                        if (keyCode[1] == '+') // press down
                        {
                            // function key
                            if (keyValue == 13) // F1 IP Info
                            {
                                m_matrixController.OnShowInfoOverlay(1);
                            }
                            else if (keyValue == 14) // F2 Source Info
                            {
                                m_matrixController.OnShowInfoOverlay(2);
                            }
                            else if (keyValue == 15 || keyValue == 16) // F3 Last View, F4 Layout Views
                            {
                                // Discards any earlier pending entry and restores its LED before
                                // starting the favorite action. EXEC later adds the typed number,
                                // and DispatchMessage routes 15 and 16 to OnFavoriteAction.
                                Reset();
                                m_currentMessage = new IPMatrixController.Message((uint)keyValue, 1);

                                if (m_dczKeyboardHandler != null)
                                    m_dczKeyboardHandler.SetLedState(m_currentMessage.ActionId.ToString(), DczKeyboardHandler.LedState.Blinking);
                            }
                            else if (keyValue == 17) // F5 Mute
                            {
                                // Flips the device's own mute state first, then tells the
                                // controller.
                                if (m_dczKeyboardHandler != null)
                                    m_dczKeyboardHandler.ToggleMute();
                                else if (m_dczKeyboardEmulator != null)
                                    m_dczKeyboardEmulator.ToggleMute();

                                m_matrixController.OnMuteAudio();
                            }
                            else if (keyValue == 31) // Shift+F1 Start/Stop recording on selected camera 
                            {
                                m_matrixController.OnSetRecording();
                            }
                            else if (keyValue == 32) // Shift+F2 Flip over the keyboard - 3 times within 5 secs
                            {
                                // Each gap between two presses must be at most five seconds.
                                // Presses at 0 s, 4 s and 8 s reach 3 because each gap is 4 s,
                                // while a 6 s gap restarts the count at 1.
                                DateTime newTime = DateTime.Now;
                                TimeSpan timeDiff = newTime - m_flipKeyboardSystemTime;
                                m_flipKeyboardSystemTime = newTime;

                                if (timeDiff > TimeSpan.FromSeconds(5))
                                    m_flipKeyboardCount = 0;
                                m_flipKeyboardCount++;

                                // The third press only arms the flip as a pending message. It
                                // takes effect on the next EXEC, which reaches FlipKeyboard
                                // through DispatchMessage.
                                if (m_flipKeyboardCount == 3)
                                {
                                    m_flipKeyboardCount = 0;

                                    m_currentMessage = new IPMatrixController.Message((uint)keyValue, 1);

                                    if (m_dczKeyboardHandler != null)
                                        m_dczKeyboardHandler.SetLedState(m_currentMessage.ActionId.ToString(), DczKeyboardHandler.LedState.Blinking);
                                }
                            }
                            else if (keyValue == 38) // Store Default configuration as predefined position 0
                            {
                                // Preset 0 is pre-filled as the first data value, so EXEC supplies
                                // the next one from the typed digits.
                                m_currentMessage = new IPMatrixController.Message((uint)keyValue, 2);
                                m_currentMessage.AddData(0);

                                if (m_dczKeyboardHandler != null)
                                    m_dczKeyboardHandler.SetLedState(m_currentMessage.ActionId.ToString(), DczKeyboardHandler.LedState.Blinking);
                            }
                            else if (keyValue == 39) // Shift+F7 Store Selected configuration as predefined position '1' 3 times within 5 secs
                            {
                                // Uses the same gap-based triple-press counting as key 32, with
                                // its own counter and timestamp.
                                DateTime newTime = DateTime.Now;
                                TimeSpan timeDiff = newTime - m_storePresetSystemTime;
                                m_storePresetSystemTime = newTime;

                                if (timeDiff > TimeSpan.FromSeconds(5))
                                    m_storePresetCount = 0;
                                m_storePresetCount++;

                                if (m_storePresetCount == 3)
                                {
                                    m_storePresetCount = 0;
                                    // Pre-filled with 1. DispatchMessage sends action 39 to
                                    // OnSetPreset, just like 38.
                                    m_currentMessage = new IPMatrixController.Message((uint)keyValue, 2);
                                    m_currentMessage.AddData(1);

                                    if (m_dczKeyboardHandler != null)
                                        m_dczKeyboardHandler.SetLedState(m_currentMessage.ActionId.ToString(), DczKeyboardHandler.LedState.Blinking);
                                }
                            }
                            // Operation key
                            else if (keyValue == 41) // PLAY Playback
                            {
                                m_keyboardState.TogglePlayback();
                            }
                            else if (keyValue == 42) // Shift+Up FREEZE mutli-salvo
                            {
                                // Pending salvo entry. EXEC completes it through DispatchMessage,
                                // while FREEZE consumes it and toggles the salvo pause instead.
                                m_currentMessage = new IPMatrixController.Message((uint)keyValue, 1);

                                if (m_dczKeyboardHandler != null)
                                    m_dczKeyboardHandler.SetLedState(m_currentMessage.ActionId.ToString(), DczKeyboardHandler.LedState.Blinking);
                            }
                            else if (keyValue == 48) // F6/F12 NEXT Camera
                            {
                                m_matrixController.OnStepToNextCamera(2);
                            }
                            else if (keyValue == 49) // FOCUS
                            {
                                m_keyboardState.ToggleFocus();
                            }
                            else if (keyValue == 51) // F9 Multiscreen Layout
                            {
                                // When fullscreen or PIP is active, the key only returns to the
                                // normal view. The layout steps only from the normal view.
                                if ((m_keyboardState.FullscreenOn || m_keyboardState.PipOn))
                                {
                                    m_keyboardState.FullscreenOff();
                                    OnToggleFullscreen();
                                }
                                else
                                    m_matrixController.OnStepToNextLayout(1);
                            }
                            else if (keyValue == 52) // F10 Full screen layout
                            {
                                if ((m_keyboardState.FullscreenOn || m_keyboardState.PipOn))
                                {
                                    m_keyboardState.FullscreenOff();
                                    OnToggleFullscreen();
                                }
                                else
                                    m_matrixController.OnStepToNextLayout(2);
                            }
                            else if (keyValue == 58) // F1/F7 PREV Camera
                            {
                                m_matrixController.OnStepToNextCamera(1);
                            }
                            else if (keyValue == 59) // IRIS
                            {
                                m_keyboardState.ToggleIris();
                            }
                            else if (keyValue == 61) // F3 FULL Screen
                            {
                                // Turning fullscreen on clears PIP inside KeyboardState, so
                                // OnToggleFullscreen sends a single mode.
                                m_keyboardState.ToggleFullscreen();
                                OnToggleFullscreen();
                            }
                            else if(keyValue == 62) // F4 PIP
                            {
                                m_keyboardState.TogglePip();
                                OnToggleFullscreen();
                            }
                            else if (keyValue == 64) // CLEAR CONTROLS
                            {
                                // Only a bare CLEAR, with no pending message and no digits,
                                // reaches PTZ as Cancel. Otherwise CLEAR just discards the entry.
                                if(m_currentMessage == null && m_integerCounter.Int == -1)
                                    // it's a event not for IP matrix message
                                    m_matrixController.NotifyPTZKeyboardEvent(PTZKeyboardEventEnum.Cancel);
                                Reset();
                            }
                            else if (keyValue == 66) // EXEC
                            {
                                // With a pending message, the typed number is added once; it is -1
                                // when nothing was typed. The message is dispatched only if that
                                // addition made it complete, and otherwise it stays pending for
                                // another EXEC.
                                if (m_currentMessage != null)
                                {
                                    if (!m_currentMessage.IsComplete())
                                        m_currentMessage.AddData(m_integerCounter.Int);

                                    if (m_currentMessage.IsComplete())
                                    {
                                        if (m_dczKeyboardHandler != null)
                                            m_dczKeyboardHandler.SetLedState(m_currentMessage.ActionId.ToString(), DczKeyboardHandler.LedState.On);

                                        DispatchMessage(m_currentMessage);
                                        m_currentMessage = null;
                                    }
                                }
                                else if (m_integerCounter.Int > -1)
                                {
                                    // With no pending message, a typed number is either the
                                    // clear-all entry or a camera number. For example, typing 12
                                    // then EXEC sends message 68 carrying 12 to
                                    // OnConnectCameraToMonitor.
                                    if (m_integerCounter.Int == 0 && m_integerCounter.Count == 3)   // '000X'
                                        m_matrixController.ClearAllIpMatrixMonitors();
                                    else
                                    {
                                        m_currentMessage = new IPMatrixController.Message(68u, 1);
                                        m_currentMessage.AddData(m_integerCounter.Int);

                                        m_matrixController.OnConnectCameraToMonitor(m_currentMessage);

                                        m_currentMessage = null;
                                    }
                                }
                                else // it's a event not for IP matrix message
                                    m_matrixController.NotifyPTZKeyboardEvent(PTZKeyboardEventEnum.Ok);

                                // Digits are cleared after every EXEC, whichever branch ran, so
                                // each number is used once.
                                m_integerCounter.Reset();
                            }
                            else if(keyValue == 68) // PRESET
                            {
                                // PRESET starts a highlight entry. EXEC adds the number, and
                                // DispatchMessage leaves playback before calling OnSetHighlight.
                                m_currentMessage = new IPMatrixController.Message((uint)keyValue, 1);

                                if (m_dczKeyboardHandler != null)
                                    m_dczKeyboardHandler.SetLedState(m_currentMessage.ActionId.ToString(), DczKeyboardHandler.LedState.Blinking);
                            }
                            else if (keyValue == 83) // HOME
                            {
                                // HOME, SLOWER, FREEZE, FASTER and END each mean one thing in
                                // playback and another outside it, and the playback mode chooses.
                                // In playback, HOME and END skip alarms backward and forward.
                                if(m_keyboardState.PlaybackOn)
                                    m_matrixController.PlaybackSkipAlarm(-1);
                                else
                                    m_matrixController.NotifyPTZKeyboardEvent(PTZKeyboardEventEnum.PreviousControl);
                            } 
                            else if (keyValue == 84) // SLOWER (SKIP AUDIO))
                            {
                                // In playback, SLOWER and FASTER send the fixed speeds -100 and
                                // 100. Outside playback, they step PTZ categories.
                                if (m_keyboardState.PlaybackOn)
                                    m_matrixController.SetPlaybackSpeed(-100);
                                else
                                    m_matrixController.NotifyPTZKeyboardEvent(PTZKeyboardEventEnum.PreviousCategory);
                            }
                            else if (keyValue == 85) // FREEZE
                            {
                                if (m_keyboardState.PlaybackOn)
                                    m_matrixController.SetPlaybackSpeed(0);
                                else
                                {
                                    // Outside playback, FREEZE completes a pending salvo entry
                                    // (42) instead of freezing video. The salvo pause flag flips
                                    // only while neither the video nor the VCA pause is set, but
                                    // the entry is dropped and its LED set to On in every case.
                                    if(m_currentMessage != null && m_currentMessage.ActionId == 42)
                                    {
                                        if(m_dczKeyboardHandler != null)
                                            m_dczKeyboardHandler.SetLedState(m_currentMessage.ActionId.ToString(), DczKeyboardHandler.LedState.On);

                                        m_currentMessage = null;

                                        if(!MonitorWallCarrier.Pause.Video && !MonitorWallCarrier.Pause.Vca)
                                        {
                                            MonitorWallCarrier.Pause.Salvo = !MonitorWallCarrier.Pause.Salvo;
                                            m_matrixController.OnPauseSalvos();
                                        }
                                    }
                                    else
                                    {
                                        // Plain freeze: the device's freeze state is flipped
                                        // first, then the controller's.
                                        if (m_dczKeyboardHandler != null)
                                            m_dczKeyboardHandler.ToggleFreeze();
                                        else if (m_dczKeyboardEmulator != null)
                                            m_dczKeyboardEmulator.ToggleFreeze();

                                        m_matrixController.OnToggleFreeze();
                                    }
                                }
                            }
                            else if (keyValue == 86) // FASTER (NEXT AUDIO))
                            {
                                if (m_keyboardState.PlaybackOn)
                                    m_matrixController.SetPlaybackSpeed(100);
                                else 
                                    m_matrixController.NotifyPTZKeyboardEvent(PTZKeyboardEventEnum.NextCategory);
                            }
                            else if (keyValue == 87) // END
                            {
                                if (m_keyboardState.PlaybackOn)
                                    m_matrixController.PlaybackSkipAlarm(1);
                                else
                                    m_matrixController.NotifyPTZKeyboardEvent(PTZKeyboardEventEnum.NextControl);
                            }
                            else if (keyValue >= 0 && keyValue <= 9) // number key
                            {
                                // Digits 0 to 9 build up the number used by the next EXEC.
                                m_integerCounter.AddDigit(keyValue);
                            }
                        }
                    }
                    break;

                case 'S': // scroller
                    if (keyCode.Length == 4)
                    {
                        // A scroller code is a direction sign at index 1 followed by a two-digit
                        // magnitude. Convert.ToInt32 throws if those two characters are not
                        // numeric.
                        int speedValue = (int)Convert.ToInt32(keyCode.Substring(2, 2));
                        int direction = (keyCode[1] == '-' ? -1 : 1);

                        // playback speeds are scaled by 100 in playback internal code
                        int speed = speedValue < 30 ? speedValue * 5 : 100 * (1 << (speedValue / 10 - 2));

                        // Magnitudes below 30 scale linearly (20 gives 100, 29 gives 145), and
                        // from 30 up the speed doubles every ten (30 gives 200, 45 gives 400, 50
                        // gives 800). Outside playback, the signed speed is only reported as an
                        // event.
                        if(m_keyboardState.PlaybackOn)
                            m_matrixController.SetPlaybackSpeed(direction * speed);
                        else
                            m_matrixController.SetPlaybackSpeedEventOnly(direction * speed);
                    }
                    break;

                case 'D': // dial 
                    // Only three-character press codes ending in '1' act. The sign at index 1 sets
                    // the step direction in playback, or is passed on as the highlight direction.
                    if (keyCode.Length == 3 && keyCode[2] == '1')
                    {
                        // pressing down, keyCode[1] is '-' or '+'
                        if(m_keyboardState.PlaybackOn)
                            m_matrixController.PlaybackStep(keyCode[1] == '+' ? 1 : -1);
                        else
                            m_matrixController.OnMoveHighlight(keyCode[1]);
                    }
                    break;

                case 'J': // joystick
                    // The joystick code carries three-digit fields at indexes 1, 4 and 7, so it
                    // needs at least ten characters. Focus and iris modes reuse the third field
                    // and send zero on every other axis.
                    if (m_keyboardState.FocusOn) // focus
                    {
                        IPMatrixController.Message focusMsg = new IPMatrixController.Message(100u, 5);
                        focusMsg.AddData(0); // pan
                        focusMsg.AddData(0); // tilt
                        focusMsg.AddData(0); // zoom
                        focusMsg.AddData(0); // iris
                        focusMsg.AddData(Convert.ToInt32(keyCode.Substring(7, 3)) * c_focusFactor);  // focus

                        m_matrixController.OnPTZIF(IndexZeroBased, focusMsg);
                    }
                    else if (m_keyboardState.IrisOn) // iris
                    {
                        IPMatrixController.Message irisMsg = new IPMatrixController.Message(100u, 5);

                        irisMsg.AddData(0); // pan
                        irisMsg.AddData(0); // tilt
                        irisMsg.AddData(0); // zoom
                        irisMsg.AddData(Convert.ToInt32(keyCode.Substring(7, 3)) * c_irisFactor);  // iris
                        irisMsg.AddData(0); // focus

                        m_matrixController.OnPTZIF(IndexZeroBased, irisMsg);
                    }
                    else // PTZ
                    {
                        IPMatrixController.Message ptzMsg = new IPMatrixController.Message(100u, 5);

                        // When IsUpsideDown is true, pan and tilt are negated and zoom keeps its
                        // sign. For example, a pan of 005 gives -23405 when flipped.
                        int direction = IsUpsideDown() ? -1 : 1;
                        direction *= c_ptzFactor;

                        ptzMsg.AddData(direction * Convert.ToInt32(keyCode.Substring(1, 3)));  // pan
                        ptzMsg.AddData(direction * Convert.ToInt32(keyCode.Substring(4, 3)));  // tilt
                        ptzMsg.AddData(c_ptzFactor * Convert.ToInt32(keyCode.Substring(7, 3)));  // zoom

                        ptzMsg.AddData(0); // iris
                        ptzMsg.AddData(0); // focus

                        m_matrixController.OnPTZIF(IndexZeroBased, ptzMsg);
                    }
                    break;
            }
            // Every code, handled or not, reports true.
            return true;
        }

        // called when disconnect from archive monitor
        public void PlaybackModeOff()
        {
            // Clears only the local playback mode through TogglePlayback, which also updates the
            // LEDs. No controller call is made.
            if (m_keyboardState.PlaybackOn)
                m_keyboardState.TogglePlayback();
        }

        /// <summary>
        /// Abandons the typed number and any pending message, setting the pending key's LED from
        /// blinking back to On.
        /// </summary>
        protected void Reset()
        {
            m_integerCounter.Reset();
            if (m_currentMessage != null)
            {
                if (m_dczKeyboardHandler != null)
                    m_dczKeyboardHandler.SetLedState(m_currentMessage.ActionId.ToString(), DczKeyboardHandler.LedState.On);
            }
            m_currentMessage = null;
        }

        /// <summary>
        /// Routes a completed message by ActionId, and ids not listed are dropped. Salvo (42) and
        /// highlight (68) leave playback first.
        /// </summary>
        protected void DispatchMessage(IPMatrixController.Message msg)
        {
            switch (msg.ActionId)
            {
                case 32: // flip keyboard
                    FlipKeyboard();
                    // After the flip, the handler's LEDs are turned off and the activated
                    // functions are relit.
                    if (m_dczKeyboardHandler != null)
                    {
                        m_dczKeyboardHandler.LightOff();
                        m_dczKeyboardHandler.LightActivatedFunctions();
                    }
                    break;

                case 38: // set preset
                    m_matrixController.OnSetPreset(msg);
                    break;

                case 39: // load preset
                    m_matrixController.OnSetPreset(msg);
                    break;

                case 42: // connect salvo to monitor
                    StopPlayback();
                    m_matrixController.OnConnectSalvoToMonitor(msg);
                    break;

                case 68: // highlight
                    StopPlayback();
                    m_matrixController.OnSetHighlight(msg);
                    break;

                case 15: // last views
                case 16: // layout views
                    m_matrixController.OnFavoriteAction(msg);
                    break;

            }
        }

        /// <summary>
        /// Mode flags behind the key handling. Fullscreen and PIP exclude each other, focus and
        /// iris exclude each other, and playback changes only when replay support and the
        /// permission bit allow it. LED ids are the key values as strings.
        /// </summary>
        public class KeyboardState
        {
            private bool  m_fullscreenOn = false;
            private bool  m_pipOn = false;
            private bool m_focusOn = false;
            private bool m_irisOn = false;
            private bool m_playbackOn = false;

            private DczKeyboardHandler m_dczKeyboardHandler = null;
            private DczKeyboardEmulator m_dczKeyboardEmulator = null;


            public KeyboardState(DczKeyboardHandler dczKeyboardHandler)
            {
                m_dczKeyboardHandler = dczKeyboardHandler;
            }

            public KeyboardState(DczKeyboardEmulator dczKeyboardEmulator)
            {
                m_dczKeyboardEmulator = dczKeyboardEmulator;
            }

            public bool FullscreenOn { get { return m_fullscreenOn; } }
            public bool PipOn { get { return m_pipOn; } }
            public bool FocusOn { get { return m_focusOn; } }
            public bool IrisOn { get { return m_irisOn; } }
            public bool PlaybackOn { get { return m_playbackOn; } }

            /// <summary>
            /// Turning either fullscreen or PIP on turns the other off, and turning one off leaves
            /// both off.
            /// </summary>
            public void ToggleFullscreen()
            {
                m_fullscreenOn = !m_fullscreenOn; 
                if (m_fullscreenOn) m_pipOn = false;
            }
            public void TogglePip()
            {
                m_pipOn = !m_pipOn; 
                if (m_pipOn) m_fullscreenOn = false;
            }

            public void FullscreenOff()
            {
                m_fullscreenOn = false;
                m_pipOn = false;
            }

            /// <summary>
            /// Turning focus on blinks its LED and switches iris off through ToggleIris. That
            /// nested call turns iris off, so it never calls back into ToggleFocus.
            /// </summary>
            public void ToggleFocus()
            {
                m_focusOn = !m_focusOn;

                if (m_focusOn)
                {
                    if (m_dczKeyboardHandler != null)
                        m_dczKeyboardHandler.SetLedState("49", DczKeyboardHandler.LedState.Blinking);
                    if (m_irisOn)
                        ToggleIris();
                }
                else
                {
                    if (m_dczKeyboardHandler != null)
                        m_dczKeyboardHandler.SetLedState("49", DczKeyboardHandler.LedState.On);
                }
            }

            /// <summary>
            /// Mirror of ToggleFocus: iris on blinks LED 59 and turns focus off.
            /// </summary>
            public void ToggleIris()
            {
                m_irisOn = !m_irisOn;

                if (m_irisOn)
                {
                    if (m_dczKeyboardHandler != null)
                        m_dczKeyboardHandler.SetLedState("59", DczKeyboardHandler.LedState.Blinking);
                    if (m_focusOn)
                        ToggleFocus();
                }
                else
                {
                    if (m_dczKeyboardHandler != null)
                        m_dczKeyboardHandler.SetLedState("59", DczKeyboardHandler.LedState.On);
                }
            }

            public void TogglePlayback()
            {
                // Playback toggles only when replay is supported and bit 0 of the permissions
                // value is set. Otherwise the call does nothing, LEDs included.
                if (MonitorWallCarrier.ReplayIsSupported)
                {
                    if ((Config.GetInt32("permissions", 0) & 1) > 0)
                    {
                        m_playbackOn = !m_playbackOn;

                        // While the video or VCA pause is set, entering or leaving playback also
                        // flips the device's freeze state.
                        if (MonitorWallCarrier.Pause.Video || MonitorWallCarrier.Pause.Vca)
                        {
                            if (m_dczKeyboardHandler != null)
                                m_dczKeyboardHandler.ToggleFreeze();
                            else if (m_dczKeyboardEmulator != null)
                                m_dczKeyboardEmulator.ToggleFreeze();
                        }

                        if (m_dczKeyboardHandler != null)
                        {
                            // In playback, the HOME, SLOWER, FASTER and END LEDs go Off, and they
                            // come back On when playback ends.
                            DczKeyboardHandler.LedState lState = m_playbackOn ? DczKeyboardHandler.LedState.Off : DczKeyboardHandler.LedState.On;
                            m_dczKeyboardHandler.SetLedState("83", lState);
                            m_dczKeyboardHandler.SetLedState("84", lState);
                            m_dczKeyboardHandler.SetLedState("86", lState);
                            m_dczKeyboardHandler.SetLedState("87", lState);
                        }
                    }
                }
            }
        }
    }
}
