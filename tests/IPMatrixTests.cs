using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Britetec.RcpPlus;
using Britetec.VidosLite;
using Britetec.VidosLite.Viewer;
using Xunit;

namespace Tests
{
	/// <summary>
	/// IP-matrix control: keyboards through the serial-port stand-in to stand-in decoders
	/// (stubs/RcpDecoder) on loopback addresses, reached through RCPPLUS_PORT, and the decoder-group
	/// sync. A keyboard is plugged in through the WMI stand-in's folder (stubs/Keyboard/Management.cs)
	/// and opened by KeyboardDetector.
	/// </summary>
	public class IPMatrixTests : IDisposable
	{
		private readonly int m_rcpPort = FreePort();
		private readonly string m_oldRcpPort = Environment.GetEnvironmentVariable("RCPPLUS_PORT");
		private readonly Dictionary<string, string> m_oldConfig = new Dictionary<string, string>();

		public IPMatrixTests()
		{
			Environment.SetEnvironmentVariable("RCPPLUS_PORT", m_rcpPort.ToString());
			SetConfig("monitorIndices", "001");
			SetConfig("monitor001", "https://user@127.0.0.2 x=1 y=1");
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("RCPPLUS_PORT", m_oldRcpPort);
			Ui.Run(() =>
			{
				foreach (KeyValuePair<string, string> entry in m_oldConfig)
				{
					if (entry.Value == null)
						Config.RemoveElement(entry.Key, false);
					else
						Config.SetElement(entry.Key, entry.Value, false);
				}
			});
		}

		[Fact]
		public void DczKeysUnlockWithThePinAndReachTheDecoder()
		{
			SetConfig("keyboard/password", "12");
			WithKeyboard("Dcz", (keyboard, decoder) =>
			{
				Assert.Contains("[Led-Al][Led+69]", ReadUntil(keyboard, "[Led+69]"));
				// A wrong PIN (1, Enter) keeps it locked, and the freeze key after it does nothing;
				// the right one (1, 2, Enter) lights the keys.
				Send(keyboard, "[K+34][K+66][K+85]");
				Send(keyboard, "[K+34][K+35][K+66]");
				Assert.Contains("[Led+13]", ReadUntil(keyboard, "[Led+85]"));
				Send(keyboard, "[K+85]");
				Assert.True(decoder.Logs("op=E2160C31 num=0 payload=00000003"));
				Assert.True(MainStartup.FreezeToggle.Video && MainStartup.FreezeToggle.Vca);
			});
		}

		[Fact]
		public void DczCodesAreSplitOnBracketsAndRead()
		{
			WithKeyboard("Dcz", (keyboard, decoder) =>
			{
				ReadUntil(keyboard, "[Led+85]");
				// First direction key: the first monitor becomes current; an unknown key, an LED
				// echo, a short fragment and a cut joystick code do nothing.
				Send(keyboard, "[D+1][K+18][L+12]ab][J+01-0][S+20][S-35][J+01-02+03][D+1]");
				Assert.True(decoder.Logs("op=E2180C31 num=0 payload=0101000400000064"));
				Assert.True(decoder.Logs("op=E2180C31 num=0 payload=01010004FFFFFF38"));
				Assert.True(decoder.Logs("op=E2150C31 num=0 payload=0101000000001249FFFFDB6E000036DB0000000000000000"));
				Assert.True(decoder.Logs("op=E2170C31 num=0 payload=0101000000000001"));
				Assert.Equal(4, decoder.Lines.Length);
			});
		}

		[Fact]
		public void IntuiHandshakeAndKeysReachTheDecoderAndTheDisplay()
		{
			List<byte> ids = new List<byte>();
			WithKeyboard("Intui", (keyboard, decoder) =>
			{
				new Thread(() => AnswerIntui(keyboard, ids)) { IsBackground = true }.Start();
				SendIntui(keyboard, (byte)IntuiKeyboardMsg.MsgType.NoOperation);
				Assert.True(Ui.WaitFor(() => Received(ids, (byte)IntuiKeyboardMsg.MsgType.NoOperationR), 5000));
				// Terminal mode draws the menu; in the main menu key 5 makes the first monitor
				// current and key 4 steps its layout.
				SendIntui(keyboard, (byte)IntuiKeyboardMsg.MsgType.TerminalModeEntered);
				SendIntui(keyboard, (byte)IntuiKeyboardMsg.MsgType.KeyPress, 0x05);
				SendIntui(keyboard, (byte)IntuiKeyboardMsg.MsgType.KeyPress, 0x04);
				Assert.True(decoder.Logs("op=E2130C31 num=0 payload=00010001"));
				Assert.True(Ui.WaitFor(() => Received(ids, (byte)IntuiKeyboardMsg.MsgType.ClearDisplay) && Received(ids, (byte)IntuiKeyboardMsg.MsgType.PrintStatus), 5000));
			}, () => Assert.True(Ui.WaitFor(() => Received(ids, (byte)IntuiKeyboardMsg.MsgType.ExitTerminalMode), 5000), "Closing the port ends terminal mode first"));
		}

