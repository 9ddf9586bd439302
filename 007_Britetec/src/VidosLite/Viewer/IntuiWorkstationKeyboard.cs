/*
 * WorkstationMsgSender sends frames to the keyboard one at a time on a thread-pool thread. It
 * queues frames that arrive while a send is in progress, and retries frames that expect a
 * response. IntuiWorkstationKeyboard.Create gives one sender to both the driver and the poll
 * thread, so handshake acknowledgements and other frames share a single FIFO queue. Create then
 * starts polling, and Dispose stops the poll thread.
 */
using System;
using System.Collections.Generic;

namespace Britetec.VidosLite.Viewer
{
    internal class WorkstationMsgSender
    {
        private readonly IntuiKeyboardHandler m_kbConnection;
        private readonly int m_responseTimeoutMilliSecs;
        private IAsyncResult m_asyncResult;
        private readonly Action<IntuiKeyboardMsg> m_kbMsgActionDelegate;
        private readonly IntuiKeyboardMsg m_handshakeAck;

        private const int c_maxTries = 4;
        private readonly Queue<IntuiKeyboardMsg> m_kbMessages = new Queue<IntuiKeyboardMsg>();
        private readonly object m_synchObject = new object();

        public System.Threading.AutoResetEvent ResponseEvent { get; private set; }
        /// <summary>
        /// Send checks this flag; the locker clears it when a TerminalModeExited message arrives.
        /// </summary>
        public bool TerminalMode { get; set; }
        public KeyboardHandler IntuiConnection { get { return m_kbConnection; } }

        public WorkstationMsgSender(IntuiKeyboardHandler kbConnection, int responseTimeoutMilliSecs)
        {
            m_kbConnection = kbConnection;
            m_responseTimeoutMilliSecs = responseTimeoutMilliSecs;
            
            // This acknowledgement frame is built once and reused for every handshake.
            m_handshakeAck = new IntuiKeyboardMsg(IntuiKeyboardMsg.MsgType.KeyboardHandshakeAckDigital)
                            .Append(0x00);

            ResponseEvent = new System.Threading.AutoResetEvent(false);
            m_kbMsgActionDelegate = SendKbMessages;
            m_asyncResult = null;
            TerminalMode = false;
        }

        public void Send(IntuiKeyboardMsg msg)
        {
            // A message sent outside terminal mode is dropped without being queued.
            if (msg == null || !TerminalMode) return;
            AddMessage(msg);
        }

        public void SendHandshakeAck()
        {
            // Bypasses the TerminalMode check that Send applies, so acknowledgements go out in
            // either mode.
            AddMessage(m_handshakeAck);
        }

        private void AddMessage(IntuiKeyboardMsg msg)
        {
            lock (m_synchObject)
            {
                // A non-null m_asyncResult means a send is in flight. Checking it and enqueuing
                // under the same lock as CmdCompleted means each message is either started now or
                // picked up when the current send finishes.
                if (m_asyncResult == null)
                {
                    m_asyncResult = m_kbMsgActionDelegate.BeginInvoke(msg, CmdCompleted, null);
                }
                else
                {
                    m_kbMessages.Enqueue(msg);
                }
            }
        }

        private void CmdCompleted(IAsyncResult asResult)
        {
            lock (m_synchObject)
            {
                if(m_kbMessages.Count>0)
                {
                    IntuiKeyboardMsg msg = m_kbMessages.Dequeue();
                    // Each send starts the next one from its completion callback, so at most one
                    // frame is on the wire at a time, in FIFO order.
                    m_asyncResult = m_kbMsgActionDelegate.BeginInvoke(msg, CmdCompleted, null);
                }
                else
                {
                    m_asyncResult = null;
                }
            }
        }

