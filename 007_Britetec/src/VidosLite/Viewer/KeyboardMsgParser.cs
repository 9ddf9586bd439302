/*
 * Reassembles keyboard frames from serial bytes and runs the loop that reads them. On every idle
 * period, the poll thread appends whatever Read returns to a KeyboardMsgParser, then drains all
 * complete frames. Handshakes are answered through the sender, and responses and keyboard events
 * go to the driver. Between reads, the parser keeps any unconsumed bytes at the front of a
 * growable buffer.
 */
using System;
using System.Text;

namespace Britetec.VidosLite.Viewer
{
    public class KeyboardMsgParser
    {
        private byte[] buffer;
        private int inBufferUsed;
        private const int initialBufferSize = 8192;

        public string Id { get; set; }

        public KeyboardMsgParser(int sz)
        {
            Id = "Workstation";
            this.buffer = new byte[sz];
        }

        public KeyboardMsgParser() : this(initialBufferSize) { }

        private void IncreaseBuffer(int incSize)
        {
            var b = new byte[this.buffer.Length + incSize];
            Array.Copy(buffer, b, this.buffer.Length);
            this.buffer = b;
        }

        public void AddNewData(byte[] newData)
        {
            if (newData == null || newData.Length == 0) return;
            if (newData.Length + inBufferUsed > this.buffer.Length)
            {   // not enough space
                // The buffer grows by twice the new chunk. For example, 8000 bytes used plus 300
                // new exceeds 8192, so it grows by 600 to 8792.
                IncreaseBuffer(newData.Length * 2);
            }
            Array.Copy(newData, 0, this.buffer, inBufferUsed, newData.Length);
            inBufferUsed += newData.Length;
        }

        /// <summary>
        /// Returns message from Workstation
        /// </summary>
        /// <returns></returns>
        public IntuiKeyboardMsg GetNextMessage()
        {
            // The frame length is the byte at index 1 plus 3; for example, buffer[1] = 4 means a
            // 7-byte frame. When nothing is buffered, inBufferUsed is 0, which is below any such
            // length, so null is returned.
            int frameLength = buffer[1] + 3;
            if (inBufferUsed < frameLength)
            {
                return null;
            }
            // Parsing always starts at offset 0, which is why leftover bytes are shifted to the
            // front below.
            IntuiKeyboardMsg ivcMsg = IntuiKeyboardMsg.CreateFromBuffer(buffer);
            if (ivcMsg == null)
            {
                StringBuilder output = new StringBuilder();
                for (int i = 0; i < inBufferUsed; i++)
                {
                    output.Append(string.Format("0x{0:X} ", buffer[i]));
                }
                Console.WriteLine("Invalid keyboard message for {0} data: {1}", Id, output.ToString());
                // All buffered bytes are discarded, not just one frame, so parsing restarts with
                // the next data read.
                inBufferUsed = 0;
                return null;
            }
            if (inBufferUsed == frameLength)
            {
                inBufferUsed = 0; // we've consumed all the data.
            }
            else
            {
                inBufferUsed -= frameLength;
                // Leftover bytes move to the front. For example, with 10 bytes buffered and a
                // 7-byte frame, the remaining 3 bytes are copied to offset 0.
                Array.Copy(buffer, frameLength, buffer, 0, inBufferUsed);
            }

            return ivcMsg;
        }
    }

    /// <summary>
    /// Thread polls new data available on communication channel.
    /// If new data available then received.
    /// </summary>
    internal class KeyboardMsgPollThread
    {
        #region Members
        private readonly System.Threading.ManualResetEvent m_stopEvent = new System.Threading.ManualResetEvent(false);
        private readonly int m_idleTime;
        private System.Threading.Thread m_workerThread;
        private readonly IIntuiKeyboardDriver m_kbEventHandler;
        private readonly IntuiKeyboardHandler m_keyboardHandler;
        private readonly WorkstationMsgSender m_msgSender;

        public enum State
        {
            Init,           //KbdMsgPollThread was created, but not started
            Started,        //When started at IntuiWorkstationKeyboard
            Stopped         //When stopped at IntuiWorkstationKeyboard
        }

        public State ActualState { get; private set; }
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="msgSender"></param>
        /// <param name="keyboardHandler"></param>
        /// <param name="kbEventHandler"></param>
        /// <param name="idleTime"></param>
        public KeyboardMsgPollThread(WorkstationMsgSender msgSender, IntuiKeyboardHandler keyboardHandler, IIntuiKeyboardDriver kbEventHandler, int idleTime)
        {
            m_msgSender = msgSender;
            m_idleTime = idleTime;
            m_keyboardHandler = keyboardHandler;
            m_kbEventHandler = kbEventHandler;
            ActualState = State.Init;
        }
        #endregion

        #region ThreadLoop()

        private void ThreadLoop()
        {
            var kbProtocolParser = new KeyboardMsgParser();

            bool stop = false;
            // Each pass waits the idle time on the stop event. A set event ends the loop;
            // otherwise the timeout leads to a read.
            while (!stop && !m_stopEvent.WaitOne(m_idleTime, false))
            {
                kbProtocolParser.AddNewData(m_keyboardHandler.Read());

                var msg = kbProtocolParser.GetNextMessage();
                while (!stop && msg != null)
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
                        if(msg.IsKeyboardEvent)
                        {
                            m_kbEventHandler.OnKeyboardEvent(msg);
                        }
                        
                        // The stop event is checked after each message that is neither a handshake
                        // nor a response. A stop during a burst therefore ends the loop without
                        // draining the remaining frames.
                        stop = m_stopEvent.WaitOne(0, false);

                    }

                    msg = kbProtocolParser.GetNextMessage();
                }
            }
        }

        #endregion

        #region Start()
        public void Start()
        {
            // Starting works only from Init, so a stopped instance cannot be restarted and a new
            // one has to be created.
            if (ActualState == State.Init)
            {
                m_workerThread = new System.Threading.Thread(ThreadLoop);
                m_workerThread.Name = "KeyboardMsgPollThread";
                // A background thread does not keep the process alive if Stop is never called.
                m_workerThread.IsBackground = true;
                m_workerThread.Start();

                ActualState = State.Started;
            }
        }
        #endregion

        #region Stop()
        public void Stop()
        {
            if (ActualState == State.Started)
            {
                m_stopEvent.Set();
                // The join is bounded. ActualState becomes Stopped even if the thread is still
                // running when the wait ends.
                m_workerThread.Join(m_idleTime * 2);

                ActualState = State.Stopped;
            }
        }
        #endregion
    }
}
