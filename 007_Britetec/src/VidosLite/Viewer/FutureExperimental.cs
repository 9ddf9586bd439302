/*
 * Enumerations for LAN profile kinds, operating system images, rendering quality and security
 * exceptions.
 */
namespace Britetec.VidosLite.Viewer {
    public enum LanProfileType { Default, Created, UserDefined, Active }
    
    public enum OperatingSystemType {
        Undefined = 0,
        Win8dot1EmbeddedIndustryx64 = 1,
        Win10IoTEnterpriseLTSB2016x64 = 2,
        Win10IoTEnterpriseLTSC2019x64 = 3,
        Win10IoTEnterpriseLTSC2021x64 = 4,
        /// <summary>
        /// Other is 999999, far from the consecutive codes 1 to 4.
        /// </summary>
        Other = 999999
    }

    public enum RenderingModeType { Default = 0, Essential = 1, Fluent = 2, Best = 3 }
}

namespace Britetec.VidosLite {
    /// <summary>
    /// Each member is a distinct bit, so several exceptions can be ORed into one value and tested
    /// with &amp;.
    /// </summary>
    public enum SecurityExceptionEnum { 
        AllowEmptyServerPasswords = 0x01, 
        AllowEmptyClientPasswords = 0x02,
        AllowUnencryptedMediaDataOnNetwork = 0x04,
        IgnoreMissingVideoAuthenticity = 0x08,
        AllowUnencrypedClientConnections = 0x10,
        AllowUntrustedClientConnections = 0x20,
        AllowWeakServerPasswords = 0x40,
        FORCE_SSL_DECODER_AND_MANAGER = 0x80,
    }
}
