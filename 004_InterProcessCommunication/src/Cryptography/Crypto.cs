/*
 * Extension methods on byte arrays for gzip compression and decompression and for passphrase-based
 * Rijndael encryption. Encrypt emits a 32-byte random salt, then a 32-byte random IV, then the
 * ciphertext, and Decrypt splits its input by that same layout. Null input returns null. The two
 * cipher methods also return null on any exception, while Zip lets exceptions propagate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Cryptography
{
    public static class Crypto
    {
        /// <summary>
        /// Direction depends on mode: Compress gzips data into a new buffer, and any other value is
        /// treated as gzip input to expand.
        /// </summary>
        public static byte[] Zip(this byte[] data, CompressionMode mode)
        {
            if (data == null)
            {
                return null;
            }

            if (mode == CompressionMode.Compress)
            {
                using (var inputMemoryStream = new MemoryStream())
                {
                    using (var gzipStream = new GZipStream(inputMemoryStream, mode, true))
                    {
                        gzipStream.Write(data, 0, data.Length);
                        // Closing the gzip stream writes the final compressed block and footer
                        // before ToArray reads the buffer; leaveOpen keeps the memory stream
                        // usable afterwards.
                        gzipStream.Close();
                    }

                    return inputMemoryStream.ToArray();
                }
            }

            // Malformed gzip input throws from CopyTo, and nothing here catches it.
            using (var inputMemoryStream = new MemoryStream(data))
            {
                using (var gzipStream = new GZipStream(inputMemoryStream, mode, true))
                {
                    using (var outputMemoryStream = new MemoryStream())
                    {
                        gzipStream.CopyTo(outputMemoryStream);
                        gzipStream.Close();

                        return outputMemoryStream.ToArray();
                    }
                }
            }
        }


        /// <summary>
        /// A fresh salt and IV on each call mean the same data and passphrase give different output
        /// every time.
        /// </summary>
        public static byte[] Encrypt(this byte[] plainData, string passPhrase)
        {

             if (plainData == null)
             {
                return null;
             }

             try
             {
                RNGCryptoServiceProvider rNGCryptoServiceProvider = new RNGCryptoServiceProvider();
                byte[] salt = new byte[32];
                rNGCryptoServiceProvider.GetBytes(salt);

                RijndaelManaged rijndaelManaged = new RijndaelManaged();
                rijndaelManaged.KeySize = 256;
                // A 256-bit block makes the IV 32 bytes (256 / 8), which is the fixed offset
                // Decrypt reads.
                rijndaelManaged.BlockSize = 256;
                rijndaelManaged.Padding = PaddingMode.PKCS7;
                rijndaelManaged.Mode = CipherMode.CBC;

                // PBKDF2 with 10 iterations yields a 32-byte key; Decrypt must use the same salt,
                // iteration count and key size to rebuild it.
                byte[] key = new Rfc2898DeriveBytes(passPhrase, salt, 10).GetBytes(rijndaelManaged.KeySize / 8);
                rijndaelManaged.Key = key;

                byte[] iv = new byte[rijndaelManaged.BlockSize / 8];
                rNGCryptoServiceProvider.GetBytes(iv);
                rijndaelManaged.IV = iv;

                List<byte> result = null;
                ICryptoTransform transform = rijndaelManaged.CreateEncryptor(rijndaelManaged.Key, rijndaelManaged.IV);

                using (var memoryStream = new MemoryStream())
                {
                    using (var cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(plainData, 0, plainData.Length);
                        // FlushFinalBlock pads the last block with PKCS7, so a 10-byte input
                        // becomes one 32-byte block and the result is 32 + 32 + 32 = 96 bytes.
                        cryptoStream.FlushFinalBlock();

                        result = new List<byte>(salt);
                        result.AddRange(iv);
                        result.AddRange(memoryStream.ToArray());
                    }
                }

                return result.ToArray();
             }
             catch
             {
             }

             // Reached only after an exception, for example from a null passphrase, was swallowed
             // above.
             return null; 
        }


        /// <summary>
        /// Reverses Encrypt: it reads the salt and IV from the front, derives the key again and
        /// decrypts the rest.
        /// </summary>
        public static byte[] Decrypt(this byte[] encryptedData, string passPhrase)
        {
             if (encryptedData == null)
             {
                return null;
             }

             try
             {
                // Input of 64 bytes or fewer has no ciphertext after salt and IV, so it returns
                // null.
                var encryptedDataList = new List<byte>(encryptedData);

                // Salt (32) + IV (32)
                if (encryptedDataList.Count <= 64)
                {
                    return null;
                }

                byte[] salt = new byte[32];
                encryptedDataList.CopyTo(0, salt, 0, 32);

                byte[] iv = new byte[32];
                encryptedDataList.CopyTo(32, iv, 0, 32);

                // For a 96-byte input this leaves 96 - 64 = 32 bytes of ciphertext.
                byte[] dataToDecrypt = new byte[encryptedDataList.Count - 64];
                encryptedDataList.CopyTo(64, dataToDecrypt, 0, dataToDecrypt.Length);

                RijndaelManaged rijndaelManaged = new RijndaelManaged();
                rijndaelManaged.KeySize = 256;
                rijndaelManaged.BlockSize = 256;
                rijndaelManaged.Padding = PaddingMode.PKCS7;
                rijndaelManaged.Mode = CipherMode.CBC;

                byte[] key = new Rfc2898DeriveBytes(passPhrase, salt, 10).GetBytes(rijndaelManaged.KeySize / 8);
                rijndaelManaged.Key = key;
                rijndaelManaged.IV = iv;
                byte[] result = null;

                ICryptoTransform transform = rijndaelManaged.CreateDecryptor(rijndaelManaged.Key, rijndaelManaged.IV);

                using (var memoryStream = new MemoryStream())
                {
                    using (var cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write))
                    {
                        // Leaving the using block disposes the CryptoStream, which processes the
                        // final block and strips padding, so the buffer is read only afterwards;
                        // ToArray still works on the disposed MemoryStream.
                        cryptoStream.Write(dataToDecrypt, 0, dataToDecrypt.Length);
                    }

                    result = memoryStream.ToArray();
                }

                return result;
             }
             catch
             {
             }

             // A wrong passphrase or corrupted data normally fails the padding check and ends here
             // as null.
             return null; 
        }
    }
}
