using System;
using System.Diagnostics;
using System.Threading;

namespace FinalDays.Common.Helpers
{
    /// <summary>
    /// Precise timing on the high-resolution clock. Timestamps are Stopwatch ticks (Stopwatch.GetTimestamp).
    /// </summary>
    public static class TimerHelper
    {
        // Sleeping is stopped this long before the end of a wait, and the rest is spun, as Sleep may overshoot.
        private const double SpinMarginMilliseconds = 2.0;

        private static readonly object ResolutionLock = new object();
        private static double? _sleepResolution;

        public static long GetTimestamp()
        {
            return Stopwatch.GetTimestamp();
        }

        public static double GetSecondsElapsedSince(long timestamp)
        {
            return ConvertToSeconds(Stopwatch.GetTimestamp() - timestamp);
        }

        public static double ConvertToSeconds(double ticks)
        {
            return ticks / Stopwatch.Frequency;
        }

        public static double ConvertToMilliseconds(double ticks)
        {
            return ticks * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// Waits the given time as exactly as possible: sleeps for most of it, then spins to the end.
        /// </summary>
        public static void WaitForExactly(double milliseconds)
        {
            if (milliseconds <= 0.0)
            {
                return;
            }

            long end = Stopwatch.GetTimestamp() + (long)(milliseconds * Stopwatch.Frequency / 1000.0);
            while (true)
            {
                double remaining = ConvertToMilliseconds(end - Stopwatch.GetTimestamp());
                if (remaining <= 0.0)
                {
                    return;
                }

                if (remaining > SpinMarginMilliseconds)
                {
                    Thread.Sleep(1);
                }
                else
                {
                    Thread.SpinWait(50);
                }
            }
        }

        /// <summary>
        /// Waits about the given time without spinning much: sleeps the whole milliseconds but the last, then
        /// yields the thread until the time is up.
        /// </summary>
        public static void BalancedSleep(double milliseconds)
        {
            if (milliseconds <= 0.0)
            {
                return;
            }

            long end = Stopwatch.GetTimestamp() + (long)(milliseconds * Stopwatch.Frequency / 1000.0);
            int sleepFor = (int)milliseconds - 1;
            if (sleepFor > 0)
            {
                Thread.Sleep(sleepFor);
            }

            while (Stopwatch.GetTimestamp() < end)
            {
                Thread.Yield();
            }
        }

        /// <summary>
        /// The granularity of a short sleep on this system, in milliseconds (measured once, on the first call).
        /// </summary>
        public static double GetCurrentResolution()
        {
            lock (ResolutionLock)
            {
                if (_sleepResolution == null)
                {
                    _sleepResolution = MeasureSleepResolution();
                }
                return _sleepResolution.Value;
            }
        }

        private static double MeasureSleepResolution()
        {
            const int Samples = 3;
            double shortest = double.MaxValue;
            for (int i = 0; i < Samples; i++)
            {
                long start = Stopwatch.GetTimestamp();
                Thread.Sleep(1);
                shortest = Math.Min(shortest, ConvertToMilliseconds(Stopwatch.GetTimestamp() - start));
            }
            return Math.Round(shortest, 2);
        }
    }
}
