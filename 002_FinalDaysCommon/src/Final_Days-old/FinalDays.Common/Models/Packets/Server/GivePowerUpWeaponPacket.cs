/*
 * Server packet for the give-power-up-weapon message, carrying only the weapon type as one byte
 * sent reliably and in order on the general channel. The reading constructor must consume exactly
 * what Write emits, which is why RequiredCapacity is 1.
 */
using FinalDays.Common.Models.Weapons;
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Server
{
	public class GivePowerUpWeaponPacket : IPacket
    {
		public byte PacketTypeId { get { return (byte) ServerPacketType.GivePowerUpWeapon; } }
		public NetDeliveryMethod DeliveryMethod { get { return NetDeliveryMethod.ReliableOrdered; } }
		public int SequenceChannel { get { return (int) ServerPacketSequenceChannel.General; } }

		public WeaponType WeaponType { get; }
		
        public GivePowerUpWeaponPacket(WeaponType type)
        {
            WeaponType = type;
        }

		public GivePowerUpWeaponPacket(NetIncomingMessage msg)
		{
			// WeaponType values must fit in a byte, since the cast in Write keeps only the low
			// byte.
			WeaponType = (WeaponType) msg.ReadByte();
		}

		public void Write(NetOutgoingMessage msg)
		{
			msg.Write((byte) WeaponType);
		}

		public int RequiredCapacity { get { return 1; } }
	}
}
