/*
 * Carries one VCD frame: a UTC timestamp, arrival and creation times, the raw bytes, and the
 * object and face arrays. The parameterless constructor leaves the timestamp and payloads empty.
 */
using System;

namespace Britetec
{
  public class VcdFrame
  {
    public DateTime TimeStampUtc   { get; set; }
    public DateTime ArrivalTime    { get; set; }
    public DateTime CreationTime   { get; set; }
    public byte[]   Data           { get; set; }
    public VcdObject [] VcdObjects { get; set; }
    public VcdFace[] VcdFaces { get; set; }

    public VcdFrame()
    {
      TimeStampUtc     = DateTime.MinValue;
      // ArrivalTime and CreationTime are both UTC, so delays mixing the two carry no local
      // UTC offset.
      ArrivalTime      = DateTime.UtcNow;
      CreationTime     = DateTime.UtcNow;
      Data             = null;
      VcdObjects       = null;
      VcdFaces       = null;
    }

    public VcdFrame(DateTime timeStampUtc, DateTime arrivalTime, byte[] data, VcdObject[] vcdObjects, VcdFace[] vcdFaces)
    {
      TimeStampUtc     = timeStampUtc;
      ArrivalTime      = arrivalTime;
      // CreationTime is never passed in; it is always the UTC moment this constructor runs.
      CreationTime     = DateTime.UtcNow;
      // The byte and struct arrays are stored by reference, not copied.
      Data             = data;
      VcdObjects       = vcdObjects;
      VcdFaces         = vcdFaces;
    }
  }
}
