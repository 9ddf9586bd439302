using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using Britetec.Util;

namespace Britetec.VidosLite.Viewer
{
	/// <summary>
	/// Class containing session specific data of one rtsp session.
	/// </summary>
	public class RtspSession
	{
		/// <summary>
		/// Define the possible states of an rtsp session.
		/// </summary>
		private enum RtspSessionState
		{
			/// <summary>
			/// Initial state, SETUP not sent yet.
			/// </summary>
			Init,

			/// <summary>
			/// SETUP has been successfully finished.
			/// </summary>
			Ready,

			/// <summary>
			/// PLAY has been sent.
			/// </summary>
			Play
		}

		/// <summary>
		/// Function signature used as delegate passed to class raising the play event.
		/// </summary>
		/// <param name="session">The session for whom the play request has been received.</param>
		public delegate void OnFirstPlayDelegate(RtspSession session);

		/// <summary>
		/// Event to notify listeners about first play request in session.
		/// </summary>
		public event OnFirstPlayDelegate OnFirstPlay;

		/// <summary>
		/// Function signature used as delegate passed to class raising the close event.
		/// </summary>
		/// <param name="session">The session who has been closed.</param>
		public delegate void OnClosedDelegate(RtspSession session);

		/// <summary>
		/// Event to notify listeners that the session has been closed.
		/// </summary>
		public event OnClosedDelegate OnClosed;

		/// <summary>
		/// Constructs an instance of the class.
		/// </summary>
		/// <param name="sessionCreateInfo">The information passed to the session upon creation.</param>
		public RtspSession(RtspSessionCreateInfo sessionCreateInfo)
		{
			// Ids come from a static counter that is incremented without locking, so they are
			// unique only while sessions are constructed from one thread at a time.
			Id = s_instanceCount++;

			UseUdp = false;						// by default client wants to use TCP

			m_sessionCreateInfo = sessionCreateInfo;

			SuppressRtcpSenderReports = false;	// RTCP SRs will be sent by default

			// Only bit 0 of the debug mode switches on logging of every rtsp request and response.
			m_debug = (MainStartup.GetDebugMode() & (uint)DebugModeType.ExtendedLogging) != 0;
		}

		/// <summary>
		/// Determines if the client wants to receive the stream via UDP or TCP. If the server refuses the request, the client will fallback to TCP.
		/// </summary>
		public bool UseUdp { get; private set; }

		/// <summary>
		/// Defines the internal ID of the rtsp session.
		/// </summary>
		public ulong Id { get; private set; }

		/// <summary>
		/// Determines if the client accepted that the communicator sends RTCP sender reports.
		/// </summary>
		public bool SuppressRtcpSenderReports { get; private set; }

		/// <summary>
		/// Gets or sets the session description.
		/// </summary>
		public SessionDescriptionInfo SessionDescription { get; set; }

		/// <summary>
		/// Will be called when the session has been activated.
		/// </summary>
		/// <param name="sessionTimeout">Defines the time without requests it will take until the session is considered as timed out.</param>
		public void OnOpen(TimeSpan sessionTimeout)
		{
			// The timeout is rounded to whole seconds for the log only, so 29.6 s is logged as 30;
			// the exact TimeSpan is what gets stored.
			Logger.Log(Logger.LogType.Info, "Opening rtsp session {0}, timeout {1}s", Id, (int)(sessionTimeout.TotalSeconds + 0.5));

			m_timeOut = sessionTimeout;
		}

		/// <summary>
		/// Must be called before the session is closed.
		/// </summary>
		public void OnClose()
		{
			Logger.Log(Logger.LogType.Info, "Closing rtsp session {0} ({1})", Id,m_sessionId);

			// The communicator is released under the same lock that SendRtpPacket and
			// SendRtcpPacket take, so a send running on another thread cannot use it after
			// Cleanup.
			lock (m_udpCommunicatorMutex) {
				if (m_udpCommunicator != null) {
					m_udpCommunicator.Cleanup();
					m_udpCommunicator = null;
				}
			}

			// Listeners are notified after the UDP resources have been released, so a handler
			// never sees a half-closed communicator.
			if (OnClosed != null) {
				Logger.Log(Logger.LogType.Info, "Sending rtsp session {0} ({1}) closed notifcation", Id, m_sessionId);

				OnClosed(this);
			}
		}

