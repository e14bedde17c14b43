/*
 * Adds a box's type to the shared object-creation record. It is written after the base fields as a
 * 4-bit value and read back in the same order.
 */
using FinalDays.Common.Models.GameObjects;
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Server.CreateObjectSubpackets
{
    public class CreateBoxSubpacket : CreateObjectSubpacket
    {
        private const int TypeSize = 4;

        public BoxType BoxType { get; }

        public CreateBoxSubpacket(Box box)
            : base(box)
        {
            BoxType = box.BoxType;
        }

        public CreateBoxSubpacket(NetIncomingMessage msg)
            : base(msg)
        {
            // Reads exactly the 4 bits that Write emits, so only box types 0 to 15 survive the
            // round trip.
            BoxType = (BoxType)msg.ReadByte(TypeSize);
        }

        public override void Write(NetOutgoingMessage msg)
        {
            base.Write(msg);
            msg.Write((byte)BoxType, TypeSize);
        }

        public override int RequiredCapacity => base.RequiredCapacity + 1;
    }
}
