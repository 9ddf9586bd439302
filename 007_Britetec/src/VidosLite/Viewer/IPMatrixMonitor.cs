/*
 * Pairs a monitor index with the connection data parsed from its configuration entry. Loading by
 * index reads the key 'monitor' plus the index as three hex digits (26 gives monitor01A). The
 * index is kept only when the entry holds a non-zero address, and is -1 otherwise. IsValid further
 * requires an index above 0.
 */
using System.Text;
using System.Windows.Forms;


namespace Britetec.VidosLite.Viewer
{
    /// <summary>
    /// Monitor in IP Matrix Lite, identified by its index.
    /// Its connection data is read from the configuration key "monitorXXX" (index as hex).
    /// </summary>
    public class IPMatrixMonitor
    {
        private int m_monitorIndex;
        private IPMatrixConnectInfo m_connectInfo = null;

        public IPMatrixMonitor()
        {
            m_connectInfo = new IPMatrixConnectInfo();
            m_monitorIndex = -1;
        }

        public IPMatrixMonitor(int monitorIndex)
        {
            UpdateConfig(monitorIndex);
        }

        /// <summary>
        /// Uses the given entry text directly and keeps the index even if the address is invalid.
        /// </summary>
        public IPMatrixMonitor(int monitorIndex, string monitorValue)
        {
            m_connectInfo = new IPMatrixConnectInfo(monitorValue);
            m_monitorIndex = monitorIndex;
        }

        public IPMatrixConnectInfo ConnectInfo { get { return m_connectInfo; } }

        public static string GetMonitorValue(int monitorIndex)
        {
            string monitorKey = string.Format("monitor{0:X3}", monitorIndex);
            return Config.GetString(monitorKey, "");
        }

        public bool IsValid()
        {
            return m_connectInfo.HasValidIpAddress() && m_monitorIndex > 0;
        }

        public int MonitorIndex
        {
            get { return m_monitorIndex; }
            // Setting the index reloads the configuration entry, so the index may come back as -1.
            set { UpdateConfig(value); }
        }

        private void UpdateConfig(int index)
        {
            m_connectInfo = new IPMatrixConnectInfo(GetMonitorValue(index));
            m_monitorIndex = m_connectInfo.HasValidIpAddress() ? index : -1;
        }

    }
}
