/*
 * Tells a client it received ammo of one weapon type, along with the count and the id of the
 * power-up it came from, on the ordered weapons channel. The wire layout is a type byte followed
 * by two variable-length integers, read in the same order they are written.
 */
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.Weapons;
using Lidgren.Network;
using FinalDays.Common.Definitions;

namespace FinalDays.Common.Models.Packets.Server
{
    public class GiveAmmoPacket : IPacket
    {
        public byte PacketTypeId => (byte)ServerPacketType.GiveAmmo;
        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableOrdered;
        public int SequenceChannel => (int)ServerOrderedChannel.Weapons;

        public WeaponType AmmoType { get; }
        public int AmmoCount { get; }
        public int PowerUpId { get; }

        public GiveAmmoPacket(WeaponType type, int ammoCount, PowerUp powerUp)
        {
            AmmoType = type;
            AmmoCount = ammoCount;
            // A null power-up is sent as id 0.
            PowerUpId = powerUp?.Id ?? 0;
        }

        public GiveAmmoPacket(NetIncomingMessage msg)
        {
            AmmoType = (WeaponType)msg.ReadByte();
            AmmoCount = (int)msg.ReadVariableUInt32();
            PowerUpId = (int)msg.ReadVariableUInt32();
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.Write((byte)AmmoType);
            msg.WriteVariableUInt32((uint)AmmoCount);
            msg.WriteVariableUInt32((uint)PowerUpId);
        }

        /// <summary>
        /// Fixed 5-byte estimate: 1 for the type plus 2 for each variable-length integer, which
        /// covers values up to 16383 in 7-bit groups.
        /// </summary>
        public int RequiredCapacity => 5;
    }
}
