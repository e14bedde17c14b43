/*
 * Builds the level pick lists for a mission and reads unlock progress from saved games. GetLevels
 * picks a day, floor or section list from the mission's concrete type. Each entry pairs a label
 * with whether that level is unlocked. Progress comes from GameSaveHelper through GetMaxLevel. It
 * takes the highest value over the given difficulty and every later one up to Suicidal. The lists
 * are built lazily by iterators.
 */
using System;
using System.Collections.Generic;
using FinalDays.Common.Definitions;
using FinalDays.Common.Services.ProgressRepository;

namespace FinalDays.Common.Models.Missions
{
    public class LevelsProvider
    {
        public IEnumerable<Tuple<string, bool>> GetLevels(MissionDetail missionDetail, DifficultyType difficulty)
        {
            int maxLevel;

            return GetLevels(missionDetail, difficulty, out maxLevel);
        }

        public IEnumerable<Tuple<string, bool>> GetLevels(MissionDetail missionDetail, DifficultyType difficulty,
            out int maxLevel)
        {
            // maxLevel is computed before the switch, so callers get it through the out parameter
            // even for a mission type that yields null.
            maxLevel = GetMaxLevel(missionDetail, difficulty);

            switch (missionDetail)
            {
                case CampaignMissionDetail campaign:
                    return GetDayLevels(maxLevel, campaign.TotalDays, false);

                case LastStandMissionDetail _:
                    // Last Stand starts with seven days and may grow past them as progress rises.
                    return GetDayLevels(maxLevel, 7, true);

                case EscapeMissionDetail _:
                    return GetEscapeLevels(difficulty, maxLevel);

                case EradicationMissionDetail _:
                    // Eradication lists ten sections and, like Last Stand, may grow past them.
                    return GetLevels("Section ", maxLevel, 10, true);
            }

            // Any other mission type, for example TrainingMissionDetail or AnyMissionDetail, gets
            // null rather than an empty list.
            return null;
        }

        public static bool HasFinished(MissionDetail missionDetail, DifficultyType difficulty)
        {
            switch (missionDetail)
            {
                case CampaignMissionDetail campaignMissionDetail:
                    // A campaign is finished once progress reaches its day count. Types other than
                    // campaign and escape are never reported finished.
                    return GetMaxLevel(missionDetail, difficulty) >= campaignMissionDetail.TotalDays;

                case EscapeMissionDetail _:
                    return GetMaxLevel(missionDetail, difficulty) >= GetTotalEscapeLevels(difficulty);
            }

            return false;
        }

        public static int GetMaxLevel(MissionDetail missionDetail, DifficultyType difficulty)
        {
            return GetMaxLevel(missionDetail.Id, difficulty);
        }

        public static int GetMaxLevel(string missionId, DifficultyType difficulty)
        {
            int maxLevel = 0;

            // Walks the enum from the given difficulty up to Suicidal. Progress saved on a later
            // difficulty therefore also counts for an earlier one.
            for (DifficultyType d = difficulty; d <= DifficultyType.Suicidal; d++)
            {
                maxLevel = Math.Max(GameSaveHelper.GetLevelProgress(missionId, d), maxLevel);
            }

            return maxLevel;
        }

        private IEnumerable<Tuple<string, bool>> GetDayLevels(int maxLevel, int totalLevels, bool canExceedTotal)
        {
            return GetLevels("Day ", maxLevel, totalLevels, canExceedTotal);
        }

        private IEnumerable<Tuple<string, bool>> GetLevels(string prefix, int maxLevel, int totalLevels,
            bool canExceedTotal)
        {
            // If the list may grow and progress has reached its last entry, extend it so one
            // locked level follows the highest unlocked one. For example, Last Stand with maxLevel
            // 6 and total 7 becomes 8 entries: Day 1 to Day 7 unlocked and Day 8 locked.
            if (canExceedTotal && maxLevel >= totalLevels - 1)
            {
                totalLevels = maxLevel + 2;
            }

            for (var i = 0; i < totalLevels; i++)
            {
                // maxLevel acts as a zero-based index, so saved progress of 0 still unlocks the
                // first level.
                bool isUnlocked = i <= maxLevel;

                string text = prefix + (i + 1);

                if (!isUnlocked)
                {
                    text += " (Locked)";
                }

                yield return new Tuple<string, bool>(text, isUnlocked);
            }
        }

        private IEnumerable<Tuple<string, bool>> GetEscapeLevels(DifficultyType difficulty, int maxLevel)
        {
            int totalLevels = GetTotalEscapeLevels(difficulty);
            // Floors count down in steps of five from the deepest. For example, Veteran has 5
            // levels and 25 floors, giving B25, B20, B15, B10 and B5.
            int totalFloors = totalLevels * 5;

            for (var i = 0; i < totalLevels; i++)
            {
                bool isUnlocked = i <= maxLevel;

                string text = "Floor B" + (totalFloors - i * 5);

                if (!isUnlocked)
                {
                    text += " (Locked)";
                }

                yield return new Tuple<string, bool>(text, isUnlocked);
            }
        }

        private static int GetTotalEscapeLevels(DifficultyType difficulty)
        {
            switch (difficulty)
            {
                case DifficultyType.Recruit:
                    return 4;
                case DifficultyType.Veteran:
                    return 5;
                case DifficultyType.Elite:
                    return 6;
                case DifficultyType.Suicidal:
                    return 7;
                default:
                    // Any other difficulty throws. HasFinished throws at once, while
                    // GetEscapeLevels, being an iterator, throws only when enumerated.
                    throw new Exception($"Invalid difficulty! ({difficulty})");
            }
        }
    }
}
