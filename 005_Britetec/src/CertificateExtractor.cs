using System;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Bosch.VideoSDK.Device;
using Bosch.VideoSDK.GCALib;
using Britetec.Util;
using Britetec.VidosLite;

namespace Britetec
{
    public class CertificateExtractor
    {
        public static bool GetCertificate(
            out String certificateRawData,
            out String certificateRawDataSha1,
            out String certificateRawDataSha256,
            out String certificateInfo)
        {
            certificateRawData = "";
            certificateRawDataSha1 = "";
            certificateRawDataSha256 = "";
            certificateInfo = "";

            String url = "https://service";
            String servicePassword = Config.GetString("users/service", "");
            if (servicePassword != "")
            {
                url += ":" + servicePassword;
            }
            url += "@127.0.0.1:443";

            try
            {
                DeviceConnector connector = new DeviceConnector();
                connector.DefaultTimeout = 60000;

                DeviceProxy proxy = connector.Connect(url, "GCA.VIP.DeviceProxy");
                if (proxy != null)
                {
                    if (proxy.ConnectionState == ConnectResultEnum.Ok)
                    {
                        // Certificates are read only through IDeviceInfo3; an info object without
                        // it leaves every output empty, so the method returns false.
                        IDeviceInfo3 deviceInfo = proxy.Info as IDeviceInfo3;
                        if (deviceInfo != null)
                        {
                            // The loop runs from 1 to Count inclusive, so the collection is
                            // indexed from 1. Each pass overwrites the outputs, so they end up
                            // holding the first X.509 certificate. If no entry is X.509, they hold
                            // the last entry, certificateInfo stays empty, and the method returns
                            // false.
                            for (int i = 1; i <= deviceInfo.Certificates.Count; i++)
                            {
                                Certificate certificate = deviceInfo.Certificates[i];
                                StringBuilder rawData = new StringBuilder();
                                foreach (byte rawDataByte in certificate.Buffer)
                                {
                                    // Raw bytes become upper-case hex pairs, while the hashes
                                    // below use lower case: the byte 0xAB gives AB here and ab
                                    // there.
                                    rawData.Append(rawDataByte.ToString("X2"));
                                }
                                certificateRawData = rawData.ToString();

                                // SHA1
                                {
                                    SHA1 sha1 = SHA1.Create();
                                    // ComputeHash also stores its result in Hash, which is read
                                    // back here: 20 bytes, so 40 hex characters.
                                    sha1.ComputeHash(certificate.Buffer);
                                    StringBuilder hashString = new StringBuilder();
                                    for (int h = 0; h < sha1.Hash.Length; h++)
                                    {
                                        hashString.Append(sha1.Hash[h].ToString("x2"));
                                    }
                                    certificateRawDataSha1 = hashString.ToString();
                                }

                                // SHA256
                                {
                                    SHA256 sha256 = SHA256.Create();
                                    // SHA-256 yields 32 bytes, so 64 hex characters.
                                    sha256.ComputeHash(certificate.Buffer);
                                    StringBuilder hashString = new StringBuilder();
                                    for (int h = 0; h < sha256.Hash.Length; h++)
                                    {
                                        hashString.Append(sha256.Hash[h].ToString("x2"));
                                    }
                                    certificateRawDataSha256 = hashString.ToString();
                                }

                                if (certificate.Encoding == CertificateEncodingEnum.X509)
                                {
                                    // Only an X.509-encoded buffer is parsed; its ToString text
                                    // becomes certificateInfo and ends the search.
                                    X509Certificate2 cert = new X509Certificate2(certificate.Buffer);
                                    certificateInfo = cert.ToString();
                                    break;
                                }
                            }
                        }
                    }
                    proxy.Disconnect();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogType.Error, "Failed to extract SSL certificate: " + ex.Message); 
                return false;
            }

            // Any empty output counts as failure, even though no exception occurred.
            if (certificateRawData == "" || certificateRawDataSha1 == "" 
                || certificateRawDataSha256 == "" || certificateInfo == "")
            {
                return false;
            }

            return true;
        }
    }
}
