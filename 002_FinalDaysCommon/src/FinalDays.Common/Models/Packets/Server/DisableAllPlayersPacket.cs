/*
 * Payload-free signal to disable all players. It is sent reliable ordered on the StageEvents
 * channel, shared with GameInfoPacket and MapChangingPacket, so Lidgren delivers these in the
 * order they were sent.
 */
using FinalDays.Common.Definitions;
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Server
{
    public class DisableAllPlayersPacket : IPacket
    {
        public byte PacketTypeId => (byte)ServerPacketType.DisableAllPlayers;
        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableOrdered;
        public int SequenceChannel => (int)ServerOrderedChannel.StageEvents;

        public DisableAllPlayersPacket()
        {
        }

        public DisableAllPlayersPacket(NetIncomingMessage msg)
        {
        }

        public void Write(NetOutgoingMessage msg)
        {
        }

        public int RequiredCapacity => 0;
    }
}
