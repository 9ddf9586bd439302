/*
 * Runs a background worker that takes queued bitmaps in arrival order and raises ResultsAvailable
 * with the id each image got when it was queued. ProcessAsync appends the image and its id under
 * m_mutex. Run pops the front pair, calls the virtual ProcessImage and raises the event on the
 * worker thread, sleeping 50 ms whenever the queue is empty. Start launches the worker; Stop sets
 * m_abort, waits for the worker to clear m_running, then empties the queue. The base ProcessImage
 * yields null, so subclasses supply the actual detection.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Drawing;
using System.IO;


namespace Britetec.VidosLite.Viewer
{
    public class Detector
    {
        /// <summary>
        /// When true, Start opens a per-detector text log in Config.LogDir named after m_name.
        /// </summary>
        private bool m_writeLog = false;
        private StreamWriter m_logWriter = null;

        /// <summary>
        /// Static, so image ids keep increasing across all Detector instances rather than
        /// restarting for each detector.
        /// </summary>
        static private ulong s_imageIdCount = 0;
        /// <summary>
        /// Static counter giving each detector a distinct m_id, which also forms its default name.
        /// </summary>
        static private ulong s_idCount = 0;

        public delegate void DetectorResultsAvailableDelegate(ulong id, DetectionResult[] results);
        public event DetectorResultsAvailableDelegate ResultsAvailable;

        private Thread m_thread = null;
        /// <summary>
        /// Written by Stop on the caller's thread and read by the worker loop; volatile so the loop
        /// sees the change.
        /// </summary>
        private volatile bool m_abort = false;
        /// <summary>
        /// Set by Run itself at its start and end; Stop polls it through Active to wait for the
        /// worker to finish.
        /// </summary>
        private volatile bool m_running = false;
        private Object m_mutex = new object();
        /// <summary>
        /// Parallel lists: entry i of m_images belongs to entry i of m_imageIds, and both are
        /// changed together only under m_mutex.
        /// </summary>
        private List<Bitmap> m_images = new List<Bitmap>();
        private List<ulong> m_imageIds = new List<ulong>();

        protected ulong m_id = 0;
        protected string m_name= "";

        public Detector()
        {
            m_id = s_idCount++;
            m_name = string.Format("Detector_{0}", m_id);
        }

        public bool Active
        {
            get { return m_running; }
        }

        /// <summary>
        /// Builds text of the form yyyyMMdd_HHmmss_fff from local time, with the milliseconds
        /// zero-padded to three digits.
        /// </summary>
        private string GetTimeStamp()
        {
            DateTime now = DateTime.Now;
            return string.Format("{0}_{1:D3}", now.ToString("yyyyMMdd_HHmmss"), now.Millisecond);
        }
        /// <summary>
        /// Opening the log is best effort: any failure leaves m_logWriter null and the worker still
        /// starts.
        /// </summary>
        public void Start()
        {
            if (m_writeLog)
            {
                try
                {
                    if (m_logWriter == null)
                        m_logWriter = new StreamWriter(Config.LogDir + "\\" + m_name + ".txt");
                }
                catch
                {
                    m_logWriter = null;
                }
            }


            // Cleared before the new thread starts, so a Stop followed by Start does not end the
            // new loop at once.
            m_abort = false;

            try
            {
                m_thread = new Thread(Run);
                m_thread.Start();
            }
            catch
            {

            }
        }

        public void Stop()
        {            
            m_abort = true;

            try
            {
                if (m_logWriter != null)
                    m_logWriter.Close();
                m_logWriter = null;
            }
            catch
            {

            }

            // Blocks the caller, checking every 50 ms, until Run has left its loop and cleared
            // m_running.
            while (Active)
                Thread.Sleep(50);

            // Images still queued at this point are dropped, so their ids never reach
            // ResultsAvailable.
            lock (m_mutex)
            {
                m_imageIds.Clear();
                m_images.Clear();
            }
        }

        /// <summary>
        /// Returns at once with the id under which the result will later be reported; the very
        /// first image across all detectors gets 0.
        /// </summary>
        public ulong ProcessAsync(Bitmap image)
        {
            lock (m_mutex)
            {
                ulong id = s_imageIdCount++;

                m_imageIds.Add(id);
                m_images.Add(image);

                return id;
            }
        }
             
        private void Run()
        {
            m_running = true;

            while (true)
            {
                if (m_abort)
                {
                    break;
                }

                // ulong.MaxValue serves as the marker for "nothing was dequeued" in the check
                // below.
                ulong id = ulong.MaxValue;
                DateTime timeStamp = DateTime.MinValue;
                Bitmap image = null;

                // The lock covers only the dequeue, so ProcessAsync can keep adding images while
                // ProcessImage runs.
                lock(m_mutex)
                {
                    if (m_imageIds.Count > 0)
                    {
                        id = m_imageIds[0];
                        image = m_images[0];

                        m_imageIds.RemoveAt(0);
                        m_images.RemoveAt(0);
                    }
                }

                if (id != ulong.MaxValue)
                {
                    // Without a subscriber the dequeued image is discarded without being
                    // processed.
                    if (ResultsAvailable != null)
                    {
                        DetectionResult[] results = null;

                        // A null image skips processing and is reported with null results.
                        if (image != null)
                            ProcessImage(image, out results);

                        // Raised on the worker thread; ImageProcessor's handler only stores the
                        // results under its own lock for its timer to pick up.
                        ResultsAvailable(id, results);
                    }
                }
                else
                    Thread.Sleep(50);
            }

            m_running = false;
        }

        /// <summary>
        /// The base version yields null results; subclasses override it to run detection and fill
        /// the array.
        /// </summary>
        virtual protected void ProcessImage(Bitmap image, out DetectionResult[] results)
        {
            results = null;
        }
    }
}
