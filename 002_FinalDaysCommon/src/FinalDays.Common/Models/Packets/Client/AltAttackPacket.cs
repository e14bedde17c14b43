/*
 * Client message that carries only the server tick at which an alternate attack happened. It is
 * sent reliably but without ordering on channel 0.
 */
using FinalDays.Common.Definitions;
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Client
{
    public class AltAttackPacket : IPacket
    {        
        public byte PacketTypeId => (byte)ClientPacketType.AltAttack;

        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableUnordered;

        public int SequenceChannel => 0;

        public ushort ServerTickId { get; private set; }
        
        public AltAttackPacket(ushort serverTickId)
        {
            ServerTickId = serverTickId;
        }

        public AltAttackPacket(NetIncomingMessage msg)
        {
            // The read mirrors Write, which sends one UInt16 and nothing else.
            ServerTickId = msg.ReadUInt16();
        }
        
        public void Write(NetOutgoingMessage msg)
        {
            msg.Write(ServerTickId);
        }
        
        /// <summary>
        /// Two bytes, for the single UInt16 tick.
        /// </summary>
        public int RequiredCapacity => 2;                        
    }
}
