/*
 * Prepares and applies wired LAN profiles for the current network interface by calling the Windows
 * sc and netsh tools. ExportDefault starts the wired autoconfig service, exports the adapter's
 * profile into the configured profile directory, and then stops the service. Import(bool) chooses
 * a source directory: the default one, a user-defined override, or a profile that Create builds
 * from the default plus a template and certificate thumbprints. It then starts the service and
 * passes that directory to Import(string), which adds the profile and re-exports what was applied
 * into the Active directory. Every file path is GetDir(type) + "\\" + interface name + ".xml", so
 * all methods share one naming rule.
 */
using System;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Britetec.Util;

namespace Britetec.VidosLite.Viewer
{
    public class LanProfile
    {

        public LanProfile() { }

        /// <summary>
        /// Derives the Created profile from the Default one. Returns false if the Created directory
        /// cannot be made or if AddCACertThumbprints fails.
        /// </summary>
        public static bool Create()
        {
            string username = Config.GetString("eapIdentity", "");
            string password = Config.GetString("eapPassword", "");
            string networkInterface = NetUtilVL.GetNetworkInterfaceName();

            string defaultDir = LanProfile.GetDir(LanProfileType.Default);
            string createdDir = LanProfile.GetDir(LanProfileType.Created);
            // Both names follow the interface-name rule. For example, interface "Ethernet" with
            // default directory D gives D\Ethernet.xml.
            string profileFilename = defaultDir + "\\" + networkInterface + ".xml";
            string createdFilename = createdDir + "\\" + networkInterface + ".xml";

            // ensure target directory existence
            try
            {
                // The Created directory has to exist before AddCACertThumbprints saves into it,
                // because XmlDocument.Save does not create missing directories.
                if (!Directory.Exists(createdDir))
                    Directory.CreateDirectory(createdDir);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogType.Error, "Failed to create target directory for created lan profile \"{0}\": {1}", createdDir, ex.Message);
                return false;
            }

            return AddCACertThumbprints(profileFilename, createdFilename);
        }

