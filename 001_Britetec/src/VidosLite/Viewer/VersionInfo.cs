namespace Britetec.VidosLite.Viewer
{
	/// <summary>
	/// This class defines constants which will be automatically updated by
	/// SubWCRev.
	/// It assists in finding out which exact svn version of the source this
	/// application came from.
	/// </summary>
	public static class VersionInfo
	{
		public const int Major = 10;
		public const int Minor = 0;
		public const int Build = 164;
		public const uint SvnRevision = 7547;
		/// <summary>
		/// Seconds since the Unix epoch.
		/// </summary>
		public const uint BuildTime = 1441899211;    // unixtime

		/// <summary>
		/// Major, Minor and Build written as zero-padded text.
		/// </summary>
		public const string ProductVersion = "10.00.0164";
	}
}
