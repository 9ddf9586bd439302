/*
 * Reads and edits the fields of an RTP packet held in a byte array, using big-endian offsets from
 * the start of the array with no interleaved prefix. The getters do not check length, so Data must
 * hold at least the fixed header, and the extension header too for GetHeaderLen and
 * HasOnvifHeaderExtension.
 */
using System;

namespace Britetec.VidosLite.Viewer
{
    public class RtpPacket
    {
        public RtpPacket(byte[] data)
        {
            // The array is stored by reference, so SetPayloadType changes the caller's buffer.
            this.Data = data;
        }
        public byte[] Data
        {
            get;
            private set;
        }

        public bool GetMarker()
        {
            if ((Data[1] & 0x80) > 0)
                return true;
            else
                return false;
        }
        public byte GetPayloadType()
        {
            return (byte)(Data[1] & 0x7F);
        }

        public bool SetPayloadType(byte payloadType)
        {
            if (Data.Length <= 1) 
                return false;
            // Keeps the marker bit. For example, Data[1] = 0x80 with payloadType 96 gives 0xE0.
            Data[1] = (byte)((Data[1] & 0x80) | (payloadType & 0x7F));
            return true;
        }

        public byte GetCsrcLen()
        {
            return (byte)((Data[0] & 0x0F) * 4);
        }
        public UInt16 GetSequenceNumber()
        {
            return (UInt16)((Data[2] << 8) + Data[3]);
        }
        public UInt32 GetClock()
        {
            return ((UInt32)Data[4] << 24) + ((UInt32)Data[5] << 16) + ((UInt32)Data[6] << 8) + Data[7];
        }

        public UInt32 GetSsrc()
        {
            return ((UInt32)Data[8] << 24) + ((UInt32)Data[9] << 16) + ((UInt32)Data[10] << 8) + Data[11];
        }

        /// <summary>
        /// For example, with no CSRCs and an extension length field of 3, the result is
        /// MIN_RTP_HEADER_LEN + HDR_EXT_HDR_LEN + 12.
        /// </summary>
        public UInt16 GetHeaderLen()
        {
            int headerLen = RtpConstants.MIN_RTP_HEADER_LEN; // fixed size
            headerLen += GetCsrcLen();

            // When the extension bit is set, the header carries a 4-byte extension header plus
            // the extension length field, given in 32-bit words.
            if ((Data[0] & 0x10) != 0)
            {
                int offset = headerLen;
                headerLen += RtpConstants.HDR_EXT_HDR_LEN + ((Data[offset + 2] << 8) + Data[offset + 3]) * 4;
            }
            return (UInt16)headerLen;
        }
        public bool HasOnvifHeaderExtension()
        {
            if ((Data[0] & 0x10) == 0)
                return false;

            int offset = RtpConstants.MIN_RTP_HEADER_LEN + GetCsrcLen();

            UInt16 extProfile = (UInt16)(((Data[offset]) << 8) + Data[offset + 1]);

            if (extProfile != 0xABAC)
                return false;
            // The length field counts 32-bit words, so the extension must carry at least
            // ONVIF_HDR_EXT_PAYLOAD_LEN bytes after its four-byte header.
            int extLen = ((Data[offset + 2] << 8) + Data[offset + 3]) * 4;
            if (extLen < RtpConstants.ONVIF_HDR_EXT_PAYLOAD_LEN)
                return false;

            return true;
        }
        /// <summary>
        /// Writes into any buffer at a given offset. It needs data.Length &gt;= offset + 12, so
        /// with offset 4 the smallest buffer accepted is 16 bytes.
        /// </summary>
        public static bool SetSsrc(uint ssrc, byte[] data, int offset)
        {
            if (offset + 11 >= data.Length)
                return false;
            data[offset + 8] = (byte)((ssrc >> 24) & 0xFF);
            data[offset + 9] = (byte)((ssrc >> 16) & 0xFF);
            data[offset + 10] = (byte)((ssrc >> 8) & 0xFF);
            data[offset + 11] = (byte)(ssrc & 0xFF);
            return true;
        }




    }
}
