/*
 * Starts and stops the Windows service MWTrapService, serialising the two through one lock and
 * three static flags. A start requested while a start or stop is running is marked pending, and a
 * timer polling every 4 seconds retries it once both in-progress flags are clear. Each start runs
 * on its own thread, because it first stops the service, waits, and then restarts it with SNMP
 * settings read from Config as start arguments. CreateV3EngineId separately builds an engine ID
 * string from a network adapter's hardware address.
 */
using System;
using System.Threading;
using System.ServiceProcess;

using Britetec.Util;
using Britetec.VidosLite.Viewer;

namespace Britetec.VidosLite.Viewer {
    public class Snmp {

        // using for avoiding concurrency
        private static object s_trapServiceStartStopMutex = new object();
        // needed starts are queued and the timer checks if they can be done
        private static bool s_trapServiceStartPending = false;
        /// <summary>
        /// True from the moment StartMWTrapService hands work to a thread until
        /// DoStartMWTrapService ends. While set, it blocks new starts and all stops.
        /// </summary>
        private static bool s_trapServiceStartInProgress = false;
        /// <summary>
        /// Set only while StopMWTrapService runs on its caller's thread.
        /// </summary>
        private static bool s_trapServiceStopInProgress = false;

        // delays the start by using the timer
        private static Timer s_timer = new Timer(HandlePendingStartRequests, null, 4000, 4000);

        /// <summary>
        /// Reads the flags under the lock, then calls StartMWTrapService outside it, which checks
        /// them again. A start or stop that begins in between therefore just leaves the request
        /// pending. If SNMP/ServerMode has become 0, StartMWTrapService does nothing and the
        /// pending flag stays set.
        /// </summary>
        private static void HandlePendingStartRequests(object state) {
            lock (s_trapServiceStartStopMutex) {
                if (!s_trapServiceStartPending) {
                    return;
                }
                // wait for stop to be finished
                if (s_trapServiceStopInProgress || s_trapServiceStartInProgress) {
                    return;
                }
            }
            StartMWTrapService();
        }

        private static void DoStartMWTrapService() {
            try {
                ServiceController sc = new ServiceController("MWTrapService");

                try {
                    // A running service is stopped and started again, so a repeated start request
                    // makes it receive current Config values. The wait for Stopped lasts up to 8
                    // s, a timeout is only logged, and the status check below decides whether to
                    // start.
                    if (sc.Status != ServiceControllerStatus.Stopped && sc.Status != ServiceControllerStatus.StopPending) {
                        sc.Stop();
                        Logger.Log(Logger.LogType.Info, "MWTrapService has to be stopped!");
                    }

                    //note: stopping the service may need some time, wait till timeout
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, System.TimeSpan.FromMilliseconds(8000));
                } catch (System.ServiceProcess.TimeoutException ex) {
                    Logger.Log(Logger.LogType.Error, "MWTrapService still running, failed to stop it in time. ({0})", ex.Message);
                }

                // after waiting for some timeout all that counts is if the service really stopped
                if (sc.Status == ServiceControllerStatus.Stopped) {
                    // Eight positional start arguments, each read from Config with an empty-string
                    // default. Their order is the order the service receives them in.
                    string[] args = new string[8] {Config.GetString("SNMP/V3EngineId", string.Empty),
                                                   Config.GetString("SNMP/Remote/UserName", string.Empty),
                                                   Config.GetString("SNMP/Remote/AuthPassword", string.Empty),
                                                   Config.GetString("SNMP/Remote/PrivacyPassword", string.Empty),
                                                   Config.GetString("SNMP/TrapsHost1", string.Empty),
                                                   Config.GetString("SNMP/Remote/PrivacyMode", string.Empty),
                                                   Config.GetString("SNMP/Remote/AuthMode", string.Empty),
                                                   Config.GetString("users/user", string.Empty)};

                    try {
                        sc.Start(args);
                        sc.WaitForStatus(ServiceControllerStatus.Running, System.TimeSpan.FromMilliseconds(10000));
                        Logger.Log(Logger.LogType.Info, "MWTrapService has been started.");
                    } catch (System.ServiceProcess.TimeoutException ex) {
                        Logger.Log(Logger.LogType.Error, "MWTrapService failed to start in time. ({0})", ex.Message);
                    }
                }
            } catch (System.InvalidOperationException ex) {
                // ServiceController raises InvalidOperationException when the named service does
                // not exist, which is why this case is reported as not installed.
                Logger.Log(Logger.LogType.Error, "Failed to start MWTrapService because it's not installed. ({0})", ex.Message);
            } catch (System.Exception ex) {
                Logger.Log(Logger.LogType.Error, "Failed to start MWTrapService: {0}", ex.Message);
            }
            // Also reached after any caught exception, so the in-progress flag is cleared and a
            // pending start can run on a later timer tick.
            lock (s_trapServiceStartStopMutex) {
                s_trapServiceStartInProgress = false;
            }
        }

