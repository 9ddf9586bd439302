/*
 * Bit masks that select which Vca overlays, configuration layers and streams are drawn. Single
 * bits are ORed together, and the wider members act as group masks over several of them.
 */
namespace Britetec {
    public enum VcaPluginDisplayMode : uint
    {
        VcaPluginDisplayNone         = 0,
        /// <summary>
        /// 0xFF sets all eight object-display bits from 0x01 to 0x80 at once.
        /// </summary>
        VcaDisplayModeVCD         = 0xFF,
        VcaDisplayModeObjects     = 1,
        VcaDisplayModeBoundingBoxes = 2,
        VcaDisplayModeDetectEvents = 4,
        VcaDisplayModeShowAlarms = 8,
        VcaDisplayModeShowTrajectories=0x10,
        VcaDisplayModeShowHeadDetection=0x20,
        VcaDisplayModeShowClass=0x40,
        VcaDisplayModeShowFoot=0x80,

        VcaDisplayModeConfiguration  = 0xFF00,
        /// <summary>
        /// 0xE700 holds the 0x0100, 0x0200 and 0x0400 bits plus the unnamed 0xE000 bits, and
        /// ShowPluginConfig adds 0x0800 on top of that.
        /// </summary>
        VcaDisplayModeShowConfiguration=0xE700,
        VcaDisplayModeShowPluginConfig=0xEF00,
        VcaDisplayModeActiveCells =0x0100,
        VcaDisplayModeDetectorAreas=0x0200,
        VcaDisplayModeDetectorDirections=0x0400,
        VcaDisplayModeShowConfigPlugin=0x0800,
        VcaDisplayModeEnableEditing=0x1000,

        // which streams are displayed?
        VcaDisplayModeOmitStreams =  0xF0000, // reserved bits...
        VcaDisplayModeOmitOriginStream   = 0x10000,
        VcaDisplayModeOmitStream1   = 0x20000,
        VcaDisplayModeOmitStream2   = 0x40000,
        /// <summary>
        /// 0xE0000 sets Stream1, Stream2 and the unnamed 0x80000 bit, but leaves the
        /// OmitOriginStream bit 0x10000 clear.
        /// </summary>
        VcaDisplayModeOmitAllbutOrigin= 0xE0000,

        VcaDisplayModeShowObjectStationary=0x100000,
        VcaDisplayModeShowObjectVelocity=0x200000,
        VcaDisplayModeShowObjectSize=0x400000,
        VcaDisplayModeShowAttributes=0x800000, // condensed info: stationary, slow, normal, classified, size

        VcaDisplayModeShowObjectShowId=0x80000000
    };
}
