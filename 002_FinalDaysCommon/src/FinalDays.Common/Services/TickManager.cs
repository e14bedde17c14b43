/*
 * Counts game ticks in a 16-bit id that wraps from 65535 to 0, and measures signed distances
 * between ids across that wrap.
 */
namespace FinalDays.Common.Services
{
    public class TickManager
    {
        public ushort TickId { get; private set; }

        public void Increment()
        {
            TickId++;
        }

        public int GetTickAge(ushort tickId)
        {
            return GetTickDistance(tickId, TickId);
        }

        /// <summary>
        /// Folds the raw difference so it can cross the wrap: from 65530 to 4 gives 10, and from 4
        /// to 65530 gives -10.
        /// </summary>
        public static int GetTickDistance(ushort tickId1, ushort tickId2)
        {
            var distance = tickId2 - tickId1;
            if (distance <= -32768)
            {
                distance += 65536;
            }
            else if (distance >= 32768)
            {
                distance -= 65536;
            }
            return distance;
        }

        /// <summary>
        /// The cast wraps the sum, so 65535 plus 1 gives 0 and negative values step backwards.
        /// </summary>
        public static ushort AddToTick(ushort tickId, int value)
        {
            return (ushort)(tickId + value);
        }
    }
}
