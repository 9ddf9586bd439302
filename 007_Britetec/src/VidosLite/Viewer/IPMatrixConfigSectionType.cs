using System;

namespace Britetec.VidosLite.Viewer
{
    /// <summary>
    /// Sections of the decoder group configuration that IPMatrixConfigHandler synchronizes. A master
    /// given DecoderGroup sends the group, the passwords and the keyboard timeout; the tables and
    /// connect parameters go only when their own bits are set.
    /// </summary>
    [Flags]
    public enum IPMatrixConfigSectionType
    {
        DecoderGroup = 0x01,
        CameraPassword = 0x02,
        KeyboardPassword = 0x04,
        ConnectParams = 0x08,
        Cameras = 0x10,
        Monitors = 0x20,
        Salvos = 0x40
    }
}
