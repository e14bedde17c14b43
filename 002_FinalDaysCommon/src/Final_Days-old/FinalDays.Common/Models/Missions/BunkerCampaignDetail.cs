/*
 * Mission detail that reports Campaign as its mode name and takes everything else from
 * MissionDetail.
 */
namespace FinalDays.Common.Models.Missions
{
    public class BunkerCampaignDetail : MissionDetail
    {
        public override string ModeName { get { return "Campaign"; } }
    }
}
