/*
 * Holds one detection: a rectangle, a category label, a confidence and an id, all set only at
 * construction.
 */
using System.Drawing;

namespace Britetec.VidosLite.Viewer
{
    public class DetectionResult
    {
        /// <summary>
        /// Takes the next value from BoundingBoxIdProvider, so each result built this way gets a
        /// fresh id.
        /// </summary>
        public DetectionResult(RectangleF boundingBox, string category, float confidence)
        {
            Id = BoundingBoxIdProvider.GetNextId();

            BoundingBox = boundingBox;
            Category = category;
            Confidence = confidence;
        }

        /// <summary>
        /// Keeps a caller-supplied id, so the value may repeat one the shared counter has already
        /// issued.
        /// </summary>
        public DetectionResult(ulong id, RectangleF boundingBox, string category, float confidence)
        {
            Id = id;

            BoundingBox = boundingBox;
            Category = category;
            Confidence = confidence;
        }

        public ulong Id { private set; get; }
        public RectangleF BoundingBox { private set; get; }
        public string Category { private set; get; }
        public float Confidence { private set; get; }
    }
}
