/*
 * Fixed RTP sizes and offsets in bytes. The flags and CSeq offsets equal HDR_EXT_HDR_LEN plus 8
 * and plus 9.
 */
using System;

namespace Britetec.VidosLite.Viewer {
    public struct RtpConstants {
        public const UInt16 ONVIF_HDR_EXT_PAYLOAD_LEN = 12;
        public const UInt16 HDR_EXT_OFFSET = 12;
        public const UInt16 INTERLEAVED_HEADER_SIZE = 4;
        public const UInt16 MIN_RTP_HEADER_LEN = 12;
        public const UInt16 HDR_EXT_HDR_LEN = 4;
        public const UInt16 HDR_EXT_FLAGS_OFFSET = 12;
        public const UInt16 HDR_EXT_CSEQ_OFFSET = 13;
    }
}