		/// <summary>
		/// Must be called when an rtsp request has been received and thus must be validated and handled.
		/// </summary>
		/// <param name="requestInfo">The rtsp request.</param>
		public void OnRequest(RtspRequestInfo requestInfo)
		{
			// A missing request or header is dropped without any response and without refreshing
			// the last request time, so it does not keep the session alive.
			if (requestInfo == null) {
				return;
			}

			if (requestInfo.Header == null) {
				return;
			}

			string message = requestInfo.Header;

			if (m_debug) {
				Logger.Log(Logger.LogType.Debug, "Rtsp request \"{0}\" at rtsp session {1} ({2})", message, Id, m_sessionId);
			}

			switch (requestInfo.Method) {
				case RtspMethod.OPTIONS: {
					RtspOptionsRequest optionsRequest = new RtspOptionsRequest();
					optionsRequest.Deserialize(message);

					string response = CreateOptionsResponse(optionsRequest.CSeq);
					SendRtspResponse(response);
				}
				break;

				case RtspMethod.DESCRIBE: {
					RtspDescribeRequest describeRequest = new RtspDescribeRequest();
					describeRequest.Deserialize(message);

					string response = CreateDescribeResponse(describeRequest.CSeq);
					SendRtspResponse(response);
				}
				break;

				case RtspMethod.SETUP: {
					Setup(message);
				}
				break;

				case RtspMethod.PLAY: {
					Play(message);
				}
				break;

				case RtspMethod.TEARDOWN: {
					Teardown(message);
				}
				break;

				case RtspMethod.SET_PARAMETER: {
					HandleSetParameter(message);
				}
				break;

				default: {
					RtspRequest baseRequest = new RtspRequest(RtspConstants.INVALID_CSEQ, "");
					baseRequest.Deserialize(message);

					SendEmptyResponse(baseRequest.CSeq, RtspErrorCode.NotImplemented);
				}
				break;
			}

			// Every handled request counts as activity, including rejected ones and unknown
			// methods, and this is what HasTimedOut measures against.
			m_lastRequestTime = DateTime.Now;
		}

		/// <summary>
		/// Creates the rtsp options response.
		/// </summary>
		/// <param name="cseq">The request correlation sequence number of the current request.</param>
		/// <returns>The response string.</returns>
		private string CreateOptionsResponse(uint cseq)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("RTSP/1.0 200 OK\r\n");
			sb.Append("CSeq: " + cseq + "\r\n");
			sb.Append("Public: OPTIONS, DESCRIBE, SETUP, TEARDOWN, PLAY, SET_PARAMETER\r\n\r\n");

			return sb.ToString();
		}

		/// <summary>
		/// Creates the rtsp describe response.
		/// </summary>
		/// <param name="cseq">The request correlation sequence number of the current request.</param>
		/// <returns>The response string.</returns>
		private string CreateDescribeResponse(uint cseq)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("v=0\r\n");
			sb.AppendFormat("o={0} 0 0 IN IP4 {1}\r\n", m_sessionCreateInfo.UserName, m_sessionCreateInfo.ClientIpEndPoint.Address);
			sb.Append("s=Bosch Videojet decoder VOCS\r\n");
			sb.Append("t=0 0\r\n");
			sb.Append("c=IN IP4 " + m_sessionCreateInfo.ServerIpEndPoint.Address + "\r\n");
			sb.Append("m=video 0 RTP/AVP 96\r\n");
			// The control id is the line id and the encoder id, each padded to two digits, e.g.
			// line 3 and encoder 12 give "streamid=03-12".
			sb.AppendFormat("a=control:streamid={0:D2}-{1:D2}\r\n", m_sessionCreateInfo.LineId, m_sessionCreateInfo.EncoderId);
			sb.Append("a=rtpmap:96 H264/90000\r\n");

