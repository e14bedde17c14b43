/*
 * Adds a scale to the basic splat, written after the base fields as a 6-bit value over the range 0
 * to 5.
 */
using FinalDays.Common.Extensions;
using Lidgren.Network;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models.Packets.Server.SplatSubpackets
{
    public class ExplosionSplatSubpacket : SplatSubpacket
    {
        public float Scale { get; }

        public ExplosionSplatSubpacket(Vector2 position, float scale) :
            base(SplatType.Explosion, position)
        {
            Scale = scale;
        }

        public ExplosionSplatSubpacket(NetIncomingMessage msg, Vector2? relativeTo) :
            base(msg, relativeTo)
        {
            // The range 0 to 5 and the 6-bit size must match Write exactly. Six bits allow at most
            // 64 distinct scales, so the received value can differ slightly from the one sent.
            Scale = msg.ReadRangedFloatingPoint(0, 5, 6);
        }

        public override void Write(NetOutgoingMessage msg, Vector2? relativeTo)
        {
            base.Write(msg, relativeTo);
            msg.WriteRangedFloatingPoint(Scale, 0, 5, 6);
        }

        public override int RequiredCapacity => base.RequiredCapacity + 1;
    }
}
