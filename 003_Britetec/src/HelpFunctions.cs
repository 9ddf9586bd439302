/*
 * Shortens text to fit a pixel width when drawn with a given font. StripPath collapses middle
 * folders of a backslash path into "...", and StripString cuts characters from the end and appends
 * "...". Both measure with Graphics.MeasureString and return the input unchanged when it already
 * fits.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Britetec
{
    public class HelpFunctions
    {
        public static String StripPath(String path, Int32 width, Font font, Graphics g)
        {
            string s = path;

            if (width < g.MeasureString(path, font).Width)
            {
                char[] slash = { '\\' };
                string[] pathparts = path.Split(slash);

                if (pathparts != null && pathparts.Length >= 2)
                {
                    string first = pathparts[0];
                    string last = pathparts[pathparts.Length - 1];

                    // Tries suffixes that grow by one folder at a time: for "C:\a\b\c.txt" it
                    // tries "C:\...\c.txt", then "C:\...\b\c.txt", keeping the longest one that
                    // fits.
                    for (int i = pathparts.Length - 1; i > 0; i--)
                    {
                        last = String.Empty;
                        for (int j = i; j < pathparts.Length; j++)
                            last += (last.Length != 0 ? "\\" : String.Empty) + pathparts[j];

                        string temp = first + "\\...\\" + last;

                        if (width > g.MeasureString(temp, font).Width)
                        {
                            s = temp;
                        }
                        else
                        {
                            // The first candidate that is too wide ends the search; if even the
                            // shortest one failed, s is still the full path.
                            return s;
                        }
                    }
                }
            }

            return path;
        }


        public static String StripString(String text, Int32 width, Font font, Graphics g)
        {
            int l = text != null ? text.Length : 0;
            string s = text;
            if (text != null)
            {
                if (width < g.MeasureString(s, font).Width)
                {
                    s += "...";
                    // Drops one character per pass; when l reaches 0 the result is just "...".
                    while (l > 0 && width < g.MeasureString(s, font).Width)
                    {
                        l--;
                        s = text.Substring(0, l) + "...";
                    }
                }
            }
            return s;
        }
    }
}
