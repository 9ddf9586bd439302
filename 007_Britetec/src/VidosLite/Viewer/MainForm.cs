/*
 * Keeps a full-screen video wall viewer under watch and builds the form that hosts its layout.
 * SuicideOnBrainDeath has a Windows Forms timer that stamps a heartbeat on the UI thread every 100
 * ms. A worker thread checks how old that stamp is, and whether the process is responding, then
 * logs state changes and kills the process once 20 s pass without a sign of life. A second worker
 * drains a bounded in-memory log queue. RebootOnClockFreeze pushes callbacks onto a control's
 * thread and reboots the machine when repeated samples of DateTime.Now stop changing. MainForm
 * sizes itself to one screen, hosts a LayoutManager and starts one shared watchdog per process.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Britetec.VidosLite.Viewer
{
    /// <summary>
    /// Must be constructed on a thread that runs a message loop, because Windows Forms timer ticks
    /// are delivered through that thread's messages; a blocked loop stops the heartbeat.
    /// </summary>
    public class SuicideOnBrainDeath
    {
        private System.Windows.Forms.Timer m_timer = null;
        private System.Threading.Thread m_thread = null;
        private System.Threading.Thread m_loggingThread = null;
        /// <summary>
        /// Read by both worker threads each pass; once Stop sets it, each loop exits within about
        /// one 100 ms sleep.
        /// </summary>
        private volatile bool m_stop = false;
        /// <summary>
        /// Guards only m_lastBrainActivityTime, which the UI thread writes and the watchdog thread
        /// reads.
        /// </summary>
        private object m_mutex = new object();
        private System.DateTime m_lastBrainActivityTime = System.DateTime.MinValue;
        /// <summary>
        /// Read and written only by the watchdog thread in Run.
        /// </summary>
        private System.DateTime m_lastBrainResponseTime = System.DateTime.MinValue;
        private object m_logMutex = new object();
        /// <summary>
        /// Parallel to m_logMessages: index i of both lists describes the same entry, so every add
        /// and remove is made on both lists together.
        /// </summary>
        private System.Collections.Generic.List<Britetec.Util.Logger.LogType> m_logTypes = new System.Collections.Generic.List<Britetec.Util.Logger.LogType>();
        private System.Collections.Generic.List<string> m_logMessages = new System.Collections.Generic.List<string>();
        /// <summary>
        /// The last reported states, so each change is logged or acted on only once rather than on
        /// every pass.
        /// </summary>
        private bool m_brainIsDying = false;
        private bool m_brainIsDead = false;


        public SuicideOnBrainDeath()
        {
            Log(Britetec.Util.Logger.LogType.Information, "Starting internal watchdog for main thread");
            // Both threads use default settings, so they are foreground threads and run until Stop
            // sets m_stop.
            m_thread = new System.Threading.Thread(this.Run);
            m_thread.Start();
            m_loggingThread = new System.Threading.Thread(this.RunLogWriter);
            m_loggingThread.Start();
            m_timer = new System.Windows.Forms.Timer();
            // While the UI loop pumps, the heartbeat age stays near 100 ms; it only grows when
            // that thread is blocked.
            m_timer.Interval = 100;
            m_timer.Tick += new System.EventHandler(this.Timer_Tick);
            m_timer.Start();
        }


        private void Timer_Tick(object sender, System.EventArgs e)
        {
            System.DateTime now = System.DateTime.Now;
            lock (m_mutex)
            {
                m_lastBrainActivityTime = now;
            }
        }


        /// <summary>
        /// Nulls m_timer, so a second call would throw; log messages still queued when the writer
        /// loop ends are not written.
        /// </summary>
        public void Stop()
        {
            m_timer.Stop();
            m_timer.Tick -= new System.EventHandler(this.Timer_Tick);
            m_timer.Dispose();
            m_timer = null;
            m_stop = true;
        }


        /// <summary>
        /// Formats only when arguments are given, so a message containing braces but no arguments
        /// is passed through unchanged; the queue keeps the newest 100 entries, so a 101st entry
        /// removes index 0 from both lists.
        /// </summary>
        private void Log(Britetec.Util.Logger.LogType type, string format, params object[] args)
        {
            string s;
            if (args.Length > 0)
            {
                s = string.Format(format, args);
            }
            else
            {
                s = format;
            }
            lock (m_logMutex)
            {
                m_logTypes.Add(type);
                m_logMessages.Add(s);
                while (m_logMessages.Count > 100)
                {
                    m_logTypes.RemoveAt(0);
                    m_logMessages.RemoveAt(0);
                }
            }
        }


        private void Run()
        {
            while (!m_stop)
            {
                System.DateTime now = System.DateTime.Now;
                double brainActivityTimer = 0;
                lock (m_mutex)
                {
                    // The timer may not have ticked yet; seeding with now keeps the first gap at
                    // zero instead of measuring from DateTime.MinValue.
                    if (m_lastBrainActivityTime == System.DateTime.MinValue)
                    {
                        m_lastBrainActivityTime = now;
                    }
                    brainActivityTimer = (now - m_lastBrainActivityTime).TotalMilliseconds;
                }
                double brainResponseTimer = 0;
                if (m_lastBrainResponseTime == System.DateTime.MinValue)
                {
                    m_lastBrainResponseTime = now;
                }
                brainResponseTimer = (now - m_lastBrainResponseTime).TotalMilliseconds;
                // Because each pass sleeps 100 ms, this runs on nearly every pass; a responding
                // process resets the timer, and otherwise it keeps growing from the last time a
                // response was seen.
                if (brainResponseTimer > 2)
                {
                    // Mono always answers Responding with false, so there only the heartbeat counts.
                    if (System.Type.GetType("Mono.Runtime") != null || System.Diagnostics.Process.GetCurrentProcess().Responding)
                    {
                        brainResponseTimer = 0;
                        m_lastBrainResponseTime = now;
                    }
                    else
                    {
                        Log(Britetec.Util.Logger.LogType.Error, "Brain does not respond");
                    }
                }
                // The worse of the two signals decides. For example, a heartbeat 300 ms old and no
                // response for 6000 ms give 6000, which is past the 5000 ms dying threshold but
                // below the 20000 ms death threshold.
                double elapsedBrainTimer = System.Math.Max(brainActivityTimer, brainResponseTimer);
                bool brainIsDying = (elapsedBrainTimer > 5000);
                bool brainIsDead = (elapsedBrainTimer > 20000);
                if (brainIsDying != m_brainIsDying)
                {
                    if (brainIsDying)
                    {
                        Log(Britetec.Util.Logger.LogType.Error, "Brain death is about to occur soon, elapsed time is {0}ms", elapsedBrainTimer);
                    }
                    else
                    {
                        Log(Britetec.Util.Logger.LogType.Information, "Recovered before brain death!");
                    }
                    m_brainIsDying = brainIsDying;
                }
                if (brainIsDead != m_brainIsDead)
                {
                    if (brainIsDead)
                    {
                        // Reaching 20000 ms ends the process outright; no further logging is done
                        // on this path.
                        System.Diagnostics.Process currentProcess = System.Diagnostics.Process.GetCurrentProcess();
                        if (currentProcess != null)
                        {
                            currentProcess.Kill();
                        }
                    }
                    else
                    {
                        Log(Britetec.Util.Logger.LogType.Information, "Recovered from brain death!");
                    }
                    m_brainIsDead = brainIsDead;
                }
                System.Threading.Thread.Sleep(100);
            }
        }


        /// <summary>
        /// Swaps the whole batch out under the lock and writes it outside the lock, so Log callers
        /// never wait on Britetec.Util.Logger.
        /// </summary>
        private void RunLogWriter()
        {
            Britetec.Util.Logger.LogType[] logTypes = null;
            string[] logMessages = null;
            while (!m_stop)
            {
                lock (m_logMutex)
                {
                    if (m_logMessages.Count > 0)
                    {
                        logTypes = m_logTypes.ToArray();
                        logMessages = m_logMessages.ToArray();
                        m_logTypes.Clear();
                        m_logMessages.Clear();
                    }
                }
                if (logMessages != null)
                {
                    for (int i=0; i<logMessages.Length; i++)
                    {
                        Britetec.Util.Logger.Log(logTypes[i], logMessages[i]);
                    }
                    // Setting these back to null marks the batch as written, so an empty pass
                    // writes nothing.
                    logTypes = null;
                    logMessages = null;
                }
                System.Threading.Thread.Sleep(100);
            }
        }
    }




    /// <summary>
    /// Detects a frozen system clock by sampling DateTime.Now from a control's UI thread and
    /// rebooting the machine after repeated unchanged samples.
    /// </summary>
    public class RebootOnClockFreeze
    {
        private System.Windows.Forms.Control m_syncronizationObject = null;
        private System.Threading.Thread m_thread = null;
        private volatile bool m_stop = false;
        /// <summary>
        /// Changed only inside CallbackSync, which Invoke runs on the control's thread, so it is
        /// never touched from two threads at once.
        /// </summary>
        private System.Int64 m_count = 0;
        /// <summary>
        /// Counts consecutive samples in which the clock has not moved; any moving sample resets it
        /// to zero.
        /// </summary>
        private System.Int64 m_freezeCount = 0;
        private System.DateTime m_previousSystemTime = System.DateTime.MinValue;
        private delegate void CallbackDelegate();
        private CallbackDelegate m_callbackSync = null;


        /// <summary>
        /// Invoke needs the control's handle, so the control must be created before the worker
        /// loop's first call.
        /// </summary>
        public RebootOnClockFreeze(System.Windows.Forms.Control syncronizationObject)
        {
            m_syncronizationObject = syncronizationObject;
            m_callbackSync = new CallbackDelegate(this.CallbackSync);
            m_thread = new System.Threading.Thread(this.Run);
            m_thread.Priority = System.Threading.ThreadPriority.Lowest;
            m_thread.Start();
        }


        public void Stop()
        {
            m_stop = true;
        }


        private void Run()
        {
            // Failure to lower the priority is ignored, and the loop runs at whatever priority the
            // thread has.
            try
            {
                if (System.Threading.Thread.CurrentThread.Priority != System.Threading.ThreadPriority.Lowest)
                {
                    System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Lowest;
                }
            }
            catch
            {
            }
            // Invoke blocks until the callback has run on the UI thread, so the loop runs only as
            // fast as that thread handles each call, and it has no sleep of its own.
            while (!m_stop)
            {
                m_syncronizationObject.Invoke(m_callbackSync);
            }
        }


        private void CallbackSync()
        {
            m_count++;
            // The clock is sampled every 512 callbacks, or every 64 once a freeze has been seen.
            // For example, after the first unchanged sample, the next check comes 64 calls later.
            if ((m_count == 512) || ((m_freezeCount > 0) && (m_count == 64)))
            {
                m_count = 0;
                System.DateTime now = System.DateTime.Now;
                if (now == m_previousSystemTime)
                {
                    m_freezeCount++;
                    Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Error, "Clock freeze has been detected ({0}), going to reboot soon if it does not recover", m_freezeCount);
                    // After the 16th consecutive unchanged sample, the command interpreter named
                    // by ComSpec runs shutdown /r /f /t 0, an immediate forced restart.
                    if (m_freezeCount == 16)
                    {
                        System.Diagnostics.Process process = new System.Diagnostics.Process();
                        process.StartInfo.FileName = System.Environment.GetEnvironmentVariable("ComSpec");
                        process.StartInfo.Arguments = "/c shutdown /r /f /t 0";
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.RedirectStandardOutput = true;
                        process.StartInfo.Verb = "runas";
                        process.StartInfo.CreateNoWindow = true;
                        process.Start();
                    }
                }
                else
                {
                    m_freezeCount = 0;
                    m_previousSystemTime = now;
                }
            }
        }
    }




    public class MainForm : Form
    {
        /// <summary>
        /// Takes the LayoutManager of the first MainForm built and is never replaced by later
        /// forms.
        /// </summary>
        public static Control GlobalSynchronizationObject = null;
        /// <summary>
        /// Shared by every MainForm, so a process has at most one heartbeat watchdog.
        /// </summary>
        private static SuicideOnBrainDeath s_suicideOnBrainDeath = null;
        [DllImport("user32.dll", EntryPoint = "SendNotifyMessageA", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Ansi)]
        static extern int SendNotifyMessage(int hwnd, int wMsg, int wParam, int lParam);
        public LayoutManager LayoutManagerInstance = null;
        /// <summary>
        /// The screen's bounds set both the form and the layout size; lineId, suppressConnects and
        /// debugMode go to LayoutManager, and a debugMode of 0 also turns the watchdog on.
        /// </summary>
        public MainForm(Screen screen, int lineId, bool suppressConnects, uint debugMode)
        {
            // Set up double buffering

            this.SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint, true);
            this.UpdateStyles();
            this.BackColor = Color.FromArgb(57, 57, 74);

            // Set icon

            StartPosition = FormStartPosition.Manual;
            Assembly thisExe = System.Reflection.Assembly.GetAssembly(typeof(MainForm));
            // GetManifestResourceStream returns null when no resource has this name, so the icon
            // must be embedded under exactly this name.
            System.IO.Stream file = thisExe.GetManifestResourceStream("Britetec.VidosLite.Viewer.viewer.ico");
            this.Icon = new Icon(file);
            MyMessageBox.DefaultIcon = this.Icon;
            this.Paint += new PaintEventHandler(MainForm_Paint);

            // Create instance of monitor wall manager

            if (LayoutManager.TemperatureInfo == null)
            {
                // Set only if still unset, so every form's LayoutManager shares the first
                // temperature source copied from MainStartup.
                LayoutManager.TemperatureInfo = MainStartup.TemperatureInfo;
            }
            this.LayoutManagerInstance = new LayoutManager(screen.Bounds, lineId, this, suppressConnects, debugMode);
            this.LayoutManagerInstance.Dock = System.Windows.Forms.DockStyle.Fill;
            this.LayoutManagerInstance.Name = "LayoutManager";
            this.LayoutManagerInstance.Size = new System.Drawing.Size(screen.Bounds.Width, screen.Bounds.Height);
            this.LayoutManagerInstance.TabIndex = 0;
            this.LayoutManagerInstance.Text = "LayoutManager";

            // Set up form

            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(screen.Bounds.Width, screen.Bounds.Height);
            this.Controls.Add(this.LayoutManagerInstance);
            this.ForeColor = System.Drawing.Color.White;
            this.FormBorderStyle = FormBorderStyle.None;
            this.KeyPreview = true;

            // Create GlobalSynchronizationObject if required

            if (GlobalSynchronizationObject == null)
            {
                GlobalSynchronizationObject = this.LayoutManagerInstance;
            }

            // Startup suicideOnBrainDeath

            if (debugMode == 0)
            {
                // Created here so that its timer belongs to this form's UI thread, and created
                // once even when several forms are built.
                if (s_suicideOnBrainDeath == null)
                {
                    s_suicideOnBrainDeath = new SuicideOnBrainDeath();
                }
            }

            // Paint

            Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Trace, "Initiating redraw in main form {0} constructor", lineId);
            this.LayoutManagerInstance.InitiateRedraw();
        }
        /// <summary>
        /// Hands painting to the layout's redraw rather than drawing on the form itself.
        /// </summary>
        private void MainForm_Paint(object sender, PaintEventArgs e)
        {
            this.OnPaint(e);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Trace, "Initiating redraw in main form {0} OnPaint", LayoutManagerInstance.LineId);
            this.LayoutManagerInstance.InitiateRedraw();
        }
        /// <summary>
        /// Disconnects each LayoutTile among the active controls and skips the other controls; it
        /// also stops the shared watchdog, which affects all forms, not only this one.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (LayoutManagerInstance != null)
            {
                for (int i=0; i<LayoutManagerInstance.ActiveControls.Count; i++)
                {
                    LayoutTile tile = LayoutManagerInstance.ActiveControls[i] as LayoutTile;
                    if (tile != null)
                    {
                        tile.Disconnect();
                    }
                }
            }
            if (s_suicideOnBrainDeath != null)
            {
                s_suicideOnBrainDeath.Stop();
                s_suicideOnBrainDeath = null;
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// With KeyPreview set, this form sees key presses before its child controls do, but it
        /// adds nothing to the base handling.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
        }
    }
}
