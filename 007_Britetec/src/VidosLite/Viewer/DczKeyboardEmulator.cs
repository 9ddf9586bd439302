namespace Britetec.VidosLite.Viewer
{
    /// <summary>
    /// Emulates a keyboard as known from DCZ stations.
    /// </summary>
    public class DczKeyboardEmulator
    {
        /// <summary>
        /// Controls and sends the matrix commands that belong together.
        /// </summary>
        IPMatrixController m_ipMatrixController = null;

        /// <summary>
        /// Controls and sends the DCZ key code sequences of certain numbers of inputs.
        /// </summary>
        DczInputSequence m_inputSequence = null;

        /// <summary>
        /// The current pan speed.
        /// </summary>
        int m_panSpeed = 0;

        /// <summary>
        /// The current tilt speed.
        /// </summary>
        int m_tiltSpeed = 0;

        /// <summary>
        /// The current zoom speed.
        /// </summary>
        int m_zoomSpeed = 0;

        /// <summary>
        /// Constructor.
        /// </summary>
        public DczKeyboardEmulator()
        {
            m_ipMatrixController = new IPMatrixController(0);
            // The input sequence gets both this emulator and the shared matrix controller, so both
            // kinds of code go out through the same controller.
            m_inputSequence = new DczInputSequence(this, m_ipMatrixController);
        }

        /// <summary>
        /// Toggles the video freeze.
        /// </summary>
        public void ToggleFreeze()
        {
            // Video and Vca are each inverted on their own. If they ever differ, they keep
            // differing after every toggle.
            MonitorWallCarrier.Pause.Video = !MonitorWallCarrier.Pause.Video;
            MonitorWallCarrier.Pause.Vca = !MonitorWallCarrier.Pause.Vca;
        }

        /// <summary>
        /// Toggles the audio mute.
        /// </summary>
        public void ToggleMute()
        {
            MonitorWallCarrier.Pause.Audio = !MonitorWallCarrier.Pause.Audio;
        }

        /// <summary>
        /// Handles the key received from a virtual serial port and converts it.
        /// </summary>
        /// <param name="key">The input character.</param>
        public void DataReceivedHandler(char key)
        {
            // Every exception from converting or sending is discarded, so a failed key sends
            // nothing and reports no error.
            try
            {
                string matrixKeyCode = "K+";

                string joystickKeyCode = "";

                // convert characters
                switch (key)
                {
                    // matrix commands to select a camera for B1
                    case 'a': matrixKeyCode += "13"; break;
                    case 'b': matrixKeyCode += "14"; break;
                    case 'c': matrixKeyCode += "15"; break;
                    case 'd': matrixKeyCode += "16"; break;
                    case 'e': matrixKeyCode += "17"; break;

                    // matrix commands to select a camera for B2
                    case '1': matrixKeyCode += "34"; break;
                    case '2': matrixKeyCode += "35"; break;
                    case '3': matrixKeyCode += "36"; break;

                    // matrix commands to select a camera for B3
                    case 'h': matrixKeyCode += "38"; break;
                    case 'i': matrixKeyCode += "39"; break;
                    case 'j': matrixKeyCode += "41"; break;
                    case 'k': matrixKeyCode += "42"; break;

                    // matrix commands to select a camera for B4
                    case '4': matrixKeyCode += "44"; break;
                    case '5': matrixKeyCode += "45"; break;
                    case '6': matrixKeyCode += "46"; break;

                    // matrix commands to select a camera for B5
                    case 'l': matrixKeyCode += "48"; break;
                    // Besides selecting a camera, this key also stops any PTZ movement. The same
                    // holds for 'q', '/' and '*'.
                    case 'm':
                        matrixKeyCode += "49";
                        joystickKeyCode = GetJoystickStopKeyCode();
                        break;
                    case 'n': matrixKeyCode += "51"; break;
                    case 'o': matrixKeyCode += "52"; break;

                    // matrix commands to select a camera for B6
                    case '7': matrixKeyCode += "54"; break;
                    case '8': matrixKeyCode += "55"; break;
                    case '9': matrixKeyCode += "56"; break;

                    // matrix commands to select a camera for B7
                    case 'p': matrixKeyCode += "58"; break;
                    case 'q':
                        matrixKeyCode += "59";
                        joystickKeyCode = GetJoystickStopKeyCode();
                        break;
                    case 'r': matrixKeyCode += "61"; break;
                    case 's': matrixKeyCode += "62"; break;

                    // matrix commands to select a camera for B8
                    case '/':
                        matrixKeyCode += "64";
                        joystickKeyCode = GetJoystickStopKeyCode();
                        break;
                    case '0': matrixKeyCode += "65"; break;
                    case '*':
                        matrixKeyCode += "66";
                        joystickKeyCode = GetJoystickStopKeyCode();
                        break;
                    case 't': matrixKeyCode += "68"; break;

                    // matrix commands for reset
                    case 'v': matrixKeyCode += "83"; break;
                    case 'w': matrixKeyCode += "84"; break;
                    case 'x': matrixKeyCode += "85"; break;
                    case 'y': matrixKeyCode += "86"; break;
                    case 'z': matrixKeyCode += "87"; break;

                    // PTZ joystick commands
                    case '^': m_tiltSpeed++; joystickKeyCode = GetJoystickKeyCode(); break;
                    // Uppercase 'V' lowers the tilt speed. It is a different key from lowercase
                    // 'v', which sends a reset command.
                    case 'V': m_tiltSpeed--; joystickKeyCode = GetJoystickKeyCode(); break;
                    case '<': m_panSpeed--; joystickKeyCode = GetJoystickKeyCode(); break;
                    case '>': m_panSpeed++; joystickKeyCode = GetJoystickKeyCode(); break;
                    case '+': m_zoomSpeed++; joystickKeyCode = GetJoystickKeyCode(); break;
                    case '-': m_zoomSpeed--; joystickKeyCode = GetJoystickKeyCode(); break;
                    case '.': joystickKeyCode = GetJoystickStopKeyCode(); break;

                    // An unknown character returns here, so nothing is sent and the speeds stay as
                    // they were.
                    default: return; // unknown key code
                }

                // handle key event sequences
                if (joystickKeyCode.Length > 0) m_inputSequence.SendEvent(joystickKeyCode);
                // The matrix code starts as "K+", so a length over two means a case appended a key
                // code. The joystick code is sent first, so a PTZ stop reaches the station before
                // the camera switch that follows it.
                if (matrixKeyCode.Length > 2) m_inputSequence.SendEvent(matrixKeyCode);
            }
            catch { }
        }

        /// <summary>
        /// Gets the DCZ key code to stop a PTZ camera.
        /// </summary>
        /// <returns>The DCZ key code.</returns>
        private string GetJoystickStopKeyCode()
        {
            // All three speeds go back to zero, so the next joystick key starts again from
            // standstill rather than from the old speed.
            m_panSpeed = 0;
            m_tiltSpeed = 0;
            m_zoomSpeed = 0;
            return GetJoystickKeyCode();
        }

        /// <summary>
        /// Gets the DCZ key code of the joystick.
        /// </summary>
        /// <returns>The DCZ key code.</returns>
        private string GetJoystickKeyCode()
        {
            // The speeds are clamped here rather than where they change, so a press past the limit
            // briefly holds 8 or -8 and is pulled back to ±7 before any code is built. Each axis
            // therefore always stays within -7 to 7.
            if (m_panSpeed < -7) m_panSpeed = -7;
            else if (m_panSpeed > 7) m_panSpeed = 7;

            if (m_tiltSpeed < -7) m_tiltSpeed = -7;
            else if (m_tiltSpeed > 7) m_tiltSpeed = 7;

            if (m_zoomSpeed < -7) m_zoomSpeed = -7;
            else if (m_zoomSpeed > 7) m_zoomSpeed = 7;

            // An example: pan -3, tilt 0 and zoom 7 give "J-03+00+07". D2 formatting writes the
            // minus sign itself, so "+" is added only for zero and positive values, and each axis
            // always takes three characters.
            return string.Format("J{0}{1:D2}{2}{3:D2}{4}{5:D2}",
                (m_panSpeed >= 0) ? "+" : "", m_panSpeed,
                (m_tiltSpeed >= 0) ? "+" : "", m_tiltSpeed,
                (m_zoomSpeed >= 0) ? "+" : "", m_zoomSpeed);
        }
    }
}
