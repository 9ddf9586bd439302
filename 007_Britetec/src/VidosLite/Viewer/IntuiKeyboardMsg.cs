/*
 * Builds, parses and checks framed messages for a keyboard link. A frame is a start byte, a length
 * byte, its bitwise inverse, a message id, data bytes and a one-byte table-driven CRC over
 * everything before it. Outgoing messages are built with the type constructor, filled with the
 * Append methods and then sealed with CalcFrame. Incoming bytes go through CreateFromBuffer, which
 * validates them with CheckKeyboardMessage before copying, and the query properties then read id
 * and data from the same buffer layout.
 */
using System;
using System.Text;

namespace Britetec.VidosLite.Viewer
{
    public class IntuiKeyboardMsg
    {
        /// <summary>
        /// Requests have even values and their responses take the next odd value. Keyboard events
        /// start at KeyPress.
        /// </summary>
        public enum MsgType : byte
        {
            Undefined = 0x00,
            NoOperation = 0x20,
            NoOperationR,
            SetKeyboardFlags,
            SetKeyboardFlagsR,
            GetVersion = 0x40,
            GetVersionR,
            GetCharacterSets,
            GetCharacterSetsR,
            ClearDisplay = 0x60,
            ClearDisplayR,
            PrintSoftkey,
            PrintSoftkeyR,
            PrintStatus,
            PrintStatusR,
            SetAlarm,
            SetAlarmR,
            Draw,
            DrawR,
            Bitmap,
            BitmapR,

            KeyPress = 0x80,

            JoystickMovement = 0x82,
            TerminalModeEntered = 0x84,
            TerminalModeExited = 0x86,
            ExitTerminalMode = 0x88,

            // Names used by the callers for the values above (same frames, see ToString)
            KeyboardHandshakeAckDigital = NoOperationR, ClearDisplayContent = ClearDisplay,
            DrawString = PrintSoftkey, StatusDisplayText = PrintStatus, ClearArea = Draw
        }

        /// <summary>
        /// AppendText cuts display text to these lengths.
        /// </summary>
        const int MaxTextLenSoftkey = 21;
        const int MaxTextLenStatus = 20;
        /// <summary>
        /// 258 is the largest frame: three header bytes plus a length byte of up to 255.
        /// </summary>
        const int MaxMsgLength = 258;
        /// <summary>
        /// Index of the message id, where bytes 0 to 2 hold the start byte, length and inverted
        /// length.
        /// </summary>
        const int HeaderOffset = 3;
		
		/// <summary>
		/// Lookup table for CalculateCRC, indexed by the running CRC XOR the next byte.
		/// </summary>
		private static readonly byte[] crcTable = {
			0,         37,         74,        111,        148,        177,        222,        251,
			13,         40,         71,         98,        153,        188,        211,        246,
			26,         63,         80,        117,        142,        171,        196,        225,
			23,         50,         93,        120,        131,        166,        201,        236,
			52,         17,        126,         91,        160,        133,        234,        207,
			57,         28,        115,         86,        173,        136,        231,        194,
			46,         11,        100,         65,        186,        159,        240,        213,
			35,          6,        105,         76,        183,        146,        253,        216,
			104,         77,         34,          7,        252,        217,        182,        147,
			101,         64,         47,         10,        241,        212,        187,        158,
			114,         87,         56,         29,        230,        195,        172,        137,
			127,         90,         53,         16,        235,        206,        161,        132,
			92,        121,         22,         51,        200,        237,        130,        167,
			81,        116,         27,         62,        197,        224,        143,        170,
			70,         99,         12,         41,        210,        247,        152,        189,
			75,        110,          1,         36,        223,        250,        149,        176,
			208,        245,        154,        191,         68,         97,         14,         43,
			221,        248,        151,        178,         73,        108,          3,         38,
			202,        239,        128,        165,         94,        123,         20,         49,
			199,        226,        141,        168,         83,        118,         25,         60,
			228,        193,        174,        139,        112,         85,         58,         31,
			233,        204,        163,        134,        125,         88,         55,         18,
			254,        219,        180,        145,        106,         79,         32,          5,
			243,        214,        185,        156,        103,         66,         45,          8,
			184,        157,        242,        215,         44,          9,        102,         67,
			181,        144,        255,        218,         33,          4,        107,         78,
			162,        135,        232,        205,         54,         19,        124,         89,
			175,        138,        229,        192,         59,         30,        113,         84,
			140,        169,        198,        227,         24,         61,         82,        119,
			129,        164,        203,        238,         21,         48,         95,        122,
			150,        179,        220,        249,          2,         39,         72,        109,
			155,        190,        209,        244,         15,         42,         69,         96
        };
		
