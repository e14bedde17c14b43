/*
 * Sends a batch of splats using the first one as an anchor. The constructor moves the splat with
 * the smallest total Manhattan distance to all the others into index 0, and every later splat is
 * written relative to that first splat's position. The reading constructor uses a fresh
 * SplatSubpacketFactory and passes the first decoded splat's Position as the reference for the
 * rest. Delivery is reliable and unordered on channel 0.
 */
using System.Collections.Generic;
using System.Linq;
using FinalDays.Common.Extensions;
using Lidgren.Network;
using System;
using FinalDays.Common.Models.Packets.Server.SplatSubpackets;
using Microsoft.Xna.Framework;
using FinalDays.Common.Definitions;

namespace FinalDays.Common.Models.Packets.Server
{
    public class SplatsPacket : IPacket
    {
        public byte PacketTypeId => (byte)ServerPacketType.Splats;
        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableUnordered;
        public int SequenceChannel => 0;

        public IList<SplatSubpacket> Splats { get; }

        public SplatsPacket(IEnumerable<SplatSubpacket> splats)
        {
            Splats = splats.ToList();
            // Returns -1 for an empty list and 0 when the best splat is already first; neither
            // case triggers the swap.
            var closestToAllOtherSplatsIndex = FindIndexOfSplatClosestToAllOtherSplats();

            // Put the splat closest to the middle in place 0 in the packet.
            if (closestToAllOtherSplatsIndex > 0)
            {
                // A swap, so only the chosen splat and the old first one change places; all the
                // others keep their positions.
                var closestToAllOtherSplats = Splats[0];
                Splats[0] = Splats[closestToAllOtherSplatsIndex];
                Splats[closestToAllOtherSplatsIndex] = closestToAllOtherSplats;
            }
        }

        private int FindIndexOfSplatClosestToAllOtherSplats()
        {
            if (Splats.Count <= 0)
            {
                return -1;
            }

            // With one or two splats every choice ties, so index 0 is returned without computing
            // any distances.
            if (Splats.Count <= 2)
            {
                return 0;
            }

            var leastMinimisedDistance = float.MaxValue;
            var leastMinimisedDistanceIndex = -1;

            // Each splat sums |dx| + |dy| to every other splat, which is quadratic in the count.
            // Three splats on one row at x = 0, 10 and 11 give sums of 21, 11 and 12, so index 1
            // wins. The strict < keeps the earliest index on ties.
            for (var i = 0; i < Splats.Count; i++)
            {
                var splatA = Splats[i];
                var minimisedDistance = 0f;

                for (var j = 0; j < Splats.Count; j++)
                {
                    if (j != i)
                    {
                        var splatB = Splats[j];
                        minimisedDistance += Math.Abs(splatA.Position.X - splatB.Position.X) +
                                             Math.Abs(splatA.Position.Y - splatB.Position.Y);
                    }
                }

                if (minimisedDistance < leastMinimisedDistance)
                {
                    leastMinimisedDistance = minimisedDistance;
                    leastMinimisedDistanceIndex = i;
                }
            }

            return leastMinimisedDistanceIndex;
        }

        public SplatsPacket(NetIncomingMessage msg)
        {
            var count = (int)msg.ReadVariableUInt32();
            Splats = new List<SplatSubpacket>(Math.Max(0, (int)Math.Min(count, msg.LengthBits - msg.Position)));

            var factory = new SplatSubpacketFactory();
            // Null for the first splat only; every splat after it is given the first splat's
            // position as its reference.
            Vector2? firstSplatPosition = null;

            for (var i = 0; i < count; i++)
            {
                var splat = factory.Get(msg, firstSplatPosition);
                Splats.Add(splat);
                if (!firstSplatPosition.HasValue)
                {
                    firstSplatPosition = splat.Position;
                }
            }
        }

        public void Write(NetOutgoingMessage msg)
        {
            // Write the number of Splats we will send
            // It is a var int (vuint), so it might be only 1 or 2 bytes.
            msg.WriteVariableUInt32((uint)Splats.Count);

            // The writer measures from the quantized first position, while the reader measures
            // from the first decoded splat's Position. Later splats decode to the same place only
            // if these two values agree.
            Vector2? quantizedFirstSplatPosition = null;

            // Next write the splats themselves
            foreach (var splat in Splats)
            {
                splat.Write(msg, quantizedFirstSplatPosition);
                if (!quantizedFirstSplatPosition.HasValue)
                {
                    quantizedFirstSplatPosition = SplatSubpacket.QuantizePosition(splat.Position);
                }
            }
        }

        public int RequiredCapacity {
            get {
                // 1 byte for the count of splats
                var requiredCapacity = 1;

                foreach (var splat in Splats)
                {
                    requiredCapacity += splat.RequiredCapacity;
                }

                return requiredCapacity;
            }
        }
    }
}
