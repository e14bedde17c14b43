/*
 * Payload-free notice that the map is changing. It is sent on the ordered StageEvents channel, so
 * it stays in sequence with the other stage-event packets on that channel.
 */
using FinalDays.Common.Definitions;
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Server
{
    public class MapChangingPacket : IPacket
    {
        public byte PacketTypeId => (byte)ServerPacketType.MapChanging;
        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableOrdered;
        public int SequenceChannel => (int)ServerOrderedChannel.StageEvents;

        public MapChangingPacket()
        {
        }

        public MapChangingPacket(NetIncomingMessage msg)
        {
        }

        public void Write(NetOutgoingMessage msg)
        {
        }

        public int RequiredCapacity => 0;
    }
}
