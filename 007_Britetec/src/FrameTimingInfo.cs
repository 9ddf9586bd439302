/*
 * Holds the delay figures for a video frame and its matching VCD frame as plain TimeSpan fields,
 * each starting at zero. Nothing here computes them; callers fill and read them.
 */
using System;
using System.Windows.Forms;
using Bosch.VideoSDK;
using Bosch.VideoSDK.AxCameoLib;
using Britetec.Util;

namespace Britetec
{
  public class FrameTimingInfo
  {

    public TimeSpan VideoFrameTotalDelay    = TimeSpan.Zero; 
    public TimeSpan VideoFrameInternalDelay = TimeSpan.Zero;

    public TimeSpan VcdFrameTotalDelay      = TimeSpan.Zero;
    /// <summary>
    /// Zero stays in place until a caller assigns a measured delay.
    /// </summary>
    public TimeSpan VcdFrameInternalDelay   = TimeSpan.Zero;
    // duration between video and VCD frames, difference |(tVFrm.ArrivalTime-tVFrm.CreationTime)-(tVcdFrm.ArrivalTime-tVcdFrm.CreationTime)|
    public TimeSpan RelativeVcdFrameDelay   = TimeSpan.Zero;   

  }
}
