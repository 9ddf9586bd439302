using Britetec.Util;

namespace Britetec.VidosLite {
    /// <summary>
    /// The numbers identify hardware models and must stay stable.
    /// </summary>
    public enum VariantID {
        VIDEOJET_DECODER_8000_5i3 = 0,
        VIDEOJET_DECODER_7513_7i3 = 1,
        VIDEOJET_DECODER_7523_11i3 = 2,
        VIDEOJET_DECODER_7533_13i3 = 3,
        THIN_CLIENT = 4
    };
}
