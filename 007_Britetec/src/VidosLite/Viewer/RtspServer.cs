/*
 * Serves encoded video from a native encoder library to RTSP clients over TCP, one listening port
 * per instance, while all instances share one native hook per line and encoder pair. An async
 * accept loop creates a ConnectSession for each client, and its OnInitialized handler files the
 * session under its pair, registers the static native callback when the shared reference count for
 * that pair rises from zero, and fetches and caches the stream's profile, level, SPS and PPS.
 * Native code then calls the static callback, which passes each frame to every live server; each
 * server splits the length-prefixed buffer into RTP packets and queues a Frame. A dedicated
 * streamer thread dequeues frames and sends them, with periodic RTCP sender reports, to the newest
 * two sessions of the pair. Start begins both loops, and BeginAbort followed by WaitForAbortEnd
 * stops them.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

using Britetec.Util;

namespace Britetec.VidosLite.Viewer
{
    /// <summary>
    /// Instances share the static proxy tables and server list, so every method that touches them
    /// takes its lock; where both are held the order is m_serverMutex first, then
    /// s_rtspStreamerProxyMutex.
    /// </summary>
    public class RtspServer
    {
        /// <summary>
        /// The add call registers a callback for one line and encoder pair, the get call fills
        /// caller-supplied SPS and PPS buffers up to the given maximum lengths and reports the real
        /// lengths, and the notify call passes the count of sessions, across all servers, that use
        /// the pair.
        /// </summary>
        [DllImport("unmanaged.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool addRtspStreamerProxyToVocs(int lineId, int encoderId, RtspStreamerProxyCallbackHandler callbackHandler);
        [DllImport("unmanaged.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool getVocsSessionDescription(int lineId, int encoderId, out uint profileIdc, out uint profileIop, out uint level,
            IntPtr sps, uint spsMaxLength, out uint spsLength, IntPtr pps, uint ppsMaxLength, out uint ppsLength);
        [DllImport("unmanaged.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool removeRtspStreamerProxyFromVocs(int lineId, int encoderId);
        [DllImport("unmanaged.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void notifyRtspStreamerProxyReferenceCount(int lineId, int encoderId, uint referenceCount);

        /// <summary>
        /// Sizes the per-server tables from the largest line and encoder ids so that ids index them
        /// directly; for example lineIds {0, 2} and encoderIds {1} give 3 by 2 tables, and unused
        /// slots are filled as well. Every pair starts out needing a key frame, and with an RTCP
        /// due time of MinValue so that the first frame for a pair resets it at once.
        /// </summary>
        public RtspServer(SortedDictionary<string, string> credentials, int[] lineIds, int[] encoderIds, int port, bool useTls)
        {
            m_credentials = credentials;
            m_lineIds = lineIds;
            m_encoderIds = encoderIds;
            m_port = port;
            m_useTls = useTls;
            // The flag is static, so each new server overwrites it for all servers.
            s_debug = ((MainStartup.GetDebugMode() & (uint)DebugModeType.ExtendedLogging) != 0);
            int maxLineId = GetMaxValue(m_lineIds);
            int maxEncoderId = GetMaxValue(m_encoderIds);
            m_connectSessions = new List<ConnectSession>[maxLineId + 1, maxEncoderId + 1];
            m_keyFrameRequired = new bool[maxLineId + 1, maxEncoderId + 1];
            m_nextRtcpSenderReportDueTimes = new DateTime[maxLineId + 1, maxEncoderId + 1];
            for (int lineId = 0; lineId <= maxLineId; lineId++)
            {
                for (int encoderId = 0; encoderId <= maxEncoderId; encoderId++)
                {
                    m_connectSessions[lineId, encoderId] = new List<ConnectSession>();
                    m_keyFrameRequired[lineId, encoderId] = true;
                    m_nextRtcpSenderReportDueTimes[lineId, encoderId] = DateTime.MinValue;
                }
            }
            // Same lock order as the session handlers: server mutex, then proxy mutex.
            lock (m_serverMutex)
            {
                lock (s_rtspStreamerProxyMutex)
                {
                    // The static arrays are built by the first server and grown, keeping their
                    // contents, when a later server has larger ids.
                    RtspStreamerProxyCallbackHandler[,] oldHandlers = s_rtspStreamerProxyCallbackHandlers;
                    int[,] oldCounts = s_sessionsReferenceCount;
                    SessionDescriptionInfo[,] oldDescriptions = s_sessionDescriptions;
                    if (oldHandlers == null || oldHandlers.GetLength(0) <= maxLineId || oldHandlers.GetLength(1) <= maxEncoderId)
                    {
                        int lineCount = Math.Max(maxLineId + 1, oldHandlers == null ? 0 : oldHandlers.GetLength(0));
                        int encoderCount = Math.Max(maxEncoderId + 1, oldHandlers == null ? 0 : oldHandlers.GetLength(1));
                        s_rtspStreamerProxyCallbackHandlers = new RtspStreamerProxyCallbackHandler[lineCount, encoderCount];
                        s_sessionsReferenceCount = new int[lineCount, encoderCount];
                        s_sessionDescriptions = new SessionDescriptionInfo[lineCount, encoderCount];
                        for (int lineId = 0; lineId < lineCount; lineId++)
                        {
                            for (int encoderId = 0; encoderId < encoderCount; encoderId++)
                            {
                                bool existing = oldHandlers != null && lineId < oldHandlers.GetLength(0) && encoderId < oldHandlers.GetLength(1);
                                s_rtspStreamerProxyCallbackHandlers[lineId, encoderId] = existing ? oldHandlers[lineId, encoderId] : null;
                                s_sessionsReferenceCount[lineId, encoderId] = existing ? oldCounts[lineId, encoderId] : 0;
                                s_sessionDescriptions[lineId, encoderId] = existing ? oldDescriptions[lineId, encoderId] : null;
                            }
                        }
                    }
                }
            }
            // From here the server receives frames from the static callback, even before Start,
            // whenever a session on any server has hooked that pair; such frames wait in the queue
            // until the streamer thread runs.
            lock (s_rtspServers)
                s_rtspServers.Add(this);
            Logger.Log(Logger.LogType.Info, "Creating rtsp server (port {0}, {1})", m_port, (m_useTls ? "transport encryption" : "not encrypted"));
        }

        /// <summary>
        /// Linear scan for the largest value; a single-element array returns that element, and an
        /// empty one returns Int32.MinValue.
        /// </summary>
        private int GetMaxValue(int[] values)
        {
            int max = Int32.MinValue;
            foreach (int value in values)
            {
                if (max < value)
                    max = value;
            }
            return max;
        }

        /// <summary>
        /// Does nothing while either loop is still running, which includes the time after
        /// BeginAbort until both have exited. The flags are raised before the port opens so that
        /// Active reports true at once; if opening fails, both are cleared and the server stays
        /// inactive.
        /// </summary>
        public void Start()
        {
            if (m_serverRunning || m_running)
                return;
            Logger.Log(Logger.LogType.Info, "Starting rtsp server (port {0})", m_port);
            m_abort = false;
            m_serverRunning = true;
            m_running = true;
            try
            {
                m_endPoint = new IPEndPoint(IPAddress.Any, m_port);
                m_listener = new TcpListener(m_endPoint);
                m_listener.Start();
                m_cancellationTokenSource = new CancellationTokenSource();
                // The token only keeps the task from being scheduled; once RunServer is running,
                // it stops through m_abort and the stopped listener.
                m_asyncServerTask = Task.Run(() => RunServer(), m_cancellationTokenSource.Token);
                m_thread = new Thread(new ThreadStart(Run));
                m_thread.Start();

            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogType.Error, "Failed to start rtsp server (port {0}): {1}", m_port, e.Message);
                m_serverRunning = false;
                m_running = false;
            }
        }

        /// <summary>
        /// True until both the accept loop and the streamer thread have cleared their flags.
        /// </summary>
        public bool Active
        {
            get
            {
                return m_running || m_serverRunning;
            }
        }

        /// <summary>
        /// Signals both loops and returns without waiting. Setting the event wakes the streamer
        /// thread from its 500 ms wait, and stopping the listener makes the pending accept throw,
        /// which the accept loop treats as the end because m_abort is already set. Errors from
        /// cancelling, such as a source that is already null after an earlier call or without
        /// Start, are swallowed.
        /// </summary>
        public void BeginAbort()
        {
            Logger.Log(Logger.LogType.Info, "Aborting rtsp server (port {0})", m_port);
            m_abort = true;
            // Out of the list, the server gets no more native frames.
            lock (s_rtspServers)
                s_rtspServers.Remove(this);
            m_autoResetEvent.Set();
            if (m_listener != null)
                m_listener.Stop();
            try
            {
                m_cancellationTokenSource.Cancel();
                m_cancellationTokenSource.Dispose();
                m_cancellationTokenSource = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// BeginAbort must come first; otherwise the loops keep running and this polling loop,
        /// which checks every 50 ms, does not end.
        /// </summary>
        public void WaitForAbortEnd()
        {
            Logger.Log(Logger.LogType.Info, "Waiting for rtsp server (port {0}) abort", m_port);
            while (Active)
            {
                Thread.Sleep(50);
            }
            m_listener = null;
            m_endPoint = null;
            Logger.Log(Logger.LogType.Info, "Rtsp server (port {0}) aborted", m_port);
        }

        /// <summary>
        /// Accepts one client at a time. A new ConnectSession is only wired to the three handlers
        /// here and does not enter the session tables until its OnInitialized reports a line and
        /// encoder. An accept error while m_abort is clear is logged and the loop goes on.
        /// </summary>
        private async Task RunServer()
        {
            Logger.Log(Logger.LogType.Info, "Starting rtsp server (port {0}) listener thread", m_port);
            while (true)
            {
                if (m_abort)
                {
                    break;
                }
                try
                {
                    TcpClient client = await m_listener.AcceptTcpClientAsync();
                    Logger.Log(Logger.LogType.Info, "New tcp client at rtsp server (port {0})", m_port);
                    // A client accepted during abort gets no session.
                    if (m_abort)
                    {
                        break;
                    }
                    ConnectSession connectSession = new ConnectSession(m_credentials, client, m_useTls);
                    Logger.Log(Logger.LogType.Info, "New connect session with id {0} at rtsp server (port {1})", connectSession.Id, m_port);
                    connectSession.OnInitialized += new ConnectSession.OnInitializedDelegate(Session_OnInitialized);
                    connectSession.OnFirstPlay += new ConnectSession.OnFirstPlayDelegate(Session_OnFirstPlay);
                    connectSession.OnClosed += new ConnectSession.OnClosedDelegate(Session_OnClosed);
                }
                catch (Exception e)
                {
                    if (m_abort)
                    {
                        break;
                    }
                    Logger.Log(Logger.LogType.Warning, "Issue in rtsp server (port {0}) listener: {1}", m_port, e.Message);
                }
            }
            m_serverRunning = false;
            Logger.Log(Logger.LogType.Info, "Rtsp server (port {0}) listener thread has stopped", m_port);
        }

        /// <summary>
        /// Runs once per session, so it unsubscribes itself first. On success it adds the session
        /// to its pair's list, takes a shared reference on the pair's native proxy and gives the
        /// session the cached stream description. If the proxy cannot be added, the session is
        /// taken out of the list again and its other subscriptions are dropped.
        /// </summary>
        private unsafe void Session_OnInitialized(bool success, ConnectSession connectSession)
        {
            if (connectSession != null)
                connectSession.OnInitialized -= new ConnectSession.OnInitializedDelegate(Session_OnInitialized);
            if (success)
            {
                Logger.Log(Logger.LogType.Info, "Successful initialization of a new connect session {0} at rtsp server (port {1}) for line {2}, encoder {3}", connectSession.Id, m_port, connectSession.LineId, connectSession.EncoderId);
                lock (m_serverMutex)
                {
                    List<ConnectSession> connectSessions = m_connectSessions[connectSession.LineId, connectSession.EncoderId];
                    connectSessions.Add(connectSession);
                    Logger.Log(Logger.LogType.Info, "Number of active rtsp sessions (port {0}) for line {1}, encoder {2} is now {3}", m_port, connectSession.LineId, connectSession.EncoderId, connectSessions.Count);
                    // All sessions stay in the list, but Run serves only the newest two and closes
                    // the older ones on the next frame for the pair.
                    if (connectSessions.Count > 2)
                        Logger.Log(Logger.LogType.Warning, "Too many active rtsp sessions (port {0}) for line {1}, encoder {2}, only the latest 2 sessions will be served with video rtp packets", m_port, connectSession.LineId, connectSession.EncoderId);
                    lock (s_rtspStreamerProxyMutex)
                    {
                        if (s_sessionsReferenceCount[connectSession.LineId, connectSession.EncoderId] == 0)
                        {
                            Logger.Log(Logger.LogType.Info, "Adding rtsp streamer proxy to vocs (port {0}) for line {1}, encoder {2}", m_port, connectSession.LineId, connectSession.EncoderId);
                            // Keeping the delegate in a static cell keeps it reachable while
                            // native code may call it; the cell is cleared only when the count
                            // returns to zero.
                            s_rtspStreamerProxyCallbackHandlers[connectSession.LineId, connectSession.EncoderId] = RtspStreamerProxyCallback;
                            if (addRtspStreamerProxyToVocs(connectSession.LineId, connectSession.EncoderId, s_rtspStreamerProxyCallbackHandlers[connectSession.LineId, connectSession.EncoderId]))
                            {
                                Logger.Log(Logger.LogType.Info, "Successfully added rtsp streamer proxy to vocs (port {0}) for line {1}, encoder {2}, reference count is 1", m_port, connectSession.LineId, connectSession.EncoderId);
                                s_sessionsReferenceCount[connectSession.LineId, connectSession.EncoderId] = 1;
                                notifyRtspStreamerProxyReferenceCount(connectSession.LineId, connectSession.EncoderId, (uint)s_sessionsReferenceCount[connectSession.LineId, connectSession.EncoderId]);
                            }
                            else
                            {
                                Logger.Log(Logger.LogType.Error, "Failed to hook on rtp packet source in new connect session {0} at rtsp server (port {1}) for line {2}, encoder {3}", connectSession.Id, m_port, connectSession.LineId, connectSession.EncoderId);
                                // After a failed add, the remove call and the cleared cell undo
                                // any partial registration; the count stays zero and success
                                // becomes false, so the session is rolled back below.
                                removeRtspStreamerProxyFromVocs(connectSession.LineId, connectSession.EncoderId);
                                s_rtspStreamerProxyCallbackHandlers[connectSession.LineId, connectSession.EncoderId] = null;
                                success = false;
                            }
                        }
                        else
                        {
                            s_sessionsReferenceCount[connectSession.LineId, connectSession.EncoderId]++;
                            Logger.Log(Logger.LogType.Info, "Re-used rtsp streamer proxy at vocs (port {0}) for line {1}, encoder {2}, reference count is now {3}", m_port, connectSession.LineId, connectSession.EncoderId, s_sessionsReferenceCount[connectSession.LineId, connectSession.EncoderId]);
                            notifyRtspStreamerProxyReferenceCount(connectSession.LineId, connectSession.EncoderId, (uint)s_sessionsReferenceCount[connectSession.LineId, connectSession.EncoderId]);
                        }
                        // Zero here means the add just failed, so no description is fetched.
                        if (s_sessionsReferenceCount[connectSession.LineId, connectSession.EncoderId] > 0)
                        {
                            // Fetched once per pair and cached for all servers; later sessions
                            // reuse it, and it is not cleared when the proxy is removed.
                            if (s_sessionDescriptions[connectSession.LineId, connectSession.EncoderId] == null)
                            {
                                // Retries every 100 ms until a little over 3 s have passed. Both
                                // locks stay held during the retries, so this server's streamer
                                // thread and the session handlers of every server wait meanwhile.
                                // On timeout the cell stays null and the session is given null.
                                DateTime dtStart = DateTime.Now;
                                while (true)
                                {
                                    byte[] sps = new byte[256];
                                    // fixed pins each 256-byte array so native code can write
                                    // through the raw pointer, and the array length is passed as
                                    // the maximum.
                                    fixed (byte* pSps = sps)
                                    {
                                        byte[] pps = new byte[256];
                                        fixed (byte* pPps = pps)
                                        {
                                            uint profileIdc, profileIop, level, spsLength, ppsLength;
                                            if (getVocsSessionDescription(connectSession.LineId, connectSession.EncoderId, out profileIdc, out profileIop, out level, new IntPtr(pSps), (uint)sps.Length, out spsLength, new IntPtr(pPps), (uint)pps.Length, out ppsLength))
                                            {
                                                Logger.Log(Logger.LogType.Info, "Successfully retrieved session description (port {0}) for line {1}, encoder {2}. Profile idc is {3}, profile iop is {4}, level is {5}, sps length is {6}, pps length is {7}", m_port, connectSession.LineId, connectSession.EncoderId, profileIdc, profileIop, level, spsLength, ppsLength);
                                                SetSessionDescription(connectSession.LineId, connectSession.EncoderId, profileIdc, profileIop, level, sps, spsLength, pps, ppsLength);
                                                break;
                                            }
                                        }
                                    }
                                    if ((DateTime.Now - dtStart).TotalSeconds > 3)
                                    {
                                        Logger.Log(Logger.LogType.Error, "Finally failed to retrieve session description after 3s in new connect session {0} at rtsp server (port {1}) for line {2}, encoder {3}", connectSession.Id, m_port, connectSession.LineId, connectSession.EncoderId);
                                        break;
                                    }
                                    Logger.Log(Logger.LogType.Warning, "Failed to retrieve session description in new connect session {0} at rtsp server (port {1}) for line {2}, encoder {3}. Trying again in 100ms", connectSession.Id, m_port, connectSession.LineId, connectSession.EncoderId);
                                    Thread.Sleep(100);
                                }
                            }
                            connectSession.SetSessionDescription(s_sessionDescriptions[connectSession.LineId, connectSession.EncoderId]);
                        }
                    }
                    // Only the failed-add path reaches this point with success false, and there
                    // the count was never incremented, so no reference is released.
                    if (!success)
                    {
                        Logger.Log(Logger.LogType.Error, "Failed initialization of a new connect session at rtsp server (port {0}) for line {1}, encoder {2}", m_port, connectSession.LineId, connectSession.EncoderId);
                        connectSessions.Remove(connectSession);
                        connectSession.OnFirstPlay -= new ConnectSession.OnFirstPlayDelegate(Session_OnFirstPlay);
                        connectSession.OnClosed -= new ConnectSession.OnClosedDelegate(Session_OnClosed);
                    }
                }
            }
            else
            {
                // With a null session there is nothing to unsubscribe and no ids to report.
                if (connectSession == null)
                    Logger.Log(Logger.LogType.Error, "Failed initialization of a new connect session at rtsp server (port {0})", m_port);
                else
                {
                    Logger.Log(Logger.LogType.Error, "Failed initialization of a new connect session at rtsp server (port {0}) for line {1}, encoder {2}", m_port, connectSession.LineId, connectSession.EncoderId);
                    connectSession.OnFirstPlay -= new ConnectSession.OnFirstPlayDelegate(Session_OnFirstPlay);
                    connectSession.OnClosed -= new ConnectSession.OnClosedDelegate(Session_OnClosed);
                }
            }
        }

        /// <summary>
        /// Copies only the reported lengths into arrays of that exact size; for example an
        /// spsLength of 25 gives a 25-byte Sps taken from the front of the 256-byte buffer. The
        /// result goes into the static cache, so the caller holds the proxy mutex.
        /// </summary>
        private void SetSessionDescription(int lineId, int encoderId, uint profileIdc, uint profileIop, uint level, byte[] sps, uint spsLength, byte[] pps, uint ppsLength)
        {
            SessionDescriptionInfo sessionDescriptionInfo = new SessionDescriptionInfo();
            sessionDescriptionInfo.ProfileIdc = profileIdc;
            sessionDescriptionInfo.ProfileIop = profileIop;
            sessionDescriptionInfo.Level = level;
            sessionDescriptionInfo.Sps = new byte[(int)spsLength];
            Array.Copy(sps, 0, sessionDescriptionInfo.Sps, 0, sessionDescriptionInfo.Sps.Length);
            sessionDescriptionInfo.Pps = new byte[(int)ppsLength];
            Array.Copy(pps, 0, sessionDescriptionInfo.Pps, 0, sessionDescriptionInfo.Pps.Length);
            s_sessionDescriptions[lineId, encoderId] = sessionDescriptionInfo;
        }

        /// <summary>
        /// On a session's first PLAY, marks the pair as needing a key frame so that the next frame
        /// callback reports it to native code. The handler removes itself, so later PLAY requests
        /// do not repeat this.
        /// </summary>
        private void Session_OnFirstPlay(ConnectSession connectSession)
        {
            Logger.Log(Logger.LogType.Info, "First play request for connect session {0} at rtsp server (port {1}) for line {2}, encoder {3}", connectSession.Id, m_port, connectSession.LineId, connectSession.EncoderId);
            connectSession.OnFirstPlay -= new ConnectSession.OnFirstPlayDelegate(Session_OnFirstPlay);
            m_keyFrameRequired[connectSession.LineId, connectSession.EncoderId] = true;
        }

        /// <summary>
        /// Undoes OnInitialized: removes the session from its pair's list and releases its share of
        /// the native proxy. The check keeps the count from going below zero, and when it reaches
        /// zero the proxy is removed and the delegate cell is cleared. For example, two viewers
        /// closing in turn move the count from 2 to 1 to 0, and only the second close removes the
        /// proxy.
        /// </summary>
        private void Session_OnClosed(ConnectSession connectSession)
        {
            Logger.Log(Logger.LogType.Info, "Closed connect session {0} at rtsp server (port {1}) for line {2}, encoder {3}", connectSession.Id, m_port, connectSession.LineId, connectSession.EncoderId);
            connectSession.OnFirstPlay -= new ConnectSession.OnFirstPlayDelegate(Session_OnFirstPlay);
            connectSession.OnClosed -= new ConnectSession.OnClosedDelegate(Session_OnClosed);
            lock (m_serverMutex)
            {
                List<ConnectSession> connectSessions = m_connectSessions[connectSession.LineId, connectSession.EncoderId];
                connectSessions.Remove(connectSession);

                lock (s_rtspStreamerProxyMutex)
                {
                    if (s_sessionsReferenceCount[connectSession.LineId, connectSession.EncoderId] > 0)
                    {
                        s_sessionsReferenceCount[connectSession.LineId, connectSession.EncoderId]--;
                        Logger.Log(Logger.LogType.Info, "Rtsp streamer proxy at vocs (port {0}) for line {1}, encoder {2} no longer needed by this session, reference count has dropped to {3}", m_port, connectSession.LineId, connectSession.EncoderId, s_sessionsReferenceCount[connectSession.LineId, connectSession.EncoderId]);
                        notifyRtspStreamerProxyReferenceCount(connectSession.LineId, connectSession.EncoderId, (uint)s_sessionsReferenceCount[connectSession.LineId, connectSession.EncoderId]);
                        if (s_sessionsReferenceCount[connectSession.LineId, connectSession.EncoderId] == 0)
                        {
                            Logger.Log(Logger.LogType.Info, "Rtsp streamer proxy at vocs (port {0}) for line {1}, encoder {2} no longer needed by any session, removing proxy from vocs", m_port, connectSession.LineId, connectSession.EncoderId);
                            removeRtspStreamerProxyFromVocs(connectSession.LineId, connectSession.EncoderId);
                            s_rtspStreamerProxyCallbackHandlers[connectSession.LineId, connectSession.EncoderId] = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes the oldest queued frame, of any pair, and sends it while holding the server mutex.
        /// The loop waits on the event for up to 500 ms only when the queue was empty, so a backlog
        /// is drained without pauses.
        /// </summary>
        private void Run()
        {
            Logger.Log(Logger.LogType.Info, "Starting rtsp server (port {0}) streamer thread", m_port);
            while (true)
            {
                if (m_abort)
                {
                    break;
                }
                Frame frame = null;
                try
                {
                    lock (m_framesMutex)
                    {
                        if (m_frames.Count > 0)
                        {
                            frame = m_frames[0];
                            m_frames.RemoveAt(0);
                        }
                    }
                    if (m_abort)
                    {
                        break;
                    }
                    if (frame != null)
                    {
                        lock (m_serverMutex)
                        {
                            List<ConnectSession> connectSessions = m_connectSessions[frame.LineId, frame.EncoderId];
                            if (connectSessions.Count > 0)
                            {
                                int lastIndex = connectSessions.Count - 1;
                                // Picks the newest two sessions: with 3 sessions lastIndex is 2
                                // and firstIndex is 1, so indices 1 and 2 are served and index 0
                                // is closed; with 1 session both indices are 0 and nothing is
                                // closed.
                                int firstIndex = Math.Max(0, lastIndex - 1);
                                List<ConnectSession> servedSessions = connectSessions.GetRange(firstIndex, lastIndex - firstIndex + 1);
                                // Closed sessions leave the list later through OnClosed, after
                                // this lock is released.
                                foreach (ConnectSession olderSession in connectSessions.GetRange(0, firstIndex))
                                    olderSession.Close();
                                List<byte[]> data = new List<byte[]>();
                                DateTime now = DateTime.Now;
                                // Each pair's sender reports go out at random intervals of 5 to 9
                                // whole seconds, since Random.Next excludes the upper bound.
                                // Sessions still waiting for their first key frame, or with
                                // reports suppressed, are skipped.
                                if (now > m_nextRtcpSenderReportDueTimes[frame.LineId, frame.EncoderId])
                                {
                                    m_nextRtcpSenderReportDueTimes[frame.LineId, frame.EncoderId] = now + TimeSpan.FromSeconds(m_random.Next(5, 10));
                                    foreach (ConnectSession connectSession in servedSessions)
                                    {
                                        if ((!connectSession.WaitingForInitialKeyFrame) && !connectSession.SuppressRtcpSenderReports)
                                        {
                                            InterleavedRtcpSenderReportPacket interleavedRtcpSenderReportPacket = InterleavedRtcpSenderReportPacket.Create(connectSession.Ssrc, frame.CaptureTime, frame.CaptureTime90kHz, connectSession.RtpPacketCount, connectSession.RtpPacketPayloadByteCount);
                                            connectSession.SendRtcpSenderReport(interleavedRtcpSenderReportPacket.Data);
                                        }
                                    }
                                }
                                uint payloadByteCount = 0;
                                // The packet list is built once and shared by every served
                                // session; payloadByteCount is the sum of the packets' payload
                                // sizes and is passed along with them.
                                foreach (InterleavedRtpPacket interleavedRtpPacket in frame.InterleavedRtpPackets)
                                {
                                    payloadByteCount += interleavedRtpPacket.PayloadByteCount;
                                    data.Add(interleavedRtpPacket.Data);
                                }
                                foreach (ConnectSession connectSession in servedSessions)
                                {
                                    // A session waiting for its first key frame gets a sender
                                    // report right before that key frame, ahead of the periodic
                                    // schedule.
                                    if (connectSession.WaitingForInitialKeyFrame && !connectSession.SuppressRtcpSenderReports && frame.IsKeyFrame)
                                    {
                                        InterleavedRtcpSenderReportPacket interleavedRtcpSenderReportPacket = InterleavedRtcpSenderReportPacket.Create(connectSession.Ssrc, frame.CaptureTime, frame.CaptureTime90kHz, connectSession.RtpPacketCount, connectSession.RtpPacketPayloadByteCount);
                                        connectSession.SendRtcpSenderReport(interleavedRtcpSenderReportPacket.Data);
                                    }
                                    // A failed send closes the session; its read loop then ends and
                                    // OnClosed removes it from this list once the lock is free.
                                    if (!connectSession.SendVideoFrame(data, payloadByteCount, frame.IsKeyFrame))
                                        connectSession.Close();
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    if (m_abort)
                    {
                        break;
                    }
                    Logger.Log(Logger.LogType.Warning, "Issue in rtsp server (port {0}) streamer thread: {1}", m_port, e.Message);
                }
                // After an exception the frame may be non-null, in which case the loop goes on at
                // once without waiting.
                if (frame == null)
                    m_autoResetEvent.WaitOne(500);
            }
            m_running = false;
            Logger.Log(Logger.LogType.Info, "Rtsp server (port {0}) streamer thread has stopped", m_port);
        }

        /// <summary>
        /// One encoded frame as it passes from the native callback to the streamer thread: its
        /// pair, its capture times, its key-frame flag and the RTP packets built from its NAL
        /// units. Id numbers frames in creation order across all servers.
        /// </summary>
        private class Frame
        {
            private static UInt64 s_instanceCount = 0;

            public Frame(int lineId, int encoderId, DateTime captureTime, uint captureTime90kHz, bool isKeyFrame)
            {
                Id = s_instanceCount++;
                LineId = lineId;
                EncoderId = encoderId;
                CaptureTime = captureTime;
                CaptureTime90kHz = captureTime90kHz;
                IsKeyFrame = isKeyFrame;
                InterleavedRtpPackets = new List<InterleavedRtpPacket>();
            }

            public UInt64 Id
            {
                get;
                private set;
            }

            public int LineId
            {
                get;
                private set;
            }

            public int EncoderId
            {
                get;
                private set;
            }

            public DateTime CaptureTime
            {
                get;
                private set;
            }

            public uint CaptureTime90kHz
            {
                get;
                private set;
            }

            public bool IsKeyFrame
            {
                get;
                private set;
            }

            public List<InterleavedRtpPacket> InterleavedRtpPackets
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// Bit 0 of flags marks a key frame. The int result is the summed queue backlog, made
        /// negative when a key frame is pending and this frame is not one.
        /// </summary>
        public delegate int RtspStreamerProxyCallbackHandler(int lineId, int encoderId, IntPtr data, uint length, double captureTimeS, uint captureTime90kHz, uint flags);

        /// <summary>
        /// Runs on the native caller's thread. It converts the capture time, given in seconds since
        /// 2000-01-01, so that 86400.5 becomes 2000-01-02 00:00:00.5, then passes the frame to
        /// every registered server and combines their answers. Example: two servers with 3 and 2
        /// queued frames, one of them wanting a key frame, return -5 for a non-key frame and 5 for
        /// a key frame; a sum of zero gives -1 so the result stays negative.
        /// </summary>
        private static int RtspStreamerProxyCallback(int lineId, int encoderId, IntPtr data, uint length, double captureTimeS, uint captureTime90kHz, uint flags)
        {
            DateTime captureTime = Y2K + TimeSpan.FromSeconds(captureTimeS);
            bool isKeyFrame = (flags & 1) != 0;
            if (s_debug)
                Logger.Log(Logger.LogType.Debug, "New encoded {0}frame with length {1} and timestamp {2} from line {3}, encoder {4}", (isKeyFrame ? "key " : ""), length, GenericLogger.GetTimeStamp(captureTime), lineId, encoderId);
            int numFramesWaitingForTransmissionSum = 0;
            bool keyFrameAlreadyRequired = false;
            lock (s_rtspServers)
            {
                foreach (RtspServer rtspServer in s_rtspServers)
                {
                    int numFramesWaitingForTransmission;
                    bool keyFrameRequired;
                    rtspServer.RtspStreamerProxyCallback(lineId, encoderId, data, length, captureTime, captureTime90kHz, isKeyFrame, out numFramesWaitingForTransmission, out keyFrameRequired);
                    numFramesWaitingForTransmissionSum += numFramesWaitingForTransmission;
                    keyFrameAlreadyRequired |= keyFrameRequired;
                }
            }
            if (keyFrameAlreadyRequired && !isKeyFrame) // we trigger the server to normal mode and drop this unrequired frame, otherwise we keep serving the queue at maximum speed until a new key frame is delivered to us
            {
                if (numFramesWaitingForTransmissionSum > 0)
                    return -numFramesWaitingForTransmissionSum;
                else
                    return -1;
            }
            else
                return numFramesWaitingForTransmissionSum;
        }

        /// <summary>
        /// Parses a buffer of NAL units, each preceded by a 4-byte length read in native byte
        /// order, into RTP packets. Example: a length of 14 with a first prefix of 6 leaves 10
        /// bytes, 6 are copied, 4 remain, and the loop stops because 4 bytes cannot hold another
        /// prefix with data. A zero or oversized prefix ends parsing, but the units already read
        /// are kept, and the frame is queued even if it has no packets.
        /// </summary>
        private void RtspStreamerProxyCallback(int lineId, int encoderId, IntPtr data, uint length, DateTime captureTime, uint captureTime90kHz, bool isKeyFrame, out int numFramesWaitingForTransmission, out bool keyFrameRequired)
        {
            keyFrameRequired = false;
            numFramesWaitingForTransmission = 0;
            // Ids beyond this server's tables are ignored, because the static callback passes
            // every frame to servers that may cover fewer lines or encoders.
            if (length > 4 && lineId < m_keyFrameRequired.GetLength(0) && encoderId < m_keyFrameRequired.GetLength(1))
            {
                Frame frame = new Frame(lineId, encoderId, captureTime, captureTime90kHz, isKeyFrame);
                IntPtr ptr = data;
                int nalUnitLeft = (int)length;
                // Only the first packet of the frame carries the header extension with the capture
                // time.
                bool supplyTimestamp = true;
                while (nalUnitLeft > 4)
                {
                    int nalUnitLength = Marshal.ReadInt32(ptr);
                    ptr += 4;
                    nalUnitLeft -= 4;
                    if ((nalUnitLeft >= nalUnitLength) && (nalUnitLength > 0))
                    {
                        byte[] buffer = new byte[nalUnitLength];
                        Marshal.Copy(ptr, buffer, 0, nalUnitLength);
                        ptr += nalUnitLength;
                        nalUnitLeft -= nalUnitLength;
                        RtpPacket rtpPacket = new RtpPacket(buffer);
                        rtpPacket.SetPayloadType(RtspStreamPayloadType); // video is mapped to dynamic payload type
                        InterleavedRtpPacket interleavedRtpPacket = null;
                        if (supplyTimestamp)
                        {
                            supplyTimestamp = false;
                            interleavedRtpPacket = InterleavedRtpPacket.CreateWithHeaderExtension(rtpPacket);
                            interleavedRtpPacket.SetOnvifHeaderExtensionTimestamp(frame.CaptureTime);
                        }
                        else
                            interleavedRtpPacket = InterleavedRtpPacket.Create(rtpPacket);
                        frame.InterleavedRtpPackets.Add(interleavedRtpPacket);
                    }
                    else
                        break;
                }
                // Reading and clearing the key-frame flag under the frame mutex means a pending
                // request is reported once, on the next frame for the pair. The backlog returned
                // counts this server's queued frames for all pairs.
                lock (m_framesMutex)
                {
                    m_frames.Add(frame);
                    numFramesWaitingForTransmission = m_frames.Count;
                    keyFrameRequired = m_keyFrameRequired[lineId, encoderId];
                    m_keyFrameRequired[lineId, encoderId] = false;
                }
                // Wakes the streamer thread if it is waiting on an empty queue.
                m_autoResetEvent.Set();
            }
        }

        /// <summary>
        /// Guards the three static tables below; where m_serverMutex is also needed, that one is
        /// taken first.
        /// </summary>
        private static object s_rtspStreamerProxyMutex = new object();
        /// <summary>
        /// These tables are indexed [lineId, encoderId] and shared by every server; the count is
        /// the number of initialized sessions, across all servers, that use the pair's native
        /// proxy.
        /// </summary>
        private static RtspStreamerProxyCallbackHandler[,] s_rtspStreamerProxyCallbackHandlers = null;
        private static int[,] s_sessionsReferenceCount = null;
        private static SessionDescriptionInfo[,] s_sessionDescriptions = null;
        /// <summary>
        /// Servers that receive native frames; the list object is also its own lock. A server joins
        /// in the constructor and leaves in BeginAbort.
        /// </summary>
        private static List<RtspServer> s_rtspServers = new List<RtspServer>();
        private static bool s_debug = false;
        /// <summary>
        /// Signalled when a frame is queued and on abort; auto-reset, so one wait consumes one
        /// signal.
        /// </summary>
        private AutoResetEvent m_autoResetEvent = new AutoResetEvent(false);
        /// <summary>
        /// Cleared by the streamer thread when it exits; m_serverRunning is cleared by the accept
        /// loop, and Active reads both.
        /// </summary>
        private volatile bool m_running = false;
        private object m_framesMutex = new object();
        private Thread m_thread = null;

        private volatile bool m_abort = false;
        private int m_port = 0;
        private bool m_useTls = false;
        const byte RtspStreamPayloadType = 96; // video is mapped to dynamic payload type 
        private int[] m_lineIds = null;
        private int[] m_encoderIds = null;
        private SortedDictionary<string, string> m_credentials = null;
        private Task m_asyncServerTask = null;
        private CancellationTokenSource m_cancellationTokenSource = null;
        private volatile bool m_serverRunning = false;
        /// <summary>
        /// Guards the per-pair session lists and the RTCP due times.
        /// </summary>
        private object m_serverMutex = new object();
        /// <summary>
        /// Set per pair by the constructor and on a session's first PLAY; read and cleared under
        /// m_framesMutex when a frame for the pair is queued.
        /// </summary>
        private bool[,] m_keyFrameRequired = null;
        /// <summary>
        /// FIFO of frames for all pairs, appended on the native callback thread and drained by Run,
        /// both under m_framesMutex.
        /// </summary>
        private List<Frame> m_frames = new List<Frame>();
        private IPEndPoint m_endPoint = null;
        private TcpListener m_listener = null;
        private List<ConnectSession>[,] m_connectSessions = null;
        private DateTime[,] m_nextRtcpSenderReportDueTimes = null;
        /// <summary>
        /// Seeded from the clock and used only to space RTCP sender reports.
        /// </summary>
        private Random m_random = new Random((int)DateTime.Now.Ticks);
        /// <summary>
        /// Epoch of the native capture time in seconds; the DateTime values derived from it have
        /// Unspecified kind.
        /// </summary>
        private static DateTime Y2K = new DateTime(2000, 1, 1, 0, 0, 0);
    }
}
