namespace Britetec.VidosLite.Viewer
{
	/// <summary>
	/// This class contains the session description information containing information describing the H264 stream.
	/// </summary>
	public class SessionDescriptionInfo
	{
		/// <summary>
		/// Creates an instance of this class.
		/// </summary>
		public SessionDescriptionInfo()
		{
			// Sps and Pps start as null, and they must be set before the description is used for a
			// DESCRIBE response, because encoding a null array throws.
			ProfileIdc = 0;
			ProfileIop = 0;
			Level = 0;
			Sps = null;
			Pps = null;
		}

		/// <summary>
		/// Gets or sets the profile IDC value.
		/// </summary>
		public uint ProfileIdc { get; set; }

		/// <summary>
		/// Gets or sets the profile IOP value.
		/// </summary>
		public uint ProfileIop { get; set; }

		/// <summary>
		/// Gets or sets the level value.
		/// </summary>
		public uint Level { get; set; }

		/// <summary>
		/// Gets or sets the SPS.
		/// </summary>
		public byte[] Sps { get; set; }

		/// <summary>
		/// Gets or sets the PPS.
		/// </summary>
		public byte[] Pps { get; set; }
	}
}
