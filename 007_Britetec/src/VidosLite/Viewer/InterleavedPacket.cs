/*
 * Builds byte buffers for RTP or RTCP data carried inside an RTSP TCP stream. Derived packet types
 * allocate Data through the protected constructor and fill its first four bytes with
 * WriteInterleavedHeader.
 */
using System;

namespace Britetec.VidosLite.Viewer
{
    public class InterleavedPacket
    {
        public byte[] Data
        {
            get;
            private set;
        }

        protected InterleavedPacket(int size)
        {
            Data = new byte[size];
        }

        protected static bool WriteInterleavedHeader(byte[] buffer, uint channel, UInt16 packetLen)
        {
            if (buffer.Length < 4)
                return false;
            buffer[0] = (byte)36; // 0x24
            buffer[1] = (byte)channel;
            // The length is written big-endian, so 28 becomes 0x00 then 0x1C.
            buffer[2] = (byte)((packetLen >> 8) & 0xFF);
            buffer[3] = (byte)(packetLen & 0xFF);
            return true;
        }

        protected byte GetCsrcLen()
        {
            if (this.Data.Length <= 4)
                return 0;
            // The RTP header begins after the four-byte prefix, so its first byte is Data[4]. A
            // CSRC count of 3 there gives 12 bytes.
            return (byte)((Data[4] & 0x0F) * 4);
        }
    }
}
