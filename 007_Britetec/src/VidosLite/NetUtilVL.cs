/*
 * Collects network facts about this machine through WMI and keeps the adapter's DNS servers in
 * step with the application's Config. Init fills the public address arrays and the MAC string.
 * GetNetworkInterfaceName finds and caches the adapter name that both DNS routines use. DNS writes
 * and reads are queued as actions on a list that one worker thread drains in order, so queued DNS
 * tasks run one at a time; the list's lock guards both the queue and the worker thread field.
 * Reading the settings parses the table printed by Get-DnsClientServerAddress and stores the
 * adapter's IPv4 servers back into Config.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Management;
using System.Text.RegularExpressions;
using Britetec.Util;
using System.Threading;

namespace Britetec.VidosLite
{
public class NetUtilVL
{
    /// <summary>
    /// Init fills these from the last IP-enabled adapter that WMI enumerates; they stay null until
    /// then.
    /// </summary>
    public static string[]  Adresses        = null;
    public static string[]  DefaultGateways = null;
    public static string[]  SubnetMasks     = null;
    /// <summary>
    /// UdpServer compares this string with GetMacAddressString output, so both must use
    /// colon-separated pairs of uppercase hex digits.
    /// </summary>
    public static string    MACAddress      = "00:00:00:00:00:00";
    private static string   s_networkInterfaceName = "";

    /// <summary>
    /// Holds pending DNS actions in FIFO order; the action being run stays at index 0 until it
    /// finishes, and the list also serves as the lock object for s_dnsSettingsThread.
    /// </summary>
    private static List<Action> s_dnsSettingsQueue = new List<Action>();
    private static Thread       s_dnsSettingsThread = new Thread(ProcessDnsSettingsQueue);
    /// <summary>
    /// Records when the last settings read started, for the 5-second debounce; MinValue lets the
    /// first read run.
    /// </summary>
    private static DateTime     s_getDnsServerSettingsSystemTime = DateTime.MinValue;

    /// <summary>
    /// Formats six bytes from start, so {0x0A,0x1B,0x2C,0x3D,0x4E,0x5F} gives 0A:1B:2C:3D:4E:5F;
    /// fewer than start+6 bytes throws IndexOutOfRangeException.
    /// </summary>
    public static string GetMacAddressString(byte[] arr, int start)
    {
        if (arr == null) return "";
        else return String.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}", arr[start], arr[start + 1], arr[start + 2], arr[start + 3], arr[start + 4], arr[start + 5]);
    }

    /// <summary>
    /// Reads the lowest byte as the first octet, so 0x0100A8C0 becomes 192.168.0.1.
    /// </summary>
    public static string ToAddressString(uint address)
    {
        return String.Format("{0}.{1}.{2}.{3}", (address & 0xFF), (address >> 8) & 0xFF, (address >> 16) & 0xFF, (address >> 24) & 0xFF);
    }
        
    // returns the name of the ethernet interface on our system
    public static string GetNetworkInterfaceName()
    {
        // The fallback name is assigned first, so a failed or fruitless search still leaves a
        // cached name. WMI is queried again only if a found NetConnectionID was itself empty.
        if (s_networkInterfaceName == "")
        {
            s_networkInterfaceName = "Ethernet";
            try
            {
                string query = "SELECT * FROM Win32_NetworkAdapter";
                ObjectQuery q = new ObjectQuery(query);

                using (ManagementObjectSearcher Searcher = new ManagementObjectSearcher(q))
                {
                    foreach (ManagementObject Obj in Searcher.Get())
                    {
                        if ((Obj["AdapterType"] != null) && (Obj["Manufacturer"] != null))
                        {
                            string networkType = Obj["AdapterType"].ToString();
                            string manufacturer = Obj["Manufacturer"].ToString();

                            // Picks the first adapter WMI reports whose type contains Ethernet and
                            // whose manufacturer contains Intel, provided it has a connection
                            // name; both matches are case-sensitive.
                            if ((networkType.IndexOf("Ethernet") >= 0) && (manufacturer.IndexOf("Intel") >= 0))
                            {
                                if (Obj["NetConnectionID"] != null)
                                {
                                    s_networkInterfaceName = Obj["NetConnectionID"].ToString();
                                    break;
                                }
                            }
                        }
                    }
                } 
            }
            catch
            {
                s_networkInterfaceName = "Ethernet";
            } 
        }
        return s_networkInterfaceName;
    }

    public static void Init()
	{
		try
		{
			ManagementObjectSearcher searchObject = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = 'TRUE'");
			ManagementObjectCollection mObject = searchObject.Get();
			if (mObject != null)
			{
				// Each adapter overwrites the fields, so with several IP-enabled adapters the last
				// one enumerated wins. An exception partway through keeps whatever was already
				// assigned.
				foreach (ManagementObject mObj in mObject)
				{
					Adresses        = (string[])mObj["IPAddress"];
					SubnetMasks     = (string[])mObj["IPSubnet"];
					DefaultGateways = (string[])mObj["DefaultIPGateway"];
					MACAddress      = mObj["MACAddress"].ToString();
					if (MACAddress == null || MACAddress.Length == 0) MACAddress = "00:00:00:00:00:00";
				}
			}
		}
		catch
		{
		}
	} // Init()

    static void ProcessDnsSettingsQueue()
    {
        // Reads the head under the lock but runs it outside, so other threads can enqueue while it
        // works, and only then removes it. Because the running action stays in the list,
        // GetDnsServerSettingsAsync's duplicate check can see it.
        while (true)
        {
            Action action;
            lock (s_dnsSettingsQueue)
            {
                if (s_dnsSettingsQueue.Count == 0)
                {
                    // Swapping in an unstarted thread while still holding the lock makes IsAlive
                    // false at once. An enqueue that arrives before this thread has actually ended
                    // then starts a new worker instead of counting on one that is about to exit.
                    s_dnsSettingsThread = new Thread(ProcessDnsSettingsQueue);
                    return;
                }
                action = s_dnsSettingsQueue[0];
            }
            action();
            lock (s_dnsSettingsQueue)
            {
                // Index 0 is still the action just run, because enqueuing only ever appends.
                s_dnsSettingsQueue.Remove(s_dnsSettingsQueue[0]);
            }
        }
    }

    /// <summary>
    /// With wait set, the caller joins the worker, which ends only once the queue is empty,
    /// including actions queued after this one.
    /// </summary>
    public static void SetDnsServerIPsAsync(bool wait)
    {
        Thread worker;
        lock (s_dnsSettingsQueue)
        {
            s_dnsSettingsQueue.Add(SetDnsServerIPsSync);

            if (!s_dnsSettingsThread.IsAlive)
            {
                s_dnsSettingsThread = new Thread(ProcessDnsSettingsQueue);
                s_dnsSettingsThread.Start();
            }
            worker = s_dnsSettingsThread;
        }

        if (wait) worker.Join();
    }

    private static void SetDnsServerIPsSync()
    {
        // Does nothing unless the license manager reports a positive count for this licence type
        // and a nonzero ipAddress is configured.
        if (LicenseManager.GetInstance().GetLicenseCount(LicenseManager.LicenseType.BoschDevice) <= 0) return;

        uint ipAddress = Config.GetUInt32("ipAddress", 0);
        if (ipAddress == 0) return;

        string networkInterface = GetNetworkInterfaceName();
        // The name is placed inside double quotes on a cmd /c command line, so names holding a
        // quote or percent sign, which would change how that line is parsed, are refused.
        if (networkInterface.IndexOfAny(new char[] { '"', '%' }) >= 0)
        {
            Logger.Log(Logger.LogType.Error, "Invalid network adapter name");
            return;
        }

        Logger.Log(Logger.LogType.Info, "Removing all DNS server IPs from network adapter {0}", networkInterface);
        // The steps run in order and stop at the first failure: delete all servers, flush the
        // resolver cache, set the primary, then add the secondary; each must exit with code 0.
        if (!UtVL.ExecuteCommand("netsh", String.Format("interface ipv4 delete dnsserver \"{0}\" all", networkInterface), 0))
        {
            Logger.Log(Logger.LogType.Error, "Failed to delete all DNS server IPs");
            return;
        }

        Logger.Log(Logger.LogType.Info, "Flushing DNS resolver cache");
        if (!UtVL.ExecuteCommand("ipconfig", "/flushdns", 0))
        {
            Logger.Log(Logger.LogType.Error, "Failed to flush DNS resolver cache");
            return;
        }

        string primaryDnsIp = Config.GetString("primaryDnsServerIp", "");
        // With no primary configured the adapter is left with its DNS servers deleted, and a
        // secondary is applied only when a primary is.
        if (primaryDnsIp != "")
        {
            // The pattern admits only hex digits, dots and colons, so IPv4 or IPv6 text passes
            // while quotes, spaces and other command-line characters are refused.
            if (primaryDnsIp == null || !Regex.IsMatch(primaryDnsIp, "^[0-9A-Fa-f.:]+$"))
            {
                Logger.Log(Logger.LogType.Error, "Invalid primary DNS server IP");
                return;
            }

            Logger.Log(Logger.LogType.Info, "Setting primary DNS server IP to {0} for network adapter {1}", primaryDnsIp, networkInterface);
            if (!UtVL.ExecuteCommand("netsh", String.Format("interface ipv4 set dnsservers \"{0}\" static {1} primary", networkInterface, primaryDnsIp), 0))
            {
                Logger.Log(Logger.LogType.Error, "Failed to set primary DNS server IP");
                return;
            }

            string secondaryDnsIp = Config.GetString("secondaryDnsServerIp", "");
            if (secondaryDnsIp != "")
            {
                if (secondaryDnsIp == null || !Regex.IsMatch(secondaryDnsIp, "^[0-9A-Fa-f.:]+$"))
                {
                    Logger.Log(Logger.LogType.Error, "Invalid secondary DNS server IP");
                    return;
                }

                Logger.Log(Logger.LogType.Info, "Setting secondary DNS server IP to {0} for network adapter {1}", secondaryDnsIp, networkInterface);
                // index=2 places this server after the primary set above.
                if (!UtVL.ExecuteCommand("netsh", String.Format("interface ipv4 add dnsservers \"{0}\" {1} index=2", networkInterface, secondaryDnsIp), 0))
                {
                    Logger.Log(Logger.LogType.Error, "Failed to set secondary DNS server IP");
                    return;
                }
            }
        }
    } // SetDnsServerIPsSync()

    public static void GetDnsServerSettingsAsync()
    {
        lock (s_dnsSettingsQueue)
        {
            // Delegate inequality compares method and target, so a read that is already last in
            // the queue is not queued a second time, even while it is running as the only entry.
            if (s_dnsSettingsQueue.Count == 0 || s_dnsSettingsQueue[s_dnsSettingsQueue.Count - 1] != new Action(GetDnsServerSettingsSync))
            {
                s_dnsSettingsQueue.Add(GetDnsServerSettingsSync);

                if (!s_dnsSettingsThread.IsAlive)
                {
                    s_dnsSettingsThread = new Thread(ProcessDnsSettingsQueue);
                    s_dnsSettingsThread.Start();
                }
            }
        }
    }

    private static void GetDnsServerSettingsSync()
    {
        DateTime now = DateTime.Now;
        // Skips any read within 5 seconds of the previous one's start. The time is recorded before
        // the command runs, so a failed read also blocks retries for that window.
        if ((now - s_getDnsServerSettingsSystemTime).TotalSeconds <= 5.0)
        {
            // don't generate the config xml elements twice in a row
            return;
        }
        s_getDnsServerSettingsSystemTime = now;

        string[] response;
        // Runs through cmd /c and must exit with 0; on success the output comes back as lines with
        // carriage returns removed.
        if (!UtVL.ExecuteCommand("powershell", "-command \"Get-DnsClientServerAddress\"", 0, out response))
        {
            return;
        }

        // we are interested in the lines of the IPv4 adaptor belonging to the LAN (interface) adapter
        // and the address field containing the primary and secondary DNS server IP address, e.g.
        // InterfaceAlias   Interface Address           ServerAddresses
        // --------------   --------- -------           ---------------
        // Medienwand               3 IPv6              {}
        // Medienwand               3 IPv4              {192.168.230.160, 192.168.220.160}
        // Medienwand              24 IPv6              {fe80::a9d8:d180:bdcc:995e%24}
        // Medienwand              24 IPv4              {127.0.0.1, 169.254.153.94}

        int    expectedLineLength = -1;
        int    interfaceStart     = 0;
        int    interfaceLength    = -1;
        int    indexStart         = -1;
        int    indexLength        = -1;
        int    addressStart       = -1;
        int    addressLength      = -1;
        int    serverAddressStart = -1;
        int    serverAddressCount = -1;

        Logger.Log(Logger.LogType.Info, "Get-DnsClientServerAddress response:");
        foreach (string line in response)
        {
            Logger.Log(Logger.LogType.Info, line);

            // to identify the columns
            if (line.IndexOf("InterfaceAlias") == interfaceStart)
            {
                expectedLineLength = line.Length;
                // LastIndexOf skips the Interface inside InterfaceAlias. A header of
                // InterfaceAlias, 3 spaces, Interface, Address, 11 spaces and ServerAddresses
                // gives alias width 16, index 17 with width 9, address 27 with width 17, servers
                // 45 with width 15, and a line length of 60.
                indexStart         = line.LastIndexOf("Interface");
                interfaceLength    = indexStart - 1;
                addressStart       = line.IndexOf("Address");
                indexLength        = addressStart - indexStart - 1;
                serverAddressStart = line.IndexOf("ServerAddresses");
                addressLength      = serverAddressStart - addressStart - 1;
                serverAddressCount = line.Length - serverAddressStart;
            }
        }

        // A column that was not found leaves a negative start or a width below 1, which rejects
        // the whole response.
        if (expectedLineLength < 0 || interfaceLength < 1 || indexStart < 0 || indexLength < 1 || addressStart < 0 || addressLength < 1 || serverAddressStart < 0 || serverAddressCount < 1)
        {
            Logger.Log(Logger.LogType.Error, "Unexpected response from Get-DnsClientServerAddress");
            return;
        }

        string networkInterface  = GetNetworkInterfaceName();
        bool   succeeded         = false;
        string primaryDnsIp      = "";
        string secondaryDnsIp    = "";

        foreach (string line in response)
        {
            // The header's offsets are only applied to lines exactly as long as the header, so
            // Substring cannot run past the end of a line.
            if (line.Length != expectedLineLength)
            {
                // this should guarantee the right number of substrings if they exist
                continue;
            }

            string nw = line.Substring(interfaceStart, interfaceLength).Trim();
            if (nw == networkInterface)
            {
                string addressType = line.Substring(addressStart, addressLength).Trim();
                if (addressType == "IPv4")
                {
                    succeeded = true;
                    string[] serverList = line.Substring(serverAddressStart, serverAddressCount).Trim().Replace("{", "").Replace("}", "").Split(new char[] { ',' } );
                    int i = 0;
                    foreach (string serverIP in serverList)
                    {
                        if (i == 0) primaryDnsIp = serverIP.Trim();
                        else if (i == 1) secondaryDnsIp = serverIP.Trim();
                        else
                        {
                            break;
                        }
                        ++i;
                    }
                    // Only the first IPv4 row for the adapter is used.
                    break;
                }
            }
        }

        if (!succeeded)
        {
            Logger.Log(Logger.LogType.Error, "Response from Get-DnsClientServerAddress could not be parsed correctly");
            return;
        }

        uint ipAddress = Config.GetUInt32("ipAddress", 0);
        // Empty values are stored as well, which overwrites any previously saved server.
        Config.SetString("primaryDnsServerIp", primaryDnsIp, ipAddress != 0);
        Config.SetString("secondaryDnsServerIp", secondaryDnsIp, ipAddress != 0);
    } // GetDnsServerSettingsSync()
} // NetUtilVL
}
