using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Britetec
{
    /// <summary>
    /// <para>This class uses GetPixel() to find the transparent pixels 
    /// of an image while allowing the calling method to specify 
    /// a color to be interpreted as transparency.</para>
    /// </summary>
    public class BitmapToRegion
    {
        // private ctor
        private BitmapToRegion() { }

        /// <summary>
        /// <para>Returns a Region from the given bitmap.</para>
        /// <para>The Region consists of a series of rectangles, one for each pixel that isn't transparent.</para>
        /// </summary>
        public static Region Convert(Bitmap bitmap, Rectangle bounds, Color transparencyColor)
        {
            // Only null is checked; bounds must lie inside the bitmap or GetPixel throws.
            if (bitmap == null)
                throw new ArgumentNullException("Bitmap", "Bitmap cannot be null!");

            // Get bounds of the bitmap.
            int left = bounds.Left;
            // Right and Bottom are exclusive, so a bounds of 0,0,10,5 scans x 0..9 and y 0..4.
            int right = bounds.Right;
            int top = bounds.Top;
            int bottom = bounds.Bottom;

            // Will contain the region, which is just all combined rectangles.
            GraphicsPath bitmapRegion = new GraphicsPath();

            // For each line in the Y axis...
            for (int y = top; y < bottom; y++)
            {
                // For each horizontal pixel in the X axis...
                for (int x = left; x < right; x++)
                {
                    //Determine the rectangle's left and top coordinates.
                    int rectX = x, rectY = y;

                    // If that pixel is not transparent...
                    if (bitmap.GetPixel(x, y).ToArgb() != transparencyColor.ToArgb())
                    {
                        // Set its X coordinate to where ever the pixels stop (or the image ends).
                        while (x < right && bitmap.GetPixel(x, y).ToArgb() != transparencyColor.ToArgb())
                            x++;

                        // Add the rectangle to the region.
                        Rectangle rectangle = new Rectangle(rectX - left, rectY - top, x - rectX, 1);
                        // Each run of non-transparent pixels becomes one rectangle one pixel high,
                        // placed relative to bounds, so the region starts at 0,0 whatever
                        // bounds.Left and bounds.Top are.
                        bitmapRegion.AddRectangle(rectangle);
                    }
                }
            }

            // Convert the graphics path to a Region.
            Region parsedRegion = new Region(bitmapRegion);

            // Clean-up
            bitmapRegion.Dispose();

            // Return the image as a Region.
            return parsedRegion;
        }
    }
}
