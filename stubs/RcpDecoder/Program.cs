// Stand-in for a decoder's RCP+ server, which is not part of this project. Usage:
//   mono RcpDecoder.exe <address> <port> [logfile]
// Logs one line per request ("op=<opcode hex> num=<num> payload=<hex>") to stdout and the log file,
// and answers each with a success reply carrying the same opcode and num (body: see Answer).
using System;
using System.Collections.Generic;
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
		static IPAddress s_address;

		static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.Error.WriteLine("usage: RcpDecoder <address> <port> [logfile]");
				return 2;
			}
			if (args.Length > 2)
				s_logFile = new StreamWriter(args[2], true) { AutoFlush = true };
			s_address = IPAddress.Parse(args[0]);
			TcpListener listener = new TcpListener(s_address, int.Parse(args[1]));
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

		// The writes of the decoder-group sync and the reads that return what they stored (per table num).
		static Dictionary<OpCode, OpCode> s_writeOfRead = new Dictionary<OpCode, OpCode>
		{
			{ OpCode.GetDecoderGroup, OpCode.ConfigureDecoderGroup },
			{ OpCode.GetConnectParms, OpCode.ConnectParms },
			{ OpCode.ReadTableStart, OpCode.WriteTableEntries },
		};
		static Dictionary<string, byte[]> s_stored = new Dictionary<string, byte[]>();

		// The reply body for a request. A sync write is stored and a read returns what was stored;
		// before any write a read returns a made-up default: the group is this decoder alone (one
		// 14-byte record: address, length 10, channel 1, camera 0), connect parameters and tables are
		// "<opcode name> <num>" in ASCII. GetLicensedChannels answers 16; anything else gets no body.
		static byte[] Answer(RcpHeader request, byte[] payload)
		{
			OpCode write;
			lock (s_stored)
			{
				if (s_writeOfRead.ContainsValue(request.opCode))
					s_stored[request.opCode + " " + request.num] = payload;
				else if (s_writeOfRead.TryGetValue(request.opCode, out write) && s_stored.TryGetValue(write + " " + request.num, out payload))
					return payload;
			}
			RcpOutputStream ros = new RcpOutputStream();
			if (request.opCode == OpCode.GetDecoderGroup)
			{
				ros.write(s_address.GetAddressBytes(), 0, 4);
				ros.writeUShort(10);
				ros.writeInt(1);
				ros.writeInt(0);
			}
			else if (s_writeOfRead.ContainsKey(request.opCode))
				ros.writeString(request.opCode + " " + request.num);
			else if (request.opCode == OpCode.GetLicensedChannels)
				ros.writeInt(16);
			return ros.ToArray();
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
