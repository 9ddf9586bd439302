/*
 * Measures whether the VideoSDK can still decode and render video in real time, by polling the
 * SDK's global statistics at a fixed interval. Each tick reads the counters and averages gathered
 * since the previous tick, resets them in the SDK, and copies them into a StatisticsInfoData
 * snapshot for callers. It then compares render jobs against received frames and, when that result
 * changes, logs it and raises an overload-changed notification. The cached counters, the snapshot
 * and the overload flag are shared under one lock, so snapshot and overload readers can run on
 * other threads.
 */
using System;
using Britetec.Util;

using Bosch.VideoSDK;
using Bosch.VideoSDK.AudioLib;
using Bosch.VideoSDK.CameoLib;
using Bosch.VideoSDK.GCALib;
using Bosch.VideoSDK.StreamItemsLib;
using Bosch.VideoSDK.ONVIFLib;
using System.Windows.Forms;

namespace Britetec.VidosLite.Viewer
{
    /// <summary>
    /// Implements ILoadInfo by overriding its statistics, frame-rate and overload members. It owns
    /// the VideoSDK core it reads from and may own the internal polling timer.
    /// </summary>
    public class LoadChecker : ILoadInfo
    {
        /// <summary>
        /// Holds the internal polling timer while it runs and is null once StopInt has disposed it.
        /// </summary>
        private Timer m_timer = null;
        /// <summary>
        /// The getter reports true once the internal timer is gone. Assigning either true or false
        /// stops and disposes that timer. After that, the caller must call Timer_Tick from its own
        /// timer, or the statistics stop updating.
        /// </summary>
        public bool UseExternalStatisticsTimer { get => (m_timer == null); set => StopInt(); }

        /// <summary>
        /// Statistics are read and reset through this VideoSDK core, which is created in the
        /// constructor and never replaced.
        /// </summary>
        private Core m_core = null;

        /// <summary>
        /// MinValue means no reset has happened yet. ReadStatistics uses that to skip the very
        /// first read.
        /// </summary>
        private DateTime m_statisticsStartSystemTime = DateTime.MinValue;
        /// <summary>
        /// Length of the window that the current counters cover, measured from the last reset to
        /// the last read.
        /// </summary>
        private TimeSpan m_statisticsCollectionTimeSpan = TimeSpan.FromSeconds(0);

        private int m_videoSdkFrameRateLimitHz = 0; // Maximum frame limiting set in VideoSDK

        /// <summary>
        /// The four counters hold the SDK's add counts for one window, not running totals.
        /// </summary>
        private ulong m_numReceivedFrames = 0;
        private ulong m_numRenderJobs = 0;
        private ulong m_numAbortedRenderJobs = 0;
        private ulong m_numFailedDecodingJobs = 0;

        private ulong m_decodingTimeIFramesMs = 0; // Time in ms to decode next I-frame, counted continously
        private ulong m_decodingTimePFramesMs = 0; // Time in ms to decode next P-frame, counted continously
        private ulong m_decodingTimeBFramesMs = 0; // Time in ms to decode next B-frame, counted continously

        private ulong m_decodingLatencyIFramesMs = 0; // Time in ms from start of decoding of an I-frame until identified decoding end
        private ulong m_decodingLatencyPFramesMs = 0; // Time in ms from start of decoding of an P-frame until identified decoding end
        private ulong m_decodingLatencyBFramesMs = 0; // Time in ms from start of decoding of an B-frame until identified decoding end

        private ulong m_decodingRenderLatencyIFramesMs = 0; // Time in ms from start of decoding of an I-frame until start next render job
        private ulong m_decodingRenderLatencyPFramesMs = 0; // Time in ms from start of decoding of an P-frame until start next render job
        private ulong m_decodingRenderLatencyBFramesMs = 0; // Time in ms from start of decoding of an B-frame until start next render job

        /// <summary>
        /// Average render latency over the window, converted to milliseconds.
        /// </summary>
        private ulong m_renderLatencyMs = 0;

        private ulong m_numVideoDecoderInstances = 0; // Number of video decoder instances
        private ulong m_numHardwareDecodersH264 = 0;  // Number of H264 hardware video decoder instances
        private ulong m_numHardwareDecodersH265 = 0;  // Number of H265 hardware video decoder instances

        /// <summary>
        /// Overload state at the last tick. Notifications fire only when it changes.
        /// </summary>
        private bool m_overload = false;
        /// <summary>
        /// Once set by Stop, ticks still read and reset the SDK but no longer publish a snapshot or
        /// evaluate overload.
        /// </summary>
        private bool m_stopped = false;

