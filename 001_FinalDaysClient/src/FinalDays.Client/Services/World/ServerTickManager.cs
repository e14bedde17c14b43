using System;
using System.Linq;
using FinalDays.Common.Services;

namespace FinalDays.Client.Services.World
{
    /// <summary>
    /// Takes care of conversion between world tick and actual server tick as maintained by server, and back.
    /// Goes up to 65535, which gives a timespan of 36 minutes at 30 hz.
    /// </summary>
    public class ServerTickManager
    {
        private bool _hasInitialised;
        private ushort _lastReceivedTickId;

        public ushort TickId { get; private set; }
        public ushort LastReceivedTickId { get { return _lastReceivedTickId; } }
        public int ReceivedTicks { get; private set; }
        public int LostTicks { get; private set; }
        public int TotalTicks { get { return ReceivedTicks + LostTicks; } }
        public ushort ClientTickId { get; private set; }

        public ServerTickManager(ushort initialTickId)
        {
            _lastReceivedTickId = initialTickId;
        }

        public void Receive(ushort tickId, ushort clientTickId)
        {
            if (_hasInitialised)
            {
                var tickDistance = TickManager.GetTickDistance(_lastReceivedTickId, tickId);
                // At most two ticks of a gap count as received and the rest as lost, so a distance
                // of 5 adds 2 to ReceivedTicks and 3 to LostTicks.
                ReceivedTicks += Math.Min(tickDistance, 2);
                if (tickDistance > 2)
                    LostTicks += tickDistance - 2;
            }
            else
            {
                // The first packet only sets the baseline and adds nothing to either counter.
                _hasInitialised = true;
            }

            TickId = tickId;
            _lastReceivedTickId = tickId;
            ClientTickId = clientTickId;
        }

        public void Increment()
        {
            // Advances locally between packets until the next Receive overwrites it, and wraps to
            // 0 after 65535.
            TickId++;
        }
    }
}
