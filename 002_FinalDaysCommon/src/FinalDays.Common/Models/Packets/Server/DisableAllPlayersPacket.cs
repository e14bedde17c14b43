using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Server
{
    public class DisableAllPlayersPacket : IPacket
    {
        public byte PacketTypeId => 32;
        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableOrdered;
        public int SequenceChannel => 1;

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
