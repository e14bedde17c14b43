/*
 * Decides which difficulties, game modes, campaigns and maps are unlocked, and produces one-time
 * unlock notices. Each item's state is saved through GameSaveHelper as an UnlockNotificationType:
 * any value other than StillLocked counts as unlocked, and otherwise progress from LevelsProvider
 * decides. GetUnlockNotifications walks four fixed lists, raises each item's saved level to the
 * requested one, collects a text for each raised item in a shared static list and saves once if
 * anything changed. Callers get that same list instance back, so the next call replaces its
 * contents.
 */
using System.Collections.Generic;
using System.Linq;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.Missions;

namespace FinalDays.Common.Services.ProgressRepository
{
    public static class UnlockHelper
    {
        /// <summary>
        /// Cleared and refilled on each notification call and returned directly, so a caller
        /// holding an earlier result will see it change.
        /// </summary>
        private static readonly List<string> UnlockNotifications = new List<string>();

        /// <summary>
        /// Only items in these four arrays produce notices or are touched by UnlockAll; anything
        /// else is judged only by the Is…Unlocked methods.
        /// </summary>
        private static readonly DifficultyType[] DifficultyUnlocks = new[] { DifficultyType.Elite, DifficultyType.Suicidal };

        private static readonly GameModeType[] ModeUnlocks = new[] { GameModeType.LastStand, GameModeType.Eradication };

        private static readonly MissionDetail[] CampaignUnlocks = new[] { MissionDetails.EscapeCampaignMissionDetail };

        private static readonly MissionDetail[] MapUnlocks = new[]
                                                             {
                                                                 MissionDetails.LastStandCompoundMissionDetail,
                                                                 MissionDetails.LastStandCrossroadsMissionDetail,
                                                                 MissionDetails.LastStandCarParkMissionDetail,
                                                                 MissionDetails.LastStandHotelFloorMissionDetail,
                                                                 MissionDetails.LastStandTheWallMissionDetail,
                                                                 MissionDetails.LastStandGraveyardMissionDetail,
                                                                 MissionDetails.LastStandHospitalMissionDetail,
                                                                 MissionDetails.LastStandHouseMissionDetail,
                                                                 MissionDetails.LastStandDuplexMissionDetail,
                                                                 MissionDetails.LastStandMallMissionDetail,
                                                             };

        /// <summary>
        /// Difficulties up to Veteran are always open. A higher one needs a saved unlock, or either
        /// campaign finished at the enum value one below it, so the enum's order defines the chain.
        /// </summary>
        public static bool IsDifficultyUnlocked(DifficultyType difficulty)
        {
            if (difficulty <= DifficultyType.Veteran)
                return true;

            if (GameSaveHelper.GetDifficultyUnlock(difficulty) != UnlockNotificationType.StillLocked)
                return true;

            var previousDifficulty = (DifficultyType)((int)difficulty - 1);
            return LevelsProvider.HasFinished(MissionDetails.RendezvousCampaignMissionDetail, previousDifficulty) ||
                   LevelsProvider.HasFinished(MissionDetails.EscapeCampaignMissionDetail, previousDifficulty);
        }

        /// <summary>
        /// Campaign is always open. LastStand needs any progress in the Rendezvous campaign on
        /// Recruit, and Eradication needs the Escape campaign finished on Recruit. Any other mode
        /// counts as unlocked.
        /// </summary>
        public static bool IsModeUnlocked(GameModeType mode)
        {
            if (mode == GameModeType.Campaign)
                return true;

            if (GameSaveHelper.GetModeUnlock(mode) != UnlockNotificationType.StillLocked)
                return true;

            if (mode == GameModeType.LastStand)
                return LevelsProvider.GetMaxLevel(MissionDetails.RendezvousCampaignMissionDetail, DifficultyType.Recruit) > 0;

            return mode != GameModeType.Eradication ||
                   LevelsProvider.HasFinished(MissionDetails.EscapeCampaignMissionDetail, DifficultyType.Recruit);
        }

