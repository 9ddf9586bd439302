/*
 * Drives the keyboard's two displays. Display 0 holds the menu labels for the current state, and
 * display 1 holds a status line. Each drawing call builds one message and hands it to the keyboard
 * driver, so nothing is cached locally. The State setter redraws the whole menu whenever the state
 * changes. The status helpers write bold 12-pixel-wide characters at m_statusPos, which callers
 * advance, tab to position 6 or reset to 0. Menu text sits on a grid of rows 34 pixels apart:
 * left-aligned at x 0, right-aligned to x 127, or centred on x 63.
 */
using System;

namespace Britetec.VidosLite.Viewer
{
    internal class IntuiKeyboardState
    {
        /// <summary>
        /// This delegate is called on every status redraw; a result of zero or less suppresses the
        /// monitor number.
        /// </summary>
        public delegate int GetMonitorIndex(); 

        public enum IntuiState : byte
        {
            MainMenu = 0,
            CameraMenu,
            ExtendedFunctionsMenu,
            PlaybackMenu,
            SpecialFunctionsMenu,
            Locked
        };

        protected IIntuiKeyboardDriver m_kbdDriver;
        protected IntuiState m_state;
        /// <summary>
        /// Index of the next bold status character. Its x coordinate is m_statusPos * 12, so
        /// position 6 starts at x 72.
        /// </summary>
        protected int m_statusPos = 0;
        protected GetMonitorIndex m_currentMonitorIndex;

        /// <summary>
        /// A character cell is 6 by 10 pixels; the second line of a two-line label is drawn 10
        /// pixels below the first.
        /// </summary>
        private const byte characterWidth = 6;
        private const byte characterHeight = 10;
        private const byte gridHeight = 34;

        private const string c_menu = "Menu";

        public IntuiKeyboardState(IIntuiKeyboardDriver kbdDriver, GetMonitorIndex monitorIndexFuntion)
        {
            m_kbdDriver = kbdDriver;
            m_currentMonitorIndex = monitorIndexFuntion;
            m_state = IntuiState.MainMenu;
        }

        public IntuiState State
        {
            get
            {
                return m_state;
            }
            set
            {
                // A request for the playback menu is silently ignored unless the permission bit is
                // set. Setting the current state again causes no redraw.
                if (value == IntuiState.PlaybackMenu && !PlaybackAllowed()) return;
                if (value != m_state)
                {
                    m_state = value;
                    DisplayMenu();
                }
            }
        }

        /// <summary>
        /// Redraws the menu labels, the lower labels and the status line, in that order. In Locked
        /// state the lower menu draws nothing, because its switch has no Locked case.
        /// </summary>
        public void DisplayMenu()
        {
            ClearDisplay(0);
            DisplayUpperMenu();
            DisplayLowerMenu();
            DisplayStatus(true);
        }

        public void DisplayStatus(bool drawMonitorIndex = true)
        {
            ClearDisplay(1);

            // While locked, the status line stays blank, so the PIN masking characters are the
            // only thing on it.
            if (m_state != IntuiState.Locked)
            {
                DrawLeftboundStatusString(7, 0, "Monitor    Camera ");
                int kbMonIndex = m_currentMonitorIndex();
                if(kbMonIndex > 0 && drawMonitorIndex)
                    AddStatusMonitorIndex(kbMonIndex);

                // Centred on x 61: "IP Matrix" is 9 characters, and 9 * 6 / 2 = 27, so the text
                // starts at x 34 on row y 24.
                DrawCenteredStatusString(61, 24, "IP Matrix");
            }
        }

        public void DisplayStatus_Camera()
        {
            DrawLeftboundStatusString(7, 0, "Monitor    Camera ");
            // Blanks four bold character cells at the current position, then moves the cursor to
            // position 6 for the camera number.
            DrawLeftboundStatusString((byte)(m_statusPos * 12), 8, "    ", true);
            m_statusPos = 6;
        }

        public void DisplayStatus_FavoriteAction()
        {
            ClearDisplay(1);
            DrawLeftboundStatusString(7, 0, "Favorite");
            DrawCenteredStatusString(61, 24, "IP Matrix");
        }

