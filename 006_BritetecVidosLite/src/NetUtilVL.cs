/*
 * Holds this host's network settings in static fields, filled by Init from the Windows WMI query
 * for IP-enabled adapters, and formats raw MAC bytes so UdpServer can compare them with
 * MACAddress.
 */
using System.Management;
using System.Net;
using Britetec.Wos;

namespace Britetec.VidosLite {
    public class NetUtilVL {
        public static string MACAddress = "00:00:00:00:00:00";
        public static string[] Adresses;
        public static string[] DefaultGateways;
        public static string[] SubnetMasks;

        /// <summary>
        /// Reads six bytes from start, so arr needs start+6 elements; null gives an empty string,
        /// and bytes 0x00 0x1B ... become uppercase "00:1B:...".
        /// </summary>
        public static string GetMacAddressString(byte[] arr, int start) {
            if (arr == null)
                return string.Empty;
            return string.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}", arr[start], arr[start + 1], arr[start + 2], arr[start + 3], arr[start + 4], arr[start + 5]);
        }

        public static void Init() {
            try {
                var q = new ObjectQuery("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = 'TRUE'");
                var s = new ManagementObjectSearcher(q);
                var obcoll = s.Get();
                if (obcoll != null) {
                    // Each adapter overwrites the fields, so the last one returned wins; any
                    // failure is swallowed, keeping earlier values.
                    foreach (ManagementObject ob in obcoll) {
                        Adresses = (string[])ob["IPAddress"];
                        SubnetMasks = (string[])ob["IPSubnet"];
                        DefaultGateways = (string[])ob["DefaultIPGateway"];
                        MACAddress = ob["MACAddress"].ToString();
                        if (MACAddress == null || MACAddress.Length == 0)
                            MACAddress = "00:00:00:00:00:00";
                    }
                }
            } catch { }
        }
    }
}