        /// <summary>
        /// Maps open at rising Rendezvous level thresholds. Duplex instead depends on House
        /// reaching level 4, and Mall on Duplex reaching level 4, so the last two form a chain.
        /// Missions not listed here count as unlocked.
        /// </summary>
        public static bool IsMapUnlocked(MissionDetail mission)
        {
            if (GameSaveHelper.GetMapUnlock(mission) != UnlockNotificationType.StillLocked)
                return true;

            if (mission == MissionDetails.LastStandCompoundMissionDetail)
                return HasReachedLevel(MissionDetails.RendezvousCampaignMissionDetail, 1);

            if (mission == MissionDetails.LastStandCrossroadsMissionDetail)
                return HasReachedLevel(MissionDetails.RendezvousCampaignMissionDetail, 1);

            if (mission == MissionDetails.LastStandCarParkMissionDetail)
                return HasReachedLevel(MissionDetails.RendezvousCampaignMissionDetail, 2);

            if (mission == MissionDetails.LastStandHotelFloorMissionDetail)
                return HasReachedLevel(MissionDetails.RendezvousCampaignMissionDetail, 3);

            if (mission == MissionDetails.LastStandTheWallMissionDetail)
                return HasReachedLevel(MissionDetails.RendezvousCampaignMissionDetail, 4);

            if (mission == MissionDetails.LastStandGraveyardMissionDetail)
                return HasReachedLevel(MissionDetails.RendezvousCampaignMissionDetail, 5);

            if (mission == MissionDetails.LastStandHospitalMissionDetail)
                return HasReachedLevel(MissionDetails.RendezvousCampaignMissionDetail, 6);

            if (mission == MissionDetails.LastStandHouseMissionDetail)
                return HasReachedLevel(MissionDetails.RendezvousCampaignMissionDetail, 7);

            if (mission == MissionDetails.LastStandDuplexMissionDetail)
                return HasReachedLevel(MissionDetails.LastStandHouseMissionDetail, 4);

            if (mission == MissionDetails.LastStandMallMissionDetail)
                return HasReachedLevel(MissionDetails.LastStandDuplexMissionDetail, 4);

            if (mission == MissionDetails.EscapeCampaignMissionDetail)
                return HasReachedLevel(MissionDetails.RendezvousCampaignMissionDetail, 7);

            return true;
        }

        private static bool HasReachedLevel(MissionDetail qualifyingMission, int minLevel)
        {
            // Progress is read only at Recruit difficulty, whatever difficulty the player used.
            return LevelsProvider.GetMaxLevel(qualifyingMission, DifficultyType.Recruit) >= minLevel;
        }

        public static List<string> GetUnlockNotificationsForMenu()
        {
            return GetUnlockNotifications(UnlockNotificationType.NotifiedInMenu);
        }

        public static List<string> GetUnlockNotificationsForInGame()
        {
            return GetUnlockNotifications(UnlockNotificationType.NotifiedInGame);
        }

        /// <summary>
        /// The order of the loops sets the order of the texts: difficulties first, then modes,
        /// campaigns and maps.
        /// </summary>
        private static List<string> GetUnlockNotifications(UnlockNotificationType notificationLevel)
        {
            UnlockNotifications.Clear();

            foreach (var difficulty in DifficultyUnlocks)
            {
                AddDifficultyNotificationIfRequired(difficulty, notificationLevel);
            }

            foreach (var mode in ModeUnlocks)
            {
                AddModeNotificationIfRequired(mode, notificationLevel);
            }

            foreach (var mission in CampaignUnlocks)
            {
                AddCampaignNotificationIfRequired(mission, notificationLevel);
            }

            foreach (var mission in MapUnlocks)
            {
                AddMapNotificationIfRequired(mission, notificationLevel);
            }

            // The save file is written only when at least one item's level was raised.
            if (UnlockNotifications.Count > 0)
                GameSaveHelper.Save();

            return UnlockNotifications;
        }