		[Fact]
		public void IntuiFramesCarryLengthInvertedLengthAndCrc8()
		{
			Assert.Equal(0x20, IntuiKeyboardMsg.CalculateCRC(IntuiKeyboardMsg.NoOperationR, 5));
			Assert.Equal(0x9E, IntuiKeyboardMsg.CalculateCRC(IntuiKeyboardMsg.ExitTerminalMode, 4));
			IntuiKeyboardMsg ack = new IntuiKeyboardMsg(IntuiKeyboardMsg.MsgType.KeyboardHandshakeAckDigital).Append(0);
			ack.CalcFrame();
			Assert.Equal(IntuiKeyboardMsg.NoOperationR, ack.GetRawMessage.Take(ack.RawMessageLength));
			// Wrong start byte, inverted length, length or CRC, and too short.
			foreach (string bad in new[] { "0302FD889E", "0202FC889E", "0203FC889E", "0202FD889F", "0202FD88" })
				Assert.Null(IntuiKeyboardMsg.CreateFromBuffer(Bytes(bad)));
			// The parser waits for a whole frame and splits two in one chunk.
			KeyboardMsgParser parser = new KeyboardMsgParser();
			parser.AddNewData(Bytes("0202FD88"));
			Assert.Null(parser.GetNextMessage());
			parser.AddNewData(Bytes("9E0203FC210020"));
			Assert.Equal(IntuiKeyboardMsg.MsgType.ExitTerminalMode, parser.GetNextMessage().MessageId);
			Assert.Equal(IntuiKeyboardMsg.MsgType.NoOperationR, parser.GetNextMessage().MessageId);
			Assert.Null(parser.GetNextMessage());
		}

		[Fact]
		public void MasterPushesTheGroupConfigAndASlavePullsIt()
		{
			SetConfig("salvoPassword", "pw");
			SetConfig("keyboard/password", "12");
			SetConfig("keyboard/timeout", 60000);
			SetConfig("decoderGroupLicensedChannels", 0);
			SetConfig("decoderIp1", 0x0200007Fu);
			// This box is 127.0.0.1 in either role: its own RCP+ server.
			using (Decoder own = new Decoder("127.0.0.1", m_rcpPort))
			using (Decoder second = new Decoder("127.0.0.2", m_rcpPort))
			using (Decoder third = new Decoder("127.0.0.3", m_rcpPort))
			{
				// Master (this box, first in the group): the slave gets the group as the master reads
				// it, the passwords and the timeout; the licensed channels of both are added up.
				SetConfig("ipAddress", 0x0100007Fu);
				SetConfig("decoderIp0", 0x0100007Fu);
				Synchronize();
				Assert.True(second.Logs("op=5A000001 num=0 payload=7F000001000A0000000100000000"));
				Assert.True(second.Logs("op=5A000004 num=0 payload=" + Hex(ros => ros.writeString("pw"))));
				Assert.True(second.Logs("op=5A000005 num=0 payload=" + Hex(ros => ros.writeString("12"))));
				Assert.True(second.Logs("op=5A000006 num=0 payload=0000EA60"));
				Assert.True(Ui.WaitFor(() => Config.GetInt32("decoderGroupLicensedChannels", 0) == 32, 5000));
				// Slave (this box, 127.0.0.2) of master 127.0.0.3: it writes the master's tables and
				// connect parameters to itself, and clears its group, as the master's lacks it.
				SetConfig("ipAddress", 0x0200007Fu);
				SetConfig("decoderIp0", 0x0300007Fu);
				Synchronize();
				foreach (int table in new[] { 1, 2, 4 })
					Assert.True(own.Logs(string.Format("op=5A00000A num={0} payload=", table) + Hex(ros => ros.writeString("ReadTableStart " + table))));
				Assert.True(own.Logs("op=5A000008 num=0 payload=" + Hex(ros => ros.writeString("GetConnectParms 0"))));
				Assert.True(own.Logs("op=5A000001 num=0 payload="));
			}
		}

