/*
 * Mission detail for the Eradication game mode; it adds nothing beyond reporting that mode type
 * and passing the name to MissionDetail.
 */
using FinalDays.Common.Definitions;

namespace FinalDays.Common.Models.Missions
{
    public class EradicationMissionDetail : MissionDetail
    {
        public override GameModeType ModeType
        {
            get { return GameModeType.Eradication; }
        }

        public EradicationMissionDetail(string name)
            : base(name)
        {
        }
    }
}
