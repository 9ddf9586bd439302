/*
 * Selects the byte order for integer conversions, as UdpServer passes to ConvertArrayVL.
 */
namespace Britetec.VidosLite {
    public enum ByteOrderVL {
        LittleEndian,
        BigEndian
    }
}
