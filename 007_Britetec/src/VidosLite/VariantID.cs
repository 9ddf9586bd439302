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
        THIN_CLIENT = 4,
        // Names of the older numbering (8000, 7513, 8515, 5502), used for web-page branding.
        Dec800xLandscape = 0, Dec7513DualMonitor = 1, Dec8515SingleMonitor = 2, Dec5502DualMonitor = 3
    };
}
