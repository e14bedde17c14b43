using System;

namespace FinalDays.Common.Helpers
{
    /// <summary>
    /// Cheap timing for ages and delays where a few milliseconds do not matter.
    /// Timestamps are milliseconds of Environment.TickCount64; use them only with this class.
    /// </summary>
    public static class RoughTimerHelper
    {
        private const double MillisecondsPerSecond = 1000.0;

        public static long GetTimestamp()
        {
            return Environment.TickCount64;
        }

        public static double GetSecondsElapsedSince(long timestamp)
        {
            return (Environment.TickCount64 - timestamp) / MillisecondsPerSecond;
        }

        /// <summary>
        /// A duration in seconds as a difference of timestamps.
        /// </summary>
        public static long ConvertFromSeconds(double seconds)
        {
            return (long)Math.Round(seconds * MillisecondsPerSecond);
        }
    }
}
