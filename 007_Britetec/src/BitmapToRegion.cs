using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;


namespace Britetec
{
    /// <summary>
    /// Builds a window region from the pixels of a bitmap that do not match a transparency colour;
    /// has only static members.
    /// </summary>
    public class BitmapToRegion
    {
        private BitmapToRegion()
        {
        }

        /// <summary>
        /// Converts Bitmap to region.
        /// Code translated from http://www.codeproject.com/gdi/BitmapToRegion.asp?df=100&forumid=15179&exp=0&select=623544
        /// </summary>
        /// <param name="bitmap">Image from which to create region.</param>
        /// <param name="transparencyColor">The color in the image to make transparent.</param>
        /// <returns>Region object created from non-transparent pixels.</returns>
        public static Region Convert(Bitmap bitmap, Rectangle bounds, Color transparencyColor)
        {
            if(bitmap == null)
            {
                throw new ArgumentNullException("Bitmap", "Bitmap cannot be null!");
            }
            
            int Left = bounds.Left;
            int Right = bounds.Right;
            int Top = bounds.Top;
            int Bottom = bounds.Bottom;
            GraphicsPath gp = new GraphicsPath();

            for(int r = Top; r < Bottom; r++)
            {
                for(int c = Left; c < Right; c++)
                {
                    // Colours are compared as packed ARGB, so a pixel matches only if its alpha
                    // matches too.
                    if(bitmap.GetPixel(c, r).ToArgb() == transparencyColor.ToArgb())
                    {
                        //c is currently pointing to a transparent pixel, so keep going until it is not
                        continue;
                    }
                    else
                    {
                        //c is currently pointing to an opaque pixel
                        int left = c;

                        // Scans right to the end of the opaque run so that each run becomes one
                        // rectangle, not one per pixel; the outer loop's increment then skips the
                        // pixel that ended the run.
                        while(c < Right && (bitmap.GetPixel(c, r).ToArgb() != transparencyColor.ToArgb()))
                        {
                            //keep incrementing c while the pixels are opaque until one is not.
                            c++;
                        }

                        //add a rectangle to the graphics object to represent the bounding box of the opaque pixels
                        Rectangle rect = new Rectangle(left - Left, r - Top, c - left, 1);
                        // Rectangles are one pixel high and relative to the top left of bounds, so
                        // the region starts at 0,0 whatever the bounds offset.
                        gp.AddRectangle(rect);
                    }
                }
            }
            
            //create region from graphicspath and clean up
            Region rtn = new Region(gp);
            // The region holds its own copy of the outline, so the path can be released here.
            gp.Dispose();
            
            return rtn;
        }
    }
}
