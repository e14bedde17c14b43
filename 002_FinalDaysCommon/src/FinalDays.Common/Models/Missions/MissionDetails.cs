/*
 * Static registry of the game's modes and missions. The static constructor fills it once, and
 * custom maps can be added at run time. Each mode entry is added to GameModes before that mode's
 * missions are created. This matters because the MissionDetail constructor looks up its mode in
 * GameModes when the mission is built, and a mission created before its mode gets only its plain
 * name as id. Missions keeps the order in which entries are added, and the named fields give
 * direct access to the built-in entries. RefreshCustomMaps replaces the custom Last Stand entries
 * with one entry per map file found on disk.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FinalDays.Common.Definitions;
using FinalDays.Common.Models.Stats;
using FinalDays.Common.Services.Logging;

namespace FinalDays.Common.Models.Missions
{
    public static class MissionDetails
    {
        /// <summary>
        /// Mission constructors read this list while the static constructor is still running, so
        /// entries must be added before the missions that depend on them.
        /// </summary>
        public static readonly List<GameModeDetail> GameModes = new List<GameModeDetail>();
        /// <summary>
        /// Order of addition is kept, so the static constructor decides the order in which missions
        /// are listed.
        /// </summary>
        public static readonly List<MissionDetail> Missions = new List<MissionDetail>();

        public const string UnavailableModeMessage = "This mode is only available in the full version!";

        public static readonly MissionDetail RendezvousCampaignMissionDetail;
        public static readonly MissionDetail EscapeCampaignMissionDetail;
        public static readonly MissionDetail LastStandCompoundMissionDetail;
        public static readonly MissionDetail LastStandCrossroadsMissionDetail;
        public static readonly MissionDetail LastStandTheWallMissionDetail;
        public static readonly MissionDetail LastStandHouseMissionDetail;
        public static readonly MissionDetail LastStandHotelFloorMissionDetail;
        public static readonly MissionDetail LastStandCarParkMissionDetail;
        public static readonly MissionDetail LastStandDuplexMissionDetail;
        public static readonly MissionDetail LastStandMallMissionDetail;
        public static readonly MissionDetail LastStandGraveyardMissionDetail;
        public static readonly MissionDetail LastStandHospitalMissionDetail;

        static MissionDetails()
        {
            // Added first so the Rendezvous campaign created below finds code "C" and gets the id
            // "C-Rendezvous".
            GameModes.Add(new GameModeDetail(GameModeType.Campaign, "Campaign", "C",
                "Choose a campaign to play through."));

            var rendezvousCampaignMissionDetail = new CampaignMissionDetail("Rendezvous");

            rendezvousCampaignMissionDetail.Description =
                "Your base has been overrun! Battle your way through the mutant hordes to reach the extraction point in 7 days time.";
            // Both arrays have seven entries, as many as TotalDays.
            rendezvousCampaignMissionDetail.MapFiles = new[]
                {"Compound", "Crossroads", "CarPark", "HotelFloor", "TheWall", "Graveyard", "Hospital"};
            rendezvousCampaignMissionDetail.FirstWaveQuotes = new[]
            {
                "THE BASE HAS BEEN OVERRUN!\n\nEvacuate and rendezvous at\nthe extraction point in 7 days.",
                "This seems like a good position\nto defend until morning...",
                "Looks like we're stuck\nhere for the night...",
                "This hotel seems secure...",
                "Hopefully this wall\nholds up for the night...",
                "So what if it's a graveyard?\nThey're mutants, not zombies!",
                "Rescue will be here in the morning.\nLET'S ROCK!"
            };
            rendezvousCampaignMissionDetail.TotalDays = 7;
            rendezvousCampaignMissionDetail.FinishMessage = "CONGRATULATIONS\nYou reached the extraction\npoint and were rescued!";

            RendezvousCampaignMissionDetail = rendezvousCampaignMissionDetail;

            // Each built-in mission is stored both in its named field and in the Missions list.
            Missions.Add(RendezvousCampaignMissionDetail);

            // Description and locked message are set in an object initializer after the
            // constructor has built the id.
            EscapeCampaignMissionDetail =
                new EscapeMissionDetail("Escape", "ESC-Bunker")
                {
                    Description =
                        "You're holed up in an underground bunker and supplies have run out. Unfortunately, the upper levels are infested with mutants! Escape to the surface as quickly as you can.",
                    LockedMessage = "Complete the Rendezvous campaign to unlock"
                };

            Missions.Add(EscapeCampaignMissionDetail);

            // Registered ahead of the missions that follow, because the MissionDetail constructor
            // only finds modes already in GameModes.
            GameModes.Add(new GameModeDetail(GameModeType.LastStand, "Last Stand", "LS",
                "The mutants are coming and you're making your last stand!\nHow long can you survive?", null, "Complete day 1 of the Rendezvous campaign to unlock"));

            // The Last Stand maps are added in the order of the campaign days named in their
            // unlock text. This differs from the order of the field declarations, and Missions
            // follows these calls.
            LastStandCompoundMissionDetail = LastStandMissionDetail
                .Create("Compound", "Compound", "Small", AchievementType.CompoundSurvivor, "Complete day 1 of the Rendezvous campaign to unlock");

            Missions.Add(LastStandCompoundMissionDetail);

            LastStandCrossroadsMissionDetail = LastStandMissionDetail
                .Create("Crossroads", "Crossroads", "Small", AchievementType.CrossroadsSurvivor, "Complete day 1 of the Rendezvous campaign to unlock");

            Missions.Add(LastStandCrossroadsMissionDetail);

            LastStandCarParkMissionDetail = LastStandMissionDetail
                .Create("Car Park", "CarPark", "Medium", AchievementType.CarParkSurvivor, "Complete day 2 of the Rendezvous campaign to unlock");

            Missions.Add(LastStandCarParkMissionDetail);

            LastStandHotelFloorMissionDetail = LastStandMissionDetail
                .Create("Hotel Floor", "HotelFloor", "Small", AchievementType.HotelFloorSurvivor, "Complete day 3 of the Rendezvous campaign to unlock");

            Missions.Add(LastStandHotelFloorMissionDetail);

            LastStandTheWallMissionDetail = LastStandMissionDetail
                .Create("The Wall", "TheWall", "Small", AchievementType.TheWallSurvivor, "Complete day 4 of the Rendezvous campaign to unlock");

            Missions.Add(LastStandTheWallMissionDetail);

            LastStandGraveyardMissionDetail = LastStandMissionDetail
                .Create("Graveyard", "Graveyard", "Large", AchievementType.GraveyardSurvivor, "Complete day 5 of the Rendezvous campaign to unlock");

            Missions.Add(LastStandGraveyardMissionDetail);

            LastStandHospitalMissionDetail = LastStandMissionDetail
                .Create("Hospital", "Hospital", "Large", AchievementType.HospitalSurvivor, "Complete day 6 of the Rendezvous campaign to unlock");

            Missions.Add(LastStandHospitalMissionDetail);

            // House unlocks on finishing the campaign, and Duplex and Mall each unlock on progress
            // in the map before them, so these three come last.
            LastStandHouseMissionDetail = LastStandMissionDetail
                .Create("House", "House", "Small", AchievementType.HouseSurvivor, "Complete the Rendezvous campaign to unlock");

            Missions.Add(LastStandHouseMissionDetail);

            LastStandDuplexMissionDetail = LastStandMissionDetail
                .Create("Duplex", "Duplex", "Medium", AchievementType.DuplexSurvivor, "Complete day 4 of the House map to unlock");

            Missions.Add(LastStandDuplexMissionDetail);

            LastStandMallMissionDetail = LastStandMissionDetail
                .Create("Mall", "Mall", "Large", AchievementType.MallSurvivor, "Complete day 4 of the Duplex map to unlock");

            Missions.Add(LastStandMallMissionDetail);

            // Registered before the eradication mission below, for the same lookup reason as the
            // other modes.
            GameModes.Add(new GameModeDetail(GameModeType.Eradication, "Eradication", "ERAD",
                "Clear the bunker of mutants floor by floor.\nHow low can you get?", null, "Complete the Escape campaign to unlock"));
            
            // The eradication mission has no named field here and is reached through Missions.
            Missions.Add(new EradicationMissionDetail("Bunker")
            {
                Description = "Clear the bunker of mutants floor by floor. How low can you get?",
            });
        }

        /// <summary>
        /// Can be called more than once, because it first removes the custom entries added by an
        /// earlier call.
        /// </summary>
        public static void RefreshCustomMaps()
        {
            // Removing earlier custom entries first keeps repeated refreshes from adding
            // duplicates.
            Missions.RemoveAll(md => md is LastStandCustomMissionDetail);

            Logger.Instance.Info("Searching for custom maps...");

            IEnumerable<string> fileNames;

            try
            {
                // The path is relative to the current working directory. Only the top level of
                // that folder is searched for .tmx files.
                fileNames = Directory.EnumerateFiles("Content\\Maps-Custom", "*.tmx");
            }
            catch (DirectoryNotFoundException)
            {
                // A missing folder is logged and leaves Missions with no custom entries, because
                // they were already removed above.
                Logger.Instance.Warn("Custom maps directory not found");
                return;
            }

            // Sorted by path so custom maps always appear in the same order.
            foreach (string fileName in fileNames.OrderBy(n => n))
            {
                Logger.Instance.Info("Found custom map: " + fileName);

                // The file name without folder or extension becomes the mission name.
                var name = Path.GetFileNameWithoutExtension(fileName);

                Missions.Add(new LastStandCustomMissionDetail(name));
            }
        }
    }
}