        /// <summary>
        /// Loads the template stored beside the executing assembly and appends one TrustedRootCA
        /// element per certificate in the local-machine store MWStore under its first
        /// ServerValidation node. It then saves a copy of the default profile, with its first
        /// EAPConfig content replaced by the filled template, to the created path. Returns false
        /// when the default profile is missing or any load, store or save step throws.
        /// </summary>
        protected static bool AddCACertThumbprints(string defaultProfileFilename, string createdProfileFilename)
        {
            string executingDir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The template path is taken from the assembly location, not from the working
            // directory, so the template must ship next to the executable.
            string templateFilename = executingDir + "\\EAPTLS-NodeTemplate.xml";
            XmlDocument templateDoc = new XmlDocument();
            // PreserveWhitespace keeps the template's formatting when its OuterXml is copied into
            // the profile.
            templateDoc.PreserveWhitespace = true;

            bool operationDone = true;
            try
            {
                if (File.Exists(defaultProfileFilename))
                {
                    templateDoc.Load(templateFilename);
                    XmlNodeList serverValidationNodes = templateDoc.GetElementsByTagName("ServerValidation");
                    X509Store store = new X509Store("MWStore", StoreLocation.LocalMachine);
                    store.Open(OpenFlags.ReadOnly);
                    // An empty store adds no TrustedRootCA elements, and the profile is still
                    // written.
                    foreach (X509Certificate2 cert in store.Certificates)
                    {
                        XmlElement element = templateDoc.CreateElement("TrustedRootCA", serverValidationNodes[0].NamespaceURI);
                        // Thumbprint is a hex string that is lower-cased here, so "A1B2…" is
                        // stored as "a1b2…".
                        element.InnerText = cert.Thumbprint.ToLower();
                        serverValidationNodes[0].AppendChild(element);
                    }
                    store.Close();

                    XmlDocument profileDoc = new XmlDocument();
                    profileDoc.PreserveWhitespace = true;
                    profileDoc.Load(defaultProfileFilename);
                    XmlNodeList eapConfigNodes = profileDoc.GetElementsByTagName("EAPConfig");
                    // Only the first EAPConfig element is replaced, with the whole template root.
                    // If the template lacks ServerValidation or the profile lacks EAPConfig, the
                    // [0] index throws an exception, which the catch below turns into a false
                    // result.
                    eapConfigNodes[0].InnerXml = templateDoc.DocumentElement.OuterXml;
                    // The result goes to the created path, so the default profile is left as it
                    // was and stays the source for later runs.
                    profileDoc.Save(createdProfileFilename);
                }
                else
                {
                    Logger.Log(Logger.LogType.Error, "File {0} does not exist. It contains default LAN profile.", defaultProfileFilename);
                    operationDone = false;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogType.Error, "Xml operation failed: {0}", ex.Message);
                operationDone = false;
            }
            return operationDone;
        }
        /// <summary>
        /// Sets the service to demand start, starts it for the export, and stops it again at the
        /// end. Failures of each sc and netsh call are only logged, never returned.
        /// </summary>
        public static void ExportDefault()
        {
            Logger.Log(Logger.LogType.Info, "Enabling wired autoconfig service");
            if (!UtVL.ExecuteCommand("sc", "config \"dot3svc\" start= demand", 0))
                Logger.Log(Logger.LogType.Warning, "Failed to enable wired autoconfig service");

            Logger.Log(Logger.LogType.Info, "Starting wired autoconfig service");
            if (!UtVL.ExecuteCommand("sc", "start \"dot3svc\"", 0))
                Logger.Log(Logger.LogType.Warning, "Failed to start wired autoconfig service");

            int numRetries = 0;
            // Makes up to three export attempts, each after a one-second wait. Success is judged
            // by whether the expected file appears, not by the netsh result. numRetries reaches 3
            // after the third missing file and ends the loop.
            while (true)
            {
                System.Threading.Thread.Sleep(1000);
                string networkInterface = NetUtilVL.GetNetworkInterfaceName();
                string profileDir = Config.GetLanProfileDir();

                Logger.Log(Logger.LogType.Info, "Exporting default lan profile for adapter \"{0}\" to \"{1}\"", networkInterface, profileDir);
                if (!UtVL.ExecuteCommand("netsh", string.Format("lan export profile folder=\"{0}\" interface=\"{1}\"", profileDir, networkInterface), 0))
                    Logger.Log(Logger.LogType.Warning, "Failed to export lan profile");

                if (File.Exists(profileDir + "\\" + networkInterface + ".xml"))
                {
                    break;
                }
                else
                {
                    numRetries++;
                    if (numRetries > 2)
                    {
                        Logger.Log(Logger.LogType.Error, "Finally failed to export default lan profile for adapter \"{0}\" to \"{1}\"", networkInterface, profileDir);
                        break;
                    }
                }
            }

            // The stop runs whether the export worked or not.
            Logger.Log(Logger.LogType.Info, "Stopping wired autoconfig service");
            if (!UtVL.ExecuteCommand("sc", "stop \"dot3svc\"", 0))
                Logger.Log(Logger.LogType.Warning, "Failed to stop wired autoconfig service");

        }

