/*
 * Links a grabber to a detector through a Windows Forms timer. Trigger stores one snapshot; on the
 * next 100 ms tick that snapshot is queued on the detector and ImageAvailable is raised with the
 * id ProcessAsync returned, so listeners can match results that arrive later. Detector results
 * come in on the detector's worker thread and are only stored in a dictionary under m_mutex; each
 * tick copies and clears that dictionary and raises ResultsAvailable for each entry on the timer's
 * thread. Start must run before any tick happens, and Stop unhooks the detector, drops buffered
 * results and disposes the timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Britetec.VidosLite.Viewer
{
    /// <summary>
    /// Takes snapshots from an IGrabber, queues them on the detector and, from a Windows Forms
    /// timer, raises images and buffered detector results on the UI thread.
    /// </summary>
    public class ImageProcessor
    {
        public delegate void ImageAvailableDelegate(int lineId, int coderId, ulong id, DateTime timeStampUtc, int localTimeOffsetS, Bitmap image, Rectangle imageRectangle);
        public event ImageAvailableDelegate ImageAvailable;

        public delegate void DetectorResultsAvailableDelegate(ulong id, DetectionResult[] results);      
        public event DetectorResultsAvailableDelegate ResultsAvailable;

        private IGrabber m_imageGrabber = null;
        private Detector m_detector = null;

        private int m_lineId = 0;
        private int m_coderId = 0;
        private Timer m_timer = null;

        private bool m_writeLog = false;
        private StreamWriter m_logWriter = null;

        /// <summary>
        /// Filled by Trigger's snapshot call and read by the next tick; a second Trigger before
        /// that tick overwrites them.
        /// </summary>
        private DateTime m_timeStampUtc = DateTime.MinValue;
        private int m_localTimeOffsetS = 0;

        private Object m_mutex = new object();
        /// <summary>
        /// Keyed by image id; a second result for the same id before a tick replaces the first.
        /// </summary>
        private Dictionary<ulong, DetectionResult[]> m_detectionResults = new Dictionary<ulong, DetectionResult[]>();
        /// <summary>
        /// Set by Trigger and taken, then cleared, by the next tick, so only the newest snapshot
        /// survives until then.
        /// </summary>
        private Bitmap m_snapshot = null;
        /// <summary>
        /// When true the image is still queued for detection, but ImageAvailable receives a null
        /// bitmap.
        /// </summary>
        private bool m_processOnly = false;

        public ImageProcessor(int lineId, int coderId, IGrabber imageGrabber, Detector detector)
        {
            m_lineId = lineId;
            m_coderId = coderId;
            m_imageGrabber = imageGrabber;
            m_detector = detector;
        }

        public Type GetDetectorType()
        {
            // Returns the runtime type, such as FoddDetector, not the declared Detector type.
            return m_detector.GetType();
        }

        private string GetTimeStamp()
        {
            DateTime now = DateTime.Now;
            return string.Format("{0}_{1:D3}", now.ToString("yyyyMMdd_HHmmss"), now.Millisecond);
        }

        public void Start()
        {
            // A non-null timer marks a started processor, so a repeat Start cannot add the
            // detector handler or a timer twice.
            if (m_timer != null)
                return;

            if (m_writeLog)
            {
                try
                {
                    if (m_logWriter == null)                    
                        m_logWriter = new StreamWriter(Config.LogDir + string.Format("\\ImageProcessor_{0}_{1}.txt", m_lineId, m_coderId));                   
                }
                catch
                {
                    m_logWriter = null;
                }
            }
           
            // Gives the detector's worker a listener; with none, Detector.Run discards images
            // unprocessed.
            m_detector.ResultsAvailable += Detector_ResultsAvailable;

            m_timer = new Timer();
            m_timer.Interval = 100;
            m_timer.Tick += Timer_Tick;
            m_timer.Start();
        }

        /// <summary>
        /// Leaves the detector itself running; it only unhooks from it and drops results buffered
        /// so far.
        /// </summary>
        public void Stop()
        {            
            if (m_timer == null)
                return;

            // Unhooked first, so detector results arriving later are no longer stored here.
            m_detector.ResultsAvailable -= Detector_ResultsAvailable;

            lock (m_mutex)
            {
                m_detectionResults.Clear();
            }

            m_timer.Stop();
            m_timer.Tick -= Timer_Tick;
            m_timer.Dispose();
            m_timer = null;

            try
            {
                if (m_logWriter != null)
                    m_logWriter.Close();
                m_logWriter = null;
            }
            catch
            {

            }           
        }

        /// <summary>
        /// Grabs synchronously on the caller's thread; the snapshot reaches the detector only on
        /// the next tick, and only if Start has created the timer.
        /// </summary>
        public void Trigger(bool processOnly)
        {
            m_imageGrabber.GetSnapshot(m_lineId, m_coderId, out m_timeStampUtc, out m_localTimeOffsetS, out m_snapshot);
            m_processOnly = processOnly;
        }

        /// <summary>
        /// Runs on the detector's worker thread, which is why the store happens under m_mutex.
        /// </summary>
        private void Detector_ResultsAvailable(ulong id, DetectionResult[] results)
        {
            lock (m_mutex)
            {
                m_detectionResults[id] = results;
            }
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // Any exception during a tick is swallowed, so the timer keeps ticking afterwards.
            try
            {               
                if (m_snapshot != null)
                {
                    // Taking and clearing the slot means each snapshot is queued exactly once.
                    Bitmap snapshot = m_snapshot;
                    m_snapshot = null;

                    ulong imageId = m_detector.ProcessAsync(snapshot);

                    // Built before the bitmap reference may be dropped below, so listeners get the
                    // size even in process-only mode.
                    Rectangle imageRectangle = new Rectangle(0, 0, snapshot.Width, snapshot.Height);
                    
                    if (m_processOnly)
                        snapshot = null;

                    if (ImageAvailable != null)
                        ImageAvailable(m_lineId, m_coderId, imageId, m_timeStampUtc, m_localTimeOffsetS, snapshot, imageRectangle);
                }


                // Copy under the lock and raise outside it, so handlers never run while the lock
                // is held and the detector thread is kept waiting.
                Dictionary<ulong, DetectionResult[]> tempDetectionResults = new Dictionary<ulong, DetectionResult[]>();

                lock (m_mutex)
                {
                    foreach (ulong id in m_detectionResults.Keys)
                        tempDetectionResults[id] = m_detectionResults[id];

                    m_detectionResults.Clear();
                }

                if (ResultsAvailable != null)
                {
                    foreach (ulong id in tempDetectionResults.Keys)
                        ResultsAvailable(id, tempDetectionResults[id]);
                }

                tempDetectionResults.Clear();
            }
            catch
            {

            }
        }
    }
}
