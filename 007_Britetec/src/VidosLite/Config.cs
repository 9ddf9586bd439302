/*
 * Wraps one redundant configuration file in static typed getters and setters, and adds tile-layout
 * serialization plus a byte-array integer reader. Init must run first: until it succeeds,
 * s_appConfig stays null, every getter returns its default and every setter, remover and token
 * call does nothing. Names passed to the accessors are relative to c_confPath. Writes flagged as
 * seal-relevant are checked against the stored value, and any change marks the seal broken and
 * raises SealBrokenEvent. CfgTileInfo stores each layout tile as one escaped string through
 * Config.GetString and Config.SetString.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using Britetec.Util;
using Britetec.VidosLite.Viewer;

namespace Britetec.VidosLite
{
	public class Config
	{
        /// <summary>
        /// Signature of the handlers for SealBrokenEvent; it takes no arguments, so handlers must
        /// read any state they need from the configuration.
        /// </summary>
        public delegate void SealBrokenEventDelegate();
		/// <summary>
		/// Raised synchronously inside SetElement, BreakSeal and RemoveElement when the seal
		/// breaks. The call is inside their try blocks, so an exception from a handler is logged
		/// and, in SetElement and RemoveElement, the pending write or removal is skipped.
		/// </summary>
		public static event SealBrokenEventDelegate SealBrokenEvent;
		
        /// <summary>
        /// Path to the parameter in app configuration.
        /// </summary>
        private const string c_confPath = "/config/viewer/monitorwall/";
		
		/// <summary>
		/// Returns false when the configuration file can't be opened. Calling it again while a file
		/// is already open keeps that instance and only re-runs the directory checks.
		/// </summary>
		public static bool Init()
		{
			// Directory creation failures are logged by CheckCreateDir and don't stop
			// initialization.
			CheckCreateDir(GetApplicationDataDir());
			CheckCreateDir(GetPersonalDir());
			CheckCreateDir(GetConfDir());
			CheckCreateDir(GetPersonalDir() + "\\tmp");
			CheckCreateDir(GetDumpDir());
			CheckCreateDir(GetVideosDir());
			CheckCreateDir(GetLanProfileDir());			

			try
			{
				if (s_appConfig == null)
				{
					s_appConfig = new Britetec.SystemData.RedundantAppConfigFile();
					// The device serial number is passed to the file's Init together with the
					// directory and base name.
					if (!s_appConfig.Init(GetConfDir(), "MWConfig", DeviceEnvironment.GetInstance().SerialNumber))
                    {
                        // Resetting to null keeps the class in its inert state, where getters
                        // return defaults instead of using a half-initialized file.
                        s_appConfig = null;
                        return false;
                    }
                    // Runs only when the file is first opened, so an existing serial number or
                    // UUID is never overwritten here.
                    SetBasicValuesIfNeeded();
				}
			}
			catch 
			{
                s_appConfig = null;
                return false;
			}

			return true;
		}

        /// <summary>
        /// Fills SerialNumber and UUID from the device environment only when each one reads back
        /// empty, whether missing or stored as an empty string.
        /// </summary>
        protected static void SetBasicValuesIfNeeded()
        {
            string serialNo = GetString("SerialNumber", "");
            if (serialNo == string.Empty)
                SetString("SerialNumber", DeviceEnvironment.GetInstance().SerialNumber, true);
            serialNo = GetString("UUID", "");
            if (serialNo == string.Empty)
                SetString("UUID", DeviceEnvironment.GetInstance().UUID, true);
        }

		/// <summary>
		/// Each setting is written only when it reads back as -1, meaning missing, unparsable or
		/// stored as -1. Values already present are left alone. Most defaults are written as
		/// seal-relevant, but the temperature thresholds and the monitor matrix are not.
		/// </summary>
		public static void SetDefaultValuesIfNeeded(bool isEmbeddedDevice, uint variantID)
		{
			int val = GetInt32("latency", -1);
			if (val == -1)
				SetInt32("latency", 100, true);
			val = GetInt32("automaticDisplayResolutionChange", -1);
			if (val == -1)
			{
				if (isEmbeddedDevice)
				{
					// One variant gets BestAt60Hz; every other embedded variant gets
					// BestAt1080p60. Non-embedded devices get Off.
					if ( variantID != (uint)VariantID.VIDEOJET_DECODER_8000_5i3 )
						SetInt32("automaticDisplayResolutionChange", (int)AutomaticVideoResolutionMode.BestAt1080p60, true);
					else
						SetInt32("automaticDisplayResolutionChange", (int)AutomaticVideoResolutionMode.BestAt60Hz, true);
				}
				else
					SetInt32("automaticDisplayResolutionChange", (int)AutomaticVideoResolutionMode.Off, true);
			}
			val = GetInt32("RcpPort", -1);
			if (val == -1)
				SetInt32("RcpPort", 1756, true);
			val = GetInt32("HttpPort", -1);
			if (val == -1)
				SetInt32("HttpPort", 80, true);
			val = GetInt32("HttpsPort", -1);
			if (val == -1)
				SetInt32("HttpsPort", 443, true);
			val = GetInt32("RtspPort", -1);
			if (val == -1)
				SetInt32("RtspPort", 554, true);
			val = GetInt32("RtspsPort", -1);
			if (val == -1)
				SetInt32("RtspsPort", 9554, true);
			val = GetInt32("MinTlsVersion", -1);
			if (val == -1)
				SetInt32("MinTlsVersion", 0x102, true);
			if (isEmbeddedDevice)
			{
				// Only the lower threshold is tested; the upper one is written alongside it.
				// Variants outside the three listed cases get neither value.
				val = GetInt32("temperatureLowerThreshold", -1);
				if (val == -1)
				{
					switch ((VariantID)variantID)
					{
						case VariantID.VIDEOJET_DECODER_7513_7i3:
							SetInt32("temperatureLowerThreshold", 75, false);
							SetInt32("temperatureUpperThreshold", 78, false);
							break;
						case VariantID.VIDEOJET_DECODER_7523_11i3:
							SetInt32("temperatureLowerThreshold", 75, false);
							SetInt32("temperatureUpperThreshold", 78, false);
							break;
						case VariantID.VIDEOJET_DECODER_7533_13i3:
							SetInt32("temperatureLowerThreshold", 75, false);
							SetInt32("temperatureUpperThreshold", 78, false);
							break;
					}
				}
				// monitorStartIndex0_1 serves as the marker for the whole default matrix, so the
				// matrix is built only when that key is missing.
				val = GetInt32("monitorStartIndex0_1", -1);
				if (val == -1)
				{
					// One variant supports 2 screens and all others 4. The first screen always
					// gets 4 monitors.
					int supportedScreenCount = (variantID == (uint)VariantID.VIDEOJET_DECODER_7523_11i3) ? 2 : 4;
					int monitorMaxCountOnScreen1 = 4;
					CreateDefaultIpMatrixConfig(supportedScreenCount, monitorMaxCountOnScreen1);
				}
            }
            val = GetInt32("cameoAspectRatio", -1);
			if (val == -1)
				SetInt32("cameoAspectRatio", 0, true);
			
			val = GetInt32("ReconnectLastDevices", -1);
			if (val == -1)
				SetInt32("ReconnectLastDevices", 1, true);
			val = GetInt32("CameoDistance", -1);
			if (val == -1)
				SetInt32("CameoDistance", 4, true);
			// Two variants get 30 tiles, other embedded variants 60, and non-embedded devices 64.
			val = GetInt32("maxTiles", -1);
            if (val == -1)
            {
                if (isEmbeddedDevice)
                {
                    switch ((VariantID)variantID)
                    {
                        case VariantID.VIDEOJET_DECODER_8000_5i3:
                            SetInt32("maxTiles", 30, true);
                            break;
                        case VariantID.VIDEOJET_DECODER_7513_7i3:
                            SetInt32("maxTiles", 30, true);
                            break;
                        default:
                            SetInt32("maxTiles", 60, true);
                            break;
                    }
                }
                else
                    SetInt32("maxTiles", 64, true);
            }
		}

        /// <summary>
        /// Writes screen 0's matrix description and one monitor entry per index. Indices are
        /// formatted as three hex digits, so with 4 monitors the entries are monitor001 to
        /// monitor004, and monitorIndices becomes "001 002 003 004" with single spaces and no
        /// trailing space.
        /// </summary>
        private static void CreateDefaultIpMatrixConfig(int supportedScreenCount, int monitorMaxCountOnScreen1)
		{
			SetInt32("monitorStartIndex0_1", 1, false);
			SetInt32("monitorMaxCount0_1", monitorMaxCountOnScreen1, false);
			SetInt32("decoderScreens0", 1, false);
			SetInt32("decoderSupportedScreens0", supportedScreenCount, false);
			StringBuilder monitorIndices = new StringBuilder();
			for (int i = 1; i <= monitorMaxCountOnScreen1; ++i)
			{
				// Plain SetElement is used, so these values are stored without the escaping that
				// SetString applies.
				SetElement(String.Format("monitor{0:X3}", i), String.Format("0 line=1 coder={0}", i), false);
 				SetElement(String.Format("monitorRaw{0:X3}", i), String.Format("0.0.0.0,1,{0},0", i), false);
				monitorIndices.AppendFormat("{0:X3}", i);
				if (i < monitorMaxCountOnScreen1)
					monitorIndices.Append(" ");
			}
			SetElement("monitorIndices", monitorIndices.ToString(), false);
		}

		/// <summary>
		/// Bit flags for Clear. Only RestoreIpConfig exists; on non-embedded devices it is ignored.
		/// </summary>
		public enum ClearConfigFlags
		{
			RestoreIpConfig			= 0x00000001
		}

		/// <summary>
		/// Replaces the configuration with an empty file, then rewrites the serial number and UUID.
		/// On embedded devices it also clears a registry value and resets or restores the network
		/// settings. Without an open file, only the registry step happens.
		/// </summary>
		public static void Clear(ClearConfigFlags flags, bool isEmbeddedDevice)
		{
			if (isEmbeddedDevice)
				Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Fabrikam\MonitorWall", "Args", "");

			if (s_appConfig != null)
			{
				bool saveIpConfig = false;
                if (isEmbeddedDevice)
                    saveIpConfig = ((flags & ClearConfigFlags.RestoreIpConfig) != 0);
				uint ipAddress = 0;
				uint subnet = 0;
				uint gateway = 0;
				string dhcpFlag = "";
				// The IP values are read before the file is emptied; afterwards they would come
				// back as defaults.
				if (saveIpConfig)
				{
					ipAddress = GetUInt32("ipAddress", 0);
					subnet = GetUInt32("subnetMask", 0);
					gateway = GetUInt32("gatewayAddress", 0);
					dhcpFlag = GetElement("dhcpFlag", "");
				}

				// Everything except what is written below is discarded, including sealingEnabled.
				// The following seal-relevant writes therefore don't break the seal.
				s_appConfig.CreateEmptyFile(Config.GetConfDir() + "\\" + "MWConfig");
				SetString("SerialNumber", DeviceEnvironment.GetInstance().SerialNumber, true);				
                SetString("UUID", DeviceEnvironment.GetInstance().UUID, true);
					
				if (saveIpConfig)
				{
					// A saved address of 0 covers both a stored 0 and a missing or unparsable
					// value. In that case the addresses are blanked and the previous dhcpFlag is
					// kept; otherwise the numbers are restored and dhcpFlag is blanked.
					if (ipAddress == 0)
					{
						SetElement("ipAddress","", true);
						SetElement("subnetMask","", true);
						SetElement("gatewayAddress", "", true);
						SetElement("dhcpFlag", dhcpFlag, true);
					}
					else
					{
						SetUInt32("ipAddress", ipAddress, true);
						SetUInt32("subnetMask", subnet, true);
						SetUInt32("gatewayAddress", gateway, true);
						SetElement("dhcpFlag", "", true);
					}
				}
				else if (isEmbeddedDevice)
				{
					SetElement("ipAddress", "", true);
					SetElement("subnetMask", "", true);
					SetElement("gatewayAddress", "", true);
					SetElement("dhcpFlag", "x", true);
				}
			}
		}

		/// <summary>
		/// Flushes pending data before dropping the instance. After this the class is inert again
		/// until Init is called.
		/// </summary>
		public static void Close()
		{
			if (s_appConfig != null)
			{
				s_appConfig.Flush();
				s_appConfig = null;
			}
		}

		/// <summary>
		/// Returns an empty string when no file is open. Otherwise it passes the full list of paths
		/// named in the comment below to the file's ToString, which decides how they appear in the
		/// output.
		/// </summary>
		public static string ToExportableString()
		{
			/* users: */
			/* alarm_ip */
			/* salvoPassword */
			/* monitors/monitor<i>/connection/layoutTile<j> */
			/* salvoCamera<snapshot> */
			/* salvoCameraRaw<snapshot> */
			/* monitor<id> */
			/* monitorRaw<id> */
			/* favorite<favId> */
			/* pwdChallenge */
			/* pwdChallengeSystemTimeS */
			/* eapIdentity */
			/* eapPassword */
			/* SNMP/Local/UserName */
			/* SNMP/Local/AuthPassword */
			/* SNMP/Local/PrivacyPassword */
			/* SNMP/Remote/UserName */
			/* SNMP/Remote/AuthPassword */
			/* SNMP/Remote/PrivacyPassword */
            if (s_appConfig == null)
                return "";

            List<String> paths = new List<String>();

			paths.Add("/config/viewer/monitorwall/users/service");
			paths.Add("/config/viewer/monitorwall/users/user");
			paths.Add("/config/viewer/monitorwall/users/live");

			// Covers alarm_ip ids 0 to 10 inclusive, 22 paths.
			for (int i = 0; i <= 10; ++i)
			{
				paths.Add(c_confPath + String.Format("alarm_ip[@id='{0}']/url", i));
				paths.Add(c_confPath + String.Format("alarm_ip[@id='{0}']/password", i));
			}

			paths.Add("/config/viewer/monitorwall/salvoPassword");
			paths.Add("/config/viewer/monitorwall/keyboard/password");

			// Produces 9 monitors times 64 tiles. The tile index j-1 runs from 0 to 63, matching
			// CfgTileInfo.Path, which uses CoderId-1.
			for (int i = 1; i <= 9; ++i)
				for (int j = 1; j <= 64; ++j)
					paths.Add(c_confPath + String.Format("monitors/monitor{0}/connection/layoutTile{1}", i, j-1));

			// Covers every three-hex-digit id, 000 to FFF, giving 8192 paths. The monitor loop
			// below adds as many again.
			for (int i = 0; i < 0x1000; ++i)
			{
				paths.Add(c_confPath + String.Format("salvoCamera{0:X3}", i));
				paths.Add(c_confPath + String.Format("salvoCameraRaw{0:X3}", i));
			}

			for (int i = 0; i < 0x1000; ++i)
			{
				paths.Add(c_confPath + String.Format("monitor{0:X3}", i));
				paths.Add(c_confPath + String.Format("monitorRaw{0:X3}", i));
			}

			// Produces favorite10 to favorite99, 90 paths with decimal digits.
			for (int i = 1; i <= 9; ++i)
				for (int j = 0; j < 10; ++j)
					paths.Add(c_confPath + String.Format("favorite{0}{1}", i, j));

			paths.Add("/config/viewer/monitorwall/pwdChallenge");
			paths.Add("/config/viewer/monitorwall/pwdChallengeSystemTimeS");
			paths.Add("/config/viewer/monitorwall/eapIdentity");
			paths.Add("/config/viewer/monitorwall/eapPassword");

			paths.Add("/config/viewer/monitorwall/SNMP/Local/UserName");
			paths.Add("/config/viewer/monitorwall/SNMP/Local/AuthPassword");
			paths.Add("/config/viewer/monitorwall/SNMP/Local/PrivacyPassword");

			paths.Add("/config/viewer/monitorwall/SNMP/Remote/UserName");
			paths.Add("/config/viewer/monitorwall/SNMP/Remote/AuthPassword");
			paths.Add("/config/viewer/monitorwall/SNMP/Remote/PrivacyPassword");

            return s_appConfig.ToString(paths);
		}

		/// <summary>
		/// A missing element yields defVal's own text, which converts back to defVal. A stored
		/// value that can't be converted also returns defVal. For example, "abc" with defVal -1
		/// gives -1.
		/// </summary>
		public static int GetInt32(string path, int defVal)
		{
			try 
			{
				return Convert.ToInt32(GetElement(path, defVal.ToString()));
			}
			catch 
			{
				return defVal;
			}
		}

        public static uint GetUInt32(string path, uint defVal)
        {
            try
            {
                return Convert.ToUInt32(GetElement(path, defVal.ToString()));
            }
            catch
            {
                return defVal;
            }
        }

        /// <summary>
        /// The default is formatted as hex so that a missing element parses back to defVal; 255
        /// becomes "FF". No "0x" prefix is accepted.
        /// </summary>
        public static uint GetUInt32FromHex(string path, uint defVal)
        {
            try
            {
                return UInt32.Parse(GetElement(path, String.Format("{0:X}", defVal)), System.Globalization.NumberStyles.AllowHexSpecifier);
            }
            catch
            {
                return defVal;
            }
        }
		
		/// <summary>
		/// Convert.ToBoolean accepts only "True" and "False" in any case; "1", "0" or "yes" fall
		/// back to defVal.
		/// </summary>
		public static bool GetBool (string path, bool defVal)
		{
			try
			{
				return Convert.ToBoolean(GetElement(path, defVal.ToString()));
			}
			catch
			{
				return defVal;
			}
		}

        /// <summary>
        /// Reverses SetString's escaping. &amp;amp; is replaced last so that a stored
        /// "&amp;amp;lt;" comes back as the literal "&amp;lt;" and not as "&lt;". Values written
        /// with plain SetElement are unescaped here too.
        /// </summary>
        public static string GetString(string name, string defVal)
        {
            string val = GetElement (name, defVal );
            return val.Replace("&apos;", "\'").Replace("&quot;", "\"").Replace("&gt;", ">").Replace("&lt;", "<")
                .Replace("&nl;", "\n").Replace("&cr;", "\r").Replace("&tab;", "\t").Replace("&amp;", "&");
        }

        /// <summary>
        /// Returns defVal when no file is open, when the element is not found, or when the lookup
        /// throws. A value that was found is returned even if it is empty.
        /// </summary>
        public static string GetElement(string name, string defVal)
        {
            try
            {
                if (s_appConfig == null)
                    return defVal;

                bool bValueFound = true;

                string sRet = s_appConfig.GetElement(c_confPath + name, ref bValueFound);
                if (!bValueFound)
                    sRet = defVal;

                return sRet;
            }
            catch
            {
            }

            return defVal;
        }
		
		/// <summary>
		/// Returns an empty list when no file is open or the lookup throws. A not-found element is
		/// only logged, and whatever list the file returned is passed on.
		/// </summary>
		public static List<System.Tuple<string, string>> GetChildElements(string name)
		{
            try
            {
                if (s_appConfig == null)
                    return new List<System.Tuple<string, string>>();

                bool bValueFound = true;

                var childs = s_appConfig.GetChildElements(c_confPath + name, ref bValueFound);
                if (!bValueFound)
                    Britetec.Util.Logger.Log(Logger.LogType.Warning, "Config element {0} could not be resolved when requesting child elements.", name);

                return childs;
            }
            catch (Exception e)
            {
                Britetec.Util.Logger.Log(Logger.LogType.Error, "Failed to get child elements from config element {0}:  {1}.", name, e.Message);
            }

			return new List<System.Tuple<string, string>>();
		}
		
		/// <summary>
		/// Stored as invariant-free ToString text, so GetInt32 reads it back with Convert.ToInt32.
		/// </summary>
		public static void SetInt32(string path, int val, bool relevantForSeal)
		{
			SetElement(path, val.ToString(), relevantForSeal);
		}

        public static void SetUInt32(string path, uint val, bool relevantForSeal)
        {
            SetElement(path, val.ToString(), relevantForSeal);
        }

		/// <summary>
		/// Stored as "True" or "False", the forms GetBool accepts.
		/// </summary>
		public static void SetBool(string path, bool val, bool relevantForSeal)
		{
			SetElement(path, val.ToString(), relevantForSeal);
		}

		/// <summary>
		/// Escapes &amp; first so the ampersands of the entities added afterwards are not escaped
		/// again; "a&lt;b" is stored as "a&amp;lt;b". Read such values with GetString.
		/// </summary>
		public static void SetString(string name, string val, bool relevantForSeal)
		{
			SetElement(name, val.Replace("&", "&amp;").Replace("\t", "&tab;").Replace("\n", "&nl;").Replace("\r", "&cr;")
				.Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("\'", "&apos;"), relevantForSeal);
		}

		/// <summary>
		/// Seal check: when sealingEnabled is "1" and the flag is set, the current value is read
		/// using a sentinel default. A missing element therefore never equals the new value, so a
		/// first-time write also breaks the seal. Writing an identical value leaves the seal
		/// intact.
		/// </summary>
		public static void SetElement(string name, string val, bool relevantForSeal)
		{
			try
			{
				if (s_appConfig == null)
					return;

				if (relevantForSeal)
				{
					if ( GetElement("sealingEnabled", "") == "1" )
					{
						string defVal = "This is a string that will probably not occur in the config database.";
						string temp = GetElement(name, defVal);
						if (val != temp)
						{
                            // Written directly on s_appConfig rather than through SetElement, so
                            // no second seal check runs.
                            s_appConfig.SetElement("/config/viewer/monitorwall/sealState", "2");

                            if (SealBrokenEvent != null )
                                SealBrokenEvent();
						}
					}
				}

                s_appConfig.SetElement(c_confPath + name, val);
			}
			catch(Exception ex)
			{
				Logger.Log(Logger.LogType.Error, "Failed to set element in config: {0}", ex.Message);
			}
		}

		/// <summary>
		/// Marks the seal broken and raises the event without writing any other element. It does
		/// nothing unless sealingEnabled is "1".
		/// </summary>
		public static void BreakSeal()
		{
			try
			{
                if (s_appConfig == null)
					return;

				if ( GetElement("sealingEnabled", "") == "1" )
				{
                    s_appConfig.SetElement("/config/viewer/monitorwall/sealState", "2");

                    if (SealBrokenEvent != null)
                        SealBrokenEvent();
				}
			}
			catch(Exception ex)
			{
				Logger.Log(Logger.LogType.Error, "Failed to break seal in config: {0}", ex.Message);
			}
		}
		
		/// <summary>
		/// Delegated straight to the file with the prefix added. No seal check is made for token
		/// additions.
		/// </summary>
		public static void AddUniqueToken(string path, string token, char delimiter)
		{
			try
			{
				if (s_appConfig == null)
					return;

                s_appConfig.AddUniqueToken(c_confPath + path, token, delimiter);
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogType.Error, "Failed to add unique token to element in config: {0}", ex.Message);
			}
		}

		/// <summary>
		/// Unlike SetElement, the seal breaks only when the element currently exists, which is when
		/// the read returns something other than the sentinel. Removing a missing element leaves
		/// the seal intact.
		/// </summary>
		public static void RemoveElement(string name, bool relevantForSeal)
		{
			try
			{
                if (s_appConfig == null)
					return;

				if (relevantForSeal)
				{
					if ( GetElement("sealingEnabled", "") == "1" )
					{
						string defVal = "This is a string that will probably not occur in the config database.";
						string temp = GetElement(name, defVal);
						if (defVal != temp)
						{
                            s_appConfig.SetElement("/config/viewer/monitorwall/sealState", "2");

                            if (SealBrokenEvent != null)
                                SealBrokenEvent();
						}
					}
				}

                s_appConfig.RemoveElement(c_confPath + name);
			}
			catch(Exception ex)
			{
				Logger.Log(Logger.LogType.Error, "Failed to remove element in config: {0}", ex.Message);
			}
		}

		/// <summary>
		/// Application data root. The conf directory and the configuration file live beneath it.
		/// </summary>
		public static string GetApplicationDataDir()
		{
			return System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\Fabrikam\VIDOS";
		}

		public static string GetPersonalDir()
		{
			return System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + @"\Fabrikam\VIDOS";
		}

		public static string GetDumpDir()
		{
			// If the PlatformManager directory on C: exists, fixed paths on drive E: are used;
			// otherwise the folder goes under the user's documents folder. This is checked again
			// on every call.
			return System.IO.Directory.Exists("C:\\PlatformManager") ? @"E:\dumps" : GetPersonalDir()+ @"\dumps";
		}

		public static string GetVideosDir()
		{
			return System.IO.Directory.Exists("C:\\PlatformManager") ? @"E:\Videos" : GetPersonalDir()+ @"\Videos";
		}

		public static string GetConfDir()
		{
			return GetApplicationDataDir()+ @"\conf";
		}

		/// <summary>
		/// Computed once and cached. The empty string marks "not yet computed".
		/// </summary>
		public static string GetLanProfileDir()
		{
			if(s_lanProfileDir == "")
				s_lanProfileDir = System.IO.Directory.Exists("C:\\PlatformManager") ? @"E:\VIDOS\LanProfile" : GetPersonalDir()+ @"\LanProfile";

			return s_lanProfileDir;
		}

		/// <summary>
		/// Cached the same way as GetLanProfileDir, with the same drive choice.
		/// </summary>
		public static string LogDir
		{
			get
			{
				if (s_logDir == "")
					s_logDir = System.IO.Directory.Exists("C:\\PlatformManager") ? @"E:\VIDOS\Log" : GetPersonalDir()+ @"\Log";

				return s_logDir;
			}
		}

		/* private section */
		private static bool CheckCreateDir(string path)
		{
			try 
			{
				if (System.IO.Directory.Exists(path)) return true;
				Logger.Log(Logger.LogType.Debug, "Creating directory {0}", path);
				System.IO.Directory.CreateDirectory(path); 
			} 
			catch (System.Exception e) 
			{
				Logger.Log(Logger.LogType.Error, "Creating directory {0} failed: {1}", path, e.Message);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Shared by every static member. Null means "not initialized", which makes the accessors
		/// fall back to defaults or no-ops.
		/// </summary>
		private static SystemData.RedundantAppConfigFile s_appConfig = null;
		private static string s_lanProfileDir = "";
		private static string s_logDir = "";
	}

	/// <summary>
	/// One layout tile of one monitor. LineId and CoderId select the configuration path, and the
	/// remaining fields are stored together as one semicolon-separated string.
	/// </summary>
	public class CfgTileInfo
	{
		/// <summary>
		/// Written as the first field. FromStr treats version 1 specially when reading the URL.
		/// </summary>
		private const int Version = 2;
		/// <summary>
		/// Stands in for ';' inside the URL so that the URL can't split the field list.
		/// </summary>
		private const string semicolonReplacement = "__semicolon__";
		public int CoderId = 0;
		public int LineId = 0;
		public int EncoderId = 0;
		public int EncoderLineId = 0;
		public int Flags = 0;
		public int Port = 0;
		public string Proxy = "";
		public string Url = "";
		public int ViewType = 0;
		public double CenterX = 0.0;
		public double CenterY = 0.0;
		public double Pan = 0.0;
		public double Tilt = 0.0;
		public double Scale = 0.0;
		public int Preset = -1;
		public int CameraKey = -1;
		public string OnvifTransportProtocol = "";
		public string OnvifProfileToken = "";
		/// <summary>
		/// For example, LineId 2 and CoderId 1 give monitors/monitor2/connection/layoutTile0.
		/// </summary>
		private string Path { get { return "monitors/monitor" + LineId.ToString() + "/connection/layoutTile" + (CoderId-1).ToString(); } }

		public CfgTileInfo(int lineId, int coderId)
		{
			LineId = lineId;
			CoderId = coderId;
		}
	
		/// <summary>
		/// Writes 16 fields, each followed by ';': version, encoder id, encoder line, flags, port,
		/// proxy, URL, view type, five doubles, preset, then the two ONVIF strings as Base64 of
		/// UTF-16 bytes, left empty when blank. CameraKey is not written.
		/// </summary>
		private string ToStr()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(Version).Append(";");
			sb.Append(EncoderId).Append(";");
			sb.Append(EncoderLineId).Append(";");
			sb.Append(Flags).Append(";");
			sb.Append(Port).Append(";");
			sb.Append(Proxy).Append(";");
			// The URL is HTML-encoded, then its semicolons are replaced, and FromStr reverses
			// these steps in the opposite order. The proxy is written raw, so a ';' in it would
			// shift every later field.
			sb.Append(System.Web.HttpUtility.HtmlEncode(Url).Replace(";", semicolonReplacement)).Append(";");
			sb.Append(ViewType).Append(";");
			sb.Append(CenterX).Append(";");
			sb.Append(CenterY).Append(";");
			sb.Append(Pan).Append(";");
			sb.Append(Tilt).Append(";");
			sb.Append(Scale).Append(";");
			sb.Append(Preset).Append(";");
			if (OnvifTransportProtocol.Length > 0)
				sb.Append(Convert.ToBase64String(Encoding.Unicode.GetBytes(OnvifTransportProtocol)));
			sb.Append(";");
			if (OnvifProfileToken.Length > 0)
				sb.Append(Convert.ToBase64String(Encoding.Unicode.GetBytes(OnvifProfileToken)));
			sb.Append(";");
			return sb.ToString();
		}

		/// <summary>
		/// Resets every field except LineId and CoderId before parsing, so fields missing from the
		/// string keep their defaults. Empty or null input gives defaults and returns true. Returns
		/// false only when parsing throws, which can happen on invalid Base64.
		/// </summary>
		private bool FromStr(string str)
		{
			EncoderId = 0;
			EncoderLineId = 0;
			Flags = 0;
			Port = 0;
			Proxy = "";
			Url = "";
			ViewType = 0;
			CenterX = 0.0;
			CenterY = 0.0;
			Pan = 0.0;
			Tilt = 0.0;
			Scale = 0.0;
			Preset = -1;
			CameraKey = -1;
			OnvifTransportProtocol = "";
			OnvifProfileToken = "";
			try
			{
				if (!String.IsNullOrEmpty(str))
				{
					int tokenIndex = 0;
					int start = 0;
					int urlEncoding = 0;
					int i = 0;

					// A token is handled only when its closing ';' is reached, so any text after
					// the last ';' is ignored. ToStr ends with ';', so every field it writes is
					// processed.
					for (; i < str.Length; i ++)
					{
						if (str[i] == ';')
						{
							++tokenIndex;
							string token = str.Substring(start, i - start);
							start = i + 1;

							int val = 0;
							// Numeric tokens are tried as both int and double, but each switch
							// applies only to its own indices. A token that doesn't parse leaves
							// the field at its reset value.
							if (Int32.TryParse(token, out val))
							{
								switch (tokenIndex)
								{
									case 1: urlEncoding = val; break;
									case 2: EncoderId = val; break;
									case 3: EncoderLineId = val; break;
									case 4: Flags = val; break;
									case 5: Port = val; break;
									case 8: ViewType = val; break;
									case 14: Preset = val; break;
								}
							}

							double fval = 0.0;
							if (Double.TryParse(token, out fval))
							{
								switch (tokenIndex)
								{
									case 9: CenterX = fval; break;
									case 10: CenterY = fval; break;
									case 11: Pan = fval; break;
									case 12: Tilt = fval; break;
									case 13: Scale = fval; break;
								}
							}

							if (tokenIndex == 6)
							{
								Proxy = token;
								// For version 1 data, the URL is everything after the sixth ';',
								// including later semicolons. A following token 7 would overwrite
								// it.
								if (urlEncoding == 1)
									Url = System.Web.HttpUtility.HtmlDecode(str.Substring(i + 1));
							}
							else if (tokenIndex == 7)
								Url = System.Web.HttpUtility.HtmlDecode(token.Replace(semicolonReplacement, ";"));
							else if (tokenIndex == 15)
							{
								if (token.Length > 0)
									OnvifTransportProtocol = Encoding.Unicode.GetString(Convert.FromBase64String(token));
							}
							else if (tokenIndex == 16)
							{
								if (token.Length > 0)
									OnvifProfileToken = Encoding.Unicode.GetString(Convert.FromBase64String(token));
							}
						}
					}
				}
			}
			catch
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Seal-irrelevant write through SetString, so characters such as '&lt;' in the serialized
		/// text are escaped in the file.
		/// </summary>
		public void SaveToConfig()
		{
			Config.SetString(Path, ToStr(), false);
		}

		/// <summary>
		/// If the stored text can't be parsed, the stored entry is blanked and the fields are reset
		/// to defaults, so the next load succeeds.
		/// </summary>
		public void LoadFromConfig()
		{
			if (!FromStr(Config.GetString(Path, "")))
			{
				Config.SetString(Path, "", false);
				FromStr("");
			}
		}
	}

	/// <summary>
	/// Byte-array helpers. Neither method allocates; they work in place on the caller's arrays.
	/// </summary>
	public class ConvertArrayVL
	{
		/// <summary>
		/// Copies src[0] to src[destLen-1] into dest starting at destStart. No bounds are checked
		/// beyond the runtime's own array checks.
		/// </summary>
		public static void Copy(ref byte[] dest, int destStart, int destLen, byte[] src)
		{
			for (int n = 0; n < destLen; n++)
			{
				dest[destStart + n] = src[n];
			}
		}


		/// <summary>
		/// Returns 0 when arr is null or shorter than start+length. Each byte shifts the value left
		/// by 8; big-endian reads forward and little-endian reads backward. For example, bytes 12
		/// 34 give 0x1234 big-endian and 0x3412 little-endian.
		/// </summary>
		public static System.Int32 ToInt32(byte[] arr, int start, int length, ByteOrderVL arrByteOrder)
		{
			if (arr == null || arr.Length < (start + length))
			{
				return 0;
			}

			uint val = 0;
			if (arrByteOrder == ByteOrderVL.BigEndian)
			{
				for (int i = 0; i < length; i++)
				{
					val <<= 8;
					val |= arr[start + i];
				}
			}
			else
			{
				for (int i = length - 1; i >= 0; i--)
				{
					val <<= 8;
					val |= arr[start + i];
				}
			}
			// The unsigned accumulator is cast to int, so a 4-byte value with the top bit set
			// comes back negative.
			return (int)val;
		}
	}
}
