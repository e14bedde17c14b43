/*
 * Client message that tells the receiver which weapon slot the player has selected. The slot is
 * read from the player when the packet is built and sent as one byte.
 */
using FinalDays.Common.Definitions;
using FinalDays.Common.Models.GameObjects;
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Client
{
    public class SelectWeaponPacket : IPacket
    {                
        public byte PacketTypeId => (byte)ClientPacketType.SelectWeapon;

        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableUnordered;

        public int SequenceChannel => 0;

        /// <summary>
        /// This holds the player's WeaponIndex at the moment of construction; later changes to the
        /// player do not reach the packet.
        /// </summary>
        public int WeaponIndex { get; private set; }

        public SelectWeaponPacket(Player player)
        {
            WeaponIndex = player.WeaponIndex;
        }

        public SelectWeaponPacket(NetIncomingMessage msg)
        {
            WeaponIndex = msg.ReadByte();
        }
        
        public void Write(NetOutgoingMessage msg)
        {
            // Only slot indices from 0 to 255 fit in this byte without being truncated.
            msg.Write((byte)WeaponIndex);
        }
        
        public int RequiredCapacity => 1;                        
    }
} 
