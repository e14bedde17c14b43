/*
 * Tells clients which objects were removed, split into those removed without being killed and
 * those that were killed. The wire form is the two counts, then all not-killed ids, then all
 * killed ids. The receiver recovers each object's WasKilled flag from the group it sits in rather
 * than from a per-item bit. As a result, details come back grouped, with the not-killed ones
 * first, not in their original mixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.GameObjects;
using Lidgren.Network;
using FinalDays.Common.Definitions;

namespace FinalDays.Common.Models.Packets.Server
{
    public class RemoveObjectsPacket : IPacket
    {
        public byte PacketTypeId
        {
            get { return (byte)ServerPacketType.RemoveObjects; }
        }

        public NetDeliveryMethod DeliveryMethod
        {
            get { return NetDeliveryMethod.ReliableUnordered; }
        }

        public int SequenceChannel
        {
            get { return 0; }
        }

        public IList<RemovedObjectDetail> Details { get; private set; }

        public RemoveObjectsPacket(IEnumerable<GameObject> gameObjects)
        {
            Details = gameObjects
                .Select(o => new RemovedObjectDetail(o))
                .ToList();
        }

        public RemoveObjectsPacket(NetIncomingMessage msg)
        {
            var notKilledCount = (int)msg.ReadVariableUInt32();
            var killedCount = (int)msg.ReadVariableUInt32();
            // The sum is done in long so two large counts cannot overflow int. It is capped by the
            // remaining bytes because each id needs at least one byte.
            Details = new List<RemovedObjectDetail>((int)Math.Min(
                (long)Math.Max(notKilledCount, 0) + Math.Max(killedCount, 0),
                msg.RemainingBits() / 8));
            for (var i = 0; i < notKilledCount; i++)
                Details.Add(new RemovedObjectDetail((int)msg.ReadVariableUInt32(), false));
            for (var i = 0; i < killedCount; i++)
                Details.Add(new RemovedObjectDetail((int)msg.ReadVariableUInt32(), true));
        }

        public void Write(NetOutgoingMessage msg)
        {
            // Both counts must come before any id so the reader knows where the killed group
            // starts.
            msg.WriteVariableUInt32((uint)Details.Count(d => !d.WasKilled));
            msg.WriteVariableUInt32((uint)Details.Count(d => d.WasKilled));
            foreach (var id in Details.Where(d => !d.WasKilled).Select(d => d.ObjectId))
                msg.WriteVariableUInt32((uint)id);
            foreach (var id in Details.Where(d => d.WasKilled).Select(d => d.ObjectId))
                msg.WriteVariableUInt32((uint)id);
        }

        /// <summary>
        /// Estimate: two bytes for the counts and three bytes per id.
        /// </summary>
        public int RequiredCapacity => 2 + Details.Count * 3;
    }
}
