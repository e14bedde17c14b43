using FinalDays.Common.Models.GameObjects;
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Server
{
    /// <summary>
    /// Carries a player's object id and whether the disable came with WasKilled set.
    /// </summary>
    public class PlayerDisablePacket : IPacket
    {
        public byte PacketTypeId
        {
            get { return 16; }
        }

        public NetDeliveryMethod DeliveryMethod
        {
            get { return NetDeliveryMethod.ReliableUnordered; }
        }

        public int SequenceChannel
        {
            get { return 0; }
        }

        public int ObjectId { get; private set; }
        public bool WasKilled { get; private set; }

        public PlayerDisablePacket(GameObject gameObject, bool wasKilled)
        {
            ObjectId = gameObject.Id;
            WasKilled = wasKilled;
        }

        /// <summary>
        /// Read order must mirror Write: the variable-length id first, then the bool.
        /// </summary>
        public PlayerDisablePacket(NetIncomingMessage msg)
        {
            ObjectId = (int)msg.ReadVariableUInt32();
            WasKilled = msg.ReadBoolean();
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.WriteVariableUInt32((uint)ObjectId);
            msg.Write(WasKilled);
        }

        /// <summary>
        /// 2 bytes for an id below 16384 plus 1 for the bool, which Lidgren actually writes as a
        /// single bit.
        /// </summary>
        public int RequiredCapacity
        {
            get { return 3; }
        }
    }
}
