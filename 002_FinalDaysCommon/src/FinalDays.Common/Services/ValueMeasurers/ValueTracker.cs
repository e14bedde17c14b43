/*
 * Records the latest value together with the minimum, maximum and mean of every value passed to
 * Update.
 */
namespace FinalDays.Common.Services.ValueMeasurers
{
    public class ValueTracker
    {
        private int _count;

        public float Current { get; private set; }
        public float Minimum { get; private set; }
        public float Maximum { get; private set; }
        public float Average { get; private set; }

        public void Update(float value)
        {
            _count++;
            Current = value;

            // The first value seeds all the statistics.
            if (_count == 1)
            {
                Minimum = value;
                Maximum = value;
                Average = value;
                return;
            }

            if (value < Minimum)
            {
                Minimum = value;
            }

            if (value > Maximum)
            {
                Maximum = value;
            }

            // Incremental mean: after 2 and 4, adding 9 gives 3 * 2/3 + 9 * 1/3 = 5.
            Average = (Average * ((_count - 1f) / _count)) + (value * (1f / _count));
        }
    }
}
