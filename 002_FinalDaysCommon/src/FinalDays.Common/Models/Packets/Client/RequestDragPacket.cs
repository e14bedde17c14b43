/*
 * Client request to start dragging an object, given by its id. It shares reliable ordered channel
 * 1 with EndDragPacket, so a drag request can never arrive after the matching end message.
 */
using FinalDays.Common.Definitions;
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Client
{
    public class RequestDragPacket : IPacket
    {
        public byte PacketTypeId => (byte)ClientPacketType.RequestDrag;

        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableOrdered;

        public int SequenceChannel => 1;

        public int ObjectId { get; }

        public RequestDragPacket(int objectId)
        {
            ObjectId = objectId;
        }

        public RequestDragPacket(NetIncomingMessage msg)
        {
            // The id is a variable-length unsigned integer, so small ids use fewer bytes.
            ObjectId = (int)msg.ReadVariableUInt32();
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.WriteVariableUInt32((uint)ObjectId);
        }

        public int RequiredCapacity => 3;
    }
}
