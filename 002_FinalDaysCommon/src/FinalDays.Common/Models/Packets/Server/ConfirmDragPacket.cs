/*
 * Confirms a drag to the client by sending an object id, a distance quantized into 8 bits between
 * MinimumDragDistance and PickUpRange, and an angle quantized into 8 bits. The reader and the
 * writer pass the same bounds and bit counts, so changing either constant changes how both sides
 * encode and decode the distance.
 */
using FinalDays.Common.Extensions;
using Lidgren.Network;
using FinalDays.Common.Definitions;

namespace FinalDays.Common.Models.Packets.Server
{
    public class ConfirmDragPacket : IPacket
    {
        /// <summary>
        /// Lower and upper bounds of the ranged encoding used for Distance, shared by both the read
        /// path and the write path.
        /// </summary>
        private const float MinimumDragDistance = 0.03125f;
        private const float PickUpRange = 0.125f;

        public byte PacketTypeId => (byte)ServerPacketType.ConfirmDrag;
        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableUnordered;
        public int SequenceChannel => 0;

        public int ObjectId { get; }
        public float Distance { get; }
        public float RelativeRotation { get; }

        public ConfirmDragPacket(int objectId, float distance, float relativeRotation)
        {
            ObjectId = objectId;
            Distance = distance;
            RelativeRotation = relativeRotation;
        }

        public ConfirmDragPacket(NetIncomingMessage msg)
        {
            ObjectId = (int)msg.ReadVariableUInt32();
            Distance = msg.ReadRangedFloatingPoint(MinimumDragDistance, PickUpRange, 8);
            RelativeRotation = msg.ReadAngle(8);
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.WriteVariableUInt32((uint)ObjectId);
            msg.WriteRangedFloatingPoint(Distance, MinimumDragDistance, PickUpRange, 8);
            msg.WriteAngle(RelativeRotation, 8);
        }

        /// <summary>
        /// Fixed 5-byte estimate covering the variable-length id plus one byte each for the
        /// distance and the angle.
        /// </summary>
        public int RequiredCapacity => 5;
    }
}
