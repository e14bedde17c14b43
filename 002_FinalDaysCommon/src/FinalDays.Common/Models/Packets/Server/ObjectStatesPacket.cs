/*
 * Sends the current state of many objects in one reliable, unordered packet on channel 0. The
 * dictionary constructor sorts entries by object id, and since dictionary keys are unique this
 * gives strictly rising ids. Write and the reading constructor then walk the list carrying the
 * previous id, so each ObjectStateSubpacket after the first is delta-coded against its
 * predecessor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Server
{
    public class ObjectStatesPacket : IPacket
    {
        public byte PacketTypeId => (byte)ServerPacketType.ObjectStates;
        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableUnordered;
        public int SequenceChannel => 0;

        public IList<ObjectStateSubpacket> States { get; private set; }

        public ObjectStatesPacket(IDictionary<int, ObjectState> states)
        {
            // The sort is required: an unsorted list would make ObjectStateSubpacket.Write throw
            // at the first id that is not above its predecessor.
            States = states
                .Select(kvp => new ObjectStateSubpacket(kvp.Key, kvp.Value))
                .OrderBy(subpacket => subpacket.ObjectId)
                .ToList();
        }

        public ObjectStatesPacket(NetIncomingMessage msg)
        {
            var count = (int) msg.ReadVariableUInt32();
            // The preallocation is capped by the bits left and floored at zero; the loop still
            // reads count entries.
            States = new List<ObjectStateSubpacket>(Math.Max(0, (int)Math.Min(count, msg.LengthBits - msg.Position)));
            // Starts as null so the first entry uses the full-id coding and every later one uses
            // the gap from the id read just before it.
            int? prevObjectId = null;

            for (var i = 0; i < count; i++)
            {
                var subpacket = new ObjectStateSubpacket(msg, prevObjectId);
                States.Add(subpacket);
                prevObjectId = subpacket.ObjectId;
            }
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.WriteVariableUInt32((uint) States.Count);
            int? prevObjectId = null;

            foreach (var subpacket in States)
            {
                subpacket.Write(msg, prevObjectId);
                prevObjectId = subpacket.ObjectId;
            }
        }

        public int RequiredCapacity
        {
            get
            {
                // 1 byte for the state count
                var requiredCapacity = 1;

                foreach (var subpacket in States)
                {
                    requiredCapacity += subpacket.RequiredCapacity;
                }

                return requiredCapacity;
            }
        }
    }
}
