/*
 * Base class giving neutral load figures: zero frame rate and zero statistics, null statistics
 * info and no overload. Subclasses override the virtual members and call
 * FireProcessorOverloadChanged to notify ProcessorOverloadChanged subscribers.
 */
using Britetec.VidosLite.Viewer;

namespace Britetec.VidosLite {
  public class ILoadInfo {
    public virtual int MaxRenderFrameRateFps {
      get { return 0; }
    }

    /// <summary>
    /// Every counter and the observation span come back as 0 here.
    /// </summary>
    public virtual void GetStatistics(out ulong numReceivedFrames,
      out ulong numRenderJobs, out ulong numAbortedRenderJobs,
      out ulong numFailedDecodingJobs, out int observationTimeSpanMs) {
      numReceivedFrames = 0;
      numRenderJobs = 0;
      numAbortedRenderJobs = 0;
      numFailedDecodingJobs = 0;
      observationTimeSpanMs = 0;
    }

    public virtual StatisticsInfoData StatisticsInfo {
      get { return null; }
    }

    public virtual bool ProcessorOverload {
      get { return false; }
    }

    public delegate void ProcessorOverloadChangedDelegate(bool overload);
    public event ProcessorOverloadChangedDelegate ProcessorOverloadChanged;
    /// <summary>
    /// Does nothing when no handler is subscribed.
    /// </summary>
    protected void FireProcessorOverloadChanged(bool overload) {
      if (ProcessorOverloadChanged != null)
        ProcessorOverloadChanged(overload);
    }
  }
}
