/*
 * Mission detail for the Any game mode, named "Any", with one shared static instance.
 */
using FinalDays.Common.Definitions;

namespace FinalDays.Common.Models.Missions
{
    public class AnyMissionDetail : MissionDetail
    {
        public static AnyMissionDetail Instance = new AnyMissionDetail();

        public override GameModeType ModeType => GameModeType.Any;

        public AnyMissionDetail() : base("Any")
        {
        }
    }
}