        /// <summary>
        /// Adds the interface's profile from importDir with netsh, retrying up to three times one
        /// second apart. After a successful add, it re-exports the applied profile into the Active
        /// directory and returns true even if that export fails. Returns false when the file is
        /// missing or all three adds fail.
        /// </summary>
        protected static bool Import(string importDir)
        {
            string networkInterface = NetUtilVL.GetNetworkInterfaceName();
            string importFile = importDir + "\\" + networkInterface + ".xml";
            bool result = false;

            if (File.Exists(importFile))
            {
                int numRetries = 0;
                while (true)
                {
                    // The wait also comes before the first attempt, so even an immediate success
                    // takes at least one second.
                    System.Threading.Thread.Sleep(1000);

                    Logger.Log(Logger.LogType.Info, "Importing lan profile for adapter \"{0}\" from \"{1}\"", networkInterface, importFile);
                    if (UtVL.ExecuteCommand("netsh", string.Format("lan add profile filename=\"{0}\" interface=\"{1}\"", importFile, networkInterface), 0))
                    {
                        string activeProfileDir = GetDir(LanProfileType.Active);
                        string activeProfileFile = activeProfileDir + "\\" + networkInterface + ".xml";

                        Logger.Log(Logger.LogType.Info, "Exporting current lan profile for adapter \"{0}\" to \"{1}\"", networkInterface, activeProfileDir);
                        try
                        {
                            if (!Directory.Exists(activeProfileDir))
                                Directory.CreateDirectory(activeProfileDir);

                            // Deleting the old Active file first means that a failed netsh export
                            // leaves no file, rather than an outdated copy.
                            if (File.Exists(activeProfileFile))
                                File.Delete(activeProfileFile);

                            if (!UtVL.ExecuteCommand("netsh", string.Format("lan export profile folder=\"{0}\" interface=\"{1}\"", activeProfileDir, networkInterface), 0))
                                Logger.Log(Logger.LogType.Warning, "Failed to export active lan profile");

                        }
                        catch (Exception ex)
                        {
                            // Exceptions from creating the directory or deleting the old file are
                            // only logged and do not change the result.
                            Logger.Log(Logger.LogType.Warning, "Failed to create export directory \"{0}\" for active lan profile: {1}", activeProfileDir, ex.Message);
                        }

                        // The result reflects only the netsh add, not the Active export.
                        result = true;
                        break;
                    }
                    else
                    {
                        Logger.Log(Logger.LogType.Warning, "Failed to import lan profile");
                        numRetries++;
                        if (numRetries > 2)
                        {
                            Logger.Log(Logger.LogType.Error, "Finally failed to import lan profile for adapter \"{0}\" from \"{1}\"", networkInterface, importFile);
                            break;
                        }
                    }

                }
            }
            else
                Logger.Log(Logger.LogType.Error, "Failed to import lan profile, settings file not found");

            return result;
        }

        /// <summary>
        /// Refuses on non-embedded devices and when the SSD is write-protected. With
        /// defaultLanProfile true, it imports from the Default directory. Otherwise a user-defined
        /// file is used first, and if there is none, Create builds one. The service is set to auto
        /// start before the import. Only for the default profile is it stopped and set back to
        /// demand afterwards, so a custom profile leaves it running and set to start automatically.
        /// </summary>
        public static bool Import(bool defaultLanProfile)
        {
            if (!MainStartup.IsEmbeddedDevice)
            {
                Logger.Log(Logger.LogType.Error, "Lan profile import only supported for embedded devices");
                return false;
            }

            if (MainStartup.SsdIsWriteProtected())
            {
                Logger.Log(Logger.LogType.Error, "Lan profile import only supported in extended configuration mode");
                return false;
            }

            string networkInterface = NetUtilVL.GetNetworkInterfaceName();

            string importDir = "";
            if (defaultLanProfile)
                importDir = LanProfile.GetDir(LanProfileType.Default);
            else
            {
                string overrideDir = LanProfile.GetDir(LanProfileType.UserDefined);
                string overrideFile = overrideDir + "\\" + networkInterface + ".xml";

                // If <appdata>\Ethernet.xml exists, it is imported as it is, and Create and the
                // template are not involved.
                if (File.Exists(overrideFile))
                {
                    importDir = overrideDir;
                }
                else if (LanProfile.Create())
                    importDir = LanProfile.GetDir(LanProfileType.Created);
                else
                {
                    Logger.Log(Logger.LogType.Error, "Failed to create lan profile");
                    return false;
                }
            }

            Logger.Log(Logger.LogType.Info, "Enabling wired autoconfig service");
            if (!UtVL.ExecuteCommand("sc", "config \"dot3svc\" start= auto", 0))
                Logger.Log(Logger.LogType.Warning, "Failed to enable wired autoconfig service");

            Logger.Log(Logger.LogType.Info, "Starting wired autoconfig service");
            if (!UtVL.ExecuteCommand("sc", "start \"dot3svc\"", 0))
                Logger.Log(Logger.LogType.Warning, "Failed to start wired autoconfig service");

            // The import runs even when the sc calls above failed; those failures are only logged.
            bool success = Import(importDir);

            if (defaultLanProfile)
            {
                Logger.Log(Logger.LogType.Info, "Stopping wired autoconfig service");
                if (!UtVL.ExecuteCommand("sc", "stop \"dot3svc\"", 0))
                    Logger.Log(Logger.LogType.Warning, "Failed to stop wired autoconfig service");

                if (!UtVL.ExecuteCommand("sc", "config \"dot3svc\" start= demand", 0))
                    Logger.Log(Logger.LogType.Warning, "Failed to disable wired autoconfig service");
            }


            return success;
        }

