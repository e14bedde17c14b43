/*
 * Tells a client it received a bomb from a power-up by sending only that power-up's id, as a
 * variable-length integer on the ordered weapons channel.
 */
using FinalDays.Common.Models.GameObjects;
using Lidgren.Network;
using FinalDays.Common.Definitions;

namespace FinalDays.Common.Models.Packets.Server
{
    public class GiveBombPacket : IPacket
    {
        public byte PacketTypeId => (byte)ServerPacketType.GiveBomb;
        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableOrdered;
        public int SequenceChannel => (int)ServerOrderedChannel.Weapons;

        public int PowerUpId { get; }

        public GiveBombPacket(PowerUp powerUp)
        {
            // Unlike GiveAmmoPacket, there is no fallback for a null power-up here.
            PowerUpId = powerUp.Id;
        }

        public GiveBombPacket(NetIncomingMessage msg)
        {
            PowerUpId = (int)msg.ReadVariableUInt32();
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.WriteVariableUInt32((uint)PowerUpId);
        }

        /// <summary>
        /// 2 bytes covers ids up to 16383 in the 7-bit variable encoding.
        /// </summary>
        public int RequiredCapacity => 2;
    }
}
