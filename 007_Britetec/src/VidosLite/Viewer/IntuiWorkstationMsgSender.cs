/*
 * Sends messages to a serial workstation keyboard one at a time and reads its replies on a worker
 * thread. IntuiWorkstationMsgSender keeps at most one send running through the delegate's
 * BeginInvoke. Further messages wait in a queue, and CmdCompleted starts the next one, so frames
 * never overlap. For messages that expect a reply, each send waits on ResponseEvent with a growing
 * timeout over up to four tries. IntuiKeyboardMsgPollThread reads serial data, answers handshakes
 * through the sender, passes responses and key events to the driver, and forwards raw data in
 * transparent mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Britetec.VidosLite.Viewer
{
    internal class IntuiWorkstationMsgSender
    {
        readonly private IntuiKeyboardHandler m_intuiKeyboardHandler;
        readonly private int m_responseTimeoutMilliSecs;
        /// <summary>
        /// Non-null while a send is running. It is read and written only under m_synchObject, so it
        /// decides whether a new message starts at once or is queued.
        /// </summary>
        IAsyncResult m_asyncResult;

        // Intui Keyboard Message Queue
        readonly private Action<IntuiKeyboardMsg> m_kbMsgActionDelegate;
        private readonly Queue<IntuiKeyboardMsg> m_kbMessages = new Queue<IntuiKeyboardMsg>();
        private readonly object m_synchObject = new object();

        /// <summary>
        /// Built once and reused for every handshake acknowledgement.
        /// </summary>
        private readonly IntuiKeyboardMsg m_handshakeAck;

        private const int c_maxTries = 4;

        /// <summary>
        /// A waiting send succeeds only when another thread sets this event. SendKbMessages resets
        /// it before each message that expects a reply, so an earlier signal is not taken as the
        /// reply.
        /// </summary>
        public AutoResetEvent ResponseEvent { get; private set; }
        public Boolean TerminalMode { get; set; }
        public KeyboardHandler IntuiKbdHandler { get { return m_intuiKeyboardHandler; } }

        public IntuiWorkstationMsgSender(IntuiKeyboardHandler intuiKeyboardHandler,
                                         int responseTimeoutMilliSecs)
        {
            m_intuiKeyboardHandler = intuiKeyboardHandler;
            m_responseTimeoutMilliSecs = responseTimeoutMilliSecs;
            m_handshakeAck = new IntuiKeyboardMsg(IntuiKeyboardMsg.MsgType.WsHandShakeAck).Append((byte) 0);

            ResponseEvent = new AutoResetEvent(false);
            m_kbMsgActionDelegate = SendKbMessages;
            m_asyncResult = null;
            TerminalMode = false;
        }

        public void Send(IntuiKeyboardMsg msg)
        {
            // Ordinary messages are dropped unless TerminalMode is on. Handshake acknowledgements
            // skip this check.
            if (msg == null || !TerminalMode)
                return;

            AddMessage(msg);
        }

        public void SendHandshakeAck()
        {
            AddMessage(m_handshakeAck);
        }

        private void AddMessage(IntuiKeyboardMsg msg)
        {
            lock (m_synchObject)
            {
                // Starts a send at once when idle, otherwise queues the message. The lock keeps
                // this decision consistent with CmdCompleted clearing the flag.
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
            // Runs when a send finishes. It either chains the next queued message, keeping arrival
            // order, or marks the sender idle.
            lock (m_synchObject)
            {
                if (m_kbMessages.Count > 0)
                {
                    var msg = m_kbMessages.Dequeue();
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
                ResponseEvent.Reset();
            }

            // Each timeout grows by the base value: with 500 ms the waits are 500, 1000, 1500 and
            // 2000 ms. A failed write still uses up an attempt, without waiting.
            var localTimeoutMilliSecs = m_responseTimeoutMilliSecs;
            for (var attempt = 1; attempt <= c_maxTries; attempt++)
            {
                if (!WriteSerialData(keyboardMsg))
                {
                    // Error message was output in WriteSerialData
                    continue;
                }

                if (!keyboardMsg.HasResponse)
                    break;

                // On an AutoResetEvent, a successful wait also clears the signal.
                if (ResponseEvent.WaitOne(localTimeoutMilliSecs, false))
                    break;

                var error = string.Format("{0}msec response timeout for workstation keyboard, msg[{1}], try({2})", localTimeoutMilliSecs, keyboardMsg, attempt);
                if (attempt == c_maxTries)
                {
                    Console.WriteLine("Error: " + error);
                    break;
                }
                Console.WriteLine("Warning: " + error);
                localTimeoutMilliSecs += m_responseTimeoutMilliSecs;
            }
        }

        private bool WriteSerialData(IntuiKeyboardMsg keyboardMsg)
        {
            try
            {
                // In transparent data mode, nothing is written and the send counts as successful.
                if (!m_intuiKeyboardHandler.TransparentDataMode())
                    m_intuiKeyboardHandler.WriteSerialData(keyboardMsg.GetRawMessage, 0, keyboardMsg.RawMessageLength);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Warning! Keyboard message : {0}", keyboardMsg);
                Console.WriteLine("Error! Sending message to keyboard failed", ex);
                return false;
            }
            return true;
        }
    }

    internal class IntuiKeyboardMsgPollThread
    {
        public enum State { Init, Started, Stopped };

        private readonly IIntuiKeyboardDriver m_kbEventHandler;
        private readonly IntuiKeyboardHandler m_keyboardHandler;
        private readonly IntuiWorkstationMsgSender m_msgSender;
        /// <summary>
        /// Wait between read passes, in milliseconds. Stop also waits up to twice this value for
        /// the thread.
        /// </summary>
        private readonly int m_idleTime = 0;
        public State ActualState { get; private set; }

        private Thread m_workerThread = null;
        private readonly ManualResetEvent m_stopEvent = new ManualResetEvent(false);

        public IntuiKeyboardMsgPollThread(IntuiWorkstationMsgSender msgSender,
                                          IntuiKeyboardHandler keyboardHandler,
                                          IIntuiKeyboardDriver kbEventHandler,
                                          int idleTime) 
        {
            m_msgSender = msgSender;
            m_idleTime = idleTime;
            m_keyboardHandler = keyboardHandler;
            m_kbEventHandler = kbEventHandler;
            ActualState = State.Init;
        }

        private void ThreadLoop()
        {
            var msgParser = new KeyboardMsgParser();

            var doEnd = false;
            // Each pass first waits up to m_idleTime on the stop event, so a Stop ends the loop
            // after at most one wait plus the current read.
            while (!doEnd && !m_stopEvent.WaitOne(m_idleTime, false))
            {
                var data = m_keyboardHandler.ReadSerialData(); // call returns after SerialPort.ReadTimeout with null data, if no data was available

                if (m_keyboardHandler.TransparentDataMode())
                {
                    // Raw data goes to listeners with a one-based keyboard number.
                    if(data != null)
                        IntuiKeyboardHandler.FireTransparentDataReceived(data, (UInt16) (m_keyboardHandler.IndexZeroBased + 1));
                }
                else
                {
                    // One read may yield several messages or none, and the inner loop handles all
                    // of them.
                    msgParser.AddNewData(data);
                    var msg = msgParser.GetNextMessage();

                    while (!doEnd && msg != null)
                    {
                        if (msg.IsHandshake)
                        {
                            m_msgSender.SendHandshakeAck();
                        }
                        else if (msg.IsResponse)
                        {
                            m_kbEventHandler.OnResponse(msg);
                        }
                        else
                        {
                            if (msg.IsKeyboardEvent)
                                m_kbEventHandler.OnKeyboardEvent(msg);

                            // sometimes OnKeyboardEvents take longer than m_idleTime ms. The we don't want to enqueue
                            // all messages until the timeout fires again
                            doEnd = m_stopEvent.WaitOne(0, false);
                        }
                        msg = msgParser.GetNextMessage();
                    }
                }
            }
        }

        public void Start()
        {
            // Start works only from Init. After Stop the state is Stopped, and the thread cannot
            // be started again.
            if (ActualState == State.Init)
            {
                m_workerThread = new Thread(ThreadLoop);
                m_workerThread.Name = "KeyboardMsgPollThread";
                m_workerThread.IsBackground = true;
                m_workerThread.Start();
                ActualState = State.Started;
            }
        }

        public void Stop()
        {
            if (ActualState == State.Started)
            {
                m_stopEvent.Set();
                // Waits at most twice the idle time. The state becomes Stopped even if the thread
                // is still running.
                m_workerThread.Join(m_idleTime * 2);
                ActualState = State.Stopped;
            }
        }
    }
}
