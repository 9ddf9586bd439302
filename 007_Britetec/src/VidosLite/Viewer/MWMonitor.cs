/*
 * Parses monitor configuration strings into decoder connection details, and pairs those details
 * with a monitor index. A ConnectInfo string has up to three space-separated tokens. The first is
 * either a one-character decoder selector, which may be followed by ".0.0.0" and is resolved
 * through the decoderIp config entries, or a login@address URL; the optional second and third
 * tokens of the form "name=n" set line and coder. Ordering goes by IP address bytes, so a sorted
 * set keeps one entry per address. MWMonitor reads a "monitorXXX" config entry by index or takes a
 * value directly, and counts as valid only with a nonzero address and a positive index.
 */
using System.Net;

namespace Britetec.VidosLite.Viewer
{
    public class ConnectInfo
        : System.IComparable<ConnectInfo>
    {
        /// <summary>
        /// Address bytes in network order, used for ordering and validity; 4 zero bytes until a
        /// string is parsed.
        /// </summary>
        protected byte[] m_bytes;
        protected int m_decoderIndex;
        protected string m_ipAddressStr = string.Empty;
        protected string m_loginPrefix = string.Empty;
        protected IPAddress m_ipAddress = null;
        /// <summary>
        /// Every constructor calls InitializeData, which sets line and coder to 0, so these initial
        /// values never remain.
        /// </summary>
        protected int m_line = 1;
        protected int m_coder = 1;

        public ConnectInfo() { InitializeData(); }

        public ConnectInfo(string url)
        {
            InitializeData();
            string[] tokens = url.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            int tokenIdx = 0;
            if (tokenIdx < tokens.Length)
            {
                string localUrl;
                if (tokens[tokenIdx].Length == 1 || tokens[tokenIdx].Substring(1) == ".0.0.0")
                {
                    char decoderSelect = tokens[tokenIdx][0];
                    m_decoderIndex = decoderSelect - '0';
                    uint decoderAddress = Config.GetUInt32(string.Format("decoderIp{0}", decoderSelect), 0u);
                    localUrl = "https://user";
                    string passwd = Config.GetString("users/user", "");
                    if (passwd != "")
                        localUrl = localUrl + ":" + passwd;
                    localUrl += string.Format("@{0}.{1}.{2}.{3}", decoderAddress & 0x000000FF, (decoderAddress & 0x0000FF00) >> 8, (decoderAddress & 0x00FF0000) >> 16, (decoderAddress & 0xFF000000) >> 24);
                }
                else
                {
                    localUrl = tokens[tokenIdx];
                }
                // With no '@', IndexOf gives -1, so idx is 0, the prefix stays empty and the whole
                // token is the address.
                int idx = localUrl.IndexOf('@') + 1;
                if (idx > 0)
                    m_loginPrefix = localUrl.Substring(0, idx);
                m_ipAddressStr = localUrl.Substring(idx);
                // If parsing fails, m_ipAddress is set to 0.0.0.0, so HasValidIpAddress is false.
                if (!IPAddress.TryParse(m_ipAddressStr, out m_ipAddress))
                    m_ipAddress = new IPAddress(0);
                m_bytes = m_ipAddress.GetAddressBytes();
            }
            // The value is whatever follows '=', or the whole token when there is no '=';
            // non-numeric text throws FormatException.
            if (++tokenIdx < tokens.Length)
            {
                int idx = tokens[tokenIdx].IndexOf('=') + 1;
                m_line = System.Convert.ToInt32(tokens[tokenIdx].Substring(idx));
            }
            if (++tokenIdx < tokens.Length)
            {
                int idx = tokens[tokenIdx].IndexOf('=') + 1;
                m_coder = System.Convert.ToInt32(tokens[tokenIdx].Substring(idx));
            }
        }

        public string AddressString { get { return m_ipAddressStr; } }

        public string LoginPrefix { get { return m_loginPrefix; } }

        public IPAddress Address { get { return m_ipAddress; } }

        public int DecoderIndex { get { return m_decoderIndex; } }

        public int Line { get { return m_line; } }

        public int Coder { get { return m_coder; } }

        public int CompareTo(ConnectInfo other)
        {
            if (other == null)
                return 1;
            else if (m_ipAddress.Equals(other.m_ipAddress))
                return 0;
            else
            {
                for (int i = 0; i < m_bytes.Length; i++)
                {
                    if (other.m_bytes[i] < m_bytes[i])
                        return 1;
                    else if (other.m_bytes[i] > m_bytes[i])
                        return -1;
                }
                return -1;
            }
        }

        public string ConnectUrl()
        {
            string url = string.Empty;

            IPAddress localAddress = GetIPV4Address();
            if (localAddress != null)
                url = m_loginPrefix +  (m_ipAddress.Equals(localAddress) ? "127.0.0.1" : m_ipAddressStr);

            return url;
        }

        public bool HasValidIpAddress()
        {
            return m_bytes[0] != 0 || m_bytes[1] != 0 || m_bytes[2] != 0 || m_bytes[3] != 0;
        }

        public static string IPV4AddressFromUrl(string url)
        {
            string ipAddressString = "";
            int startIndex = url.IndexOf('@') + 1;
            int endIndex = url.IndexOf(' ');
            if (endIndex < 0)
                endIndex = url.Length;
            // If no '@' is present, the start is 0. If no space is present, the end is the URL's length. Lengths
            // of 6 or less give an empty string.
            int length = endIndex - startIndex;
            if (length > 6)
                ipAddressString = url.Substring(startIndex, length);

            return ipAddressString;
        }

        public static void WriteIPAddressToRcpStream( Britetec.RcpPlus.RcpOutputStream ros, System.Net.IPAddress ip )
        {
            byte[] ipBytes = ip.GetAddressBytes();
            // write these bytes in reverse order
            ros.writeOctet( ipBytes[3] );
            ros.writeOctet( ipBytes[2] );
            ros.writeOctet( ipBytes[1] );
            ros.writeOctet( ipBytes[0] );
        }

        /// <summary>
        /// Reads the host address from the ipAddress config entry as a 32-bit value, and its low
        /// byte becomes the first octet.
        /// </summary>
        public static IPAddress GetIPV4Address()
        {
            uint hostIPAddress = Config.GetUInt32("ipAddress", 0x0100007Fu);
            return new IPAddress(hostIPAddress);
        }

        protected void InitializeData()
        {
            m_ipAddressStr = string.Empty;
            m_loginPrefix = string.Empty;
            m_ipAddress = new IPAddress(0);
            m_bytes = new byte[4];
            m_decoderIndex = -1;
            m_line = 0;
            m_coder = 0;
        }
    }

