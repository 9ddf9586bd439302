using System;
using System.Drawing;

namespace Britetec
{
	/// <summary>
	/// Provides static help functions
	/// </summary>
	public class HelpFunctions
    {
		/// <summary>
		/// Strips the path so that it fits within the specified width.
        /// The path is stirpped by using pattern disk\..\path.
		/// </summary>
		/// <param name="path">Path to strip.</param>
		/// <param name="width">Width in pixels to fit the path string in.</param>
		/// <param name="font">The font that is to be used.</param>
		/// <param name="g">The graphics object.</param>
		/// <returns>The stripped path.</returns>
        public static string StripPath(string path, int width, Font font, Graphics g)
        {
            string strippedPath = path;
            // Returns the path unchanged when it already fits.
            if (width >= g.MeasureString(path, font).Width)
            {
                return strippedPath;
            }

            char[] separator = {'\\'};
            string[] result = path.Split(separator);

            // A path with no backslash cannot be shortened by this pattern.
            if (result == null || result.Length < 2)
            {
                return strippedPath;
            }

            string rootPart = result[0];
            string leafPart = result[result.Length - 1];

            // Starts with only the last segment and adds one more parent each pass; for "C:\a\b\c"
            // it tries "C:\...\c", then "C:\...\b\c", then "C:\...\a\b\c", keeping the longest
            // that fits.
            for (int i = result.Length - 1; i > 0; --i)
            {
                leafPart = "";
                for (int j = i; j < result.Length; ++j)
                {
                    leafPart += (leafPart.Length > 0 ? "\\" : "") + result[j];
                }

                string test = rootPart + "\\...\\" + leafPart;

                if (width > (int)g.MeasureString(test, font).Width)
                {
                    strippedPath = test;
                }
                else
                {
                    // When even the shortest form does not fit, the full path comes back.
                    return strippedPath;
                }
            }

            // Reached only if every shortened form fitted, including the one that keeps all
            // segments.
            return path;
       }

		/// <summary>
		/// Strips the string so that it fits within the specified width.
		/// The string is stirpped by the right using pattern string...
		/// </summary>
		/// <param name="text">The string to strip.</param>
		/// <param name="width">The width to fit the string in.</param>
		/// <param name="font">The font to use.</param>
		/// <param name="g">The graphics object.</param>
		/// <returns>The stripped string.</returns>
		public static string StripString(string text, int width, Font font, Graphics g)
		{
			// A null text yields null.
			int textLength = text != null ? text.Length : 0;
			string stripString = text;
            
            if(text != null)
            {
                if (width < g.MeasureString(stripString, font).Width)
                {
                    stripString = stripString + "...";
                    // Drops one character per pass until the text plus "..." fits; with nothing
                    // left the result is just "...".
                    for (;textLength > 0 && width < g.MeasureString(stripString, font).Width;)
                    {
                        textLength--;
                        stripString = text.Substring(0, textLength) + "...";
                    }
                }
            }

			return stripString;
		}
	}
}
