using System.Windows.Forms;

namespace Britetec.VidosLite.Viewer
{
    public static class Extensions
    {
        public static bool IsHexDigit(this char c)
        {
            return ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'));
        }
    }
    /// <summary>
    /// Input filter for the wall: mouse input is swallowed and only Esc gets through.
    /// </summary>
    public class MonitorWallFilter : IMessageFilter
    {
        public bool PreFilterMessage(ref Message m)
        {
            // Covers the button, wheel and double-click messages; plain mouse moves still get
            // through.
            if(m.Msg >= 0x201 && m.Msg <= 0x20D) // These are mouse messages
            {
                return true; // Ignore the message
            }
            // Ignore keyboard messages except Esc
            else if(m.Msg >= 0x100 && m.Msg <= 0x101)
            {
                if (m.WParam.ToInt32() == 27)
                {
                    // KeyDown with key = Esc
                    return false;
                }
                else
                {
                    return true; // Ignore the message
                }
            }
            return false; // Let the message proceed
        }
    }
}
