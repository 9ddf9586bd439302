// Stand-in for the outside RCP+ client library's client: each request opens a TCP connection to the
// URL's host (port 1756, or RCPPLUS_PORT from the environment), sends one frame (see RcpFrame) and
// hands the reply, or CONN_ERROR / TIMEOUT, to the callback on a background thread.
using System;
using System.Net.Sockets;
using System.Threading;

namespace Britetec.RcpPlus
{
	public class RcpClient
	{
		string m_host;
		int m_num;

		public RcpClient(string url)
			: this(url, 0, 0)
		{
		}

		// reserved: always 0 in the callers, not used. num goes into the request and comes back in the reply.
		public RcpClient(string url, int reserved, int num)
		{
			m_host = HostOf(url ?? "");
			m_num = num;
		}

		public void sendRequest(int timeoutMs, OpCode opCode, RcpOutputStream body)
		{
			sendRequest(timeoutMs, opCode, body, null, null);
		}

		public void sendRequest(int timeoutMs, OpCode opCode, Action<object, RcpHeader, RcpInputStream> callback, object state)
		{
			sendRequest(timeoutMs, opCode, new RcpOutputStream(), callback, state);
		}

		// Returns at once; the callback runs later on a background thread with the caller's state.
		public void sendRequest(int timeoutMs, OpCode opCode, RcpOutputStream body, Action<object, RcpHeader, RcpInputStream> callback, object state)
		{
			RcpHeader request = new RcpHeader { action = RcpAction.REQUEST, opCode = opCode, num = m_num };
			byte[] payload = body.ToArray();
			Thread thread = new Thread(() =>
			{
				byte[] reply;
				RcpHeader hdr = Exchange(timeoutMs, request, payload, out reply);
				callback?.Invoke(state, hdr, new RcpInputStream(reply));
			});
			thread.IsBackground = true;
			thread.Start();
		}

		RcpHeader Exchange(int timeoutMs, RcpHeader request, byte[] payload, out byte[] reply)
		{
			reply = null;
			DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
			using (TcpClient tcp = new TcpClient())
			{
				try
				{
					if (!tcp.ConnectAsync(m_host, Port()).Wait(timeoutMs))
						return Failure(request, RcpAction.CONN_ERROR);
				}
				catch (Exception)
				{
					return Failure(request, RcpAction.CONN_ERROR);
				}
				try
				{
					NetworkStream stream = tcp.GetStream();
					RcpFrame.Write(stream, request, payload);
					tcp.ReceiveTimeout = Math.Max(1, (int)(deadline - DateTime.UtcNow).TotalMilliseconds);
					RcpHeader hdr = RcpFrame.Read(stream, out reply);
					return hdr ?? Failure(request, RcpAction.CONN_ERROR);
				}
				catch (Exception)
				{
					reply = null;
					return Failure(request, DateTime.UtcNow >= deadline ? RcpAction.TIMEOUT : RcpAction.CONN_ERROR);
				}
			}
		}

		static RcpHeader Failure(RcpHeader request, byte action)
		{
			return new RcpHeader { action = action, opCode = request.opCode, num = request.num };
		}

		// "https://user[:pw]@ip", "@ip" or a bare "ip": the host is what follows the last '@' or the scheme.
		static string HostOf(string url)
		{
			int at = url.LastIndexOf('@');
			int scheme = url.IndexOf("://", StringComparison.Ordinal);
			string host = at >= 0 ? url.Substring(at + 1) : scheme >= 0 ? url.Substring(scheme + 3) : url;
			int slash = host.IndexOf('/');
			return slash >= 0 ? host.Substring(0, slash) : host;
		}

		static int Port()
		{
			int port;
			return int.TryParse(Environment.GetEnvironmentVariable("RCPPLUS_PORT"), out port) ? port : 1756;
		}
	}
}
