using System;

namespace Britetec
{
    public class IpParser
    {
        /// <summary>
        /// get ID of an URL or IP
        /// </summary>
        /// <param name="url_">URL or IP</param>
        /// <returns>ID of the account</returns>
        public static string getID(string url_)
        {
            string url = url_;
            if (url == null)
                url = string.Empty;

            if (url.StartsWith("blockformat://"))
                return url_;

            // remove "user:pass@"
            int indexat = url.LastIndexOf("@");
            string url2 = url;
            if (indexat > -1)
                url2 = url2.Substring(indexat + 1);

            // track http:// and https://
            int colonIndex = url2.IndexOf(":");
            int slashIndex = url2.IndexOf("/");
            if (colonIndex > -1 && slashIndex > -1 && colonIndex + 1 == slashIndex)
                url2 = url2.Substring(colonIndex + 3);

            return url2;
        }

        public static string getIP(string url_)
        {
            string url = url_;
            if (url == null)
                url = "";

            if (url.StartsWith("blockformat://"))
                return url_;

            // remove "user:pass@"
            int indexat = url.LastIndexOf("@");
            string url2 = url;
            if (indexat > -1)
                url2 = url2.Substring(indexat + 1);

            // track http:// and https://
            int colonIndex = url2.IndexOf(":");
            int slashIndex = url2.IndexOf("/");
            if (colonIndex > -1 && slashIndex > -1 && colonIndex + 1 == slashIndex)
                url2 = url2.Substring(colonIndex + 3);

            // Cuts at the last colon, so "host:8080/x" yields "host"; a string with no colon is
            // returned whole, path included.
            colonIndex = url2.LastIndexOf(":");

            if (colonIndex > -1)
                url2 = url2.Substring(0, colonIndex);

            return url2;
        }

        /// <summary>
        /// Converts an url into an ip:port pair
        /// </summary>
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

            int i = url.IndexOf(":");
            if (i > -1)
            {
                int.TryParse(url.Substring(i + 1), out port);
                url = url.Substring(0, i);
            }
            return url;
        }

        public static string UrlToIpString(string url)
        {
            bool http, https;
            int port;
            return UrlToIpString(url, out http, out https, out port);
        }

        /// <summary>
        /// Convert an URL to an IP address
        /// </summary>
        /// <param name="url">An URL like "203.0.113.10" or "https://203.0.113.10:8080"</param>
        public static uint UrlToIp(string url)
        {
            // skip http://, https:// 
            int index = url.IndexOf("://");
            index = index < 0 ? 0 : index + 3;

            // skip URL parameters, like ?api=2123131231
            char[] keys = { ':', '?', '/', ' ' };
            // and "user:pass@"
            int index2 = url.IndexOf('@');
            // A '@' overrides the scheme skip because the host starts after it; a '@' at position
            // 0 is ignored.
            if (index2 > 0)
                index = index2 + 1;

            int end = url.IndexOfAny(keys, index);
            // IndexOfAny returns -1 when no delimiter follows, so the host then runs to the end of
            // the string.
            if (end < index)
                end = url.Length;

            string[] nums = url.Substring(index, end - index).Split(new char[] { '.' });

            // uint.MaxValue is returned for anything that is not exactly four dot-separated
            // integers.
            if (nums.Length != 4)
                return uint.MaxValue;

            uint res = 0;
            for (int i = 0; i < nums.Length; i++)
            {
                int num;
                if (!int.TryParse(nums[i], out num))
                    return uint.MaxValue;
                res <<= 8;
                res += (uint)num;
            }
            return res;
        }
    }
}
