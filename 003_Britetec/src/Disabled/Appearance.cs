using System.Collections;
using System.Windows.Forms;
using System.Reflection;
using System.Drawing;

namespace Britetec.Disabled
{
	/// <summary>
	/// Zentrale Appearances-Klasse, die auch den Pfad für die Grafiken kapselt.
	/// Alle Funktionen sind statisch aufzurufen.
	/// </summary>
	public class Appearance
	{
        /// <summary>
        /// Must be set before GetImage or GetImageList is called, since both read their resources
        /// from this assembly.
        /// </summary>
        public static Assembly ResourceAssembly { get; set; }
		/// <summary>
		/// Alle Grafiken werden in einer Hashtable zwischengespeichert, die Auslesen
		/// erfolgt über den Filenamen (wenn definiert, sonst Name).
		/// </summary>
		private static Hashtable images = new Hashtable();
		
		/// <summary>
		/// Ermitteln eines Images (nach Namen).
		/// </summary>
		/// <param name="n">Name der Grafik</param>
		/// <returns>Image-Objekt, falls gefunden, sonst null</returns>
		public static Image GetImage(string n)
		{
			// A cache hit returns the same Image instance to every caller, so callers must not
			// dispose it.
			if(images.Contains(n))
			{
                return (Image)images[n];
			}
			// Any failure, including a missing resource, yields null and caches nothing, so a
			// later call tries the load again.
			try
			{
                var assembly = ResourceAssembly;
                var img = Image.FromStream(assembly.GetManifestResourceStream("Britetec.Utils.Bitmaps." + n));
                images.Add(n, img);
                return img;
			}
			catch
			{
			}
			return null;
		}

        private const string prefix = "Britetec.VidosLite.Bitmaps.";
        private const string suffix = ".jpg";

        public static object[] GetImageList()
		{
            var assembly = ResourceAssembly;
            var names = assembly.GetManifestResourceNames();
			ArrayList result = new ArrayList();  
            var prefixLength = prefix.Length;
			foreach (string file in names)
			{
                if (file.EndsWith(suffix))
				{
                    // Only entries ending in ".jpg" are listed, and each has the prefix length cut
                    // from its start.
                    result.Add(file.Substring(prefixLength));
				}  
			}
			return result.ToArray();
		}

		/// <summary>
		/// Liefert eine ImageList, deren Bilder quadratisch in der Höhe der Grafik sind.
		/// </summary>
		/// <param name="n">Name bzw. Filename der Grafik</param>
		/// <returns>ImageList</returns>
		public static ImageList GetImageList(string n)
		{
			// GetImage returns null for an unknown name, which makes img.Height throw below.
			Image img = GetImage(n);
			ImageList il = new ImageList();
			// Each frame is a square of the strip's height. A strip 16 pixels high and 64 wide
			// gives four images.
			il.ImageSize = new Size(img.Height, img.Height);
			il.Images.AddStrip(img);
			return il;
		}
	}
}
