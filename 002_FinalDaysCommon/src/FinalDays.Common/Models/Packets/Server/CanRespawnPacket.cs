/*
 * Signals a client that it may respawn. There is no payload, so the packet type id alone carries
 * the meaning, while Write, the reading constructor and a capacity of 0 do nothing.
 */
using FinalDays.Common.Definitions;
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Server
{
    public class CanRespawnPacket : IPacket
    {
        public byte PacketTypeId => (byte)ServerPacketType.CanRespawn;
        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableUnordered;
        public int SequenceChannel => 0;

        public CanRespawnPacket()
        {

        }

        public CanRespawnPacket(NetIncomingMessage msg)
        {

        }

        public void Write(NetOutgoingMessage msg)
        {

        }

        public int RequiredCapacity => 0;
    }
}
