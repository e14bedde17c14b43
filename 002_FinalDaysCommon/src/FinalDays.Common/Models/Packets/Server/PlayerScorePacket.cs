/*
 * Sends a player's current score. It uses reliable sequenced delivery on its own channel, where
 * Lidgren drops a score that arrives after a newer one, so the receiver only sees the latest
 * score.
 */
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.GameObjects;
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Server
{
    public class PlayerScorePacket : IPacket
    {
        public byte PacketTypeId => (byte)ServerPacketType.PlayerScore;
        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableSequenced;
        public int SequenceChannel => (int)ServerSequencedChannel.PlayerScore;

        public int Score { get; }

        public PlayerScorePacket(Player player)
        {
            Score = player.Score;
        }

        public PlayerScorePacket(NetIncomingMessage msg)
        {
            Score = (int) msg.ReadVariableUInt32(ScoreCodeSizes);
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.WriteVariableInt((uint) Score, ScoreCodeSizes);
        }

        /// <summary>
        /// Code sizes passed to the variable-length encoding on both write and read; the two must
        /// match.
        /// </summary>
        private static readonly int[] ScoreCodeSizes = new[] { 15, 7 };

        public int RequiredCapacity => 3;
    }
}
