// Stand-in for System.IO.Ports.SerialPort as the matrix keyboard handlers use it (the keyboards are
// serial devices, and Mono cannot open a pty as a serial port). VL_MonitorWall.csproj compiles this
// file into the viewer: a type of the viewer's own namespace wins over `using System.IO.Ports`.
// The port is a TCP connection to 127.0.0.1 on the number that ends the port name ("COM17001" is
// 127.0.0.1:17001), where a keyboard stand-in listens (stubs/Keyboard/keyboard.py). Received bytes
// are buffered and DataReceived is raised from the port's own thread. The line settings are kept
// and not used.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Britetec.VidosLite.Viewer
{
	class SerialPort : IDisposable
	{
		TcpClient m_tcp;
		NetworkStream m_stream;
		List<byte> m_received = new List<byte>();

		public SerialPort()
		{
		}

		public SerialPort(string portName)
		{
			PortName = portName;
		}

		public event SerialDataReceivedEventHandler DataReceived;

		public string PortName { get; set; }
		public int BaudRate { get; set; }
		public Parity Parity { get; set; }
		public int DataBits { get; set; }
		public StopBits StopBits { get; set; }
		public Handshake Handshake { get; set; }
		public bool RtsEnable { get; set; }
		public int WriteTimeout { get; set; }

		public bool IsOpen
		{
			get { return m_stream != null; }
		}

		public int BytesToRead
		{
			get { lock (m_received) return m_received.Count; }
		}

		public void Open()
		{
			int digits = PortName.Length;
			while (digits > 0 && char.IsDigit(PortName[digits - 1]))
				digits--;
			m_tcp = new TcpClient();
			m_tcp.Connect("127.0.0.1", int.Parse(PortName.Substring(digits)));
			m_stream = m_tcp.GetStream();
			Thread reader = new Thread(Receive);
			reader.IsBackground = true;
			reader.Start(m_stream);
		}

		void Receive(object stream)
		{
			byte[] buffer = new byte[4096];
			try
			{
				int count;
				while ((count = ((NetworkStream)stream).Read(buffer, 0, buffer.Length)) > 0)
				{
					lock (m_received)
						m_received.AddRange(new ArraySegment<byte>(buffer, 0, count));
					DataReceived?.Invoke(this, null);
				}
			}
			catch (Exception)
			{
				// closed
			}
		}

		public int Read(byte[] buffer, int offset, int count)
		{
			lock (m_received)
			{
				count = Math.Min(count, m_received.Count);
				m_received.CopyTo(0, buffer, offset, count);
				m_received.RemoveRange(0, count);
				return count;
			}
		}

		public string ReadExisting()
		{
			byte[] bytes = new byte[BytesToRead];
			return Encoding.ASCII.GetString(bytes, 0, Read(bytes, 0, bytes.Length));
		}

		public void Write(string text)
		{
			byte[] bytes = Encoding.ASCII.GetBytes(text);
			Write(bytes, 0, bytes.Length);
		}

		public void Write(byte[] buffer, int offset, int count)
		{
			if (m_stream == null)
				throw new InvalidOperationException("The port is closed.");
			m_stream.Write(buffer, offset, count);
		}

		public void Close()
		{
			m_stream?.Dispose();
			m_tcp?.Close();
			m_stream = null;
		}

		public void Dispose()
		{
			Close();
		}
	}
}
