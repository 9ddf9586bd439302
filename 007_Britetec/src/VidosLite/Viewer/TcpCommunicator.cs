using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Britetec.Util;

namespace Britetec.VidosLite.Viewer
{
	/// <summary>
	/// Class encapsulating an incoming TCP stream in order to be able to send and receive data as well as shutdown the TCP stream.
	/// </summary>
	public class TcpCommunicator
	{
		/// <summary>
		/// Creates an instance of this class.
		/// </summary>
		/// <param name="stream">The incoming standard stream of the TCP connection, used to send DATA or read DATA from.</param>
		/// <param name="cancellationTokenSource">The cancellation token source used to end blocking read operations on the stream in order to close the TCP connection.</param>
		public TcpCommunicator(Stream stream, CancellationTokenSource cancellationTokenSource)
		{
			// Ids come from an unsynchronised static counter, like the RtspSession ids.
			Id = s_instanceCount++;

			m_stream = stream;
			m_cancellationTokenSource = cancellationTokenSource;
		}

		/// <summary>
		/// Gets the id of the communicator.
		/// </summary>
		public ulong Id { get; private set; }

		/// <summary>
		/// Tries to get a new task that can be started to wait for incoming data of the TCP connection.
		/// </summary>
		/// <param name="buffer">The buffer where the incoming data will be put in when read. The size of the buffer defines how many bytes are maximally read.</param>
		/// <param name="asyncReadTask">The task that can be used by the caller to wait for data to come in. Is <c>NULL</c> if this function returns <c>FALSE</c>.</param>
		/// <returns><c>TRUE</c> if the asynchronous read task could be created, <c>FALSE</c> otherwise (i.e. in case the communicator is closed or an exception was thrown).</returns>
		public bool TryGetAsyncReadTask(byte[] buffer, out Task<int> asyncReadTask)
		{
			asyncReadTask = null;

			// The stream is read and cleared only under the lock, so a Close running at the same
			// time makes this return false instead of reading a disposed stream.
			lock (m_mutex) {
				if (m_stream != null) {
					try {
						// The read can be cancelled through the shared token source, which ends a
						// pending read when the connection is shut down.
						asyncReadTask = m_stream.ReadAsync(buffer, 0, buffer.Length, m_cancellationTokenSource.Token);
					}
					catch (Exception ex) {
						Logger.Log(Logger.LogType.Warning, "Failed to create async read task in tcp communicator {0}: {1}", Id, ex.Message);
						return false;
					}

					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Sends a TCP packet with a given content.
		/// </summary>
		/// <param name="packet">The content of the packet.</param>
		public void SendPacket(byte[] packet)
		{
			lock (m_mutex) {
				if (m_stream != null) {
					try {
						m_stream.Write(packet, 0, packet.Length);
					}
					catch (Exception ex) {
						Logger.Log(Logger.LogType.Warning, "Failed to send packet in tcp communicator {0}: {1}", Id, ex.Message);
					}
				}
			}
		}

		/// <summary>
		/// Sends multiple TCP packets with given contents.
		/// </summary>
		/// <param name="packets">The content of the packets.</param>
		/// <returns><c>TRUE</c> if the packets could be successfully sent, <c>FALSE</c> otherwise.</returns>
		public bool SendPackets(List<byte[]> packets)
		{
			lock (m_mutex) {
				if (m_stream != null) {
					try {
						// A write failure stops the loop, so the remaining packets are not sent
						// and false is returned. With no stream nothing is written, yet true is
						// still returned.
						foreach (var packet in packets) {
							m_stream.Write(packet, 0, packet.Length);
						}
					}
					catch (Exception ex) {
						Logger.Log(Logger.LogType.Warning, "Failed to send packets in tcp communicator {0}: {1}", Id, ex.Message);
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Sends a TCP packet that actually contains a string rather than binary data.
		/// </summary>
		/// <param name="message">The content of the packet.</param>
		public void SendResponse(string message)
		{
			lock (m_mutex) {
				if (m_stream != null) {
					try {
						// The rtsp text is encoded with the system default code page.
						byte[] packet = Encoding.Default.GetBytes(message);
						m_stream.Write(packet, 0, packet.Length);
					}
					catch (Exception ex) {
						Logger.Log(Logger.LogType.Warning, "Failed to send response in tcp communicator {0}: {1}", Id, ex.Message);
					}
				}
			}
		}

		/// <summary>
		/// Closes the TCP connection.
		/// </summary>
		public void Close()
		{
			Logger.Log(Logger.LogType.Info, "Closing stream in tcp communicator {0}", Id);

			lock (m_mutex) {
				try {
					// Calling Close a second time hits a null stream; the exception is caught and
					// logged.
					m_stream.Close();
					m_stream.Dispose();
					m_stream = null;
				}
				catch (Exception ex) {
					Logger.Log(Logger.LogType.Warning, "Issue while closing stream in tcp communicator {0}: {1}", Id, ex.Message);
				}
			}
		}


		private static ulong s_instanceCount = 0;					// helper to create unique ids

		private object m_mutex = new object();						// mutex used to protect the stream

		private Stream m_stream = null;								// the stream containing the TCP connection
		private CancellationTokenSource m_cancellationTokenSource = null;   // the token source to cancel operations with
	}
}
