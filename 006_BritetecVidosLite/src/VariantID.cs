/*
 * Numbers the decoder variants, with explicit values starting at zero.
 */
namespace Britetec.VidosLite {
    public enum VariantID {
        VIDEOJET_DECODER_8000_5i3 = 0,
        VIDEOJET_DECODER_7513_7i3 = 1,
        VIDEOJET_DECODER_8515_7i5 = 2,
        VIDEOJET_DECODER_5502 = 3,
    }
}
