/*
 * RTSP session states, status codes, request methods and message constants.
 */
using System;

namespace Britetec.VidosLite.Viewer {
    //used internally. server's individual session class uses these.
    public enum RtspSessionState : int { Init, Ready, Play }

    /// <summary>
    /// The numeric values match the status codes written on RTSP response lines. Unknown is 65535,
    /// outside that range.
    /// </summary>
    public enum RtspErrorCode {  SwitchingProtocols = 101,
                                    //success
                                    OK = 200,
                                    NoContent = 204,
                                    //client issue
                                    BadRequest = 400, Unauthorized = 401, Forbidden = 403, NotFound = 404, SessionNotFound = 454, MethodNotValid = 455,
                                    //server issue
                                    InternalServerError = 500, NotImplemented = 501,
                                    //other
                                    Unknown = 65535};

    /// <summary>
    /// Members count up from 0 in declaration order, and Unknown is pinned to 65535 so it cannot
    /// collide with them.
    /// </summary>
    public enum RtspMethod { OPTIONS, DESCRIBE, ANNOUNCE, SETUP, PLAY, PLAY_NOTIFY, PAUSE, TEARDOWN, GET_PARAMETER, SET_PARAMETER,
                                REDIRECT, RECORD, Unknown = 65535};

    public struct RtspConstants {
        /// <summary>
        /// The all-ones 32-bit value serves as the no-CSeq sentinel, and INVALID_PORT uses the same
        /// value.
        /// </summary>
        public const UInt32 INVALID_CSEQ = 0xffffffff;
        public const string RtspVersionStr = "RTSP/1.0";
        public const string LineSeparatorStr = "\r\n";
        public const UInt32 INVALID_PORT = 0xffffffff;
    }
}
