/*
 * Base class reporting no thermal overload and a temperature of -273, with AllTemperatures holding
 * just that one value, and ignoring TemperatureOverride. Subclasses override these and raise
 * ThermalOverloadChanged through FireThermalOverloadChanged.
 */
using System.Collections.Generic;

namespace Britetec.VidosLite {
  public class ITemperatureInfo {
    public virtual bool ThermalOverload {
      get { return false; }
    }

    public virtual int Temperature {
      get { return -273; }
    }

    public virtual int TemperatureOverride {
      set { }
    }

    public virtual int[] AllTemperatures {
      get {
        List<int> temperatures = new List<int>();
        temperatures.Add(-273);
        return temperatures.ToArray();
      }
    }

    public delegate void ThermalOverloadChangedDelegate(bool overload);
    public event ThermalOverloadChangedDelegate ThermalOverloadChanged;
    protected void FireThermalOverloadChanged(bool overload) {
      if (ThermalOverloadChanged != null)
        ThermalOverloadChanged(overload);
    }
  }
}