		//values taken from "210643001 IntuiKom.pdf"
		private static readonly byte[] HandshakeMsg = { 0x02, 0x03, 0xFC, 0x21, 0x0, 0x20 };
		private static readonly byte[] ExitTerminalModeMsg = { 0x02, 0x02, 0xFD, 0x88, 0x9E };
      
        /// <summary>
        /// Starts at zero and runs each of the first msgLength bytes through crcTable. Callers pass
        /// the CRC byte's index as the length, so the CRC byte itself is excluded.
        /// </summary>
        public static byte CalculateCRC(byte[] message, int msgLength)
        {
            byte crc = 0;  
            int i=0;
            while (msgLength-- > 0)
            {
                crc = crcTable[crc ^ message[i]];
                i++;
            }
            return crc;            
        }


        /// <summary>
        /// Returns the static frame array itself, not a copy, so every caller shares one buffer.
        /// </summary>
        public static byte[] NoOperationR
        {
            get
            {
                return HandshakeMsg;
            }
        }

        public static byte[] ExitTerminalMode
        {
            get
            {
                return ExitTerminalModeMsg;
            }
        }

        //----------------------------------------------------------------------

        readonly byte[] buffer = new byte[MaxMsgLength];

		/// <summary>
		/// Read from buffer[3] for both built and parsed messages.
		/// </summary>
		public MsgType MessageId
		{
			get
			{
				return (MsgType)buffer[HeaderOffset];
			}
		}
		
		/// <summary>
		/// Even ids up to 106 (Bitmap) expect a reply, and Undefined counts too. Keyboard events at
		/// 0x80 and above do not.
		/// </summary>
		public bool HasResponse
		{
			get
			{
				int msgId = (byte)MessageId;
				
				return (msgId % 2 == 0 && msgId <= 106);
			}
		}
		
		/// <summary>
		/// Odd ids up to 107 (BitmapR) are replies.
		/// </summary>
		public bool IsResponse
		{
			get
			{
				int msgId = (byte)MessageId;
				
				return (msgId % 2 != 0 && msgId <= 107);
			}
		}
		
		public bool IsKeyboardEvent
		{
			get
			{
				return MessageId == MsgType.KeyPress ||
                    MessageId == MsgType.JoystickMovement ||
                    MessageId == MsgType.TerminalModeEntered ||
                    MessageId == MsgType.TerminalModeExited;
			}
		}
		
		public bool IsHandshake
		{
			get
			{
				return MessageId == MsgType.NoOperation;
			}                        
		}
        
        /// <summary>
        /// True for a key press whose first data byte is zero.
        /// </summary>
        public bool IsNullKeyboardKey
        {
            get
            {
                return MessageId == MsgType.KeyPress && GetDataByte(0) == 0;
            }
        }
        
		/// <summary>
		/// Counts the id byte plus the data bytes. For example, a built ClearDisplay with one
		/// appended byte has offset 5 and length 2.
		/// </summary>
		public int DataPayloadLength
		{
			get
			{
				return offset - HeaderOffset;
			}
		}
        
		/// <summary>
		/// Returns the internal buffer, of which only the first RawMessageLength bytes belong to
		/// the frame.
		/// </summary>
		public byte[] GetRawMessage
		{
			get
			{
				return buffer;
			}
		}
		
