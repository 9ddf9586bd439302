/*
 * Loads images and cursors embedded as manifest resources in ResourceAssembly, with images
 * optionally read from a file path first, and supplies the UI's fixed colors and font. Images are
 * cached by name only, so changing ResourceAssembly does not reload images already cached.
 */
using System; 
using System.Collections;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Reflection;

namespace Britetec
{
	public class Appearance
	{		
		private static readonly Hashtable images = new Hashtable();
		private static Assembly resourceAssembly = typeof(Appearance).Assembly;
		private const string prefix = "Britetec.VidosLite.Bitmaps.";
		private const string suffix = ".png";
		private const string prefixCur = "Britetec.VidosLite.Cursors.";
		private const string suffixCur = ".CUR";

		public static Assembly ResourceAssembly {
			get { return resourceAssembly; }
			set { resourceAssembly = value; }
		}

		public static Image GetImage(string n)
		{
			return GetImage(n, false);
		}

		/// <summary>
		/// The result is cached under n, including null when neither the file nor the resource
		/// yields an image, so later calls return the cached value without retrying; any exception
		/// yields null.
		/// </summary>
		public static Image GetImage(string n, bool aFromFile)
		{
			if (images.Contains(n))
			{
				return (Image)images[n];
			}
			try
			{
				Image i = null;
				if (aFromFile && File.Exists(n)) {
					try {
						i = Image.FromFile(n);
					}
					catch { }
				}
				if (i == null) {
					Assembly m = ResourceAssembly;
					Stream s = m.GetManifestResourceStream(prefix + n);
					if (s != null)
					{
						i = Image.FromStream(s);
					}
				}
				images.Add(n, i);
				return i;
			}
			catch
			{
				return null;
			}
		}

		public static object[] GetImageList()
		{
			Assembly m = ResourceAssembly;
			string[] all = m.GetManifestResourceNames();
			ArrayList l = new ArrayList();
			// The prefix length is cut from each name, so "Britetec.VidosLite.Bitmaps.Open.png"
			// becomes "Open.png", the form GetImage expects.
			int s = prefix.Length;
			foreach (string a in all)
			{
				if (a.EndsWith(suffix))
				{
					l.Add(a.Substring(s));
				}
			}
			return l.ToArray();
		}

	  public static ImageList GetImageList(string n)
	  {
		  Image ss = GetImage(n);
		  ImageList il = new ImageList();
		  // Tiles are square, with the strip's height as their side, so a 64x16 strip gives four
		  // 16x16 images.
		  il.ImageSize = new Size(ss.Height, ss.Height);
		  il.Images.AddStrip(ss);
		  return il;
	  }

		public static Color BackColor {
			get { return Color.FromArgb(70, 78, 91); }
		}
		public static Color SelectColor
		{
			get { return Color.FromArgb(0, 255, 0); }
		}
		public static Color TextBackColor
		{
      get { return Color.FromArgb(106, 112, 124); }
		}
		public static Color TextEditBackColor
		{
      get { return Color.FromArgb(165, 187, 208); } // easy blue
		}
		public static Color LightEdgeColor
		{
      get { return Color.FromArgb(161, 177, 181); }
		}
    public static Color DarkEdgeColor {
      get { return Color.FromArgb(32, 41, 51); }
    }

		private static Font defaultFont;
		public static Font DefaultFont {
			get {
				// Created on first use and then shared by every caller.
				if (defaultFont == null)
				  defaultFont = new Font("Microsoft Sans Serif", 12.2F, FontStyle.Regular, GraphicsUnit.Pixel, 0);
				return defaultFont;
			}
		}

		public static Cursor GetCursor(string n)
		{
			try
			{
				Assembly m = ResourceAssembly;
				// The name is appended to the cursor prefix as given, with no suffix added; any
				// failure returns null.
				Cursor c = new Cursor(m.GetManifestResourceStream(prefixCur + n));
        return c;
			}
			catch
			{
				return null;
			}
		}
	}
}
