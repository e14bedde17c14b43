/*
 * Replaces a client's weapon list on the ordered weapons channel by sending a count byte followed
 * by one byte per weapon type.
 */
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.Weapons;
using Lidgren.Network;
using System.Collections.Generic;
using System.Linq;
using FinalDays.Common.Definitions;

namespace FinalDays.Common.Models.Packets.Server
{
    public class ResetWeaponsPacket : IPacket
    {
        public byte PacketTypeId => (byte)ServerPacketType.ResetWeapons;
        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableOrdered;
        public int SequenceChannel => (int)ServerOrderedChannel.Weapons;

        public WeaponType[] Weapons { get; }

        public ResetWeaponsPacket(IEnumerable<WeaponType> weapons)
        {
            // A null sequence becomes an empty array, and any other sequence is copied so that
            // later changes to it do not affect the packet.
            Weapons = weapons?.ToArray() ?? new WeaponType[0];
        }

        public ResetWeaponsPacket(NetIncomingMessage msg)
        {
            // An empty payload is read as no weapons instead of reading a count that is not there.
            if (msg.RemainingBits() <= 0)
            {
                Weapons = new WeaponType[0];
                return;
            }

            byte count = msg.ReadByte();
            Weapons = new WeaponType[count];
            for (int i = 0; i < count; i++)
                Weapons[i] = (WeaponType)msg.ReadByte();
        }

        public void Write(NetOutgoingMessage msg)
        {
            // The length is cast to byte, so at most 255 weapons can be described by the count.
            msg.Write((byte)Weapons.Length);
            for (int i = 0; i < Weapons.Length; i++)
                msg.Write((byte)Weapons[i]);
        }

        public int RequiredCapacity => 1 + Weapons.Length;
    }
}
