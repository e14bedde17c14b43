/*
 * Tells the server which weapon slot is reloading and a reload state, packed into one byte: 6 bits
 * of weapon index (0 to 63) and then 2 bits of state (0 to 3).
 */
using FinalDays.Common.Definitions;
using FinalDays.Common.Models.GameObjects;
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Client
{
    public class ReloadPacket : IPacket
    {
        public byte PacketTypeId => (byte)ClientPacketType.Reload;
        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableUnordered;
        public int SequenceChannel => 0;

        public int WeaponIndex { get; }
        public int ReloadState { get; }

        public ReloadPacket(Player player, int reloadState)
        {
            WeaponIndex = player.WeaponIndex;
            ReloadState = reloadState;
        }

        public ReloadPacket(NetIncomingMessage msg)
        {
            // The read order and widths mirror Write; values must fit these ranges to arrive
            // intact.
            WeaponIndex = msg.ReadByte(6);
            ReloadState = msg.ReadByte(2);
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.Write((byte)WeaponIndex, 6);
            msg.Write((byte)ReloadState, 2);
        }

        public int RequiredCapacity => 1;
    }
}
