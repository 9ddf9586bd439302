/*
 * Maps the hardware key numbers in keyboard messages to logical key values through one static
 * table shared by every receiver, with a mirrored layout for a keyboard mounted upside down. The
 * static constructor fills the table from the "keyboard/upsideDown" setting. FlipKeyboard swaps
 * the layout and saves the new setting, and LogicalKeyIndex maps the other way to address LEDs.
 * Subclasses implement SendEvent to act on one message.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;

using Britetec.Util;
namespace Britetec.VidosLite.Viewer
{
    abstract class KeyCodeReceiver
    {
        //----------------------------------------------------------------
        // M E T H O D S   O F   I N T E R F A C E   K E Y C O D E   R E C E I V E R
        //================================================================
        public abstract bool SendEvent(string keyCode);

        /// <summary>
        /// The orientation is read back from the table itself: entry 13 holds 87 only in the
        /// flipped layout.
        /// </summary>
        public void FlipKeyboard()
        {
            bool upsideDown = s_kbdLayout[13] == 87;
            AssignKeyValues(!upsideDown);
            Config.SetBool("keyboard/upsideDown", !upsideDown, false);
        }

        public bool IsUpsideDown()
        {
            return s_kbdLayout[13] == 87;
        }

        /// <summary>
        /// On a flipped keyboard this converts a two-digit logical index to its hardware key by 100
        /// - n, for example "49" to "51"; the mapping is its own inverse. Non-digit indices such as
        /// "Al", and every index on a normal keyboard, come back unchanged.
        /// </summary>
        public string LogicalKeyIndex(string hwKeyIndex)
        {
            if (s_kbdLayout[13] == 87 && Char.IsDigit(hwKeyIndex[0]) && Char.IsDigit(hwKeyIndex[1]))
            {
                m_tempKeyIndex.Clear();
                // One buffer per instance is reused; ToString returns a new string, so earlier
                // results stay as they were.
                m_tempKeyIndex.AppendFormat("{0}", 100 - Convert.ToInt32(hwKeyIndex));
                return m_tempKeyIndex.ToString();
            }
            else
                return hwKeyIndex;
        }

        /// <summary>
        /// Static, so every receiver reads the same orientation, and a flip through one receiver
        /// changes it for all.
        /// </summary>
        static protected Dictionary<int, int> s_kbdLayout;
        /// <summary>
        /// Runs before the class is first used, so the table is filled before any receiver handles
        /// a message.
        /// </summary>
        static KeyCodeReceiver()
        {
            s_kbdLayout = new Dictionary<int, int>();
            AssignKeyValues(Config.GetBool("keyboard/upsideDown", false));
        }

        protected int KeycodeToValue(string kbdMessage)
        {
            // Characters 2 and 3 hold the hardware key number; a number missing from the table
            // gives -1, which matches no key.
            int instCode;
            // For example "K+35" gives 2 on a normal keyboard and 0 on a flipped one.
            return int.TryParse(kbdMessage.Substring(2, 2), out instCode) && s_kbdLayout.TryGetValue(instCode, out instCode) ? instCode : -1;
        }

        /// <summary>
        /// Both branches write the same set of hardware keys, so switching replaces every entry of
        /// the earlier layout. The flipped table is the normal one read from the opposite key,
        /// flipped[h] = normal[100 - h]: for example flipped[44] = normal[56] = 9, and flipped[13]
        /// = normal[87] = 87.
        /// </summary>
        protected static void AssignKeyValues(bool upsideDown)
        {
            if (upsideDown)
            {
                // set specific keys
                s_kbdLayout[13] = 87;
                s_kbdLayout[14] = 86;
                s_kbdLayout[15] = 85;
                s_kbdLayout[16] = 84;
                s_kbdLayout[17] = 83;
                s_kbdLayout[31] = 69;
                s_kbdLayout[32] = 68;
                s_kbdLayout[34] = 66;
                s_kbdLayout[35] = 0;    // mind the invisble "numKeys + 1" row!
                s_kbdLayout[36] = 64;
                s_kbdLayout[38] = 62;
                s_kbdLayout[39] = 61;
                s_kbdLayout[41] = 59;
                s_kbdLayout[42] = 58;
                s_kbdLayout[44] = 9;
                s_kbdLayout[45] = 8;
                s_kbdLayout[46] = 7;
                s_kbdLayout[48] = 52;
                s_kbdLayout[49] = 51;
                s_kbdLayout[51] = 49;
                s_kbdLayout[52] = 48;
                s_kbdLayout[54] = 6;
                s_kbdLayout[55] = 5;
                s_kbdLayout[56] = 4;
                s_kbdLayout[58] = 42;
                s_kbdLayout[59] = 41;
                s_kbdLayout[61] = 39;
                s_kbdLayout[62] = 38;
                s_kbdLayout[64] = 3;
                s_kbdLayout[65] = 2;
                s_kbdLayout[66] = 1;
                s_kbdLayout[68] = 32;
                s_kbdLayout[69] = 31;
                s_kbdLayout[83] = 17;
                s_kbdLayout[84] = 16;
                s_kbdLayout[85] = 15;
                s_kbdLayout[86] = 14;
                s_kbdLayout[87] = 13;
            }
            else
            {
                // set specific keys
                s_kbdLayout[13] = 13;
                s_kbdLayout[14] = 14;
                s_kbdLayout[15] = 15;
                s_kbdLayout[16] = 16;
                s_kbdLayout[17] = 17;
                s_kbdLayout[31] = 31;
                s_kbdLayout[32] = 32;
                s_kbdLayout[34] = 1;
                s_kbdLayout[35] = 2;
                s_kbdLayout[36] = 3;
                s_kbdLayout[38] = 38;
                s_kbdLayout[39] = 39;
                s_kbdLayout[41] = 41;
                s_kbdLayout[42] = 42;
                s_kbdLayout[44] = 4;
                s_kbdLayout[45] = 5;
                s_kbdLayout[46] = 6;
                s_kbdLayout[48] = 48;
                s_kbdLayout[49] = 49;
                s_kbdLayout[51] = 51;
                s_kbdLayout[52] = 52;
                s_kbdLayout[54] = 7;
                s_kbdLayout[55] = 8;
                s_kbdLayout[56] = 9;
                s_kbdLayout[58] = 58;
                s_kbdLayout[59] = 59;
                s_kbdLayout[61] = 61;
                s_kbdLayout[62] = 62;
                s_kbdLayout[64] = 64;
                s_kbdLayout[65] = 0;    // mind the invisble "numKeys + 1" row!
                s_kbdLayout[66] = 66;
                s_kbdLayout[68] = 68;
                s_kbdLayout[69] = 69;
                s_kbdLayout[83] = 83;
                s_kbdLayout[84] = 84;
                s_kbdLayout[85] = 85;
                s_kbdLayout[86] = 86;
                s_kbdLayout[87] = 87;
           }
        }

        protected StringBuilder m_tempKeyIndex = new StringBuilder("00");
        protected KeyCodeReceiver()
        {
        }
    }
}
