using System;
using System.Text;
using System.Net;

namespace Britetec.VidosLite.Viewer
{
    /// <summary>
    /// information about how to connect to an IP Max compatible monitor.
    /// </summary>
    public class IPMatrixConnectInfo : IComparable<IPMatrixConnectInfo>
    {
        #region data members

        private byte[] m_bytes;
        private int m_decoderIndex;

        private string m_ipAddressStr = string.Empty;
        private string m_loginPrefix = string.Empty;
        private IPAddress m_ipAddress = null;
        /// <summary>
        /// These initial values are overwritten by InitializeData, which both constructors call, so
        /// line and coder default to 0.
        /// </summary>
        private int m_line = 1;
        private int m_coder = 1;

        #endregion

        public IPMatrixConnectInfo()
        {
            InitializeData();
        }

        public IPMatrixConnectInfo(string url)
        {
            InitializeData();

            var items = url.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            var idx = 0;

            if (idx < items.Length)
            {
                var address = items[idx];

                // The first character is taken as the decoder digit: '3' gives decoder index 3 and
                // reads the config key decoderIp3.
                if (address.Length == 1 || address.Substring(1) == ".0.0.0") // special cases, connecting a video decoder which is in the same PC.
                {
                    var c = address[0];

                    m_decoderIndex = c - '0';

                    var localAddress = Config.GetUInt32(string.Format("decoderIp{0}", c), 0);
                    address = "https://user";

                    var localUser = Config.GetString("users/user", "");
                    if (localUser != "")
                        address += ":" + localUser;
                    if (localAddress == 0)
                    {
                        address += "@127.0.0.1";
                    }
                    else
                    {
                        // The stored address is unpacked low byte first, so its lowest byte
                        // becomes the first dotted octet. A stored value of 0 falls back to
                        // loopback.
                        address += string.Format("@{0}.{1}.{2}.{3}", localAddress & 0xFF, (localAddress >> 8) & 0xFF, (localAddress >> 16) & 0xFF, (localAddress >> 24) & 0xFF);
                    }
                }

                var x = address.IndexOf('@') + 1;
                if (x == 0)
                {
                    x = address.IndexOf("//") + 1;
                    if (x > 0)
                        x += 1;
                }
                if (x > 0)
                    m_loginPrefix = address.Substring(0, x);

                m_ipAddressStr = address.Substring(x);
                if (!IPAddress.TryParse(m_ipAddressStr, out m_ipAddress))
                    m_ipAddress = new IPAddress(0);
                m_bytes = m_ipAddress.GetAddressBytes();
            }

            if (++idx < items.Length)
            {
                // Parses the text after the first '=', or the whole token when there is none. A
                // non-numeric value throws.
                var x = items[idx].IndexOf('=') + 1;
                m_line = Convert.ToInt32(items[idx].Substring(x));
            }

            if (++idx < items.Length)
            {
                var x = items[idx].IndexOf('=') + 1;
                m_coder = Convert.ToInt32(items[idx].Substring(x));
            }
        }

        #region IComparable interface

        /// <summary>
        /// to be used as key in MonitorIndexList and e.g. for clearing all selectedMonitor lists.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public int CompareTo(IPMatrixConnectInfo other)
        {
            if (other == null)
                return 1;

            // Equal addresses compare as 0. Otherwise the first differing byte decides the order.
            if (m_ipAddress.Equals(other.m_ipAddress))
                return 0;

            for (var i = 0; i < m_bytes.Length; i++)
            {
                if (other.m_bytes[i] < m_bytes[i])
                    return 1;
                if (other.m_bytes[i] > m_bytes[i])
                    return -1;
            }
            return -1;
        }

        #endregion

        #region GetUrl support

        /// <summary>
        /// returns an url for requesting IP Streams.
        /// </summary>
        /// <returns>the URL</returns>
        public string GetUrl()
        {
            string url = string.Empty;
            var ipAddress = GetIPv4Address();
            if (ipAddress != null)
                url = m_loginPrefix + (m_ipAddress.Equals(ipAddress) ? "127.0.0.1" : m_ipAddressStr);
            return url;
        }

        public bool HasValidIpAddress()
        {
            // Checks only the first four bytes, which every IPv4 address and the default array
            // have.
            return (m_bytes[0] != 0 || m_bytes[1] != 0 || m_bytes[2] != 0 || m_bytes[3] != 0);
        }

        #endregion

        public IPAddress Address { get { return m_ipAddress; } }

        public int DecoderIndex { get { return m_decoderIndex; } }
        public int Line { get { return m_line; } }
        public int Coder { get { return m_coder; } }

        #region private helpers

        public static IPAddress GetIPv4Address()
        {
            // Reads the local address from configuration as a packed integer. It never returns
            // null.
            uint ipInt = Config.GetUInt32("ipAddress", 0x0100007f);
            return new IPAddress(ipInt);
        }

        private void InitializeData()
        {
            m_ipAddressStr = string.Empty;
            m_loginPrefix = string.Empty;
            m_ipAddress = new IPAddress(0);
            m_bytes = new byte[4];
            // -1 means the entry is not a local decoder. Only the special-case addresses set a
            // real index.
            m_decoderIndex = -1;
            m_line = 0;
            m_coder = 0;
        }
        #endregion
    }
}
