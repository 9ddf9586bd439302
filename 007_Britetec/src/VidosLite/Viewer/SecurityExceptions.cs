namespace Britetec.VidosLite
{
	/// <summary>
	/// The security exceptions allowed on this device: config "SecurityExceptions" holds a mask of
	/// SecurityExceptionEnum bits, 0 (no exception) by default.
	/// </summary>
	public static class SecurityExceptions
	{
		public static bool IsSet(SecurityExceptionEnum securityException)
		{
			return (Config.GetInt32("SecurityExceptions", 0) & (int)securityException) != 0;
		}
	}
}
