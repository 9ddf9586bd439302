using System;
using System.Runtime.InteropServices;

namespace Britetec
{
  [StructLayout(LayoutKind.Sequential)]
  public struct ShapePoint
  {
    public Single x;
    public Single y;

    public static ShapePoint Create()
    {
      ShapePoint d = new ShapePoint();
      d.x = 0;
      d.y = 0;
      return d;
    }
  }

  /// <summary>
  /// Sequential layout mirrors a native structure; field order, types and the fixed 128-point shape
  /// must not change or marshalling breaks.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct VcdObject
  {
    // ---- Should be bitwise compatible with cmnu tVCA_General

    // General
    public UInt64 objectID;
    public UInt32 alarmState;     // the higher 16 Bits 

    // Reference Frame specified by modules input video
    public UInt32 frameWidth;    // in pixels
    public UInt32 frameHeight;   // in pixels

    // axis-aligned bounding box (AABB)
    public Single xMin;
    public Single yMin;
    public Single xMax;
    public Single yMax;

    // Reference Frame adaption
    public Byte reserved1;     // number of ticks in current time source base are represented in 32 bits
    public UInt16 reserved2;

    // generic shape
    public UInt16 shapeLength;
    public UInt16 maxShapeLength;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
    public ShapePoint[] shape;
    // ---


    public static VcdObject Create()
    {
      VcdObject d = new VcdObject();
      d.objectID = 0;
      d.alarmState = 0;
      d.frameWidth = 0;
      d.frameHeight = 0;
      d.xMin = 0;
      d.yMin = 0;
      d.xMax = 0;
      d.yMax = 0;
      d.reserved1 = 0;
      d.reserved2 = 0;
      d.shapeLength = 0;
      // maxShapeLength must equal the 128 marshalled elements; shapeLength gives how many points
      // are valid.
      d.maxShapeLength = 128;
      d.shape = new ShapePoint[ d.maxShapeLength ];
      return d;
    }
  }
  [StructLayout(LayoutKind.Sequential)]
  public struct VcdFace
  {

    // ---- Should be bitwise compatible with cmnu tVCA_General

    // bounding box (information about last detection evaluation/verification)
    public VcdObject vcdObject;

    // classification-based recognition
    public UInt64 assignedObjectID;             // target ID, if there is a match with somehow related object
    public UInt32 confidenceInPercent;          // level of (spatial + temporal) redundant evidences in percent
    //   (assigned with each face)
    public UInt32 classificationScore;

    public UInt32 referenceClassificationScore;
    public Single referenceArea;

    public static VcdFace Create()
    {
      VcdFace d = new VcdFace();

      d.vcdObject = VcdObject.Create();
      d.assignedObjectID = 0;
      d.confidenceInPercent = 0;
      d.classificationScore = 0;
      d.referenceClassificationScore = 0;
      d.referenceArea = 0;
      return d;
    }
    // ---
  }
  /// <summary>
  /// Holds 32 object slots; length gives how many are valid and must not exceed maxLength.
  /// </summary>
  public struct VcdObjects
  {

    public UInt16 length;
    public UInt16 maxLength;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public VcdObject[] items;

    public static VcdObjects Create()
    {
      VcdObjects d = new VcdObjects();

      d.length = 0;
      d.maxLength = 32;
      d.items = new VcdObject[d.maxLength];
      // Every slot is pre-created so each one carries its own 128-point shape array for
      // marshalling.
      for (int i = 0; i < d.maxLength; i++)
        d.items[i] = VcdObject.Create();

      return d;
    }
  }


  /// <summary>
  /// Same fixed-capacity layout as VcdObjects, with 32 face slots each containing a full VcdObject.
  /// </summary>
  public struct VcdFaces
  {

    public UInt16 length;
    public UInt16 maxLength;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public VcdFace[] items;

    public static VcdFaces Create()
    {
      VcdFaces d = new VcdFaces();

      d.length = 0;
      d.maxLength = 32;
      d.items = new VcdFace[d.maxLength];
      for (int i = 0; i < d.maxLength; i++)
        d.items[i] = VcdFace.Create();

      return d;
    }
  }

}
