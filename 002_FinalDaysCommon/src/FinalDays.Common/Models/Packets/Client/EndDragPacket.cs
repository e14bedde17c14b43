/*
 * Client message that ends a drag and says whether the object is thrown. It uses reliable ordered
 * delivery on channel 1, the same as RequestDragPacket, so Lidgren delivers a drag's start and end
 * in the order they were sent.
 */
using FinalDays.Common.Definitions;
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Client
{
    public class EndDragPacket : IPacket
    {
        public byte PacketTypeId => (byte)ClientPacketType.EndDrag;

        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableOrdered;

        public int SequenceChannel => 1;

        public ushort ServerTickId { get; }

        public bool IsThrown { get; }

        public EndDragPacket(bool isThrown, ushort serverTickId)
        {
            ServerTickId = serverTickId;
            IsThrown = isThrown;
        }

        public EndDragPacket(NetIncomingMessage msg)
        {
            // The tick comes first and the flag second, matching Write.
            ServerTickId = msg.ReadUInt16();
            IsThrown = msg.ReadBoolean();
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.Write(ServerTickId);
            msg.Write(IsThrown);
        }

        /// <summary>
        /// Two bytes for the tick, and one byte that holds the boolean.
        /// </summary>
        public int RequiredCapacity => 3;
    }
}
