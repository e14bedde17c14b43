/*
 * Carries the server's paused state as a single boolean on a reliable sequenced pause channel.
 * With sequenced delivery, a client drops any state older than the newest one it has already
 * received.
 */
using Lidgren.Network;
using FinalDays.Common.Definitions;

namespace FinalDays.Common.Models.Packets.Server
{
    public class PausePacket : IPacket
    {
        public byte PacketTypeId => (byte)ServerPacketType.Pause;
        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableSequenced;
        public int SequenceChannel => (int)ServerSequencedChannel.Pause;

        public bool IsPaused { get; }

        public PausePacket(bool isPaused)
        {
            IsPaused = isPaused;
        }

        public PausePacket(NetIncomingMessage msg)
        {
            IsPaused = msg.ReadBoolean();
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.Write(IsPaused);
        }

        /// <summary>
        /// One byte is allotted even though the flag itself takes one bit.
        /// </summary>
        public int RequiredCapacity => 1;
    }
}
