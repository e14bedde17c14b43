using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Server
{
    public class MapChangingPacket : IPacket
    {
        public byte PacketTypeId => 31;
        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableOrdered;
        public int SequenceChannel => 1;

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
