/*
 * Parses an RTSP request into its method, URI, CSeq and a dictionary of headers. TryParseInfo
 * checks the request line and creates the instance, whose constructor stores every header line in
 * Headers; it then looks up CSeq separately. Parsing fails when the request line is not exactly
 * three space-separated parts, the method is not one of the six recognised ones, or no valid CSeq
 * line exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Britetec.VidosLite.Viewer
{
    public class RtspRequestInfo
    {
        public RtspRequestInfo(Uri requestUri, string header)
        {
            // Method and CSeq start as Unknown and INVALID_CSEQ; only TryParseInfo fills them in.
            this.Method = RtspMethod.Unknown;
            this.RequestUri = requestUri;
            this.Header = header;
            this.CSeq = RtspConstants.INVALID_CSEQ;
            this.Headers = new Dictionary<string, string>();

            ParseHeader();
        }

        private void ParseHeader()
        {
            string[] lines = this.Header.Replace("\r", "").Split('\n');
            for (int i = 1; i < lines.Length; i++)
            {
                int separatorIndex = lines[i].IndexOf(':');

                // Lines without a colon, or starting with one, are skipped. The value keeps any
                // later colons, so a value containing a URL stays whole.
                if (separatorIndex > 0)
                {
                    string key = lines[i].Substring(0, separatorIndex);
                    string value = lines[i].Substring(separatorIndex + 1);

                    this.Headers[key.ToLower().Trim()] = value.Trim();
                }
            }
        }
        public RtspMethod Method
        {
            get;
            set;
        }
        public Uri RequestUri
        {
            get;
            private set;
        }
        public string Header
        {
            get;
            private set;
        }
        public Dictionary<string, string> Headers
        {
            get;
            private set;
        }

        public UInt32 CSeq
        {
            get;
            set;
        }


        public static bool TryParseInfo(string msg, out RtspRequestInfo requestInfo)
        {
            requestInfo = null;
            string[] separator = new string[] { "\r\n" };
            // Splits only on CRLF, unlike ParseHeader, which also accepts a bare LF. A message
            // using LF alone becomes one line here and fails the count check.
            string[] lines = msg.Split(separator, StringSplitOptions.None);

            // parse info:
            // ---------------------------------------------------------------------
            //      METHOD OPTIONS_URI RTSP/1.0\r\n
            //      [CSeq: 18\r\n]
            // ---------------------------------------------------------------------

            // at least 2 lines (first and cseq:)
            if (lines.Length < 2)
                return false;

            // firstLine: Method, URI, RTSP/1.0
            char[] whiteSpace = new char[] { ' ' };
            string[] firstLine = lines[0].Split(whiteSpace);
            // "OPTIONS * RTSP/1.0" gives three parts. A double space creates an empty part and
            // fails this check.
            if (firstLine.Length != 3)
                return false;

            // "*" (e.g. OPTIONS *) names the server as a whole and is read as its root. new Uri
            // throws an exception on another relative or malformed URI, because nothing here
            // catches it.
            requestInfo = new RtspRequestInfo(new Uri(firstLine[1] == "*" ? "rtsp://localhost/" : firstLine[1]), msg);
            if (string.IsNullOrWhiteSpace(requestInfo.RequestUri.ToString()))
                return false;

            RtspMethod method;
            if (!RtspRequestInfo.DeserializeMethod(firstLine[0], out method))
                return false;
            requestInfo.Method = method;

            bool foundCSeq = false;
            string[] keyValueSeparator = new string[] { ": " };
            // The first line whose key is "cseq" in any letter case and whose value parses to
            // something other than INVALID_CSEQ wins. The separator must be exactly ": ", so
            // "CSeq:18" is skipped.
            for (int i = 1; i < lines.Length; i++)
            {
                string[] keyValue = lines[i].Split(keyValueSeparator, 2, StringSplitOptions.None);
                if (keyValue.Length != 2)
                    continue;
                UInt32 cSeq;
                if (RtspRequestInfo.DeserializeCSeq(keyValue[0], keyValue[1], out cSeq))
                {
                    requestInfo.CSeq = cSeq;
                    foundCSeq = true;
                    break;
                }
            }
            if (!foundCSeq)
                return false; // no CSeq found

            return true;
        }

        private static bool DeserializeMethod(string methodStr, out RtspMethod rtspMethod)
        {
            rtspMethod = RtspMethod.Unknown;
            // ToLower makes the match case-insensitive. Any other method, such as PAUSE, stays
            // Unknown and fails.
            switch (methodStr.ToLower())
            {
                case "describe":
                    rtspMethod = RtspMethod.DESCRIBE;
                    break;
                case "setup":
                    rtspMethod = RtspMethod.SETUP;
                    break;
                case "play":
                    rtspMethod = RtspMethod.PLAY;
                    break;
                case "options":
                    rtspMethod = RtspMethod.OPTIONS;
                    break;
                case "teardown":
                    rtspMethod = RtspMethod.TEARDOWN;
                    break;
                case "set_parameter":
                    rtspMethod = RtspMethod.SET_PARAMETER;
                    break;
            }

            if (rtspMethod == RtspMethod.Unknown)
                return false;
            return true;
        }

        /// <summary>
        /// Returns false for keys other than cseq, for values Convert.ToUInt32 cannot parse or that
        /// overflow, and for a value equal to INVALID_CSEQ.
        /// </summary>
        public static bool DeserializeCSeq(string key, string value, out UInt32 cseq)
        {
            cseq = RtspConstants.INVALID_CSEQ;
            try
            {
                switch (key.ToLower())
                {
                    case "cseq":
                        cseq = Convert.ToUInt32(value, CultureInfo.InvariantCulture);
                        break;
                }
            }
            catch
            {
                return false;
            }
            if (cseq == RtspConstants.INVALID_CSEQ)
                return false;
            return true;
        }


    }
}
