/*
 * Keeps a group of up to four decoders consistent. It reads the group's addresses from Config and
 * decides whether the local device is the master (first entry) or a slave. The master then pushes
 * settings to each slave, and a slave pulls them from the master. All device traffic goes through
 * asynchronous RcpClient requests that end in RcppCallback, and each request carries a
 * CallbackArguments object that stays in a shared dictionary until the callback releases it. When
 * those arguments name a follow-up command, the callback forwards the reply payload to a second
 * device, which is how tables and parameters are copied between decoders. The same pass also asks
 * every group member for its licensed channel count and keeps a time-limited total in Config.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Britetec.VidosLite.Viewer
{
    public class IPMatrixConfigHandler
    {
        /// <summary>
        /// Upper bound on group members, so SynchronizeConfig reads only the keys decoderIp0 to
        /// decoderIp3.
        /// </summary>
        private const int MAX_DECODER_GROUP_SIZE = 4;

        public IPMatrixConfigHandler()
        {
        }

        /// <summary>
        /// Registers the arguments in s_arguments under their unique Id so they stay referenced
        /// while a request is in flight, and the matching DestroyReference in RcppCallback removes
        /// them. A non-zero command means the reply is forwarded to url with that op code. Zero
        /// means the reply is handled where it arrives.
        /// </summary>
        private static CallbackArguments CreateArguments(string url, Britetec.RcpPlus.OpCode command, string info, ulong transactionId)
        {
            CallbackArguments args = new CallbackArguments(url, command, info, transactionId);
            lock (s_mutex)
            {
                s_arguments[args.Id] = args;
            }
            return args;
        }

        /// <summary>
        /// Drops the dictionary entry and nulls the caller's variable through ref, so the callback
        /// cannot use the arguments after release.
        /// </summary>
        private static void DestroyReference(ref CallbackArguments args)
        {
            lock (s_mutex)
            {
                s_arguments.Remove(args.Id);
            }
            args = null;
        }

        /// <summary>
        /// Syncrhonize the IP matrix configuraiton with the matrix group defined in the vip.conf file.
        /// If the local device is the master the configuration will be sent to all the slaves.
        /// If the local device is a slave, but not the master, the configuration will be retrieved from the master.
        /// The local deivce is determined by the local device's ip addresss.
        /// </summary>
        /// <param name="section">Syncrhonize only this section of the configuration.</param>
        public static void SynchronizeConfig(IPMatrixConfigSectionType section)
        {
            Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.VLM, "Synchronizing decoder group configuration");

            // Addresses of the group in config order, with zero entries and repeats skipped. For
            // example, decoderIp0=A, decoderIp1=0, decoderIp2=B, decoderIp3=A gives [A, B], and
            // index 0 is the master.
            List<uint> ipAddresses = new List<uint>();
            for (int i = 0; i < MAX_DECODER_GROUP_SIZE; ++i)
            {
                // get the ip matrix group from config
                uint ipAddress = Config.GetUInt32(String.Format("decoderIp{0}", i), 0);
                if (ipAddress != 0 && !ipAddresses.Contains(ipAddress))
                {
                    ipAddresses.Add(ipAddress);
                }
             }
            if (ipAddresses.Count == 0)
            {
                Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.VLM, "No decoder group configured, nothing to synchronize");
            }
            else
            {
                // check the master/slave status
                bool master = false;
                bool slave = false;
                // With no own address configured (zero), the only possible match is a loopback
                // first entry, which makes this device the master.
                uint ownIpAddress = Config.GetUInt32("ipAddress", 0);
                // Duplicates were removed above, so at most one entry can equal the own address
                // and master and slave are never both set.
                for (int i = 0; i < ipAddresses.Count; ++i)
                {
                    // true if local device has the right ip or is a standalone device
                    if (ownIpAddress == ipAddresses[i] || (ownIpAddress == 0 && ipAddresses[i] == 0x0100007F && i == 0))
                    {
                        // determine if local device is master (first entry) or slave
                        if (i == 0)
                        {
                            Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.VLM, "This device is the master of the decoder group");
                            master = true;
                        }
                        else
                        {
                            Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.VLM, "This device is slave {0} in the decoder group", i);
                            slave = true;
                        }
                    }
                }

                // A device that is not in the group does nothing further, not even the license
                // count.
                if (!master && !slave)
                {
                    Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.ERR, "The decoder group configuration does not include this device's ip address");
                }
                else
                {
                    Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.VLM, "The decoder group consists of {0} devices:", ipAddresses.Count);
                    Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.VLM, "Master IP address is {0}", GetIpAddress(ipAddresses[0]));
                    for (int i = 1; i < ipAddresses.Count; ++i)
                    {
                        Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.VLM, "Slave {0} IP address is {1}", i, GetIpAddress(ipAddresses[i]));
                    }
                    // The master pushes only the requested sections. A slave pulls the full set
                    // from the master, but only when the decoder group section is part of the
                    // request.
                    if (master)
                    {
                        SendConfigToSlaves(section, ipAddresses);
                    }
                    else if ((section & IPMatrixConfigSectionType.DecoderGroup) != 0)
                    {
                        GetFullConfigFromMaster(ipAddresses[0]);
                    }

                    // Runs for master and slave alike, right after the synchronization requests
                    // have been issued, while those are still completing asynchronously.
                    CollectLicensedChannels(ownIpAddress, ipAddresses);
                }
            }
        }

        /// <summary>
        /// Clears the local slave decoder group cofniguration.
        /// </summary>
        /// <param name="slaveDecoderIps">The ip addresses of the slave's former master decoder group.</param>
        public static void ClearSlaveConfig(uint[] slaveDecoderIps)
        {
            Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.VLM, "Clearing former slave decoder group configuration");

            // Each former slave gets a ConfigureDecoderGroup request with an empty payload and no
            // callback. This is the same empty request RcppCallback sends to clear the local
            // group.
            foreach (uint slaveDecoderIp in slaveDecoderIps)
            {
                Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.VLM, "Clear slave decoder group, slave is no longer part of this master's decoder group");
                Britetec.RcpPlus.RcpClient client = new Britetec.RcpPlus.RcpClient(GetUrl(slaveDecoderIp), 0, 0);
                Britetec.RcpPlus.RcpOutputStream outputStream = new Britetec.RcpPlus.RcpOutputStream();
                client.sendRequest(5000, Britetec.RcpPlus.OpCode.ConfigureDecoderGroup, outputStream);
            }
        }

        /// <summary>
        /// Counter identifying the latest license collection, so replies carrying an older id are
        /// ignored in RcppCallback.
        /// </summary>
        private static ulong s_transactionIdLicensedChannels = 0;
        /// <summary>
        /// Guards the transaction id and the reset of the running total.
        /// </summary>
        private static object s_mutexLicensedChannels = new object();
        /// <summary>
        /// Running sum of licensed channels reported by group members during the current
        /// collection.
        /// </summary>
        private static int s_numLicensedChannels = 0;

        private static void CollectLicensedChannels(uint ownIpAddress, List<uint> ipAddresses)
        {
            ulong transactionId;
            // Resetting the sum and advancing the id in one locked step means a late reply from
            // the previous collection fails the id check instead of adding to the new sum.
            lock (s_mutexLicensedChannels)
            {
                s_numLicensedChannels = 0;
                transactionId = ++s_transactionIdLicensedChannels;
            }

            foreach (uint decoderIpAddress in ipAddresses)
            {
                String url;
                // The local device is addressed through the loopback URL rather than its group
                // address.
                if (decoderIpAddress == ownIpAddress)
                    url = GetOwnUrl();
                else
                    url = GetUrl(decoderIpAddress);

                RcpPlus.RcpClient client = new RcpPlus.RcpClient(url, 0, 0);
                // Every member gets the same transaction id, and the replies are summed in
                // RcppCallback.
                client.sendRequest(5000, RcpPlus.OpCode.GetLicensedChannels, RcppCallback, CreateArguments(url, 0, "get licensed channels", transactionId));
            }
        }

        private static void SendConfigToSlaves(IPMatrixConfigSectionType section, List<uint> ipAddresses)
        {
            // Starts at 1 because index 0 is the master itself.
            for (int i = 1; i < ipAddresses.Count; ++i)
            {
                SendConfigToSlave(section, ipAddresses[i]);
            }
        }

        private static string GetIpAddress(uint ipAddress)
        {
            return String.Format("{0}.{1}.{2}.{3}", ipAddress & 0xFF, (ipAddress >> 8) & 0xFF, (ipAddress >> 16) & 0xFF, ipAddress >> 24);
        }

        private static string GetOwnUrl()
        {
            return GetUrl(0x0100007F); // 127.0.0.1
        }

        /// <summary>
        /// Builds an https URL for the given address with the service user. The service password
        /// from Config is added after a colon only when one is set.
        /// </summary>
        private static string GetUrl(uint ipAddress)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("https://service");
            string servicePassword = Config.GetString("users/service", "");
            if (servicePassword.Length > 0)
                sb.Append(":"+servicePassword); 
            sb.AppendFormat("@{0}", GetIpAddress(ipAddress));

            return sb.ToString(); 
        }

        /// <summary>
        /// For each requested section, the master either writes a config value straight to the
        /// slave, or reads a value from its own device with a follow-up command so that
        /// RcppCallback copies the reply to the slave. The decoder group section also implies the
        /// camera password, keyboard password and keyboard timeout, but not connect params or the
        /// tables.
        /// </summary>
        static void SendConfigToSlave(IPMatrixConfigSectionType section, uint slaveIpAddress)
        {
            string slaveUrl = GetUrl(slaveIpAddress);
            string ownUrl = GetOwnUrl();

            // Reads the group from the local device, and the callback forwards the reply to the
            // slave as ConfigureDecoderGroup.
            if ((section & IPMatrixConfigSectionType.DecoderGroup) != 0)
            {
                RcpPlus.RcpClient ownClient = new Britetec.RcpPlus.RcpClient(ownUrl, 0, 0);
                ownClient.sendRequest(5000, RcpPlus.OpCode.GetDecoderGroup, RcppCallback, CreateArguments(slaveUrl, RcpPlus.OpCode.ConfigureDecoderGroup, "configure decoder group", 0));
            }

            if ((section & IPMatrixConfigSectionType.CameraPassword) != 0 || (section & IPMatrixConfigSectionType.DecoderGroup) != 0)
            {
                // The camera password is sent even when it is empty.
                String password = Config.GetString("salvoPassword", "");
                Britetec.RcpPlus.RcpClient slaveClient = new Britetec.RcpPlus.RcpClient(slaveUrl, 0, 0);
                Britetec.RcpPlus.RcpOutputStream outputStream = new Britetec.RcpPlus.RcpOutputStream();
                outputStream.writeString(password);
                slaveClient.sendRequest(5000, RcpPlus.OpCode.ConfigureCameraPassword, outputStream, RcppCallback, CreateArguments(slaveUrl, 0, "configure camera password", 0));
            }

            if ((section & IPMatrixConfigSectionType.KeyboardPassword) != 0 || (section & IPMatrixConfigSectionType.DecoderGroup) != 0)
            {
                // The keyboard password is sent only when one is set, since the default value none
                // skips it.
                String password = Config.GetString("keyboard/password", "none");
                if (password != "none")
                {
                    Britetec.RcpPlus.RcpClient slaveClient = new Britetec.RcpPlus.RcpClient(slaveUrl, 0, 0);
                    Britetec.RcpPlus.RcpOutputStream outputStream = new Britetec.RcpPlus.RcpOutputStream();
                    outputStream.writeString(password);
                    slaveClient.sendRequest(5000, RcpPlus.OpCode.ConfigureKeyboardPassword, outputStream, RcppCallback, CreateArguments(slaveUrl, 0, "configure keyboard password", 0));
                }
            }

            if ((section & IPMatrixConfigSectionType.KeyboardPassword) != 0 || (section & IPMatrixConfigSectionType.DecoderGroup) != 0)
            {
                // A timeout of -1 means not configured and skips the request, while zero and
                // larger values are sent.
                int timeoutMs = Config.GetInt32("keyboard/timeout", -1);
                if (timeoutMs > -1)
                {
                    Britetec.RcpPlus.RcpClient slaveClient = new Britetec.RcpPlus.RcpClient(slaveUrl, 0, 0);
                    Britetec.RcpPlus.RcpOutputStream outputStream = new Britetec.RcpPlus.RcpOutputStream();
                    outputStream.writeInt(timeoutMs);
                    slaveClient.sendRequest(5000, RcpPlus.OpCode.ConfigureKeyboardTimeout, outputStream, RcppCallback, CreateArguments(slaveUrl, 0, "configure keyboard timeout", 0));
                }
            }

            if ((section & IPMatrixConfigSectionType.ConnectParams) != 0)
            {
                RcpPlus.RcpClient masterClient = new Britetec.RcpPlus.RcpClient(ownUrl, 0, 0);
                masterClient.sendRequest(5000, RcpPlus.OpCode.GetConnectParms, RcppCallback, CreateArguments(slaveUrl, RcpPlus.OpCode.ConnectParms, "configure connect params", 0));
            }

            if ((section & IPMatrixConfigSectionType.Cameras) != 0)
            {
                // The third constructor argument selects the table (1 cameras, 2 monitors, 4
                // salvos, as in GetFullConfigFromMaster). The callback builds the write client
                // with hdr.num from the reply.
                RcpPlus.RcpClient masterClient = new Britetec.RcpPlus.RcpClient(ownUrl, 0, 1);
                masterClient.sendRequest(5000, RcpPlus.OpCode.ReadTableStart, RcppCallback, CreateArguments(slaveUrl, RcpPlus.OpCode.WriteTableEntries, "configure camera table entries", 0));
            }

            if ((section & IPMatrixConfigSectionType.Monitors) != 0)
            {
                RcpPlus.RcpClient masterClient = new Britetec.RcpPlus.RcpClient(ownUrl, 0, 2);
                masterClient.sendRequest(5000, RcpPlus.OpCode.ReadTableStart, RcppCallback, CreateArguments(slaveUrl, RcpPlus.OpCode.WriteTableEntries, "configure monitor table entries", 0));
            }

            if ((section & IPMatrixConfigSectionType.Salvos) != 0)
            {
                RcpPlus.RcpClient masterClient = new Britetec.RcpPlus.RcpClient(ownUrl, 0, 4);
                masterClient.sendRequest(5000, RcpPlus.OpCode.ReadTableStart, RcppCallback, CreateArguments(slaveUrl, RcpPlus.OpCode.WriteTableEntries, "configure salvo table entries", 0));
            }
        }

        /// <summary>
        /// Slave side: asks the master for its group list to check membership. It then copies the
        /// camera, monitor and salvo tables and the connect params from the master onto the local
        /// device through forwarding callbacks. The five requests are independent and may complete
        /// in any order.
        /// </summary>
        private static void GetFullConfigFromMaster(uint masterIpAddress)
        {
            string masterUrl = GetUrl(masterIpAddress);
            string ownUrl = GetOwnUrl();

            // get decoder group config
            RcpPlus.RcpClient masterClient0 = new Britetec.RcpPlus.RcpClient(masterUrl, 0, 0);
            // Command zero with the master URL means the reply is inspected locally in the check
            // decoder group branch of RcppCallback.
            masterClient0.sendRequest(5000, RcpPlus.OpCode.GetDecoderGroup, RcppCallback, CreateArguments(masterUrl, 0, "check decoder group", 0));

            // get camera table
            RcpPlus.RcpClient masterClient1 = new Britetec.RcpPlus.RcpClient(masterUrl, 0, 1);
            masterClient1.sendRequest(5000, RcpPlus.OpCode.ReadTableStart, RcppCallback, CreateArguments(ownUrl, RcpPlus.OpCode.WriteTableEntries, "configure camera table entries", 0));

            // get monitor table
            RcpPlus.RcpClient masterClient2 = new Britetec.RcpPlus.RcpClient(masterUrl, 0, 2);
            masterClient2.sendRequest(5000, RcpPlus.OpCode.ReadTableStart, RcppCallback, CreateArguments(ownUrl, RcpPlus.OpCode.WriteTableEntries, "configure monitor table entries", 0));

            // get salvo table
            RcpPlus.RcpClient masterClient4 = new Britetec.RcpPlus.RcpClient(masterUrl, 0, 4);
            masterClient4.sendRequest(5000, RcpPlus.OpCode.ReadTableStart, RcppCallback, CreateArguments(ownUrl, RcpPlus.OpCode.WriteTableEntries, "configure salvo table entries", 0));

            // get connect params
            RcpPlus.RcpClient masterClient = new Britetec.RcpPlus.RcpClient(masterUrl, 0, 0);
            masterClient.sendRequest(5000, RcpPlus.OpCode.GetConnectParms, RcppCallback, CreateArguments(ownUrl, RcpPlus.OpCode.ConnectParms, "configure connect params", 0));
        }

        /// <summary>
        /// Completion handler for every asynchronous request in this class. Errors and timeouts are
        /// logged and end the chain, replies whose arguments carry a follow-up command are relayed,
        /// and the rest are dispatched on the Info text. In every case except missing arguments,
        /// the arguments are released.
        /// </summary>
        public static void RcppCallback(object obj, RcpPlus.RcpHeader hdr, RcpPlus.RcpInputStream ris)
        {
            CallbackArguments args = obj as CallbackArguments;
            if (args == null)
            {
                Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.ERR, "Failed to synchronize IP matrix configuration, missing callback arguments");
            }
            else if (hdr.action == RcpPlus.RcpAction.ERR || hdr.action == RcpPlus.RcpAction.TIMEOUT)
            {
                Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.ERR, "Failed to synchronize IP matrix configuration, {0} did not succeed", args.Info);
                DestroyReference(ref args);
            }
            else
            {
                if (args.Command != 0)
                {
                    // hdr.num is passed on so a table read from one device is written to the same
                    // table on the target.
                    RcpPlus.RcpClient client = new RcpPlus.RcpClient(args.Url, 0, hdr.num);
                    RcpPlus.RcpOutputStream ros = new RcpPlus.RcpOutputStream();
                    // An empty reply payload stops the relay for this section, so nothing is
                    // written to the target.
                    if (ris.available() > 0)
                    {
                        byte[] buffer = new byte[ris.available()];
                        ris.read(buffer, 0, buffer.Length);
                        ros.write(buffer, 0, buffer.Length);

                        // The relayed request gets command zero, so its own reply only ends the
                        // chain or logs a failure.
                        client.sendRequest(5000, args.Command, ros, RcppCallback, CreateArguments(args.Url, 0, args.Info, 0));
                    }
                    else
                    {
                        Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.ERR, "Master returned empty payload on \"{0}\", suppressing slave configuration for this section", args.Info);
                    }
                }
                else
                {
                    // Info strings double as dispatch keys, so they must match the texts passed to
                    // CreateArguments exactly.
                    if (args.Info == "check decoder group")
                    {
                        // check if we still belong to master's decoder group, clear if not

                        if (ris.available() > 0)
                        {
                            uint ipAddress = Config.GetUInt32("ipAddress", 0);
                            // go through all channels in the response
                            bool pastMaster = false;
                            bool found = false;
                            // Each group entry is 14 bytes: a 4-byte address, 2-byte length,
                            // 4-byte channel and 4-byte camera. A shorter remainder ends the loop.
                            while (ris.available() >= 14)
                            {
                                // ip addr
                                uint ipAddressOther = UtVL.ReverseByteOrder(ris.readULong());
                                // length
                                ris.readUShort();
                                // channel
                                ris.readULong();
                                // camera
                                ris.readULong();

                                // The first entry is the master and is never compared. From the
                                // second entry on, a match with the own address means this slave
                                // is still in the group.
                                if (pastMaster)
                                {
                                    if (ipAddress == ipAddressOther)
                                    {
                                        found = true;
                                        break;
                                    }
                                }
                                pastMaster = true;
                            }
                            // Also reached when the master lists only itself, because the first
                            // entry is skipped.
                            if (!found)
                            {
                                Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.VLM, "Clearing decoder group, this slave is no longer part of its master's decoder group");
                                string ownUrl = GetOwnUrl();
                                // deconfigure decoder group only (if there was no longer a group at all on the master)
                                // the deconnect / connect params will be invoked afterwards because the master has to deconfigure 
                                // all its old groups if their used ip address lists are not empty
                                // if we would deconnect and delete here the connection would be restored by the slaves reboot and 
                                // reconnect procedure if it is still in another group! (avoid this)

                                RcpPlus.RcpClient ownClient = new Britetec.RcpPlus.RcpClient(ownUrl, 0, 0);
                                // An empty ConfigureDecoderGroup request on the own device clears
                                // the group, and its reply ends in the generic branch.
                                ownClient.sendRequest(5000, RcpPlus.OpCode.ConfigureDecoderGroup, RcppCallback, CreateArguments(ownUrl, 0, "clear decoder group", 0));
                            }
                        }
                    }
                    else if (args.Info == "get licensed channels")
                    {
                        bool currentTransaction;
                        lock (s_mutexLicensedChannels)
                        {
                            // Replies from an earlier collection carry an older id and are
                            // dropped.
                            currentTransaction = args.TransactionId == s_transactionIdLicensedChannels;
                        }

                        if (currentTransaction)
                        {
                            // Each member reply adds its count to the running total, and the check
                            // below runs after every reply on the total so far. With a stored 16
                            // and two members reporting 8 each, the first reply reaches 8 and is
                            // held back while the last proof is recent. The second reply reaches
                            // 16 and refreshes the stored count and timestamp.
                            if (ris.available() >= 4)
                            {
                                // sum up
                                s_numLicensedChannels += ris.readInt();

                                // get current time
                                uint currentTimeS = 0;
                                // Time should be ok, because at least at one installation an autoUpdate is planned for once per day.
                                // As this auto update sets the time, the "15 day resilience" can be safely reset with the update.
                                // As the time is the time is needed once per day only, this should work.
                                DateTime current = DateTime.Now;
                                DateTime reference = new DateTime(2000, 1, 1, 0, 0, 0, 0);
                                // Seconds since the reference point, left at zero if the clock is
                                // earlier. Adding 0.001 keeps a value like 41.9999 from truncating
                                // down a whole second.
                                if (current > reference)
                                    currentTimeS = (uint)((current - reference).TotalSeconds + 0.001);

                                int numLicensedChannels = Config.GetInt32("decoderGroupLicensedChannels", 0);

                                // the lower the license count the longer it takes until the license becomes invalid (time resilience)
                                // if we can prove that there's more channel licensed the license is valid again instantly
                                // and the time resilience is reset
                                if (s_numLicensedChannels >= numLicensedChannels)
                                {
                                    Config.SetInt32("decoderGroupLicensedChannels", s_numLicensedChannels, false);
                                    Config.SetUInt32("decoderGroupLicensedChannelsSystemTimeS", currentTimeS, false);
                                }
                                else
                                {
                                    // Starts at the maximum, so a stored timestamp at or after the
                                    // current time, such as after the clock moved backwards,
                                    // counts as expired.
                                    uint daysSinceLastProvedLicense = uint.MaxValue;
                                    uint lastProvedLicenseTimeS = Config.GetUInt32("decoderGroupLicensedChannelsSystemTimeS", 0);
                                    if (currentTimeS > lastProvedLicenseTimeS)
                                        daysSinceLastProvedLicense = (currentTimeS - lastProvedLicenseTimeS) / (60 * 60 * 24);

                                    // set new channel count if it has been smaller for too long
                                    // abuse can not be prevented with smaller periods because then the auto update would kill the reset
                                    if (daysSinceLastProvedLicense > 14)
                                    {
                                        Config.SetInt32("decoderGroupLicensedChannels", s_numLicensedChannels, false);
                                        Config.SetUInt32("decoderGroupLicensedChannelsSystemTimeS", currentTimeS, false);
                                    }
                                }
                            }
                        }
                    }
                }

                // Releases the arguments for every successful reply, including relays and ignored
                // license replies.
                DestroyReference(ref args);
            }
        }

        /// <summary>
        /// Per-request state passed through sendRequest to RcppCallback. Url is the device a
        /// follow-up goes to, Command is the follow-up op code (zero for none), Info is the log
        /// text and dispatch key, and TransactionId is the license collection id (zero for other
        /// requests).
        /// </summary>
        class CallbackArguments
        {

            public ulong Id = 0;
            public string Url = "";
            public Britetec.RcpPlus.OpCode Command = 0;
            public string Info = "";
            public ulong TransactionId = 0;

            /// <summary>
            /// Source of Id values, where each new instance takes the next number as its dictionary
            /// key in CreateArguments.
            /// </summary>
            static ulong s_idCount = 0;

            public CallbackArguments(string url, Britetec.RcpPlus.OpCode command, string info, ulong transactionId)
            {
                Id = s_idCount++;
                Url = url;
                Command = command;
                Info = info;
                TransactionId = transactionId;
            }
        }
        
        
        
        /// <summary>
        /// Guards every access to s_arguments.
        /// </summary>
        private static Object s_mutex = new Object();

        /// <summary>
        /// Holds each in-flight CallbackArguments by Id until RcppCallback releases it.
        /// </summary>
        private static Dictionary<ulong, CallbackArguments> s_arguments = new Dictionary<ulong, CallbackArguments>();
    }

}
