/*
 * Tells a client it is spectating, with an absolute position and the seconds left until it spawns,
 * on the ordered stage-events channel. The position uses 32 as its bit argument and the time an
 * unsigned fixed-point value with 10, and the reader and writer use the same arguments.
 */
using FinalDays.Common.Extensions;
using Microsoft.Xna.Framework;
using Lidgren.Network;
using FinalDays.Common.Definitions;

namespace FinalDays.Common.Models.Packets.Server
{
    public class SpectatorJoinPacket : IPacket
    {
        public byte PacketTypeId => (byte)ServerPacketType.SpectatorJoin;
        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableOrdered;
        public int SequenceChannel => (int)ServerOrderedChannel.StageEvents;

        public Vector2 Position { get; }
        public float SecondsUntilSpawn { get; }

        public SpectatorJoinPacket(Vector2 position, float secondsUntilSpawn)
        {
            Position = position;
            SecondsUntilSpawn = secondsUntilSpawn;
        }

        public SpectatorJoinPacket(NetIncomingMessage msg)
        {
            Position = msg.ReadAbsolutePosition(32);
            // The time is encoded as unsigned fixed point, so SecondsUntilSpawn is expected to be
            // zero or more.
            SecondsUntilSpawn = msg.ReadUnsignedFixedPoint(10);
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.WriteAbsolutePosition(Position, 32);
            msg.WriteUnsignedFixedPoint(SecondsUntilSpawn, 10);
        }

        /// <summary>
        /// 6-byte estimate covering the packed position and the time value.
        /// </summary>
        public int RequiredCapacity => 6;
    }
}
