/*
 * Campaign mission data: a map file and opening quote for each day, the day count that ends the
 * campaign, and the closing message.
 */
using FinalDays.Common.Definitions;

namespace FinalDays.Common.Models.Missions
{
    public class CampaignMissionDetail : MissionDetail
    {
        public override GameModeType ModeType => GameModeType.Campaign;

        public string[] MapFiles { get; set; }
        public string[] FirstWaveQuotes { get; set; }
        /// <summary>
        /// LevelsProvider lists this many days for a campaign and reports it finished once saved
        /// progress reaches this number.
        /// </summary>
        public int TotalDays { get; set; }
        public string FinishMessage { get; set; }

        public CampaignMissionDetail(string name) : base(name)
        {
        }
    }
}