        public void DisplayStatus_ConnectSalvo()
        {
            DrawLeftboundStatusString(7, 0, "Monitor   Sequence");
            DrawLeftboundStatusString((byte)(m_statusPos * 12), 8, "    ", true);
        }

        public void DisplayStatus_EnterPin()
        {
            ClearDisplay(1);
        }

        public void DisplayStatus_Reset()
        {
            ClearDisplay(1);
            m_statusPos = 0;
        }

        public void AddStatusDigit(int digit)
        {
            // Each digit is written at x = m_statusPos * 12; for example, a digit at position 2
            // lands at x 24.
            DrawLeftboundStatusString((byte)(m_statusPos * 12), 8, digit.ToString(), true);
            m_statusPos++;
        }

        public void AddStatusCharacter(char c)
        {
            DrawLeftboundStatusString((byte)(m_statusPos * 12), 8, c.ToString(), true);
            m_statusPos++;
        }

        public void StatusTab()
        {
            m_statusPos = 6;
        }

        public void StatusCR()
        {
            m_statusPos = 0;
        }

        public void AddStatusMonitorIndex(int monIndex)
        {
            // The format {0,-4} left-aligns the number in four characters and adds five spaces.
            // This overwrites the first nine status positions, so any older text there is covered.
            DrawLeftboundStatusString(0, 8, string.Format("{0,-4}     ", monIndex), true); //camera index is double sized 4 * 12 pixels
            m_statusPos = 6; //next camera index should be placed in offset 6 * 12 = 72
        }

        protected void DisplayUpperMenu()
        {
            if (m_state != IntuiState.Locked)
            {
                DrawLeftboundString(0, "Main Menu");
                // The playback label appears only when the same permission check used by the State
                // setter passes.
                if (PlaybackAllowed()) DrawLeftboundString(1, "Playback", c_menu);
                DrawRightboundString(0, "Logout");
                DrawRightboundString(1, "Extended", "Functions");
                // Draws the separator line across the full width at y 101.
                DrawLine(0, 101, 127, 101);
            }
            else
            {
                ClearDisplay(0);
                DrawCenteredString(2, "Enter PIN");
                // Resets m_statusPos so the PIN masking characters start at x 0.
                DisplayStatus_Reset();
            }
        }

        public void DisplayLowerMenu()
        {
            switch (m_state)
            {
                case IntuiState.MainMenu:
                    DrawLeftboundString(3, "Previous", "Layout");
                    DrawLeftboundString(4, "Previous", "Monitor");
                    DrawLeftboundString(5, "Previous", "Camera");
                    DrawLeftboundString(6, "Full", "Sreen");
                    DrawRightboundString(3, "Next", "Layout");
                    DrawRightboundString(4, "Next", "Monitor");
                    DrawRightboundString(5, "Next", "Camera");
                    DrawRightboundString(6, "FREEZE");
                    break;
                case IntuiState.CameraMenu:
                    DrawLeftboundString(3, "Show OSD", c_menu);
                    DrawLeftboundString(4, "OSD On");
                    DrawLeftboundString(5, "OSD Off");
                    DrawRightboundString(3, "Store", "Preset");
                    DrawRightboundString(4, "AUX On");
                    DrawRightboundString(5, "AUX Off");
                    DrawRightboundString(6, "FREEZE");
                    break;
                case IntuiState.PlaybackMenu:
                    DrawLeftboundString(3, "Previous", "Alarm");
                    DrawCenteredString(4, "Speed Factor");
                    DrawLeftboundString(4, null, "Backward");
                    DrawRightboundString(4, null, "Forward");
                    DrawCenteredString(5, "Single Step");
                    DrawLeftboundString(5, null, "Backward");
                    DrawLeftboundString(6, "Play");
                    DrawRightboundString(3, "Next", "Alarm");
                    DrawRightboundString(5, null, "Forward");
                    DrawRightboundString(6, "Pause");
                    break;
                case IntuiState.ExtendedFunctionsMenu:
                    DrawLeftboundString(3, "Show", "Mon ID");
                    DrawLeftboundString(4, "Show", "Cam ID");
                    DrawLeftboundString(5, "Store", "Favorite");
                    DrawLeftboundString(6, "Select", "Favorite");
                    DrawRightboundString(3, "PIP");
                    DrawRightboundString(4, "Camera", "Sequence");
                    DrawRightboundString(5, "Audio", "On/Off");
                    DrawRightboundString(6, "FREEZE");
                    break;
                case IntuiState.SpecialFunctionsMenu:
                    DrawLeftboundString(3, "Key 1");
                    DrawLeftboundString(4, "Key 2");
                    DrawLeftboundString(5, "Key 3");
                    DrawLeftboundString(6, "Key 4");
                    DrawRightboundString(3, "Key 5");
                    DrawRightboundString(4, "Key 6");
                    DrawRightboundString(5, "Key 7");
                    DrawRightboundString(6, "Key 8");
                    break;
            }
        }

