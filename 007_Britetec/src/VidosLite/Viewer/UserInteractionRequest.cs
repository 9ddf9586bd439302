/*
 * Input request codes. After Trigger = 1, the remaining members count up implicitly from Begin =
 * 2. PTZ keyboard events use explicit codes 0 to 5.
 */
namespace Britetec.VidosLite.Viewer {
    public enum UserInteractionRequestEnum { None = 0, Trigger = 1, Begin, End, Up, Down, Left, Right, Next, Previous, NextCategory, PreviousCategory, NextControl, PreviousControl, Pause, Continue, Clear, ResetToDefaults, Save, Load, Accept, Remove };

    public enum PTZKeyboardEventEnum { Cancel = 0, Ok = 1, NextControl = 2, PreviousControl = 3, NextCategory = 4, PreviousCategory = 5 };
}

namespace Britetec.VidosLite {
    public enum ByteOrderVL { LittleEndian, BigEndian };
}
