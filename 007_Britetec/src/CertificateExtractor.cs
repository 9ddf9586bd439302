using System;
using System.Linq;
using System.Text;
using Britetec.Util;

namespace Britetec
{
    public class CertificateExtractor
    {
        public CertificateExtractor()
        {
        }

        public static bool GetCertificate(out string certificateRawData, out string certificateRawDataSha1, out string certificateRawDataSha256, out string certificateInfo)
        {
            // All outputs start empty so that every early exit leaves them defined and the final
            // check can reject them.
            certificateRawData = "";
            certificateRawDataSha1 = "";
            certificateRawDataSha256 = "";
            certificateInfo = "";
            string url = "https://service";
            string pw = VidosLite.Config.GetString("users/service", "");
            if (pw != "")
                url += (":" + pw);
            url += "@127.0.0.1:443";
            try
            {
                Bosch.VideoSDK.Device.DeviceConnector deviceConnector = new Bosch.VideoSDK.Device.DeviceConnectorClass();
                // 60000 ms is one minute.
                deviceConnector.DefaultTimeout = 60000; // ms
                Bosch.VideoSDK.Device.DeviceProxy deviceProxy = deviceConnector.Connect(url, "GCA.VIP.DeviceProxy");    // ProgID for all devices or cameos on device: GCA.VIP.DeviceProxy, ProgID for dedicated coder: GCA.VIP.CoderProxy
                if (deviceProxy != null)
                {
                    // A proxy that did not reach CR_Connected is still disconnected below, and the
                    // outputs stay empty, so the method returns false.
                    if (deviceProxy.ConnectionState == Bosch.VideoSDK.Device.ConnectResultEnum.CR_Connected)
                    {
                        Bosch.VideoSDK.GCALib.IDeviceInfo3 infos = deviceProxy.Info as Bosch.VideoSDK.GCALib.IDeviceInfo3;
                        if (infos != null)
                        {
                            // The certificate collection is indexed from 1 up to and including
                            // Count here.
                            for (int certificateIndex = 1; certificateIndex <= infos.Certificates.Count; ++certificateIndex)
                            {
                                Bosch.VideoSDK.Device.Certificate certificate = infos.Certificates[certificateIndex];

                                StringBuilder strCertificate = new StringBuilder();
                                // X2 writes two uppercase hex digits per byte, e.g. 0x0A becomes
                                // "0A", so the string is twice as long as the buffer.
                                foreach (byte b in certificate.Buffer)
                                    strCertificate.Append(b.ToString("X2"));
                                // Each pass overwrites the outputs, so when no certificate is
                                // ASN.1-encoded the raw data and hashes of the last one remain
                                // while certificateInfo stays empty, and the result is false.
                                certificateRawData = strCertificate.ToString();

                                System.Security.Cryptography.SHA1 Sha1 = System.Security.Cryptography.SHA1.Create();
                                // ComputeHash also sets the Hash property read below; its 20 bytes
                                // give 40 lowercase hex digits.
                                Sha1.ComputeHash(certificate.Buffer);
                                StringBuilder strSha1 = new StringBuilder();
                                for (int i = 0; i < Sha1.Hash.Length; i++)
                                {
                                    strSha1.Append(Sha1.Hash[i].ToString("x2"));
                                }
                                certificateRawDataSha1 = strSha1.ToString();

                                System.Security.Cryptography.SHA256 Sha256 = System.Security.Cryptography.SHA256.Create();
                                // SHA-256 gives 32 bytes, i.e. 64 lowercase hex digits.
                                Sha256.ComputeHash(certificate.Buffer);
                                StringBuilder strSha256 = new StringBuilder();
                                for (int i = 0; i < Sha256.Hash.Length; i++)
                                {
                                    strSha256.Append(Sha256.Hash[i].ToString("x2"));
                                }
                                certificateRawDataSha256 = strSha256.ToString();

                                // Only an ASN.1-encoded buffer is parsed as X509Certificate2, and
                                // the break keeps the outputs from this certificate.
                                if (certificate.Encoding == Bosch.VideoSDK.Device.CertificateEncodingEnum.CE_ASN_1)
                                {
                                    System.Security.Cryptography.X509Certificates.X509Certificate2 x509 = new System.Security.Cryptography.X509Certificates.X509Certificate2(certificate.Buffer);
                                    certificateInfo = x509.ToString();
                                    break;
                                }
                            }
                        }
                    }
                    deviceProxy.Disconnect();
                }
            }
            catch (Exception x)
            {
                Logger.Log(Logger.LogType.Error, "Failed to extract SSL certificate: " + x.Message, new object[] { });
                return false;
            }
            if ((certificateRawData == "") || (certificateRawDataSha1 == "") || (certificateRawDataSha256 == "") || (certificateInfo == ""))
                return false;
            return true;
        }
    }
}