        protected void DrawLeftboundString(int gridLine, string line1, string line2 = null)
        {
            DrawLeftboundString(0, (byte)(6 + gridLine * gridHeight), line1, line2);
        }

        protected void DrawLeftboundString(byte x, byte y, string line1, string line2 = null)
        {
            if (line1 != null && line1 != string.Empty) DrawString(x, y, line1);
            if (line2 != null && line2 != string.Empty) DrawString(x, (byte)(y + characterHeight), line2);
        }

        protected void DrawRightboundString(int gridLine, string line1, string line2 = null)
        {
            DrawRightboundString(127, (byte)(6 + gridLine * gridHeight), line1, line2);
        }

        protected void DrawRightboundString(byte x, byte y, string line1, string line2 = null)
        {
            if (line1 != null && line1 != string.Empty)
            {
                // The text ends at x. For example, "Logout" is 6 characters * 6 = 36 pixels, so
                // 127 − 36 = 91. Math.Max pins text wider than x to 0.
                byte x1 = (byte)System.Math.Max(0, x - line1.Length * characterWidth);
                DrawString(x1, y, line1);
            }
            if (line2 != null && line2 != string.Empty)
            {
                byte x1 = (byte)System.Math.Max(0, x - line2.Length * characterWidth);
                DrawString(x1, (byte)(y + characterHeight), line2);
            }
        }

        protected void DrawCenteredString(int gridLine, string line1, string line2 = null)
        {
            byte y = (byte)(6 + gridLine * gridHeight);
            if (line1 != null && line1 != string.Empty)
            {
                // 127 / 2 is integer division and gives 63. For example, "Enter PIN" is 9
                // characters, and 9 * 6 / 2 = 27, so the text starts at x 36.
                byte x1 = (byte)System.Math.Max(0, (127 / 2) - line1.Length * characterWidth / 2);
                DrawString(x1, y, line1);
            }
            if (line2 != null && line2 != string.Empty)
            {
                byte x1 = (byte)System.Math.Max(0, (127 / 2) - line2.Length * characterWidth / 2);
                DrawString(x1, (byte)(y + characterHeight), line2);
            }
        }

        protected void DrawString(byte x, byte y, string text)
        {
            IntuiKeyboardMsg msg = new IntuiKeyboardMsg(IntuiKeyboardMsg.MsgType.DrawString);
            // The frame payload is a reserved byte, a flags byte, x, y and then the text. The
            // status text frames use the same layout, with 0x02 in the flags byte for bold.
            msg.Append(0x00);  //Reserved
            msg.Append(0x00);  //flags
            msg.Append(x); //x
            msg.Append(y); //y
            msg.AppendStatusDisplayText(text);
            m_kbdDriver.SendMessage(msg);
        }