    /// <summary>
    /// A monitor index paired with the connection parsed from that monitor's config value.
    /// </summary>
    public class MWMonitor
    {
        protected ConnectInfo m_connectInfo;
        protected int m_monitorIndex;

        public MWMonitor() {
            m_connectInfo = new ConnectInfo();
            m_monitorIndex = -1;
        }
        /// <summary>
        /// Looks the value up in config; an invalid address leaves the index at -1.
        /// </summary>
        public MWMonitor(int monitorIndex) {
            QueryConfig(monitorIndex);
        }
        /// <summary>
        /// Takes the value as given and keeps the index even when the address is invalid; IsValid
        /// then reports false.
        /// </summary>
        public MWMonitor(int monitorIndex, string monitorValue)
        {
            m_connectInfo = new ConnectInfo(monitorValue);
            m_monitorIndex = monitorIndex;
        }

        public ConnectInfo connectionInfo { get { return m_connectInfo; } }

        public static string GetMonitorValue(int monitorIndex)
        {
            // Formats the index as three hex digits, so 26 gives "monitor01A".
            string key = string.Format("monitor{0:X3}", monitorIndex);
            return Config.GetString(key, "");
        }

        public bool IsValid()
        {
            return m_connectInfo.HasValidIpAddress() && m_monitorIndex > 0;
        }

        public int Index
        {
            get { return m_monitorIndex; }
            // Setting the index re-reads the config and replaces the connection, so the stored
            // index may become -1.
            set { QueryConfig(value); }
        }

        protected void QueryConfig(int index)
        {
            m_connectInfo = new ConnectInfo(GetMonitorValue(index));
            m_monitorIndex = m_connectInfo.HasValidIpAddress() ? index : -1;
        }
    }
}