		[Theory]
		[InlineData("https://user:pw@127.0.0.2 x=2 y=3", "https://user:pw@127.0.0.2", 2, 3)]
		[InlineData("127.0.0.3", "127.0.0.3", 0, 0)]
		// Slot 1 is config decoderIp1, here this box's own address, which becomes 127.0.0.1.
		[InlineData("1 x=1 y=4", "https://user@127.0.0.1", 1, 4)]
		[InlineData("1.0.0.0", "https://user@127.0.0.1", 0, 0)]
		public void MonitorConfigGivesDecoderUrlLineAndCoder(string monitor, string url, int line, int coder)
		{
			SetConfig("decoderIp1", 0x0500007Fu);
			SetConfig("ipAddress", 0x0500007Fu);
			ConnectInfo info = Ui.Run(() => new ConnectInfo(monitor));
			Assert.Equal(url, Ui.Run(() => info.ConnectUrl()));
			Assert.Equal(new[] { line, coder }, new[] { info.Line, info.Coder });
		}

		[Fact]
		public void MonitorIndicesAreHexAndEachDecoderIsKeptOnce()
		{
			// Monitors 1 and 10 share a decoder; 11 names the unset slot 3 (0.0.0.0), no decoder.
			SetConfig("monitorIndices", "001 00A 00B");
			SetConfig("monitor00A", "127.0.0.2 x=1 y=2");
			SetConfig("monitor00B", "3");
			object controller = Ui.Run(() => Activator.CreateInstance(typeof(MainStartup).Assembly.GetType("Britetec.VidosLite.Viewer.IPMatrixController")));
			try
			{
				Assert.Equal(new[] { 1, 10, 11 }, ((SortedList<int, string>)Property(controller, "Monitors")).Keys);
				Assert.Equal("127.0.0.2", ((SortedSet<ConnectInfo>)Property(controller, "Decoders")).Single().AddressString);
			}
			finally
			{
				controller.GetType().GetMethod("Stop").Invoke(controller, null);
			}
		}

		[Fact]
		public void DetectorPrefersIntuiAndFallsBackToDczWhenIntuiIsUnplugged()
		{
			TcpListener dcz = new TcpListener(IPAddress.Loopback, 0), intui = new TcpListener(IPAddress.Loopback, 0);
			dcz.Start();
			intui.Start();
			string dczDevice = PlugIn("Dcz", dcz), intuiDevice = PlugIn("Intui", intui);
			MainStartup startup = Ui.StartViewer(new string[0]);
			try
			{
				object detector = Ui.Field(Ui.Field(Ui.Field(startup, "m_monitorWall"), "m_ipMatrixController"), "m_kbdDetector");
				Func<string> handler = () => detector.GetType().GetProperty("KbdHandler").GetValue(detector)?.GetType().Name;
				using (Accept(intui))
				{
					Assert.Equal("IntuiKeyboardHandler", handler());
					Thread.Sleep(1500);
					Assert.False(dcz.Pending());
					File.Delete(intuiDevice);
					using (Accept(dcz))
						Assert.True(Ui.WaitFor(() => handler() == "DczKeyboardHandler", 5000));
				}
			}
			finally
			{
				File.Delete(dczDevice);
				File.Delete(intuiDevice);
				dcz.Stop();
				intui.Stop();
				Ui.StopViewer(startup);
			}
		}

		/// <summary>
		/// Runs body with a viewer, a decoder on 127.0.0.2 (monitor001) and the keyboard's end of
		/// the port that KeyboardDetector opens for a DCZ or Intui keyboard plugged in; then
		/// afterStop, once the viewer has stopped.
		/// </summary>
		private void WithKeyboard(string kind, Action<NetworkStream, Decoder> body, Action afterStop = null)
		{
			using (Decoder decoder = new Decoder("127.0.0.2", m_rcpPort))
			{
				TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
				listener.Start();
				string device = PlugIn(kind, listener);
				MainStartup startup = Ui.StartViewer(new string[0]);
				TcpClient keyboard = null;
				try
				{
					keyboard = Accept(listener);
					body(keyboard.GetStream(), decoder);
				}
				finally
				{
					listener.Stop();
					File.Delete(device);
					Ui.StopViewer(startup);
				}
				afterStop?.Invoke();
				keyboard.Close();
			}
		}

		/// <summary>
		/// Plugs a keyboard in on port COM{listener's port} as the WMI stand-in sees it: a file of
		/// the pnp folder under the temp folder, as stubs/Keyboard/keyboard.py writes it.
		/// </summary>
		private static string PlugIn(string kind, TcpListener listener)
		{
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			string device = Path.Combine(Path.GetTempPath(), "pnp", port.ToString());
			Directory.CreateDirectory(Path.GetDirectoryName(device));
			File.WriteAllText(device, string.Format("USB\\{0}\\{1}\nUSB Serial Port (COM{1})\n", kind == "Dcz" ? "VID_204F&PID_0101" : "VID_067B&PID_2303", port));
			return device;
		}