        private object m_mutex = new object();


        // Statistics collected since the last timer tick

        private StatisticsInfoData m_statisticsInfo = null;
        /// <summary>
        /// Stays null until the first tick that is not stopped. After that it is replaced with a
        /// new object on each tick, never modified in place.
        /// </summary>
        public override StatisticsInfoData StatisticsInfo
        {
            get
            {
                lock (m_mutex)
                {
                    return m_statisticsInfo;
                }
            }
        }

        /// <summary>
        /// Starts polling immediately with the internal timer. checkIntervalMs becomes the timer
        /// interval in milliseconds. videoSdkFrameRateLimitHz is only stored and handed back
        /// through MaxRenderFrameRateFps.
        /// </summary>
        public LoadChecker(int videoSdkFrameRateLimitHz, int checkIntervalMs)
        {
            // Setup (only called once):

            m_videoSdkFrameRateLimitHz = videoSdkFrameRateLimitHz;

            // Create VideoSDK core:

            m_core = new CoreClass();

            // Because the code uses System.Windows.Forms, this is the forms Timer, so Tick runs on
            // the thread that pumps the message loop.
            m_timer = new Timer();
            m_timer.Tick += Timer_Tick;
            m_timer.Interval = checkIntervalMs;

            m_timer.Start();
        }

        /// <summary>
        /// Reports overload when the window saw more than 16 frames and fewer than one render job
        /// per eight received frames. For example, 40 frames give 40 / 8 = 5, so 4 render jobs mean
        /// overload and 5 do not. With 16 frames or fewer, the result is always false. Callers hold
        /// m_mutex or are on the tick path.
        /// </summary>
        private bool GetOverload()
        {
            // Get the overflow status:

            if (m_numReceivedFrames > 16)
            {
                // Integer division truncates the threshold. With 20 frames, 20 / 8 = 2, so
                // overload needs fewer than 2 render jobs.
                if (m_numRenderJobs < m_numReceivedFrames / 8) return true;
            }

            return false;
        }

        /// <summary>
        /// Handles one tick: read, reset, publish the snapshot, then evaluate overload. On the
        /// first tick nothing has been reset yet, so the read is skipped and the published snapshot
        /// holds the zero initial values.
        /// </summary>
        public void Timer_Tick(object sender, EventArgs e) // Called by internal timer tick or by the user from a user timer tick
        {
            // Read all relevant VideoSDK statistics:

            ReadStatistics();
            // The reset must follow the read. It also restarts the window clock, so the next read
            // covers exactly one interval.
            ResetStatistics();

            lock (m_mutex)
            {
                // Returning inside the lock ends the whole method, so a stopped checker never
                // changes m_overload or raises the event.
                if (m_stopped) return;

                // Prepare all available statistics into structure that can be shared with user:

                m_statisticsInfo = new StatisticsInfoData();

                // TotalMilliseconds is truncated here. GetStatistics rounds the same span instead.
                m_statisticsInfo.StatisticsCollectionTimeSpanMs = (int)m_statisticsCollectionTimeSpan.TotalMilliseconds;

                m_statisticsInfo.NumReceivedFrames = (int)m_numReceivedFrames;
                m_statisticsInfo.NumRenderJobs = (int)m_numRenderJobs;
                m_statisticsInfo.NumAbortedRenderJobs = (int)m_numAbortedRenderJobs;
                m_statisticsInfo.NumFailedDecodingJobs = (int)m_numFailedDecodingJobs;

                m_statisticsInfo.DecodingTimeIFramesMs = (int)m_decodingTimeIFramesMs;
                m_statisticsInfo.DecodingTimePFramesMs = (int)m_decodingTimePFramesMs;
                m_statisticsInfo.DecodingTimeBFramesMs = (int)m_decodingTimeBFramesMs;

                m_statisticsInfo.DecodingLatencyIFramesMs = (int)m_decodingLatencyIFramesMs;
                m_statisticsInfo.DecodingLatencyPFramesMs = (int)m_decodingLatencyPFramesMs;
                m_statisticsInfo.DecodingLatencyBFramesMs = (int)m_decodingLatencyBFramesMs;

                m_statisticsInfo.DecodingRenderLatencyIFramesMs = (int)m_decodingRenderLatencyIFramesMs;
                m_statisticsInfo.DecodingRenderLatencyPFramesMs = (int)m_decodingRenderLatencyPFramesMs;
                m_statisticsInfo.DecodingRenderLatencyBFramesMs = (int)m_decodingRenderLatencyBFramesMs;

                m_statisticsInfo.RenderLatencyMs = (int)m_renderLatencyMs;

                m_statisticsInfo.NumVideoDecoderInstances = (int)m_numVideoDecoderInstances;
                m_statisticsInfo.NumHardwareDecodersH264 = (int)m_numHardwareDecodersH264;
                m_statisticsInfo.NumHardwareDecodersH265 = (int)m_numHardwareDecodersH265;
            }

            // Calculate overload state:

            bool overload = GetOverload();

            // Only transitions are acted on. An overload that lasts several ticks logs and
            // notifies once.
            if (overload)
            {
                if (!m_overload)
                {
                    lock (m_mutex)
                    {
                        m_overload = true;
                    }

                    Logger.Log(Logger.LogType.Warning, "Processor overload, real-time decoding and rendering no longer possible, falling back to I-frame decoding mode");

                    FireProcessorOverloadChanged(true);
                }
            }
            else
            {
                if (m_overload)
                {
                    lock (m_mutex)
                    {
                        m_overload = false;
                    }

                    Logger.Log(Logger.LogType.Info, "Recovered from processor overload, real-time decoding and rendering resumes");

                    FireProcessorOverloadChanged(false);
                }
            }
        }

