/*
 * Carries per-player statistics from server to client as a count followed by one fixed-order
 * record per player. The server builds the packet from Player objects and sends it with Write,
 * which writes every record and then tries to compress the finished message through the injected
 * compression. The client rebuilds it with the message constructor. Each record is a sequence of
 * variable-length unsigned integers, with the spawn delay stored in sixtieths of a second.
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
    public class PlayerStatsPacket : IPacket
    {
        /// <summary>
        /// Only the Player-based constructor sets this, so Write must only be called on packets
        /// built that way.
        /// </summary>
        private readonly INetCompression _netCompression;

        public byte PacketTypeId
        {
            get { return (byte)ServerPacketType.PlayerStats; }
        }

        public NetDeliveryMethod DeliveryMethod
        {
            get { return NetDeliveryMethod.ReliableSequenced; }
        }

        public int SequenceChannel
        {
            get { return (int)ServerSequencedChannel.PlayerStats; }
        }

        public IList<PlayerStatSubpacket> PlayerStats { get; }

        public PlayerStatsPacket(IEnumerable<Player> players, INetCompression netCompression)
        {
            _netCompression = netCompression;

            PlayerStats = players
                .Select(p => new PlayerStatSubpacket(p))
                .ToList();
        }

        public PlayerStatsPacket(NetIncomingMessage msg)
        {
            var playerCount = (int)msg.ReadVariableUInt32();
            // The capacity is capped by the remaining bytes, because each record needs at least
            // one byte, so a count larger than the message could hold does not preallocate a huge
            // list. A count above int.MaxValue casts to a negative number, which clamps to 0 here
            // and also skips the loop.
            PlayerStats = new List<PlayerStatSubpacket>((int)Math.Min(Math.Max(playerCount, 0), msg.RemainingBits() / 8));
            for (var i = 0; i < playerCount; i++)
                PlayerStats.Add(new PlayerStatSubpacket(msg));
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.WriteVariableUInt32((uint)PlayerStats.Count);

            foreach (var playerStat in PlayerStats)
                playerStat.Write(msg);

            // Compression runs after all records are written, so it sees the complete payload.
            _netCompression.TryCompress(msg);
        }

        public int RequiredCapacity
        {
            get
            {
                // One byte for the player count, plus each record's estimate.
                var size = 1;
                foreach (var playerStat in PlayerStats)
                    size += playerStat.RequiredCapacity;
                return size;
            }
        }
    }

    public class PlayerStatSubpacket
    {
        public int ObjectId { get; }
        public int Score { get; }
        public int Ping { get; }
        public int Jitter { get; }

        public int Kills { get; }
        public int Assists { get; }
        public int Deaths { get; }
        /// <summary>
        /// Shots is never sent; the receiver recomputes it from Hits and Misses.
        /// </summary>
        public int Shots => Hits + Misses;
        public int Hits { get; }
        public int Misses { get; }

        public float CanSpawnIn { get; }

        public PlayerStatSubpacket(Player player)
        {
            ObjectId = player.Id;
            Score = player.Score;
            Ping = player.Ping;
            Jitter = player.Jitter;
            Kills = player.Kills;
            Assists = player.Assists;
            Deaths = player.Deaths;
            Hits = player.Hits;
            Misses = player.Misses;
            CanSpawnIn = player.CanSpawnIn;
        }

        public PlayerStatSubpacket(NetIncomingMessage msg)
        {
            ObjectId = (int)msg.ReadVariableUInt32();
            Score = (int)msg.ReadVariableUInt32();
            Ping = (int)msg.ReadVariableUInt32();
            Jitter = (int)msg.ReadVariableUInt32();
            Kills = (int)msg.ReadVariableUInt32();
            Assists = (int)msg.ReadVariableUInt32();
            Deaths = (int)msg.ReadVariableUInt32();
            Hits = (int)msg.ReadVariableUInt32();
            Misses = (int)msg.ReadVariableUInt32();
            // The wire value is in sixtieths of a second, so 90 on the wire gives 1.5 seconds.
            CanSpawnIn = msg.ReadVariableUInt32() / 60.0f;
        }

        public void Write(NetOutgoingMessage msg)
        {
            // Negative ints become large uints through the cast and take the longest varint form;
            // the reader's int cast restores the same value.
            msg.WriteVariableUInt32((uint)ObjectId);
            msg.WriteVariableUInt32((uint)Score);
            msg.WriteVariableUInt32((uint)Ping);
            msg.WriteVariableUInt32((uint)Jitter);
            msg.WriteVariableUInt32((uint)Kills);
            msg.WriteVariableUInt32((uint)Assists);
            msg.WriteVariableUInt32((uint)Deaths);
            msg.WriteVariableUInt32((uint)Hits);
            msg.WriteVariableUInt32((uint)Misses);
            // Convert.ToUInt32 rounds to the nearest integer and throws OverflowException for
            // negative or too-large results; 1.5 seconds becomes 90.
            msg.WriteVariableUInt32(Convert.ToUInt32(CanSpawnIn * 60));
        }

        /// <summary>
        /// A fixed estimate of 20 bytes per record, regardless of the actual varint lengths.
        /// </summary>
        public int RequiredCapacity => 20;
    }
}
