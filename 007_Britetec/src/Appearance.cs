using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace Britetec
{
  /// <summary>
  /// Summary description for Appearance.
  /// Gives access to the resources of the Vidos Lite Client
  /// </summary>
  public class Appearance
  {

  #region GetImage

    // store resources here
    private static readonly Hashtable images = new Hashtable();

    // resource assembly
    private static Assembly resourceAssembly = typeof(Appearance).Assembly;

    // resource prefixes
    private const string prefix    = "Britetec.VidosLite.Viewer.Appearance.Bitmaps.";
    private const string suffix    = ".png";
    private const string prefixCur = "Britetec.VidosLite.Viewer.Appearance.Cursors.";
    private const string suffixCur = ".CUR";
    // we only differentiate Assemblies for locating bitmap resources, not for cursors
    public static Assembly ResourceAssembly
    {
      get { return resourceAssembly; }
      set { resourceAssembly = value; }
    }

    /// <summary>
    /// Return the named image
    /// </summary>
    /// <param name="n">name</param>
    /// <returns>Image</returns>
    public static Image GetImage(string n)
    {
      return GetImage(n, false);
    }

    /// <summary>
    /// Return the named image
    /// </summary>
    /// <param name="n">name</param>
    /// <param name="aFromFile">if true, try file first</param>
    /// <returns>Image</returns>
    public static Image GetImage(string n, bool aFromFile)
    {
      // get images under control
      if (images.Contains(n))
        return (Image)images[n];

      // Every outcome is cached under the requested name, including a null result, so a missing
      // resource is looked up only once. Two calls on a new name from different threads can both
      // reach Add and the second throws, which the catch turns into a null return.
      try
      {
        // try file if requested
        Image result = null;
        // With aFromFile set, a readable file on disk takes precedence over the embedded resource
        // of the same name; a file that fails to load falls through to the resource.
        if (aFromFile && System.IO.File.Exists(n))
        {
          try
          {
            result = Image.FromFile(n);
          }
          catch
          {
          }
        }
        if (result == null)
        {
          // Bitmaps are looked up in ResourceAssembly, which callers may replace; cursors and the
          // alarm icon are not.
          Assembly a = ResourceAssembly;
          // try to get it from the assembly
          Stream stream = a.GetManifestResourceStream(prefix + n);
          if (stream != null)
            result = System.Drawing.Image.FromStream(stream);
        }
        // store image for next time
        images.Add(n, result);
        return result;
      }
      catch
      {
        return null;
      }
    }

    public static object[] GetImageList()
    {
      // get all image names compiled in the resources
      Assembly a = ResourceAssembly;
      string[] list = a.GetManifestResourceNames();

      // filter images (remove namespace, check suffix)
      ArrayList al = new ArrayList();
      // Names are cut by the bitmap prefix length without checking that they start with it, so any
      // other resource ending in ".png" is returned with its first plen characters removed.
      int plen = prefix.Length;
      foreach(string n in list)
      {
        if (n.EndsWith(suffix))
        {
          al.Add(n.Substring(plen));
        }
      }

      // return filtered images
      return al.ToArray();
    }
    #endregion

    #region Appearance Settings

    //
    // Fixed appearance settings
    //

    // VidosLite Client Backcolor
    public static Color BackColor
    {
      get
      {
        return Color.FromArgb(70, 78, 91);
      }
    }

    // VidosLite Client Selectcolor
    public static Color SelectColor
    {
      get
      {
        return Color.FromArgb(0, 255, 0);
      }
    }

    // VidosLite Client Backcolor
    public static Color TextBackColor
    {
      get
      {
        return Color.FromArgb(106, 112, 124);
      }
    }

    // VidosLite Client Text Edit Color
    public static Color TextEditBackColor
    {
      get
      {
        return Color.FromArgb(165, 187, 208);
      }
    }

    // VidosLite Client Edge color for 3D look
    public static Color LightEdgeColor
    {
      get
      {
        return Color.FromArgb(161, 177, 181);
      }
    }
    // VidosLite Client Dark Edge color for 3D look
    public static Color DarkEdgeColor
    {
      get
      {
        return Color.FromArgb(32, 41, 51);
      }
    }
    // VidosLite Default Font
    static Font      defaultFont      = null;
    /// <summary>
    /// Built once on first use and then shared; callers must not dispose the returned font.
    /// </summary>
    public static Font DefaultFont
    {
      get
      {
        if (defaultFont == null)
        {
          defaultFont = new Font("Microsoft Sans Serif", 12.2f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((System.Byte)(0)));
        }
        return defaultFont;
      }
    }

    #endregion Appearance Settings


    #region Get Alarm Bitmap

    /// <summary>
    // Return the alarm bitmap
    /// </summary>
    /// <returns>Bitmap</returns>
    public static Bitmap GetAlarmBitmap()
    {

      // Reads from this assembly regardless of ResourceAssembly. If the icon resource is missing
      // the stream is null and the Icon constructor throws.
      System.Reflection.Assembly executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
      // try to get it from the assembly 
      System.IO.Stream cStream = executingAssembly.GetManifestResourceStream("Britetec.VidosLite.Viewer.Appearance.Icons.Alarm.ico");

      Icon iAlarm = new Icon(cStream);

      Bitmap cAlarmMap = iAlarm.ToBitmap();

      return cAlarmMap;

    }
    #endregion
  }
}
