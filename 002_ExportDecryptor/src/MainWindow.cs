/*
 * Decrypts a packed export file in the working directory into an ExportData subfolder, behind a
 * password box that only ever shows asterisks. The text box handlers keep the typed characters in
 * m_password and replace the visible text with asterisks. The Decrypt button passes that string to
 * ProcessExportData. ProcessExportData walks length-prefixed records, decrypts and decompresses
 * each payload, and checks a test token record against fixed bytes. It writes every other record
 * as a file once IsWithinExportFolder accepts the name and CreateMissingDirectories has built its
 * parent folders; on success the folder opens in Explorer and the window closes.
 */
using System;
using System.Data;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Cryptography;

namespace ExportDecryptor
{
    public partial class MainWindow : Form
    {
        /// <summary>
        /// Set while the handler rewrites the box's Text itself, so the TextChanged event that
        /// assignment raises returns at once instead of treating the asterisks as typed input.
        /// </summary>
        private bool m_ignorePasswordTextChanges;
        /// <summary>
        /// Holds the real password; the text box shows as many asterisks as this string has
        /// characters.
        /// </summary>
        private string m_password = "";

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns true only if the records were read without a short length, the
        /// decrypt-and-decompress chain gave a non-null result, the test token (if present)
        /// matched, and every name passed the folder check; some failure paths show their own
        /// message box first.
        /// </summary>
        private bool ProcessExportData(string passPhrase)
        {
            // Each record is a little-endian UInt32 name length, that many UTF-8 name bytes, a
            // UInt32 content length, then that many encrypted compressed bytes; a 5-byte name with
            // 100 content bytes takes 4 + 5 + 4 + 100 = 113 bytes.
            const byte HEADER_BYTE_COUNT = sizeof(uint); // sizeof(byte) * 4
            // We use a UTF8-encoded byte array file name length and fixed length for decryption test token
            bool decryptionSucceeded = true;
            string exportDataFileName = Directory.GetCurrentDirectory() + "\\export.dat";

            // Make sure export file exists
            if (!File.Exists(exportDataFileName))
            {
                MessageBox.Show(string.Format("File \"{0}\" not found.", exportDataFileName), "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // The loop runs while at least four bytes remain, so fewer than four trailing bytes
            // end it with the result still true. Each length is checked against streamLength
            // before its bytes are read, so a truncated record sets failure and stops.
            try
            {
                // Read contents of binary export file

                StreamReader exportData = new StreamReader(exportDataFileName);

                // Move to end of stream to easily get stream length
                exportData.BaseStream.Seek(0, SeekOrigin.End);

                // Save length
                int streamLength = (int)exportData.BaseStream.Position;

                // Move back to beginning of stream
                exportData.BaseStream.Seek(0, SeekOrigin.Begin);

                // Open binary reader for contents
                BinaryReader reader = new BinaryReader(exportData.BaseStream);

                // Read header tokens until we hit end of stream.
                while ((int)reader.BaseStream.Position + HEADER_BYTE_COUNT <= streamLength)
                {
                    // Read file name largest byte length token for our content
                    uint fileNameByteCount = reader.ReadUInt32();

                    // See if there is more data in reader
                    if ((int)reader.BaseStream.Position + (int)fileNameByteCount > streamLength)
                    {
                        // The name length points past the end of the file.
                        decryptionSucceeded = false;
                        break;
                    }

                    // Read file name
                    string fileName = Encoding.UTF8.GetString(reader.ReadBytes((Int32)fileNameByteCount));

                    // Make sure there is another UInt32 for length
                    if ((int)reader.BaseStream.Position + HEADER_BYTE_COUNT > streamLength)
                    {
                        // No room is left for the content length field.
                        decryptionSucceeded = false;
                        break;
                    }

                    // Read file name length token for our unzipped content
                    uint contentByteCount = reader.ReadUInt32();

                    // See if there is more data in reader for all file bytes
                    if ((int)reader.BaseStream.Position + (int)contentByteCount > streamLength)
                    {
                        // The content length runs past the end of the file.
                        decryptionSucceeded = false;
                        break;
                    }

                    // Decrypt and decompress file contents
                    byte[] fileContents = reader.ReadBytes((Int32)contentByteCount)
                        .Decrypt(passPhrase)
                        .Zip(CompressionMode.Decompress);

                    // A null result from the decrypt-and-decompress chain is treated as a wrong
                    // password.
                    if (fileContents == null)
                    {
                        decryptionSucceeded = false;
                        MessageBox.Show("Wrong encryption password.", "Error",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        break;
                    }

                    // See if this is our fixed length decryption test token
                    if (fileName == "decryptionTestToken")
                    {
                        // Check to see if our test bytes have been successfully obtained
                        // - this will confirm correct password provided
                        Byte[] decryptionTestBytes = { 0xAF, 0xFE, 0xDE, 0xAD };

                        // The token passes only if its content has exactly the expected length and
                        // every byte matches; its bytes are never written to disk.
                        if (fileContents.Length == decryptionTestBytes.Length)
                        {
                            for (int x = 0; x < decryptionTestBytes.Length; x++)
                            {
                                if (fileContents[x] != decryptionTestBytes[x])
                                {
                                    decryptionSucceeded = false;
                                    break;
                                }
                            }
                        }
                        else
                            decryptionSucceeded = false;

                        // A mismatch stops processing, but files from records before the token
                        // stay written.
                        if (!decryptionSucceeded)
                        {
                            MessageBox.Show("Wrong encryption password.", "Error", MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                            break;
                        }
                    }
                    else
                    {
                        // Stored file names must resolve to a location inside the output folder
                        if (!IsWithinExportFolder(fileName))
                        {
                            // A name that resolves outside ExportData, or to the folder itself,
                            // aborts the whole run rather than skipping just this record.
                            decryptionSucceeded = false;
                            break;
                        }

                        // Parent folders must exist before the StreamWriter opens the file path.
                        CreateMissingDirectories(fileName);

                        StreamWriter exportFile = new StreamWriter(Directory.GetCurrentDirectory() +
                            "\\ExportData\\" + fileName);

                        // Writes the decompressed bytes through the writer's underlying stream,
                        // not as text.
                        new BinaryWriter(exportFile.BaseStream).Write(fileContents);
                        exportFile.Close();
                    }
                }

                exportData.Close();
            }
            catch (Exception ex)
            {
                // Any exception from reading, decrypting, decompressing or writing lands here, and
                // files already written stay in place.
                MessageBox.Show("Failed to decrypt exported data: " + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                decryptionSucceeded = false;
            }

            return decryptionSucceeded;
        }
        
        /// <summary>
        /// Resolves both the folder and the candidate to absolute paths, collapsing ".." segments,
        /// then requires the candidate to start with the folder plus a separator, ignoring case,
        /// and to be longer; "..\x.txt" resolves beside ExportData and fails.
        /// </summary>
        private static bool IsWithinExportFolder(string fileName)
        {
            // The forced trailing separator stops a sibling such as "ExportData2" from matching
            // the prefix "ExportData".
            string exportFolder = Path.GetFullPath(Directory.GetCurrentDirectory() + "\\ExportData")
                .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string targetPath = Path.GetFullPath(Directory.GetCurrentDirectory() + "\\ExportData\\" + fileName);

            return targetPath.StartsWith(exportFolder, StringComparison.OrdinalIgnoreCase) &&
                targetPath.Length > exportFolder.Length;
        }

        /// <summary>
        /// Creates each folder named before the last backslash-separated segment, which is taken as
        /// the file name; "a\b\f.txt" creates ExportData\a, then ExportData\a\b.
        /// </summary>
        private void CreateMissingDirectories(string fileName)
        {
            string[] directories = fileName.Split('\\');
            string directory = Directory.GetCurrentDirectory() + "\\ExportData";

            // Create chain of directories defined in fileName
            for (int x = 0; x < directories.Length - 1; x++)
            {
                directory += "\\" + directories[x];

                if (!Directory.Exists(directory))
                    Directory.CreateDirectory(directory);
            }
        }

        /// <summary>
        /// Uses m_password, not the text box contents, because the box holds only asterisks.
        /// </summary>
        private void ButtonDecrypt_Click(object sender, EventArgs e)
        {
            // On failure, paths that already showed a specific message are followed by this
            // generic one as well.
            if (ProcessExportData(m_password))
            {
                MessageBox.Show("Successfully decrypted exported data.", "Info");
                // Opens the output folder in Explorer, then closes the form, which ends
                // Application.Run in Program.
                System.Diagnostics.Process.Start("explorer.exe",
                    Directory.GetCurrentDirectory() + "\\ExportData");
                this.Close();
            }
            else
                MessageBox.Show("Failed to decrypt exported data.", "Error", MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
        }

        /// <summary>
        /// Rebuilds m_password from the change in the box's length, assuming edits happen at the
        /// end, which the click and key-up handlers enforce by moving the caret there.
        /// </summary>
        private void TextBoxEncryptionPassword_TextChanged(object sender, EventArgs e)
        {
            if (m_ignorePasswordTextChanges)
                return;

            m_ignorePasswordTextChanges = true;

            // Growth appends the characters past the old length, and shrinking truncates: with
            // "ab" and box "**", typing c gives "**c", so "c" is appended to make "abc"; a
            // backspace to "**" cuts it back to "ab".
            if (m_password.Length < TextBoxEncryptionPassword.Text.Length)
                m_password += TextBoxEncryptionPassword.Text.Substring(m_password.Length);
            else
                m_password = m_password.Substring(0, TextBoxEncryptionPassword.Text.Length);

            StringBuilder displayedPassword = new StringBuilder();

            for (int x = 0; x < m_password.Length; x++)
                displayedPassword.Append("*");

            // This raises TextChanged again, which the flag set above makes return at once.
            TextBoxEncryptionPassword.Text = displayedPassword.ToString();
            // Puts the caret after the last asterisk so further typing appends.
            TextBoxEncryptionPassword.SelectionStart = TextBoxEncryptionPassword.Text.Length;
            TextBoxEncryptionPassword.SelectionLength = 0;

            m_ignorePasswordTextChanges = false;
        }

        /// <summary>
        /// Moves the caret back to the end after a click, since the length-based tracking above
        /// only follows edits at the end.
        /// </summary>
        private void TextBoxEncryptionPassword_MouseClick(object sender, MouseEventArgs e)
        {
            TextBoxEncryptionPassword.SelectionStart = TextBoxEncryptionPassword.Text.Length;
            TextBoxEncryptionPassword.SelectionLength = 0;
        }

        /// <summary>
        /// Does the same caret reset after each key, for example after arrow keys moved it.
        /// </summary>
        private void TextBoxEncryptionPassword_KeyUp(object sender, KeyEventArgs e)
        {
            TextBoxEncryptionPassword.SelectionStart = TextBoxEncryptionPassword.Text.Length;
            TextBoxEncryptionPassword.SelectionLength = 0;
        }
    }
}