		/// <summary>The keyboard's end of the port, once the detector opens it (it polls once a second).</summary>
		private static TcpClient Accept(TcpListener listener)
		{
			Assert.True(Ui.WaitFor(listener.Pending, 5000), "The detector opens the keyboard's port");
			return listener.AcceptTcpClient();
		}

		/// <summary>A stand-in decoder (stubs/RcpDecoder) on address:port; Lines is its log.</summary>
		private sealed class Decoder : IDisposable
		{
			private readonly Process m_process;
			private readonly List<string> m_lines = new List<string>();

			public Decoder(string address, int port)
			{
				ProcessStartInfo start = new ProcessStartInfo("mono", string.Format("RcpDecoder.exe {0} {1}", address, port));
				start.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
				start.UseShellExecute = false;
				start.RedirectStandardOutput = start.RedirectStandardError = true;
				m_process = Process.Start(start);
				m_process.OutputDataReceived += (sender, e) => { lock (m_lines) if (e.Data != null) m_lines.Add(e.Data); };
				m_process.BeginOutputReadLine();
				m_process.StandardError.ReadLine();
			}

			public string[] Lines
			{
				get { lock (m_lines) return m_lines.ToArray(); }
			}

			public bool Logs(string line)
			{
				return Ui.WaitFor(() => Lines.Contains(line), 5000);
			}

			public void Dispose()
			{
				m_process.Kill();
				m_process.Dispose();
			}
		}

		private void SetConfig(string key, object value)
		{
			Ui.Run(() =>
			{
				if (!m_oldConfig.ContainsKey(key))
					m_oldConfig[key] = Config.GetElement(key, null);
				Config.SetElement(key, value.ToString(), false);
			});
		}

		/// <summary>The call MainStartup makes at start on an embedded device (IsEmbeddedDevice).</summary>
		private static void Synchronize()
		{
			Ui.Run(() => IPMatrixConfigHandler.SynchronizeConfig(IPMatrixConfigSectionType.DecoderGroup));
		}

		private static object Property(object instance, string name)
		{
			return instance.GetType().GetProperty(name).GetValue(instance);
		}

		private static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		private static string Hex(Action<RcpOutputStream> write)
		{
			RcpOutputStream ros = new RcpOutputStream();
			write(ros);
			return BitConverter.ToString(ros.ToArray()).Replace("-", "");
		}

		private static byte[] Bytes(string hex)
		{
			return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
		}

		private static void Send(NetworkStream keyboard, string text)
		{
			keyboard.Write(Encoding.ASCII.GetBytes(text), 0, text.Length);
		}

		private static string ReadUntil(NetworkStream keyboard, string end)
		{
			keyboard.ReadTimeout = 5000;
			StringBuilder text = new StringBuilder();
			byte[] buffer = new byte[1024];
			while (!text.ToString().Contains(end))
				text.Append(Encoding.ASCII.GetString(buffer, 0, keyboard.Read(buffer, 0, buffer.Length)));
			return text.ToString();
		}

		/// <summary>An Intui frame: 02, length, inverted length, id and data, CRC.</summary>
		private static void SendIntui(NetworkStream keyboard, params byte[] idAndData)
		{
			byte[] frame = new byte[idAndData.Length + 4];
			frame[0] = 2;
			frame[1] = (byte)(idAndData.Length + 1);
			frame[2] = (byte)~frame[1];
			idAndData.CopyTo(frame, 3);
			frame[frame.Length - 1] = IntuiKeyboardMsg.CalculateCRC(frame, frame.Length - 1);
			lock (keyboard)
				keyboard.Write(frame, 0, frame.Length);
		}

		/// <summary>The keyboard's side: notes each frame's id and answers each request (even id up to 0x6A).</summary>
		private static void AnswerIntui(NetworkStream keyboard, List<byte> ids)
		{
			try
			{
				byte[] head = new byte[3];
				while (ReadFully(keyboard, head))
				{
					byte[] rest = new byte[head[1]];
					ReadFully(keyboard, rest);
					lock (ids)
						ids.Add(rest[0]);
					if (rest[0] % 2 == 0 && rest[0] <= (byte)IntuiKeyboardMsg.MsgType.Bitmap)
						SendIntui(keyboard, (byte)(rest[0] + 1));
				}
			}
			catch (Exception)
			{
				// port closed
			}
		}

		private static bool ReadFully(NetworkStream stream, byte[] buffer)
		{
			for (int read = 0, n; read < buffer.Length; read += n)
			{
				if ((n = stream.Read(buffer, read, buffer.Length - read)) <= 0)
					return false;
			}
			return true;
		}

		private static bool Received(List<byte> ids, byte id)
		{
			lock (ids)
				return ids.Contains(id);
		}
	}
}
