/*
 * Turns the text messages of a serial keyboard into viewer actions and drives the keyboard's key
 * LEDs over the same port. DczKeyboardHandler opens the port and splits each received chunk into
 * bracketed messages. It offers each message to DczKeyboardLocker first, and only messages the
 * locker doesn't swallow reach DCZInputSequence. DCZInputSequence keeps mode flags in
 * KeyboardState and a pending IPMatrixController.Message plus a DigitCounter, so multi-key
 * commands are built across several messages and sent to the IPMatrixController once key 66
 * completes them. LED updates flow back through SetLedState, which writes one command per key
 * under m_spMutex, the same lock that guards port creation and removal.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Threading;

using Britetec.Util;
namespace Britetec.VidosLite.Viewer
{
    /// <summary>
    /// Both helpers built in the constructor keep a reference back to this handler and call
    /// SetLedState on it. LED output from the lock, the mode toggles and the multi-key commands
    /// therefore all goes through one port and one mutex.
    /// </summary>
    class DczKeyboardHandler : KeyboardHandler
    {
        /// <summary>
        /// Only On and Blinking get their own command character in SetLedState; Off and any other
        /// value fall to the default branch and send '-'.
        /// </summary>
        public enum LedState
        {
            On = 0,
            Off = 1,
            Blinking = 2
        }
        /// <summary>
        /// Both brackets act as split points in DataReceivedHandler, so the text between them is
        /// kept and the brackets themselves are dropped.
        /// </summary>
        protected static char[] m_keyCodeSeparators = new char[] { '[', ']' };

        /// <summary>
        /// One template reused for every LED command: SetLedState overwrites position 4 with the
        /// state character and positions 5 and 6 with the key index, leaving the brackets and the
        /// three letters after '[' as they are.
        /// </summary>
        protected StringBuilder m_ledControlMessage;
        protected DczKeyboardLocker m_kbdLock;
        protected DCZInputSequence m_inputSequence;
        protected volatile bool m_continue = true;
        protected string m_dczKbdPortName = "";

        
        /// <summary>
        /// The helpers are created once and are never recreated with the port, so their state
        /// (pending message, mode flags, PIN buffer) carries across calls to
        /// CreateSerialPortForKbd.
        /// </summary>
        public DczKeyboardHandler(IPMatrixController ipMatrixController) : base(ipMatrixController)
        {
            m_ledControlMessage = new StringBuilder("[Ledbxy]");
            m_kbdLock = new DczKeyboardLocker(this);
            m_inputSequence = new DCZInputSequence(this, m_ipMatrixController);
        }
        
        public override void CreateSerialPortForKbd(string portName)
        {
            // Any previous port is torn down first, which also switches all LEDs off and
            // deactivates the locker, so repeated calls leave a single port with a single event
            // subscription.
            RemoveSerialPortForKbd();

            lock (m_spMutex)
            {
                try
                {
                    m_serialPort = new SerialPort(portName);

                    m_serialPort.BaudRate = 19200;
                    m_serialPort.Parity = Parity.None;
                    m_serialPort.StopBits = StopBits.One;
                    m_serialPort.DataBits = 8;
                    m_serialPort.Handshake = Handshake.None;
                    m_serialPort.RtsEnable = true;

                    // Subscribed before Open; SerialPort raises DataReceived on a secondary
                    // thread, so key handling runs alongside callers of SetLedState.
                    m_serialPort.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);

                    m_serialPort.Open();
                }
                catch
                {
                    // A failure in creating, configuring or opening sets m_spError and returns
                    // before the locker is activated; m_serialPort may still hold the unopened
                    // port, which the next RemoveSerialPortForKbd disposes.
                    m_spError = true;
                    return;
                }
            }
            
            // Reached only after a successful open, and outside the mutex.
            m_kbdLock.Activate();
        }

        /// <summary>
        /// Lights every key that has an action, with key 41 lit only when bit 0 of the
        /// "permissions" setting is set, the same test TogglePlayback uses. The indices are
        /// logical, and SetLedState maps them to hardware keys. The closing PlaybackModeOff ends
        /// playback mode and switches its four LEDs off if it was on.
        /// </summary>
        public void LightActivatedFunctions()
        {
            this.SetLedState("13", LedState.On);
            this.SetLedState("14", LedState.On);
            this.SetLedState("15", LedState.On);
            this.SetLedState("16", LedState.On);
            this.SetLedState("17", LedState.On);
            this.SetLedState("32", LedState.On);
            // Playback only if permission
            if ((Config.GetInt32("permissions", 0) & 1) > 0)
                this.SetLedState("41", LedState.On);
            this.SetLedState("42", LedState.On);
            this.SetLedState("68", LedState.On);
            this.SetLedState("48", LedState.On);
            this.SetLedState("58", LedState.On);
            this.SetLedState("51", LedState.On);
            this.SetLedState("52", LedState.On);
            this.SetLedState("49", LedState.On);
            this.SetLedState("59", LedState.On);
            this.SetLedState("61", LedState.On);
            this.SetLedState("62", LedState.On);
            this.SetLedState("69", LedState.On);
            this.SetLedState("85", LedState.On);

            m_inputSequence.PlaybackModeOff();
        }
        
        /// <summary>
        /// Runs as the locker's unlock callback, restoring the normal LED set; through
        /// LightActivatedFunctions it also ends playback mode.
        /// </summary>
        public void LightKeyboardUnlock()
        {
            LightActivatedFunctions();
        }

        public void LightKeyboardLock()
        {
            // With this method, all the LEDs are off except for the lock key
            // in order to signalize that the keyboard is locked.
            SetLedState("Al", LedState.Off);
            // Sent after the all-off command so the lock key's LED ends up lit; 69 is the key
            // DczKeyboardLocker.SendEvent treats as the lock key.
            SetLedState("69", LedState.On);
        }

        public void LightOff()
        {
            // "Al" is not numeric, so LogicalKeyIndex passes it through unchanged in either
            // orientation.
            SetLedState("Al", LedState.Off);
        }

        /// <summary>
        /// Builds and writes one command per call: the state character goes to position 4, then the
        /// logical index is mapped to the hardware key and its first two characters go to positions
        /// 5 and 6, so keyIndices needs at least two characters. For example ("49", Blinking) sends
        /// "[Led/49]" on a normal keyboard and "[Led/51]" on a flipped one, since 100 - 49 = 51.
        /// </summary>
        public void SetLedState(string keyIndices, LedState ledState)
        {
            // set led state...
            switch (ledState)
            {
                case LedState.On:
                    m_ledControlMessage[4] = '+';
                    break;

                case LedState.Blinking:
                    m_ledControlMessage[4] = '/';
                    break;

                default:
                    m_ledControlMessage[4] = '-';
                    break;
            }
            keyIndices = m_inputSequence.LogicalKeyIndex(keyIndices);
            // set key...
            m_ledControlMessage[5] = keyIndices[0];
            m_ledControlMessage[6] = keyIndices[1];

            lock (m_spMutex)
            {
                // With no port the command is silently dropped.
                if (m_serialPort != null)
                {
                    try
                    {
                        m_serialPort.Write(m_ledControlMessage.ToString());
                    }
                    catch 
                    {
                        // ignore Access violation that occurs when accessing closed port
                        m_spError = true;
                    }
                }
            }
        }

        /// <summary>
        /// Switches LEDs off while the port can still be written, then unsubscribes, closes and
        /// disposes it and clears m_spError, so a later CreateSerialPortForKbd starts clean; the
        /// locker is deactivated last, outside the mutex.
        /// </summary>
        public override void RemoveSerialPortForKbd()
        {
            lock (m_spMutex)
            {
                // m_spMutex is already held here and SetLedState locks it again; a C# lock can be
                // re-entered by the same thread.
                LightOff();
                
                if (m_serialPort != null)
                {
                    // Removing a new delegate instance works because delegates for the same method
                    // and target compare equal.
                    m_serialPort.DataReceived -= new SerialDataReceivedEventHandler(DataReceivedHandler);
                    if (m_serialPort.IsOpen )
                    {
                        m_serialPort.Close();
                    }
                    m_serialPort.Dispose();
                    m_serialPort = null;
                }
                // Cleared in every case, so an error from a failed open or write lasts only until
                // the next removal.
                m_spError = false;
            }

            m_kbdLock.Deactivate();
        }

        /// <summary>
        /// Splits the buffered text into messages, for example "[K+15][D+1]" into "K+15" and "D+1".
        /// Fragments of two characters or fewer are dropped. Each remaining message goes to the
        /// locker first and reaches the input sequence only when the locker returns false.
        /// </summary>
        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort sp = (SerialPort)sender;
            string vidosMessage = sp.ReadExisting();
            string[] cmdMessages = vidosMessage.Split(m_keyCodeSeparators, StringSplitOptions.RemoveEmptyEntries);
            foreach (string cmdMessage in cmdMessages)
            {
                if (cmdMessage.Length > 2 )
                {
                    if (!m_kbdLock.SendEvent(cmdMessage)) m_inputSequence.SendEvent(cmdMessage);
                }
            }
        }

        /// <summary>
        /// Both update methods forward to the locker, whose KeyboardLocker holds the PIN and the
        /// inactivity timeout.
        /// </summary>
        public override void UpdateKeyboardPassword()
        {
            m_kbdLock.UpdatePassword();
        }

        public override void UpdateKeyboardTimeout()
        {
            m_kbdLock.UpdateTimeout();
        }
    }

    /// <summary>
    /// Interprets every message the locker lets through. Single keys act at once. Keys 15, 16, 32,
    /// 42 and 68 instead start a pending message whose key LED blinks; digit keys collect a number
    /// in m_integerCounter; key 66 adds that number and dispatches the message once it is complete;
    /// key 64 abandons it.
    /// </summary>
    class DCZInputSequence : KeyCodeReceiver
    {
        /// <summary>
        /// Mode flags that change only through the toggle methods. Fullscreen and Pip exclude each
        /// other, as do focus and iris. The focus, iris and playback toggles also update their key
        /// LEDs through the handler.
        /// </summary>
        public class KeyboardState
        {
            protected DczKeyboardHandler m_dczKeyboardHandler;
        
            public KeyboardState( DczKeyboardHandler dczKbdHandler )
            {
                m_dczKeyboardHandler = dczKbdHandler;
                m_FullscreenOn = false;
                m_PipOn = false;
                m_FocusOn = false;
                m_IrisOn = false;
                m_PlaybackOn = false;
            }
            private bool m_FullscreenOn;
            public bool FullscreenOn 
            {
                get { return m_FullscreenOn; }
            }
            private bool m_PipOn;
            public bool PipOn 
            {
                get { return m_PipOn; }
            }
            private bool  m_FocusOn;
            public bool FocusOn
            {
                get { return m_FocusOn; }
            }
            private bool m_IrisOn;
            public bool IrisOn
            {
                get { return m_IrisOn; }
            }
            private bool m_PlaybackOn;
            public bool PlaybackOn
            {
                get { return m_PlaybackOn; }
            }

            /// <summary>
            /// Turning fullscreen on clears PipOn so the two flags stay exclusive; TogglePip
            /// mirrors this, and FullscreenOff clears both.
            /// </summary>
            public void ToggleFullscreen()
            {
                m_FullscreenOn = !m_FullscreenOn;
                if (m_FullscreenOn)
                    m_PipOn = false;
            }
            public void TogglePip()
            {
                m_PipOn = !m_PipOn;
                if (m_PipOn)
                    m_FullscreenOn = false;
            }
            public void FullscreenOff()
            {
                m_FullscreenOn = false;
                m_PipOn = false;
            }

            /// <summary>
            /// Switching focus on blinks LED 49 and, if iris was on, turns iris off through
            /// ToggleIris. That off branch only sets LED 59 steady and doesn't call back, so the
            /// recursion stops after one step. Switching focus off sets LED 49 steady.
            /// </summary>
            public void ToggleFocus()
            {
                m_FocusOn = !m_FocusOn;
                if (m_FocusOn)
                {
                    m_dczKeyboardHandler.SetLedState("49", DczKeyboardHandler.LedState.Blinking);
                    if (m_IrisOn)
                        ToggleIris();
                }
                else
                    m_dczKeyboardHandler.SetLedState("49", DczKeyboardHandler.LedState.On);
            }
            /// <summary>
            /// Mirror of ToggleFocus for LED 59: turning iris on ends focus mode the same way.
            /// </summary>
            public void ToggleIris()
            {
                m_IrisOn = !m_IrisOn;
                if (m_IrisOn)
                {
                    m_dczKeyboardHandler.SetLedState("59", DczKeyboardHandler.LedState.Blinking);
                    if (m_FocusOn)
                        ToggleFocus();
                }
                else
                    m_dczKeyboardHandler.SetLedState("59", DczKeyboardHandler.LedState.On);
            }
            /// <summary>
            /// Uses the same permission bit that LightActivatedFunctions checks for LED 41. Each
            /// toggle calls the handler's ToggleFreeze when a video or Vca freeze is active, then
            /// lights LEDs 83, 84, 86 and 87 when playback starts or switches them off when it
            /// ends; LED 85 is not touched.
            /// </summary>
            public void TogglePlayback()
            {
                // only toggle if playback is allowed
                if ((Config.GetInt32("permissions", 0) & 1) > 0)
                {
                    m_PlaybackOn = !m_PlaybackOn;
                    if (MainStartup.FreezeToggle.Video || MainStartup.FreezeToggle.Vca)
                    {
                        m_dczKeyboardHandler.ToggleFreeze();
                    }
                    DczKeyboardHandler.LedState ledState = (m_PlaybackOn) ? DczKeyboardHandler.LedState.On : DczKeyboardHandler.LedState.Off;
                    m_dczKeyboardHandler.SetLedState("83", ledState);
                    m_dczKeyboardHandler.SetLedState("84", ledState);
                    m_dczKeyboardHandler.SetLedState("86", ledState);
                    m_dczKeyboardHandler.SetLedState("87", ledState);
                }
            }
        }

        /// <summary>
        /// Multipliers for the 'J' message fields: c_ptzFactor scales all three fields in the
        /// default case, and the other two scale the single field sent in focus or iris mode.
        /// </summary>
        private const int c_ptzFactor = 4681;
        private const int c_irisFactor = 109;
        private const int c_focusFactor = 109;
        
        protected DczKeyboardHandler m_dczKeyboardHandler;
        protected IPMatrixController m_matrixController;
        protected KeyboardState m_keyboardState;
        /// <summary>
        /// Collects digit keys between commands; it is cleared after every key 66 and by Reset.
        /// </summary>
        protected DigitCounter m_integerCounter;
        /// <summary>
        /// Pending multi-key command, or null. Its ActionId is the logical key that started it, and
        /// that key's LED blinks until the message is dispatched or Reset sets it steady again.
        /// </summary>
        protected IPMatrixController.Message m_currentMessage;

        public DCZInputSequence(DczKeyboardHandler keyboardHandler, IPMatrixController ipMatrixController)
        {
            m_dczKeyboardHandler = keyboardHandler;
            m_keyboardState = new KeyboardState(keyboardHandler);
            m_matrixController = ipMatrixController;
            m_integerCounter = new DigitCounter();
            m_currentMessage = null;
        }

        //----------------------------------------------------------------
        // M E T H O D S
        //================================================================
        protected void StopPlayback()
        {
            // switch off playback mode if necessary
            if (m_keyboardState.PlaybackOn)
            {
                // TogglePlayback clears the flag and switches the playback LEDs off before the
                // controller is told to stop.
                m_keyboardState.TogglePlayback();
                m_matrixController.StopPlayback();
            }
        }

        protected void OnToggleFullscreen()
        {
            // Encodes the view mode as 2 for Pip, 1 for fullscreen and 0 for neither; Pip is
            // tested first, although the toggles never leave both set.
            m_matrixController.OnToggleFullscreen( (byte)(m_keyboardState.PipOn ? 2 : m_keyboardState.FullscreenOn ? 1 : 0) );
        }

        //----------------------------------------------------------------
        // M E T H O D S   O F   I N T E R F A C E   K E Y C O D E   R E C E I V E R
        //================================================================
        public override bool SendEvent(string keyCode)
        {
            // The first character picks the message kind: 'K' keys, 'S' playback speed, 'D'
            // single-step direction and 'J' three numeric fields. Other kinds, and messages of the
            // wrong length, are ignored.
            switch (keyCode[0])
            {
                case 'K':
                    // Only four-character messages whose second character is '+' act. For example
                    // "K+49" maps hardware key 49 to logical 49 on a normal keyboard and to 51 on
                    // a flipped one.
                    if (keyCode.Length == 4)
                    {
                        int keyIndex = KeycodeToValue(keyCode);
                        if (keyCode[1] == '+')
                        {
                            if (keyIndex == 13)
                            {
                                m_matrixController.OnShowInfoOverlay(1);
                            }
                            else if (keyIndex == 14)
                            {
                                m_matrixController.OnShowInfoOverlay(2);
                            }
                            else if (keyIndex == 15 || keyIndex == 16 )
                            {
                                // Reset sets the LED of any earlier pending command steady before
                                // this one replaces it.
                                Reset();
                                // The key's own number becomes the ActionId, which DispatchMessage
                                // routes to OnFavoriteAction once key 66 supplies the number.
                                m_currentMessage = new IPMatrixController.Message((uint)keyIndex, 1);
                                m_dczKeyboardHandler.SetLedState(m_currentMessage.ActionId.ToString(), DczKeyboardHandler.LedState.Blinking);
                            }
                            else if (keyIndex == 17)
                            {
                                m_dczKeyboardHandler.ToggleMute();
                                m_matrixController.OnMuteAudio();
                            }
                            else if (keyIndex == 31)
                                m_matrixController.OnSetRecording();
                            else if (keyIndex == 32)
                            {
                                // mode key was pressed first simple exit
                                m_currentMessage = new IPMatrixController.Message((uint)keyIndex, 1);
                                // When completed, this message flips the keyboard layout in
                                // DispatchMessage, whatever number was entered.
                                m_dczKeyboardHandler.SetLedState(m_currentMessage.ActionId.ToString(), DczKeyboardHandler.LedState.Blinking);
                            }
                            else if (keyIndex == 41)
                            {
                                m_keyboardState.TogglePlayback();
                            }
                            else if (keyIndex == 42)
                            {
                                // save key for freeze in salvo or alarm reset was pressed first; exit or freeze in alarm depending on key pressed next
                                m_currentMessage = new IPMatrixController.Message((uint)keyIndex, 1);
                                m_dczKeyboardHandler.SetLedState(m_currentMessage.ActionId.ToString(), DczKeyboardHandler.LedState.Blinking);
                            }
                            else if (keyIndex == 48)
                                m_matrixController.OnStepToNextCamera(2);
                            else if (keyIndex == 49)
                            {
                                // Focus or Iris
                                m_keyboardState.ToggleFocus();
                            }
                            else if (keyIndex == 51)
                            {
                                // leave fullscreen, if necessary
                                if (m_keyboardState.FullscreenOn || m_keyboardState.PipOn)
                                {
                                    // Keys 51 and 52 first leave fullscreen or Pip if either is
                                    // active, and step the layout only when neither is; the change
                                    // is reported through OnToggleFullscreen, which then sends 0.
                                    m_keyboardState.FullscreenOff();
                                    OnToggleFullscreen();
                                }
                                else
                                    m_matrixController.OnStepToNextLayout(1);
                            }
                            else if (keyIndex == 52)
                            {
                                // leave fullscreen, if necessary
                                if (m_keyboardState.FullscreenOn || m_keyboardState.PipOn)
                                {
                                    m_keyboardState.FullscreenOff();
                                    OnToggleFullscreen();
                                }
                                else
                                    m_matrixController.OnStepToNextLayout(2);
                            }
                            else if (keyIndex == 58)
                                m_matrixController.OnStepToNextCamera(1);
                            else if (keyIndex == 59)
                            {
                                // Focus or Iris
                                m_keyboardState.ToggleIris();
                            }
                            else if (keyIndex == 61)
                            {
                                // The state is toggled before the report, so OnToggleFullscreen
                                // sends the new mode.
                                m_keyboardState.ToggleFullscreen();
                                OnToggleFullscreen();
                            }
                            else if (keyIndex == 62)
                            {
                                m_keyboardState.TogglePip();
                                OnToggleFullscreen();
                            }
                            else if (keyIndex == 64)
                            {
                                Reset();
                            }
                            else if (keyIndex == 66)
                            {
                                // check for current valid message
                                // still collecting data
                                if (m_currentMessage != null)
                                {
                                    // The collected number is added only while the message still
                                    // needs data. Once IsComplete holds, the message is lit
                                    // steady, dispatched and cleared; an incomplete message stays
                                    // pending with its LED blinking.
                                    if (!m_currentMessage.IsComplete())
                                        m_currentMessage.AddData(m_integerCounter.Int);
                                    // have we collected all?
                                    if (m_currentMessage.IsComplete())
                                    {
                                        m_dczKeyboardHandler.SetLedState(m_currentMessage.ActionId.ToString(), DczKeyboardHandler.LedState.On);
                                        DispatchMessage(m_currentMessage);
                                        m_currentMessage = null;
                                    }
                                }
                                // check whether we got a valid integer
                                else if (m_integerCounter.Int > -1)
                                {
                                    // special case: clear all
                                    if (m_integerCounter.Int == 0 && m_integerCounter.Count == 3)
                                    {
                                        // Only a zero with a Count of 3 clears everything; a zero
                                        // with any other Count goes to the default branch and is
                                        // connected like any other value, such as 12.
                                        m_matrixController.ClearAllIpMatrixMonitors();
                                    }
                                    // default case: camera to monitor
                                    else
                                    {
                                        // create message with monitor id
                                        m_currentMessage = new IPMatrixController.Message(68, 1);
                                        // and add camera id directly
                                        m_currentMessage.AddData(m_integerCounter.Int);
                                        // send command
                                        m_matrixController.OnConnectCameraToMonitor(m_currentMessage);
                                        // This message is sent at once and never becomes pending,
                                        // so no LED blinks for it.
                                        m_currentMessage = null;
                                    }
                                }
                                // The counter is cleared after every key 66, whether or not
                                // anything was sent.
                                m_integerCounter.Reset();
                            }
                            else if (keyIndex == 68)
                            {
                                // When completed, this message goes to OnSetHighlight after
                                // playback is stopped.
                                m_currentMessage = new IPMatrixController.Message((uint)keyIndex, 1);
                                m_dczKeyboardHandler.SetLedState(m_currentMessage.ActionId.ToString(), DczKeyboardHandler.LedState.Blinking);
                            }
                            else if (keyIndex == 83)
                            {
                                // Keys 83, 84, 86 and 87 act only in playback mode, where their
                                // LEDs are lit; otherwise the press is ignored.
                                if (m_keyboardState.PlaybackOn)
                                {
                                    // to alarm reverse
                                    m_matrixController.PlaybackSkipAlarm(-1);
                                }
                            }
                            else if (keyIndex == 84)
                            {
                                if (m_keyboardState.PlaybackOn)
                                {
                                    // to Stop
                                    m_matrixController.SetPlaybackSpeed(-100);
                                }
                            }
                            else if (keyIndex == 85)
                            {
                                // In playback mode key 85 pauses. Otherwise a pending key-42
                                // message turns it into a salvo-freeze toggle, and without one it
                                // toggles freeze.
                                if (m_keyboardState.PlaybackOn)
                                {
                                    // to Pause
                                    m_matrixController.SetPlaybackSpeed(0);
                                }
                                else
                                {
                                    // check for saved key for freeze in alarm or freeze in salvo
                                    if (m_currentMessage != null && m_currentMessage.ActionId == 42)
                                    {
                                        m_dczKeyboardHandler.SetLedState(m_currentMessage.ActionId.ToString(), DczKeyboardHandler.LedState.On);
                                        m_currentMessage = null;
                                        // The pending message is consumed and its LED set steady
                                        // in either case, but salvo freeze is toggled only when
                                        // neither video nor Vca freeze is active.
                                        if (!MainStartup.FreezeToggle.Video && !MainStartup.FreezeToggle.Vca)
                                        {
                                            MainStartup.FreezeToggle.Salvo = !MainStartup.FreezeToggle.Salvo;
                                            m_matrixController.OnPauseSalvos();
                                        }
                                    }
                                    else
                                    {
                                        m_dczKeyboardHandler.ToggleFreeze();
                                        m_matrixController.OnToggleFreeze();
                                    }
                                }
                            }
                            else if (keyIndex == 86)
                            {
                                if (m_keyboardState.PlaybackOn)
                                {
                                    // to Play
                                    m_matrixController.SetPlaybackSpeed(100);
                                }
                            }
                            else if (keyIndex == 87)
                            {
                                if (m_keyboardState.PlaybackOn)
                                {
                                    // to alarm forward
                                    m_matrixController.PlaybackSkipAlarm(1);
                                }
                            }
                            // check for numeric key
                            else if (keyIndex >= 0 && keyIndex <= 9)
                                m_integerCounter.AddDigit(keyIndex);
                        }
                    }
                    break;

                case 'S':
                    if (keyCode.Length == 4)
                    {
                        // read playback speed
                        int index = System.Convert.ToInt32(keyCode.Substring(2, 2));
                        int sgn = (keyCode[1] == '-') ? -1 : 1;
                        // Indices below 30 scale linearly by 5 (10 gives 50, 20 gives 100). From
                        // 30 upward the speed doubles every ten, with integer division: 30 and 35
                        // give 200, and 40 gives 400. The sign comes from the second character, so
                        // "S-30" yields -200.
                        int speed = (index < 30) ? (index * 5) : (100 * (1 << (index / 10 - 2)));

                        // adjust speed accordingly
                        // adjust directly when playback mode is on, just sent recording event when being recorded
                        if (m_keyboardState.PlaybackOn)
                            m_matrixController.SetPlaybackSpeed(sgn * speed);
                        else
                            m_matrixController.SetPlaybackSpeedEventOnly(sgn * speed);
                    }
                    break;

                case 'D':
                    // Only three-character messages ending in '1' act. In playback mode '+' steps
                    // forward and any other character steps back; otherwise the second character
                    // is passed as the direction to OnMoveHighlight.
                    if (keyCode.Length == 3 && keyCode[2] == '1')
                    {
                        if (m_keyboardState.PlaybackOn)
                        {
                            // playback image forward or backward
                            m_matrixController.PlaybackStep(keyCode[1] == '+' ? 1 : -1);
                        }
                        else
                            // a single direction key was pressed
                            m_matrixController.OnMoveHighlight(keyCode[1]);
                    }
                    break;

                case 'J':
                    // Three three-character fields are read from offsets 1, 4 and 7, so shorter
                    // messages are skipped.
                    if (keyCode.Length < 10)
                        break;
                    if (m_keyboardState.FocusOn)
                    {
                        // Focus mode sends only the field at offset 7, times c_focusFactor, in the
                        // fifth slot; iris mode puts it, times c_irisFactor, in the fourth slot.
                        // All other slots are 0.
                        IPMatrixController.Message msg = new IPMatrixController.Message(100, 5);
                        msg.AddData(0);
                        msg.AddData(0);
                        msg.AddData(0);
                        msg.AddData(0);
                        msg.AddData(System.Convert.ToInt32(keyCode.Substring(7, 3)) * c_focusFactor);
                        m_matrixController.OnPTZIF(msg);
                    }
                    else if (m_keyboardState.IrisOn)
                    {
                        IPMatrixController.Message msg = new IPMatrixController.Message(100, 5);
                        msg.AddData(0);
                        msg.AddData(0);
                        msg.AddData(0);
                        msg.AddData(System.Convert.ToInt32(keyCode.Substring(7, 3)) * c_irisFactor);
                        msg.AddData(0);
                        m_matrixController.OnPTZIF(msg);
                    }
                    else
                    {
                        IPMatrixController.Message msg = new IPMatrixController.Message(100, 5);
                        // Otherwise the first two fields are scaled by c_ptzFactor and negated on
                        // a flipped keyboard, while the third is scaled but never negated. For
                        // "J-05+10+03" on a normal keyboard this sends -23405, 46810, 14043, 0, 0.
                        int sgn = IsUpsideDown() ? -1 : 1;
                        sgn *= c_ptzFactor;
                        msg.AddData(sgn*System.Convert.ToInt32(keyCode.Substring(1, 3)));
                        msg.AddData(sgn*System.Convert.ToInt32(keyCode.Substring(4, 3)));
                        msg.AddData(c_ptzFactor * System.Convert.ToInt32(keyCode.Substring(7, 3)));
                        msg.AddData(0);
                        msg.AddData(0);
                        m_matrixController.OnPTZIF(msg);
                    }
                    break;
            }
            // Returns true for every message, handled or not.
            return true;
        }

        /// <summary>
        /// Clears playback mode and its LEDs without calling the controller's StopPlayback, unlike
        /// StopPlayback above.
        /// </summary>
        public void PlaybackModeOff()
        {
            if (m_keyboardState.PlaybackOn)
                m_keyboardState.TogglePlayback();
        }
        
        //----------------------------------------------------------------
        // P R O C E D U R E S
        //================================================================
        protected void Reset()
        {
            // Clears the digit counter and abandons any pending message, setting its key LED back
            // to steady On.
            m_integerCounter.Reset();
            if (m_currentMessage != null)
            {
                m_dczKeyboardHandler.SetLedState(m_currentMessage.ActionId.ToString(), DczKeyboardHandler.LedState.On);
            }
            m_currentMessage = null;
        }

        protected void DispatchMessage(IPMatrixController.Message msg)
        {
            // Routes a completed message by the key that started it; any other ActionId is
            // dropped.
            switch (msg.ActionId)
            {
                case 32:
                    // After the flip the same logical keys sit on mirrored hardware keys, so all
                    // LEDs are cleared and relit through the new mapping.
                    FlipKeyboard();
                    m_dczKeyboardHandler.LightOff();
                    m_dczKeyboardHandler.LightActivatedFunctions();
                    break;
                case 42:
                    // Salvo and highlight commands leave playback mode first.
                    StopPlayback();
                    m_matrixController.OnConnectSalvoToMonitor(msg);
                    break;
                case 68:
                    StopPlayback();
                    m_matrixController.OnSetHighlight(msg);
                    break;
                case 15:
                case 16:
                    m_matrixController.OnFavoriteAction(msg);
                    break;
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// Stands in front of DCZInputSequence. While locked it swallows every message except those
    /// starting with 'L' and collects digit keys as a PIN. While unlocked, key 69 locks, and any
    /// other message restarts the inactivity count when a timeout is set.
    /// </summary>
    class DczKeyboardLocker : KeyCodeReceiver
    {
        protected KeyboardLocker m_locker;
        protected DczKeyboardHandler m_dczKeyboardHandler;

        public DczKeyboardLocker( DczKeyboardHandler dczKbdHandler )
        {
            m_locker = new KeyboardLocker("", 600000d);
            m_dczKeyboardHandler = dczKbdHandler;
            
            // The handler's LED methods are bound to the lock and unlock events, so each state
            // change relights the keys.
            m_locker.m_onLock += m_dczKeyboardHandler.LightKeyboardLock;
            m_locker.m_onUnlock += m_dczKeyboardHandler.LightKeyboardUnlock;
        }

        public void Activate()
        {
            m_locker.Activate();
        }

        public void Deactivate()
        {
            m_locker.Deactivate();
        }

        public void UpdatePassword()
        {
            m_locker.UpdatePassword();
        }
        public void UpdateTimeout()
        {
            m_locker.UpdateTimeout();
        }
        /// <summary>
        /// Returns true when the message must not reach the input sequence.
        /// </summary>
        public override bool SendEvent(string keyCode)
        {
            bool handled = false;
            // Only four-character presses take this branch. Other 'K' messages, such as those
            // whose second character isn't '+', fall to the next branch and are swallowed while
            // locked.
            if (keyCode[0] == 'K' && keyCode.Length == 4 && keyCode[1] == '+')
            {
                int keyIndex = KeycodeToValue(keyCode);
                if (m_locker.IsLocked())
                {
                    if (keyIndex > -1 && keyIndex < 10)
                    {
                        // Digits are appended as text, so pressing 1, 2, 3, 4 builds "1234"; a
                        // 21st digit clears the buffer, so the entry has to be started again.
                        m_locker.m_inputPin.Append(keyIndex);
                        if (m_locker.m_inputPin.Length > 20)
                            m_locker.m_inputPin.Clear();
                    }
                    else if (keyIndex == 64)
                    {
                        m_locker.m_inputPin.Clear();
                    }
                    else if (keyIndex == 66)
                    {
                        // The buffer is cleared whether or not the PIN matched, so a wrong attempt
                        // starts over.
                        bool result = m_locker.m_inputPin.ToString() == m_locker.Pin;
                        m_locker.m_inputPin.Clear();
                        if (result)
                            m_locker.Unlock();
                    }
                    // Every press while locked is consumed, including keys that have no meaning
                    // for the lock.
                    handled = true;
                }
                else if (keyIndex == 69)
                {
                    // Handled here, so the input sequence never sees key 69; the onLock event then
                    // lights only the lock key.
                    m_locker.Lock();
                    handled = true;
                }
                else if (m_locker.TimeoutInMinutes > 0)
                    m_locker.ResetCounter();
            }
            else if (keyCode[0] != 'L')
            {
                // Messages starting with 'L' never take this branch and always pass through;
                // others are held back while locked.
                if (m_locker.IsLocked())
                    handled = true;
                else if (m_locker.TimeoutInMinutes > 0)
                    m_locker.ResetCounter();
            }
            return handled;
        }
    }
}
