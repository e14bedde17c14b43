using System;
using System.Diagnostics;
using System.Text;

namespace FinalDays.Common.Models
{
    /// <summary>
    /// Measures how long a piece of work takes per frame: Start and Pause add up the time spent in a frame, Finish
    /// closes the frame and adds it to a running average.
    /// </summary>
    public class Benchmark
    {
        private const float AverageWeight = 0.05f;

        private readonly Func<bool> _isEnabled;
        private long _startedAt;
        private long _frameTicks;
        private bool _isRunning;

        public string Name { get; }
        public Benchmark Parent { get; }
        public double AverageMilliseconds { get; private set; }
        public double MaxMilliseconds { get; private set; }

        public Benchmark(string name, Benchmark parent, Func<bool> isEnabled)
        {
            Name = name;
            Parent = parent;
            _isEnabled = isEnabled;
        }

        public void Start()
        {
            if (_isRunning || !_isEnabled())
            {
                return;
            }

            _isRunning = true;
            _startedAt = Stopwatch.GetTimestamp();
        }

        public void Pause()
        {
            if (!_isRunning)
            {
                return;
            }

            _isRunning = false;
            _frameTicks += Stopwatch.GetTimestamp() - _startedAt;
        }

        public void Finish()
        {
            Pause();

            double milliseconds = _frameTicks * 1000.0 / Stopwatch.Frequency;
            _frameTicks = 0;
            AverageMilliseconds += (milliseconds - AverageMilliseconds) * AverageWeight;
            MaxMilliseconds = Math.Max(MaxMilliseconds * (1 - AverageWeight), milliseconds);
        }

        /// <summary>
        /// Finishes the frame only if it was measured (Start was called since the last Finish).
        /// </summary>
        public void FinishIfMeasured()
        {
            if (_isRunning || _frameTicks != 0)
            {
                Finish();
            }
        }

        public void AppendStringTo(StringBuilder stringBuilder)
        {
            for (var parent = Parent; parent != null; parent = parent.Parent)
            {
                stringBuilder.Append("  ");
            }

            stringBuilder.Append(Name).Append(": ").Append(AverageMilliseconds.ToString("0.00")).Append("ms (max ")
                .Append(MaxMilliseconds.ToString("0.00")).Append("ms)");
        }
    }
}
