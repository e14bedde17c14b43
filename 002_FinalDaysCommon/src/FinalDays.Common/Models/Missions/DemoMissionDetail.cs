/*
 * Defines a fixed seven-day mission that derives from CampaignMissionDetail, reports the Demo mode
 * type and sets all of its campaign data in the constructor. That data is a display name passed to
 * the base, a description, a map name per entry, an opening quote per entry and a finish message.
 * Both per-entry arrays hold seven items, the same as TotalDays, so keep all three in step when
 * changing the day count.
 */
using FinalDays.Common.Definitions;

namespace FinalDays.Common.Models.Missions
{
    public class DemoMissionDetail : CampaignMissionDetail
    {
        public override GameModeType ModeType
        {
            get { return GameModeType.Demo; }
        }

        public DemoMissionDetail()
            : base("Demo Campaign")
        {
            // Misc
            Description = "Cycles between the first 2 maps of the Rendezvous campaign. Capped at 7 days.";

            // Days progress
            MapFiles = new[] { "Compound", "Crossroads", "Compound", "Crossroads", "Compound", "Crossroads", "Compound" };

            // First wave quotes
            FirstWaveQuotes = new[]
            {
                "THE BASE HAS BEEN OVERRUN!\n\nEvacuate and rendezvous at\nthe extraction point in 7 days.", // Prologue
                "This seems like a good position\nto defend until morning...",
                "The demo only contains 2 maps,\nbut you can keep playing up to day 7.",
                "The demo only contains 2 maps,\nbut you can keep playing up to day 7.",
                "The demo only contains 2 maps,\nbut you can keep playing up to day 7.",
                "The demo only contains 2 maps,\nbut you can keep playing up to day 7.",
                "You've made it to the final day of the demo!\nGood luck!",
            };

            // Days
            TotalDays = 7;

            // Rewards
            FinishMessage = "CONGRATULATIONS\n" +
                            "You've completed the demo!\n" +
                            "Get the full version to experience more!";
        }
    }
}
