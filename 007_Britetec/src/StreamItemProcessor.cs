/*
 * Receives stream items for one line and coder and handles two coding types. JPEG frames are
 * decoded, scaled to the configured size, mirrored when required and reduced to one grey byte per
 * pixel, and each success is counted in EncodedFrameRateCalculator. VCD payloads go to the native
 * parseVcd, and the objects and faces found are stored with their times in m_vcdFrames under
 * m_mutex. The mirrored flag arrives through the static MirroredChanged event, filtered by line
 * and coder id. Each instance subscribes to both static events in its constructor and stays
 * referenced by them until Cleanup is called.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using static Britetec.BritetecMath;
using Britetec.Util;
using Britetec.VidosLite;
using System.Drawing;
using System.Drawing.Imaging;

namespace Britetec
{
    public partial class StreamItemProcessor : Bosch.VideoSDK.StreamItemsLib.IStreamItemProcessor
    {
        /// <summary>
        /// The native parser reads vcdlength bytes from vcd, takes the mirrored flag and fills both
        /// structs passed by reference.
        /// </summary>
        [DllImport("unmanaged.dll", EntryPoint = "parseVcd", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool parseVcd(IntPtr vcd, uint vcdlength, bool mirrored, ref VcdObjects vcdObjects, ref VcdFaces vcdFaces);

        /// <summary>
        /// Compared with each item's CodingType to pick the handler in ProcessFrame.
        /// </summary>
        private static Guid CodingType_Jpeg = new Guid("205F8E46-F735-4A69-954F-8F1A06F1BF77");
        private static Guid CodingType_Vcd_Britetec = new Guid("6B61F4BB-877E-4278-A72C-C71E76D04D1D");

        public delegate void VcdFramesUsageChangedDelegate(int lineId, int coderId, bool vcdFramesRequired);
        public static event VcdFramesUsageChangedDelegate VcdFramesUsageChanged;
        /// <summary>
        /// The events are static, so one call reaches every subscribed instance; each handler
        /// checks the ids itself.
        /// </summary>
        public static void FireVcdFramesUsageChanged(int lineId, int coderId, bool vcdFramesRequired)
        {
            if (VcdFramesUsageChanged != null)
                VcdFramesUsageChanged(lineId, coderId, vcdFramesRequired);
        }

        public delegate void MirroredChangedDelegate(int lineId, int coderId, bool mirrored);
        public static event MirroredChangedDelegate MirroredChanged;
        public static void FireMirroredChanged(int lineId, int coderId, bool mirrored)
        {
            if (MirroredChanged != null)
                MirroredChanged(lineId, coderId, mirrored);
        }

        /// <summary>
        /// Notified once per JPEG frame that was fully converted.
        /// </summary>
        public FrameRateCalculator EncodedFrameRateCalculator { get; private set; }

        private int m_lineId = 0;
        private int m_coderId = 0;
        private int m_width = 0;
        private int m_height = 0;
        private int m_stride = 0;
        private int m_expectedPayloadLength = 0;

        private object m_mutex = new object();
        /// <summary>
        /// Volatile because the event handler writes it while frame processing reads it.
        /// </summary>
        private volatile bool m_mirrored = false;
        /// <summary>
        /// The key is DateTime.Now at the moment ProcessVcdFrame stores the frame, not the item's
        /// ArrivalTime.
        /// </summary>
        private SortedDictionary<DateTime, VcdFrame> m_vcdFrames = new SortedDictionary<DateTime, VcdFrame>();  // sorted by arrival time!

        public StreamItemProcessor(int lineId, int coderId, int width, int height, int stride)
        {
            m_lineId = lineId;
            m_coderId = coderId;
            m_width = width;
            m_height = height;
            m_stride = stride;
            // One and a half times stride × height, the size of a full plane plus two planes of
            // half width and half height; stride 640 and height 480 give 460800.
            m_expectedPayloadLength = ((3 * (m_stride * m_height)) / 2);
            EncodedFrameRateCalculator = new FrameRateCalculator(30);
            // The static events hold this instance until Cleanup removes the handlers.
            VcdFramesUsageChanged += new VcdFramesUsageChangedDelegate(StreamItemProcessor_VcdFramesUsageChanged);
            MirroredChanged += new MirroredChangedDelegate(StreamItemProcessor_MirroredChanged);
        }

        public void Cleanup()
        {
            // Removing a new delegate for the same method and target detaches the one added in the
            // constructor.
            VcdFramesUsageChanged -= new VcdFramesUsageChangedDelegate(StreamItemProcessor_VcdFramesUsageChanged);
            MirroredChanged -= new MirroredChangedDelegate(StreamItemProcessor_MirroredChanged);
        }

        private void StreamItemProcessor_VcdFramesUsageChanged(int lineId, int coderId, bool vcdFramesRequired)
        {
        }

        private void StreamItemProcessor_MirroredChanged(int lineId, int coderId, bool mirrored)
        {
            // Only the event for this instance's own line and coder changes the flag.
            if (lineId == m_lineId && coderId == m_coderId)
                m_mirrored = mirrored;
        }

        public bool AcceptFrame(Guid logicalType)
        {
            // Every logical type is accepted, and unwanted coding types are skipped in
            // ProcessFrame.
            return true;
        }

        public void ProcessFrame(Guid logicalType, Bosch.VideoSDK.StreamItemsLib.IStreamItem streamItem)
        {
            try
            {
                // Payload stays null for an empty item; the handlers then fail inside their own
                // try blocks and log.
                byte[] payload = null;
                if ((streamItem.CodingType == CodingType_Jpeg) ||
                    (streamItem.CodingType == CodingType_Vcd_Britetec))
                {
                    if (streamItem.Payload != null)
                    {
                        if (streamItem.Payload.Size > 0)
                        {
                            payload = GetCompletePayload(streamItem);
                        }
                    }
                }

                // Items of any other coding type are dropped without work.
                if (streamItem.CodingType == CodingType_Jpeg)
                    ProcessJpegFrame(streamItem.DeviceTime, streamItem.ArrivalTime, payload);                
                else
                    if (streamItem.CodingType == CodingType_Vcd_Britetec)
                    ProcessVcdFrame(streamItem.DeviceTime, streamItem.ArrivalTime, payload);
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogType.Debug, "Failed to process stream item: " + e.Message, new object[] { });
            }
        }

        public void Reset(Guid logicalType)
        {
        }

        /// <summary>
        /// Copies the first offset bytes unchanged, then reverses each of height rows of width
        /// bytes, then reverses two planes of width/2 by height/2 bytes, swapping the two nibbles
        /// of each byte, e.g. 0x3A becomes 0xA3. Rows are taken as packed at width, not stride. For
        /// width 4 and height 2 that is 8 luma bytes, then two planes of 2 bytes each; any bytes
        /// after those in the new array stay zero.
        /// </summary>
        unsafe private byte[] MirrorData(byte[] payload, int offset, int width, int height)
        {
            int ofs, x, y;
            byte[] mirroredPayload = new byte[payload.Length];
            fixed (byte* pNew = &(mirroredPayload[0]))
            {
                byte* pNewWalker = pNew;
                fixed (byte* pOrg = &(payload[0]))
                {
                    byte* pOrgWalker = pOrg;

                    //  Copy everything in front of the image data ...
                    for (ofs = 0; ofs < offset; ofs++)
                        *pNewWalker++ = *pOrgWalker++;

                    // ... then copy image data with horizontal mirroring
                    for (y = 0; y < height; y++)
                    {
                        // Reads each row from its end: x = 0 takes the byte at width - 1.
                        for (x = 0; x < width; x++)
                            *pNewWalker++ = pOrgWalker[width - x - 1];
                        pOrgWalker += width;
                    }
                    
                    // ... and UV planes, mirrored too, with the sampling nibbles swapped

                    int uvWidth = width / 2;
                    int uvHeight = height / 2;
                    for (ofs = 0; ofs < 2; ofs++)
                    {
                        for (y = 0; y < uvHeight; y++)
                        {
                            for (x = 0; x < uvWidth; x++)
                            {
                                int duv = pOrgWalker[uvWidth - x - 1];
                                int val = duv;
                                if (val != 0)
                                {
                                    val = ((duv & 0xf) << 4) | ((duv & 0xf0) >> 4);
                                }
                                *pNewWalker++ = (byte)val;
                            }
                            pOrgWalker += uvWidth;
                        }
                    }
                }
            }
            return mirroredPayload;
        }

        unsafe private void ProcessJpegFrame(DateTime timeStamp, DateTime arrivalTime, byte[] payload)
        {
            // Nothing is done unless bit 0 of LayoutManager.DebugMode is set, e.g. DebugMode 3
            // processes frames and 2 skips them.
            if ((LayoutManager.DebugMode & 1) == 0)
                return;
            try
            {
                Bitmap jsbit = null;
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream(payload))
                using (Image image = Image.FromStream(ms))
                {
                    // Copying into a new Bitmap lets the stream and the decoded Image be disposed
                    // right after.
                    jsbit = new Bitmap(image);
                }
                // Any other pixel format or size is redrawn, stretched, into a 32bpp ARGB bitmap
                // of the configured size, so the loop below can read four bytes per pixel.
                if ((jsbit.PixelFormat != PixelFormat.Format32bppArgb) || (jsbit.Width != m_width) || (jsbit.Height != m_height))
                {
                    Bitmap newJsbit = new Bitmap(m_width, m_height, PixelFormat.Format32bppArgb);
                    using (Graphics graphics = Graphics.FromImage(newJsbit))
                    {
                        graphics.DrawImage(jsbit, new Rectangle(0, 0, newJsbit.Width, newJsbit.Height));
                    }
                    jsbit.Dispose();
                    jsbit = newJsbit;
                }
                // Column x of the result takes column width - 1 - x of the source.
                if (m_mirrored)
                {
                    Bitmap flip = new Bitmap(m_width, m_height, PixelFormat.Format32bppArgb);
                    for (int y = 0; y < m_height; y++)
                    {
                        for (int x = 0; x < m_width; x++)
                            flip.SetPixel(x, y, jsbit.GetPixel(m_width - x - 1, y));
                    }
                    jsbit.Dispose();
                    jsbit = flip;
                }
                BitmapData bmpData = jsbit.LockBits(new Rectangle(0, 0, jsbit.Width, jsbit.Height), ImageLockMode.ReadOnly, jsbit.PixelFormat);
                byte* pJpeg = (byte*)bmpData.Scan0.ToPointer();

                // The loop reads m_width × m_height pixels back to back from Scan0, four bytes
                // each.
                int size = m_width * m_height;
                byte[] converted = new byte[size];
                fixed (byte* pRect = &(converted[0]))
                {
                    byte* pRectWalker = pRect;
                    for (int i = 0; i < size; i++)
                    {
                        // Grey is the mean of the first three bytes of each pixel, leaving out the
                        // fourth, alpha; e.g. 30, 60 and 90 give 60.
                        int pix = (*pJpeg + *(pJpeg + 1) + *(pJpeg + 2)) / 3;
                        *pRectWalker++ = (byte)pix;
                        pJpeg += 4;
                    }
                }
                jsbit.UnlockBits(bmpData);
                jsbit.Dispose();

                // Reached only when decoding and conversion succeeded.
                EncodedFrameRateCalculator.NotifyNewFrame();
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogType.Debug, "Failed to process jpeg stream item payload: ", new object[] { e.Message });
            }
        }

        private void ProcessVcdFrame(DateTime timeStamp, DateTime arrivalTime, byte[] payload)
        {
            try
            {
                VcdObjects vcdObjects = VcdObjects.Create();
                VcdFaces vcdFaces = VcdFaces.Create();
                // The payload is copied into unmanaged memory for the native call and freed right
                // after it.
                IntPtr ptr = Marshal.AllocHGlobal(payload.Length);
                Marshal.Copy(payload, 0, ptr, payload.Length);
                parseVcd(ptr, (uint)payload.Length, m_mirrored, ref vcdObjects, ref vcdFaces);
                Marshal.FreeHGlobal(ptr);
                VcdObject[] objects = null;
                // Only the first length items are copied, and the arrays stay null when nothing
                // was found.
                if (vcdObjects.length > 0)
                {
                    objects = new VcdObject[vcdObjects.length];
                    for (int i = 0; i < vcdObjects.length; i++)
                        objects[i] = vcdObjects.items[i];
                }
                VcdFace[] faces = null;
                if (vcdFaces.length > 0)
                {
                    faces = new VcdFace[vcdFaces.length];
                    for (int i = 0; i < vcdFaces.length; i++)
                        faces[i] = vcdFaces.items[i];
                }
                lock (m_mutex)
                {
                    // Stored under m_mutex together with the device time, arrival time and raw
                    // payload.
                    m_vcdFrames[DateTime.Now] = new VcdFrame(timeStamp, arrivalTime, payload, objects, faces);
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogType.Debug, "Failed to process vcd stream item payload: ", new object[] { e.Message });
            }
        }
    }
}
