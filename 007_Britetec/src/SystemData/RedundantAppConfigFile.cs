/*
 * Keeps an XML configuration whose root element is config in memory. It stores that configuration
 * on disk as Base64 text of AES-encrypted data, with a ring of numbered .bak copies beside it.
 * Init must run first: it reads and decrypts the main file, falls back to the newest valid backup,
 * then to legacy formats, and finally to an empty config, before it loads the result into the
 * shared XmlDocument. The element accessors read and change that document under m_mutex, and every
 * change calls RequestFlush, which starts a one-second timer whose handler calls Flush. Flush
 * copies the file on disk to the next backup slot, then writes the new encrypted content and
 * verifies it.
 */
using System;
using System.Timers;
using System.Xml;
using System.IO;
using System.Windows.Forms;
using System.Text;
using System.Security.Cryptography;
using System.Management;
using System.Collections.Generic;
using System.Diagnostics;


namespace Britetec.SystemData
{
    /// <summary>
    /// This class implements XML specific logic for file based permanent storage.
    /// The content is stored encrypted and kept in a ring of backup files.
    /// </summary>
    public class RedundantAppConfigFile
    {
        #region Members
        /// <summary>
        /// In-memory configuration. SetContent replaces it as a whole, and the path accessors read
        /// or change it only while holding m_mutex.
        /// </summary>
        private XmlDocument m_xmlConfig = null;
        /// <summary>
        /// Guards m_xmlConfig, the recovery in Init and the file writes in Flush. The timer thread
        /// takes it through Flush.
        /// </summary>
        protected object m_mutex = new object();

        /// <summary>
        /// Encrypt creates it on first use and reuses it for every salt and IV.
        /// </summary>
        private RNGCryptoServiceProvider m_randomNumberGenerator = null;
        /// <summary>
        /// Repeating XOR key used by Crypt, which only ReadCryptLegacy calls.
        /// </summary>
        private byte[] m_cryptionKeys = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }; // key placeholder

        /// <summary>
        /// RequestFlush sets it, and Flush clears it only after WriteCrypt has verified the write,
        /// so a failed write stays pending.
        /// </summary>
        private bool m_flushRequested = false;
        /// <summary>
        /// Next ring slot for BackupContent. It starts at 0 for each instance, so the first backup
        /// after a start overwrites slot .00.
        /// </summary>
        private int m_backupIndex = 0;
        /// <summary>
        /// Ring size. The constructor sets it to 100, giving slots .00 to .99, and CreateEmptyFile
        /// deletes that many slots.
        /// </summary>
        private int m_maxNumBackups = 0;
        /// <summary>
        /// Delays writes. The first RequestFlush starts it, and later requests while it runs do not
        /// restart it, so all changes within one interval end in a single Flush.
        /// </summary>
        private System.Timers.Timer m_timer = new System.Timers.Timer();
        /// <summary>
        /// ReadCrypt and WriteCrypt read this field. TryRestoreFromLegacyFileContent swaps it for
        /// one read and then restores it.
        /// </summary>
        private string m_passPhrase = ""; // used for encryption
        /// <summary>
        /// Full path of the main file. It stays empty until Init finishes recovery, and Flush and
        /// BackupContent use it as their target.
        /// </summary>
        private string m_fileName = "";
        #endregion

        #region Construction / Destruction
        /// <summary>
        /// Default constructor.
        /// </summary>
        public RedundantAppConfigFile()
        {
            m_maxNumBackups = 100;
        }
        #endregion
        #region User Methods

        /// <summary>
        /// Loads the config file, restoring it from a backup or a legacy file if it is not valid.
        /// </summary>
        /// <param name="directoryName">Directory of the config file.</param>
        /// <param name="fileNameWithoutDirectory">Name of the config file.</param>
        /// <param name="passPhrase">Pass phrase used for encryption.</param>
        /// <returns>true if the config could be loaded, otherwise false</returns>
        public bool Init(string directoryName, string fileNameWithoutDirectory, string passPhrase)
        {
            // The whole recovery runs under the lock, so no flush can touch the files in the
            // meantime.
            lock (m_mutex)
            {
                // Joined with a backslash; later helpers split paths at the last backslash to find
                // the directory again.
                string fileName = directoryName + "\\" + fileNameWithoutDirectory;

                // Resets the attributes of every .xml file in the directory first, so that
                // read-only or hidden files do not block the overwrites and deletes done during
                // recovery.
                CheckAndFixPermissions(directoryName, "*.xml");

                m_passPhrase = passPhrase;

                string fileContent = "";
                // ReadCrypt returns the decrypted XML; fileContent receives the raw Base64 text.
                string decryptedContent = ReadCrypt(fileName, ref fileContent, false);
                // Content is valid when it parses as XML with root element config. A missing or
                // undecryptable file gives an empty string, which fails here.
                if (!IsValidFileContent(decryptedContent))
                {
                    
                    // 1a. we couldn't find a valid config file so check the directory for old backup versions and fix it
                    if (!RestoreFileContent(directoryName, fileNameWithoutDirectory))
                    {
                        // 1b. Let's look for an old config file to migrate
                        TryRestoreFromLegacyFileContent(fileName, ref fileContent, ref decryptedContent);
                    }

                    // As the config file content could have changes in some cases, we have to fetch it again
                    decryptedContent = ReadCrypt(fileName, ref fileContent, false);

                    // in the worst case we create a new empty file
                    if (!IsValidFileContent(decryptedContent))
                    {							  
                        Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Warning, "Configuration is still not valid");
                        // Last resort. CreateEmptyFile also deletes every backup slot, so earlier
                        // backups are lost at this point.
                        if (!CreateEmptyFile(fileName))
                        {
                            Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Error, "Failed to initialize config");
                            return false;
                        }

                        // fetch the new config again
                        decryptedContent = ReadCrypt(fileName, ref fileContent, false);
                    }
                }

