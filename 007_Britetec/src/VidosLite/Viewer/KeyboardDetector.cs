/*
 * Polls WMI once a second on a background thread for two kinds of USB serial matrix keyboards,
 * identified by hardware-ID prefixes, and keeps a keyboard handler bound to the serial port of the
 * one in use. The constructor builds the Win32_PNPEntity query and starts the listener at once.
 * Each pass calls DetectKeyboards to refresh the port names and change flags of two static
 * MatrixKeyboard records, then Listen reads those flags to create or remove the handler. The Intui
 * keyboard wins when both are attached. Stop ends the loop, waits for the thread, then releases
 * the handler's serial port.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Threading;
using Britetec.Util;

namespace Britetec.VidosLite.Viewer
{
    class KeyboardDetector
    {
        

        #region Types

        public enum MatrixKeyboardType
        {
            DCZ = 0,
            Intui
        }

        /// <summary>
        /// Holds one keyboard kind's current port; an empty port name means not connected.
        /// </summary>
        protected class MatrixKeyboard
        {
            private string m_portName;
            private KeyboardDetector.MatrixKeyboardType m_type;
            private string m_hwId;
            private bool m_hasChanged;

            public MatrixKeyboard(string portName, KeyboardDetector.MatrixKeyboardType type)
            {
                m_portName = portName;
                m_type = type;
                m_hwId = KeyboardDetector.s_hwIdMap[type];
                m_hasChanged = false;
            }

            public string PortName
            {
                get
                {
                    return m_portName;
                }
                // The change flag describes only the latest assignment: setting the same value
                // again clears it. DetectKeyboards assigns each record at least once per poll, so
                // HasChanged acts as a per-poll edge flag.
                set
                {
                    if (value != m_portName)
                    {
                        m_portName = value;
                        m_hasChanged = true;
                    }
                    else
                        m_hasChanged = false;
                }
            }

            public KeyboardDetector.MatrixKeyboardType Type
            {
                get
                {
                    return m_type;
                }
            }

            public string HwId
            {
                get
                {
                    return m_hwId;
                }
            }

            public bool HasChanged()
            {
                return m_hasChanged;
            }

            public bool IsConnected()
            {
                return m_portName != string.Empty;
            }
        }

        #endregion

        #region Member variables
        protected ObjectQuery m_keyboardQuery;
        protected volatile bool m_continue = true;
        protected Thread m_listener = null;
        protected KeyboardHandler m_keyboardHandler = null;
        protected IPMatrixController m_ipMatrixContoller = null;
        private object m_spMutex = new object();
        protected static readonly Dictionary<KeyboardDetector.MatrixKeyboardType, string> s_hwIdMap = new Dictionary<KeyboardDetector.MatrixKeyboardType, string>()
        { 
            { MatrixKeyboardType.DCZ, @"USB\VID_204F&PID_0101" },
            { MatrixKeyboardType.Intui, @"USB\VID_067B&PID_2303" }
        };
        /// <summary>
        /// These records are static, so every KeyboardDetector instance shares them. Their
        /// constructor reads s_hwIdMap, and static initializers run in textual order, so the map
        /// must stay declared above them.
        /// </summary>
        protected static KeyboardDetector.MatrixKeyboard s_intuiKeyboard = new KeyboardDetector.MatrixKeyboard(string.Empty, KeyboardDetector.MatrixKeyboardType.Intui);
        protected static KeyboardDetector.MatrixKeyboard s_dczKeyboard = new KeyboardDetector.MatrixKeyboard(string.Empty, KeyboardDetector.MatrixKeyboardType.DCZ); 
        #endregion

        #region Constructors
        public KeyboardDetector(IPMatrixController ipMatrixContoller)
        {
            m_ipMatrixContoller = ipMatrixContoller;

            // WQL LIKE strings need backslashes doubled, so USB\VID_204F&PID_0101 is sent as
            // USB\\VID_204F&PID_0101. The trailing % matches any device ID that begins with that
            // prefix.
            string queryStr = string.Format("SELECT * FROM Win32_PNPEntity WHERE DeviceID LIKE '{0}%' OR DeviceID LIKE '{1}%'",
                s_hwIdMap[KeyboardDetector.MatrixKeyboardType.DCZ].Replace(@"\", @"\\"), s_hwIdMap[KeyboardDetector.MatrixKeyboardType.Intui].Replace(@"\", @"\\"));
            m_keyboardQuery = new ObjectQuery(queryStr);

            // Detection starts inside the constructor, so KbdHandler can be null or replaced by
            // the listener at any time after construction.
            m_listener = new Thread(Listen);
            m_listener.Start();
        } 
        #endregion

        #region Properties
        /// <summary>
        /// Written by the listener thread, so callers may see null or a different handler between
        /// reads.
        /// </summary>
        public KeyboardHandler KbdHandler
        {
            get { return m_keyboardHandler; }
        } 
        #endregion

        #region Private methods
        private void CreateIntuiKeyboardHandler()
        {
            m_keyboardHandler = new IntuiKeyboardHandler(m_ipMatrixContoller);
            m_keyboardHandler.CreateSerialPortForKbd(s_intuiKeyboard.PortName);
        }

        private void CreateDczKeyboardHandler()
        {
            m_keyboardHandler = new DczKeyboardHandler(m_ipMatrixContoller);
            m_keyboardHandler.CreateSerialPortForKbd(s_dczKeyboard.PortName);
        }

        /// <summary>
        /// The field is cleared even when no handler existed, so repeated calls are harmless.
        /// </summary>
        private void RemoveKeyboardHandler()
        {
            if (m_keyboardHandler != null)
            {
                m_keyboardHandler.RemoveSerialPortForKbd();                
            }
            m_keyboardHandler = null;
        } 
        #endregion

        #region Protected methods
        protected void Listen()
        {
            // m_continue is volatile so the listener sees the false written by Stop on another
            // thread.
            while (m_continue)
            {
                try
                {
                    DetectKeyboards();

                        // When Intui appears, an existing DCZ handler's port is released before
                        // the Intui handler replaces it. When Intui disappears, its handler is
                        // dropped.
                        if (s_intuiKeyboard.HasChanged())
                        {
                            if (s_intuiKeyboard.IsConnected())
                            {
                                if (s_dczKeyboard.IsConnected() && m_keyboardHandler != null)
                                    RemoveKeyboardHandler();
                                CreateIntuiKeyboardHandler();
                            }
                            else
                            {
                                RemoveKeyboardHandler();
                            }
                        }

                        // DCZ is handled only while Intui is absent. The else-if covers a DCZ that
                        // stayed plugged in. Example: both attached and Intui unplugged; the pass
                        // above removes the handler, then DCZ is unchanged but connected with a
                        // null handler, so a DCZ handler is created.
                        if (!s_intuiKeyboard.IsConnected())
                        {
                            if (s_dczKeyboard.HasChanged())
                            {
                                if (s_dczKeyboard.IsConnected())
                                    CreateDczKeyboardHandler();
                                else
                                {
                                    RemoveKeyboardHandler();
                                }
                            }
                            else if (s_dczKeyboard.IsConnected() && m_keyboardHandler == null)
                                CreateDczKeyboardHandler();
                        }
                }
                catch (Exception ex)
                {
                    // Failures are logged and the loop keeps polling after the usual one-second
                    // pause.
                    Logger.Log(Logger.LogType.Error, "Error in keyboard detection: {0}", ex.Message);
                }

                Thread.Sleep(1000);
            }
        }

        protected void PrintDetectionStatus(MatrixKeyboard kbd)
        {
            string kbdType;
            switch (kbd.Type)
            {
                case MatrixKeyboardType.DCZ:
                    kbdType = "DCZ-keyboard";
                    break;
                case MatrixKeyboardType.Intui:
                    kbdType = "Intui-keyboard";
                    break;
                default:
                    kbdType = "Unknown keyboard";
                    break;
            }

            // Prints only on a change in the latest poll, so a steady state produces no output.
            if (kbd.HasChanged())
            {
                if (kbd.PortName != string.Empty)
                    Console.WriteLine(string.Format("    {0} on {1}", kbdType, kbd.PortName));
                else
                    Console.WriteLine(kbdType + " has been removed");
            }
        } 
        #endregion

        #region Public methods
        public void DetectKeyboards()
        {
            bool intuiKeyboardFound = false;
            bool dczKeyboardFound = false;

            ManagementObjectSearcher searcher = new ManagementObjectSearcher(m_keyboardQuery);
            ManagementObjectCollection devices = searcher.Get();
            foreach (ManagementObject device in devices)
            {
                // Devices lacking DeviceID or Caption are skipped, so such a keyboard counts as
                // not found and is marked disconnected below.
                if ((device["DeviceID"] != null) && (device["Caption"] != null))
                {
                    string id = device["DeviceID"].ToString();

                    string caption = device["Caption"].ToString();
                    string port = string.Empty;
                    // The port is taken from the text between the last '(' and the last ')'. "USB
                    // Serial Device (COM12)" gives length 5 and port COM12. Text of three
                    // characters or fewer, or a missing '(', leaves the port empty, which the
                    // record treats as disconnected.
                    int openParen = caption.LastIndexOf('(');
                    int closeParen = caption.LastIndexOf(')');
                    int length = closeParen - openParen - 1;
                    if (length > 3 && openParen > -1)
                    {
                        port = caption.Substring(openParen+1,length);
                    }

                    // Both checks are independent and use Contains, so one device ID could update
                    // either record. If several devices match, the last one seen supplies the
                    // port.
                    if (id.Contains(s_intuiKeyboard.HwId))
                    {
                        s_intuiKeyboard.PortName = port;
                        intuiKeyboardFound = true;
                    }
                    if (id.Contains(s_dczKeyboard.HwId))
                    {
                        s_dczKeyboard.PortName = port;
                        dczKeyboardFound = true;
                    }
                }
            }
            
            // A keyboard not seen this poll gets an empty port; this raises its change flag only
            // if it was connected before.
            if (!intuiKeyboardFound)
                s_intuiKeyboard.PortName = string.Empty;
            
            if (!dczKeyboardFound)
                s_dczKeyboard.PortName = string.Empty;
        }

        /// <summary>
        /// Blocks until the current pass, including its WMI query and one-second sleep, finishes.
        /// The port is released only after the thread has ended, so the listener cannot create a
        /// new handler afterwards. The handler field itself is left set.
        /// </summary>
        public void Stop()
        {
            m_continue = false;
            m_listener.Join();

            if (m_keyboardHandler != null)
                m_keyboardHandler.RemoveSerialPortForKbd();
        } 
        #endregion
    }
}
