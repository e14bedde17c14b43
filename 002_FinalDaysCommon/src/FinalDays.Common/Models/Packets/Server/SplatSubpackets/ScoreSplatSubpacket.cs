/*
 * Adds a score amount and optional bonus flags to the basic splat. A leading flag bit says whether
 * bonus flags follow, so a splat without bonuses adds only that one bit beyond the score.
 */
using FinalDays.Common.Extensions;
using Lidgren.Network;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models.Packets.Server.SplatSubpackets
{
    public class ScoreSplatSubpacket : SplatSubpacket
    {
        /// <summary>
        /// Code sizes for the score's variable-length encoding; the writer and the reader must pass
        /// the same array.
        /// </summary>
        private static readonly int[] ScoreCodeSizes = { 6, 3 };

        public int Score { get; }
        public BonusSplatTypes BonusTypes { get; }

        public ScoreSplatSubpacket(Vector2 position, int score, BonusSplatTypes bonusTypes) :
            base(SplatType.Score, position)
        {
            Score = score;
            BonusTypes = bonusTypes;
        }

        public ScoreSplatSubpacket(NetIncomingMessage msg, Vector2? relativeTo) :
            base(msg, relativeTo)
        {
            // The flag is read before the score but decides whether the field after the score is
            // read, mirroring the write order.
            var hasBonuses = msg.ReadBoolean();
            Score = (int)msg.ReadVariableUInt32(ScoreCodeSizes);
            BonusTypes = hasBonuses ?
                (BonusSplatTypes)msg.ReadVariableUInt32(LidgrenNetworkExtensions.NibbleCodeSize) :
                BonusSplatTypes.None;
        }

        public override void Write(NetOutgoingMessage msg, Vector2? relativeTo)
        {
            base.Write(msg, relativeTo);

            var hasBonuses = BonusTypes != BonusSplatTypes.None;
            msg.Write(hasBonuses);
            msg.WriteVariableInt((uint)Score, ScoreCodeSizes);
            // Bonus bits are only written when at least one flag is set; the reader falls back to
            // None otherwise.
            if (hasBonuses)
                msg.WriteVariableInt((uint)BonusTypes, LidgrenNetworkExtensions.NibbleCodeSize);
        }

        public override int RequiredCapacity
        {
            get
            {
                const int BonusBitSize = 24;
                // 24 bits round up to 3 bytes on top of the base size.
                var bonusSize = NetUtility.BytesToHoldBits(BonusBitSize);
                return base.RequiredCapacity + bonusSize;
            }
        }
    }
}
