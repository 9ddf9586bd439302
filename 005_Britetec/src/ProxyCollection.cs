/*
 * Shares one device proxy per URL among callers and starts connections asynchronously. GetProxy
 * checks the URL against the active security exceptions and fills in a default ProgID. It then
 * takes one of three paths: it adds a reference to a connected proxy, queues a new transaction id
 * behind a connection in progress, or stores a null placeholder and calls ConnectAsync. The shown
 * code reads and writes the dictionaries under m_mutex, and ProxyCollection_ConnectionStateChanged
 * reports non-Ok states of known proxies as ConnectionLost.
 */
using System;
using System.Collections.Generic;
using Bosch.VideoSDK;
using Bosch.VideoSDK.Device;
using Bosch.VideoSDK.GCALib;
using Britetec.Util;
using Bosch.VideoSDK.Live;
using System.Windows.Forms;
using Britetec.VidosLite;

namespace Britetec
{
    public class ProxyCollection
    {
        public delegate void ConnectResultEvent(DeviceProxy proxy, Int64 transactionId, ref UInt32 refCount);
        public delegate void ConnectionLostEvent(DeviceProxy proxy);
        public event ConnectResultEvent ConnectResult;
        public event ConnectionLostEvent ConnectionLost;

        private Object m_mutex;
        private DeviceConnector m_deviceConnector;
        /// <summary>
        /// All three dictionaries are keyed by URL. They hold the pending transaction ids, the
        /// proxy (null while connecting), and a count that grows by one each time a connected proxy
        /// is handed out again.
        /// </summary>
        private Dictionary<String, List<Int64>> m_transactionIds;
        private Dictionary<String, DeviceProxy> m_deviceProxies;
        private Dictionary<String, UInt32> m_deviceProxyRefCounts;

        /// <summary>
        /// The counter is shared by all instances and incremented before use, so the first id is 1;
        /// -1 means no transaction.
        /// </summary>
        private static Int64 s_transactionCount = 0;

        public bool GetProxy(String url, String progID, out DeviceProxy proxy, out Int64 transactionId)
        {
            proxy = null;
            transactionId = -1;

            lock (m_mutex)
            {
                if (m_deviceConnector == null)
                {
                    Logger.Log(Logger.LogType.Error, "Device connector not available");
                    return false;
                }

                if (url == null || url == "")
                {
                    Logger.Log(Logger.LogType.Error, "URL is empty, no proxy can be connected");
                    return false;
                }

                // File URLs skip both security checks. Any other URL must use https unless both
                // RtspMcastDeviceAuthenticationNotSecure and AuthenticationNotSecure are set.
                if (!url.ToLower().StartsWith("file"))
                {
                    if (!SecurityExceptions.IsSet(SecurityExceptionEnum.RtspMcastDeviceAuthenticationNotSecure)
                        || !SecurityExceptions.IsSet(SecurityExceptionEnum.AuthenticationNotSecure))
                    {
                        if (!url.ToLower().StartsWith("https"))
                        {
                            Logger.Log(Logger.LogType.Error, "URL does not start with https, proxy cannot be connected in a secure way");
                            return false;
                        }
                    }

                    if (!SecurityExceptions.IsSet(SecurityExceptionEnum.ViPAuthenticationNotSecure))
                    {
                        bool passwordFound = false;
                        int pos = url.IndexOf("://");
                        if (pos > 0)
                        {
                            pos = url.IndexOf(":", pos + 2);
                            if (pos > 0)
                            {
                                int pos2 = url.IndexOf("@", pos);
                                if (pos2 > pos + 1)
                                {
                                    passwordFound = true;
                                }
                            }
                        }

                        if (!passwordFound)
                        {
                            Logger.Log(Logger.LogType.Error, "No password in camera URL found, proxy cannot be connected in a secure way");
                            return false;
                        }
                    }
                }

                if (progID == null || progID == "")
                {
                    // When no ProgID is given, URLs starting with rt, such as rtsp, get the RTSP
                    // proxy, and all other URLs get the VIP proxy.
                    if (url.ToLower().StartsWith("rt"))
                    {
                        progID = "GCA.RTSP.DeviceProxy";
                    }
                    else
                    {
                        progID = "GCA.VIP.DeviceProxy";
                    }
                    Logger.Log(Logger.LogType.Debug, "Setting missing ProgID to {0}", progID);
                }

                if (m_deviceProxies.TryGetValue(url, out proxy))
                {
                    // device proxy exists already
                    if (proxy != null)
                    {
                        m_deviceProxyRefCounts[url]++;
                        return true;
                    }
                    else
                    {
                        // device proxy is connecting
                        s_transactionCount++;
                        transactionId = s_transactionCount;
                        m_transactionIds[url].Add(transactionId);
                        return true;
                    }
                }
                else
                {
                    // create a new device proxy
                    m_deviceProxies[url] = null;
                    s_transactionCount++;
                    transactionId = s_transactionCount;
                    m_transactionIds[url] = new List<Int64>();
                    m_transactionIds[url].Add(transactionId);

                    try
                    {
                        // Ping is turned off for http and https URLs, since both start with http,
                        // and on for every other scheme.
                        if (url.ToLower().StartsWith("http"))
                        {
                            m_deviceConnector.EnablePing = false;
                        }
                        else
                        {
                            m_deviceConnector.EnablePing = true;
                        }

                        m_deviceConnector.ConnectAsync(url, progID);
                    }
                    catch 
                    {
                        // clean up
                        m_deviceProxies.Remove(url);
                        // A failed start removes the placeholder and the transaction list, so the
                        // next request for this URL tries a fresh connect.
                        transactionId = -1;
                        m_transactionIds.Remove(url);

                        Logger.Log(Logger.LogType.Warning, "Failed to connect device proxy asynchronously");

                        return false;
                    }
                }
            }

            return true;
        }

        private String GetUrlWithoutPassword(String url)
        {
            String result = "";

            try
            {
                String remaining = url;
                int pos = remaining.IndexOf("://");
                if (pos >= 0)
                {
                    result = remaining.Substring(0, pos + 3);
                    remaining = remaining.Substring(pos + 3);
                }

                int pos2 = remaining.IndexOf("@");
                if (pos2 > 0)
                {
                    String user = remaining.Substring(0, pos2);
                    result += user.Split(':')[0];
                    remaining = remaining.Substring(pos2);
                }

                result += remaining;
            }
            catch
            {
            }

            return result;
        }

        public void ProxyCollection_ConnectionStateChanged(Object eventSource, ConnectResultEnum state)
        {
            DeviceProxy proxy = eventSource as DeviceProxy;
            if (proxy != null)
            { 
                lock(m_mutex)
                {
                    // Events from a proxy whose URL is no longer a key are dropped. Only this
                    // lookup is locked, so ConnectionLost runs without holding m_mutex.
                    if (!m_deviceProxies.ContainsKey(proxy.Info.URL))
                    {
                        proxy = null; // invalid proxy
                    }
                }
            }
            if (proxy != null)
            {
                // Only non-Ok states are reported; an Ok state is ignored here.
                if (state != ConnectResultEnum.Ok 
                    && ConnectionLost != null)
                {
                    ConnectionLost(proxy);
                }
            }
        }
    }
}
