using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Britetec.VidosLite.Viewer
{
	/// <summary>
	/// This class is used to do digest authentication.
	/// </summary>
	public class DigestAuthentication
	{
		/// <summary>
		/// Constructs an instance of the class.
		/// </summary>
		/// <param name="credentials">The collection of user credentials containing user name and password pairs.</param>
		/// <param name="realm">A string that should be organization specific and used to describe this authentication instance.</param>
		public DigestAuthentication(SortedDictionary<string, string> credentials, string realm)
		{
			m_credentials = credentials;

			m_realm = realm;
			// Each random byte gives one hex digit from its low nibble, so 34 bytes make a 34-char
			// nonce. The nonce and opaque stay fixed for the life of this instance.
			m_nonce = GetRandomHexString(34);
			m_opaque = GetRandomHexString(32);

			UserName = "";

			try {
				// If MD5 cannot be created, IsSupported is false and CalcHash gives empty strings.
				m_md5 = MD5.Create();
			}
			catch {
				m_md5 = null;
			}
		}

		/// <summary>
		/// May be true or false if instance of class is supported or not.
		/// </summary>
		public bool IsSupported
		{
			get {
				return m_md5 != null;
			}
		}

		/// <summary>
		/// Gives the name of the user if authentication has succeeded.
		/// </summary>
		public string UserName { get; private set; }

		/// <summary>
		/// Generates a string of random ASCII chars.
		/// </summary>
		/// <param name="length">The length of the resulting string.</param>
		/// <returns>The random string.</returns>
		private string GetRandomHexString(int length)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();

			byte[] randomBytes = new byte[length];
			m_random.GetBytes(randomBytes);

			for (int i = 0; i < length; ++i) {
				sb.Append((randomBytes[i] & 0x0f).ToString("x"));
			}

			return sb.ToString();
		}

		/// <summary>
		/// Gets the authentication header string to send to the client.
		/// </summary>
		/// <returns>The authentication header string.</returns>
		public string GetAuthenticationHeaderValue()
		{
			return string.Format("Digest realm=\"{0}\", qop=\"auth,auth-int\", nonce=\"{1}\", opaque=\"{2}\"", m_realm, m_nonce, m_opaque);
		}

		/// <summary>
		/// Checks if the current request is authentication and if so, if authentication passes or not.
		/// </summary>
		/// <param name="rtspRequestInfo">The received rtsp request.</param>
		/// <param name="authenticated">Gives true if authentication passes, false otherwise.</param>
		/// <returns>True if the current request is an authentication request, false otherwise.</returns>
		public bool Check(RtspRequestInfo rtspRequestInfo, out bool authenticated)
		{
			authenticated = false;

			string headerValue = "";

			// The header lookup is by the lower-case key "authorization", so the headers
			// collection must be filled with lower-case keys.
			if (rtspRequestInfo.Headers.TryGetValue("authorization", out headerValue)) {
				// True is returned for any Digest header, even if it fails to parse or to verify;
				// authenticated is the real result.
				if (headerValue.ToLower().IndexOf("digest ") == 0) {
					// authentication request received

					m_nc++;

					string username = "";
					string realm = "";
					string nonce = "";
					string uri = "";
					string qop = "";
					string cnonce = "";
					string response = "";
					string opaque = "";
					string nc = "";

					foreach (var part in headerValue.Substring(7).Split(','))
					{
						// The split is only on the first '=', so a value that contains '=' stays
						// whole. The split on ',' also cuts quoted values that contain commas.
						var keyValue = part.Trim().Split(new[] { '=' }, 2);
						if (keyValue.Length == 2)
						{
							switch (keyValue[0])
							{
								case "username": username = keyValue[1].Trim(new[] { ' ', '"' }); break;
								case "realm": realm = keyValue[1].Trim(new[] { ' ', '"' }); break;
								case "nonce": nonce = keyValue[1].Trim(new[] { ' ', '"' }); break;
								case "uri": uri = keyValue[1].Trim(new[] { ' ', '"' }); break;
								case "qop": qop = keyValue[1].Trim(new[] { ' ', '"' }); break;
								case "cnonce": cnonce = keyValue[1].Trim(new[] { ' ', '"' }); break;
								case "response": response = keyValue[1].Trim(new[] { ' ', '"' }); break;
								case "opaque": opaque = keyValue[1].Trim(new[] { ' ', '"' }); break;
								case "nc": nc = keyValue[1].Trim(new[] { ' ', '"' }); break;
							}
						}
					}

					// The client nc is hex, e.g. "00000010" is 16. If no nc is given, the
					// incremented local counter is used instead.
					if (nc != "")
					{
						int val;
						if (Int32.TryParse(nc, System.Globalization.NumberStyles.HexNumber, null, out val))
							m_nc = val;
					}

					// Only qop "auth" can pass; "auth-int" is offered in the header but always
					// fails here.
					if (qop == "auth")
					{
						// nc must be higher than the last accepted nc, so a replayed response with
						// the same nc is refused.
						if (realm == m_realm && nonce == m_nonce && opaque == m_opaque && m_nc > m_lastNc)
						{
							string password;

							if (m_credentials.TryGetValue(username, out password))
							{
								string a1 = CalcHash(m_md5, string.Format("{0}:{1}:{2}", username, m_realm, password));
								string a2 = CalcHash(m_md5, string.Format("{0}:{1}", rtspRequestInfo.Method, uri));
								// The nc is formatted as eight hex digits, e.g. 10 gives
								// "0000000a".
								string res = CalcHash(m_md5, string.Format("{0}:{1}:{2:x8}:{3}:{4}:{5}", a1, m_nonce, m_nc, cnonce, qop, a2));

								if (response == res)
								{
									// The counter moves on only after a successful check, so
									// failed attempts do not use up nc values.
									m_lastNc = m_nc;
									UserName = username;
									authenticated = true;
								}
							}
						}
					}

					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Calculates the MD5 checksum of a given string.
		/// </summary>
		/// <param name="md5">The MD5 algorithm to use.</param>
		/// <param name="data">The data for which to calculate the MD5 checksum of.</param>
		/// <returns>The MD5 checksum of the given input string, empty string if error occurs.</returns>
		private string CalcHash(MD5 md5, string data)
		{
			if (md5 == null) return "";

			byte[] hash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(data));

			System.Text.StringBuilder sb = new System.Text.StringBuilder();

			for (int i = 0; i < hash.Length; ++i) {
				sb.Append(hash[i].ToString("x2"));
			}

			return sb.ToString();
		}


		private SortedDictionary<string, string> m_credentials = null;  // the collection of user name / password pairs

		private string m_realm = "";
		private string m_nonce = "";
		private string m_opaque = "";
		private int m_nc = 0;
		private int m_lastNc = 0;													// nonce count of the last accepted request, each request must use a higher one

		private MD5 m_md5 = null;

		private RandomNumberGenerator m_random = RandomNumberGenerator.Create();	// random generator
	}
}
