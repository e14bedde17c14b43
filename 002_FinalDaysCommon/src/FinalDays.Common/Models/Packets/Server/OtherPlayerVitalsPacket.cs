/*
 * Reports health, armour and total ammo clips for a set of players, with one subpacket per player
 * keyed by object id. Write sends a varint count and then each subpacket, and the reading
 * constructor mirrors this. Delivery is reliable sequenced on its own channel, so Lidgren drops a
 * message that arrives after a newer one on that channel, and only the latest vitals apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FinalDays.Common.Extensions;
using Lidgren.Network;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.Packets.Server.CreateObjectSubpackets;
using FinalDays.Common.Definitions;

namespace FinalDays.Common.Models.Packets.Server
{
    /// <summary>
    /// Sent when a player's health or armour changes
    /// </summary>
    public class OtherPlayerVitalsPacket : IPacket
    {
        public byte PacketTypeId => (byte)ServerPacketType.OtherPlayerVitals;
        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableSequenced;
        public int SequenceChannel => (int)ServerSequencedChannel.OtherPlayerVitals;

        public IList<OtherPlayerVitalsSubpacket> Vitals { get; }

        public OtherPlayerVitalsPacket(IEnumerable<Player> players)
        {
            Vitals = players.Select(p => new OtherPlayerVitalsSubpacket(p)).ToList();
        }

        public OtherPlayerVitalsPacket(NetIncomingMessage msg)
        {
            var count = (int)msg.ReadVariableUInt32();
            // The preallocation is capped by the bits left in the message and floored at zero; the
            // loop still runs count times.
            Vitals = new List<OtherPlayerVitalsSubpacket>(Math.Max(0, (int)Math.Min(count, msg.LengthBits - msg.Position)));

            for (var i = 0; i < count; i++)
            {
                Vitals.Add(new OtherPlayerVitalsSubpacket(msg));
            }
        }

        public void Write(NetOutgoingMessage msg)
        {
            // Write the number of Player states we will send
            // It is a var int (vuint), so it might be only 1 or 2 bytes.
            msg.WriteVariableUInt32((uint)Vitals.Count);

            foreach (var subpacket in Vitals)
            {
                subpacket.Write(msg);
            }
        }

        public int RequiredCapacity {
            get {
                // 1 byte for the count of objects
                var requiredCapacity = 1;

                foreach (var subpacket in Vitals)
                {
                    requiredCapacity += subpacket.RequiredCapacity;
                }

                return requiredCapacity;
            }
        }
    }

    /// <summary>
    /// Holds one player's object id and vitals; each of the three vitals travels as a single byte.
    /// </summary>
    public class OtherPlayerVitalsSubpacket
    {
        public int ObjectId { get; }
        public int Health { get; }
        public int Armour { get; }
        public int TotalAmmoClips { get; }

        public OtherPlayerVitalsSubpacket(Player player)
        {
            ObjectId = player.Id;
            Health = player.Health;
            Armour = player.Armour;
            TotalAmmoClips = player.AmmoInventory.TotalClips;
        }

        public OtherPlayerVitalsSubpacket(NetIncomingMessage msg)
        {
            ObjectId = (int)msg.ReadVariableUInt32();
            // Bytes come back as 0 to 255, so the receiving side never sees a negative value here.
            Health = msg.ReadByte();
            Armour = msg.ReadByte();
            TotalAmmoClips = msg.ReadByte();
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.WriteVariableUInt32((uint)ObjectId);
            // The byte casts keep only the low eight bits, so values outside 0 to 255 change on
            // the wire: 300 arrives as 44 and -1 arrives as 255.
            msg.Write((byte)Health);
            msg.Write((byte)Armour);
            msg.Write((byte)TotalAmmoClips);
        }

        /// <summary>
        /// Lidgren's varint uses 7 bits per byte, so 3 bytes cover object ids below 2,097,152; one
        /// byte for each of the three vitals brings the total to 6.
        /// </summary>
        public int RequiredCapacity => 
            // 6 bytes
            3 // object id varint
            + 1
            + 1
            + 1;
    }
}
