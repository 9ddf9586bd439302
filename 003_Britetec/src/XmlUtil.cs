using System;

namespace Britetec
{
  public class XmlUtil
  {
    public static string FromXmlValue(string val)
    {
      // The &amp; entity is decoded last so that "&amp;lt;" becomes "&lt;" and not "<".
      string ret = val.Replace("&lt;", "<");
      ret = ret.Replace("&gt;", ">");
      return ret.Replace("&amp;", "&");
    }

    public static string ToXmlValue(string val)
    {
      // Ampersands are escaped first so the entities added next are not escaped twice. The >
      // character is left as it is.
      string ret = val.Replace("&", "&amp;");
      return ret.Replace("<", "&lt;");
    }
  }
}
