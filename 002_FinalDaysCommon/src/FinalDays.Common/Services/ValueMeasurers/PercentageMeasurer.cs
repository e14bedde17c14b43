/*
 * Reports how a running count relates to a running total, both for each interval and overall. The
 * first Measure call only starts the interval clock. Later calls measure once per interval on the
 * rough timer, comparing against the values stored at the previous measurement, which start at
 * zero.
 */
using FinalDays.Common.Helpers;

namespace FinalDays.Common.Services.ValueMeasurers
{
    public class PercentageMeasurer
    {
        private readonly long _interval;
        private int _lastValue;
        private int _lastTotal;
        private bool _hasStarted;
        private long _lastMeasureTime;
        private int _measurementCount;

        public float Current { get; private set; }
        public float Minimum { get; private set; }
        public float Maximum { get; private set; }
        public float Average { get; private set; }

        public PercentageMeasurer(float interval = 1)
        {
            _interval = RoughTimerHelper.ConvertFromSeconds(interval);
        }

        public void Measure(int currentValue, int currentTotal)
        {
            var timestamp = RoughTimerHelper.GetTimestamp();

            if (!_hasStarted)
            {
                _hasStarted = true;
                _lastMeasureTime = timestamp;
                // The first call's values are not stored, so the first measurement covers
                // everything counted since zero.
                return;
            }

            if (timestamp - _lastMeasureTime >= _interval)
            {
                InternalMeasure(currentValue, currentTotal);
                _lastMeasureTime = timestamp;
            }
        }

        private void InternalMeasure(int currentValue, int currentTotal)
        {
            var newTotal = currentTotal - _lastTotal;
            // Current is the increase in value over the increase in total, as a fraction: going
            // from 5/20 to 8/30 gives 3/10 = 0.3. No new total gives 0.
            Current = newTotal > 0 ? (float)(currentValue - _lastValue) / newTotal : 0;
            // Average is the overall cumulative ratio, 8/30 in that example, not a mean of the
            // Current values.
            Average = currentTotal > 0 ? (float)currentValue / currentTotal : 0;
            UpdateStats(Current);

            _lastValue = currentValue;
            _lastTotal = currentTotal;
        }

        /// <summary>
        /// Minimum and Maximum cover every Current value, including the zeros from intervals with
        /// no new total.
        /// </summary>
        private void UpdateStats(float value)
        {
            _measurementCount++;

            if (_measurementCount == 1)
            {
                Minimum = value;
                Maximum = value;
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
            }
        }
    }
}
