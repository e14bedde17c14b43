/*
 * Keeps a sliding window of the latest samples, dropping the oldest once the limit is reached, and
 * recomputes statistics over the window after each addition. Average is the window median from the
 * Median extension, and the deviation comes from MedianAbsoluteDeviation.
 */
using System.Collections.Generic;
using FinalDays.Common.Extensions;

namespace FinalDays.Common.Services.ValueMeasurers
{
    public class SampleTracker
    {
        private readonly int _maxSamples;
        private readonly List<float> _samples;

        public int SampleCount { get { return _samples.Count; } }
        public float Current { get; private set; }
        public float Average { get; private set; }
        public float AverageAbsoluteDeviation { get; private set; }

        public SampleTracker(int maxSamples)
        {
            _maxSamples = maxSamples;
            _samples = new List<float>(_maxSamples);
        }

        public void AddSample(float value)
        {
            // Example with maxSamples 3: adding 1, 2, 3, 4 leaves 2, 3, 4.
            if (_samples.Count >= _maxSamples)
            {
                _samples.RemoveAt(0);
            }

            _samples.Add(value);
            Current = value;
            Average = _samples.Median();
            AverageAbsoluteDeviation = _samples.MedianAbsoluteDeviation();
        }
    }
}