		/// <summary>
		/// offset points at the CRC slot once the frame is sealed or parsed, so the frame length is
		/// offset plus one.
		/// </summary>
		public int RawMessageLength
		{
			get
			{
				return offset+1;
			}
		}
		
		/// <summary>
		/// Index 0 is the first byte after the message id.
		/// </summary>
		public byte GetDataByte(int index)
		{                        
			return buffer[4+index];
		}
		
		public int Checksum
		{
			get
			{
				return buffer[offset];
			}
		}

        /// <summary>
        /// Next write position for built messages, or the CRC index for parsed ones. A new message
        /// stores its id at index 3, so the type constructor leaves offset at 4.
        /// </summary>
        private int offset = HeaderOffset;

        /// <summary>
        /// Callers must validate first, as CreateFromBuffer does. The copy takes the length byte's
        /// value plus three header bytes, and any trailing bytes in rawData are ignored.
        /// </summary>
        private IntuiKeyboardMsg(byte[] rawData)
        {
            int rawMessageLength = rawData[1] + HeaderOffset;
            Array.Copy(rawData, buffer, rawMessageLength);
            offset = rawMessageLength - 1; //remember crc offset
        }

		public IntuiKeyboardMsg(MsgType msgType)
		{
			buffer[HeaderOffset]=(byte)msgType;
			offset++;
		}
		
		/// <summary>
		/// Returns null for any input that fails CheckKeyboardMessage.
		/// </summary>
		public static IntuiKeyboardMsg CreateFromBuffer(byte[] rawKbData)
		{
			if (!CheckKeyboardMessage(rawKbData))
				return null;
			
			return new IntuiKeyboardMsg(rawKbData);
		}

		/// <summary>
		/// Appends write at offset, so they must come before CalcFrame, which places the CRC at the
		/// current offset without advancing it.
		/// </summary>
		public IntuiKeyboardMsg Append(byte value)
		{
            buffer[offset++] = value;
            return this;
		}
		
		public IntuiKeyboardMsg Append(byte[] src, int len)
		{
            Array.Copy(src, 0, buffer, offset, len);
            offset += len;
            return this;
		}


		/// <summary>
		/// Longer text is cut to maxTextLen and logged, and each char is stored as its low byte.
		/// </summary>
		private void AppendText(string text, int maxTextLen)
		{
			if (text.Length>maxTextLen)
			{
				string textCut=text.Substring(0,maxTextLen);
				Console.WriteLine("cutting text from \"{0}\" to \"{1}\"", text, textCut);
				text=textCut;
			}
							
			for (int i=0; i<text.Length; i++)
			{
				buffer[offset++] = (byte) text[i];
			}
			
		}
		
		public IntuiKeyboardMsg AppendStatusDisplayText(string text)
		{
			AppendText(text, MaxTextLenStatus);
			return this;
		}
		
		public IntuiKeyboardMsg AppendSoftkeyDisplayText(string text)
		{
			AppendText(text, MaxTextLenSoftkey);
            return this;
		}

		/// <summary>
		/// Summary for logs. The PrintStatus case shows bytes 6 and 7 after scaling, plus the text
		/// from byte 8 up to offset.
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();						
			MsgType msgType = (MsgType)buffer[HeaderOffset];			
			
			switch (msgType)
			{
				case MsgType.PrintStatus:
					sb.AppendFormat("Type[{0}] pos({1},{2})", msgType, buffer[6]/6, buffer[7]/8+1);
                    AppendText(sb);					                    
                	break;
				case MsgType.PrintSoftkey:
					sb.AppendFormat("Type[{0}] pos({1},{2})", msgType, buffer[6], buffer[7]);
					break;
				case MsgType.KeyPress:
                    int pressedKey = GetDataByte(0);
                    sb.Append("KeyPressed key=").Append(pressedKey);
					break;
                case MsgType.JoystickMovement:
                    sb.AppendFormat("Type[JoystickMovement] ({0},{1},{2})", GetDataByte(0), GetDataByte(1), GetDataByte(2));
                	break;
				case MsgType.ClearDisplay:
					sb.AppendFormat("Type[ClearDisplay - {0}]", (GetDataByte(0) == 0) ? "Softkey" : "Status");
					break;
				default:
					sb.Append(String.Format("Type[{0}]", msgType));
					break;
			}
			
