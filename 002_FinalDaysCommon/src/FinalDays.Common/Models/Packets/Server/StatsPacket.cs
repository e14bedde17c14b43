/*
 * Sends a batch of stat values and achievements to a client. Write emits the stat count, each
 * StatSubpacket, then the achievement count and each AchievementSubpacket. The reading constructor
 * consumes the same order and pre-sizes its lists from each count. AchievementSubpacket compares
 * by type and difficulty, so equal achievements match in hash-based collections.
 */
using System.Collections.Generic;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.Stats;
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Server
{
    public class StatsPacket : IPacket
    {
        public byte PacketTypeId => (byte)ServerPacketType.Stats;

        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableUnordered;
        public int SequenceChannel => 0;

        public ICollection<StatSubpacket> Stats { get; }
        public ICollection<AchievementSubpacket> Achievements { get; }

        public StatsPacket(ICollection<StatSubpacket> stats, ICollection<AchievementSubpacket> achievements)
        {
            // The caller's collections are kept by reference, so later changes to them show up in
            // Write and RequiredCapacity.
            Stats = stats;
            Achievements = achievements;
        }

        public StatsPacket(NetIncomingMessage msg)
        {
            // Both counts are variable-length integers, so counts under 128 take one byte,
            // matching the 1 byte per count in RequiredCapacity.
            var statsCount = (int) msg.ReadVariableUInt32();
            Stats = new List<StatSubpacket>(statsCount);
            for (var i = 0; i < statsCount; i++)
            {
                Stats.Add(new StatSubpacket(msg));
            }

            var achievementsCount = (int) msg.ReadVariableUInt32();
            Achievements = new List<AchievementSubpacket>(achievementsCount);
            for (var i = 0; i < achievementsCount; i++)
            {
                Achievements.Add(new AchievementSubpacket(msg));
            }
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.WriteVariableUInt32((uint) Stats.Count);
            foreach (var s in Stats)
            {
                s.Write(msg);
            }

            msg.WriteVariableUInt32((uint) Achievements.Count);
            foreach (var s in Achievements)
            {
                s.Write(msg);
            }
        }

        public int RequiredCapacity
        {
            get
            {
                var capacity = 1;
                foreach (var stat in Stats)
                {
                    capacity += stat.RequiredCapacity;
                }

                capacity += 1;
                foreach (var achievement in Achievements)
                {
                    capacity += achievement.RequiredCapacity;
                }

                return capacity;
            }
        }
    }

    /// <summary>
    /// One achievement entry: the type as a byte, a presence bit, and when the bit is set, a 2-bit
    /// difficulty (0 to 3).
    /// </summary>
    public class AchievementSubpacket
    {
        public Stats.AchievementType Type { get; }
        public DifficultyType? Difficulty { get; }

        public AchievementSubpacket(Stats.AchievementType type, DifficultyType? difficulty = null)
        {
            Type = type;
            Difficulty = difficulty;
        }

        public AchievementSubpacket(NetIncomingMessage msg)
        {
            Type = (Stats.AchievementType) msg.ReadByte();
            var hasDifficulty = msg.ReadBoolean();
            // Difficulty stays null when the bit is false, matching an entry written without one.
            if (hasDifficulty)
            {
                Difficulty = (DifficultyType) msg.ReadByte(2);
            }
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.Write((byte) Type);
            msg.Write(Difficulty.HasValue);
            if (Difficulty.HasValue)
            {
                msg.Write((byte) Difficulty.Value, 2);
            }
        }

        public override bool Equals(object obj)
        {
            var other = obj as AchievementSubpacket;
            return other != null && Type == other.Type && Difficulty == other.Difficulty;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // A nullable's hash is 0 when it has no value, e.g. type 2 with no difficulty
                // gives 2 * 397 ^ 0 = 794; unchecked lets the multiply wrap instead of throwing.
                return ((int) Type * 397) ^ Difficulty.GetHashCode();
            }
        }

        public int RequiredCapacity
        {
            get
            {
                return 2;
            }
        }
    }
}
