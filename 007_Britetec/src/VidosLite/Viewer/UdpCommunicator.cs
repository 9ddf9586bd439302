/*
 * Binds a server-side UDP port pair and sends RTP datagrams, and optionally RTCP datagrams, to one
 * client host and port pair. The constructor decides whether RTCP is used. Init must succeed
 * before any send because it creates the sockets both send methods use, and Cleanup closes them.
 */
using Britetec.Util;
using System.Net.Sockets;

namespace Britetec.VidosLite.Viewer
{
    public class UdpCommunicator
    {
        private UdpClient m_rtpSocket = null;
        private UdpClient m_rtcpSocket = null;
        private string m_hostname = "";
        private uint m_clientRtpPort = 0;
        private uint m_clientRtcpPort = 0;

        public UdpCommunicator(string hostname, uint clientRtpPort, uint clientRtcpPort)
        {
            // RTCP is turned off when the client gives port 0 or the same port as RTP.
            SupportRtcp = ((clientRtcpPort != clientRtpPort) && (clientRtcpPort != 0));

            m_hostname = hostname;
            m_clientRtpPort = clientRtpPort;
            m_clientRtcpPort = clientRtcpPort;
        }

        public bool Init(uint serverPortMin, uint serverPortMax)
        {
            RtpPort = serverPortMin;
            // RTP gets an odd port and RTCP the next even one. For example, min 5000 gives
            // 5001/5002, and a failed bind moves on to 5003/5004.
            if ((RtpPort % 2) == 0)
                RtpPort += 1;
            RtcpPort = RtpPort + 1;

            bool success = false;
            // The RTCP port must stay below serverPortMax. With min 5000 and max 5002, no pair is
            // tried and Init returns false.
            while (RtcpPort < serverPortMax)
            {
                try
                {
                    m_rtpSocket = new UdpClient((int)RtpPort);
                    if (SupportRtcp)
                        m_rtcpSocket = new UdpClient((int)RtcpPort);
                    success = true;
                }
                catch (SocketException)
                {
                    // Closes an RTP socket that is already bound when only the RTCP bind failed,
                    // so the next pair starts with no open sockets.
                    Cleanup();
                    RtpPort += 2;
                    RtcpPort = RtpPort + 1;
                    continue;
                }
                break;
            }

            if (success)
            {
                m_rtpSocket.Client.SendBufferSize = 65535;
                if (SupportRtcp)
                    m_rtcpSocket.Client.DontFragment = false;
            }

            return success;
        }

        public void Cleanup()
        {
            try
            {
                if (m_rtpSocket != null)
                {
                    m_rtpSocket.Close();
                    m_rtpSocket = null;
                }
                if (m_rtcpSocket != null)
                {
                    m_rtcpSocket.Close();
                    m_rtcpSocket = null;
                }
            }
            catch { }
        }

        public void SendRtpPacket(byte[] data)
        {
            m_rtpSocket.Send(data, data.Length, m_hostname, (int)m_clientRtpPort);
        }
        public void SendRtcpPacket(byte[] data)
        {
            if (SupportRtcp)
                m_rtcpSocket.Send(data, data.Length, m_hostname, (int)m_clientRtcpPort);
        }
        public uint RtpPort
        {
            get;
            private set;
        }

        public uint RtcpPort
        {
            get;
            private set;
        }

        public bool SupportRtcp
        {
            get; private set;
        }
    }
}
