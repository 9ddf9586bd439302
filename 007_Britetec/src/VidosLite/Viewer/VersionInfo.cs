namespace Britetec.VidosLite.Viewer
{
    /// <summary>
    /// Contains the version information.
    /// </summary>
    public static class VersionInfo
    {

        /// <summary>
        /// These must stay in step with ProductVersion below, which writes them with zero padding.
        /// </summary>
        public const int Major = 11;
        public const int Minor = 1;

        /// <summary>
        /// The build part of the version numbers.
        /// </summary>
        public const int Build = 0;

        /// <summary>
        /// The version information of the VMS (product version of the VMS MSCOM dlls and main viewer program)
        /// </summary>
        public const string ProductVersion = "11" + "." + "01" + "." + "0000";

        /// <summary>
        /// The version information of the VMS (to be shown by the GUI applications)
        /// </summary>
        public const string FileVersion = ProductVersion + "." + "000095";
    }
}
