/*
 * Tells a client to apply a knockback force, sent reliably but unordered. The vector is written
 * and read with the linear-velocity extension pair, so both sides must use that same encoding.
 * RequiredCapacity estimates 4 bytes for it.
 */
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using Lidgren.Network;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models.Packets.Server
{
    public class ApplyKnockbackPacket : IPacket
    {
        public byte PacketTypeId => (byte)ServerPacketType.ApplyKnockback;
        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableUnordered;
        public int SequenceChannel => 0;

        public Vector2 KnockbackForce { get; }

        public ApplyKnockbackPacket(Vector2 knockbackForce)
        {
            KnockbackForce = knockbackForce;
        }

        public ApplyKnockbackPacket(NetIncomingMessage msg)
        {
            KnockbackForce = msg.ReadLinearVelocity();
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.WriteLinearVelocity(KnockbackForce);
        }

        public int RequiredCapacity => 4;
    }
}
