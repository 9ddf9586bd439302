/*
 * Turns keyboard messages into matrix-controller commands, one message at a time. OnKeyboardEvent
 * starts Process through an asynchronous delegate call when idle and otherwise appends to a queue;
 * CmdCompleted then starts the next queued message, so messages run in arrival order and never in
 * parallel. Process first offers each message to the locker and acts only if the locker returns
 * false; key presses and joystick moves count only while the sender is in terminal mode. Codes
 * below 15 act according to the menu state in m_kbdState, digits build a number of up to four
 * digits in m_integerCounter, and Tab sends that number as data of a pending message or as a
 * camera-to-monitor connect.
 */
using System;
using System.Collections.Generic;

namespace Britetec.VidosLite.Viewer
{
    class IntuiKeyboardDriver : IIntuiKeyboardDriver
    {
        protected IPMatrixController m_ipMatrixController = null;

        /// <summary>
        /// Non-null while a message is being processed; OnKeyboardEvent and CmdCompleted read and
        /// change it only under m_synchObject, so it works as the busy flag.
        /// </summary>
        private IAsyncResult m_asyncResult;
        /// <summary>
        /// Bound to Process in the constructor and started with BeginInvoke for each message.
        /// </summary>
        private readonly Action<IntuiKeyboardMsg> m_kbMsgActionDelegate;
        private readonly object m_synchObject = new object();
        /// <summary>
        /// First-in, first-out list of messages that arrived while another one was being processed.
        /// </summary>
        private readonly LinkedList<IntuiKeyboardMsg> m_kbMessages = new LinkedList<IntuiKeyboardMsg>();

        private readonly WorkstationMsgSender m_msgSender;

        protected IntuiKeyboardLocker m_kbdLock = null;
        private IntuiKeyboardState m_kbdState;

        protected MatrixState m_matrixState;
        /// <summary>
        /// Collects typed digits; Tab reads its Count and Int and then resets it.
        /// </summary>
        protected DigitCounter m_integerCounter;

        /// <summary>
        /// Code of the last key press in terminal mode; code 0x00 uses it to choose its action.
        /// </summary>
        protected byte m_prevKeyCode = 0;
        /// <summary>
        /// Pending multi-step command: created by a menu key or Space, filled on Tab with the typed
        /// number and dispatched once IsComplete returns true.
        /// </summary>
        protected IPMatrixController.Message m_currentMessage;

        /// <summary>
        /// Multipliers for joystick values, which run from -127 to 127: pan or tilt reach ±127 ×
        /// 2184 = ±277368 and zoom ±127 × 4681 = ±594487.
        /// </summary>
        private const int c_panTiltFactor = 2184;
        private const int c_zoomFactor = 4681;
        /// <summary>
        /// Fixed magnitudes sent as the fourth (iris) or fifth (focus) PTZ data value, positive or
        /// negated according to the key.
        /// </summary>
        private const int c_irisSpeed = 8000;
        private const int c_focusSpeed = 8000;

        /// <summary>
        /// Tracks fullscreen and picture-in-picture as mutually exclusive flags: turning one on
        /// clears the other, so at most one is true at a time.
        /// </summary>
        public class MatrixState
        {
            private bool m_FullscreenOn;
            private bool m_PipOn;
            private bool m_PlaybackOn;

            public bool FullscreenOn { get { return m_FullscreenOn; } }
            public bool PipOn { get { return m_PipOn; } }
            public bool PlaybackOn { get { return m_PlaybackOn; } }

            public MatrixState()
            {
                m_FullscreenOn = false;
                m_PipOn = false;
                m_PlaybackOn = false;
            }

            public void ToggleFullscreen()
            {
                // Turning fullscreen off leaves PIP unchanged.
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
        }       

