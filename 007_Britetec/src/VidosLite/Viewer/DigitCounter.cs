/*
 * Builds a decimal integer by appending digits on the right, holding -1 until the first digit
 * arrives and counting the digits added.
 */
namespace Britetec.VidosLite.Viewer
{
    /// <summary>
    /// Provides a mechanism to build a decimal integer digit by digit
    /// </summary>
    internal class DigitCounter
    {
        private int m_int;
        private int m_count;

        public DigitCounter()
        {
            this.Reset();
        }

        public int Int
        {
            get { return m_int; }
        }

        public int Count
        {
            get { return m_count; }
        }

        public void AddDigit(int rightmostDigit)
        {
            // The first digit replaces the -1 marker, so adding 4 then 2 yields 4, then 42.
            if (m_int < 0)
                m_int = 0;

            m_int = m_int*10 + rightmostDigit;
            m_count++;
        }

        public void Reset()
        {
            // Int reads -1 until a digit is added.
            m_int = -1;
            m_count = 0;
        }
    }
}
