using System;


namespace Britetec
{
  /// <summary>
  ///  Helpers to convert texts into XML-protected texts and vice versa.
  /// </summary>
  public class XmlUtil
  {
    /// <summary>
    ///  Convert XML-protected text into standard text.
    /// </summary>
    /// <param name="val"> XML-protected text. </param>
    /// <returns> Standard text. </returns>
    public static string FromXmlValue(String val)
    {
      string s1 = val.Replace("&lt;", "<");
      string s2 = s1.Replace("&gt;", ">");
      // "&amp;" is replaced last, so an encoded "&amp;lt;" comes back as the text "&lt;" and not
      // as "<".
      return s2.Replace("&amp;", "&");
    }
    /// <summary>
    ///  Convert standard text into XML-protected text.
    /// </summary>
    /// <param name="val"> Standard text. </param>
    /// <returns> XML-protected text. </returns>
    public static string ToXmlValue(String val)
    {
      // "&" is escaped first, so the "&" in the "&lt;" added next is not escaped again.
      String s1 = val.Replace("&", "&amp;");
      return s1.Replace("<", "&lt;");
    }
  }
}
