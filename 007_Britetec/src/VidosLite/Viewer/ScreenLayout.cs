/*
 * Wraps a uint layout code whose low byte is read as the number of screens.
 */
using System.Windows.Forms;
using Logger = Britetec.Util.Logger;

namespace Britetec.VidosLite.Viewer
{
    /// <summary>
    /// ScreenLayout class
    /// </summary>
    public class ScreenLayout
    {
        public ScreenLayout(uint code)
        {
            m_code = code;
        }

        public uint Code
        {
            get { return m_code; }
        }

        public byte NumScreens
        {
            // The cast keeps only the low byte, so code 0x0104 reads as 4. Setting replaces the
            // whole code.
            get { return (byte)m_code; }
            set { m_code = value; }
        }

        uint m_code = 0;
    }

}
