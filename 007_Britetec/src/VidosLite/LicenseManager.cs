/*
 * Builds, once per process, a per-type count of the licenses this device holds, gathered from four
 * sources in a fixed order: hardware detection, Sentinel RMS keys in .rms files, encrypted legacy
 * .lic files decoded through native calls, and free licenses granted to recognized hardware. Each
 * source appends License records to one shared list, and InitLicenses then sums their counts per
 * type into the dictionary read by HasLicense and GetLicenseCount. GetInstance creates the
 * singleton and runs that initialisation on its first call; the counts are not rebuilt afterwards.
 * GetLicenseInfoLong and GetLicenseInfoShort render the same list grouped by type and identifier,
 * and GetSentinelRmsLicenses installs caller-supplied keys and reports which license each key
 * added.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Security.Principal;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Management;
using com.sntl.licensing;
using Britetec.Util;

namespace Britetec.VidosLite
{
    /// <summary>
    /// Singleton: the constructor is private and GetInstance is the only way to obtain an instance.
    /// </summary>
    public class LicenseManager
    {
        /// <summary>
        /// License type strings that are not in the constructor's lookup table map to Undefined,
        /// and their counts are summed under Undefined like any other type.
        /// </summary>
        public enum LicenseType
        {
            Undefined = 0,
            MonitorWall = 1,
            Vocs = 2,
            MatrixScreen = 3,
            IPMatrix = 4,
            BoschDevice = 5,
            Vcts = 6,
            Ctq = 7,
            BoschApprovedDevice = 8,
            MatrixKeyboard = 9,
            ServiceLogin = 10
        };

        /// <summary>
        /// One grant record from one source. Counts of all records of a type are summed regardless
        /// of their dates; StartDate and EndDate are only printed by GetLicenseInfoLong, where
        /// MinValue and MaxValue mean no bound.
        /// </summary>
        public class License
        {
            public string Identifier = "";
            public LicenseType Type = LicenseType.Undefined;
            public int Count = 0;
            public DateTime StartDate = DateTime.MinValue;
            public DateTime EndDate = DateTime.MaxValue;

            /// <summary>
            /// Dates keep their unbounded defaults unless the caller sets them afterwards, as the
            /// legacy parser does.
            /// </summary>
            public License(string identifier, LicenseType type, int count)
            {
                Identifier = identifier;
                Type = type;
                Count = count;
            }
        };

        public static bool NeedsAuthorization;
        public static bool IsAuthorized;

        /// <summary>
        /// Native export. The caller passes a pinned buffer and its capacity; the return value is
        /// used as the number of bytes written, and 0 is treated as failure.
        /// </summary>
        [DllImport("unmanaged.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt64 getInstallationCode(string uuid, string serialNumber, IntPtr installationCode, UInt64 installationCodeMaxLength);

        /// <summary>
        /// Native export taking the text of a .lic file plus the UUID, serial number and lock code
        /// from Config; it fills the pinned buffer with the binary record list parsed in
        /// InitLegacyLicenses and returns its length, 0 meaning failure.
        /// </summary>
        [DllImport("unmanaged.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt64 getLicenseSections(string base64CryptLicenseData, string uuid, string serialNumber, string lockCode, IntPtr licenseSections, UInt64 licenseSectionsMaxLength);

        /// <summary>
        /// Created lazily by GetInstance and kept for the rest of the process.
        /// </summary>
        private static LicenseManager s_licenseManager;
        /// <summary>
        /// Per-slot cache for HasLicense(int): m_licenseChecked marks a slot as computed and
        /// m_hasLicense holds the answer. Both arrays have 10 slots and line ids are folded onto
        /// them by modulo.
        /// </summary>
        private bool[] m_hasLicense = new bool[10];
        private bool[] m_licenseChecked = new bool[10];

        /// <summary>
        /// Every record from every source, in the order the sources ran; the two grouping methods
        /// and InitLicenses read it.
        /// </summary>
        private List<License> m_licenses = new List<License>();
        /// <summary>
        /// Sum of License.Count per type, filled once at the end of InitLicenses; a type with no
        /// records has no key.
        /// </summary>
        private Dictionary<LicenseType, int> m_licenseCount = new Dictionary<LicenseType, int>();
        /// <summary>
        /// Maps license type strings from legacy records and Sentinel feature names to the enum.
        /// </summary>
        private Dictionary<string, LicenseType> m_licenseTypes = new Dictionary<string, LicenseType>();

        /// <summary>
        /// Two strings each map to MonitorWall and to MatrixKeyboard, so records using either
        /// spelling add to the same count.
        /// </summary>
        private LicenseManager()
        {
            m_licenseTypes["MonitorWall"] = LicenseType.MonitorWall;
            m_licenseTypes["MVS_MWDisplay"] = LicenseType.MonitorWall;
            m_licenseTypes["Vocs"] = LicenseType.Vocs;
            m_licenseTypes["MatrixScreen"] = LicenseType.MatrixScreen;
            m_licenseTypes["IPMatrix"] = LicenseType.IPMatrix;
            m_licenseTypes["BoschDevice"] = LicenseType.BoschDevice;
            m_licenseTypes["Vcts"] = LicenseType.Vcts;
            m_licenseTypes["Ctq"] = LicenseType.Ctq;
            m_licenseTypes["BoschApprovedDevice"] = LicenseType.BoschApprovedDevice;
            m_licenseTypes["MatrixKeyboard"] = LicenseType.MatrixKeyboard;
            m_licenseTypes["VJD-KBD-X1"] = LicenseType.MatrixKeyboard;
            m_licenseTypes["ServiceLogin"] = LicenseType.ServiceLogin;
        }

        /// <summary>
        /// Exact, case-sensitive lookup with the dictionary's default string comparer; for example
        /// "vocs" does not match "Vocs" and yields Undefined.
        /// </summary>
        private LicenseType GetLicenseType(string type)
        {
            LicenseType licenseType;
            if (!m_licenseTypes.TryGetValue(type, out licenseType))
                licenseType = LicenseType.Undefined;
            return licenseType;
        }

        /// <summary>
        /// Order matters: InitSentinelRmsLicenses stores the LockCode config value that
        /// InitLegacyLicenses passes to the native decoder, and the free-license step inspects
        /// records added by the earlier steps.
        /// </summary>
        private void InitLicenses(string licenseDirectory)
        {
            InitHardwareRelatedLicenses();

            // The whole Sentinel RMS source is skipped when the VariantID config value is 1.
            if (Config.GetUInt32("VariantID", 0) != 1)
                InitSentinelRmsLicenses(licenseDirectory);

            InitLegacyLicenses(licenseDirectory);

            // Must be called last because it depends on the BoschDevice or
            // BoschApprovedDevice license.
            InitFreeLicenses();

            // Counts of the same type add up across sources, e.g. a free IPMatrix record of 32
            // plus an installed IPMatrix record of 16 gives 48.
            foreach (License license in m_licenses)
            {
                if (m_licenseCount.ContainsKey(license.Type))
                    m_licenseCount[license.Type] += license.Count;
                else
                    m_licenseCount[license.Type] = license.Count;
            }
        }

        /// <summary>
        /// Any one of three probes matching adds a single BoschDevice record with count 1, which
        /// InitFreeLicenses later uses to grant free licenses.
        /// </summary>
        private void InitHardwareRelatedLicenses()
        {
            // Verify that the device is vendor hardware.
            // Do not show device serial number in log file, to avoid exposing it to a potential attacker.
            string deviceSerialNumber = GetBIOSValue("Model");

            // The defaults stay in place if the registry read throws, for instance when a value is
            // not a string and the cast fails.
            string systemProductName = "unknown";
            string baseBoardManufacturer = "unknown";
            try
            {
                // Registry.GetValue returns the default when the value name is missing but null
                // when the key itself is missing, which the null checks below handle.
                systemProductName = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName", "unknown");
                baseBoardManufacturer = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardManufacturer", "unknown");
            }
            catch
            {
            }
            if (baseBoardManufacturer == null)
            {
                Logger.Log(Logger.LogType.Error, "baseBoardManufacturer is null.");
                baseBoardManufacturer = "unknown";
            }
            if (systemProductName == null)
            {
                Logger.Log(Logger.LogType.Error, "systemProductName is null.");
                systemProductName = "unknown";
            }

            // GetBIOSValue returns "" rather than null on failure, so the first test is safe to
            // call; note its prefix includes a trailing space while the other two do not.
            if (deviceSerialNumber.StartsWith("BOSCH ") || baseBoardManufacturer.StartsWith("BOSCH") || systemProductName.StartsWith("BOSCH"))
            {
                License bosch = new License("BoschDevice", LicenseType.BoschDevice, 1);
                m_licenses.Add(bosch);
            }
        }

        /// <summary>
        /// Runs after all other sources and adds up to three zero-or-more count records; a
        /// BoschDevice record takes precedence, and the approved-device branch runs only when there
        /// is none.
        /// </summary>
        private void InitFreeLicenses()
        {
            bool bHasBoschDeviceLicense = false;
            bool bHasBoschApprovedDeviceLicense = false;
            // A type flag is set if any earlier record has that type; duplicates make no
            // difference.
            foreach (License license in m_licenses)
                if (license.Type == LicenseType.BoschDevice)
                    bHasBoschDeviceLicense = true;
                else if (license.Type == LicenseType.BoschApprovedDevice)
                    bHasBoschApprovedDeviceLicense = true;

            // Add some free licenses for vendor hardware and approved 3rd party hardware.
            if (bHasBoschDeviceLicense)
            {
                // Variants not listed in the switch leave every free count at 0, yet the records
                // below are still added with count 0, so those types still appear in the license
                // info strings.
                uint variantId = Config.GetUInt32("VariantID", 0);

                int freeMonitorWallLicenses = 0;
                int freeMatrixLicenses = 0;
                int freeMatrixKeyboardLicenses = 0;
                switch ((VariantID)variantId)
                {
                    case VariantID.VIDEOJET_DECODER_8000_5i3:
                        freeMonitorWallLicenses = 2;
                        freeMatrixLicenses = 32;
                        freeMatrixKeyboardLicenses = 1;
                        break;
                    case VariantID.VIDEOJET_DECODER_7513_7i3:
                        freeMonitorWallLicenses = 2;
                        freeMatrixLicenses = 32;
                        freeMatrixKeyboardLicenses = 1;
                        break;
                    case VariantID.VIDEOJET_DECODER_7523_11i3:
                        freeMonitorWallLicenses = 4;
                        freeMatrixLicenses = 32;
                        freeMatrixKeyboardLicenses = 1;
                        break;
                    case VariantID.VIDEOJET_DECODER_7533_13i3:
                        freeMonitorWallLicenses = 4;
                        freeMatrixLicenses = 32;
                        freeMatrixKeyboardLicenses = 1;
                        break;
                    case VariantID.THIN_CLIENT:
                        freeMonitorWallLicenses = 1;
                        freeMatrixLicenses = 16;
                        freeMatrixKeyboardLicenses = 1;
                        break;
                    default:
                        break;
                }

                // Only variants with more than one free monitor wall license are capped; for
                // example a 4 becomes 1 when GetLicenseCount reports any Vcts license.
                if (freeMonitorWallLicenses > 1)
                {
                    // Grant only one free license for the monitor wall display role if the VCTS role is licensed.
                    if (GetLicenseCount(LicenseType.Vcts) > 0)
                        freeMonitorWallLicenses = 1;
                }

                // All free records use the identifier "BoschDevice", which is how
                // GetLicenseInfoShort sorts them into its hardware-bound section.
                License monitorWall = new License("BoschDevice", LicenseType.MonitorWall, freeMonitorWallLicenses);
                m_licenses.Add(monitorWall);

                License ipMatrix = new License("BoschDevice", LicenseType.IPMatrix, freeMatrixLicenses);
                m_licenses.Add(ipMatrix);

                // Add free Matrix Keyboard for vendor hardware
                License kbdMatrix = new License("BoschDevice", LicenseType.MatrixKeyboard, freeMatrixKeyboardLicenses);
                m_licenses.Add(kbdMatrix);
            }
            else if (bHasBoschApprovedDeviceLicense)
            {
                // Add some free licenses for approved 3rd party hardware.
                uint variantId = Config.GetUInt32("VariantID", 0);

                int freeMonitorWallLicenses = 0;
                int freeMatrixLicenses = 0;
                switch ((VariantID)variantId)
                {
                    case VariantID.THIN_CLIENT:
                        freeMonitorWallLicenses = 1;
                        freeMatrixLicenses = 16;
                        break;
                    default:
                        break;
                }

                if (freeMonitorWallLicenses > 1)
                {
                    // Grant only one free license for the monitor wall display role if the VCTS role is licensed.

                    if (GetLicenseCount(LicenseType.Vcts) > 0)
                        freeMonitorWallLicenses = 1;
                }

                License monitorWall = new License("BoschApprovedDevice", LicenseType.MonitorWall, freeMonitorWallLicenses);
                m_licenses.Add(monitorWall);

                License ipMatrix = new License("BoschApprovedDevice", LicenseType.IPMatrix, freeMatrixLicenses);
                m_licenses.Add(ipMatrix);
            }
        }

        /// <summary>
        /// First computes and stores the installation code, then decodes every *.lic file in the
        /// directory into License records; unreadable, empty or undecodable files are logged and
        /// skipped without stopping the others.
        /// </summary>
        private unsafe void InitLegacyLicenses(string licenseDirectory)
        {
            // Add legacy licenses from old lic format.

            byte[] installationCodeBuffer = new byte[4096];

            fixed (byte* installationCodePtr = installationCodeBuffer)
            {
                // The installation code is derived natively from the UUID and SerialNumber config
                // values.
                UInt64 installationCodeLength = LicenseManager.getInstallationCode(Config.GetString("UUID", ""), Config.GetString("SerialNumber", ""), (IntPtr)installationCodePtr, (UInt64)installationCodeBuffer.Length);
                if (installationCodeLength == 0)
                    Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Error, "Failed to get installation code");

                StringBuilder installationCode = new StringBuilder();

                // Each byte is widened to one char, so the code is treated as single-byte text; a
                // zero length stores an empty string.
                for (int i = 0; i < (int)installationCodeLength; ++i)
                    installationCode.Append((char)installationCodeBuffer[i]);

                // Stored before the directory is read, so it is available even when no license
                // files exist or the directory cannot be listed.
                Config.SetString("InstallationCode", installationCode.ToString(), true);
            }

            string[] fileNames = null;

            try
            {
                // A failure here ends the method, leaving only the stored installation code.
                fileNames = Directory.GetFiles(licenseDirectory, "*.lic");
            }
            catch (Exception e)
            {
                Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Error, "Failed to access license directory: {0}", e.Message);
                return;
            }

            if (fileNames != null)
            {
                foreach (string fileName in fileNames)
                {
                    string licenseData = "";

                    try
                    {
                        StreamReader inFile = new StreamReader(fileName);
                        licenseData = inFile.ReadToEnd();
                        inFile.Close();
                    }
                    catch (Exception e)
                    {
                        Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Error, "Failed to read legacy license data from {0}: {1}", fileName, e.Message);
                        continue;
                    }

                    if (licenseData == "")
                    {
                        Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Error, "Legacy license data {0} is empty", fileName);
                        continue;
                    }

                    // The decoded output capacity is the character count of the file text.
                    byte[] buffer = new byte[licenseData.Length];
                    fixed (byte* p = buffer)
                    {
                        UInt64 length = LicenseManager.getLicenseSections(licenseData, Config.GetString("UUID", ""), Config.GetString("SerialNumber", ""), Config.GetString("LockCode", ""), (IntPtr)p, (UInt64)buffer.Length);

                        // The pointer is only valid inside this fixed block; parsing below reads
                        // the managed array directly.
                        if (length == 0)
                        {
                            Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Error, "Failed to get legacy license sections from license data {0}", fileName);
                            continue;
                        }
                    }

                    // Fill license structure with decrypted license data.
                    int offset = 0;
                    // Layout, read in machine byte order by BitConverter: a UInt16 record count,
                    // then per record a UInt16 size, UInt16 count, UInt16 year plus byte month and
                    // day for the start, the same for the end, a UInt16 type length, the type
                    // bytes and padding.
                    UInt16 recordCount = BitConverter.ToUInt16(buffer, offset);
                    offset += 2;

                    // Bytes in a record's fixed fields after its size field (2+2+1+1+2+1+1+2), so
                    // the size field counts everything after itself.
                    const int recordSize = 12;

                    for (int i = 0; i < recordCount; ++i)
                    {
                        UInt16 recordSizeCheck = BitConverter.ToUInt16(buffer, offset);
                        offset += 2;
                        UInt16 count = BitConverter.ToUInt16(buffer, offset);
                        offset += 2;
                        UInt16 validFromYear = BitConverter.ToUInt16(buffer, offset);
                        offset += 2;
                        Byte validFromMonth = buffer[offset];
                        ++offset;
                        Byte validFromDay = buffer[offset];
                        ++offset;
                        UInt16 validUntilYear = BitConverter.ToUInt16(buffer, offset);
                        offset += 2;
                        Byte validUntilMonth = buffer[offset];
                        ++offset;
                        Byte validUntilDay = buffer[offset];
                        ++offset;
                        int typeLength = (int)BitConverter.ToUInt16(buffer, offset);
                        offset += 2;

                        StringBuilder type = new StringBuilder();
                        for (int j = 0; j < typeLength; ++j)
                            type.Append((char)buffer[offset + j]);
                        offset += typeLength;

                        // Skip any padding after null-terminated type string.
                        offset += recordSizeCheck - (recordSize + typeLength);

                        // The identifier is the file name with its directory and ".lic" removed,
                        // e.g. a path ending in \site1.lic gives "site1"; all records from one
                        // file share it.
                        License license = new License(fileName.Substring(fileName.LastIndexOf("\\") + 1).Replace(".lic", ""), GetLicenseType(type.ToString()), count);

                        // Year 0 and 65535 mean no bound; a date DateTime rejects, such as month
                        // 13 or a year above 9999, is also treated as unbounded.
                        if (validFromYear > 0 && validFromYear < 65535)
                        {
                            try
                            {
                                license.StartDate = new DateTime(validFromYear, validFromMonth, validFromDay);
                            }
                            catch
                            {
                                license.StartDate = DateTime.MinValue;
                            }
                        }

                        if (validUntilYear > 0 && validUntilYear < 65535)
                        {
                            try
                            {
                                license.EndDate = new DateTime(validUntilYear, validUntilMonth, validUntilDay);
                            }
                            catch
                            {
                                license.EndDate = DateTime.MaxValue;
                            }
                        }

                        // Logged once per record, so a file with three records logs three times.
                        Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Info, "Adding legacy license from \"{0}\"", fileName);

                        m_licenses.Add(license);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first element with that tag name anywhere in the document. InnerXml returns
        /// raw markup, so nested elements or escaped characters come back unparsed; on any failure
        /// tagValue stays "" and the result is false.
        /// </summary>
        private bool GetFirst(XmlDocument document, string tagName, out string tagValue)
        {
            tagValue = "";

            try
            {
                XmlNodeList nodeList = document.GetElementsByTagName(tagName);
                if (nodeList == null)
                    return false;
                if (nodeList.Count == 0)
                    return false;
                XmlNode node = nodeList[0];
                if (node == null)
                    return false;
                tagValue = node.InnerXml;
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Parses with int.TryParse, which accepts surrounding whitespace; "12" gives 12, while
        /// "abc" or a missing tag gives false with tagValue 0.
        /// </summary>
        private bool GetFirst(XmlDocument document, string tagName, out int tagValue)
        {
            tagValue = 0;
            string stringValue;

            if (!GetFirst(document, tagName, out stringValue))
                return false;

            if (!int.TryParse(stringValue, out tagValue))
                return false;

            return true;
        }

        /// <summary>
        /// On success both outputs are live and must be released with CloseSentinelRmsAppContext;
        /// on failure anything created is disposed and both outputs are null.
        /// </summary>
        private bool CreateSentinelRmsAppContext(out com.sntl.licensing.Attribute attrAppContext, out ApplicationContext appContext)
        {
            attrAppContext = null;
            appContext = null;

            Logger.Log(Logger.LogType.Info, "Creating Sentinel RMS application context");

            try
            {
                attrAppContext = new com.sntl.licensing.Attribute();
                // Sets the library's contact-server attribute to "no-net" before the context is
                // built from it.
                attrAppContext.set("appcontext_contact_server", "no-net");

                appContext = new ApplicationContext(attrAppContext);
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogType.Error, "Failed to create Sentinel RMS application context: {0}", e.Message);
                CloseSentinelRmsAppContext(ref attrAppContext, ref appContext);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Safe to call twice, since each disposed object is set to null through the ref
        /// parameters, and the caller's variables are cleared too.
        /// </summary>
        private void CloseSentinelRmsAppContext(ref com.sntl.licensing.Attribute attrAppContext, ref ApplicationContext appContext)
        {
            Logger.Log(Logger.LogType.Info, "Closing Sentinel RMS application context");

            try
            {
                if (attrAppContext != null)
                {
                    attrAppContext.Dispose();
                    attrAppContext = null;
                }

                if (appContext != null)
                {
                    appContext.Dispose();
                    appContext = null;
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogType.Error, "Failed to close Sentinel RMS application context: {0}", e.Message);
            }
        }

        /// <summary>
        /// Returns an empty dictionary if no LockCode is configured. Otherwise, keyed by the order
        /// id without dashes plus "_" plus the license hash (order "12-34" and hash "ab" give
        /// "1234_ab"), it maps each license to its product name and instance count.
        /// </summary>
        private void GetInstalledSentinelRmsLicenses(ApplicationContext appContext, out Dictionary<string, KeyValuePair<string, int>> licenses)
        {
            licenses = new Dictionary<string, KeyValuePair<string, int>>();

            string lockCode = Config.GetString("LockCode", "");
            if (lockCode == "")
                return;

            // There is no upper bound: feature indexes are walked until getInfo throws for one
            // past the last.
            for (int licenseProductIndex = 0; ; ++licenseProductIndex)
            {
                string query = String.Format("<?xml version=\"1.0\" encoding=\"UTF-8\"?><sentinelQuery query=\"featureInfo\" version=\"1.1\"/>");
                string attributes = String.Format("<?xml version=\"1.0\" encoding=\"UTF-8\"?><sentinelScope><feature index=\"{0}\"><name></name><version></version></feature></sentinelScope>", licenseProductIndex);
                string response = "";

                try
                {
                    response = appContext.getInfo(attributes, query);
                }
                catch 
                {
                    break;
                }

                XmlDocument responseDoc = new XmlDocument();
                // A malformed response throws out of this method, whereas parse errors in the
                // per-license query below are swallowed.
                responseDoc.LoadXml(response);

                string clLockInfo;
                if (!GetFirst(responseDoc, "clLockInfo", out clLockInfo))
                    continue;

                // Plain substring test: the feature is kept only if its lock info contains the
                // current lock code.
                if (clLockInfo.IndexOf(lockCode) < 0)
                    continue;

                string licenseProductName;
                if (!GetFirst(responseDoc, "featureName", out licenseProductName))
                    continue;

                // Every "VJD_" and "VJD-" is removed, e.g. "VJD_Vocs" becomes "Vocs", which
                // GetLicenseType maps.
                licenseProductName = licenseProductName.Replace("VJD_", "").Replace("VJD-", "");

                if (licenseProductName == "")
                    continue;

                int licenseCount = 0;

                // A missing or unparsable feature-level count skips the feature, and a count of 0
                // skips its license walk.
                if (!GetFirst(responseDoc, "numLicenses", out licenseCount))
                    continue;

                if (licenseCount > 0)
                {
                    int licenseIndex = 0;
                    // Like the outer loop, this ends only when getInfo throws for a license index
                    // past the last.
                    while (true)
                    {
                        query = String.Format("<?xml version=\"1.0\" encoding=\"UTF-8\"?><sentinelQuery query=\"licenseInfo\" version=\"1.1\"/>");
                        attributes = String.Format("<?xml version=\"1.0\" encoding=\"UTF-8\"?><sentinelScope><feature index=\"{0}\"><name></name><version></version></feature><license index=\"{1}\"><hash></hash></license></sentinelScope>", licenseProductIndex, licenseIndex);
                        response = "";

                        try
                        {
                            response = appContext.getInfo(attributes, query);
                        }
                        catch 
                        {
                            break;
                        }

                        try
                        {
                            XmlDocument responseDoc2 = new XmlDocument();
                            responseDoc2.LoadXml(response);

                            string licenseHash = "";

                            // Return values are ignored on purpose; missing tags leave "" or 0,
                            // and the filter below discards such licenses.
                            GetFirst(responseDoc2, "licenseHash", out licenseHash);

                            string emailOrderId = "";

                            GetFirst(responseDoc2, "eid", out emailOrderId);

                            int licenseInstanceCount = 0;

                            GetFirst(responseDoc2, "numLicenses", out licenseInstanceCount);

                            if (licenseHash != "" && emailOrderId != "" && licenseInstanceCount > 0)
                            {
                                string key = emailOrderId.Replace("-", "") + "_" + licenseHash;
                                // A repeated key overwrites the earlier entry, so each order/hash
                                // pair appears once.
                                licenses[key] = new KeyValuePair<string, int>(licenseProductName, licenseInstanceCount);
                            }
                        }
                        catch 
                        {
                        }

                        licenseIndex += 1;
                    }
                }
            }
        }

        /// <summary>
        /// Returns false only when the context cannot be created. Each key is installed between two
        /// snapshots, and the first id missing from the earlier snapshot is mapped to that key; a
        /// key that fails to install or adds no new id gets no entry. Nothing here changes the
        /// counts built at startup.
        /// </summary>
        public bool GetSentinelRmsLicenses(string licenseData, out Dictionary<string, string> licenses)
        {
            // String with newline separated license keys is expected in parameter licenseData.

            licenses = new Dictionary<string, string>();

            com.sntl.licensing.Attribute attrAppContext;
            ApplicationContext appContext;

            if (!CreateSentinelRmsAppContext(out attrAppContext, out appContext))
                return false;

            // Handles both "\r\n" and "\n" line endings; blank and whitespace-only lines are
            // skipped.
            string[] licenseKeys = licenseData.Replace("\r", "").Split('\n');

            foreach (string licenseKey in licenseKeys)
            {
                string key = licenseKey.Trim();

                if (key == "")
                {
                    // skip
                    continue;
                }

                Dictionary<string, KeyValuePair<string, int>> oldLicenses;
                // Taken per key so that licenses added by earlier keys in the same call count as
                // already installed.
                GetInstalledSentinelRmsLicenses(appContext, out oldLicenses);

                try
                {
                    appContext.install(key);
                }
                catch (Exception e)
                {
                    Logger.Log(Logger.LogType.Error, "Failed to install Sentinel RMS license: {0}", e.Message);
                    continue;
                }

                Dictionary<string, KeyValuePair<string, int>> newLicenses;
                GetInstalledSentinelRmsLicenses(appContext, out newLicenses);

                foreach (string id in newLicenses.Keys)
                {
                    if (oldLicenses.ContainsKey(id))
                        continue;

                    licenses[id] = key;
                    break;
                }
            }

            CloseSentinelRmsAppContext(ref attrAppContext, ref appContext);

            return true;
        }

        /// <summary>
        /// Reads the lock code first and stores it in Config; without a non-empty lock code nothing
        /// is installed or added, and the context is just closed. Otherwise every *.rms file is
        /// installed, then all licenses matching the lock code become License records.
        /// </summary>
        private void InitSentinelRmsLicenses(string licenseDirectory)
        {
            // At startup, try to delete the license file Sentinel may have left behind, with no harm if that does not work.
            try
            {
                // Relative path, resolved against the process's current directory.
                if (File.Exists("lservrc"))
                    File.Delete("lservrc");
            }
            catch
            {
            }

            com.sntl.licensing.Attribute attrAppContext;
            ApplicationContext appContext;

            if (!CreateSentinelRmsAppContext(out attrAppContext, out appContext))
                return;

            bool sentinelFailure = false;
            string lockCode = "";

            try
            {
                Logger.Log(Logger.LogType.Info, "Retrieving Sentinel RMS lock code");

                string query = String.Format("<?xml version=\"1.0\" encoding=\"UTF-8\"?><sentinelQuery query=\"lockCodeInfo\" version=\"1.0\"/>");
                string attributes = String.Format("<?xml version=\"1.0\" encoding=\"UTF-8\"?><sentinelScope><lockSelector>0x2010</lockSelector></sentinelScope>");
                string response = appContext.getInfo(attributes, query);

                XmlDocument responseDoc = new XmlDocument();
                responseDoc.LoadXml(response);

                // A missing value tag and an empty value both count as failure.
                if (GetFirst(responseDoc, "value", out lockCode))
                {
                    if (lockCode == "")
                    {
                        Logger.Log(Logger.LogType.Error, "Sentinel RMS lock code is empty");
                        sentinelFailure = true;
                    }
                }
                else
                {
                    Logger.Log(Logger.LogType.Error, "Sentinel RMS lock code not found in response \"{0}\"", responseDoc.InnerXml.Replace("\r", "").Replace("\n", ""));
                    sentinelFailure = true;
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogType.Error, "Failed to query Sentinel RMS lock code: {0}", e.Message);
                sentinelFailure = true;
            }

            if (!sentinelFailure)
            {
                Logger.Log(Logger.LogType.Info, "Sentinel RMS lock code is \"{0}\"", lockCode);

                // InitLegacyLicenses also passes this value to the native decoder after this
                // method returns.
                Config.SetString("LockCode", lockCode, true); // required for next step

                string[] fileNames = null;

                try
                {
                    // A failure leaves fileNames null; the install loop is then skipped, but
                    // licenses already present are still collected below.
                    fileNames = Directory.GetFiles(licenseDirectory, "*.rms");
                }
                catch (Exception e)
                {
                    Logger.Log(Logger.LogType.Error, "Failed to get Sentinel RMS license filenames: {0}", e.Message);
                }

                Dictionary<string, KeyValuePair<string, int>> existingLicenses;
                GetInstalledSentinelRmsLicenses(appContext, out existingLicenses);

                // Licenses present before any file is installed are only logged, not removed, and
                // are still added as records below.
                if (existingLicenses.Count > 0)
                {
                    Logger.Log(Logger.LogType.Warning, "Unexpected number of Sentinel RMS licenses at startup: {0}", existingLicenses.Count);

                    foreach (string key in existingLicenses.Keys)
                        Logger.Log(Logger.LogType.Info, "Unexpected Sentinel RMS license with key \"{0}\", type {1}, count {2}", key, GetLicenseType(existingLicenses[key].Key).ToString(), existingLicenses[key].Value);
                }

                if (fileNames != null)
                {
                    foreach (string fileName in fileNames)
                    {
                        string licenseData = "";

                        try
                        {
                            StreamReader inFile = new StreamReader(fileName);
                            licenseData = inFile.ReadToEnd();
                            inFile.Close();
                        }
                        catch (Exception e)
                        {
                            Logger.Log(Logger.LogType.Error, "Failed to read Sentinel RMS license data from {0}: {1}", fileName, e.Message);
                            continue;
                        }

                        Logger.Log(Logger.LogType.Info, "Adding Sentinel RMS license from \"{0}\"", fileName);

                        try
                        {
                            // The whole file content is installed as one license string; a failure
                            // is logged and the remaining files are still tried.
                            appContext.install(licenseData);
                        }
                        catch (Exception e)
                        {
                            Logger.Log(Logger.LogType.Error, "Failed to add Sentinel RMS license from \"{0}\": {1}", fileName, e.Message);
                        }
                    }
                }

                Dictionary<string, KeyValuePair<string, int>> licenses;
                GetInstalledSentinelRmsLicenses(appContext, out licenses);

                foreach (string key in licenses.Keys)
                {
                    // The identifier is the order/hash key, and an unrecognized product name
                    // yields Undefined with its count.
                    License license = new License(key, GetLicenseType(licenses[key].Key), licenses[key].Value);

                    Logger.Log(Logger.LogType.Info, "Adding Sentinel RMS license with key \"{0}\", type {1}, count {2}", key, license.Type.ToString(), license.Count);

                    m_licenses.Add(license);
                }
            }

            CloseSentinelRmsAppContext(ref attrAppContext, ref appContext);
        }

        // Get the license manager singleton object.
        public static LicenseManager GetInstance()
        {
            // The first call constructs the object and loads all licenses from the configuration
            // directory; later calls return that same object without re-reading anything.
            if (s_licenseManager == null)
            {
                s_licenseManager = new LicenseManager();
                s_licenseManager.InitLicenses(Config.GetConfDir());
            }
            return s_licenseManager;
        }

        // Get if a monitor wall license is available for the given line id.
        public bool HasLicense(int lineId)
        {
            int index = Math.Abs(lineId) % m_licenseChecked.Length;

            // Once computed, a slot's answer is kept for the lifetime of the singleton.
            if (m_licenseChecked[index])
                return m_hasLicense[index];

            // The slot number is passed as the one-based index, so slot 3 is true when the
            // MonitorWall total is at least 3.
            m_hasLicense[index] = HasLicense(LicenseType.MonitorWall, index);
            m_licenseChecked[index] = true;

            return m_hasLicense[index];
        }

        // Get if a license of type "licenseType" is available for the given one-based index.
        public bool HasLicense(LicenseType licenseType, int oneBasedIndex)
        {
            int count;
            // Example: with a total of 2, index 2 gives true and index 3 false; a type with no
            // records gives false.
            if (m_licenseCount.TryGetValue(licenseType, out count))
                return count >= oneBasedIndex;

            return false;
        }

        // Get the number of available licenses for license type "licenseType".
        public int GetLicenseCount(LicenseType licenseType)
        {
            int count;
            if (m_licenseCount.TryGetValue(licenseType, out count))
                return count;

            return 0;
        }

        /// <summary>
        /// Types appear in enum value order and identifiers in default string order, e.g.
        /// "MonitorWall license [license identifier BoschDevice (count 2)]; IPMatrix license
        /// [license identifier BoschDevice (count 32), license identifier site1 (count 4)], total
        /// count 36".
        /// </summary>
        public string GetLicenseInfoLong()
        {
            SortedDictionary<LicenseType, SortedDictionary<string, List<License>>> sortedLicenses = GetSortedLicenses();

            StringBuilder stringBuilder = new StringBuilder();

            bool first = true;

            foreach (LicenseType type in sortedLicenses.Keys)
            {
                if (first)
                    first = false;
                else
                    stringBuilder.Append("; ");

                stringBuilder.AppendFormat("{0} license [", type.ToString());

                int licenseAmount = 0;

                SortedDictionary<string, List<License>> licenseIdToLicensesMap = sortedLicenses[type];

                bool insertLicenseSeparator = true;
                int licenseCount = 0;

                foreach (List<License> idLicenses in licenseIdToLicensesMap.Values)
                {
                    foreach (License idLicense in idLicenses)
                    {
                        if (insertLicenseSeparator)
                            insertLicenseSeparator = false;
                        else
                            stringBuilder.Append(", ");

                        stringBuilder.AppendFormat("license identifier {0} (count {1}", idLicense.Identifier, idLicense.Count);

                        // Bounds left at their unbounded defaults are omitted; the others print as
                        // yyyy-MM-dd.
                        if (idLicense.StartDate != DateTime.MinValue)
                            stringBuilder.AppendFormat(", start {0}", idLicense.StartDate.ToString("yyyy-MM-dd"));
                        if (idLicense.EndDate != DateTime.MaxValue)
                            stringBuilder.AppendFormat(", end {0}", idLicense.EndDate.ToString("yyyy-MM-dd"));

                        stringBuilder.Append(")");

                        ++licenseCount;
                        licenseAmount += idLicense.Count;
                    }
                }

                stringBuilder.Append("]");

                // The total is only printed when the type has more than one record.
                if (licenseCount > 1)
                    stringBuilder.AppendFormat(", total count {0}", licenseAmount);
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Two sections joined by "|": records with the identifier "BoschDevice" first, then all
        /// other identifiers. For example, free decoder licenses give "Hardware-bound licenses: 2x
        /// MonitorWall; 32x IPMatrix; 1x BoschDevice; 1x MatrixKeyboard" followed by any installed
        /// section.
        /// </summary>
        public string GetLicenseInfoShort()
        {
            SortedDictionary<LicenseType, SortedDictionary<string, List<License>>> sortedLicenses = GetSortedLicenses();

            StringBuilder stringBuilder = new StringBuilder();

            bool first = true;

            // Add hardware-bound licenses.
            foreach (LicenseType type in sortedLicenses.Keys)
            {
                int licenseAmount = 0;

                foreach (string identifier in sortedLicenses[type].Keys)
                {
                    // Only the "BoschDevice" identifier qualifies, so this section has at most one
                    // entry per type, summing all records under that identifier.
                    if (identifier == "BoschDevice")
                    {
                        if (first)
                        {
                            stringBuilder.Append("Hardware-bound licenses: ");
                            first = false;
                        }
                        else
                            stringBuilder.Append("; ");

                        List<License> idLicenses = sortedLicenses[type][identifier];

                        foreach (License idLicense in idLicenses)
                            licenseAmount += idLicense.Count;

                        stringBuilder.AppendFormat("{0}x {1}", licenseAmount, type.ToString());
                    }
                }
            }

            // Add installed licenses.
            first = true;

            foreach (LicenseType type in sortedLicenses.Keys)
            {
                int licenseAmount = 0;

                foreach (string identifier in sortedLicenses[type].Keys)
                {
                    if (identifier != "BoschDevice")
                    {
                        if (first)
                        {
                            // The "|" separator is written only when the hardware-bound section
                            // produced text; an empty result means no records at all.
                            if (stringBuilder.Length > 0)
                                stringBuilder.Append("|");
                            stringBuilder.Append("Installed licenses: ");
                            first = false;
                        }
                        else
                            stringBuilder.Append("; ");

                        List<License> idLicenses = sortedLicenses[type][identifier];

                        foreach (License idLicense in idLicenses)
                            licenseAmount += idLicense.Count;

                        stringBuilder.AppendFormat("{0}x {1}", licenseAmount, type.ToString());
                    }
                }
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Builds a fresh grouping on every call: type, then identifier, then records in list
        /// order. The lists hold the same License objects as m_licenses, so changing one here
        /// changes the stored record.
        /// </summary>
        private SortedDictionary<LicenseType, SortedDictionary<string, List<License>>> GetSortedLicenses()
        {
            SortedDictionary<LicenseType, SortedDictionary<string, List<License>>> sortedLicenses = new SortedDictionary<LicenseType, SortedDictionary<string, List<License>>>();

            foreach (License license in m_licenses)
            {
                SortedDictionary<string, List<License>> typeGroup = null;

                if (!sortedLicenses.TryGetValue(license.Type, out typeGroup))
                {
                    typeGroup = new SortedDictionary<string, List<License>>();
                    sortedLicenses[license.Type] = typeGroup;
                }

                List<License> identifierGroup = null;

                if (!typeGroup.TryGetValue(license.Identifier, out identifierGroup))
                {
                    identifierGroup = new List<License>();
                    typeGroup[license.Identifier] = identifierGroup;
                }

                identifierGroup.Add(license);
            }

            return sortedLicenses;
        }

        // Get a value from the BIOS.
        public static string GetBIOSValue(string key)
        {
            // Despite the method's name, it queries the WMI Win32_ComputerSystem class and returns
            // the property from the last instance enumerated; a missing or null property, a failed
            // query, or no instances at all yields "".
            string retVal = "";

            try
            {
                // The query fetches every property; only the requested key is read.
                ManagementObjectSearcher OMOS = new ManagementObjectSearcher("SELECT * FROM Win32_COMPUTERSYSTEM");
                foreach (ManagementObject OMBO in OMOS.Get())
                {
                    retVal = OMBO[key].ToString();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogType.Error, "LicenseManager.GetBIOSValue: " + ex.Message);
                return "";
            }

            return retVal;
        }
    }
}
