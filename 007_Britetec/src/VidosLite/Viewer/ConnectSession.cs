/*
 * Serves one accepted TCP connection as the server side of RTSP, running a background read loop
 * and letting other threads push media out through the same connection. The constructor starts
 * ProcessIncomingData. That loop optionally wraps the socket in TLS and splits the received text
 * into requests. It challenges the client for digest authentication, builds a single RtspSession
 * from the first accepted request's URI and forwards every later request to that session. Frames
 * and RTCP sender reports come in through SendVideoFrame and SendRtcpSenderReport, which do
 * nothing until the session reports its first PLAY. m_mutex guards the session and streaming state
 * shared by the loop, the senders and the session callbacks. Close only flags and shuts down the
 * socket; the loop's exit path releases the session, communicator and client and then raises
 * OnClosed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Britetec.Util;

namespace Britetec.VidosLite.Viewer
{
	public class ConnectSession
	{
		/// <summary>
		/// Size of the buffer each socket read fills, so one read returns at most 65535 bytes.
		/// </summary>
		public const int MAX_TCP_PACKET_SIZE = 65535;

		/// <summary>
		/// Source of Id: each instance takes the current count and then increments it, so the first
		/// instance gets 0.
		/// </summary>
		private static ulong s_instanceCount;

		/// <summary>
		/// Raised once, by the request that first tries to create the RTSP session, with whether
		/// that attempt produced a session.
		/// </summary>
		public event ConnectSession.OnInitializedDelegate OnInitialized;

		public event ConnectSession.OnFirstPlayDelegate OnFirstPlay;

		public event ConnectSession.OnClosedDelegate OnClosed;

		/// <summary>
		/// An empty value for any key turns authentication off for this connection (see
		/// AuthenticationRequired).
		/// </summary>
		private SortedDictionary<string, string> m_credentials = null;

		/// <summary>
		/// Null until the first challenge is sent; every later challenge replaces it with a fresh
		/// instance.
		/// </summary>
		private DigestAuthentication m_authentication = null;

		/// <summary>
		/// Challenges sent since the last successful check; reset to 0 on success.
		/// </summary>
		private int m_authenticationCount = 0;

		/// <summary>
		/// Makes the success log appear once per challenge rather than once per request.
		/// </summary>
		private bool m_firstAuthentication = true;

		private TcpClient m_client = null;

		private bool m_useTls = false;

		private TcpCommunicator m_communicator = null;

		private byte[] m_buffer = null;

		/// <summary>
		/// Text of an unfinished request carried from one read to the next.
		/// </summary>
		private string m_content = "";

		private RtspSession m_rtspSession = null;

		/// <summary>
		/// Set when the RTSP session closes or could not be created; from then on, requests that
		/// reach the session stage are no longer handled.
		/// </summary>
		private bool m_rtspSessionClosed = false;

		private TimeSpan m_rtspSessionTimeout = TimeSpan.FromSeconds(60.0);

		private Task m_asyncReadingTask = null;

		private CancellationTokenSource m_cancellationTokenSource = null;

		/// <summary>
		/// Volatile because Close sets it while the read loop and the sending threads read it.
		/// </summary>
		private volatile bool m_abort = false;

		/// <summary>
		/// Guards m_rtspSession, m_rtspSessionClosed, m_sessionDescription, Streaming,
		/// WaitingForInitialKeyFrame and the send paths.
		/// </summary>
		private object m_mutex = new object();

		private Random m_random = new Random((int)DateTime.Now.Ticks);

		private SessionDescriptionInfo m_sessionDescription = null;

		/// <summary>
		/// Three states: int.MinValue means not yet computed, 1 means authentication is required, 0
		/// means it is not.
		/// </summary>
		private int m_authenticationRequired = int.MinValue;

		public ConnectSession(SortedDictionary<string, string> credentials, TcpClient client, bool useTls)
		{
			this.Id = ConnectSession.s_instanceCount++;
			this.m_credentials = credentials;
			this.m_client = client;
			this.m_useTls = useTls;
			this.m_buffer = new byte[MAX_TCP_PACKET_SIZE];
			this.m_content = "";
			this.LineId = 1;
			this.EncoderId = 0;
			this.RtpPacketCount = 0U;
			this.RtpPacketPayloadByteCount = 0U;
			this.Streaming = false;
			this.WaitingForInitialKeyFrame = true;
			// NextDouble is below 1.0, so after truncation the SSRC lies in 0..4294967294.
			this.Ssrc = (uint)(this.m_random.NextDouble() * 4294967295.0);
			this.m_cancellationTokenSource = new CancellationTokenSource();
			// The read loop is running before the constructor returns.
			this.m_asyncReadingTask = Task.Run(() => this.ProcessIncomingData(), this.m_cancellationTokenSource.Token);
		}

		public ulong Id { get; private set; }

		public int LineId { get; private set; }

		public int EncoderId { get; private set; }

		public uint RtpPacketCount { get; private set; }

		public uint RtpPacketPayloadByteCount { get; private set; }

		public bool Streaming { get; private set; }

		public bool WaitingForInitialKeyFrame { get; private set; }

		public uint Ssrc { get; private set; }

		/// <summary>
		/// Applied to the current session at once, and to a session created later when it is built
		/// (see the creation code in ProcessIncomingData).
		/// </summary>
		public void SetSessionDescription(SessionDescriptionInfo sessionDescription)
		{
			lock (this.m_mutex)
			{
				this.m_sessionDescription = sessionDescription;
				if (this.m_rtspSession != null)
				{
					this.m_rtspSession.SessionDescription = this.m_sessionDescription;
				}
			}
		}

		/// <summary>
		/// Reports true while no RTSP session exists.
		/// </summary>
		public bool SuppressRtcpSenderReports
		{
			get
			{
				lock (this.m_mutex)
				{
					if (this.m_rtspSession != null)
					{
						return this.m_rtspSession.SuppressRtcpSenderReports;
					}
					return true;
				}
			}
		}

		/// <summary>
		/// Only the first call has any effect, since later calls return once the abort flag is set.
		/// The pending read ignores the token; shutting the socket down ends it, and the read loop
		/// then releases all resources.
		/// </summary>
		public void Close()
		{
			if (this.m_abort)
			{
				return;
			}
			Logger.Log(Logger.LogType.Info, "Closing connect session {0}", new object[] { this.Id });
			lock (this.m_mutex)
			{
				// Clearing Streaming under the lock stops SendVideoFrame and SendRtcpSenderReport
				// from sending before the socket is shut down.
				this.Streaming = false;
			}
			this.m_abort = true;
			this.m_cancellationTokenSource.Cancel();
			try
			{
				this.m_client.Client.Shutdown(SocketShutdown.Both);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Examples: null or "  " gives "/", "live" gives "/live", "/live" is returned unchanged.
		/// </summary>
		private static string EnsureLeadingSlash(string s)
		{
			if (string.IsNullOrWhiteSpace(s))
			{
				return "/";
			}
			if (s[0] != '/')
			{
				return "/" + s;
			}
			return s;
		}

		/// <summary>
		/// Looks in the personal store of the current user, then of the local machine, and takes
		/// the first certificate the key-usage search returns. It fails when neither store yields a
		/// match, when that certificate has no private key, or on any exception, logging each case.
		/// </summary>
		private bool GetServerCertificate(out X509Certificate2 serverCertificate)
		{
			serverCertificate = null;
			try
			{
				X509Store x509Store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
				x509Store.Open(OpenFlags.OpenExistingOnly);
				// validOnly is false, so certificates are returned whether or not they chain to a
				// trusted root.
				X509Certificate2Collection x509Certificate2Collection = x509Store.Certificates.Find(X509FindType.FindByKeyUsage, 1, false);
				if (x509Certificate2Collection.Count == 0)
				{
					Logger.Log(Logger.LogType.Info, "No server certificate found in connect session {0} for current user, trying local machine", new object[] { this.Id });
					x509Store.Close();
					x509Store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
					x509Store.Open(OpenFlags.OpenExistingOnly);
					x509Certificate2Collection = x509Store.Certificates.Find(X509FindType.FindByKeyUsage, 1, false);
					if (x509Certificate2Collection.Count == 0)
					{
						Logger.Log(Logger.LogType.Error, "Also no server certificate found in connect session {0} for local machine", new object[] { this.Id });
						return false;
					}
				}
				serverCertificate = x509Certificate2Collection[0];
				if (!serverCertificate.HasPrivateKey)
				{
					Logger.Log(Logger.LogType.Error, "Server certificate in connect session {0} has no private key", new object[] { this.Id });
					return false;
				}
				x509Store.Close();
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogType.Error, "Failed to get server certificate in connect session {0}: {1}", new object[]
				{
					this.Id,
					ex.Message
				});
				return false;
			}
			return true;
		}

		/// <summary>
		/// Computed on the first call and cached. For example, {"a":"x","b":""} gives 0, so no
		/// challenge is sent. An empty dictionary gives 1.
		/// </summary>
		private bool AuthenticationRequired()
		{
			if (this.m_authenticationRequired == int.MinValue)
			{
				this.m_authenticationRequired = 1;
				foreach (string key in this.m_credentials.Keys)
				{
					if (this.m_credentials[key] == "")
					{
						this.m_authenticationRequired = 0;
					}
				}
			}
			return this.m_authenticationRequired == 1;
		}

		/// <summary>
		/// Runs until m_abort is set, the client disconnects or an error occurs; each pass reads
		/// once and handles every complete request in that read. The code after the loop is the
		/// only place that releases the session, communicator and client.
		/// </summary>
		private async Task ProcessIncomingData()
		{
			Logger.Log(Logger.LogType.Info, "Starting to listen for incoming rtsp requests in connect session {0}", new object[] { this.Id });
			while (!this.m_abort)
			{
				try
				{
					if (!this.m_client.Connected)
					{
						Logger.Log(Logger.LogType.Info, "Tcp client in connect session {0} is no longer connected, stopping to listen for incoming rtsp requests", new object[] { this.Id });
						break;
					}
					// The stream is set up on the first pass only, so the TLS handshake happens
					// once per connection.
					if (this.m_communicator == null)
					{
						Stream stream;
						if (this.m_useTls)
						{
							X509Certificate2 serverCertificate;
							if (!this.GetServerCertificate(out serverCertificate))
							{
								Logger.Log(Logger.LogType.Error, "No server certificate available for connect session {0}, stopping to listen for incoming rtsp requests", new object[] { this.Id });
								break;
							}
							SslStream sslStream = new SslStream(this.m_client.GetStream(), false);
							// Server-only TLS 1.2 handshake without a client certificate or
							// revocation check. It runs synchronously on the loop's thread.
							sslStream.AuthenticateAsServer(serverCertificate, false, System.Security.Authentication.SslProtocols.Tls12, false);
							if (!sslStream.IsAuthenticated)
							{
								Logger.Log(Logger.LogType.Warning, "Tls handshake failed in connect session {0}, stopping to listen for incoming rtsp requests", new object[] { this.Id });
								break;
							}
							if (!sslStream.IsEncrypted)
							{
								Logger.Log(Logger.LogType.Warning, "Tls handshake succeeded in connect session {0}, but stream is not encrypted, stopping to listen for incoming rtsp requests", new object[] { this.Id });
								break;
							}
							stream = sslStream;
							serverCertificate = null;
						}
						else
						{
							stream = this.m_client.GetStream();
						}
						// Reads and writes on the stream time out after 5000 ms.
						stream.ReadTimeout = 5000;
						stream.WriteTimeout = 5000;
						this.m_communicator = new TcpCommunicator(stream, this.m_cancellationTokenSource);
					}
					Task<int> asyncReadTask;
					// A false result means the communicator is already closed.
					if (!this.m_communicator.TryGetAsyncReadTask(this.m_buffer, out asyncReadTask))
					{
						Logger.Log(Logger.LogType.Info, "Tcp communicator is closed in connect session {0}, stopping to listen for incoming rtsp requests", new object[] { this.Id });
						this.Close();
						break;
					}
					int bytesRead = await asyncReadTask;
					// Zero bytes means the remote side closed its end.
					if (bytesRead == 0)
					{
						Logger.Log(Logger.LogType.Info, "Tcp communicator read 0 bytes in connect session {0} (remote client has disconnected), stopping to listen for incoming rtsp requests", new object[] { this.Id });
						this.Close();
						break;
					}
					// Close may have run while the read was pending, so the data is discarded in
					// that case.
					if (this.m_abort)
					{
						break;
					}
					this.m_content += Encoding.Default.GetString(this.m_buffer, 0, bytesRead);
					// Requests are separated by a blank line. Pieces that are blank or do not
					// parse as requests are skipped. The piece after the last blank line is an
					// unfinished request kept for the next read, unless it is an interleaved packet
					// ('$') from the client.
					string[] messages = this.m_content.Split(new string[] { "\r\n\r\n" }, StringSplitOptions.None);
					// Example: content "A\r\n\r\nB\r\n\r\nC" splits into A, B and C. "C" is kept
					// for the next read and blanked here so it is not handled now. If the content
					// ends with the separator, the last piece is "" and nothing is carried over.
					this.m_content = messages[messages.Length - 1].StartsWith("$") ? "" : messages[messages.Length - 1].TrimStart();
					messages[messages.Length - 1] = "";
					foreach (string message in messages)
					{
						if (this.m_abort)
						{
							break;
						}
						if (string.IsNullOrWhiteSpace(message))
						{
							continue;
						}
						RtspRequestInfo rtspRequestInfo;
						if (!RtspRequestInfo.TryParseInfo(message, out rtspRequestInfo))
						{
							continue;
						}
						bool requiresAuthentication = false;
						// A request is passed on only if the current DigestAuthentication accepts
						// it. No instance yet, a failed check or an unusable header all lead to a
						// new challenge.
						if (this.AuthenticationRequired())
						{
							if (this.m_authentication == null)
							{
								Logger.Log(Logger.LogType.Info, "Connect session {0} requests initial authentication from client", new object[] { this.Id });
								requiresAuthentication = true;
							}
							else
							{
								bool authenticated;
								if (this.m_authentication.Check(rtspRequestInfo, out authenticated))
								{
									if (authenticated)
									{
										this.m_authenticationCount = 0;
										if (this.m_firstAuthentication)
										{
											this.m_firstAuthentication = false;
											Logger.Log(Logger.LogType.Info, "Successful client authentication in connect session {0}", new object[] { this.Id });
										}
									}
									else
									{
										Logger.Log(Logger.LogType.Info, "Client was not able to authenticate itself correctly in connect session {0}, requesting new authentication", new object[] { this.Id });
										requiresAuthentication = true;
									}
								}
								else
								{
									Logger.Log(Logger.LogType.Info, "Connect session {0} requests another authentication from client", new object[] { this.Id });
									requiresAuthentication = true;
								}
							}
						}
						// A challenge answers with 401 and a new WWW-Authenticate value. The break
						// drops the rest of the requests from this read, so the client must resend
						// them.
						if (requiresAuthentication)
						{
							RtspErrorResponse errorResponse = new RtspErrorResponse(rtspRequestInfo.CSeq, RtspErrorCode.Unauthorized);
							this.m_authentication = new DigestAuthentication(this.m_credentials, "vocs");
							if (!this.m_authentication.IsSupported)
							{
								this.m_authentication = null;
								Logger.Log(Logger.LogType.Error, "Digest authentication is not supported in connect session {0}, aborting connect session", new object[] { this.Id });
								this.Close();
								break;
							}
							this.m_authenticationCount++;
							// From the sixth consecutive challenge on, each one is delayed by one
							// second on the loop thread.
							if (this.m_authenticationCount > 5)
							{
								Thread.Sleep(1000);
							}
							this.m_firstAuthentication = true;
							errorResponse.Headers["WWW-Authenticate"] = this.m_authentication.GetAuthenticationHeaderValue();
							string response;
							errorResponse.Serialize(out response);
							this.m_communicator.SendResponse(response);
							break;
						}
						bool sessionCreationAttempted = false;
						RtspSession rtspSession;
						// Creation happens under the lock so the senders and session callbacks
						// never see a half-built session.
						lock (this.m_mutex)
						{
							// Exits the foreach; this read's remaining requests are dropped.
							if (this.m_rtspSessionClosed)
							{
								break;
							}
							if (this.m_rtspSession == null)
							{
								sessionCreationAttempted = true;
								IPEndPoint clientIpEndPoint = this.m_client.Client.RemoteEndPoint as IPEndPoint;
								if (clientIpEndPoint == null)
								{
									Logger.Log(Logger.LogType.Warning, "No client IP endpoint", Array.Empty<object>());
								}
								else
								{
									IPEndPoint serverIpEndPoint = this.m_client.Client.LocalEndPoint as IPEndPoint;
									if (serverIpEndPoint == null)
									{
										Logger.Log(Logger.LogType.Warning, "No server IP endpoint", Array.Empty<object>());
									}
									else
									{
										string uri = rtspRequestInfo.RequestUri.ToString();
										// Query parameters pick line and encoder. For example,
										// "?line=2&encoder=1" sets LineId 2 and EncoderId 1.
										// "inst" sets EncoderId too, and a later key overrides an
										// earlier one. Keys are compared in lower case, and values
										// that are not integers are ignored.
										string[] components = uri.Split(new char[] { '?', '&' });
										foreach (string component in components)
										{
											string[] keyValuePair = component.Split(new char[] { '=' });
											if (keyValuePair.Length == 2)
											{
												switch (keyValuePair[0].ToLower())
												{
												case "line":
												{
													int lineId;
													if (int.TryParse(keyValuePair[1], out lineId))
													{
														this.LineId = lineId;
													}
													break;
												}
												case "encoder":
												{
													int encoderId;
													if (int.TryParse(keyValuePair[1], out encoderId))
													{
														this.EncoderId = encoderId;
													}
													break;
												}
												case "inst":
												{
													int encoderId;
													if (int.TryParse(keyValuePair[1], out encoderId))
													{
														this.EncoderId = encoderId;
													}
													break;
												}
												}
											}
										}
										string registeredPath = ConnectSession.EnsureLeadingSlash(rtspRequestInfo.RequestUri.AbsolutePath);
										// Only the root path creates a session. Any other path
										// leaves it null, which closes the connection below.
										if (registeredPath == "/")
										{
											// The user name is "anonymous" when no challenge has
											// been made.
											RtspSessionCreateInfo sessionCreateInfo = new RtspSessionCreateInfo(this.LineId, this.EncoderId, this.m_communicator, (this.m_authentication == null) ? "anonymous" : this.m_authentication.UserName, clientIpEndPoint, serverIpEndPoint);
											this.m_rtspSession = new RtspSession(sessionCreateInfo);
											this.m_rtspSession.OnFirstPlay += new RtspSession.OnFirstPlayDelegate(this.Session_OnFirstPlay);
											this.m_rtspSession.OnClosed += new RtspSession.OnClosedDelegate(this.Session_OnClosed);
											if (this.m_sessionDescription != null)
											{
												this.m_rtspSession.SessionDescription = this.m_sessionDescription;
											}
											Logger.Log(Logger.LogType.Info, "Creating new rtsp session with id {0} in connect session {1} for line {2}, encoder {3} with client IP endpoint {4} and server IP endpoint {5}, URI {6}", new object[]
											{
												this.m_rtspSession.Id,
												this.Id,
												this.LineId,
												this.EncoderId,
												clientIpEndPoint.ToString(),
												serverIpEndPoint.ToString(),
												uri
											});
											this.m_rtspSession.OnOpen(this.m_rtspSessionTimeout);
										}
										else
										{
											Logger.Log(Logger.LogType.Warning, "Unexpected absolute path \"{0}\" for connect session line {1}, encoder {2} with client IP endpoint {3} and server IP endpoint {4}, URI {5}", new object[]
											{
												registeredPath,
												this.LineId,
												this.EncoderId,
												clientIpEndPoint.ToString(),
												serverIpEndPoint.ToString(),
												uri
											});
										}
									}
								}
							}
							rtspSession = this.m_rtspSession;
							// A failed attempt is final: the flag makes every later request stop
							// at the check above.
							if (rtspSession == null)
							{
								this.m_rtspSessionClosed = true;
							}
						}
						// Raised outside the lock so handlers can call back into this object.
						if (sessionCreationAttempted && this.OnInitialized != null)
						{
							Logger.Log(Logger.LogType.Info, "Rtsp session initialization finished in connect session {0}", new object[] { this.Id });
							this.OnInitialized(rtspSession != null, this);
						}
						// Answers the request with SessionNotFound and then closes the connection.
						if (rtspSession == null)
						{
							Logger.Log(Logger.LogType.Info, "Rtsp session initialization failed in connect session {0}", new object[] { this.Id });
							RtspEmptyResponse emptyResponse = new RtspEmptyResponse(rtspRequestInfo.CSeq);
							emptyResponse.Code = RtspErrorCode.SessionNotFound;
							string response = "";
							emptyResponse.Serialize(out response);
							this.m_communicator.SendResponse(response);
							Logger.Log(Logger.LogType.Info, "Stopping to listen for incoming rtsp requests in connect session {0}", new object[] { this.Id });
							this.Close();
							break;
						}
						rtspSession.OnRequest(rtspRequestInfo);
						rtspRequestInfo = null;
					}
					// The buffer is cleared after every read.
					Array.Clear(this.m_buffer, 0, this.m_buffer.Length);
					asyncReadTask = null;
				}
				catch (Exception e)
				{
					Logger.Log(Logger.LogType.Warning, "Issue while processing incoming data in connect session {0}, aborting connect session: {1}", new object[]
					{
						this.Id,
						e.Message
					});
					this.Close();
					break;
				}
			}
			// The session is read under the lock but closed outside it.
			RtspSession rtspSessionToClose;
			lock (this.m_mutex)
			{
				rtspSessionToClose = this.m_rtspSession;
			}
			if (rtspSessionToClose != null)
			{
				Logger.Log(Logger.LogType.Info, "Closing rtsp session {0} in connect session {1}", new object[] { rtspSessionToClose.Id, this.Id });
				rtspSessionToClose.OnClose();
			}
			if (this.m_communicator != null)
			{
				try
				{
					Logger.Log(Logger.LogType.Info, "Closing tcp sender {0} in connect session {1}", new object[] { this.m_communicator.Id, this.Id });
					this.m_communicator.Close();
				}
				catch (Exception ex)
				{
					Logger.Log(Logger.LogType.Warning, "Issue when closing tcp sender {0} in connect session {1}: {2}", new object[]
					{
						this.m_communicator.Id,
						this.Id,
						ex.Message
					});
				}
				this.m_communicator = null;
			}
			if (this.m_client != null)
			{
				try
				{
					Logger.Log(Logger.LogType.Info, "Closing tcp client in connect session {0}", new object[] { this.Id });
					this.m_client.Close();
				}
				catch (Exception ex)
				{
					Logger.Log(Logger.LogType.Warning, "Issue when closing tcp client in connect session {0}: {1}", new object[]
					{
						this.Id,
						ex.Message
					});
				}
				this.m_client = null;
			}
			Logger.Log(Logger.LogType.Info, "Stopped listening for incoming rtsp requests in connect session {0}", new object[] { this.Id });
			// Raised only after the session, communicator and client have been released.
			if (this.OnClosed != null)
			{
				Logger.Log(Logger.LogType.Info, "Sending connect session {0} closed notification", new object[] { this.Id });
				this.OnClosed(this);
			}
		}

		/// <summary>
		/// Does nothing unless streaming. Over UDP the first 4 bytes are dropped, so a 32-byte
		/// packet becomes a 28-byte datagram, and a packet of 4 bytes or less is not sent.
		/// Otherwise the whole packet goes over the TCP connection.
		/// </summary>
		public void SendRtcpSenderReport(byte[] packet)
		{
			if (this.m_abort)
			{
				return;
			}
			lock (this.m_mutex)
			{
				if (this.Streaming && this.m_communicator != null)
				{
					bool useUdp = false;
					if (this.m_rtspSession != null)
					{
						useUdp = this.m_rtspSession.UseUdp;
					}
					if (useUdp)
					{
						if (packet.Length > 4)
						{
							byte[] udpPacket = new byte[packet.Length - 4];
							Array.Copy(packet, 4, udpPacket, 0, udpPacket.Length);
							this.m_rtspSession.SendRtcpPacket(udpPacket);
						}
					}
					else
					{
						this.m_communicator.SendPacket(packet);
					}
				}
			}
		}

		/// <summary>
		/// Returns false only when sending fails; a frame that is skipped because streaming has not
		/// started or no key frame has arrived yet still returns true. The packet arrays are
		/// modified in place: this session's SSRC is written before sending and uint.MaxValue is
		/// written back afterwards.
		/// </summary>
		public bool SendVideoFrame(List<byte[]> packets, uint rtpPacketsPayloadByteCount, bool isKeyFrame)
		{
			if (this.m_abort)
			{
				return false;
			}
			lock (this.m_mutex)
			{
				if (this.Streaming && this.m_communicator != null)
				{
					bool useUdp = false;
					if (this.m_rtspSession != null)
					{
						useUdp = this.m_rtspSession.UseUdp;
					}
					// After the first PLAY, frames are skipped until a key frame arrives, so the
					// client starts decoding from a key frame.
					if (isKeyFrame)
					{
						this.WaitingForInitialKeyFrame = false;
					}
					if (!this.WaitingForInitialKeyFrame)
					{
						bool sendSuccessful = true;
						foreach (byte[] packet in packets)
						{
							InterleavedRtpPacket.SetSsrc(this.Ssrc, packet);
						}
						if (useUdp)
						{
							// A timed-out UDP session counts as a failure without sending
							// anything.
							if (this.m_rtspSession.HasTimedOut())
							{
								sendSuccessful = false;
							}
							else
							{
								foreach (byte[] packet in packets)
								{
									if (packet.Length > 4)
									{
										byte[] udpPacket = new byte[packet.Length - 4];
										Array.Copy(packet, 4, udpPacket, 0, udpPacket.Length);
										// The first failed datagram stops the frame, so later
										// packets of it are not sent.
										if (!this.m_rtspSession.SendRtpPacket(udpPacket))
										{
											sendSuccessful = false;
											break;
										}
									}
								}
							}
						}
						else if (!this.m_communicator.SendPackets(packets))
						{
							sendSuccessful = false;
						}
						// Counters grow whenever the caller passes a nonzero byte count, even when
						// the send failed.
						if (rtpPacketsPayloadByteCount != 0U)
						{
							this.RtpPacketCount += (uint)packets.Count;
							this.RtpPacketPayloadByteCount += rtpPacketsPayloadByteCount;
						}
						foreach (byte[] packet in packets)
						{
							InterleavedRtpPacket.SetSsrc(uint.MaxValue, packet);
						}
						if (!sendSuccessful)
						{
							return false;
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Unsubscribes itself, so only the first PLAY starts streaming. It also re-arms the
		/// key-frame wait.
		/// </summary>
		private void Session_OnFirstPlay(RtspSession session)
		{
			if (this.m_abort)
			{
				return;
			}
			lock (this.m_mutex)
			{
				if (this.m_rtspSession != null)
				{
					this.m_rtspSession.OnFirstPlay -= new RtspSession.OnFirstPlayDelegate(this.Session_OnFirstPlay);
				}
				this.Streaming = true;
				this.WaitingForInitialKeyFrame = true;
			}
			if (this.OnFirstPlay != null)
			{
				// Raised outside the lock.
				this.OnFirstPlay(this);
			}
		}

		/// <summary>
		/// Marks the session closed, detaches from it and closes this connection, which ends the
		/// read loop.
		/// </summary>
		private void Session_OnClosed(RtspSession session)
		{
			Logger.Log(Logger.LogType.Info, "Handling rtsp session {0} closed notification in connect session {1}", new object[]
			{
				session.Id,
				this.Id
			});
			lock (this.m_mutex)
			{
				this.m_rtspSessionClosed = true;
				if (this.m_rtspSession != null)
				{
					this.m_rtspSession.OnClosed -= new RtspSession.OnClosedDelegate(this.Session_OnClosed);
					this.m_rtspSession = null;
				}
			}
			this.Close();
		}

		public delegate void OnClosedDelegate(ConnectSession connectSession);

		public delegate void OnFirstPlayDelegate(ConnectSession connectSession);

		/// <summary>
		/// success is false when no RTSP session could be created from the first request.
		/// </summary>
		public delegate void OnInitializedDelegate(bool success, ConnectSession connectSession);
	}
}
