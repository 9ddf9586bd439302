/*
 * Gates the keyboard behind a PIN while it is locked, and restarts the inactivity counter on input
 * while it is unlocked. Process receives each keyboard message. While locked, key presses build up
 * the PIN, which is mirrored on the status display as masking characters, and ENTER compares it
 * with the stored PIN. The lock and unlock callbacks switch the display state to Locked and back
 * to the menu shown before. Outside terminal mode, messages only record that terminal mode was
 * left.
 */
using System.Linq;


namespace Britetec.VidosLite.Viewer
{
    internal class IntuiKeyboardLocker : KeyboardLocker
    {
        /// <summary>
        /// This character is drawn once per accepted digit in place of the digit itself.
        /// </summary>
        private const char c_passwordChar = (char)0x95;
        protected IntuiKeyboardState m_kbdState;
        protected readonly WorkstationMsgSender m_msgSender;
        protected IntuiKeyboardState.IntuiState m_previousState;

        public IntuiKeyboardLocker(IntuiKeyboardState kbdState, WorkstationMsgSender msgSender) :base("", 600000d)
        {
            m_kbdState = kbdState;
            m_msgSender = msgSender;
            m_previousState = IntuiKeyboardState.IntuiState.MainMenu;
            m_onLock += HandleLock;
            m_onUnlock += HandleUnlock;
        }

        /// <summary>
        /// Returns true only when a key press was consumed by PIN entry, which happens only in
        /// terminal mode while the keyboard is locked.
        /// </summary>
        public bool Process(IntuiKeyboardMsg kbMsg)
        {
            bool keyPressedInPin = false;
            switch (kbMsg.MessageId)
            {
                case IntuiKeyboardMsg.MsgType.KeyPress:
                    if (m_msgSender.TerminalMode) // terminal mode is required to lock/unlock
                    {
                        if(IsLocked())
                        {
                            byte key = kbMsg.GetDataByte(0);
                            int digit = -1;
                            if (key == 0x22) //BACKSPACE
                            {
                                m_inputPin.Clear(); //clear it
                                m_kbdState.DisplayStatus_Reset();
                            }
                            else if(key > 0x2f && key < 0x3a) //0-9
                            {
                                // Key codes 0x30 to 0x39 map to 0 to 9; for example, 0x37 gives 7.
                                // Digits after the twelfth are ignored, and no masking character
                                // is drawn for them.
                                digit = key - 0x30;
                                if(m_inputPin.Length < 12)
                                {
                                    m_inputPin.Append(digit);
                                    m_kbdState.AddStatusCharacter(c_passwordChar);
                                }
                            }
                            else if (key == 0x26) //ENTER
                            {
                                // The entry is cleared whether or not it matched, so a wrong PIN
                                // has to be typed again from the start.
                                bool pinOK = m_inputPin.ToString() == m_pin;
                                m_inputPin.Clear();
                                m_kbdState.DisplayStatus_Reset();
                                if (pinOK) Unlock();
                            }
                            keyPressedInPin = true;
                        }
                        else m_lockCounter.Reset();
                    }
                    break;
                case IntuiKeyboardMsg.MsgType.JoystickMovement:
                    if (m_msgSender.TerminalMode && !IsLocked()) m_lockCounter.Reset();
                    break;
                case IntuiKeyboardMsg.MsgType.TerminalModeExited:
                    m_msgSender.TerminalMode = false;
                    break;
            }
            return keyPressedInPin;
        }

        public void HandleLock()
        {
            // The current menu is saved here so that HandleUnlock can restore the state that was
            // showing when the lock took effect.
            m_previousState = m_kbdState.State;
            m_kbdState.State = IntuiKeyboardState.IntuiState.Locked;
        }

        public void HandleUnlock()
        {
            m_kbdState.State = m_previousState;
        }
    }
}
