/*
 * Create-object data for a power-up. It adds its type, a flying flag, and an optional remaining
 * lifespan after the common object fields. The lifespan is written only when the flag says one
 * exists, so reader and writer must agree on the flag first.
 */
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.GameObjects.PowerUps;
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Server.CreateObjectSubpackets
{
    public class CreatePowerUpSubpacket : CreateObjectSubpacket
    {
        private const int TypeSize = 6;
        /// <summary>
        /// Lifespan travels as 16 bits over 0 to 900, in steps of about 0.0137 (900/65535).
        /// </summary>
        private const float LifespanMax = 900f;

        public PowerUpType Type { get; }
        public bool IsFlying { get; }
        public bool HasLifespan { get; }
        public float RemainingLifespan { get; }

        public CreatePowerUpSubpacket(PowerUp powerUp) : base(powerUp)
        {
            Type = powerUp.Type;

            // Without a lifespan the flag is cleared and RemainingLifespan stays 0.
            if (powerUp.RemainingLifespan.HasValue)
            {
                HasLifespan = true;
                RemainingLifespan = powerUp.RemainingLifespan.Value;
            }
            else
            {
                HasLifespan = false;
            }

            IsFlying = powerUp.IsFlying;
        }

        public CreatePowerUpSubpacket(NetIncomingMessage msg) : base(msg)
        {
            Type = (PowerUpType) msg.ReadByte(TypeSize);
            IsFlying = msg.ReadBoolean();
            HasLifespan = msg.ReadBoolean();

            // The lifespan is present only when the flag was set, so the flag must be read before
            // it, as Write orders them.
            if (HasLifespan)
            {
                RemainingLifespan = msg.ReadRangedFloatingPoint(0, LifespanMax, 16);
            }
        }

        public override void Write(NetOutgoingMessage msg)
        {
            base.Write(msg);

            msg.Write((byte) Type, TypeSize);
            msg.Write(IsFlying);
            msg.Write(HasLifespan);

            if (HasLifespan)
            {
                msg.WriteRangedFloatingPoint(RemainingLifespan, 0, LifespanMax, 16);
            }
        }

        /// <summary>
        /// One byte for the 6-bit type and the two flags (8 bits in all), plus two bytes for the
        /// 16-bit lifespan when present.
        /// </summary>
        public override int RequiredCapacity =>
            base.RequiredCapacity + 1 + (HasLifespan ? 2 : 0);
    }
}