        /// <summary>
        /// Reads the stored profile of the given type for the current interface into lanProfile,
        /// with tabs, line feeds and carriage returns removed so the XML comes back as one line;
        /// spaces are kept. Returns false with lanProfile empty when the file is missing or cannot
        /// be read.
        /// </summary>
        public static bool GetStoredProfile(LanProfileType lanProfileType, out string lanProfile)
        {
            lanProfile = "";
            string networkInterface = NetUtilVL.GetNetworkInterfaceName();
            string overrideFile = LanProfile.GetDir(lanProfileType) + "\\" + networkInterface + ".xml";
            if (File.Exists(overrideFile))
            {
                try
                {
                    StreamReader reader = new StreamReader(overrideFile);
                    lanProfile = reader.ReadToEnd().Replace("\t", "").Replace("\n", "").Replace("\r", "");
                    reader.Close();
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogType.Error, "Failed to read {0} lan profile from {1}: {2}", lanProfileType.ToString(), overrideFile, ex.Message);
                    return false;
                }
            }
            else
            {
                Logger.Log(Logger.LogType.Info, "{0} lan profile not available at {1}", lanProfileType.ToString(), overrideFile);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Applies the same embedded and write-protection checks as Import(bool). A non-empty
        /// string overwrites the UserDefined file for the current interface, which Import(false)
        /// then prefers. An empty string deletes that file, so Import(false) falls back to Create.
        /// lanProfile must not be null.
        /// </summary>
        public static bool SetStoredUserDefinedProfile(string lanProfile)
        {
            if (!MainStartup.IsEmbeddedDevice)
            {
                Logger.Log(Logger.LogType.Error, "User-defined lan profiles are only supported for embedded devices");
                return false;
            }

            if (MainStartup.SsdIsWriteProtected())
            {
                Logger.Log(Logger.LogType.Error, "User-defined lan profiles can only be set in extended configuration mode");
                return false;
            }

            string networkInterface = NetUtilVL.GetNetworkInterfaceName();
            string overrideDir = LanProfile.GetDir(LanProfileType.UserDefined);
            string overrideFile = overrideDir + "\\" + networkInterface + ".xml";

            if (lanProfile.Length > 0)
            {
                try
                {
                    StreamWriter writer = new StreamWriter(overrideFile);
                    writer.Write(lanProfile);
                    writer.Close();
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogType.Error, "Failed to write user-defined lan profile to {0}: {1}", overrideFile, ex.Message);
                    return false;
                }
            }
            else
            {
                try
                {
                    // File.Delete does not throw when the file is absent, so clearing a profile
                    // that was never stored still returns true.
                    File.Delete(overrideFile);
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogType.Error, "Failed to delete user-defined lan profile at {0}: {1}", overrideFile, ex.Message);
                    return false;
                }

            }

            return true;
        }

        /// <summary>
        /// UserDefined files sit directly in the application data directory, and Created and Active
        /// are subdirectories of it. Default, and any other value, maps to the configured LAN
        /// profile directory that ExportDefault writes to.
        /// </summary>
        public static string GetDir(LanProfileType lanProfileType)
        {
            if (lanProfileType == LanProfileType.UserDefined)
                return Config.GetApplicationDataDir();
            else if (lanProfileType == LanProfileType.Created)
                return Config.GetApplicationDataDir() + "\\Created";
            else if (lanProfileType == LanProfileType.Active)
                return Config.GetApplicationDataDir() + "\\Active";
            else
                return Config.GetLanProfileDir();
        }


    }
}
