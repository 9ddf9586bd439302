/*
 * Base class reporting no memory overload, 0 percent current and peak load, and ignoring
 * MemoryLoadOverride. Subclasses override these and raise MemoryOverloadChanged or OutOfMemory
 * through the protected Fire methods, which do nothing without subscribers.
 */
namespace Britetec.VidosLite {
  public class IMemoryInfo {
    public virtual bool MemoryOverload {
      get { return false; }
    }

    public virtual int MemoryLoadInPercent {
      get { return 0; }
    }

    public virtual int PeakMemoryLoadInPercent {
      get { return 0; }
    }

    public virtual int MemoryLoadOverride {
      set { }
    }

    public delegate void MemoryOverloadChangedDelegate(bool overload);
    public event MemoryOverloadChangedDelegate MemoryOverloadChanged;
    protected void FireMemoryOverloadChanged(bool overload) {
      if (MemoryOverloadChanged != null)
        MemoryOverloadChanged(overload);
    }

    public delegate void OutOfMemoryDelegate(int memoryLoad);
    public event OutOfMemoryDelegate OutOfMemory;
		protected void FireOutOfMemory(int memoryLoad) {
      if (OutOfMemory != null)
        OutOfMemory(memoryLoad);
    }
  }
}
