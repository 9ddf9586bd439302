/*
 * Shares one device connection per URL among callers, keyed by the URL with any ONVIF
 * device-service suffix removed. GetProxy does one of three things: it returns a stored proxy and
 * raises its reference count, it queues a transaction id on a connect already in progress, or it
 * starts ConnectAsync with a null placeholder and a new id list. When the connector reports back,
 * DeviceConnector_ConnectResult stores the proxy and raises ConnectResult once per waiting id so
 * each handler can keep it. ReturnProxy lowers the count and disconnects at zero. All three
 * dictionaries are read and written under m_mutex, while events are raised outside the lock.
 */
using System;
using System.Collections.Generic;
using Bosch.VideoSDK.Device;
using Britetec.Util;
using Britetec.VidosLite;

namespace Britetec
{
    public class ProxyCollection
    {
        private object m_mutex;
        private DeviceConnector m_deviceConnector;
        private Dictionary<string, DeviceProxy> m_deviceProxies;  // device proxy is null while it is initialized
        /// <summary>
        /// Number of callers holding each stored proxy; an entry exists only beside a non-null
        /// proxy.
        /// </summary>
        private Dictionary<string, UInt32> m_deviceProxyRefCounts;
        /// <summary>
        /// Transaction ids waiting for a pending connect; an entry exists only while that connect
        /// is pending.
        /// </summary>
        private Dictionary<string, List<long>> m_transactionIds;

        public delegate void ConnectResultEvent(DeviceProxy proxy, long transactionId, ref UInt32 refCount, string message);
        public event ConnectResultEvent ConnectResult;

        public delegate void ConnectionLostEvent(DeviceProxy proxy);
        public event ConnectionLostEvent ConnectionLost;

        /// <summary>
        /// Static, so ids count up from 1 across all instances; -1 from GetProxy means no id.
        /// </summary>
        private static long s_transactionCount;

        public ProxyCollection()
        {
            m_mutex = new object();
            m_deviceProxies = new Dictionary<string, DeviceProxy>();
            m_deviceProxyRefCounts = new Dictionary<string, UInt32>();
            m_transactionIds = new Dictionary<string, List<long>>();
            try
            {
                m_deviceConnector = new DeviceConnectorClass();
                m_deviceConnector.ConnectResult += new _IDeviceConnectorEvents_ConnectResultEventHandler(DeviceConnector_ConnectResult);
            }
            catch (Exception ex)
            {
                // With no connector, every later GetProxy call logs and returns false.
                m_deviceConnector = null;
                Logger.Log(Logger.LogType.Error, "Failed to create device connector: " + ex.Message, new object[] { });
            }
        }

        /// <summary>
        /// Result of a ConnectAsync started by GetProxy. The proxy is stored before the waiting
        /// transactions are told, and each one that keeps it raises refCount; a proxy nobody
        /// keeps is disconnected at once.
        /// </summary>
        private void DeviceConnector_ConnectResult(ConnectResultEnum result, string url, DeviceProxy proxy)
        {
            // The connector reports the URL it was given, which for ONVIF carries the suffix
            // appended in GetProxy; stripping it recovers the dictionary key.
            string plainUrl = GetPlainURL(url);
            List<long> transactionIds;
            lock (m_mutex)
            {
                // A result with no waiting transactions is dropped.
                if (!m_transactionIds.TryGetValue(plainUrl, out transactionIds))
                    return;
                m_transactionIds.Remove(plainUrl);
                if (result == ConnectResultEnum.CR_Connected && proxy != null)
                {
                    m_deviceProxies[plainUrl] = proxy;
                    m_deviceProxyRefCounts[plainUrl] = 0;
                    proxy.ConnectionStateChanged += new _IDeviceProxyEvents_ConnectionStateChangedEventHandler(ProxyCollection_ConnectionStateChanged);
                }
                else
                {
                    // Removing the null placeholder lets the next GetProxy start a fresh connect.
                    m_deviceProxies.Remove(plainUrl);
                    proxy = null;
                }
            }
            string message = proxy != null ? "" : String.Format("Device proxy connect result {0} for {1}.", result, GetUrlWithoutPassword(plainUrl));
            // One counter is passed to every handler call, e.g. three waiting ids of which two
            // handlers keep the proxy end with refCount 2.
            UInt32 refCount = 0;
            foreach (long transactionId in transactionIds)
            {
                if (ConnectResult != null)
                    ConnectResult(proxy, transactionId, ref refCount, message);
            }
            if (proxy != null)
            {
                lock (m_mutex)
                    m_deviceProxyRefCounts[plainUrl] += refCount;
                // A count of 0 lowers nothing, but if nobody kept the proxy its count is still 0
                // and it is disconnected here.
                ReturnProxy(ref proxy, 0);
            }
        }