			// Until a session description is set, a fixed Main profile at level 5.1 is announced
			// without parameter sets, e.g. "profile-level-id=4D0033".
			if (SessionDescription == null) {
				uint profileIdc = 0x4d; // Main
				uint profileIop = 0x00;
				uint level = 51; // level 5.1

				sb.AppendFormat("a=fmtp:96 profile-level-id={0:X2}{1:X2}{2:X2};\r\n", profileIdc, profileIop, level);
			}
			else {
				// Sps and Pps must both be non-null here, because Convert.ToBase64String throws on
				// null.
				sb.AppendFormat("a=fmtp:96 profile-level-id={0:X2}{1:X2}{2:X2}; sprop-parameter-sets={3},{4};\r\n", 
					SessionDescription.ProfileIdc, SessionDescription.ProfileIop, SessionDescription.Level,
					Convert.ToBase64String(SessionDescription.Sps), Convert.ToBase64String(SessionDescription.Pps));
			}

			string content = sb.ToString();

			sb = new StringBuilder();
			sb.Append("RTSP/1.0 200 OK\r\n");
			sb.Append("CSeq: " + cseq + "\r\n");
			sb.Append("Cache-control: no-cache\r\n");
			sb.Append("Content-Type: application/sdp\r\n");
			// Content-Length counts chars, not bytes, so it is only correct while the SDP text
			// stays single-byte in the encoding the communicator sends with.
			sb.Append("Content-Length: " + content.Length + "\r\n");
			sb.Append("\r\n");
			sb.Append(content);

