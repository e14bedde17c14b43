/*
 * Turns running byte and packet counters into a bandwidth figure. Measure is called often with
 * cumulative totals, and the first call records the starting counts. Once a sample period has
 * passed on the rough timer, the byte and packet increases are divided by the elapsed Stopwatch
 * time. Speed includes a per-packet header overhead, and Minimum, Maximum and Average summarise
 * every sample so far.
 */
using System.Diagnostics;
using FinalDays.Common.Helpers;

namespace FinalDays.Common.Services.ValueMeasurers
{
    public class BandwidthMeasurer
    {
        // 125 = 1000 / 8. Since the speed is in kilobits/s, and time is in milliseconds,
        // we must divide by 8 to get kilobits/ms, and multiply by 1000 to get it per second.
        private readonly float _unit;

        /// <summary>
        /// Sample length in rough-timer units; it only decides when to measure, while the rate
        /// itself uses Stopwatch time.
        /// </summary>
        private readonly long _sampleDuration;
        private long _initialBytes;
        private long _initialPackets;
        private bool _hasStarted;
        private long _lastTimestamp;
        private long _lastMeasureTime;
        private int _measurementCount;

        public float Speed { get; private set; }
        public float Minimum { get; private set; }
        public float Maximum { get; private set; }
        public float Average { get; private set; }
        public float PacketsPerSecond { get; private set; }
        public float Overhead { get; private set; }

        public BandwidthMeasurer(float unit = 125, float sampleDuration = 1f)
        {
            _unit = unit;
            _sampleDuration = RoughTimerHelper.ConvertFromSeconds(sampleDuration);
        }

        public void Measure(long currentBytes, long currentPackets)
        {
            // Include rough timer value - if this measurement turns out to be accurate, then
            // we'll use that rough value, after all, as we want in-game timing to use the
            // rough timer
            var roughTimestamp = RoughTimerHelper.GetTimestamp();

            // On the first call the window starts now, so nothing is measured until a full sample
            // duration has passed.
            if (!_hasStarted)
            {
                _lastMeasureTime = roughTimestamp;
            }

            StartIfRequired(currentBytes, currentPackets);

            if (roughTimestamp - _lastMeasureTime >= _sampleDuration)
            {
                InternalMeasure(currentBytes, currentPackets);
                _lastMeasureTime = roughTimestamp;
            }
        }

        private void StartIfRequired(long currentBytes, long currentPackets)
        {
            if (_hasStarted)
            {
                return;
            }

            _hasStarted = true;
            _lastTimestamp = Stopwatch.GetTimestamp();
            _initialBytes = currentBytes;
            _initialPackets = currentPackets;
        }

        private void InternalMeasure(long currentBytes, long currentPackets)
        {
            var timestamp = Stopwatch.GetTimestamp();
            var elapsedSeconds = TimerHelper.ConvertToSeconds(timestamp - _lastTimestamp);

            // Example with the default unit: 2,000 bytes and 10 packets over 1 s give 10
            // packets/s, an overhead of 10*28/125 = 2.24 and a speed of 2000/125 + 2.24 = 18.24.
            PacketsPerSecond = (float)((currentPackets - _initialPackets) / elapsedSeconds);
            Overhead = PacketsPerSecond * 28 / _unit; // Packet headers are 28 bytes
            Speed = (float)((currentBytes - _initialBytes) / (elapsedSeconds * _unit)) + Overhead;

            UpdateStats(Speed);

            // These counts and this timestamp become the base of the next sample, so each sample
            // covers only the period since the previous one.
            _initialBytes = currentBytes;
            _initialPackets = currentPackets;
            _lastTimestamp = timestamp;
        }

        private void UpdateStats(float value)
        {
            _measurementCount++;

            // The first sample seeds all three statistics.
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

                // Running mean: with three samples the old average keeps 2/3 weight and the new
                // value gets 1/3, which equals the plain mean of all samples.
                Average = (float)(Average * ((_measurementCount - 1d) / _measurementCount) + value * (1d / _measurementCount));
            }
        }
    }
}