        /// <summary>
        /// Called once per proxy a caller got (from GetProxy or ConnectResult); the last return
        /// disconnects the device. proxy is null afterwards.
        /// </summary>
        public void ReturnProxy(ref DeviceProxy proxy)
        {
            ReturnProxy(ref proxy, 1);
        }

        private void ReturnProxy(ref DeviceProxy proxy, UInt32 count)
        {
            if (proxy == null)
                return;
            // The key comes from the proxy's own Info.URL, so the caller passes no URL.
            string plainUrl = GetPlainURL(proxy.Info.URL);
            bool disconnect = false;
            lock (m_mutex)
            {
                DeviceProxy storedProxy;
                // A proxy that is no longer the stored one for its key is not counted down, only
                // cleared in the caller's variable.
                if (m_deviceProxies.TryGetValue(plainUrl, out storedProxy) && storedProxy == proxy)
                {
                    // Math.Min keeps the unsigned count from wrapping below zero: returning 1 on a
                    // count of 0 leaves 0.
                    m_deviceProxyRefCounts[plainUrl] -= Math.Min(count, m_deviceProxyRefCounts[plainUrl]);
                    disconnect = m_deviceProxyRefCounts[plainUrl] == 0;
                    if (disconnect)
                    {
                        m_deviceProxies.Remove(plainUrl);
                        m_deviceProxyRefCounts.Remove(plainUrl);
                    }
                }
            }
            if (disconnect)
            {
                // Unsubscribing and disconnecting happen outside the lock, after the entries are
                // gone, so a new GetProxy for the same URL starts a new connection.
                proxy.ConnectionStateChanged -= new _IDeviceProxyEvents_ConnectionStateChangedEventHandler(ProxyCollection_ConnectionStateChanged);
                Logger.Log(Logger.LogType.Debug, "Disconnecting device proxy {0}", new object[] { GetUrlWithoutPassword(plainUrl) });
                proxy.Disconnect();
            }
            proxy = null;
        }

        public static string GetPlainURL(string url)
        {
            return url.Replace("/onvif/device_service", "");
        }

