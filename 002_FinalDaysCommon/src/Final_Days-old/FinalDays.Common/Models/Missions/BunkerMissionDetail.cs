/*
 * Mission detail that reports Survival as its mode name and adds nothing else.
 */
namespace FinalDays.Common.Models.Missions
{
    public class BunkerMissionDetail : MissionDetail
    {
        public override string ModeName { get { return "Survival"; } }
    }
}
