/*
 * Client message that throws a grenade toward a world position. It is stamped with the server tick
 * when the throw happened. The tick is written before the absolute position, and the reading
 * constructor keeps that order.
 */
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using Lidgren.Network;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models.Packets.Client
{
    public class ThrowGrenadePacket : IPacket
    {
        public byte PacketTypeId => (byte)ClientPacketType.ThrowGrenade;

        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableUnordered;

        public int SequenceChannel => 0;

        public ushort ServerTickId { get; }

        public Vector2 TargetPosition { get; }

        public ThrowGrenadePacket(ushort serverTickId, Vector2 targetPosition)
        {
            ServerTickId = serverTickId;
            TargetPosition = targetPosition;
        }

        public ThrowGrenadePacket(NetIncomingMessage msg)
        {
            ServerTickId = msg.ReadUInt16();
            // This uses the same absolute-position encoding and resolution argument of 32 as
            // Write.
            TargetPosition = msg.ReadAbsolutePosition(32);
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.Write(ServerTickId);
            msg.WriteAbsolutePosition(TargetPosition, 32);
        }

        /// <summary>
        /// Two bytes for the tick, plus room for the position.
        /// </summary>
        public int RequiredCapacity => 6;
    }
}
