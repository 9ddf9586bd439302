/*
 * Lists security rules that can be relaxed; the values are distinct powers of two, so they combine
 * bitwise, e.g. AllowEmptyServerPasswords | AllowUnencryptedMediaDataOnNetwork = 5.
 */
namespace Britetec.VidosLite {
    public enum SecurityExceptionEnum {
        AllowEmptyServerPasswords = 1,                  // allow 
        AllowEmptyClientPasswords = 2,                  // allow 
        AllowUnencryptedMediaDataOnNetwork = 4,         // allow
        IgnoreMissingVideoAuthenticity = 8,             // ignore
        AllowUnencrypedClientConnections = 16,          // allow
        AllowUntrustedClientConnections = 32,           // allow
        AllowWeakServerPasswords = 64,                  // allow
    }
}
