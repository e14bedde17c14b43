/*
 * Client request to drop ammo for the player's current weapon at a world position. The fields go
 * on the wire in this order: weapon index byte, absolute position, ammo count byte. The reading
 * constructor must keep that same order.
 */
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.GameObjects;
using Lidgren.Network;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models.Packets.Client
{
    public class DropAmmoPacket : IPacket
    {
        public byte PacketTypeId => (byte)ClientPacketType.DropAmmo;

        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableUnordered;

        public int SequenceChannel => 0;

        public int WeaponIndex { get; }

        public Vector2 TargetPosition { get; }

        public int AmmoCount { get; }

        public DropAmmoPacket(Player player, Vector2 targetPosition, int ammoCount)
        {
            // The weapon index is taken from the player when the packet is built, so it records
            // the selection at that moment.
            WeaponIndex = player.WeaponIndex;
            TargetPosition = targetPosition;
            AmmoCount = ammoCount;
        }

        public DropAmmoPacket(NetIncomingMessage msg)
        {
            WeaponIndex = msg.ReadByte();
            TargetPosition = msg.ReadAbsolutePosition(32);
            AmmoCount = msg.ReadByte();
        }

        public void Write(NetOutgoingMessage msg)
        {
            // Both counts are cast to a single byte, so only values from 0 to 255 come back
            // unchanged.
            msg.Write((byte)WeaponIndex);
            msg.WriteAbsolutePosition(TargetPosition, 32);
            msg.Write((byte)AmmoCount);
        }

        /// <summary>
        /// One byte for each count, plus room for the absolute position.
        /// </summary>
        public int RequiredCapacity => 6;
    }
}
