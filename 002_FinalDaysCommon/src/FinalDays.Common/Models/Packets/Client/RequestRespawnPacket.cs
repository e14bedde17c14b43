/*
 * Client request to respawn. The packet type id carries the whole meaning, so the constructors and
 * Write have no body.
 */
using FinalDays.Common.Definitions;
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Client
{
    public class RequestRespawnPacket : IPacket
    {
        public byte PacketTypeId => (byte)ClientPacketType.RequestRespawn;

        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableUnordered;

        public int SequenceChannel => 0;

        public RequestRespawnPacket()
        {
        }

        public RequestRespawnPacket(NetIncomingMessage msg)
        {
        }

        public void Write(NetOutgoingMessage msg)
        {
        }
        
        /// <summary>
        /// No payload, so nothing is added beyond the packet header.
        /// </summary>
        public int RequiredCapacity => 0;
    }
}
