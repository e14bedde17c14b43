/*
 * Adds a droplet count to the angled splat. The count is derived from damage and sent in three
 * bits as count minus one.
 */
using FinalDays.Common.Extensions;
using Lidgren.Network;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models.Packets.Server.SplatSubpackets
{
    public class BloodSplatSubpacket : AngledSplatSubpacket
    {
        private const int CountSize = 3; //Holds [1,8] at the moment

        public byte Count { get; }

        public BloodSplatSubpacket(Vector2 position, float angle, int damage) :
            base(SplatType.Blood, position, angle)
        {
            // One droplet per 20 damage, clamped to 1..8: damage 50 gives 2, damage 5 gives 1, and
            // damage 300 gives 8.
            Count = (byte)MathHelper.Clamp(damage / 20, 1, 8);
        }

        public BloodSplatSubpacket(NetIncomingMessage msg, Vector2? relativeTo) :
            base(msg, relativeTo)
        {
            Count = (byte)(msg.ReadByte(CountSize) + 1);
        }

        public override void Write(NetOutgoingMessage msg, Vector2? relativeTo)
        {
            base.Write(msg, relativeTo);
            // Storing Count - 1 fits the range 1..8 into 3 bits (0..7); the reader adds the 1
            // back.
            msg.Write((byte)(Count - 1), CountSize);
        }

        public override int RequiredCapacity => base.RequiredCapacity + 1;
    }
}
