/*
 * Sends a batch of per-object events on the ordered object-events channel as a variable-length
 * count followed by each event's id and type. The packet keeps the list it is given, and its
 * reader builds subpackets one after another from the same message. Their layout must therefore
 * match ReliableObjectEventSubpacket.Write exactly.
 */
using FinalDays.Common.Extensions;
using Lidgren.Network;
using System;
using System.Collections.Generic;
using FinalDays.Common.Definitions;

namespace FinalDays.Common.Models.Packets.Server
{
    public class ReliableObjectEventsPacket : IPacket
    {
        public byte PacketTypeId => (byte)ServerPacketType.ReliableObjectEvents;
        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableOrdered;
        public int SequenceChannel => (int)ServerOrderedChannel.ObjectEvents;

        public List<ReliableObjectEventSubpacket> Events { get; }

        public ReliableObjectEventsPacket(List<ReliableObjectEventSubpacket> eventSubpackets)
        {
            // The caller's list is stored as is, so changes made to it later show up in Write and
            // RequiredCapacity.
            Events = eventSubpackets;
        }

        public ReliableObjectEventsPacket(NetIncomingMessage msg)
        {
            int count = (int)msg.ReadVariableUInt32();
            // The initial capacity is capped by the bytes left in the message, so a large count
            // read from it does not preallocate beyond the remaining data. Math.Max keeps a
            // negative count, from a value above int.MaxValue, at zero. For example, count 1000
            // with 40 bits left reserves room for 5.
            Events = new List<ReliableObjectEventSubpacket>(Math.Max(0, (int)Math.Min(count, msg.RemainingBits() / 8)));
            for (int i = 0; i < count; i++)
                Events.Add(new ReliableObjectEventSubpacket(msg));
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.WriteVariableUInt32((uint)Events.Count);
            foreach (ReliableObjectEventSubpacket eventSubpacket in Events)
                eventSubpacket.Write(msg);
        }

        public int RequiredCapacity
        {
            get
            {
                // 1 byte for the count plus each event's estimate; a count above 127 needs a
                // second varint byte.
                int capacity = 1;
                foreach (ReliableObjectEventSubpacket eventSubpacket in Events)
                    capacity += eventSubpacket.RequiredCapacity;

                return capacity;
            }
        }
    }

    public class ReliableObjectEventSubpacket
    {
        /// <summary>
        /// Bit count passed to the byte read and write, so the event type takes a single bit on the
        /// wire and only the values 0 and 1 survive it.
        /// </summary>
        private const int EventTypeSize = 1;

        public int ObjectId { get; }
        public ReliableObjectEventType EventType { get; }

        public ReliableObjectEventSubpacket(int objectId, ReliableObjectEventType eventType)
        {
            ObjectId = objectId;
            EventType = eventType;
        }

        public ReliableObjectEventSubpacket(NetIncomingMessage msg)
        {
            ObjectId = (int)msg.ReadVariableUInt32();
            EventType = (ReliableObjectEventType)msg.ReadByte(EventTypeSize);
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.WriteVariableUInt32((uint)ObjectId);
            msg.Write((byte)EventType, EventTypeSize);
        }

        /// <summary>
        /// 4-byte estimate per event, covering the variable-length id and the 1-bit type.
        /// </summary>
        public int RequiredCapacity => 4;
    }
}