        /// <summary>
        /// Builds the keyboard state, the locker over it and the counters, and activates the locker
        /// last.
        /// </summary>
        public IntuiKeyboardDriver(WorkstationMsgSender msgSender, IPMatrixController ipMatrixController)
        {
            m_msgSender = msgSender;
            m_ipMatrixController = ipMatrixController;
            
            m_kbMsgActionDelegate = Process;
            m_asyncResult = null;

            // Passes the controller's method rather than its current result, so the state can ask
            // for the monitor index whenever it needs it.
            m_kbdState = new IntuiKeyboardState(this, m_ipMatrixController.GetCurrentMonitorIndex);
            m_kbdLock = new IntuiKeyboardLocker(m_kbdState, m_msgSender);
            m_matrixState = new MatrixState();

            m_integerCounter = new DigitCounter();
            m_currentMessage = null;

            m_kbdLock.Activate();
        }     

        public void OnKeyboardEvent(IntuiKeyboardMsg msg)
        {
            // Null messages are ignored and never queued.
            if (msg == null) return;

            lock (m_synchObject)
            {
                // When idle, processing of this message starts right away; when busy, the message
                // waits for CmdCompleted to pick it up.
                if (m_asyncResult == null)
                {
                    m_asyncResult = m_kbMsgActionDelegate.BeginInvoke(msg, CmdCompleted, null);
                }
                else
                {
                    m_kbMessages.AddLast(msg);
                }
            }
        }

        public void OnResponse(IntuiKeyboardMsg msg)
        {
            // Ignores the message content and only signals the sender's ResponseEvent.
            m_msgSender.ResponseEvent.Set();
        }     

        protected void OnToggleFullscreen()
        {          
            // Sends one combined mode: 2 when PIP is on, else 1 when fullscreen is on, else 0; for
            // example PIP off and fullscreen on gives 1.
            m_ipMatrixController.OnToggleFullscreen((byte)(m_matrixState.PipOn ? 2 : (m_matrixState.FullscreenOn ? 1 : 0)));
        }
        
        /// <summary>
        /// Runs when the previous Process call ends: it starts the oldest queued message or clears
        /// m_asyncResult so the next event starts processing directly. It shares the lock with
        /// OnKeyboardEvent, so a message cannot be queued after the chain has decided to stop.
        /// </summary>
        private void CmdCompleted(IAsyncResult asResult)
        {
            lock (m_synchObject)
            {
                if (m_kbMessages.Count > 0)
                {     
                    IntuiKeyboardMsg msg = m_kbMessages.First.Value;
                    m_kbMessages.RemoveFirst();
                    m_asyncResult = m_kbMsgActionDelegate.BeginInvoke(msg, CmdCompleted, null);
                }
                else
                {
                    m_asyncResult = null;
                }
            }
        }

