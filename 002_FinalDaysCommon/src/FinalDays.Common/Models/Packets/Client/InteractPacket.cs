/*
 * Client request to interact with an object, given by its id. The id travels as a variable-length
 * unsigned integer, sent reliably but without ordering.
 */
using FinalDays.Common.Definitions;
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Client
{
    public class InteractPacket : IPacket
    {
        /// <summary>
        /// This sentinel value is sent in ObjectId in place of a real object id.
        /// </summary>
        public const int MapInteractId = int.MaxValue;

        public byte PacketTypeId => (byte)ClientPacketType.Interact;

        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableUnordered;

        public int SequenceChannel => 0;

        public int ObjectId { get; }

        public InteractPacket(int objectId)
        {
            ObjectId = objectId;
        }

        public InteractPacket(NetIncomingMessage msg)
        {
            // The uint-to-int casts on both sides keep the bit pattern, so any int, including this
            // sentinel, comes back as it was sent.
            ObjectId = (int)msg.ReadVariableUInt32();
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.WriteVariableUInt32((uint)ObjectId);
        }

        public int RequiredCapacity => 3;
    }
}
