/*
 * Carries four survivor-related bonus figures and a separate misc bonus. Write sends one flag for
 * the survivor values as a group and one for the misc bonus, each followed by its values only when
 * set. The reading constructor mirrors this and leaves unsent values at 0. Every constructor
 * argument defaults to 0, so callers pass only the bonuses they have.
 */
using FinalDays.Common.Definitions;
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Server
{
    public class SpecialBonusesPacket : IPacket
    {
        public byte PacketTypeId => (byte)ServerPacketType.SpecialBonuses;
        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableUnordered;
        public int SequenceChannel => 0;
        public int SurvivorBonus { get; }
        public int UnscathedBonus { get; }
        public int StagesSurvived { get; }
        public int HighestStageSurvived { get; }
        public int MiscBonus { get; }
        /// <summary>
        /// True if any of the four survivor values is positive; all four are then sent, including
        /// any zeros.
        /// </summary>
        private bool HasSurvivorData => SurvivorBonus > 0 || UnscathedBonus > 0 || StagesSurvived > 0 || HighestStageSurvived > 0;
        public bool HasSurvivorBonus => SurvivorBonus > 0;
        public bool HasUnscathedBonus => UnscathedBonus > 0;
        public bool HasMiscBonus => MiscBonus > 0;

        public SpecialBonusesPacket(int survivorBonus = 0, int unscathedBonus = 0, int stagesSurvived = 0, int highestStageSurvived = 0, int miscBonus = 0)
        {
            SurvivorBonus = survivorBonus;
            UnscathedBonus = unscathedBonus;
            StagesSurvived = stagesSurvived;
            HighestStageSurvived = highestStageSurvived;
            MiscBonus = miscBonus;
        }

        public SpecialBonusesPacket(NetIncomingMessage msg)
        {
            var hasSurvivorData = msg.ReadBoolean();
            if (hasSurvivorData)
            {
                SurvivorBonus = (int) msg.ReadVariableUInt32();
                UnscathedBonus = (int) msg.ReadVariableUInt32();
                StagesSurvived = (int) msg.ReadVariableUInt32();
                HighestStageSurvived = (int) msg.ReadVariableUInt32();
            }

            // Example: with only MiscBonus 50, the wire holds a false bit, a true bit and 50, and
            // the reader gets zeros for the four survivor fields.
            MiscBonus = (msg.ReadBoolean() ? (int) msg.ReadVariableUInt32() : 0);
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.Write(HasSurvivorData);
            if (HasSurvivorData)
            {
                msg.WriteVariableUInt32((uint) SurvivorBonus);
                msg.WriteVariableUInt32((uint) UnscathedBonus);
                msg.WriteVariableUInt32((uint) StagesSurvived);
                msg.WriteVariableUInt32((uint) HighestStageSurvived);
            }
            msg.Write(HasMiscBonus);
            if (HasMiscBonus)
            {
                msg.WriteVariableUInt32((uint) MiscBonus);
            }
        }

        public int RequiredCapacity
        {
            get
            {
                var capacity = 1;
                if (HasSurvivorData)
                {
                    // Estimated 6 bytes for the four survivor values together and 2 for the misc
                    // value, on top of the byte for the flags.
                    capacity += 6;
                }
                if (HasMiscBonus)
                {
                    capacity += 2;
                }

                return capacity;
            }
        }
    }
}
