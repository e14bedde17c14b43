/*
 * Sends a batch of sound subpackets, sorted by owner id on the server so that sounds from the same
 * owner sit next to each other. Write and the reading constructor both walk the list in order,
 * track the last positive owner id, and hand it to each subpacket's Write or constructor. Reader
 * and writer must update that tracked value in exactly the same way, or later entries decode
 * against the wrong previous owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FinalDays.Common.Extensions;
using Lidgren.Network;
using FinalDays.Common.Definitions;

namespace FinalDays.Common.Models.Packets.Server
{
    public class SoundsPacket : IPacket
    {
        public byte PacketTypeId
        {
            get { return (byte)ServerPacketType.Sounds; }
        }

        public NetDeliveryMethod DeliveryMethod
        {
            get { return NetDeliveryMethod.ReliableUnordered; }
        }

        public int SequenceChannel
        {
            get { return 0; }
        }

        public IList<SoundSubpacket> Sounds { get; }

        public SoundsPacket(IEnumerable<SoundSubpacket> sounds)
        {
            // Sorting here fixes the order in which the previous-owner chain is written.
            Sounds = sounds.OrderBy(subpacket => subpacket.OwnerId).ToList();
        }

        public SoundsPacket(NetIncomingMessage msg)
        {
            var count = (int)msg.ReadVariableUInt32();
            Sounds = new List<SoundSubpacket>((int)Math.Min(Math.Max(count, 0), msg.RemainingBits() / 8));
            int? previousOwnerId = null;
            for (var i = 0; i < count; i++)
            {
                var subpacket = new SoundSubpacket(msg, previousOwnerId);
                Sounds.Add(subpacket);
                // Owner ids of zero or below do not replace the tracked value, matching the same
                // rule in Write.
                if (subpacket.OwnerId > 0)
                    previousOwnerId = subpacket.OwnerId;
            }
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.WriteVariableUInt32((uint)Sounds.Count);
            int? previousOwnerId = null;
            foreach (var sound in Sounds)
            {
                sound.Write(msg, previousOwnerId);
                if (sound.OwnerId > 0)
                    previousOwnerId = sound.OwnerId;
            }
        }

        /// <summary>
        /// One byte for the count plus each sound's own estimate.
        /// </summary>
        public int RequiredCapacity => 1 +
            Sounds.Sum(sound => sound.RequiredCapacity);
    }
}
