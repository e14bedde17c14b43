/*
 * Serializes a batch of game objects as create-object subpackets. On the sending side each
 * GameObject becomes a subpacket through CreateObjectSubpacketFactory.Get, and Write emits a
 * one-byte count followed by each subpacket. On the receiving side the same factory reads each
 * subpacket back from the message, as many times as that count says. The batch goes reliable but
 * unordered on channel 0, so it may arrive before or after other batches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FinalDays.Common.Definitions;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.Packets.Server.CreateObjectSubpackets;
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Server
{
    public class CreateObjectsPacket : IPacket
    {
        public byte PacketTypeId => (byte)ServerPacketType.CreateObjects;
        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableUnordered;
        public int SequenceChannel => 0;

        public IList<CreateObjectSubpacket> CreateObjectSubpackets { get; private set; }

        public CreateObjectsPacket(IEnumerable<GameObject> gameObjects)
        {
            CreateObjectSubpackets = gameObjects
                .Select(CreateObjectSubpacketFactory.Get)
                .ToList();
        }

        public CreateObjectsPacket(NetIncomingMessage msg)
        {
            // Read the number of objects
            var count = msg.ReadByte();
            // The count came from a single byte, so this preallocation never exceeds 255 entries,
            // whatever the rest of the message holds.
            CreateObjectSubpackets = new List<CreateObjectSubpacket>(count);

            for (var i = 0; i < count; i++)
            {
                CreateObjectSubpackets.Add(CreateObjectSubpacketFactory.Get(msg));
            }
        }

        public void Write(NetOutgoingMessage msg)
        {
            // The count is one byte, so reader and writer agree on it only while the list holds at
            // most 255 subpackets; the cast keeps only the low eight bits.
            msg.Write((byte)CreateObjectSubpackets.Count);

            foreach (var subpacket in CreateObjectSubpackets)
            {
                subpacket.Write(msg);
            }
        }

        public int RequiredCapacity
        {
            get
            {
                var requiredCapacity = 1 /* for the count of objects */;

                foreach (var subpacket in CreateObjectSubpackets)
                {
                    requiredCapacity += subpacket.RequiredCapacity;
                }

                return requiredCapacity;
            }
        }
    }
}
