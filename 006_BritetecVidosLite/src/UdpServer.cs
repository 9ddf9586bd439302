/*
 * Listens on UDP port 1759 on a background thread for 24-byte packets naming this host's MAC, and
 * raises NetworkSettingsChanged with the packet's IP, subnet and gateway, but only while the
 * "users/service" password is empty. Close clears the running flag and closes the socket, which
 * ends the blocked receive.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Britetec.Wos;

namespace Britetec.VidosLite {

    public class UdpServer {
        public delegate void NetworkSettingsChangedDelegate(uint ip, uint subnet, uint gateway);
        public event NetworkSettingsChangedDelegate NetworkSettingsChanged;

        /// <summary>
        /// Static, so the port is bound once per process and shared by every instance; Close on one
        /// closes it for all.
        /// </summary>
        private static readonly UdpClient m_udpClient = new UdpClient(1759);
        readonly Thread m_listenThread;
        bool m_running = true;

        public UdpServer() {
            m_listenThread = new Thread(ListenForClients);
            m_listenThread.Start();
        }

        public void Close() {
            m_running = false;
            m_udpClient.Close();
        }

        private void ListenForClients() {
            try {
                var client = new IPEndPoint(IPAddress.Any, 0);
                while (m_running && m_udpClient != null && m_udpClient.Client != null) {
                    var data = new byte[1];
                    try {
                        // On error 10004 the loop re-checks m_running; other socket errors keep
                        // the one-byte buffer, which fails the length test.
                        data = m_udpClient.Receive(ref client);
                    } catch (SocketException ex) {
                        if (ex.ErrorCode == 10004)
                            continue;
                    }

                    if (data != null && data.Length == 24) {
                        var macByteAddress = new byte[6];
                        // Bytes 0-5 hold the MAC, and bytes 8-19 hold the IP, subnet and gateway,
                        // each four bytes requested little-endian.
                        ConvertArrayVL.Copy(ref macByteAddress, 0, 6, data);
                        var ipAddress = (uint)(ConvertArrayVL.ToInt32(data, 8, 4, ByteOrderVL.LittleEndian));
                        var subNetMask = (uint)(ConvertArrayVL.ToInt32(data, 12, 4, ByteOrderVL.LittleEndian));
                        var defaultGateway = (uint)(ConvertArrayVL.ToInt32(data, 16, 4, ByteOrderVL.LittleEndian));
                        if ((ipAddress != 0) && (NetUtilVL.GetMacAddressString(macByteAddress, 0) == NetUtilVL.MACAddress)) {
                            var servicePassword = Config.GetString("users/service", "");
                            if ((servicePassword == "") && (NetworkSettingsChanged != null))
                                NetworkSettingsChanged(ipAddress, subNetMask, defaultGateway);
                        }
                    }
                }
            } catch (Exception) { }
        }
    }
}
