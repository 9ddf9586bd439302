/*
 * Simulates a detector: each image blocks for 1.5 s and then yields a random subset of seven fixed
 * boxes whose coordinates lie between 0 and 1. A draw r from 0 to 3 picks the subset by the r < n
 * tests: r = 0 gives all seven, r = 1 gives three (Class4, Class5, Class6), r = 2 gives only
 * Class5, and r = 3 gives none.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;


namespace Britetec.VidosLite.Viewer
{
    public class FoddDetector : Detector
    {
        /// <summary>
        /// Seeded from the clock's tick count cast to int, so detectors created at different
        /// moments get different sequences.
        /// </summary>
        private Random m_random = new Random((int)DateTime.Now.Ticks);

        public FoddDetector()
        {
            m_name = string.Format("FoddDetector_{0}", m_id);
        }
        
        protected override void ProcessImage(Bitmap image,  out DetectionResult[] results)
        {
            // Holds the Detector worker thread for 1500 ms per image, so later queued images wait
            // behind it.
            Thread.Sleep(1500);

            List<DetectionResult> detectionResults = new List<DetectionResult>();

            int r = m_random.Next(0, 4);

            if (r < 1)
            {
                detectionResults.Add(new DetectionResult(new RectangleF(0.01f, 0.01f, 0.1f, 0.2f), "Class1", 0.9f));
                detectionResults.Add(new DetectionResult(new RectangleF(0.79f, 0.01f, 0.2f, 0.1f), "Class2", 0.8f));
            }

            if (r < 2)
                detectionResults.Add(new DetectionResult(new RectangleF(0.4f, 0.5f, 0.1f, 0.01f), "Class4", 0.7f));

            if (r < 3)
                detectionResults.Add(new DetectionResult(new RectangleF(0.55f, 0.5f, 0.02f, 0.01f), "Class5", 0.6f));

            if (r < 2)
                detectionResults.Add(new DetectionResult(new RectangleF(0.6f, 0.5f, 0.01f, 0.1f), "Class6", 0.5f));

            if (r < 1)
            {
                detectionResults.Add(new DetectionResult(new RectangleF(0.01f, 0.89f, 0.2f, 0.1f), "Class7", 0.4f));
                detectionResults.Add(new DetectionResult(new RectangleF(0.89f, 0.79f, 0.1f, 0.2f), "Class8", 0.3f));
            }

            // Yields an empty array, not null, when r is 3.
            results = detectionResults.ToArray();
        }
    }
}
