/*
 * Mission detail that takes an explicit id as well as a name, and reports the Campaign mode type
 * rather than a mode of its own.
 */
using FinalDays.Common.Definitions;

namespace FinalDays.Common.Models.Missions
{
    public class EscapeMissionDetail : MissionDetail
    {
        public override GameModeType ModeType
        {
            get { return GameModeType.Campaign; }
        }

        public EscapeMissionDetail(string name, string id)
            : base(name)
        {
            Id = id;
        }
    }
}