        private static void AddDifficultyNotificationIfRequired(DifficultyType difficulty, UnlockNotificationType notificationLevel)
        {
            if (!WasDifficultyUnlocked(difficulty, notificationLevel))
                return;

            GameSaveHelper.SetDifficultyUnlock(difficulty, notificationLevel);
            UnlockNotifications.Add(difficulty + " difficulty");
        }

        /// <summary>
        /// Returns true when progress now unlocks an item still saved as StillLocked. Otherwise it
        /// compares saved and requested levels by their integer values and returns true when the
        /// saved one is lower; an item already at the requested level gives false and is not
        /// announced again.
        /// </summary>
        private static bool WasDifficultyUnlocked(DifficultyType difficulty, UnlockNotificationType notificationLevel)
        {
            var savedNotificationLevel = GameSaveHelper.GetDifficultyUnlock(difficulty);
            if (savedNotificationLevel == UnlockNotificationType.StillLocked && IsDifficultyUnlocked(difficulty))
                return true;

            return (int)savedNotificationLevel < (int)notificationLevel;
        }

        private static void AddModeNotificationIfRequired(GameModeType mode, UnlockNotificationType notificationLevel)
        {
            if (!WasModeUnlocked(mode, notificationLevel))
                return;

            GameSaveHelper.SetModeUnlock(mode, notificationLevel);
            // Uses the mode's long name from the game mode list, or the enum name when no entry
            // matches.
            var modeName = MissionDetails.GameModes.FirstOrDefault(gmd => gmd.ModeType == mode)?.LongName ?? mode.ToString();
            UnlockNotifications.Add(modeName + " mode");
        }

        private static bool WasModeUnlocked(GameModeType mode, UnlockNotificationType notificationLevel)
        {
            var savedNotificationLevel = GameSaveHelper.GetModeUnlock(mode);
            if (savedNotificationLevel == UnlockNotificationType.StillLocked && IsModeUnlocked(mode))
                return true;

            return (int)savedNotificationLevel < (int)notificationLevel;
        }

        private static void AddMapNotificationIfRequired(MissionDetail mission, UnlockNotificationType notificationLevel)
        {
            if (!WasMapUnlocked(mission, notificationLevel))
                return;

            GameSaveHelper.SetMapUnlock(mission, notificationLevel);
            UnlockNotifications.Add(mission.LongName + " map");
        }

        /// <summary>
        /// Campaigns share the map unlock storage and the WasMapUnlocked check; only the notice
        /// text differs, using Name instead of LongName.
        /// </summary>
        private static void AddCampaignNotificationIfRequired(MissionDetail mission, UnlockNotificationType notificationLevel)
        {
            if (!WasMapUnlocked(mission, notificationLevel))
                return;

            GameSaveHelper.SetMapUnlock(mission, notificationLevel);
            UnlockNotifications.Add(mission.Name + " campaign");
        }

        private static bool WasMapUnlocked(MissionDetail mission, UnlockNotificationType notificationLevel)
        {
            var savedNotificationLevel = GameSaveHelper.GetMapUnlock(mission);
            if (savedNotificationLevel == UnlockNotificationType.StillLocked && IsMapUnlocked(mission))
                return true;

            return (int)savedNotificationLevel < (int)notificationLevel;
        }

        /// <summary>
        /// Records every listed item as NotifiedInMenu and saves once. A later menu call then finds
        /// each item already at that level and raises no notice for it.
        /// </summary>
        public static void UnlockAll()
        {
            foreach (var difficulty in DifficultyUnlocks)
            {
                GameSaveHelper.SetDifficultyUnlock(difficulty, UnlockNotificationType.NotifiedInMenu);
            }

            foreach (var mode in ModeUnlocks)
            {
                GameSaveHelper.SetModeUnlock(mode, UnlockNotificationType.NotifiedInMenu);
            }

            foreach (var mission in CampaignUnlocks)
            {
                GameSaveHelper.SetMapUnlock(mission, UnlockNotificationType.NotifiedInMenu);
            }

            foreach (var mission in MapUnlocks)
            {
                GameSaveHelper.SetMapUnlock(mission, UnlockNotificationType.NotifiedInMenu);
            }

            GameSaveHelper.Save();
        }
    }
}
