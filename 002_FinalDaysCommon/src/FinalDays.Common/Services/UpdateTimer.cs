/*
 * Fixed-rate update scheduler that builds up elapsed Stopwatch ticks so a loop can run one update
 * per interval. Initialise must be called first to set the starting timestamp. Each Refresh adds
 * the time since the previous call and each DeductUpdate removes one interval, so a loop that
 * falls behind sees IsUpdateDue stay true until it catches up.
 */
using System.Diagnostics;
using FinalDays.Common.Helpers;

namespace FinalDays.Common.Services
{
    public class UpdateTimer
    {
        private readonly double _updateInterval;
        private long _lastUpdateTimestamp;
        private double _ticksElapsedSinceLastUpdate;

        public bool IsUpdateDue
        {
            get { return _ticksElapsedSinceLastUpdate >= _updateInterval; }
        }

        public double MillisecondsUntilNextUpdate
        {
            get { return TimerHelper.ConvertToMilliseconds(_updateInterval - _ticksElapsedSinceLastUpdate); }
        }

        public UpdateTimer(double frequency = 60)
        {
            // Interval in Stopwatch ticks; at 60 per second on a 10,000,000-tick clock this is
            // about 166,667 ticks.
            _updateInterval = Stopwatch.Frequency / frequency;
        }

        public void Initialise()
        {
            _lastUpdateTimestamp = Stopwatch.GetTimestamp();
        }

        public void Refresh()
        {
            var timestamp = Stopwatch.GetTimestamp();
            var delta = timestamp - _lastUpdateTimestamp;
            _ticksElapsedSinceLastUpdate += delta;
            _lastUpdateTimestamp = timestamp;
        }

        public bool RefreshIsUpdateDue()
        {
            Refresh();
            return IsUpdateDue;
        }

        public void DeductUpdate()
        {
            _ticksElapsedSinceLastUpdate -= _updateInterval;
        }
    }
}