        private void SendKbMessages(IntuiKeyboardMsg keyboardMsg)
        {
            keyboardMsg.CalcFrame();
            if (keyboardMsg.HasResponse)
            {
                // The event is reset before the first write so that a signal left over from an
                // earlier exchange is not taken as this frame's response.
                ResponseEvent.Reset();
            }

            int respTimeout = m_responseTimeoutMilliSecs;
            int respCounter = 1;
            // Up to four attempts, and a failed write also uses up an attempt. Each timeout raises
            // the wait by the base timeout; with the 250 ms base used by Create, the waits are
            // 250, 500, 750 and 1000 ms. After the fourth timeout an error is logged and the frame
            // is dropped.
            while (respCounter <= c_maxTries)
            {
                if(!SafeWrite(keyboardMsg))
                {
                    respCounter++;
                    continue;
                }

                if (keyboardMsg.HasResponse)
                {
                    if (!ResponseEvent.WaitOne(respTimeout, false))
                    {
                        string warningText = string.Format("{0}msec response timeout for workstation keyboard, msg[{1}], try({2})", respTimeout, keyboardMsg, respCounter);
                        if (respCounter == c_maxTries)
                        {
                            Console.WriteLine("Error: " + warningText);
                            return;
                        }
                        else
                        {
                            Console.WriteLine("Warning: " + warningText);
                        }
                        respTimeout += m_responseTimeoutMilliSecs;
                        respCounter++;
                        continue;
                    }
                }

                // A frame that expects no response is finished after its first successful write.
                break;
            }
        }

        private bool SafeWrite(IntuiKeyboardMsg keyboardMsg)
        {
            try
            {
                m_kbConnection.Write(keyboardMsg.GetRawMessage, keyboardMsg.RawMessageLength);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Warning! Keyboard message : {0}", keyboardMsg);
                Console.WriteLine("Error! sending message to keyboard failed", ex);
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// A thread polls for new data available on intui communication channel.
    /// It also sends workstation handshake acknowledgment messages if keyboard connects.
    /// </summary>
    internal class IntuiWorkstationKeyboard
    {
        #region members
        private const int m_keyboardInputTimeout = 5 * 1000; //5 sec.
        private const int m_responseTimeoutMilliSecs = 250; //timeout for response to send frame to keyboard
        /// <summary>
        /// The poll thread waits this long on its stop event between reads.
        /// </summary>
        private const int m_communicationThreadWaitTime = 20; //20 msec. wait time at the end of the threads run
        
        private KeyboardMsgPollThread m_kbMsgPollThread;
        protected IIntuiKeyboardDriver m_keyboardDriver;

        protected bool m_disposed = false;
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="keyboardDriver"></param>
        public IntuiWorkstationKeyboard(IIntuiKeyboardDriver keyboardDriver)
        {
            m_keyboardDriver = keyboardDriver;
        }
        #endregion

        #region Factory method for creating a keyboard on the serial comm. channel

        /// <summary>
        /// Creates a keyboard on the serial communication channel
        /// </summary>
        /// <param name="keyboardHandler"></param>
        /// <returns></returns>
        public static IntuiWorkstationKeyboard Create(IntuiKeyboardHandler keyboardHandler)
        {
            //Create objects
            var msgSender = new WorkstationMsgSender(keyboardHandler, m_responseTimeoutMilliSecs);
            // The driver and the poll thread below receive the same sender, so both feed one
            // queue.
            IntuiKeyboardDriver kbDriver = new IntuiKeyboardDriver(msgSender, keyboardHandler.IpMatrixController);
            var intuiWorkstationKeyboard = new IntuiWorkstationKeyboard(kbDriver);

            //Start with received keyboard message polling thread
            intuiWorkstationKeyboard.m_kbMsgPollThread = new KeyboardMsgPollThread(msgSender, keyboardHandler, kbDriver, m_communicationThreadWaitTime);
            intuiWorkstationKeyboard.m_kbMsgPollThread.Start();

            return intuiWorkstationKeyboard;
        }

        #endregion

        #region SendMessageToKbd()
        public void SendMessageToKbd(IntuiKeyboardMsg msg)
        {
            m_keyboardDriver.SendMessage(msg);
        }
        #endregion

        #region Dispose()

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls harmless. It is set in the finally block, so
            // it is set even if Stop throws.
            if (!m_disposed)
            {
                try
                {
                    if (disposing)
                    {
                        if (m_kbMsgPollThread != null)
                        {
                            // Stop waits at most twice the idle time, 40 ms, for the poll thread
                            // to exit.
                            m_kbMsgPollThread.Stop();
                            m_kbMsgPollThread = null;
                        }
                    }
                }
                finally
                {
                    m_disposed = true;
                }
            }
        }

        #endregion
    }
}
