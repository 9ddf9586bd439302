/*
 * Snapshot source that returns bitmaps for several encoders within a timeout, or one bitmap along
 * with its UTC time and local offset.
 */
using System;
using System.Collections.Generic;

namespace Britetec.VidosLite.Viewer {
    public interface IGrabber {
        void GetSnapshot(SortedDictionary<int, int> encoderIds, int timeoutMs, out SortedDictionary<int, System.Drawing.Bitmap> snapshots);
        void GetSnapshot(int lineId, int coderId, out DateTime timeStampUtc, out int localTimeOffsetS, out System.Drawing.Bitmap snapshot);
    }
}
