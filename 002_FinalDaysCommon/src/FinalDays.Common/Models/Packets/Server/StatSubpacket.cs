/*
 * One stat entry inside StatsPacket: a stat type written as a full byte, followed by its value as
 * a variable-length unsigned integer. Value stays settable after construction, and
 * RequiredCapacity estimates 5 bytes.
 */
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Server
{
    public class StatSubpacket
    {
        public Stats.StatType Type { get; }
        public int Value { get; set; }

        public StatSubpacket(Stats.StatType type, int value)
        {
            Type = type;
            Value = value;
        }

        public StatSubpacket(NetIncomingMessage msg)
        {
            Type = (Stats.StatType) msg.ReadByte();
            Value = (int) msg.ReadVariableUInt32();
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.Write((byte) Type);
            msg.WriteVariableUInt32((uint) Value);
        }

        public int RequiredCapacity => 5;
    }
}
