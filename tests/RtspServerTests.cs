/*
 * Tests the RTSP server over real TCP connections on 127.0.0.1. The nested Client writes requests
 * straight to the socket and reads responses and interleaved binary frames from one buffered
 * stream. It answers the latest 401 challenge with a digest built from MD5 hashes. Servers come
 * either from a started viewer's wall or from StartServer, which gives one user and port 0, and
 * Port reads the bound port from the listener's endpoint. The tests cover authentication, request
 * framing, streaming after PLAY, a taken port and what happens after an abort.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Britetec.VidosLite;
using Britetec.VidosLite.Viewer;
using Xunit;

namespace Tests
{
	public class RtspServerTests
	{
		/// <summary>A raw RTSP client on 127.0.0.1 that answers the newest digest challenge.</summary>
		private class Client : IDisposable
		{
			private TcpClient m_tcp;
			private Stream m_stream;
			private int m_cseq = 0;
			/// <summary>
			/// Nonce count: it is reset on each 401 and incremented before use, so the first digest
			/// after a challenge carries 00000001.
			/// </summary>
			private int m_nc = 0;
			private string m_challenge = "";
			public string User = "", Password = "", Uri;

			public Client(int port)
			{
				m_tcp = new TcpClient("127.0.0.1", port);
				// A read that gets no reply fails after 5 s with an IOException instead of
				// blocking the test.
				m_tcp.GetStream().ReadTimeout = 5000;
				m_stream = new BufferedStream(m_tcp.GetStream());
				Uri = "rtsp://127.0.0.1:" + port + "/?line=1&encoder=0";
			}

			public void Send(string text)
			{
				m_tcp.GetStream().Write(Encoding.ASCII.GetBytes(text), 0, text.Length);
			}

			/// <summary>Sends a request (with digest once challenged) and returns its response.</summary>
			public string Request(string method, string uri, string headers = "")
			{
				if (m_challenge != "")
				{
					string nonce = Regex.Match(m_challenge, "nonce=\"(\\w+)\"").Groups[1].Value;
					string opaque = Regex.Match(m_challenge, "opaque=\"(\\w+)\"").Groups[1].Value;
					// Digest with qop=auth and a fixed cnonce: the MD5 of user:vocs:password, then
					// the MD5 of that hash, the nonce, the nonce count, the cnonce, auth and the
					// MD5 of method:uri. The count is eight hex digits, so the tenth request sends
					// 0000000a.
					string response = Md5(Md5(User + ":vocs:" + Password) + ":" + nonce + ":" + (++m_nc).ToString("x8") + ":c0ffee:auth:" + Md5(method + ":" + uri));
					headers += string.Format("Authorization: Digest username=\"{0}\", realm=\"vocs\", nonce=\"{1}\", uri=\"{2}\", qop=auth, nc={3:x8}, cnonce=\"c0ffee\", response=\"{4}\", opaque=\"{5}\"\r\n",
						User, nonce, uri, m_nc, response, opaque);
				}
				// Each header ends in its own CRLF and the extra CRLF closes the block; CSeq rises
				// by one per request, starting at 1.
				Send(string.Format("{0} {1} RTSP/1.0\r\nCSeq: {2}\r\n{3}\r\n", method, uri, ++m_cseq, headers));
				return Response();
			}

			/// <summary>The next response, skipping interleaved packets; a 401 keeps its challenge.</summary>
			public string Response()
			{
				string text;
				byte[] packet;
				while ((text = Read(out packet)) != null && text.StartsWith("$"))
				{
				}
				// A 401 replaces the stored challenge and restarts the nonce count, so later
				// requests answer the newest challenge.
				if (text != null && text.StartsWith("RTSP/1.0 401"))
				{
					m_challenge = Regex.Match(text, "WWW-Authenticate: (.*)").Groups[1].Value;
					m_nc = 0;
				}
				return text;
			}

			/// <summary>
			/// An interleaved packet gives "$" and its channel with the packet in packet, a response
			/// its text with the body, the end of the connection null.
			/// </summary>
			public string Read(out byte[] packet)
			{
				packet = null;
				int first = m_stream.ReadByte();
				if (first < 0)
					return null;
				if (first == '$')
				{
					// An interleaved frame is '$', one channel byte and a big-endian 16-bit
					// length: bytes 0x01 0x2C give a 300-byte packet.
					int channel = m_stream.ReadByte();
					packet = Bytes(m_stream.ReadByte() << 8 | m_stream.ReadByte());
					return "$" + channel;
				}
				string text = ((char)first).ToString();
				while (!text.EndsWith("\r\n\r\n"))
					text += (char)Bytes(1)[0];
				// Content-Length decides how many body bytes follow; without it the response is
				// just its headers.
				Match length = Regex.Match(text, "Content-Length: (\\d+)");
				return text + (length.Success ? Encoding.ASCII.GetString(Bytes(int.Parse(length.Groups[1].Value))) : "");
			}

			private byte[] Bytes(int count)
			{
				byte[] bytes = new byte[count];
				// Stream.Read can return fewer bytes than asked, so this loops; a return of 0
				// means the peer closed the connection in the middle of a frame.
				for (int read = 0, n; read < count; read += n)
				{
					if ((n = m_stream.Read(bytes, read, count - read)) == 0)
						throw new EndOfStreamException();
				}
				return bytes;
			}

			private static string Md5(string text)
			{
				using (MD5 md5 = MD5.Create())
					return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
			}

			public void Dispose()
			{
				m_tcp.Close();
			}
		}

		private static int Port(RtspServer server)
		{
			// The listener's local endpoint gives the actual port, which is needed when the server
			// was created with port 0.
			return ((IPEndPoint)((TcpListener)Ui.Field(server, "m_listener")).LocalEndpoint).Port;
		}

		private static RtspServer StartServer()
		{
			RtspServer server = Ui.Run(() => new RtspServer(new SortedDictionary<string, string> { { "live", "pw" } }, new[] { 1 }, new[] { 0 }, 0, false));
			Ui.Run(() => server.Start());
			return server;
		}

		private static Client Authenticated(RtspServer server)
		{
			Client client = new Client(Port(server)) { User = "live", Password = "pw" };
			// The first OPTIONS only stores the challenge; the repeat must pass with the digest.
			Assert.StartsWith("RTSP/1.0 401", client.Request("OPTIONS", client.Uri));
			Assert.StartsWith("RTSP/1.0 200 OK", client.Request("OPTIONS", client.Uri));
			return client;
		}

		[Fact]
		public void ServesTheWallsFirstLineToAnAuthenticatedClient()
		{
			string[] users = { "service", "user", "live" };
			string[] saved = Ui.Run(() => users.Select(user => Config.GetString("users/" + user, "")).ToArray());
			Ui.Run(() => Array.ForEach(users, user => Config.SetString("users/" + user, user + "-pw", false)));
			MainStartup startup = Ui.StartViewer(new string[0]);
			try
			{
				Assert.True(MainStartup.VocsIsSupported);
				RtspServer server = ((List<RtspServer>)Ui.Field(Ui.Field(startup, "m_monitorWall"), "m_rtspServers"))[0];
				using (Client client = new Client(Port(server)) { User = "live", Password = "live-pw" })
				{
					Assert.Contains("WWW-Authenticate: Digest realm=\"vocs\"", client.Request("OPTIONS", client.Uri));
					Assert.Contains("Public: OPTIONS, DESCRIBE, SETUP", client.Request("OPTIONS", client.Uri));
					// The parameter sets are the native session description's SPS (0x67...) and PPS (0x68...).
					Assert.Matches("a=rtpmap:96 H264/90000\r\na=fmtp:96 .*sprop-parameter-sets=Z[^,]+,aM", client.Request("DESCRIBE", client.Uri));
					string setup = client.Request("SETUP", client.Uri + "/streamid=01-00", "Transport: RTP/AVP/TCP;unicast;interleaved=0-1\r\n");
					string session = "Session: " + Regex.Match(setup, "Session: (\\w+)").Groups[1].Value + "\r\n";
					Assert.StartsWith("RTSP/1.0 200 OK", setup);
					Assert.StartsWith("RTSP/1.0 200 OK", client.Request("PLAY", client.Uri, session));
					// A sender report (PT 200) comes first, then the key frame's SPS (NAL type 7)
					// behind the RTP header (PT 96) and its header extension.
					byte[] packet;
					Assert.Equal("$1", client.Read(out packet));
					Assert.Equal(200, packet[1]);
					Assert.Equal("$0", client.Read(out packet));
					// Masking with 0x7f drops the marker bit from the payload type.
					Assert.Equal(96, packet[1] & 0x7f);
					// The RTP header is 12 bytes, followed by a 4-byte extension header whose last
					// two bytes count 32-bit words. The payload therefore starts at 16 + 4 *
					// length: with a length of 1 the NAL header is byte 20, and its low five bits
					// give the type.
					Assert.Equal(7, packet[16 + 4 * (packet[14] << 8 | packet[15])] & 0x1f);
					Assert.StartsWith("RTSP/1.0 200 OK", client.Request("TEARDOWN", client.Uri, session));
					// Reads until the server closes the connection after TEARDOWN; if it never
					// does, the read timeout ends the test with an exception.
					while (client.Read(out packet) != null)
					{
					}
				}
			}
			finally
			{
				Ui.StopViewer(startup);
				Ui.Run(() => { for (int i = 0; i < users.Length; i++) Config.SetString("users/" + users[i], saved[i], false); });
			}
		}

		[Fact]
		public void AnswersEachRequestAndAcceptsOnlyTheRightDigest()
		{
			RtspServer server = StartServer();
			try
			{
				using (Client client = new Client(Port(server)) { User = "live", Password = "pw" })
				{
					// Only a CSeq header; the server as a whole (*); a request split over two reads.
					client.Send("OPTIONS rtsp://127.0.0.1/ RTSP/1.0\r\nCSeq: 1\r\n\r\n");
					Assert.StartsWith("RTSP/1.0 401", client.Response());
					client.Send("OPTIONS * RTSP/1.0\r\nCSeq: 2\r\nUser-Agent: test\r\n\r\n");
					Assert.StartsWith("RTSP/1.0 401", client.Response());
					client.Send("OPTIONS * RTSP/1.0\r\nCSeq: 3\r\nUser-");
					// The pause makes the two halves arrive apart, so the server has to join them;
					// the CSeq 3 echo shows it answered the whole request.
					Thread.Sleep(300);
					client.Send("Agent: test\r\n\r\n");
					Assert.Contains("CSeq: 3", client.Response());
					// The nonce count is hex: 0000000a and on pass as well.
					for (int i = 1; i <= 17; i++)
						Assert.StartsWith("RTSP/1.0 200 OK", client.Request("OPTIONS", client.Uri));
					// The wrong password fails, and its 401 brings a fresh challenge; the retry
					// answers that challenge and fails too, so a new nonce does not admit a wrong
					// digest.
					client.Password = "wrong";
					Assert.StartsWith("RTSP/1.0 401", client.Request("OPTIONS", client.Uri));
					Assert.StartsWith("RTSP/1.0 401", client.Request("OPTIONS", client.Uri));
				}
			}
			finally
			{
				server.BeginAbort();
				server.WaitForAbortEnd();
			}
		}

		[Fact]
		public void AServerWhosePortIsTakenIsNotLeftRunning()
		{
			TcpListener taken = new TcpListener(IPAddress.Any, 0);
			taken.Start();
			try
			{
				int port = ((IPEndPoint)taken.LocalEndpoint).Port;
				// The server is given the port this listener already holds.
				RtspServer server = Ui.Run(() => new RtspServer(new SortedDictionary<string, string> { { "live", "pw" } }, new[] { 1 }, new[] { 0 }, port, false));
				Ui.Run(() => server.Start());
				Assert.False(server.Active);
				server.BeginAbort();
			}
			finally
			{
				taken.Stop();
			}
		}

		[Fact]
		public void ClosesSessionsBeyondTheNewestTwoAtOnceAndQueuesNothingOnceStopped()
		{
			RtspServer server = StartServer();
			List<Client> clients = new List<Client>();
			try
			{
				for (int i = 0; i < 3; i++)
					clients.Add(Authenticated(server));
				// The oldest session is closed by the server while its client stays silent.
				byte[] packet;
				// This loop ends only when the server closes the oldest connection; otherwise the
				// read timeout throws.
				while (clients[0].Read(out packet) != null)
				{
				}
				server.BeginAbort();
				server.WaitForAbortEnd();
				// The queue length read now and 300 ms later must match: an aborted server adds no
				// frames.
				int queued = ((IList)Ui.Field(server, "m_frames")).Count;
				Thread.Sleep(300);
				Assert.Equal(queued, ((IList)Ui.Field(server, "m_frames")).Count);
			}
			finally
			{
				server.BeginAbort();
				server.WaitForAbortEnd();
				clients.ForEach(client => client.Dispose());
			}
		}
	}
}
