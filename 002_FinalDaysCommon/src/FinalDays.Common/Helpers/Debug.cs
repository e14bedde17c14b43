using System;
using System.Diagnostics;
using log4net;

namespace FinalDays.Common.Helpers
{
    /// <summary>
    /// A simple stopwatch for timing loading steps in the log. Each thread has its own, so the client and the
    /// server it hosts can time their work at the same time.
    /// </summary>
    public static class Debug
    {
        private static readonly ILog Log = LogManager.GetLogger("FinalDays");

        [ThreadStatic]
        private static long _stopwatchStart;

        public static void StartStopwatch()
        {
            _stopwatchStart = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Seconds since StartStopwatch was last called on this thread.
        /// </summary>
        public static double GetStopwatchDuration()
        {
            return TimerHelper.GetSecondsElapsedSince(_stopwatchStart);
        }

        /// <summary>
        /// Writes the time since StartStopwatch to the log at debug level, e.g. "Load content: 12.3ms".
        /// </summary>
        public static void DumpStopwatch(string label)
        {
            Log.Debug($"{label}: {GetStopwatchDuration() * 1000.0:0.0}ms");
        }
    }
}
