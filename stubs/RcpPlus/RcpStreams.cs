// Stand-in for the outside RCP+ client library: request body writer and reply body reader, both in
// network byte order. Strings are this stand-in's own choice: a 2-byte length, then UTF-8 bytes.
using System;
using System.IO;
using System.Text;

namespace Britetec.RcpPlus
{
	public class RcpOutputStream
	{
		MemoryStream m_buffer = new MemoryStream();

		public void writeOctet(byte value)
		{
			m_buffer.WriteByte(value);
		}

		public void writeUShort(ushort value)
		{
			writeOctet((byte)(value >> 8));
			writeOctet((byte)value);
		}

		public void writeInt(int value)
		{
			writeUShort((ushort)(value >> 16));
			writeUShort((ushort)value);
		}

		public void write(byte[] buffer, int offset, int length)
		{
			m_buffer.Write(buffer, offset, length);
		}

		public void writeString(string value)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
			writeUShort((ushort)bytes.Length);
			write(bytes, 0, bytes.Length);
		}

		public byte[] ToArray()
		{
			return m_buffer.ToArray();
		}
	}

	public class RcpInputStream
	{
		byte[] m_data;
		int m_pos;

		public RcpInputStream(byte[] data)
		{
			m_data = data ?? new byte[0];
		}

		public int available()
		{
			return m_data.Length - m_pos;
		}

		public ushort readUShort()
		{
			return (ushort)((ReadByte() << 8) | ReadByte());
		}

		public uint readULong()
		{
			return ((uint)readUShort() << 16) | readUShort();
		}

		public int readInt()
		{
			return (int)readULong();
		}

		public int read(byte[] buffer, int offset, int length)
		{
			int n = Math.Min(length, available());
			Array.Copy(m_data, m_pos, buffer, offset, n);
			m_pos += n;
			return n;
		}

		int ReadByte()
		{
			if (m_pos >= m_data.Length)
				throw new EndOfStreamException();
			return m_data[m_pos++];
		}
	}
}