			return sb.ToString();
		}
        
        /// <summary>
        /// Reads from byte 8, the first byte after the position bytes at 6 and 7.
        /// </summary>
        private void AppendText(StringBuilder sb)
        {
            sb.Append("[");
            for (int i = 8; i < offset; i++)
                sb.Append((char)buffer[i]);
            sb.Append("]");
            
        }
        
        public static string ToString(byte[] rawKbData)
        {
            StringBuilder sb = new StringBuilder();                                
            for (int i=0; i<rawKbData.Length; i++)
            {
                sb.Append(String.Format("0x{0:X} ", rawKbData[i]));
            }
            return sb.ToString();
        }
        

        /// <summary>
        /// Hex dump of at most noByte bytes, which CheckKeyboardMessage limits to 30 to keep log
        /// lines short.
        /// </summary>
        public static string ToString(byte[] rawKbData, int noByte)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < rawKbData.Length && i < noByte; i++)
            {
                sb.Append(String.Format("0x{0:X} ", rawKbData[i]));
            }
            return sb.ToString();
        }
        
        
        //Calculates payload length and crc and adds them into the raw message buffer
		public void CalcFrame() 
		{	
			// For example, an id plus one data byte gives offset 5, length byte 3, inverted byte
			// 0xFC, and a CRC over bytes 0 to 4 stored at index 5, for a frame length of 6.
			buffer[0] = 0x02; 
			byte pl=(byte) (DataPayloadLength + 1);
			buffer[1] = pl;
			buffer[2] = (byte)~pl;								
			buffer[offset] = CalculateCRC(buffer, offset);
		}

		/// <summary>
		/// Compares id, payload length and each data byte, but not the CRC.
		/// </summary>
		public bool IsEquivalent(IntuiKeyboardMsg msg)
		{
			//check if msg is valid and if messageId is the same
			if (msg == null || MessageId!=msg.MessageId || DataPayloadLength!=msg.DataPayloadLength)
                return false;

            //check for byte array data
            for (int i = 0; i < DataPayloadLength-1; i++)
            {//Data[0]=length flag!
                if (GetDataByte(i) != msg.GetDataByte(i))
                    return false;
            }

            return true;
		}

        /// <summary>
        /// Checks in order: at least 5 bytes, start byte 0x02, inverted length, declared frame
        /// length not beyond the buffer, then CRC. The buffer may be longer than the frame, so with
        /// a length byte of 3 a 10-byte buffer passes the size check and the CRC is read from index
        /// 5.
        /// </summary>
        public static bool CheckKeyboardMessage(byte[] rawKbData)
        {
            if (rawKbData.Length < 5)
            {
                Console.WriteLine("Keyboard message is to short ! Buffer: {0}", ToString(rawKbData, 30));
                return false;
            }

            if (rawKbData[0] != 0x02)
            {
                Console.WriteLine("Keyboard message has invalid start byte ! Buffer: {0}", ToString(rawKbData, 30));
                return false;
            }

            int length = rawKbData[1];
            byte inv = rawKbData[2];

            // 0xFF minus length equals the bitwise inverse of a byte value, which matches what
            // CalcFrame writes.
            if (inv != 0xFF - length)
            {
                Console.WriteLine("Keyboard message has invalid inverted inverted length ! Buffer: {0}", ToString(rawKbData, 30));
                return false;
            }

            length += HeaderOffset;
            if (length > rawKbData.Length)
            {
                Console.WriteLine("Keyboard message has invalid length field ! Buffer: {0}", ToString(rawKbData, 30));
                return false;
            }

            int crcOffset = length - 1;
            byte crc = CalculateCRC(rawKbData, crcOffset);

            if (crc != rawKbData[crcOffset])
            {
                Console.WriteLine("Keyboard message has invalid crc ! Buffer: {0}", ToString(rawKbData, 30));
                return false;
            }

            return true;
        }
	}
}
