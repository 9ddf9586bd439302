/*
 * Converts a DateTime into the 64-bit NTP form: whole seconds since the epoch in s_ntpEpoch, plus
 * a 32-bit binary fraction of a second.
 */
using System;

namespace Britetec.VidosLite.Viewer
{
    public struct NtpTime
    {
        public NtpTime(uint seconds, uint fraction)
        {
            this.Seconds = seconds;
            this.Fraction = fraction;
        }
        public static NtpTime DateTimeToNtp(DateTime time)
        {
            NtpTime ntpTime;
            ntpTime = new NtpTime();
            // truncate ticks to 100ns
            double ntpSeconds = (time.Ticks - s_ntpEpoch) * 1e-07;
            ntpTime.Seconds = (uint)ntpSeconds;
            double fracSeconds = ntpSeconds - ntpTime.Seconds;
            if (fracSeconds < 0.0)
            {
                fracSeconds = 0.0;
            }
            else if (fracSeconds >= 1.0)
            {
                ntpTime.Seconds++;
                fracSeconds = 0.0;
            }
            // convert to fraction of 2^32 (seconds)
            ntpTime.Fraction = (uint)(fracSeconds * 4294967296.0);
            return ntpTime;
        }
        public uint Seconds
        {
            get;
            set;
        }
        public uint Fraction
        {
            get;
            set;
        }

        private static long s_ntpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, 0, DateTimeKind.Utc).Ticks;
    }
}
