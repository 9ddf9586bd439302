using System;

namespace Britetec
{
    /// <summary>
    /// Provides a number of static functions to parse urls/io strings and extract
    /// the ip address
    /// </summary>
    public class IpParser
    {
        #region Public static functions
        /// <summary>
        /// Gets the device id in the io string
        /// </summary>
        /// <returns>the device id as ip or "" if invalid url</returns>
        public static string getID(string url_)
        {
            string url = url_;
            if (url == null) url = "";

            // Block format strings are handed back as given.
            if (url.StartsWith("blockformat://"))
            {
                return url_;
            }

            //remove everything before @ (login)
            int at = url.LastIndexOf("@");
            string rurl = url;
            if (at > -1)
            {
                rurl = rurl.Substring(at + 1);
            }
            //remove http, https
            int colon = rurl.IndexOf(":");
            int slash = rurl.IndexOf("/");
            // A scheme is only taken off when the first ":" is directly followed by "/"; the three
            // characters skipped stand for "://".
            if (colon > -1 && slash > -1 && colon + 1 == slash)
            {
                rurl = rurl.Substring(colon + 3);
            }

            return rurl;
        }
        /// <summary>
        /// Gets the ip in the io string
        /// </summary>
        /// <returns>the io ip or "" if invalid url</returns>
        public static string getIP(string url_)
        {
            string url = url_;
            if (url == null) url = "";

            if (url.StartsWith("blockformat://"))
            {
                return url_;
            }

            //remove everything before @ (login)
            int at = url.LastIndexOf("@");
            string rurl = url;
            if (at > -1)
            {
                rurl = rurl.Substring(at + 1);
            }
            //remove http, https
            int colon = rurl.IndexOf(":");
            int slash = rurl.IndexOf("/");
            if (colon > -1 && slash > -1 && colon + 1 == slash)
            {
                rurl = rurl.Substring(colon + 3);
            }

            //remove the port and everything behind (last ":")
            colon = rurl.LastIndexOf(":");
            if (colon > -1) rurl = rurl.Substring(0, colon);

            return rurl;
        }
        /// <summary>
        /// Gets the ip in the given io string as string
        /// </summary>
        /// <param name="url">the io url</param>
        /// <param name="http">true returned if url contains http in turbo mode</param>
        /// <param name="https">true returned if url contains https in turbo mode</param>
        /// <param name="port">the int representation of the port (-1 if none specified)</param>
        /// <returns>the ip as url in blockformat (for some reason...)</returns>
        public static string UrlToIpString(string url, out bool http, out bool https, out int port)
        {
            http = false;
            https = false;
            port = -1;
            if (url.StartsWith("http://"))
            {
                http = true;
                url = url.Substring(7);
            }
            if (url.StartsWith("https://"))
            {
                https = true;
                url = url.Substring(8);
            }
            int col = url.IndexOf(":");
            if (col > -1)
            {
                // Anything after the first ":" must be a bare number; if parsing fails, port
                // becomes 0, not -1.
                int.TryParse(url.Substring(col + 1), out port);
                url = url.Substring(0, col);
            }
            return url;
        }
        /// <summary>
        /// Gets the ip in the given io string as string
        /// </summary>
        /// <param name="url">the io url</param>
        /// <returns>the ip as url in blockformat (for some reason...)</returns>
        public static string UrlToIpString(string url)
        {
            bool http, https;
            int port;
            return UrlToIpString(url, out http, out https, out port);
        }
        /// <summary>
        /// Gets the ip in the given io string as uint
        /// </summary>
        /// <param name="url">the io url</param>
        /// <returns>the ip as uint</returns>
        public static uint UrlToIp(string url)
        {
            /* extract everything that is not : or / from url
             * parse the resulting string for ip
             * */
            int srv = url.IndexOf("://");
            // With no scheme the host starts at index 0.
            srv = srv < 0 ? 0 : srv + 3;
            char[] uri_delims = { ':', '?', '/', ' ' };

            int at = url.IndexOf('@');
            // A login before "@" moves the host start past it; an "@" at index 0 is ignored.
            if (at > 0)
                srv = at + 1;

            int endIP = url.IndexOfAny(uri_delims, srv);
            // No delimiter after the host means it runs to the end of the string.
            if (endIP < srv)
                endIP = url.Length;

            string[] longIPString = url.Substring(srv, endIP - srv).Split('.');

            // Anything other than four dotted parts, such as a host name, gives uint.MaxValue.
            if (longIPString.Length != 4)
                return uint.MaxValue;

            uint ret = 0;

            for (int i = 0; i < longIPString.Length; i++)
            {
                int part;
                // A non-numeric part, such as a label of a host name, gives uint.MaxValue too.
                if (!int.TryParse(longIPString[i], out part))
                    return uint.MaxValue;
                ret <<= 8;
                ret += (uint)part;
            }
            return ret;

        }
        #endregion
    }
}
