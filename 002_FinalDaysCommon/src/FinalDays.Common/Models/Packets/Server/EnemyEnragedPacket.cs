using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Server
{
    /// <summary>
    /// Server packet carrying only the enraged enemy's object id. It is sent reliably but unordered
    /// on sequence channel 0.
    /// </summary>
    public class EnemyEnragedPacket : IPacket
    {
        public byte PacketTypeId
        {
            get { return 20; }
        }

        public NetDeliveryMethod DeliveryMethod
        {
            get { return NetDeliveryMethod.ReliableUnordered; }
        }

        public int SequenceChannel
        {
            get { return 0; }
        }

        public int ObjectId { get; }

        public EnemyEnragedPacket(int objectId)
        {
            ObjectId = objectId;
        }

        /// <summary>
        /// Reads fields in the order Write emits them. The uint cast makes a negative id read back
        /// as the same int.
        /// </summary>
        public EnemyEnragedPacket(NetIncomingMessage msg)
        {
            ObjectId = (int)msg.ReadVariableUInt32();
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.WriteVariableUInt32((uint)ObjectId);
        }

        /// <summary>
        /// Byte estimate: a 7-bit variable-length id fits in 2 bytes only while it is below 16384.
        /// </summary>
        public int RequiredCapacity
        {
            get { return 2; }
        }
    }
}
