/*
 * Reverses the four bytes of a uint, e.g. 0x0A000001 becomes 0x0100000A.
 */
namespace Britetec.VidosLite {
    public class UtVL {
        public static uint ReverseByteOrder(uint ip) {
            return ((ip >> 24)
                    | ((ip & 0x00FF0000) >> 8)
                    | ((ip & 0x0000FF00) << 8)
                    | ((ip << 24)));
        }
    }
}