        private void Process(IntuiKeyboardMsg kbMsg)
        {
            // The locker sees every message first; a true result means it took the message and
            // nothing else happens here.
            if (m_kbdLock.Process(kbMsg))
            {

            }
            else
            {
                byte asciiCode;
                int digit = -1;

                switch (kbMsg.MessageId)
                {
                    
                    case IntuiKeyboardMsg.MsgType.KeyPress:
                        // Outside terminal mode key presses are ignored and m_prevKeyCode keeps
                        // its old value.
                        if(m_msgSender.TerminalMode)
                        { 
                            // The first data byte carries the key code that all branches below
                            // test.
                            asciiCode = kbMsg.GetDataByte(0);

                            // Codes 0x00 to 0x0E are function keys whose effect mostly depends on
                            // the menu state; 0x03 and 0x0A have no branch and do nothing.
                            if (asciiCode < 15)
                            {
                                if (asciiCode == 0x00)
                                {
                                    if ((m_prevKeyCode == 0x05 || m_prevKeyCode == 0x0C) && m_kbdState.State == IntuiKeyboardState.IntuiState.MainMenu)
                                    {
                                        //Initializes the status monitor index list with the monitor index of the current monitor              
                                        m_kbdState.AddStatusMonitorIndex(m_ipMatrixController.GetCurrentMonitorIndex());
                                    }
                                    else if (m_prevKeyCode == 0x29 || m_prevKeyCode == 0x28 || m_prevKeyCode == 0x23 || m_prevKeyCode == 0x24)
                                    {                                    
                                        // After 0x28, 0x29, 0x23 or 0x24, code 0x00 sends a PTZ
                                        // message whose five values are all 0, returning pan,
                                        // tilt, zoom, iris and focus to zero.
                                        IPMatrixController.Message PTZcmd = new IPMatrixController.Message(100, 5);
                                        PTZcmd.AddData(0);
                                        PTZcmd.AddData(0);
                                        PTZcmd.AddData(0);
                                        PTZcmd.AddData(0);
                                        PTZcmd.AddData(0);                                  
                                        m_ipMatrixController.OnPTZIF(PTZcmd);
                                    }
                                }
                                else if (asciiCode == 0x01)
                                {
                                    // Codes 0x01, 0x02 and 0x09 only switch the menu state, which
                                    // decides what the keys handled below do next.
                                    m_kbdState.State = IntuiKeyboardState.IntuiState.MainMenu;
                                }
                                else if (asciiCode == 0x02)
                                {
                                    m_kbdState.State = IntuiKeyboardState.IntuiState.PlaybackMenu;
                                }
                                else if (asciiCode == 0x04)
                                {
                                    // For 0x04 to 0x0D each menu maps the key to its own action; a
                                    // state outside these three cases does nothing.
                                    switch(m_kbdState.State)
                                    {
                                        case IntuiKeyboardState.IntuiState.MainMenu:
                                        m_ipMatrixController.OnStepToNextLayout(1);
                                        break;

                                        case IntuiKeyboardState.IntuiState.PlaybackMenu:
                                        m_ipMatrixController.PlaybackSkipAlarm(-1);
                                        break;

                                        case IntuiKeyboardState.IntuiState.ExtendedFunctionsMenu:
                                        m_ipMatrixController.OnShowInfoOverlay(1);
                                        break;
                                    }
                                }
                                else if (asciiCode == 0x05)
                                {
                                    switch(m_kbdState.State)
                                    {
                                        case IntuiKeyboardState.IntuiState.MainMenu:
                                        m_ipMatrixController.OnMoveHighlight('-');
                                        break;

                                        case IntuiKeyboardState.IntuiState.PlaybackMenu:
                                        m_ipMatrixController.ChangePlaybackSpeed(-2);
                                        break;

                                        case IntuiKeyboardState.IntuiState.ExtendedFunctionsMenu:
                                        m_ipMatrixController.OnShowInfoOverlay(2);
                                        break;
                                    }
                                }
                                else if (asciiCode == 0x06)
                                {
                                    switch(m_kbdState.State)
                                    {
                                        case IntuiKeyboardState.IntuiState.MainMenu:
                                        m_ipMatrixController.OnStepToNextCamera(1);                                    
                                        m_kbdState.DisplayStatus_Camera();
                                        break;

                                        case IntuiKeyboardState.IntuiState.PlaybackMenu:
                                        m_ipMatrixController.PlaybackStep(-1);
                                        break;

                                        case IntuiKeyboardState.IntuiState.ExtendedFunctionsMenu:
                                        m_kbdState.DisplayStatus_FavoriteAction();
                                        // Starts a pending action-16 message; the number typed
                                        // next is added on Tab and the message is dispatched as a
                                        // favorite action.
                                        m_currentMessage = new IPMatrixController.Message(16, 1);
                                        break;
                                    }
                                }
                                else if (asciiCode == 0x07)
                                {
                                    switch (m_kbdState.State)
                                    {
                                        case IntuiKeyboardState.IntuiState.MainMenu:
                                        // The state is toggled before OnToggleFullscreen reads it,
                                        // so the new mode is what gets sent.
                                        m_matrixState.ToggleFullscreen();
                                        OnToggleFullscreen();
                                        break;

                                        case IntuiKeyboardState.IntuiState.PlaybackMenu:
                                        m_ipMatrixController.SetPlaybackSpeed(100);
                                        break;

                                        case IntuiKeyboardState.IntuiState.ExtendedFunctionsMenu:
                                        m_kbdState.DisplayStatus_FavoriteAction();
                                        m_currentMessage = new IPMatrixController.Message(15, 1);
                                        break;
                                    }
                                }
                                else if (asciiCode == 0x08) // PIN                            
                                {
                                    // Locks the keyboard, so following messages are taken by the
                                    // locker at the top of Process.
                                    m_kbdLock.Lock();
                                    m_kbdState.DisplayStatus_EnterPin();
                                }
                                else if (asciiCode == 0x09)     //Menu            
                                {
                                    m_kbdState.State = IntuiKeyboardState.IntuiState.ExtendedFunctionsMenu;
                                }                            
                                else if (asciiCode == 0x0B)
                                {
                                    switch(m_kbdState.State)
                                    {
                                        case IntuiKeyboardState.IntuiState.MainMenu:
                                        m_ipMatrixController.OnStepToNextLayout(2);
                                        break;

                                        case IntuiKeyboardState.IntuiState.PlaybackMenu:
                                        m_ipMatrixController.PlaybackSkipAlarm(1);
                                        break;

                                        case IntuiKeyboardState.IntuiState.ExtendedFunctionsMenu:
                                        // Same order as fullscreen: PIP is toggled first and then
                                        // the combined mode is sent.
                                        m_matrixState.TogglePip();
                                        OnToggleFullscreen();
                                        break;
                                    }
                                }
                                else if (asciiCode == 0x0C) 
                                {
                                    switch(m_kbdState.State)
                                    {
                                        case IntuiKeyboardState.IntuiState.MainMenu:
                                        m_ipMatrixController.OnMoveHighlight('+');
                                        break;
                                        
                                        case IntuiKeyboardState.IntuiState.PlaybackMenu:
                                        m_ipMatrixController.ChangePlaybackSpeed(2);
                                        break;

                                        case IntuiKeyboardState.IntuiState.ExtendedFunctionsMenu:
                                        // Pending action-28 message; on Tab the typed number
                                        // completes it and DispatchMessage connects a salvo to a
                                        // monitor.
                                        m_currentMessage = new IPMatrixController.Message(28, 1);
                                        m_kbdState.DisplayStatus_ConnectSalvo();
                                        break;                                        
                                    }
                                }
                                else if (asciiCode == 0x0D)
                                {
                                    switch (m_kbdState.State)
                                    {
                                        case IntuiKeyboardState.IntuiState.MainMenu:
                                            m_ipMatrixController.OnStepToNextCamera(2);                                        
                                            m_kbdState.DisplayStatus_Camera();
                                            break;

                                        case IntuiKeyboardState.IntuiState.PlaybackMenu:
                                            m_ipMatrixController.PlaybackStep(1);
                                            break;

                                        case IntuiKeyboardState.IntuiState.ExtendedFunctionsMenu:                                    
                                            // Mute is toggled both on the keyboard connection and
                                            // on the controller.
                                            m_msgSender.IntuiConnection.ToggleMute();
                                            m_ipMatrixController.OnMuteAudio();
                                            break;
                                    }
                                }
                                else if (asciiCode == 0x0E)
                                {
                                    // 0x0E stops playback in the playback menu; in any other state
                                    // it toggles freeze on both the connection and the controller.
                                    switch (m_kbdState.State)
                                    {
                                        case IntuiKeyboardState.IntuiState.PlaybackMenu:
                                            m_ipMatrixController.StopPlayback();
                                            break;

                                        default:
                                            m_msgSender.IntuiConnection.ToggleFreeze();
                                            m_ipMatrixController.OnToggleFreeze();
                                            break;
                                    }
                                }
                            }
                            else if (asciiCode == 0x22)     // Clr
                            {
                                // Clear refreshes the status display and drops the typed number
                                // along with any pending message.
                                m_kbdState.DisplayStatus(true);
                                Reset();
                            }
                            else if (asciiCode > 0x2F && asciiCode < 0x3A)
                            {
                                // 0..9
                                if (m_integerCounter.Count == 0 && m_currentMessage == null)
                                {
                                    // The first digit of a new entry with no pending message
                                    // refreshes the status display before the digit is shown.
                                    m_kbdState.DisplayStatus(true);
                                }

                                // Digits beyond the fourth are ignored, so at most four digits are
                                // kept.
                                if (m_integerCounter.Count < 4)
                                {
                                    // asciiCode is 0x30 to 0x39 here, so subtracting 48 gives 0 to
                                    // 9; for example 0x37 gives 7.
                                    digit = asciiCode - 48;
                                    m_integerCounter.AddDigit(digit);
                                    m_kbdState.AddStatusDigit(digit);
                                }
                            }
                            else if (asciiCode == 0x26)      // Tab
                            {
                                if (m_currentMessage != null)
                                {
                                    // The typed number is added only while the message is
                                    // incomplete; the second check then dispatches it, so a
                                    // message completed by this Tab goes out at once.
                                    if (!m_currentMessage.IsComplete())
                                    {
                                        m_currentMessage.AddData(m_integerCounter.Int);
                                    }
                                    if (m_currentMessage.IsComplete())
                                    {
                                        DispatchMessage(m_currentMessage);
                                        // After action 32 a new pending action-29 message follows:
                                        // Space, a number, Tab sets the highlight, then a second
                                        // number and Tab connects a camera.
                                        if (m_currentMessage.ActionId == 32)
                                            m_currentMessage = new IPMatrixController.Message(29, 1);
                                        else
                                            m_currentMessage = null;
                                    }

                                    m_kbdState.StatusTab();
                                }
                                else if (m_integerCounter.Int > -1)
                                {                            
                                    // Only 0 entered as exactly three digits clears every monitor;
                                    // any other number is sent as a one-value action-68 message to
                                    // connect a camera.
                                    if(m_integerCounter.Int == 0 && m_integerCounter.Count == 3)
                                    {
                                        m_ipMatrixController.ClearAllIpMatrixMonitors();                                
                                    }
                                    else
                                    {
                                        m_currentMessage = new IPMatrixController.Message(68, 1);
                                        m_currentMessage.AddData(m_integerCounter.Int);
                                        m_ipMatrixController.OnConnectCameraToMonitor(m_currentMessage);
                                        // Cleared right after sending, so this direct connect
                                        // never stays pending.
                                        m_currentMessage = null;
                                    }                            
                                    m_kbdState.StatusTab();
                                }

                                // The counter is reset after every Tab, whichever branch ran.
                                m_integerCounter.Reset();
                            }
                            else if (asciiCode == 0x20)         // Space
                            {
                                m_kbdState.DisplayStatus(false);
                                m_kbdState.StatusCR();
                                // The action id is the key code itself, 0x20 or 32, which
                                // DispatchMessage routes to OnSetHighlight.
                                m_currentMessage = new IPMatrixController.Message(asciiCode, 1);
                            }                                                    

                            // PTZ control
                            if (asciiCode == 0x25)
                            {                        
                            }
                            else if (asciiCode == 0x27)
                            {                          
                            }
                            else if (asciiCode == 0x28)
                            {
                                // This chain is separate from the one above, so every
                                // terminal-mode key is tested here too, but only 0x23, 0x24, 0x28
                                // and 0x29 send anything; 0x28 puts the positive focus speed in
                                // the fifth value and 0x29 the negated one.
                                IPMatrixController.Message PTZcmd = new IPMatrixController.Message(100, 5);
                                PTZcmd.AddData(0);
                                PTZcmd.AddData(0);
                                PTZcmd.AddData(0);
                                PTZcmd.AddData(0);
                                PTZcmd.AddData(c_focusSpeed);
                                m_ipMatrixController.OnPTZIF(PTZcmd);
                            }
                            else if (asciiCode == 0x29)
                            {
                                IPMatrixController.Message PTZcmd = new IPMatrixController.Message(100,5);
                                PTZcmd.AddData(0);
                                PTZcmd.AddData(0);
                                PTZcmd.AddData(0);
                                PTZcmd.AddData(0);
                                PTZcmd.AddData(-c_focusSpeed);
                                m_ipMatrixController.OnPTZIF(PTZcmd);
                            }
                            else if (asciiCode == 0x23)
                            {
                                // Iris open
                                Console.Write("Iris open ");
                                // Iris keys put ±c_irisSpeed in the fourth value and leave the
                                // other four at 0.
                                IPMatrixController.Message PTZcmd = new IPMatrixController.Message(100, 5);                             
                                PTZcmd.AddData(0);
                                PTZcmd.AddData(0);
                                PTZcmd.AddData(0);
                                PTZcmd.AddData(c_irisSpeed);
                                PTZcmd.AddData(0);
                                m_ipMatrixController.OnPTZIF(PTZcmd);
                            }
                            else if (asciiCode == 0x24)
                            {                            
                                // Iris close
                                Console.Write("Iris close ");
                                IPMatrixController.Message PTZcmd = new IPMatrixController.Message(100,5);                            
                                PTZcmd.AddData(0);
                                PTZcmd.AddData(0);
                                PTZcmd.AddData(0);
                                PTZcmd.AddData(-c_irisSpeed);
                                PTZcmd.AddData(0);
                                m_ipMatrixController.OnPTZIF(PTZcmd);
                            }

                            // Recorded after every terminal-mode key press, so a following 0x00
                            // can tell which key came before it.
                            m_prevKeyCode = asciiCode;
                        }
                        break;

                    case IntuiKeyboardMsg.MsgType.JoystickMovement:
                        if (m_msgSender.TerminalMode)
                        {
                            // Pan is negated, unlike tilt and zoom; for example a raw byte 0x85
                            // decodes to -5, so pan becomes 5 and is sent as 5 × 2184 = 10920.
                            int panValue = -IntuiKeyboardDriver.JstCalcValue(kbMsg.GetDataByte(0));
                            int tiltValue = IntuiKeyboardDriver.JstCalcValue(kbMsg.GetDataByte(1));
                            int zoomValue = IntuiKeyboardDriver.JstCalcValue(kbMsg.GetDataByte(2));                            

                            // The joystick fills the first three values; iris and focus are sent
                            // as 0.
                            IPMatrixController.Message PTZcmd = new IPMatrixController.Message(100,5);
                            PTZcmd.AddData(panValue * c_panTiltFactor);
                            PTZcmd.AddData(tiltValue * c_panTiltFactor);
                            PTZcmd.AddData(zoomValue * c_zoomFactor);
                            PTZcmd.AddData(0);
                            PTZcmd.AddData(0);                       
                             
                            m_ipMatrixController.OnPTZIF(PTZcmd);
                        }
                        break;

                    case IntuiKeyboardMsg.MsgType.TerminalModeEntered:                        
                        // Terminal mode gates all key presses and joystick moves handled above;
                        // entering it also shows the menu.
                        m_msgSender.TerminalMode = true;
                        m_kbdState.DisplayMenu();
                        break;

                    case IntuiKeyboardMsg.MsgType.TerminalModeExited:                        
                        m_msgSender.TerminalMode = false;
                        break;
                }
                
            }
        }

