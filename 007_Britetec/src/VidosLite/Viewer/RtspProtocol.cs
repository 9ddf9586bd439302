namespace Britetec.VidosLite.Viewer
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// The Interleaved RTP packet class describes an RTP data packet interleaved into the RTP over TCP stream
    /// It's an RTP packet extended with RFC 2326 Section 10.12 interleaved header
    /// </summary>
    public class InterleavedRtpPacket : InterleavedPacket
    {
        /// <summary>
        /// The number of payload bytes. After deserialization this is RTP payload plus RTP extension headers.
        /// </summary>
        public uint PayloadByteCount { get; private set; }

        /// <summary>
        /// Private c'tor
        /// </summary>
        /// <param name="size">The size of the packet to allocate</param>
        /// <param name="payloadByteCount">The size of media samples only</param>
        private InterleavedRtpPacket(int size, uint payloadByteCount) : base(size)
        {
            // PayloadByteCount is taken from the source RTP packet's length minus its header
            // length, so it excludes any extension bytes these factories add or remove.
            this.PayloadByteCount = payloadByteCount;
        }

        /// <summary>
        /// Try to set the Onvif header extension on a given RTP packet with 0 fields.
        /// </summary>
        /// <param name="buffer">The data (including the interleaved header)</param>
        /// <returns>False if the buffer is too short to hold the header extension</returns>
        private static bool FillOnvifHeaderExtension(byte[] buffer)
        {
            // Byte 4 is the first RTP byte after the 4-byte interleaved header. It holds the CSRC
            // count in its low nibble and the X bit at 0x10, so it must exist before it is read.
            if (buffer.Length <= 4)
            {
                return false;
            }

            // This is the offset just past the CSRC list: 4 interleaved bytes, 12 fixed RTP bytes,
            // then 4 bytes per CSRC. For example, a CSRC count of 2 gives 16 + 8 = 24.
            int extensionOffset = RtpConstants.INTERLEAVED_HEADER_SIZE + RtpConstants.MIN_RTP_HEADER_LEN + (buffer[4] & 0x0F) * 4;
            // The extension block spans extensionOffset to extensionOffset + 15, so the buffer
            // must be longer than extensionOffset + 15 before any of those bytes is written.
            if (buffer.Length <= extensionOffset + 15)
            {
                return false;
            }

            // Set extension bit (X)
            buffer[4] |= 0x10;

            // Set extension header values
            buffer[extensionOffset + 0] = 0xAB;
            // The first two bytes are the profile id 0xABAC. The next two give a length of 3
            // 32-bit words, making 12 body bytes and 16 bytes in total with this 4-byte header.
            buffer[extensionOffset + 1] = 0xAC;
            buffer[extensionOffset + 2] = 0x00;
            buffer[extensionOffset + 3] = 0x03;
            // Body bytes 12 to 15 are cleared; 12 is the flags byte and 13 the CSeq-low byte used
            // by the setters below. Bytes 4 to 11 are the NTP timestamp and are not written here;
            // SetOnvifHeaderExtensionTimestamp fills them.
            buffer[extensionOffset + 12] = 0;
            buffer[extensionOffset + 13] = 0;
            buffer[extensionOffset + 14] = 0;
            buffer[extensionOffset + 15] = 0;

            // The caller in CreateWithHeaderExtension ignores this result.
            return true;
        }

        /// <summary>
        /// Create an interleaved RTP packet from an RTP packet (with or without Onvif header extension)
        /// </summary>
        /// <param name="rtpPacket">The RTP packet</param>
        /// <returns>The interleaved packet</returns>
        public static InterleavedRtpPacket CreateWithHeaderExtension(RtpPacket rtpPacket)
        {
            // If the source already carries the extension, it is copied as part of the header.
            // Otherwise a 16-byte gap is left after the header for FillOnvifHeaderExtension.
            var hasHeaderExtension = rtpPacket.HasOnvifHeaderExtension();
            int extraBytes = hasHeaderExtension ? 0 : RtpConstants.HDR_EXT_HDR_LEN + RtpConstants.ONVIF_HDR_EXT_PAYLOAD_LEN;
            // The allocation adds 4 bytes for the interleaved header in front of the RTP data.
            var packet = new InterleavedRtpPacket(4 + rtpPacket.Data.Length + extraBytes, (uint)(rtpPacket.Data.Length - rtpPacket.GetHeaderLen()));
            // The interleaved length field is 16 bits, so the RTP length is cast to ushort. A
            // failed header write yields null rather than a packet, and callers must handle that.
            if (!WriteInterleavedHeader(packet.Data, 0, (ushort)(rtpPacket.Data.Length + extraBytes)))
            {
                return null;
            }

            // The header goes to offset 4. The payload is then placed after the header plus the
            // 16-byte gap, so the gap sits between header and payload, where the extension
            // belongs.
            Array.Copy(rtpPacket.Data, 0, packet.Data, 4, rtpPacket.GetHeaderLen());
            Array.Copy(rtpPacket.Data, rtpPacket.GetHeaderLen(), packet.Data, 4 + rtpPacket.GetHeaderLen() + extraBytes, rtpPacket.Data.Length - rtpPacket.GetHeaderLen());

            // This runs only after the copy, so the X bit it sets in byte 4 is not overwritten by
            // the copied header.
            if (!hasHeaderExtension)
            {
                FillOnvifHeaderExtension(packet.Data);
            }

            return packet;
        }

        /// <summary>
        /// Create an interleaved RTP packet from an RTP packet (with or without Onvif header extension)
        /// </summary>
        /// <param name="rtpPacket">The RTP packet</param>
        /// <returns>The interleaved packet</returns>
        public static InterleavedRtpPacket CreateWithoutHeaderExtension(RtpPacket rtpPacket)
        {
            // The bytes removed are the whole extension, the last part of what GetHeaderLen
            // reports, which is where the extension sits after the CSRC list.
            var hasHeaderExtension = rtpPacket.HasOnvifHeaderExtension();
            int removeBytes = hasHeaderExtension ? rtpPacket.GetHeaderLen() - RtpConstants.MIN_RTP_HEADER_LEN - rtpPacket.GetCsrcLen() : 0;
            // The payload count uses the full original header length, so it is the same whether or
            // not the extension is stripped.
            var packet = new InterleavedRtpPacket(4 + rtpPacket.Data.Length - removeBytes, (uint)(rtpPacket.Data.Length - rtpPacket.GetHeaderLen()));
            if (!WriteInterleavedHeader(packet.Data, 0, (ushort)(rtpPacket.Data.Length - removeBytes)))
            {
                return null;
            }

            // Copying GetHeaderLen() - removeBytes bytes drops exactly the trailing extension and
            // keeps the fixed header and the CSRCs.
            Array.Copy(rtpPacket.Data, 0, packet.Data, 4, rtpPacket.GetHeaderLen() - removeBytes);

            if (rtpPacket.HasOnvifHeaderExtension())
            {
                // 0xEF clears only bit 0x10, the X bit, and leaves version, padding and CSRC count
                // untouched. Without it, receivers would parse the payload start as an extension.
                packet.Data[4] &= 0xEF;     // clear the X bit because hdr is removed
            }

            // The payload is shifted forward removeBytes bytes to close the gap left by the dropped
            // extension.
            Array.Copy(rtpPacket.Data, rtpPacket.GetHeaderLen(), packet.Data, 4 + rtpPacket.GetHeaderLen() - removeBytes, rtpPacket.Data.Length - rtpPacket.GetHeaderLen());

            return packet;
        }


        /// <summary>
        /// Create an interleaved RTP packet from an RTP packet
        /// </summary>
        /// <param name="rtpPacket">The RTP packet</param>
        /// <returns>The interleaved packet</returns>
        public static InterleavedRtpPacket Create(RtpPacket rtpPacket)
        {
            // This copies the RTP packet unchanged behind a 4-byte interleaved header, and the
            // extension state is left as the source had it.
            var packet = new InterleavedRtpPacket(4 + rtpPacket.Data.Length, (uint)(rtpPacket.Data.Length - rtpPacket.GetHeaderLen()));
            // The ushort cast limits the RTP length to 16 bits; a failed header write returns
            // null.
            if (!WriteInterleavedHeader(packet.Data, 0, (ushort)(rtpPacket.Data.Length)))
            {
                return null;
            }

            Array.Copy(rtpPacket.Data, 0, packet.Data, 4, rtpPacket.Data.Length);

            return packet;
        }

        /// <summary>
        /// Set the Header extension timestamp. Fails silently with return false for non-RTP packets,
        /// non extensions or short packets.
        /// </summary>
        /// <param name="time">The time</param>
        /// <returns>success</returns>
        public bool SetOnvifHeaderExtensionTimestamp(DateTime time)
        {
            // These three checks make the method a no-op, rather than an exception, on packets
            // without an extension or too short to hold one.
            if (this.Data.Length <= 4)
            {
                return false;
            }

            // The X bit must be set; otherwise the bytes at headerPos are payload, not an
            // extension.
            if ((this.Data[4] & 0x10) == 0)
            {
                return false;
            }

            // headerPos is the start of the extension header, after the interleaved header, the
            // fixed RTP header and the CSRCs. The timestamp occupies headerPos + 4 to headerPos +
            // 11.
            var headerPos = RtpConstants.INTERLEAVED_HEADER_SIZE + RtpConstants.MIN_RTP_HEADER_LEN + this.GetCsrcLen();
            if (this.Data.Length <= (headerPos + 11))
            {
                return false;
            }

            // The NTP seconds and fraction are each written as 4 bytes, most significant byte
            // first, in network byte order.
            var ts = NtpTime.DateTimeToNtp(time);
            this.Data[headerPos + 4] = (byte) ((ts.Seconds >> 24) & 0xFF);
            this.Data[headerPos + 5] = (byte) ((ts.Seconds >> 16) & 0xFF);
            this.Data[headerPos + 6] = (byte) ((ts.Seconds >> 8) & 0xFF);
            this.Data[headerPos + 7] = (byte) ((ts.Seconds >> 0) & 0xFF);
            this.Data[headerPos + 8] = (byte) ((ts.Fraction >> 24) & 0xFF);
            this.Data[headerPos + 9] = (byte) ((ts.Fraction >> 16) & 0xFF);
            this.Data[headerPos + 10] = (byte) ((ts.Fraction >> 8) & 0xFF);
            this.Data[headerPos + 11] = (byte) ((ts.Fraction >> 0) & 0xFF);

            return true;
        }

        /// <summary>
        /// Set the Header extension cseq lower. Fails silently with return false for non-RTP packets,
        /// non extensions or short packets.
        /// </summary>
        /// <param name="cseqLower">The lower 8 bits of the CSEQ</param>
        /// <returns>success</returns>
        public bool SetOnvifHeaderExtensionCseqLower(uint cseqLower)
        {
            if (this.Data.Length <= 4)
            {
                return false;
            }

            if ((this.Data[4] & 0x10) == 0)
            {
                return false;
            }

            // The CSeq-low byte is at offset 13 of the extension, right after the flags byte.
            var headerPos = RtpConstants.INTERLEAVED_HEADER_SIZE + RtpConstants.MIN_RTP_HEADER_LEN + this.GetCsrcLen() + RtpConstants.HDR_EXT_CSEQ_OFFSET;
            if (this.Data.Length <= headerPos)
            {
                return false;
            }

            // Only the low 8 bits of cseqLower are kept by the cast. For example, 0x1234 is stored
            // as 0x34.
            this.Data[headerPos] = (byte)(cseqLower);
            return true;
        }


        /// <summary>
        /// Set or clear a certain flag in the Header extension flags. Fails silently with return false for non-RTP packets,
        /// non extensions or short packets.
        /// </summary>
        /// <param name="flag">The flag</param>
        /// <param name="setFlag">Set or clear the flag</param>
        /// <returns>success</returns>
        public bool SetOnvifHeaderExtensionFlag(HdrExtFlags flag, bool setFlag)
        {
            if (this.Data.Length <= 4)
            {
                return false;
            }

            if ((this.Data[4] & 0x10) == 0)
            {
                return false;
            }

            // The flags byte is at offset 12 of the extension, the first byte after the 8-byte
            // timestamp.
            var headerPos = RtpConstants.INTERLEAVED_HEADER_SIZE + RtpConstants.MIN_RTP_HEADER_LEN + this.GetCsrcLen() + RtpConstants.HDR_EXT_FLAGS_OFFSET;
            if (this.Data.Length <= headerPos)
            {
                return false;
            }

            // Setting ORs the flag in and clearing ANDs with its complement, so other flags in the
            // byte are kept.
            if (setFlag) this.Data[headerPos] |= (byte)(flag);
            else this.Data[headerPos] &= (byte)(~flag);
            return true;
        }

        public static bool SetSsrc(uint ssrc, byte[] interleavedRtpPacketData)
        {
            // Offset 4 skips the interleaved header so the SSRC is written into the embedded RTP
            // header.
            return RtpPacket.SetSsrc(ssrc, interleavedRtpPacketData, 4);
        }
    }

    /// <summary>
    /// RTSP Base Message. This contains the command sequence number (CSeq) which is needed
    /// by almost all messages (and responses).
    /// </summary>
    public class RtspMessage
    {
        /// <summary>
        /// The command sequence number
        /// </summary>
        public uint CSeq { get; private set; }

        /// <summary>
        /// c'tor
        /// </summary>
        /// <param name="cseq">The CSeq</param>
        protected RtspMessage(uint cseq)
        {
            this.CSeq = cseq;
        }

        /// <summary>
        /// Deserialize the input string into the message object.
        /// This method does the basic string parsing and then calls OnDeserialize().
        /// Return false in case of any error.
        /// </summary>
        /// <param name="message">The full input message</param>
        /// <returns>success</returns>
        public bool Deserialize(string message)
        {
            // The first line is the request line and is split off without being checked. A message
            // with no CRLF at all fails.
            var elements = message.Split(new[] { "\r\n" }, 2, StringSplitOptions.None);
            if (elements.Length != 2)
            {
                return false;
            }

            // Every remaining line must be "Key: Value". An empty line, such as the blank line
            // that ends an RTSP header block, makes the whole parse fail, so that terminator must
            // not be passed in.
            var lines = elements[1].Split(new[] {"\r\n"}, StringSplitOptions.None);
            foreach (var line in lines)
            {
                var parts = line.Split(new[] {": "}, 2, StringSplitOptions.None);
                if (parts.Length != 2)
                {
                    return false;
                }

                // The return value of OnDeserialize is ignored, so unknown headers are accepted
                // silently. Headers are applied in order, and a repeated key overwrites the
                // earlier value.
                this.OnDeserialize(parts[0].Trim(), parts[1].Trim());
            }

            return true;
        }

        /// <summary>
        /// The parsing callback function called by Deserialize().
        /// This callback parses the CSeq field. Any implementing class must call the parent implementation.
        /// </summary>
        /// <param name="key">The key</param>
        /// <param name="value">The value</param>
        /// <returns>True if this function has completely deserialized the given key/value pair and no 
        /// derived class need to parse it</returns>
        protected virtual bool OnDeserialize(string key, string value)
        {
            uint newCSeq;
            // Only CSeq is handled here. Subclasses read Session themselves, because RtspRequest
            // itself does not parse it.
            if (RtspRequestInfo.DeserializeCSeq(key, value, out newCSeq))
            {
                this.CSeq = newCSeq;
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// RTSP Request Base class. A request is a message that clients send to us
    /// </summary>
    public class RtspRequest : RtspMessage
    {
        /// <summary>
        /// C'tor for the RTSP base request. Derived classes with Session in request/response must use this c'tor.
        /// </summary>
        /// <param name="cseq">The command sequence number</param>
        /// <param name="sessionId">The session Id</param>
        public RtspRequest(uint cseq, string sessionId) : base(cseq)
        {
            this.SessionId = sessionId;
        }

        public string SessionId { get; protected set; }
    }

    /// <summary>
    /// RTSP Options Request class. A class for an RTSP OPTIONS message
    /// </summary>
    public class RtspOptionsRequest : RtspRequest
    {
        /// <summary>
        /// The class c'tor
        /// </summary>
        public RtspOptionsRequest() : base(RtspConstants.INVALID_CSEQ, "")
        {
        }
    }

    /// <summary>
    /// RTSP Describe Request class. A class for an RTSP DESCRIBE message
    /// </summary>
    public class RtspDescribeRequest : RtspRequest
    {
        /// <summary>
        /// The class c'tor
        /// </summary>
        public RtspDescribeRequest() : base(RtspConstants.INVALID_CSEQ, "")
        {
        }
    }

    /// <summary>
    /// RTSP Session Setup Request class. A class for an RTSP SETUP message
    /// </summary>
    public class RtspSetupRequest : RtspRequest
    {
        /// <summary>
        /// A bool that is true if client requested TCP streaming
        /// </summary>
        public bool TcpRequested { get; private set; }

        /// <summary>
        /// A bool that is true if client requested UDP streaming
        /// </summary>
        public bool UdpRequested { get; private set; }

        /// <summary>
        /// The protocol that was request (currently only valid after UDP streaming)
        /// </summary>
        public string Protocol { get; private set; }

        /// <summary>
        /// A bool that is true if client requested unicast non-multicast streaming
        /// </summary>
        public bool UnicastRequested { get; private set; }

        /// <summary>
        /// The first TCP channel that the client requested (usually 0)
        /// </summary>
        public uint ChannelsFirst { get; private set; }

        /// <summary>
        /// The last TCP channel that the client requested (usually ChannelsFirst + 1)
        /// </summary>
        public uint ChannelsLast { get; private set; }

        /// <summary>
        /// The RTP client port number (for UDP streaming)
        /// </summary>
        public uint ClientRtpPort { get; private set; }

        /// <summary>
        /// The RTCP client port number (for UDP streaming)
        /// </summary>
        public uint ClientRtcpPort { get; private set; }

        /// <summary>
        /// The class c'tor
        /// </summary>
        public RtspSetupRequest() : base(RtspConstants.INVALID_CSEQ, "")
        {
            // If SETUP has no interleaved parameter, the channel defaults are 0 and 1. The ports
            // stay 0 when client_port is absent.
            this.TcpRequested = false;
            this.UdpRequested = false;
            this.Protocol = "";
            this.UnicastRequested = false;
            this.ChannelsFirst = 0;
            this.ChannelsLast = 1;
            this.ClientRtpPort = 0;
            this.ClientRtcpPort = 0;
        }

        protected override bool OnDeserialize(string key, string value)
        {
            if (base.OnDeserialize(key, value))
            {
                return true;
            }
         
            // Header names are matched case-insensitively. The Transport parameter values below
            // are compared case-sensitively.
            switch (key.ToLower())
            {
                case "session":
                    this.SessionId = value;
                    return true;

                case "transport":
                    var parameters = value.Split(new[] {';'});
                    foreach (var param in parameters)
                    {
                        // A single port sets both RTP and RTCP. For example, "client_port=5000"
                        // gives 5000/5000, while "client_port=5000-5001" gives 5000/5001.
                        if (param.IndexOf("client_port") == 0)
                        {
                            var portsNv = param.Split(new[] {'='});
                            if (portsNv.Length == 2)
                            {
                                var portStrings = portsNv[1].Split(new[] {'-'});
                                for (int p = 0; p < portStrings.Length; p++)
                                {
                                    uint n;
                                    if (!uint.TryParse(portStrings[p], out n))
                                    {
                                        // An unparsable port stops the scan but keeps any port
                                        // already read. A third value is ignored.
                                        break;
                                    }

                                    if (p == 0)
                                    {
                                        this.ClientRtpPort = n;
                                        this.ClientRtcpPort = n;
                                    }
                                    else if (p == 1)
                                    {
                                        this.ClientRtcpPort = n;
                                    }
                                    else
                                    {
                                        break;
                                    }
                                } 
                            }
                        }
                        else switch (param)
                        {
                            case "RTP/AVP/TCP":
                                this.TcpRequested = true;
                                this.Protocol = param;
                                break;

                            case "RTP/AVP":
                            case "RTP/AVP/UDP":
                                this.UdpRequested = true;
                                this.Protocol = param;
                                break;

                            case "unicast":
                                this.UnicastRequested = true;
                                break;
                        }

                        // This check runs for every parameter and is not tied to the switch above.
                        // "interleaved=2-3" gives channels 2 and 3, and a lone "interleaved=4"
                        // leaves ChannelsLast at its default of 1.
                        if (param.IndexOf("interleaved=") == 0)
                        {
                            var channelPorts = param.Split(new[] { '=' });
                            if (channelPorts.Length == 2)
                            {
                                var channelStrings = channelPorts[1].Split(new[] { '-' });
                                uint v;
                                if (uint.TryParse(channelStrings[0], out v))
                                    this.ChannelsFirst = v;
                                if (channelStrings.Length > 1)
                                {
                                    uint v1;
                                    if (uint.TryParse(channelStrings[1], out v1))
                                        this.ChannelsLast = v1;
                                }
                            }
                        }
                    }

                    return true;
            }

            return false;
        }
    }

    /// <summary>
    /// RTSP Play Request class. A class for an RTSP PLAY message
    /// </summary>
    public class RtspPlayRequest : RtspRequest
    {
        /// <summary>
        /// The class c'tor
        /// </summary>
        public RtspPlayRequest() : base(RtspConstants.INVALID_CSEQ, "")
        {
        }

        protected override bool OnDeserialize(string key, string value)
        {
            if (base.OnDeserialize(key, value))
            {
                return true;
            }
            
            switch (key.ToLower())
            {
                case "session":
                    this.SessionId = value;
                    return true;
            }

            return false;
        }
    }

    /// <summary>
    /// RTSP Teardown Request class. A class for an RTSP TEARDOWN message
    /// </summary>
    public class RtspTeardownRequest : RtspRequest
    {
        /// <summary>
        /// The class c'tor
        /// </summary>
        public RtspTeardownRequest() : base(RtspConstants.INVALID_CSEQ, "")
        {
        }

        protected override bool OnDeserialize(string key, string value)
        {
            if (base.OnDeserialize(key, value))
            {
                return true;
            }

            switch (key.ToLower())
            {
                case "session":
                    this.SessionId = value;
                    return true;
            }

            return false;
        }
    }

    /// <summary>
    /// RTSP SetParameter Request class. A class for an RTSP SET_PARAMETER messagea
    /// </summary>
    public class RtspSetParameterRequest : RtspRequest
    {
        /// <summary>
        /// The class c'tor
        /// </summary>
        public RtspSetParameterRequest() : base(RtspConstants.INVALID_CSEQ, "")
        {
        }

        protected override bool OnDeserialize(string key, string value)
        {
            if (base.OnDeserialize(key, value))
            {
                return true;
            }
            
            switch (key.ToLower())
            {
                case "session":
                    this.SessionId = value;
                    return true;
            }

            return false;
        }
    }

    /// <summary>
    /// RTSP Response class. This is the response version of RtspMessage
    /// </summary>
    public class RtspResponse : RtspMessage
    {
        /// <summary>
        /// The error code of the response
        /// </summary>
        public RtspErrorCode Code { get; set; }

        /// <summary>
        /// The session Id
        /// </summary>
        public string SessionId { get; set; }

        /// <summary>
        /// A array of name/value parameters added to the RTSP reply.
        /// </summary>
        public Dictionary<string, string> Headers { get; private set; }

        protected RtspResponse(uint cseq, RtspErrorCode code, string sessionId)
            : base(cseq)
        {
            this.Code = code;
            this.SessionId = sessionId;
            this.Headers = new Dictionary<string, string>();
        }

        /// <summary>
        /// The base serialize function that serializes the status line, the CSeq and the headers of the response.
        /// </summary>
        /// <param name="stream">The response stream to append serialized elements to</param>
        /// <returns>success</returns>
        protected bool SerializeBase(StringBuilder stream)
        {
            string code = "";
            switch (this.Code)
            {
                case RtspErrorCode.OK:
                    code = "200 OK";
                    break;
                case RtspErrorCode.BadRequest:
                    code = "400 BadRequest";
                    break;
                case RtspErrorCode.Unauthorized:
                    code = "401 Unauthorized";
                    break;
                case RtspErrorCode.Forbidden:
                    code = "403 Forbidden";
                    break;
                case RtspErrorCode.NotFound:
                    code = "404 Not Found";
                    break;
                case RtspErrorCode.SessionNotFound:
                    code = "454 Session Not Found";
                    break;
                case RtspErrorCode.MethodNotValid:
                    code = "455 Method Not Valid in This State";
                    break;
                case RtspErrorCode.InternalServerError:
                    code = "500 Internal Server Error";
                    break;
                case RtspErrorCode.NotImplemented:
                    code = "501 Not Implemented";
                    break;
                default:
                    code = "Invalid HttpError value";
                    break;
            }

            // A code outside the switch still produces a status line, just with non-numeric text.
            stream.Append("RTSP/1.0 " + code + "\r\n");

            stream.Append("CSeq: " + this.CSeq.ToString() + "\r\n");

            // Extra headers come after CSeq in the dictionary's enumeration order, before the
            // subclass adds Session and Transport.
            foreach (var key in this.Headers.Keys)
                stream.AppendFormat("{0}: {1}{2}", key, this.Headers[key], "\r\n");

            // This always returns true, so subclasses fail only on their own checks.
            return true;
        }
    }

    /// <summary>
    /// RTSP Error Response class
    /// </summary>
    public class RtspErrorResponse : RtspResponse
    {
        /// <summary>
        /// The class c'tor
        /// </summary>
        /// <param name="cseq">The CSeq received from the client (which we must echo back)</param>
        /// <param name="code">The error code</param>
        public RtspErrorResponse(uint cseq, RtspErrorCode code) : base(cseq, code, "")
        {
        }

        /// <summary>
        /// Serialize an RTSP Error Response message into a stream string
        /// </summary>
        /// <param name="stream">The respsone stream which the function serializes to</param>
        /// <returns>success</returns>
        public bool Serialize(out string stream)
        {
            // Initialize response
            stream = null;
            // On failure the out string stays null. RtspEmptyResponse instead starts it as "".
            var streamStrBuilder = new StringBuilder();

            if (!SerializeBase(streamStrBuilder))
            {
                return false;
            }

            // The blank line ends the header block. Without it, the client keeps waiting for more
            // headers.
            streamStrBuilder.Append("\r\n"); // final delimiter

            stream = streamStrBuilder.ToString();

            return true;
        }
    }

    /// <summary>
    /// RTSP Setup TCP Response class. The response to RtspSetupRequest.
    /// </summary>
    public class RtspSetupTcpResponse : RtspResponse
    {
        /// <summary>
        /// The first agreed upon channel for meta data exchange
        /// </summary>
        public uint ChannelsFirst { get; private set; }

        /// <summary>
        /// The last agreed upon channel for meta data exchange
        /// </summary>
        public uint ChannelsLast { get; private set; }

        /// <summary>
        /// The class c'tor
        /// </summary>
        /// <param name="cseq">The CSeq received from the client (which we must echo back)</param>
        /// <param name="sessionId">The session Id</param>
        /// <param name="channelsFirst">The first agreed upon channel</param>
        /// <param name="channelsLast">The last agreed upon channel</param>
        public RtspSetupTcpResponse(uint cseq, string sessionId, uint channelsFirst, uint channelsLast)
            : base(cseq, RtspErrorCode.OK, sessionId)
        {
            this.ChannelsFirst = channelsFirst;
            this.ChannelsLast = channelsLast;
        }

        /// <summary>
        /// Serialize an RTSP SETUP response message into a stream string
        /// </summary>
        /// <param name="stream">The respsone stream which the function serializes to</param>
        /// <returns>success</returns>
        public bool Serialize(out string stream)
        {
            // Initialize response
            stream = null;
            var streamStrBuilder = new StringBuilder();

            if (!SerializeBase(streamStrBuilder))
            {
                return false;
            }

            // Add Session ID
            if (string.IsNullOrEmpty(this.SessionId))
            {
                return false;
            }

            streamStrBuilder.Append("Session: " + SessionId + "\r\n");
            // This echoes the agreed channel pair. For example, 0 and 1 produce "interleaved=0-1".
            streamStrBuilder.AppendFormat("Transport: RTP/AVP/TCP;unicast;interleaved={0}-{1}\r\n", this.ChannelsFirst, this.ChannelsLast);

            streamStrBuilder.Append("\r\n"); // final delimiter

            stream = streamStrBuilder.ToString();

            return true;
        }
    }

    /// <summary>
    /// RTSP Setup UDP Response class. The response to RtspSetupRequest.
    /// </summary>
    public class RtspSetupUdpResponse : RtspResponse
    {
        /// <summary>
        /// The protocol to use for UDP streaming
        /// </summary>
        public string Protocol { get; private set; }

        /// <summary>
        /// The RTP client port number
        /// </summary>
        public uint ClientRtpPort { get; private set; }

        /// <summary>
        /// The RTCP client port number
        /// </summary>
        public uint ClientRtcpPort { get; private set; }

        /// <summary>
        /// The RTP server port number
        /// </summary>
        public uint ServerRtpPort { get; private set; }

        /// <summary>
        /// The RTCP server port number
        /// </summary>
        public uint ServerRtcpPort { get; private set; }

        /// <summary>
        /// The c'tor
        /// </summary>
        /// <param name="cseq">The CSeq received from the client (which we must echo back)</param>
        /// <param name="sessionId">The session Id</param>
        /// <param name="protocol">The protocol</param>
        /// <param name="clientRtpPort">The RTP client port number</param>
        /// <param name="clientRtcpPort">The RTCP client port number</param>
        /// <param name="serverRtpPort">The RTP server port number</param>
        /// <param name="serverRtcpPort">The RTCP server port number</param>
        public RtspSetupUdpResponse(uint cseq, string sessionId, string protocol, uint clientRtpPort, uint clientRtcpPort, uint serverRtpPort, uint serverRtcpPort) : base(cseq, RtspErrorCode.OK, sessionId)
        {
            this.Protocol = protocol;
            this.ClientRtpPort = clientRtpPort;
            this.ClientRtcpPort = clientRtcpPort;
            this.ServerRtpPort = serverRtpPort;
            this.ServerRtcpPort = serverRtcpPort;
        }

        /// <summary>
        /// Serialize an RTSP SETUP response message into a stream string
        /// </summary>
        /// <param name="stream">The respsone stream which the function serializes to</param>
        /// <returns>success</returns>
        public bool Serialize(out string stream)
        {
            // Initialize response
            stream = null;
            var streamStrBuilder = new StringBuilder();

            if (!SerializeBase(streamStrBuilder))
            {
                return false;
            }

            // Add Session ID
            if (string.IsNullOrEmpty(this.SessionId))
            {
                return false;
            }

            streamStrBuilder.Append("Session: " + SessionId + "\r\n");
            // A port range is written only when RTCP differs from RTP. For example, 5000 and 5001
            // give "5000-5001", and equal ports give just "5000".
            streamStrBuilder.AppendFormat("Transport: {0};unicast;client_port={1}{2};server_port={3}{4}\r\n",
                this.Protocol,
                this.ClientRtpPort,
                (this.ClientRtcpPort != this.ClientRtpPort) ? String.Format("-{0}", ClientRtcpPort) : "",
                this.ServerRtpPort,
                (this.ServerRtcpPort != this.ServerRtpPort) ? String.Format("-{0}", ServerRtcpPort) : "");

            streamStrBuilder.Append("\r\n"); // final delimiter

            stream = streamStrBuilder.ToString();

            return true;
        }
    }

    /// <summary>
    /// RTSP Play Response class. The response to RtspPlayRequest.
    /// </summary>
    internal class RtspPlayResponse : RtspResponse
    {
        public int TimeoutS { get; private set; }

        /// <summary>
        /// The class c'tor
        /// </summary>
        /// <param name="cseq">The CSeq received from the client (which we must echo back)</param>
        /// <param name="sessionId">The session Id</param>
        /// <param name="timeoutS">The session timeout in seconds (negative to omit it)</param>
        public RtspPlayResponse(uint cseq, string sessionId, int timeoutS) : base(cseq, RtspErrorCode.OK, sessionId)
        {
            this.TimeoutS = timeoutS;
        }

        /// <summary>
        /// Serialize an RTSP PLAY response message into a stream string
        /// </summary>
        /// <param name="stream">The respsone stream which the function serializes to</param>
        /// <returns>success</returns>
        public bool Serialize(out string stream)
        {
            // Initialize response
            stream = null;
            var streamStrBuilder = new StringBuilder();

            if (!SerializeBase(streamStrBuilder))
            {
                return false;
            }

            // A PLAY reply without a session is refused, the same as for SETUP.
            if (string.IsNullOrEmpty(this.SessionId))
            {
                return false;
            }

            streamStrBuilder.Append("Session: " + this.SessionId);
            // A negative timeout omits the parameter. For example, 60 gives "Session:
            // abc;timeout=60".
            if (this.TimeoutS >= 0)
                streamStrBuilder.Append(";timeout=" + this.TimeoutS.ToString());
            streamStrBuilder.Append("\r\n");

            streamStrBuilder.Append("\r\n"); // final delimiter

            stream = streamStrBuilder.ToString();

            return true;
        }
    }

    /// <summary>
    /// RTSP Empty Response class. The response to RTSP commands that return only RTSP/1.0 200 OK.
    /// </summary>
    public class RtspEmptyResponse : RtspResponse
    {
        /// <summary>
        /// The class c'tor
        /// </summary>
        /// <param name="cseq">The CSeq received from the client (which we must echo back)</param>
        public RtspEmptyResponse(uint cseq) : base(cseq, RtspErrorCode.OK, "")
        {
        }

        /// <summary>
        /// Serialize an RTSP Empty response message into a stream string
        /// </summary>
        /// <param name="stream">The respsone stream which the function serializes to</param>
        /// <returns>success</returns>
        public bool Serialize(out string stream)
        {
            // Initialize response
            stream = "";
            var streamStrBuilder = new StringBuilder();

            if (!SerializeBase(streamStrBuilder))
            {
                return false;
            }

            streamStrBuilder.Append("\r\n"); // final delimiter

            stream = streamStrBuilder.ToString();

            return true;
        }
    }
}
