/*
 * Counts calls to Increment and reports them as a rate per second. The rough timer decides when a
 * sample window has ended, while the rate divides the count by the Stopwatch seconds since the
 * last measurement, after which the count restarts.
 */
using System.Diagnostics;
using FinalDays.Common.Helpers;

namespace FinalDays.Common.Services.ValueMeasurers
{
    public class UpdateFrequency
    {
        private readonly long _sampleDuration;
        private int _updateCount;
        private bool _hasStarted;
        private long _lastTimestamp;
        private long _lastMeasureTime;

        public float UpdatesPerSecond { get; private set; }

        public UpdateFrequency(float sampleDuration = 0.5f)
        {
            _sampleDuration = RoughTimerHelper.ConvertFromSeconds(sampleDuration);
        }

        public void Increment()
        {
            var roughTimestamp = RoughTimerHelper.GetTimestamp();

            if (!_hasStarted)
            {
                _lastMeasureTime = roughTimestamp;
            }

            // The call that closes a window is itself counted in that window.
            IncrementAndStartIfRequired();

            if (roughTimestamp - _lastMeasureTime >= _sampleDuration)
            {
                Measure();
                _lastMeasureTime = roughTimestamp;
            }
        }

        private void IncrementAndStartIfRequired()
        {
            if (!_hasStarted)
            {
                _hasStarted = true;
                _lastTimestamp = Stopwatch.GetTimestamp();
            }

            _updateCount++;
        }

        private void Measure()
        {
            var timestamp = Stopwatch.GetTimestamp();
            var elapsedSeconds = TimerHelper.ConvertToSeconds(timestamp - _lastTimestamp);

            // Example: 31 calls over 0.52 s gives about 59.6 updates per second.
            UpdatesPerSecond = (float)(_updateCount / elapsedSeconds);
            _updateCount = 0;

            _lastTimestamp = timestamp;
        }
    }
}