			return sb.ToString();
		}

		/// <summary>
		/// Gets the rtsp methods that are allowed in current session state.
		/// </summary>
		/// <returns>The set of allowed methods or an empty string if nothing is allowed.</returns>
		private string GetAllowedMethods()
		{
			switch (m_sessionState) {
				case RtspSessionState.Init: {
					return "DESCRIBE, SETUP";
				}

				case RtspSessionState.Ready: {
					return "DESCRIBE, SETUP, PLAY, TEARDOWN";
				}

				case RtspSessionState.Play: {
					return "PLAY, TEARDOWN";
				}
			}

			// This is reached only if a state is added to the enum without a case above.
			return "";
		}

		/// <summary>
		/// Checks if the desired method is valid to call in the current session state.
		/// </summary>
		/// <param name="desiredMethod">The rtsp method to check if it is valid.</param>
		/// <returns>True, if the method is valid, false otherwise.</returns>
		private bool IsMethodValid(RtspMethod desiredMethod)
		{
			// SETUP is refused only while playing; PLAY and TEARDOWN need at least one finished
			// SETUP; every other method gives false.
			switch (desiredMethod) {
				case RtspMethod.SETUP: {
					return m_sessionState != RtspSessionState.Play;
				}

				case RtspMethod.PLAY: {
					return m_sessionState != RtspSessionState.Init;
				}

				case RtspMethod.TEARDOWN: {
					return m_sessionState != RtspSessionState.Init;
				}
			}

			return false;
		}

		/// <summary>
		/// Sends an empty rtsp response with a given error code.
		/// </summary>
		/// <param name="cseq">The request correlation sequence number of the request this response belongs to.</param>
		/// <param name="code">The error code to send.</param>
		private void SendEmptyResponse(uint cseq, RtspErrorCode code)
		{
			RtspEmptyResponse emptyResponse = new RtspEmptyResponse(cseq);
			// Unknown leaves whatever code RtspEmptyResponse sets by default.
			if (code != RtspErrorCode.Unknown) {
				emptyResponse.Code = code;
			}

			string response;
			emptyResponse.Serialize(out response);

			SendRtspResponse(response);
		}

		/// <summary>
		/// Sends a given rtsp response to the client.
		/// </summary>
		/// <param name="stream">The response string.</param>
		private void SendRtspResponse(string stream)
		{
			if (m_debug) {
				Logger.Log(Logger.LogType.Debug, "Rtsp response \"{0}\" at rtsp session {1} ({2})", stream, Id, m_sessionId);
			}

			m_sessionCreateInfo.Communicator.SendResponse(stream);
		}

		/// <summary>
		/// Generates a random string for the desired fixed size.
		/// </summary>
		/// <param name="length">The length of the random string to generate.</param>
		/// <returns>The random string.</returns>
		private static string GenerateRandomString(int length)
		{
			StringBuilder sb = new StringBuilder();
			byte[] randomBytes = new byte[4];

			// Each char costs four random bytes. The modulo over 62 chars leaves a very slight
			// bias towards the first chars of the set.
			for (int i = 0; i < length; ++i) {
				s_random.GetBytes(randomBytes);
				uint value = BitConverter.ToUInt32(randomBytes, 0);
				sb.Append(s_defaultRandomChars[(int)(value % (uint)s_defaultRandomChars.Length)]);
			}

			return sb.ToString();
		}

		/// <summary>
		/// Handles an rtsp SETUP request.
		/// </summary>
		/// <param name="message">The raw input buffer containing the setup request.</param>
		private void Setup(string message)
		{
			RtspSetupRequest setupRequest = new RtspSetupRequest();
			setupRequest.Deserialize(message);

			// The request is parsed before the state check so the error response can echo its
			// CSeq.
			if (!IsMethodValid(RtspMethod.SETUP)) {
				// this method is not allowed by state

				RtspErrorResponse errorResponse = new RtspErrorResponse(setupRequest.CSeq, RtspErrorCode.MethodNotValid);
				errorResponse.Headers["Allow"] = GetAllowedMethods();

				string response;
				errorResponse.Serialize(out response);

				SendRtspResponse(response);

				return;
			}

			// Only TCP interleaving and unicast are served; anything else is answered with
			// NotImplemented.
			if (!setupRequest.TcpRequested && !setupRequest.UnicastRequested) {
				// ignore connection types other than tcp and unicast

				Logger.Log(Logger.LogType.Warning, "SETUP request in rtsp session {0} ({1}) did not request a supported connection type", Id, m_sessionId);

				RtspErrorResponse errorResponse = new RtspErrorResponse(setupRequest.CSeq, RtspErrorCode.NotImplemented);

				string errorString;
				errorResponse.Serialize(out errorString);

				SendRtspResponse(errorString);

				return;
			}

			if (setupRequest.TcpRequested) {
				// embedded binary data

				Logger.Log(Logger.LogType.Info, "SETUP request in rtsp session {0} ({1}) requests tcp", Id, m_sessionId);

				// Interleaved data is always sent on channel 0, so any other start channel is
				// rejected.
				if (setupRequest.ChannelsFirst != 0) {
					// ignore channel number greater than 0

					Logger.Log(Logger.LogType.Warning, "SETUP request in rtsp session {0} ({1}) did not request a start channel of 0", Id, m_sessionId);

					RtspErrorResponse errorResponse = new RtspErrorResponse(setupRequest.CSeq, RtspErrorCode.NotImplemented);

					string errorString;
					errorResponse.Serialize(out errorString);

					SendRtspResponse(errorString);

					return;
				}

				// A channel range of "0-0" leaves no channel for RTCP, so sender reports are
				// switched off.
				if (setupRequest.ChannelsLast == 0) {
					// only channel 0 is used for encoder data -> RTCP data will be dismissed

					SuppressRtcpSenderReports = true;
				}

				// The transport is fixed by the first SETUP; later SETUPs in the same session do
				// not change UseUdp.
				if (m_isFirstSetup) {
					UseUdp = false;
				}
			}
			else {
				// RTP on UDP port pair

				Logger.Log(Logger.LogType.Info, "SETUP request in rtsp session {0} ({1}) requests udp", Id, m_sessionId);

				// A client RTP port of 0 means the client gave no usable ports.
				if (setupRequest.ClientRtpPort == 0) {
					// client did not specify valid client ports

					Logger.Log(Logger.LogType.Warning, "SETUP request in rtsp session {0} ({1}) did not define a valid client port", Id, m_sessionId);

					RtspErrorResponse errorResponse = new RtspErrorResponse(setupRequest.CSeq, RtspErrorCode.NotImplemented);

					string errorString;
					errorResponse.Serialize(out errorString);

					SendRtspResponse(errorString);

					return;
				}

				// Equal RTP and RTCP ports mean no separate RTCP port was offered.
				if (setupRequest.ClientRtpPort == setupRequest.ClientRtcpPort) {
					// client did not specify any RTCP port in RTP/AVP transport mode
					// since the client receives the RTP sequence number, it will probably be able to order the packages in the right order
					// RTCP data will be dismissed

					SuppressRtcpSenderReports = true;
				}

				if (m_isFirstSetup) {
					UseUdp = true;
				}
			}

			// everything is ok

			if (m_isFirstSetup) {
				// first time setup

				if (setupRequest.SessionId == "") {
					// client requested new session id, let’s create one

					m_sessionId = GenerateRandomString(SESSION_ID_LEN);
				}
				else if (setupRequest.SessionId != m_sessionId) {
					// server-side session id and session id of request do not match!

					SendEmptyResponse(setupRequest.CSeq, RtspErrorCode.SessionNotFound);

					return;
				}

				// A communicator left from an earlier SETUP is cleaned up before it is replaced,
				// so its sockets are not leaked.
				if (setupRequest.UdpRequested) {
					// actually udp is requested rather than tcp

					bool success = false;

					lock (m_udpCommunicatorMutex) {
						if (m_udpCommunicator != null) {
							m_udpCommunicator.Cleanup();
						}

						m_udpCommunicator = new UdpCommunicator(m_sessionCreateInfo.ClientIpEndPoint.Address.ToString(), setupRequest.ClientRtpPort, setupRequest.ClientRtcpPort);

						// On failure the half-initialised communicator is cleaned up and cleared
						// inside the lock, so the send methods never see it.
						if (m_udpCommunicator.Init(4096u, 32768u)) {
							success = true;
						}
						else {
							m_udpCommunicator.Cleanup();
							m_udpCommunicator = null;
						}
					}

					if (!success) {
						Logger.Log(Logger.LogType.Warning, "SETUP request in rtsp session {0} ({1}) did not succeed in finding free UDP server ports", Id, m_sessionId);

						RtspErrorResponse errorResponse = new RtspErrorResponse(setupRequest.CSeq, RtspErrorCode.InternalServerError);
						string errorString;
						errorResponse.Serialize(out errorString);

						SendRtspResponse(errorString);

						return;
					}
				}
			}

			// The state becomes Ready only after the session id and the transport have both been
			// set up.
			if (m_isFirstSetup) {
				m_isFirstSetup = false;

				Logger.Log(Logger.LogType.Info, "Setting session state to \"Ready\" (before: \"{0}\") in rtsp session {1}", m_sessionState, Id);

				m_sessionState = RtspSessionState.Ready;
			}

			string setupResponse;

			if (setupRequest.TcpRequested) {
				RtspSetupTcpResponse tcpResponse = new RtspSetupTcpResponse(setupRequest.CSeq, m_sessionId, setupRequest.ChannelsFirst, setupRequest.ChannelsLast);
				tcpResponse.Serialize(out setupResponse);
			}
			else {
				// A repeated UDP SETUP without a communicator from the first one is refused.
				if (m_udpCommunicator == null) {
					Logger.Log(Logger.LogType.Warning, "SETUP request in rtsp session {0} ({1}) requests udp without an udp communicator", Id, m_sessionId);

					SendEmptyResponse(setupRequest.CSeq, RtspErrorCode.NotImplemented);

					return;
				}

				RtspSetupUdpResponse udpResponse = new RtspSetupUdpResponse(setupRequest.CSeq, m_sessionId, setupRequest.Protocol, setupRequest.ClientRtpPort, setupRequest.ClientRtcpPort, m_udpCommunicator.RtpPort, m_udpCommunicator.RtcpPort);
				udpResponse.Serialize(out setupResponse);
			}

			SendRtspResponse(setupResponse);
		}

		/// <summary>
		/// Handles an rtsp PLAY request.
		/// </summary>
		/// <param name="message">The raw input buffer containing the play request.</param>
		private void Play(string message)
		{
			RtspPlayRequest playRequest = new RtspPlayRequest();
			playRequest.Deserialize(message);

			if (!IsMethodValid(RtspMethod.PLAY)) {
				// this method is not allowed by state

				RtspErrorResponse errorResponse = new RtspErrorResponse(playRequest.CSeq, RtspErrorCode.MethodNotValid);
				errorResponse.Headers["Allow"] = GetAllowedMethods();

				string response;
				errorResponse.Serialize(out response);

				SendRtspResponse(response);

				return;
			}

			if (playRequest.SessionId != m_sessionId) {
				// server-side session id and session id of request do not match!

				SendEmptyResponse(playRequest.CSeq, RtspErrorCode.SessionNotFound);

				return;
			}

			// everything is ok

			RtspPlayResponse playResponse = new RtspPlayResponse(playRequest.CSeq, m_sessionId, (int)(m_timeOut.TotalSeconds + 0.5));

			string playString;
			playResponse.Serialize(out playString);

			// Listeners hear about PLAY only on the move into Play, so PLAY requests repeated
			// while playing do not raise the event again.
			if (m_sessionState != RtspSessionState.Play) {
				Logger.Log(Logger.LogType.Info, "Processing first play request in rtsp session {0}", Id);

				Logger.Log(Logger.LogType.Info, "Setting session state to \"Play\" (before: \"{0}\") in rtsp session {1}", m_sessionState, Id);

				if (OnFirstPlay != null) {
					Logger.Log(Logger.LogType.Info, "Sending play notification in rtsp session {0}", Id);
					OnFirstPlay(this);
				}

				m_sessionState = RtspSessionState.Play;
			}

			SendRtspResponse(playString);
		}

		/// <summary>
		/// Handles an rtsp TEARDOWN request.
		/// </summary>
		/// <param name="message">The raw input buffer containing the teardown request.</param>
		private void Teardown(string message)
		{
			RtspTeardownRequest teardownRequest = new RtspTeardownRequest();
			teardownRequest.Deserialize(message);

			if (!IsMethodValid(RtspMethod.TEARDOWN)) {
				// this method is not allowed by state

				RtspErrorResponse errorResponse = new RtspErrorResponse(teardownRequest.CSeq, RtspErrorCode.MethodNotValid);
				errorResponse.Headers["Allow"] = GetAllowedMethods();

				string response;
				errorResponse.Serialize(out response);

				SendRtspResponse(response);

				return;
			}

			if (teardownRequest.SessionId != m_sessionId) {
				// server-side session id and session id of request do not match!

				SendEmptyResponse(teardownRequest.CSeq, RtspErrorCode.SessionNotFound);

				return;
			}

			// everything is ok

			Logger.Log(Logger.LogType.Info, "Tearing down rtsp session {0} ({1})", Id, m_sessionId);

			// The id is cleared and the first-setup flag is reset, so a later SETUP in the same
			// session must start over with an empty session id.
			m_sessionId = "";
			m_isFirstSetup = true;

			Logger.Log(Logger.LogType.Info, "Setting session state to \"Init\" (before: \"{0}\") in rtsp session {1}", m_sessionState, Id);

			m_sessionState = RtspSessionState.Init;

			// The OK is sent before OnClose so the client still receives it before listeners react
			// to the close.
			SendEmptyResponse(teardownRequest.CSeq, RtspErrorCode.OK);

			OnClose();
		}

		/// <summary>
		/// Handles an rtsp set parameter request from the client.
		/// </summary>
		/// <param name="message">The raw input buffer containing the set parameter request.</param>
		private void HandleSetParameter(string message)
		{
			RtspSetParameterRequest request = new RtspSetParameterRequest();
			request.Deserialize(message);

			// SET_PARAMETER is handled as a keep-alive; it has no state check and succeeds
			// whenever the session id matches.
			if (request.SessionId != m_sessionId)
			{
				// server-side session id and session id of request do not match!
				SendEmptyResponse(request.CSeq, RtspErrorCode.SessionNotFound);

				return;
			}

			Logger.Log(Logger.LogType.Info, "Set parameter request (keep alive check) received in rtsp session {0} ({1})", Id, m_sessionId);

			SendEmptyResponse(request.CSeq, RtspErrorCode.OK);
		}

		/// <summary>
		/// Sends an RTP packet to the connected client via UPD.
		/// </summary>
		/// <param name="packet">The packet to send.</param>
		/// <returns>True if the packet could be sent successfully, false otherwise.</returns>
		public bool SendRtpPacket(byte[] packet)
		{
			lock (m_udpCommunicatorMutex) {
				try {
					// Without a UDP communicator, e.g. for a TCP session, nothing is sent and true
					// is still returned.
					if (m_udpCommunicator != null) {
						m_udpCommunicator.SendRtpPacket(packet);
					}
				}
				catch (Exception ex) {
					Logger.Log(Logger.LogType.Warning, "Failed to send rtp packet in rtsp session {0} ({1}): {2}", Id, m_sessionId, ex.Message);
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Sends an RTCP packet to the connected client via UDP.
		/// </summary>
		/// <param name="packet">The packet to send.</param>
		public void SendRtcpPacket(byte[] packet)
		{
			lock (m_udpCommunicatorMutex) {
				try {
					if (m_udpCommunicator != null) {
						m_udpCommunicator.SendRtcpPacket(packet);
					}
				}
				catch (Exception ex) {
					Logger.Log(Logger.LogType.Warning, "Failed to send rtcp packet in rtsp session {0} ({1}): {2}", Id, m_sessionId, ex.Message);
				}
			}
		}

		/// <summary>
		/// Calculates whether a session has timed out.
		/// </summary>
		/// <returns>True, if the session has timed out, false otherwise.</returns>
		public bool HasTimedOut()
		{
			// Once set, the timeout flag stays true; later requests do not reset it.
			if (!m_hasTimedOut) {
				// Before any request, m_lastRequestTime is MinValue, so a session with no request
				// at all reports a timeout on the first check.
				TimeSpan timeWithoutRequest = DateTime.Now - m_lastRequestTime;
				m_hasTimedOut = timeWithoutRequest > m_timeOut;
			}

			return m_hasTimedOut;
		}


		private const ushort SESSION_ID_LEN = 22;									// session id is always a random string of length 22

		private const string s_defaultRandomChars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";	// chars used for random strings

		private static ulong s_instanceCount = 0;                                   // helper for instance ID creation
		private static RandomNumberGenerator s_random = RandomNumberGenerator.Create();	// random generator

		private string m_sessionId = "";											// the current session id
		private RtspSessionCreateInfo m_sessionCreateInfo = null;					// the session create information
		private RtspSessionState m_sessionState = RtspSessionState.Init;			// the current session state
		private bool m_hasTimedOut = false;											// determines if the session detected client timeout, will become true after first timeout triggered
		private TimeSpan m_timeOut;													// the timeout given for binary data
		private DateTime m_lastRequestTime = DateTime.MinValue;						// this will be set to the current timestamp when a request is received
		private bool m_isFirstSetup = true;                                         // flag if this is the first (non-special) setup request of the client

		private object m_udpCommunicatorMutex = new object();						// mutex used to protect communicator instance
		private UdpCommunicator m_udpCommunicator = null;							// the communicator used to send UDP packets to the client


		private bool m_debug = false;												// rtsp requests and reponses will be logged if this is turned on
	}
}