                // Set only after recovery, because BackupContent and Flush write to this path.
                m_fileName = fileName;

                // Loads the final text into m_xmlConfig. This also replaces the empty document
                // that CreateEmptyFile may have left there.
                if (!SetContent(decryptedContent))
                    return false;

                // The handler is attached only after a successful load; RequestFlush starts the
                // timer later.
                m_timer.Elapsed += new System.Timers.ElapsedEventHandler(this.Timer_Elapsed);
                m_timer.Interval = 1000;
            }

            return true;
        }

        /// <summary>
        /// Sets every file in path that matches pattern to FileAttributes.Normal, which clears
        /// flags such as ReadOnly or Hidden and also Archive. A missing directory is skipped. Any
        /// exception ends the loop and is only logged, so files later in the list keep their
        /// attributes.
        /// </summary>
        private void CheckAndFixPermissions(string path, string pattern)
        {
            if (!Directory.Exists(path))
                return;

            try
            {
                DirectoryInfo dir = new DirectoryInfo(path);
                FileInfo[] files = dir.GetFiles(pattern);

                foreach (var file in files)
                {
                    if (file.Attributes != FileAttributes.Normal)
                        file.Attributes = FileAttributes.Normal;
                }
            }
            catch (Exception e)
            {
                Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Error, "Failed to check and fix permissions: {0}", e.Message);
            }
        }
        /// <summary>
        /// Returns the serial number of the system enclosure or the BIOS, or "NoSerialNumber" if none is found.
        /// Only used as the former key to decrypt legacy config files.
        /// </summary>
        /// <returns></returns>
        private static string GetSerialNumber_Faulty()
        {
            string result = "";
            // Queries the enclosure first and the BIOS only when the enclosure gives no non-null
            // SerialNumber. WMI errors fall through to the next class.
            List<string> queryItems = new List<string>();
            queryItems.Add("Win32_SystemEnclosure");
            queryItems.Add("Win32_BIOS");

            foreach (var item in queryItems)
            {
                try
                {
                    ObjectQuery objectQuery = new ObjectQuery("SELECT * FROM " + item);
                    ManagementObjectSearcher seacher = new ManagementObjectSearcher(objectQuery);

                    foreach (ManagementObject entry in seacher.Get())
                    {
                        if (entry["SerialNumber"] != null)
                        {
                            result = entry["SerialNumber"].ToString();
                            // break leaves only the inner loop; the check below stops the outer
                            // one.
                            break;
                        }
                    }
                }
                catch
                {
                    // try next
                }

                if (result != "")
                {
                    break;
                }
            }

            // Fixed fallback, so the method never returns an empty string.
            if (result == "")
                result = "NoSerialNumber";

            return result;
        }

        /// <summary>
        /// Parses into a throwaway document, so a check never alters m_xmlConfig. The root name
        /// comparison is case-sensitive, and any parse error, including one on an empty string,
        /// gives false.
        /// </summary>
        protected bool IsValidFileContent(string text)
        {
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(text);
                if (xmlDocument.DocumentElement.Name == "config")
                    return true;
            }
            catch
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// The mutators call it inside m_mutex. The condition also restarts the timer when a flush
        /// is still pending but the timer is stopped, as after a Flush whose write failed.
        /// </summary>
        public void RequestFlush()
        {
            if (!m_flushRequested || !m_timer.Enabled)
            {
                Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Debug, "Initiating file flush");
                m_flushRequested = true;
                m_timer.Start();
            }
        }

        /// <summary>
        /// Runs on the timer thread through Timer_Elapsed and may also be called directly. Stopping
        /// the timer first keeps its default AutoReset from firing it again.
        /// </summary>
        public void Flush()
        {
            lock (m_mutex)
            {
                m_timer.Stop();

                if (m_flushRequested)
                {
                    // The file still holds the last flushed content here, so the backup receives
                    // the previous version and the new one is written afterwards. A failed backup
                    // does not stop the write.
                    BackupContent(3);
                    // Makes up to three write attempts. On failure the flag stays set, so the next
                    // RequestFlush tries again.
                    if (WriteCrypt(m_fileName, this.GetContent(), 3))
                        m_flushRequested = false;
                }
            }
        }

        /// <summary>
        /// For the main file and for every .bak in its directory whose path contains the main file
        /// name, writes the decrypted text to a sibling file with .xml appended; for example,
        /// app.cfg.03.bak becomes app.cfg.03.bak.xml.
        /// </summary>
        private void DecryptAllFiles(string redundantFileName)
        {
            // redundantFileName must contain a backslash; otherwise nameIndex is 0 and the
            // Substring below gets length -1 and throws.
            int nameIndex = redundantFileName.LastIndexOf("\\") + 1;

            // search in all files first
            string directoryName = redundantFileName.Substring(0, nameIndex - 1);
            string[] backupFiles = Directory.GetFiles(directoryName, "*.bak");
            List<string> files = new List<string>(backupFiles);
            files.Add(redundantFileName);
            string substring = redundantFileName.Substring(nameIndex);
            foreach (string backupFile in files)
            {
                if (backupFile.IndexOf(substring) >= 0)
                {
                    string fileContent = "";
                    // An undecryptable file still produces a .xml file, holding only a line break.
                    string text = ReadCrypt(backupFile, ref fileContent, false);
                    // for testing purpose, write out decrypted files
                    try
                    {
                        StreamWriter decryptedWriter = new StreamWriter(backupFile + ".xml");
                        decryptedWriter.WriteLine(text);
                        decryptedWriter.Close();
                    }
                    catch (Exception e)
                    {
                        Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Error, "Failed to decrypt file {0}: {1}", backupFile, e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the decrypted text, or an empty string when the file is missing, empty,
        /// unreadable or cannot be decrypted. fileContent receives the raw Base64 text, or an empty
        /// string, so callers can also inspect the undecrypted form.
        /// </summary>
        private string ReadCrypt(string fileName, ref string fileContent, bool useRijndaelDecryption = false)
        {
            fileContent = "";
            if (File.Exists(fileName))
            {
                string text = "";
                try
                {
                    StreamReader reader = new StreamReader(fileName);
                    text = reader.ReadToEnd();
                    reader.Close();

                    fileContent = text;

                    // Decrypt catches its own errors and returns an empty string, so a wrong key
                    // never reaches the catch below.
                    if (text != "")
                        return Decrypt(text, m_passPhrase, useRijndaelDecryption);
                }
                catch
                { 
                }            
            }
            return "";
        }

        /// <summary>
        /// Use this method only to restore the legacy file content.
        /// The legacy file is either plain XML or crypted with the legacy key.
        /// </summary>
        /// <param name="fileName">Name of the legacy file.</param>
        /// <param name="fileContent">Receives the raw file content.</param>
        /// <returns>The decrypted file content.</returns>
        protected string ReadCryptLegacy(string fileName, ref string fileContent)
        {
            fileContent = "";
            if (File.Exists(fileName))
            {
                byte[] bytes = null;
                FileStream stream = null;
                try
                {
                    stream = File.OpenRead(fileName);
                    BinaryReader reader = new BinaryReader(stream);
                    bytes = reader.ReadBytes((int)reader.BaseStream.Length);
                    reader.Close();
                }
                catch
                {
                }
                if (stream != null)
                    stream.Dispose();
                if (bytes != null)
                {
                    Encoding encoder = Encoding.UTF8;
                    // fileContent must be taken before Crypt runs, because Crypt XORs the array in
                    // place. This raw text lets the caller accept a legacy file that is plain XML.
                    fileContent = encoder.GetString(bytes);

                    byte[] text = Crypt(bytes);
                    // bytes now holds the XOR result, because Crypt changed the array in place.
                    return encoder.GetString(bytes);
                }
            }
            return "";
        }

        /// <summary>
        /// Writes the encrypted text, then verifies it by reading the file back and decrypting it.
        /// On a mismatch it recurses with one trial fewer, so 3 gives up to three attempts (3, 2,
        /// 1), and a call with 0 returns false. Write exceptions are swallowed because the
        /// read-back detects them.
        /// </summary>
        protected bool WriteCrypt(string fileName, string plainText, int numRemainingTrials)
        {
            if (numRemainingTrials == 0)
                return false;

            --numRemainingTrials;

            // Encrypt returns an empty string on failure. The read-back then fails, unless
            // plainText itself is empty.
            string encryptedText = Encrypt(plainText, m_passPhrase);

            try
            {
                StreamWriter writer = new StreamWriter(fileName);
                writer.Write(encryptedText);
                writer.Flush();
                writer.Close();
            }
            catch
            {
            }

            // check write success by decryption
            string fileContent = "";
            string decryptedText = ReadCrypt(fileName, ref fileContent, false);
            if (decryptedText != plainText)
            {
                if (!WriteCrypt(fileName, plainText, numRemainingTrials))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Copies the main file into the current ring slot. The index advances before the copy, so
        /// a failed copy still moves the ring on. For example, index 7 writes name.07.bak and sets
        /// the index to 8, and at 99 the next index is 0. Each copy is decrypted and checked; an
        /// invalid copy leads to a retry in the next slot, with at most numRemainingTrials copies
        /// in total.
        /// </summary>
        private bool BackupContent(int numRemainingTrials)
        {
            if (numRemainingTrials == 0)
                return false;

            --numRemainingTrials;

            // Use a ring buffer of backup files and copy current to that
            // The current file can be taken over as a backup as is, because WriteCrypt tested the
            // written content before and decrypted it successfully to compare it to the input plainText.
            // Due to this there is no reason to test it again.
            string backupFileName = m_fileName + String.Format(".{0:D02}.bak", m_backupIndex);
            m_backupIndex = (m_backupIndex + 1) % m_maxNumBackups;
            try
            {
                File.Copy(m_fileName, backupFileName, true);
            }
            catch (Exception e)
            {
                Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Error, "Failed to backup config to {0}: {1}", backupFileName, e.Message);
                return false;
            }

            string fileContent = "";
            string text = ReadCrypt(backupFileName, ref fileContent, false);

            if (!IsValidFileContent(text))
            {
                Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Error, "Config backup is corrupt, trying again to create backup");

                if (!BackupContent(numRemainingTrials))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Finds the name*.bak files whose last dot-separated part before .bak is an integer. It
        /// orders them by last write time and copies the newest one that decrypts to a valid config
        /// over the main file. Returns false when no file qualifies or when any I/O call throws.
        /// </summary>
        private bool RestoreFileContent(string directoryName, string fileNameWithoutDirectory)
        {
            bool result = false;

            try
            {
                // Search files in directory by own prefix and declared suffix
                SortedDictionary<DateTime, string> fileCandidates = new SortedDictionary<DateTime, string>();
                string[] candidateNames = System.IO.Directory.GetFiles(directoryName, fileNameWithoutDirectory + "*.bak");

                // Sort all checkable file candidates by their last write time
                foreach (string candidate in candidateNames)
                {
                    string subCandidate = candidate.Replace(".bak", "");

                    if (subCandidate.IndexOf(".") < 0)
                    {
                        continue;
                    }

                    var candidateParts = subCandidate.Split('.');
                    int indexAsInt;

                    // ignore all file names whose postfix is not an int
                    if (Int32.TryParse(candidateParts[candidateParts.Length - 1], out indexAsInt))
                    {
                        // Candidates with identical write times share one key, and the one listed
                        // later replaces the earlier one.
                        fileCandidates[System.IO.File.GetLastWriteTimeUtc(candidate)] = candidate;
                    }
                }

                List<DateTime> candidateKeys = new List<DateTime>(fileCandidates.Keys);

                // start from latest in reversed order
                for (var i = candidateKeys.Count - 1; i >= 0; --i)
                {
                    DateTime candidateTime = candidateKeys[i];

                    string fileContent = "";
                    string encryptedFileContent = ReadCrypt(fileCandidates[candidateTime], ref fileContent, false);
                    if (IsValidFileContent(encryptedFileContent))
                    {
                        Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Info, "Restoring file content from {0}", fileCandidates[candidateTime]);
                        // The backup is copied unchanged, because it already uses the current
                        // encryption and passphrase.
                        System.IO.File.Copy(fileCandidates[candidateTime], directoryName + "\\" + fileNameWithoutDirectory, true);

                        result = true;
                        break;
                    }
                }

                if (!result)
                    Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Warning, "Failed to restore file content, no suitable backup file found");
            }
            catch (Exception e)
            {
                Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Error, "Failed to restore file content: {0}", e.Message);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Init calls this when neither the main file nor any backup is valid. It tries, in order:
        /// the main file in the Rijndael layout with the current passphrase; the same read with
        /// GetSerialNumber_Faulty as passphrase; and AppConfig.xml in the same directory, read
        /// through ReadCryptLegacy either as XOR data or as plain XML. The first success goes to
        /// ReplaceLegacyFiles, which rewrites it in the current AES format.
        /// </summary>
        protected void TryRestoreFromLegacyFileContent(string fileName, ref string encryptedText, ref string decryptedText)
        {
            // fileName must contain a backslash; otherwise Substring gets length -1 and throws.
            string directoryName = fileName.Substring(0, fileName.LastIndexOf('\\'));

            // 1. Handle new encrypted legacy config
            if (File.Exists(fileName))
            {
                Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Warning, "Configuration is not valid, trying to decrypt legacy config using old algorithm");
                decryptedText = ReadCrypt(fileName, ref encryptedText, true);

                if (IsValidFileContent(decryptedText))
                {
                    Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Warning, "Configuration is encrypted with old method, reencrypting it with new method");

                    if (!ReplaceLegacyFiles(fileName, directoryName, decryptedText))
                        Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Warning, "Failed to replace legacy config file");

                    return; // done, new encrypted config created from legacy
                }
                else
                {
                    Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Warning, "Using old key to decrypt legacy config.");

                    // legacy file seems to be encrypted with old method but the key is changed meanwhile
                    string currentKey = m_passPhrase;
                    // ReadCrypt always uses m_passPhrase, so the field is swapped for this one
                    // read and restored right after it.
                    m_passPhrase = GetSerialNumber_Faulty();
                    decryptedText = ReadCrypt(fileName, ref encryptedText, true);
                    m_passPhrase = currentKey;

                    if (IsValidFileContent(decryptedText))
                    {
                        Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Warning, "Configuration is encrypted with old method and key, reencrypting it with new method");

                        if (!ReplaceLegacyFiles(fileName, directoryName, decryptedText))
                            Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Warning, "Failed to replace legacy config file");

                        return; // done, new encrypted config created from legacy
                    }
                }
            }

            // 2. Handle legacy file
            string appConfigFileName = directoryName + "\\AppConfig.xml";

            if (File.Exists(appConfigFileName))
            {
                Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Warning, "Configuration is not valid, trying to decrypt legacy config");

                decryptedText = ReadCryptLegacy(appConfigFileName, ref encryptedText);

                if (IsValidFileContent(decryptedText))
                {
                    Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Warning, "Configuration was encrypted in legacy style, replacing configuration with new encrypted variant");

                    if (!ReplaceLegacyFiles(fileName, directoryName, decryptedText))
                        Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Warning, "Failed to replace legacy config file");
                }
                else if (IsValidFileContent(encryptedText))
                {
                    Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Warning, "Configuration is not encrypted, replacing configuration with new encrypted variant");

                    if (!ReplaceLegacyFiles(fileName, directoryName, encryptedText))
                        Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Warning, "Failed to replace legacy config file.");
                }
                else
                {
                    // legacy file was invalid as well, it seems to be necessary to generate a new one
                }
            }
        }

        /// <summary>
        /// Writes fileContent in the current format, falling back to an empty config, and only then
        /// deletes legacy files. If both writes fail it returns false and leaves the legacy files
        /// in place. Otherwise it deletes every file in the directory whose path contains
        /// AppConfig., including AppConfig.xml itself, and ignores delete errors.
        /// </summary>
        private bool ReplaceLegacyFiles(string fileName, string directoryName, string fileContent)
        {
            // 1. Add the new config file
            if (!WriteCrypt(fileName, fileContent, 3))
            {
                if (!CreateEmptyFile(fileName))
                {
                    Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Error, "Failed to initialize config");
                    return false;
                }
            }

            // 2. Remove all worthless legacy files
            string[] backupFiles = Directory.GetFiles(directoryName);
            foreach (string backup in backupFiles)
            {
                if (backup.IndexOf("AppConfig.") >= 0)
                {
                    try
                    {
                        File.Delete(backup);
                    }
                    catch
                    {
                        // go on, do the best we can
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// m_xmlConfig is replaced before parsing, so a failed parse leaves an empty document
        /// without a root element instead of the old content.
        /// </summary>
        protected bool SetContent(string content)
        {
            m_xmlConfig = new XmlDocument();
            try
            {
                m_xmlConfig.LoadXml(content);
            }
            catch (Exception e)
            {
                Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Error, "Failed to initialize config: {0}",e.Message);

                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the serialized document, or an empty string before the first SetContent.
        /// </summary>
        protected string GetContent()
        {
            if (m_xmlConfig == null)
                return "";

            return m_xmlConfig.OuterXml;
        }

        /// <summary>
        /// Deletes the file and all its backups and writes a new empty config.
        /// </summary>
        /// <param name="fileName">Full name of the config file.</param>
        /// <returns>true if the empty file could be written, otherwise false</returns>
        public bool CreateEmptyFile(string fileName)
        {
            // Deletes the main file, its .xml dump, every ring slot from .00 to .99 and their .xml
            // dumps, then writes a fresh config. Delete errors are logged and skipped; only a
            // failed write returns false.
            Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Info, "Creating empty file");

            // delete main file
            try
            {
                if (System.IO.File.Exists(fileName))
                    System.IO.File.Delete(fileName);

                string backupFileName = fileName + ".xml";
                if (System.IO.File.Exists(backupFileName))
                    System.IO.File.Delete(backupFileName);
            }
            catch (Exception e)
            {
                Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Error, "Failed to delete existing file: {0}", e.Message);
            }

            // delete backups
            for (int i = 0; i < m_maxNumBackups; ++i)
            {
                try
                {
                    // {0:D02} pads to two digits, so 5 gives name.05.bak, the same names
                    // BackupContent uses.
                    string backupFileName = fileName + String.Format(".{0:D02}.bak", i);
                    if (System.IO.File.Exists(backupFileName))
                        System.IO.File.Delete(backupFileName);

                    backupFileName = backupFileName + ".xml";
                    if (System.IO.File.Exists(backupFileName))
                        System.IO.File.Delete(backupFileName);
                }
                catch (Exception e)
                {
                    Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Error, "Failed to delete file backup: {0}", e.Message);
                }
            }

            // create file
            if (!WriteCrypt(fileName, GetEmptyFileContent(), 3))
            {
                Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Error, "Failed to create empty file");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the OuterXml of the parsed document rather than the built text, so the stored
        /// form matches what GetContent produces on later flushes. As a side effect, m_xmlConfig
        /// becomes this empty config.
        /// </summary>
        protected string GetEmptyFileContent()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            builder.AppendLine("<config>");
            builder.AppendLine("</config>");
            SetContent(builder.ToString());
            return GetContent();
        }

        /// <summary>
        /// XORs each byte with the key byte at index i modulo the key length; with seven key bytes,
        /// byte 9 uses key byte 2. XOR is its own inverse, so the same call encodes and decodes.
        /// The input array is changed in place and then returned.
        /// </summary>
        private byte[] Crypt(byte[] text)
        {
            for (int i = 0; i < text.Length; i++)
                text[i] = (byte)(text[i] ^ m_cryptionKeys[i % m_cryptionKeys.Length]);
            return text;
        }

        /// <summary>
        /// Encrypts the text with AES. The result holds salt, IV and cipher text, Base64 encoded.
        /// </summary>
        /// <param name="plainText"></param>
        /// <param name="passPhrase"></param>
        /// <returns></returns>
        protected string Encrypt(string plainText, string passPhrase)
        {
            // Output layout is a 32-byte random salt, a 16-byte random IV, then the CBC cipher
            // text with PKCS7 padding, all Base64-encoded. The 256-bit key comes from PBKDF2 over
            // passPhrase and the salt with 10 iterations, so Decrypt needs only the passphrase.
            // For example, 40 UTF-8 bytes pad to 48 cipher bytes, 96 bytes in total, which is 128
            // Base64 characters. Any exception gives an empty string.
            try
            {
                if (m_randomNumberGenerator == null)
                    m_randomNumberGenerator = new RNGCryptoServiceProvider();

                byte[] salt = new byte[32];
                m_randomNumberGenerator.GetBytes(salt);

                Aes aes = Aes.Create();
                aes.KeySize = 256;
                aes.Padding = PaddingMode.PKCS7;
                aes.Mode = CipherMode.CBC;
                Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(passPhrase, salt, 10);
                byte[] derivedKey = key.GetBytes(aes.KeySize / 8);
                aes.Key = derivedKey;

                byte[] cryptedIV = new byte[aes.BlockSize / 8];
                m_randomNumberGenerator.GetBytes(cryptedIV);
                aes.IV = cryptedIV;

                List<byte> cryptBytes = null;
                ICryptoTransform encrypter = aes.CreateEncryptor(aes.Key, aes.IV);
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encrypter, CryptoStreamMode.Write))
                    {
                        byte[] plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);

                        cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                        // FlushFinalBlock writes the padded last block into memoryStream before
                        // its bytes are taken below.
                        cryptoStream.FlushFinalBlock();

                        cryptBytes = new List<byte>(salt);
                        cryptBytes.AddRange(cryptedIV);
                        cryptBytes.AddRange(memoryStream.ToArray());
                    }
                }
                return Convert.ToBase64String(cryptBytes.ToArray());
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Reverses Encrypt. It splits off 32 salt bytes and one block of IV, which is 16 bytes for
        /// AES or 32 bytes for Rijndael with 256-bit blocks, so the header is 48 or 64 bytes, and
        /// data no longer than the header gives an empty string. A wrong passphrase or format
        /// usually fails padding removal and also gives an empty string; output that decrypts to
        /// garbage is rejected later by IsValidFileContent.
        /// </summary>
        protected string Decrypt(string encryptedText, string passPhrase, bool useRijndael = false)
        {
            try
            {
                List<byte> cryptedBytes = new List<byte>(Convert.FromBase64String(encryptedText));

                int invalidDataLength = useRijndael ? 64 : 48;
                if (cryptedBytes.Count <= invalidDataLength)
                    return "";

                SymmetricAlgorithm aes;
                if (useRijndael)
                {
                    aes = new RijndaelManaged();
                    aes.BlockSize = 256;
                }
                else
                    aes = Aes.Create();

                aes.KeySize = 256;
                aes.Padding = PaddingMode.PKCS7;
                aes.Mode = CipherMode.CBC;

                int blockSize = aes.BlockSize / 8; // 16 or 32

                byte[] salt = new byte[32];
                cryptedBytes.CopyTo(0, salt, 0, 32);

                byte[] iv = new byte[blockSize];
                cryptedBytes.CopyTo(32, iv, 0, blockSize);

                byte[] cipherText = new byte[cryptedBytes.Count - invalidDataLength]; // 48 or 64
                cryptedBytes.CopyTo(invalidDataLength, cipherText, 0, cipherText.Length);

                Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(passPhrase, salt, 10);
                byte[] derivedKey = key.GetBytes(aes.KeySize / 8);
                aes.Key = derivedKey;
                aes.IV = iv;

                byte[] array = null;
                ICryptoTransform decrypter = aes.CreateDecryptor(aes.Key, aes.IV);
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    // Disposing the CryptoStream at the end of this block processes the final
                    // block and strips the padding, so the bytes are read only afterwards; ToArray
                    // still works on the closed MemoryStream.
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decrypter, CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(cipherText, 0, cipherText.Length);
                    }
                    array = memoryStream.ToArray();
                }
                return System.Text.Encoding.UTF8.GetString(array, 0, array.Length);
            }
            catch
            {
                return "";
            }
        }
        #endregion Methods

        #region Protected Methods

        /// <summary>
        /// Raised on a thread-pool thread. Flush takes m_mutex, so it waits for any accessor in
        /// progress.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Debug, "Flushing config");
            Flush();
        }
        #endregion Protected Methods
        #region Methods
        /// <summary>
        /// Works on a copy taken under the lock, so masking never changes m_xmlConfig. Each
        /// exclusion is an XPath relative to the root. Only an exclusion that matches exactly one
        /// node has that node's content replaced by *; paths that match no node or several nodes
        /// stay unmasked.
        /// </summary>
        public string ToString(List<string> exclusions)
        {
            XmlDocument document = new XmlDocument();
            lock (m_mutex)
            {
                document.LoadXml(m_xmlConfig.OuterXml);
            }

            foreach (string exclusion in exclusions)
            {
                XmlNodeList nodeList = document.DocumentElement.SelectNodes(exclusion);
                if (nodeList.Count != 1)
                {
                    continue;
                }

                XmlNode node = nodeList.Item(0);
                node.InnerXml = "*";
            }

            return document.OuterXml;
        }

        /// <summary>
        /// Returns a list of all child elements of a certain node.
        /// If the node does not exist then the result list is empty.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="ok">true if direct child node could be retrieved, otherwise false</param>
        public List<Tuple<string,string>> GetChildElements(string path, ref bool ok)
        {
            List<Tuple<string,string>> result = new List<Tuple<string,string>>();

            ok = false;

            lock (m_mutex)
            {
                // ChildNodes includes text nodes, so an element holding only text yields one pair
                // named #text. InnerText flattens any nested markup.
                XmlNodeList nodeList = m_xmlConfig.DocumentElement.SelectNodes(path);
                // ok is true only for exactly one match. No match or several matches give an empty
                // list and false.
                if (nodeList.Count == 1)
                {
                    ok = true;

                    XmlNode node = nodeList[0];

                    if (node.HasChildNodes)
                    {
                        foreach (var child in node.ChildNodes)
                            result.Add(new Tuple<string,string>((child as XmlNode).Name, (child as XmlNode).InnerText));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns InnerXml, so nested markup and escapes such as &amp;amp; are kept. No match or
        /// several matches give an empty string with ok false.
        /// </summary>
        public string GetElement(string path, ref bool ok)
        {
            lock (m_mutex)
            {
                XmlNodeList nodeList = m_xmlConfig.DocumentElement.SelectNodes(path);
                if (nodeList.Count != 1)
                {
                    ok = false;
                    return "";
                }
                ok = true;

                XmlNode node = nodeList.Item(0);

                return node.InnerXml;
            }
        }

        /// <summary>
        /// Paths are XPath relative to the root. A missing element is created through CreatePath,
        /// and several matches throw. The InnerXml setter parses value as markup, so text
        /// containing &lt; or &amp; must be escaped or it throws XmlException. A flush is requested
        /// only when the node is new or its InnerXml differs from value; setting 5 twice writes
        /// once.
        /// </summary>
        public void SetElement(string path, string value)
        {
            lock (m_mutex)
            {
                XmlElement node;

                XmlNodeList nodeList = m_xmlConfig.DocumentElement.SelectNodes(path);
                if (nodeList.Count > 1)
                    throw new XmlException("Duplicate XML node.");

                bool elementChanged = false;
                if (nodeList.Count == 0)
                {
                    node = CreatePath(path);
                    elementChanged = true;
                }
                else
                    node = (XmlElement)nodeList.Item(0);

                // evaluate only if not already marked as changed. Otherwise this may overwrite
                // a change, likely only if multiple calls are made
                if (!elementChanged)
                    elementChanged = (node.InnerXml != value);

                node.InnerXml = value;

                if (elementChanged)
                    RequestFlush();
            }
        }

        /// <summary>
        /// Adds a unique token to the specified node.
        /// The node is defined by a path may not exist.
        /// All string comparsions are case-sensitive.
        /// Every token is separated by the delimiter.
        /// </summary>
        public void AddUniqueToken(string path, string token, char delimiter)
        {
            lock (m_mutex)
            {
                XmlElement node;

                XmlNodeList nodeList = m_xmlConfig.DocumentElement.SelectNodes(path);
                if (nodeList.Count > 1)
                    throw new XmlException("Duplicate XML node.");

                // A missing node is created empty, so the first token for a new path always
                // changes it and requests a flush.
                if (nodeList.Count == 0)
                    node = CreatePath(path);
                else
                    node = (XmlElement)nodeList.Item(0);

                bool elementChanged = false;
                AddUniqueToken(node, token, delimiter, out elementChanged);
                if (elementChanged)
                    RequestFlush();
            }
        }

        /// <summary>
        /// Splits the current InnerXml at delimiter and appends token only if it is not already
        /// present, comparing case-sensitively. For example, content a;b with token c and delimiter
        /// ';' becomes a;b;c, token b leaves it unchanged, and an empty node receives just c.
        /// </summary>
        private void AddUniqueToken(XmlElement node, string token, char delimiter, out bool elementChanged)
        {
            elementChanged = false;

            string content = node.InnerXml;

            if (content == string.Empty)
            {
                elementChanged = true;
                node.InnerXml = token;
            }
            else if (Array.IndexOf(content.Split(delimiter), token) == -1)
            {
                elementChanged = true;
                node.InnerXml = node.InnerXml + delimiter + token;
            }
        }

        private XmlElement CreatePath(string path)
        {
            XmlElement node;
            string parentName;
            // get parent node, may fail if e.g. path does not contain a '/'
            int endOfParentName = path.LastIndexOf('/');
            parentName = path.Substring(0, endOfParentName);
            XmlNodeList nodeList = m_xmlConfig.DocumentElement.SelectNodes(parentName);
            if (nodeList.Count == 0)
                node = CreatePath(parentName);
            else
                node = (XmlElement)nodeList.Item(0);

            // add child node for this parent
            string childName = path.Substring(endOfParentName + 1);

            // abstract properties out from childName
            // e.g. "moduleproperties[@id="dc"]"
            int beginOfProperty = childName.IndexOf('[');
            string[] properties = new string[3];
            if (beginOfProperty >= 0 && childName[beginOfProperty + 1] == '@')
            {
                // For example, moduleproperties[@id="dc"] splits at [ ] = @ " ' into
                // moduleproperties, empty, id, empty, dc and ]. Index 0 is the element name, 2 the
                // attribute name and 4 its value, and the limit of 6 keeps any rest in the last
                // part.
                properties = childName.Split("[]=@\"'".ToCharArray(), 6);
                childName = properties[0];
            }

            // add child as sibling to lastChild
            XmlElement childNode = m_xmlConfig.CreateElement(childName);
            // A bracket not followed by @ stays in childName, and CreateElement above then throws
            // because '[' is not allowed in element names.
            if (beginOfProperty >= 0)
            {
                XmlAttribute attribute = m_xmlConfig.CreateAttribute(properties[2]);
                attribute.Value = properties[4];
                childNode.SetAttributeNode(attribute);
            }
            node.AppendChild(childNode);
            return childNode;
        }

        /// <summary>
        /// Removes every matching node, unlike the setters, which require a single match, and then
        /// requests one flush. No match changes nothing.
        /// </summary>
        public void RemoveElement(string path)
        {
            lock (m_mutex)
            {
                XmlNodeList nodeList = m_xmlConfig.DocumentElement.SelectNodes(path);
                if (nodeList.Count > 0)
                {
                    foreach (XmlNode node in nodeList)
                        node.ParentNode.RemoveChild(node);

                    RequestFlush();
                }
            }
        }
        #endregion
    }
}
