/*
 * Delivers one or more PlayerSpawnSubpacket entries as a varint count followed by each entry,
 * which the reader reads back in the same order. It is reliable and ordered on the StageEvents
 * channel shared with MapPacket, so spawns are never applied ahead of a map sent earlier on that
 * channel.
 */
using System;
using System.Collections.Generic;
using Lidgren.Network;
using FinalDays.Common.Definitions;

namespace FinalDays.Common.Models.Packets.Server
{
    /// <summary>
    /// Sends metadata about spawned players
    /// </summary>
    public class PlayerSpawnsPacket : IPacket
    {
        public byte PacketTypeId => (byte)ServerPacketType.PlayerSpawns;
        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableOrdered;
        public int SequenceChannel => (int)ServerOrderedChannel.StageEvents;
        

        public List<PlayerSpawnSubpacket> PlayerSpawns { get; }


        /// <summary>
        /// Wraps a single spawn in a new one-element list.
        /// </summary>
        public PlayerSpawnsPacket(PlayerSpawnSubpacket playerSpawn)
            : this(new List<PlayerSpawnSubpacket> { playerSpawn })
        {
        }

        public PlayerSpawnsPacket(List<PlayerSpawnSubpacket> playerSpawns)
        {
            // The list is stored as given, not copied, so later changes to the caller's list
            // change what Write sends.
            PlayerSpawns = playerSpawns;
        }

        public PlayerSpawnsPacket(NetIncomingMessage msg)
        {
            var count = (int)msg.ReadVariableUInt32();

            // The preallocation is capped by the bits left and floored at zero; the loop still
            // reads count entries.
            PlayerSpawns = new List<PlayerSpawnSubpacket>(Math.Max(0, (int)Math.Min(count, msg.LengthBits - msg.Position)));
            for (var i = 0; i < count; i++)
            {
                PlayerSpawns.Add(new PlayerSpawnSubpacket(msg));
            }
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.WriteVariableUInt32((uint)PlayerSpawns.Count);

            foreach (var playerSpawn in PlayerSpawns)
            {
                playerSpawn.Write(msg);
            }
        }

        public int RequiredCapacity
        {
            get
            {
                var requiredCapacity = 1; // 1 byte for the count of objects

                foreach (var playerSpawn in PlayerSpawns)
                {
                    requiredCapacity += playerSpawn.RequiredCapacity;
                }

                requiredCapacity++;

                return requiredCapacity;
            }
        }
    }
}
