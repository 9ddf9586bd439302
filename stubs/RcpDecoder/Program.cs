// Stand-in for a decoder's RCP+ server, which is not part of this project. Usage:
//   mono RcpDecoder.exe <address> <port> [logfile]
// Logs one line per request ("op=<opcode hex> num=<num> payload=<hex>") to stdout and the log file,
// and answers each with an empty success reply carrying the same opcode and num.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Britetec.RcpPlus;

namespace Britetec.RcpDecoder
{
	static class Program
	{
		static object s_logLock = new object();
		static StreamWriter s_logFile;

		static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.Error.WriteLine("usage: RcpDecoder <address> <port> [logfile]");
				return 2;
			}
			if (args.Length > 2)
				s_logFile = new StreamWriter(args[2], true) { AutoFlush = true };
			TcpListener listener = new TcpListener(IPAddress.Parse(args[0]), int.Parse(args[1]));
			listener.Start();
			Console.Error.WriteLine("RcpDecoder listening on {0}:{1}", args[0], args[1]);
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				Thread thread = new Thread(() => Serve(client));
				thread.IsBackground = true;
				thread.Start();
			}
		}

		static void Serve(TcpClient client)
		{
			using (client)
			{
				try
				{
					NetworkStream stream = client.GetStream();
					byte[] payload;
					RcpHeader request;
					while ((request = RcpFrame.Read(stream, out payload)) != null)
					{
						Log(string.Format("op={0:X8} num={1} payload={2}", (int)request.opCode, request.num, BitConverter.ToString(payload).Replace("-", "")));
						RcpHeader reply = new RcpHeader { action = RcpAction.REPLY, opCode = request.opCode, num = request.num };
						RcpFrame.Write(stream, reply, Answer(request, payload));
					}
				}
				catch (Exception e)
				{
					Console.Error.WriteLine("RcpDecoder: connection dropped: {0}", e.Message);
				}
			}
		}

		// The reply body for a request: empty for every opcode so far.
		static byte[] Answer(RcpHeader request, byte[] payload)
		{
			return new byte[0];
		}

		static void Log(string line)
		{
			lock (s_logLock)
			{
				Console.Out.WriteLine(line);
				Console.Out.Flush();
				s_logFile?.WriteLine(line);
			}
		}
	}
}