        /// <summary>
        /// Sets the stopped flag before disposing the timer. A tick that has already started still
        /// skips publishing.
        /// </summary>
        public void Stop()
        {
            lock (m_mutex)
            {
                m_stopped = true;
            }

            StopInt();
        }

        /// <summary>
        /// Safe to call repeatedly because m_timer is set to null after disposal. Unhooking the
        /// handler keeps the disposed timer from calling back.
        /// </summary>
        private void StopInt()
        {
            if (m_timer != null)
            {
                m_timer.Stop();
                m_timer.Tick -= Timer_Tick;
                m_timer.Dispose();
                m_timer = null;
            }
        }

        /// <summary>
        /// Any exception from the lookup or from Reset is swallowed, so an unknown statistic name
        /// is simply skipped.
        /// </summary>
        private void ResetStatistic(string name)
        {
            Bosch.VideoSDK.GCALib.IStatistic statistic = null;

            try
            {
                statistic = m_core.GetStatisticsValue(name);
            }
            catch
            {
                statistic = null;
            }

            if (statistic != null)
            {
                try
                {
                    statistic.Reset();
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns 0 whenever the statistic is missing, has no value, or throws.
        /// </summary>
        private ulong ReadStatistic(string name)
        {
            Bosch.VideoSDK.GCALib.IStatistic statistic = null;

            try
            {
                statistic = m_core.GetStatisticsValue(name);
            }
            catch
            {
                statistic = null;
            }

            ulong value = 0;

            if (statistic != null)
            {
                try
                {
                    // Time-type statistics yield their average. All others yield their add count
                    // since the last reset.
                    if (statistic.Type == StatisticTypeEnum.time)
                    {
                        // Avg is cast to double first and then to ulong, so the fractional part is
                        // dropped.
                        if (statistic.Avg != null) value = (ulong)(double)statistic.Avg; // Get average of statistic set
                    }
                    else
                    {
                        if (statistic.Count != null) value = (ulong)statistic.Count; // Get number of add operations since last reset
                    }
                }
                catch
                {
                    value = 0;
                }
            }

            return value;
        }

        /// <summary>
        /// Resets only the mediastream statistics. The three core.decoder counts read in
        /// ReadStatistics are not reset here.
        /// </summary>
        private void ResetStatistics()
        {
            // Reset all statistics:

            ResetStatistic("global.mediastream.video.nbReceivedFrames");
            ResetStatistic("global.mediastream.video.nbRenderJobs");
            ResetStatistic("global.mediastream.video.nbAbortedRenderJobs");
            ResetStatistic("global.mediastream.video.nbFailedDecodingJobs");

            ResetStatistic("global.mediastream.video.decodingTimeIFrames");
            ResetStatistic("global.mediastream.video.decodingTimePFrames");
            ResetStatistic("global.mediastream.video.decodingTimeBFrames");

            ResetStatistic("global.mediastream.video.decodingLatencyIFrames");
            ResetStatistic("global.mediastream.video.decodingLatencyPFrames");
            ResetStatistic("global.mediastream.video.decodingLatencyBFrames");

            ResetStatistic("global.mediastream.video.decodingRenderLatencyIFrames");
            ResetStatistic("global.mediastream.video.decodingRenderLatencyPFrames");
            ResetStatistic("global.mediastream.video.decodingRenderLatencyBFrames");

            ResetStatistic("global.mediastream.video.renderLatency");

            // Marks the start of the next window. It is taken after the resets, so the reset calls
            // themselves are not counted in the window.
            m_statisticsStartSystemTime = DateTime.Now;
        }

        /// <summary>
        /// Runs under the lock, so GetStatistics and StatisticsInfo never see a half-updated set of
        /// values.
        /// </summary>
        private void ReadStatistics()
        {
            // Read out all statistics:

            lock (m_mutex)
            {
                // Before the first reset there is no valid window, so the cached values keep their
                // previous contents.
                if (m_statisticsStartSystemTime>DateTime.MinValue)
                {
                    m_numReceivedFrames = ReadStatistic("global.mediastream.video.nbReceivedFrames");
                    m_numRenderJobs = ReadStatistic("global.mediastream.video.nbRenderJobs");
                    m_numAbortedRenderJobs = ReadStatistic("global.mediastream.video.nbAbortedRenderJobs");
                    m_numFailedDecodingJobs = ReadStatistic("global.mediastream.video.nbFailedDecodingJobs");

                    m_decodingTimeIFramesMs = ReadStatistic("global.mediastream.video.decodingTimeIFrames") / 1000; // Convert microseconds in milliseconds
                    m_decodingTimePFramesMs = ReadStatistic("global.mediastream.video.decodingTimePFrames") / 1000;
                    m_decodingTimeBFramesMs = ReadStatistic("global.mediastream.video.decodingTimeBFrames") / 1000;

                    m_decodingLatencyIFramesMs = ReadStatistic("global.mediastream.video.decodingLatencyIFrames") / 1000;
                    m_decodingLatencyPFramesMs = ReadStatistic("global.mediastream.video.decodingLatencyPFrames") / 1000;
                    m_decodingLatencyBFramesMs = ReadStatistic("global.mediastream.video.decodingLatencyBFrames") / 1000;

                    // These latencies and renderLatency are stored with the same division by 1000
                    // used for the decoding times above.
                    m_decodingRenderLatencyIFramesMs = ReadStatistic("global.mediastream.video.decodingRenderLatencyIFrames") / 1000;
                    m_decodingRenderLatencyPFramesMs = ReadStatistic("global.mediastream.video.decodingRenderLatencyPFrames") / 1000;
                    m_decodingRenderLatencyBFramesMs = ReadStatistic("global.mediastream.video.decodingRenderLatencyBFrames") / 1000;

                    m_renderLatencyMs = ReadStatistic("global.mediastream.video.renderLatency") / 1000;

                    // These decoder counts are whole-SDK instance counts, not per-window values,
                    // because they are not reset.
                    m_numVideoDecoderInstances = ReadStatistic("core.decoder.video.totalNumDecoderInstances");
                    m_numHardwareDecodersH264 = ReadStatistic("core.decoder.video.totalNumHardwareDecodersH264");
                    m_numHardwareDecodersH265 = ReadStatistic("core.decoder.video.totalNumHardwareDecodersH265");

                    // Measured after all the reads, so the span includes the time the reads took.
                    m_statisticsCollectionTimeSpan = DateTime.Now - m_statisticsStartSystemTime;
                }
            }
        }

        /// <summary>
        /// Returns the cached values from the last tick, not live SDK values.
        /// </summary>
        public override void GetStatistics(out ulong numReceivedFrames, out ulong numRenderJobs, out ulong numAbortedRenderJobs, out ulong numFailedDecodingJobs, out int observationTimeSpanMs)
        {
            // Read out statistics:

            lock (m_mutex)
            {
                numReceivedFrames = m_numReceivedFrames;
                numRenderJobs = m_numRenderJobs;
                numAbortedRenderJobs = m_numAbortedRenderJobs;
                numFailedDecodingJobs = m_numFailedDecodingJobs;
                // Adding 0.5 before the int cast rounds to the nearest millisecond. For example,
                // 999.6 becomes 1000.1, which gives 1000.
                observationTimeSpanMs = (int)(m_statisticsCollectionTimeSpan.TotalMilliseconds + 0.5);
            }
        }

        /// <summary>
        /// Echoes the frame-rate limit given to the constructor. Nothing in this class applies it.
        /// </summary>
        public override int MaxRenderFrameRateFps
        {
            get
            {
                return m_videoSdkFrameRateLimitHz;
            }
        }

        /// <summary>
        /// Recomputes the result from the last cached counts. This matches m_overload after a tick,
        /// but does not depend on a notification having fired.
        /// </summary>
        public override bool ProcessorOverload
        {
            get
            {
                lock (m_mutex)
                {
                    return GetOverload();
                }
            }
        }
    }
}