        /// <summary>
        /// Drops the typed digits and any pending message, leaving the menu state untouched.
        /// </summary>
        protected void Reset()
        {
            m_integerCounter.Reset();
            m_currentMessage = null;
        }

        /// <summary>
        /// Routes a complete pending message by its action id; ids other than 15, 16, 28, 29 and 32
        /// are dropped without effect.
        /// </summary>
        protected void DispatchMessage(IPMatrixController.Message msg)
        { 
            switch (msg.ActionId)
            {
                case 15:
                case 16:
                    m_ipMatrixController.OnFavoriteAction(msg);
                    break;

                case 28:
                    m_ipMatrixController.OnConnectSalvoToMonitor(msg);
                    break;

                case 29:
                    // Passes m_currentMessage rather than msg; the only caller passes
                    // m_currentMessage, so both refer to the same message.
                    m_ipMatrixController.OnConnectCameraToMonitor(m_currentMessage);
                    break;

                case 32:
                    m_ipMatrixController.OnSetHighlight(msg);
                    break;

                default:
                    break;
            }           
        }

        /// <summary>
        /// Reads a sign-magnitude byte: bit 7 is the sign and bits 0 to 6 the size, so 0x05 gives
        /// 5, 0x85 gives -5, 0x80 gives 0, and results range from -127 to 127.
        /// </summary>
        private static int JstCalcValue(byte rawValue)
        {
            return ((rawValue & 128) > 0 ? -1 : 1) * (rawValue & 127);
        }

        public void SendMessage(IntuiKeyboardMsg msg)
        {
            // Forwards the message unchanged to the workstation sender.
            m_msgSender.Send(msg);
        }
    }
}
