/*
 * Carries the information shown with one video frame: its source encoder, timestamp, detection
 * result, bounding box kind and rectangle, and alarm and recording flags. All values are set once
 * in the constructor, and the private setters keep them from changing afterwards.
 */
using System;
using System.Drawing.Imaging;
using System.Text;
using Britetec.Util;

namespace Britetec.VidosLite.Viewer
{
    public class FrameMetaData
    {
        /// <summary>
        /// Stores each argument in its property exactly as given, with no checks, so a null encoder
        /// or result is kept as null.
        /// </summary>
        public FrameMetaData(EncoderInfo encoder, DateTime timestamp, DetectionResult result, BoundingBoxTypeEnum boundingBoxType, System.Drawing.Rectangle boundingBoxRectangle, bool alarm, bool recording)
        {
            Encoder = encoder;
            Timestamp = timestamp;
            Result = result;
            BoundingBoxType = boundingBoxType;
            BoundingBoxRectangle = boundingBoxRectangle;
            Alarm = alarm;
            Recording = recording;
        }

        public EncoderInfo Encoder { get; private set; }

        public DateTime Timestamp { get; private set; }

        public DetectionResult Result { get; private set; }

        public BoundingBoxTypeEnum BoundingBoxType { get; private set; }

        public System.Drawing.Rectangle BoundingBoxRectangle { get; private set; }

        public bool Alarm { get; private set; }
        
        public bool Recording { get; private set; }
    }
}