        protected void DrawLeftboundStatusString(byte x, byte y, string text, bool bold = false)
        {
            IntuiKeyboardMsg msg = new IntuiKeyboardMsg(IntuiKeyboardMsg.MsgType.StatusDisplayText);
            msg.Append(0x00);  //Reserved
            if(bold) msg.Append(0x02);  //flags: bold = 0x2
            else msg.Append(0x00);
            msg.Append(x); //x
            msg.Append(y); //y
            msg.AppendStatusDisplayText(text);
            m_kbdDriver.SendMessage(msg);
        }

        protected void DrawRightboundStatusString(byte x, byte y, string text, bool bold = false)
        {
            // Bold doubles the character width to 12 pixels, and this width drives the position
            // arithmetic below.
            byte charWidth = (byte)(bold ? characterWidth * 2 : characterWidth); 
                            
            IntuiKeyboardMsg msg = new IntuiKeyboardMsg(IntuiKeyboardMsg.MsgType.StatusDisplayText);
            msg.Append(0x00);  //Reserved
            if (bold) msg.Append(0x02);  //flags: bold = 0x2
            else msg.Append(0x00);
            // Right-aligns at x. For example, bold "12" with x 100 gives 100 − 24 = 76.
            msg.Append((byte)System.Math.Max(0, x - text.Length * charWidth)); //x, start more left if the display text becomes longer
            msg.Append(y); //y
            msg.AppendStatusDisplayText(text);
            m_kbdDriver.SendMessage(msg);
        }

        protected void DrawCenteredStatusString(byte x, byte y, string text, bool bold = false)
        {
            byte charWidth = (byte)(bold ? characterWidth * 2 : characterWidth);

            IntuiKeyboardMsg msg = new IntuiKeyboardMsg(IntuiKeyboardMsg.MsgType.StatusDisplayText);
            msg.Append(0x00);  //Reserved
            if (bold) msg.Append(0x02);  //flags: bold = 0x2
            else msg.Append(0x00);
            // Centres on x. For example, bold "IP" with x 61 gives 61 − 2 * 12 / 2 = 49.
            msg.Append((byte)System.Math.Max(0, x - text.Length * charWidth / 2)); //x, start more left if the display text becomes longer
            msg.Append(y); //y
            msg.AppendStatusDisplayText(text);
            m_kbdDriver.SendMessage(msg);
        }

        protected void ClearDisplayArea(byte xTL, byte yTL, byte xBR, byte yBR)
        {
            IntuiKeyboardMsg msg = new IntuiKeyboardMsg(IntuiKeyboardMsg.MsgType.ClearArea);
            msg.Append(0x00);  //Reserved
            msg.Append(0x06);  //flags: fill + outline
            msg.Append(xTL); //x
            msg.Append(yTL); //y
            msg.Append(xBR); //x
            msg.Append(yBR); //y
            m_kbdDriver.SendMessage(msg);
        }

        public void ClearDisplay(int displayIndex)
        {
            IntuiKeyboardMsg msg = new IntuiKeyboardMsg(IntuiKeyboardMsg.MsgType.ClearDisplayContent);
            msg.Append((byte)displayIndex);
            m_kbdDriver.SendMessage(msg);
            // Clearing the status display also resets the cursor, so the next status character
            // starts at x 0.
            if (displayIndex == 1) m_statusPos = 0;
        }

        protected void DrawLine(byte xStart, byte yStart, byte xEnd, byte yEnd)
        {
            // Sends a ClearArea-type frame with flags 0x01 and the two end points, not the 0x06
            // fill-and-outline flags that ClearDisplayArea uses.
            IntuiKeyboardMsg msg = new IntuiKeyboardMsg(IntuiKeyboardMsg.MsgType.ClearArea);
            msg.Append(0x00);  //Reserved
            msg.Append(0x01);  //on = 1
            msg.Append(xStart); //x
            msg.Append(yStart); //y
            msg.Append(xEnd); //x
            msg.Append(yEnd); //y
            m_kbdDriver.SendMessage(msg);
        }

        protected bool PlaybackAllowed()
        {
            // Playback is allowed only when bit 0 of the "permissions" setting is set; the call
            // passes 0 as its default.
            return (Config.GetInt32("permissions", 0) & 0x1) > 0;
        }
    }
}
