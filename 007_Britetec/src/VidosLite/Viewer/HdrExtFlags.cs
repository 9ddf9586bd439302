/*
 * Masks for the top four bits of one header extension byte.
 */
namespace Britetec.VidosLite.Viewer {
    public enum HdrExtFlags {
        cFlag = 0x80,
        eFlag = 0x40,
        dFlag = 0x20,
        tFlag = 0x10
    }
}
