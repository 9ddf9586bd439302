/*
 * Wraps a 32-bit layout code whose low byte is read as NumScreens; setting NumScreens replaces the
 * whole code with that byte.
 */
namespace Britetec.VidosLite.Viewer
{
    public class ScreenLayout
    {
        private uint m_code;
        public uint Code
        {
            get { return m_code; }
        }

        public byte NumScreens
        {
            get { return (byte)m_code; }
            set { m_code = value;}
        }

        public ScreenLayout(uint code)
        {
            m_code = code;
        }

	}
}