        /// <summary>
        /// On true, either proxy is set and transactionId is -1, or proxy is null and the proxy
        /// will arrive through ConnectResult carrying the returned transactionId.
        /// </summary>
        public bool GetProxy(string url, string progID, out DeviceProxy proxy, out long transactionId)
        {
            proxy = null;
            transactionId = -1;
            string modUrl = null;
            if (url != null)
                modUrl = GetPlainURL(url);
            lock (m_mutex)
            {
                if (m_deviceConnector == null)
                {
                    Logger.Log(Logger.LogType.Error, "Device connector not available", new object[] { });
                    return false;
                }
                if ((modUrl == null) || (modUrl == ""))
                {
                    Logger.Log(Logger.LogType.Error, "URL is empty, no proxy can be connected", new object[] { });
                    return false;
                }

                // security checks ...
                if (!modUrl.ToLower().StartsWith("file"))  // local recordings do not need security checks
                {
                    // if unencrypted media data must not be accepted, do not use http (requires old device version!)
                    if ((!SecurityExceptions.IsSet(SecurityExceptionEnum.AllowUnencrypedClientConnections)) ||
                        (!SecurityExceptions.IsSet(SecurityExceptionEnum.AllowUnencryptedMediaDataOnNetwork)))
                    {
                        if (!modUrl.ToLower().StartsWith("https"))
                        {
                            Logger.Log(Logger.LogType.Error, "URL does not start with https, proxy cannot be connected in a secure way", new object[] { });
                            return false;
                        }
                    }
                    // if empty passwords are not accepted, check it
                    if (!SecurityExceptions.IsSet(SecurityExceptionEnum.AllowEmptyClientPasswords))
                    {
                        bool valid = false;
                        int nUserIdxLast = modUrl.IndexOf("://");
                        if (nUserIdxLast > 0)
                        {
                            nUserIdxLast = modUrl.IndexOf(":", nUserIdxLast + 2);
                            if (nUserIdxLast > 0)
                            {
                                int nUserIdxAt = modUrl.IndexOf("@", nUserIdxLast);
                                if (nUserIdxAt > (nUserIdxLast + 1))
                                    valid = true;
                            }
                        }
                        if (!valid)
                        {
                            Logger.Log(Logger.LogType.Error, "No password in camera URL found, proxy cannot be connected in a secure way", new object[] { });
                            return false;
                        }
                    }
                }

                if ((progID == null) || (progID == ""))
                {
                    // URLs starting with rt, such as rtsp, get the RTSP proxy; all others get the
                    // VIP proxy.
                    if (modUrl.ToLower().StartsWith("rt"))
                        progID = "GCA.RTSP.DeviceProxy";
                    else
                        progID = "GCA.VIP.DeviceProxy";
                    Logger.Log(Logger.LogType.Debug, "Setting missing ProgID to {0}", new object[] { progID });
                }
                // A stored proxy is returned at once, a pending connect gets another waiting id,
                // and otherwise a new connect is started.
                if (m_deviceProxies.TryGetValue(modUrl, out proxy)) // device connection for given url exists or is being initialized
                {
                    if (proxy != null)  // is existing (can be returned and is already connected!)
                    {
                        m_deviceProxyRefCounts[modUrl]++;
                        return true;
                    }
                    // being initialized
                    s_transactionCount++;
                    transactionId = s_transactionCount;
                    // The list exists here because a null entry in m_deviceProxies is only made
                    // together with a new list below.
                    m_transactionIds[modUrl].Add(transactionId);
                    return true;
                }
                m_deviceProxies[modUrl] = null;  // initialization is starting --> set mark for creation
                s_transactionCount++;
                transactionId = s_transactionCount;
                m_transactionIds[modUrl] = new List<long>();
                m_transactionIds[modUrl].Add(transactionId);
                try
                {
                    // tmp workaround: disables "ping-pong" between unencryp client and encryp britetec deivce by disabling ping for BRITETEC/VIP connections
                    if (modUrl.ToLower().StartsWith("http"))
                        m_deviceConnector.EnablePing = false;   // required for IP cameras
                    else
                        m_deviceConnector.EnablePing = true;    // RTSP does not work, with disabled PING!
                    // Only the ONVIF proxy gets the device-service path appended; the callback
                    // strips it again to find the key.
                    m_deviceConnector.ConnectAsync(modUrl + ((progID == "GCA.ONVIF.DeviceProxy") ? "/onvif/device_service" : ""), progID);
                }
                catch 
                {
                    // Rolls back the placeholder and id list so a later call can start again.
                    m_deviceProxies.Remove(modUrl);  // remove initialization mark
                    transactionId = -1;
                    m_transactionIds.Remove(modUrl);
                    Logger.Log(Logger.LogType.Warning, "Failed to connect device proxy asynchronously", new object[] { });
                    return false;
                }
            }  // lock
            return true;
        }

        public static string GetUrlWithoutPassword(string url)
        {
            string ret = "";
            try
            {
                string temp = url;
                int idx = temp.IndexOf("://");
                if (idx >= 0)
                {
                    ret = temp.Substring(0, idx + 3);
                    temp = temp.Substring(idx + 3);
                }
                idx = temp.IndexOf("@");
                if (idx > 0)
                {
                    string up = temp.Substring(0, idx);
                    ret += (up.Split(':')[0]);
                    temp = temp.Substring(idx);
                }
                ret += temp;
            }
            catch { }
            return ret;
        }

        public void ProxyCollection_ConnectionStateChanged(object eventSource, ConnectResultEnum state)
        {
            // Proxies no longer stored, e.g. already returned and disconnected, are ignored.
            DeviceProxy proxy = eventSource as DeviceProxy;
            if (proxy != null)
            {
                lock (m_mutex)
                {
                    if (!m_deviceProxies.ContainsKey(GetPlainURL(proxy.Info.URL)))
                        proxy = null;
                }
            }
            if (proxy != null)
            {
                // Any state other than CR_Connected counts as lost.
                if (state != ConnectResultEnum.CR_Connected)
                {
                    if (ConnectionLost != null)
                        ConnectionLost(proxy);
                }
            }
        }
    }
}
