/*
 * Sends the number of enemies left in the stage on a reliable sequenced channel, so a client keeps
 * only the newest count it receives.
 */
using Lidgren.Network;
using FinalDays.Common.Definitions;

namespace FinalDays.Common.Models.Packets.Server
{
    public class UpdateStageDetailsPacket : IPacket
    {
        public byte PacketTypeId => (byte)ServerPacketType.UpdateStageDetails;
        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableSequenced;
        public int SequenceChannel => (int)ServerSequencedChannel.StageDetails;

        public int EnemiesRemaining { get; }

        public UpdateStageDetailsPacket(int enemiesRemaining)
        {
            EnemiesRemaining = enemiesRemaining;
        }

        public UpdateStageDetailsPacket(NetIncomingMessage msg)
        {
            EnemiesRemaining = (int)msg.ReadVariableUInt32();
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.WriteVariableUInt32((uint)EnemiesRemaining);
        }

        /// <summary>
        /// 2 bytes covers counts up to 16383 in the 7-bit variable encoding.
        /// </summary>
        public int RequiredCapacity => 2;
    }
}
