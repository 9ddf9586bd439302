/*
 * Splits an old single serialPortMode value into serialPortMode/port1 to port4 when port1 is
 * missing: port1 gets the old mode, ports 2 to 4 get 0, and IntuiKeyboardPortName is removed.
 */
namespace Britetec.VidosLite {
  public class ConfigHelper {
    #region Convert Version

    public static void ConvertConfig() {
      //restructuring the serial port section
      if (Config.GetInt32("serialPortMode/port1", -1) == -1) {
        Config.RemoveElement("IntuiKeyboardPortName", false);
        int mode = Config.GetInt32("serialPortMode", 0);
        Config.SetElement("serialPortMode", "", false);
        for (int i = 1; i < 5; i++) {
          Config.SetInt32(string.Format("serialPortMode/port{0}", i), mode, false);
          mode = 0;
        }
      }
    }
    #endregion
  }
}
