/*
 * Reports that a game object was killed by sending its id as a variable-length integer, delivered
 * reliably but with no ordering against other packets.
 */
using FinalDays.Common.Models.GameObjects;
using Lidgren.Network;
using FinalDays.Common.Definitions;

namespace FinalDays.Common.Models.Packets.Server
{
    public class PlayerKilledPacket : IPacket
    {
        public byte PacketTypeId => (byte)ServerPacketType.PlayerKilled;
        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableUnordered;
        public int SequenceChannel => 0;

        public int ObjectId { get; }

        public PlayerKilledPacket(GameObject gameObject)
        {
            ObjectId = gameObject.Id;
        }

        public PlayerKilledPacket(NetIncomingMessage msg)
        {
            ObjectId = (int)msg.ReadVariableUInt32();
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.WriteVariableUInt32((uint)ObjectId);
        }

        /// <summary>
        /// 3 bytes covers ids up to 2,097,151 in the 7-bit variable encoding.
        /// </summary>
        public int RequiredCapacity => 3;
    }
}
