/*
 * Splat subpacket that adds one byte of bonus types after the common fields written by
 * SplatSubpacket. Both the reading constructor and Write handle the base fields first, so the byte
 * order stays matched, and RequiredCapacity grows by one.
 */
using Lidgren.Network;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models.Packets.Server.SplatSubpackets
{
	public class BonusesSplatSubpacket : SplatSubpacket
    {
		public BonusSplatTypes BonusTypes { get; }

		public BonusesSplatSubpacket(Vector2 position, BonusSplatTypes bonusTypes) : base(SplatType.Bonuses, position)
		{
			BonusTypes = bonusTypes;
		}

		public BonusesSplatSubpacket(NetIncomingMessage msg) : base(msg)
		{
			BonusTypes = (BonusSplatTypes) msg.ReadByte();
		}

		public override void Write(NetOutgoingMessage msg)
		{
			base.Write(msg);
			msg.Write((byte) BonusTypes);
		}

		public override int RequiredCapacity { get { return base.RequiredCapacity + 1; } }
	}
}
