/*
 * Carries the inputs for creating an RTSP session: line and encoder IDs, a TcpCommunicator, the
 * user name, and the client and server endpoints. The constructor sets every value, and each
 * setter is private, so an instance cannot be changed after it is built.
 */
using System;
using System.Net;

namespace Britetec.VidosLite.Viewer
{
    public class RtspSessionCreateInfo
    {
        /// <summary>
        /// All references are stored as given, with no null checks.
        /// </summary>
        public RtspSessionCreateInfo(int lineId, int encoderId, TcpCommunicator communicator,
            String userName, IPEndPoint clientIpEndPoint, IPEndPoint serverIpEndPoint)
        {
            this.LineId = lineId;
            this.EncoderId = encoderId;
            this.Communicator = communicator;
            this.UserName = userName;
            this.ClientIpEndPoint = clientIpEndPoint;
            this.ServerIpEndPoint = serverIpEndPoint;
        }

        public int LineId
        {
            get;
            private set;
        }
        public int EncoderId
        {
            get;
            private set;
        }

        public TcpCommunicator Communicator
        {
            get;
            private set;
        }

        public String UserName
        {
            get;
            private set;
        }

        public IPEndPoint ClientIpEndPoint
        {
            get;
            private set;
        }

        public IPEndPoint ServerIpEndPoint
        {
            get;
            private set;
        }


        public SessionDescriptionInfo SessionDescription
        {
            get;
            private set;
        }
    }
}
