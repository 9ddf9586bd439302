using Britetec.Util;
using System;

namespace Britetec.VidosLite.Viewer
{
    /// <summary>
    /// RTCP with SR packet
    /// </summary>
    public class InterleavedRtcpSenderReportPacket : InterleavedPacket
    {
        private InterleavedRtcpSenderReportPacket(int size)
            : base(size)
        {
        }

        /// <summary>
        /// Builds a 28-byte sender report with no reception blocks and sends it on interleaved
        /// channel 1. Every field is big-endian.
        /// </summary>
        public static InterleavedRtcpSenderReportPacket Create(uint ssrc, DateTime timestamp, 
                    uint rtpTimestamp, uint rtpPacketCount, uint rtpPacketPayloadByteCount)
        {
            // https://tools.ietf.org/html/rfc3550#section-6.4.1
            InterleavedRtcpSenderReportPacket packet = new InterleavedRtcpSenderReportPacket(4 + 28);
            if (!InterleavedPacket.WriteInterleavedHeader(packet.Data, 1, 28))
                return null;

            byte[] interleaved = new byte[28];
            // there is no "rtcp" header, so offsets are shifted by 4
            // message of fixed size        
            int version = 2;
            int padding = 0;
            int rc = 0; // number of reception report blocks, could be use to inform about packet loss
            int pt = 200; // 200 == SR, Sender Report

            // RTCP length is counted in 32-bit words minus one, so 28 bytes gives 6.
            int len = ((interleaved.Length) / 4) - 1;
            // | V=2 | P | RC |    PT    |     Len     |
            interleaved[0] = (byte)((version << 6) + (padding << 5) + rc);
            interleaved[1] = (byte)pt;

            interleaved[2] = (byte)((len >> 8) & 0xff);
            interleaved[3] = (byte)((len >> 0) & 0xff);

            // 6.4.1 SR: Sender Report RTCP Packet
            interleaved[4] = (byte)((ssrc) >> 24 & 0xFF);
            interleaved[5] = (byte)((ssrc) >> 16 & 0xFF);
            interleaved[6] = (byte)((ssrc) >> 8 & 0xFF);
            interleaved[7] = (byte)((ssrc) >> 0 & 0xFF);

            // 6.4.1 NTP timestamp, 64 bits
            NtpTime ntpTime = NtpTime.DateTimeToNtp(timestamp);

            interleaved[8] = (byte)((ntpTime.Seconds) >> 24 & 0xFF);
            interleaved[9] = (byte)((ntpTime.Seconds) >> 16 & 0xFF);
            interleaved[10] = (byte)((ntpTime.Seconds) >> 8 & 0xFF);
            interleaved[11] = (byte)((ntpTime.Seconds) >> 0 & 0xFF);

            interleaved[12] = (byte)((ntpTime.Fraction) >> 24 & 0xFF);
            interleaved[13] = (byte)((ntpTime.Fraction) >> 16 & 0xFF);
            interleaved[14] = (byte)((ntpTime.Fraction) >> 8 & 0xFF);
            interleaved[15] = (byte)((ntpTime.Fraction) >> 0 & 0xFF);

            // 6.4.1 rtp timestamp, 32 bits
            interleaved[16] = (byte)((rtpTimestamp) >> 24 & 0xFF);
            interleaved[17] = (byte)((rtpTimestamp) >> 16 & 0xFF);
            interleaved[18] = (byte)((rtpTimestamp) >> 8 & 0xFF);
            interleaved[19] = (byte)((rtpTimestamp) >> 0 & 0xFF);

            // 6.4.1 packet-count, total in this session, 32 bits
            interleaved[20] = (byte)((rtpPacketCount) >> 24 & 0xFF);
            interleaved[21] = (byte)((rtpPacketCount) >> 16 & 0xFF);
            interleaved[22] = (byte)((rtpPacketCount) >> 8 & 0xFF);
            interleaved[23] = (byte)((rtpPacketCount) >> 0 & 0xFF);

            // 6.4.1 octet-count, payload bytes in this session, 32 bits
            interleaved[24] = (byte)((rtpPacketPayloadByteCount) >> 24 & 0xFF);
            interleaved[25] = (byte)((rtpPacketPayloadByteCount) >> 16 & 0xFF);
            interleaved[26] = (byte)((rtpPacketPayloadByteCount) >> 8 & 0xFF);
            interleaved[27] = (byte)((rtpPacketPayloadByteCount) >> 0 & 0xFF);

            Array.Copy(interleaved, 0, packet.Data, 4, interleaved.Length);

            return packet;
        }
    }
}
