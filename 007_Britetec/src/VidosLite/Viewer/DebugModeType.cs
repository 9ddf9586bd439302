/*
 * Debug options as single bits, so several can be ORed together.
 */
namespace Britetec.VidosLite.Viewer {
    public enum DebugModeType { None = 0, ExtendedLogging = 0x01, DumpFiles = 0x02, BVIPLiveExports = 0x04 };
}
