/*
 * Asks clients to show a rankings view of a given type with a name. It is sent reliably and in
 * sequence on its own channel, as a one-byte type followed by a string.
 */
using Lidgren.Network;
using FinalDays.Common.Definitions;

namespace FinalDays.Common.Models.Packets.Server
{
    public class ShowRankingsPacket : IPacket
    {
        public byte PacketTypeId
        {
            get { return (byte)ServerPacketType.ShowRankings; }
        }

        public NetDeliveryMethod DeliveryMethod
        {
            get { return NetDeliveryMethod.ReliableSequenced; }
        }

        public int SequenceChannel
        {
            get { return (int)ServerSequencedChannel.ShowRankings; }
        }

        public RankingsType Type { get; }
        public string Name { get; }

        public ShowRankingsPacket(RankingsType type, string name)
        {
            Type = type;
            // A null name becomes an empty string, so Write and RequiredCapacity can use Name
            // without null checks.
            Name = name ?? "";
        }

        public ShowRankingsPacket(NetIncomingMessage msg)
        {
            Type = (RankingsType)msg.ReadByte();
            Name = msg.ReadString();
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.Write((byte)Type);
            msg.Write(Name);
        }

        /// <summary>
        /// The type byte plus an estimate of one length byte and one byte per character.
        /// </summary>
        public int RequiredCapacity => 1 + (1 + Name.Length);
    }
}