        /// <summary>
        /// Uses the first Ethernet adapter with a 6-byte, non-zero hardware address and returns
        /// 0xeda1 followed by that address as twelve lowercase hex digits. Returns an empty string
        /// when no adapter qualifies.
        /// </summary>
        public static string CreateV3EngineId() {

            string v3EngineId = string.Empty;
            System.Net.NetworkInformation.NetworkInterface[] nics = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
            foreach (System.Net.NetworkInformation.NetworkInterface adapter in nics) {
                System.Net.NetworkInformation.IPInterfaceProperties properties = adapter.GetIPProperties();
                System.Net.NetworkInformation.PhysicalAddress mac = adapter.GetPhysicalAddress();
                byte[] macBytes = mac.GetAddressBytes();

                if (adapter.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet && macBytes.Length == 6 && !mac.Equals(System.Net.NetworkInformation.PhysicalAddress.Parse("00-00-00-00-00-00"))) {
                    v3EngineId = string.Format("0xeda1{0}", mac.ToString().ToLower());
                    Logger.Log(Logger.LogType.Info, "Writing default SNMP v3 engine ID to config.");

                    break;
                }
            }

            return v3EngineId;
        }

        //starts the MWTrapService, or queues the start while a start or stop is in progress
        public static void StartMWTrapService() {
            // Does nothing unless SNMP/ServerMode is non-zero, so in that case no request is
            // queued either.
            if (Config.GetInt32("SNMP/ServerMode", 0) != 0) {
                lock (s_trapServiceStartStopMutex) {
                    if (s_trapServiceStopInProgress || s_trapServiceStartInProgress) {
                        s_trapServiceStartPending = true;
                        return;
                    }
                    // Claiming the flag inside the lock stops two callers from both starting a
                    // thread.
                    s_trapServiceStartInProgress = true;
                    s_trapServiceStartPending = false;
                }
                // use thread for blocking calls, don't use the timer thread
                Thread t = new Thread(DoStartMWTrapService);
                t.Start();
            }
        }
        public static void StopMWTrapService() {
            lock (s_trapServiceStartStopMutex) {
                // Unlike a start, a stop that arrives during a start or another stop is ignored,
                // not queued.
                if (s_trapServiceStopInProgress || s_trapServiceStartInProgress) {
                    return;
                }
                s_trapServiceStopInProgress = true;
            }
            try {
                ServiceController sc = new ServiceController("MWTrapService");
                // Issues the stop without waiting for the Stopped state, so the flag clears as
                // soon as Stop returns.
                if (sc.Status != ServiceControllerStatus.Stopped && sc.Status != ServiceControllerStatus.StopPending) {
                    sc.Stop();
                    Logger.Log(Logger.LogType.Info, "MWTrapService has been stopped.");
                }
            } catch (System.InvalidOperationException ex) {
                Logger.Log(Logger.LogType.Error, "Could not stop MWTrapService because it's not installed. ({0})", ex.Message);
            } catch (System.Exception ex) {
                Logger.Log(Logger.LogType.Error, "Failed to stop MWTrapService: {0}", ex.Message);
            }
            lock (s_trapServiceStartStopMutex) {
                s_trapServiceStopInProgress = false;
            }
        }
    }
}
