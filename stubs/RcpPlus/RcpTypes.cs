// Stand-in for the outside RCP+ client library: header, action codes, opcodes and the stand-in's own
// TCP framing. Written from the viewer's callers only; it is not the real protocol.
using System.IO;

namespace Britetec.RcpPlus
{
	// Constants rather than an enum: IPMatrixController compares hdr.action with (byte)RcpAction.X,
	// IPMatrixConfigHandler with RcpAction.X directly; byte constants satisfy both.
	public static class RcpAction
	{
		public const byte REQUEST = 0;		// a request frame
		public const byte REPLY = 1;		// a successful reply
		public const byte ERR = 2;			// an error reply (config handler's name)
		public const byte ACT_ERROR = 3;	// an error reply (controller's name)
		public const byte CONN_ERROR = 4;	// set by the client: no connection, or it broke before the reply
		public const byte TIMEOUT = 5;		// set by the client: no reply within the timeout
	}

	// The callers also cast raw 32-bit codes to OpCode. The named values are this stand-in's own.
	public enum OpCode : int
	{
		ConfigureDecoderGroup = 0x5A000001,
		GetDecoderGroup = 0x5A000002,
		GetLicensedChannels = 0x5A000003,
		ConfigureCameraPassword = 0x5A000004,
		ConfigureKeyboardPassword = 0x5A000005,
		ConfigureKeyboardTimeout = 0x5A000006,
		GetConnectParms = 0x5A000007,
		ConnectParms = 0x5A000008,
		ReadTableStart = 0x5A000009,
		WriteTableEntries = 0x5A00000A,
	}

	public class RcpHeader
	{
		public byte action;
		public OpCode opCode;
		public int num;
		public int status;
	}

	// Frame, network byte order: action (1 byte), opcode (4), num (4), status (4), payload length (4), payload.
	public static class RcpFrame
	{
		public static void Write(Stream stream, RcpHeader hdr, byte[] payload)
		{
			RcpOutputStream ros = new RcpOutputStream();
			ros.writeOctet(hdr.action);
			ros.writeInt((int)hdr.opCode);
			ros.writeInt(hdr.num);
			ros.writeInt(hdr.status);
			ros.writeInt(payload.Length);
			ros.write(payload, 0, payload.Length);
			byte[] frame = ros.ToArray();
			stream.Write(frame, 0, frame.Length);
			stream.Flush();
		}

		// Returns null if the stream ends before a header starts; throws if it ends inside a frame.
		public static RcpHeader Read(Stream stream, out byte[] payload)
		{
			payload = null;
			byte[] head = new byte[17];
			if (!ReadFully(stream, head, true))
				return null;
			RcpHeader hdr = new RcpHeader();
			hdr.action = head[0];
			RcpInputStream ris = new RcpInputStream(head);
			ris.read(new byte[1], 0, 1);	// skip the action byte
			hdr.opCode = (OpCode)ris.readInt();
			hdr.num = ris.readInt();
			hdr.status = ris.readInt();
			payload = new byte[ris.readInt()];
			ReadFully(stream, payload, false);
			return hdr;
		}

		static bool ReadFully(Stream stream, byte[] buffer, bool eofAllowed)
		{
			for (int off = 0; off < buffer.Length; )
			{
				int n = stream.Read(buffer, off, buffer.Length - off);
				if (n <= 0)
				{
					if (off == 0 && eofAllowed)
						return false;
					throw new EndOfStreamException();
				}
				off += n;
			}
			return true;
		}
	}
}
