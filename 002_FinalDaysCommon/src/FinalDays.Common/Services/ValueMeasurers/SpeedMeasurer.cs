/*
 * Converts a cumulative counter into a rate per second. The first Measure call records the
 * starting value and timestamps. After each sample duration on the rough timer, the counter's
 * change is divided by the Stopwatch seconds since the previous measurement and by the unit.
 * Minimum, Maximum and a running Average track every result.
 */
using System.Diagnostics;
using FinalDays.Common.Helpers;

namespace FinalDays.Common.Services.ValueMeasurers
{
    public class SpeedMeasurer
    {
        private readonly float _unit;
        private readonly long _sampleDuration;
        private long _initialValue;
        private bool _hasStarted;
        private long _lastTimestamp;
        private long _lastMeasureTime;
        private int _measurementCount;

        public float Speed { get; private set; }
        public float Minimum { get; private set; }
        public float Maximum { get; private set; }
        public float Average { get; private set; }

        public SpeedMeasurer(float unit = 1, float sampleDuration = 1f)
        {
            _unit = unit;
            _sampleDuration = RoughTimerHelper.ConvertFromSeconds(sampleDuration);
        }

        public void Measure(long currentValue)
        {
            // Include rough timer value - if this measurement turns out to be accurate, then
            // we'll use that rough value, after all, as we want in-game timing to use the
            // rough timer
            var roughTimestamp = RoughTimerHelper.GetTimestamp();

            // Starting the window on the first call means that call never measures, since no time
            // has passed.
            if (!_hasStarted)
            {
                _lastMeasureTime = roughTimestamp;
            }

            StartIfRequired(currentValue);

            if (roughTimestamp - _lastMeasureTime >= _sampleDuration)
            {
                InternalMeasure(currentValue);
                _lastMeasureTime = roughTimestamp;
            }
        }

        private void StartIfRequired(long currentValue)
        {
            if (_hasStarted)
            {
                return;
            }

            _hasStarted = true;
            _lastTimestamp = Stopwatch.GetTimestamp();
            _initialValue = currentValue;
        }

        private void InternalMeasure(long currentValue)
        {
            var timestamp = Stopwatch.GetTimestamp();
            var elapsedSeconds = TimerHelper.ConvertToSeconds(timestamp - _lastTimestamp);

            // Example: a counter that rises by 5,000 over 2 s with unit 1,000 gives 2.5.
            Speed = (float)((currentValue - _initialValue) / (elapsedSeconds * _unit));
            UpdateStats(Speed);

            // The next sample is measured from here, so samples never overlap.
            _initialValue = currentValue;
            _lastTimestamp = timestamp;
        }

        private void UpdateStats(float value)
        {
            _measurementCount++;

            if (_measurementCount == 1)
            {
                Minimum = value;
                Maximum = value;
                Average = value;
            }
            else
            {
                if (value < Minimum)
                {
                    Minimum = value;
                }

                if (value > Maximum)
                {
                    Maximum = value;
                }

                // Running mean: after samples 2 and 4 (average 3), adding 9 gives 3 * 2/3 + 9 *
                // 1/3 = 5.
                Average = (float)(Average * ((_measurementCount - 1d) / _measurementCount) + value * (1d / _measurementCount));
            }
        }
    }
}
