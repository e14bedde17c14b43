/*
 * Contract for outgoing packets: each gives its type byte, Lidgren delivery method and sequence
 * channel, writes itself into a NetOutgoingMessage and reports the capacity it needs.
 */
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets
{
    public interface IPacket
    {
        byte PacketTypeId { get; }
        NetDeliveryMethod DeliveryMethod { get; }
        int SequenceChannel { get; }

        void Write(NetOutgoingMessage msg);
        int RequiredCapacity { get; }
    }
}
