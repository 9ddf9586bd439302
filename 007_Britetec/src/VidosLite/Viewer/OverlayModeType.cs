
/*
 * Which overlay is drawn: none, text or banner.
 */
namespace Britetec.VidosLite.Viewer {
    public enum OverlayModeType { None = 0, Text = 1, Banner = 2 }
}
