/*
 * Forwards stat updates and achievement unlocks to SteamApiHelper. It looks up each stat's API id
 * and increment kind in StatDetails, and builds achievement ids from the enum values.
 */
using FinalDays.Common.Definitions;
using FinalDays.Common.Models.Stats;
using FinalDays.Common.Services.Logging;

namespace FinalDays.Client.Services.Score
{
    internal static class StatHelper
    {
        public static void UpdateStat(StatType type, int value)
        {
            Logger.Instance.Debug($"StatHelper.UpdateStat({type}, {value})");

            StatDetail detail = StatDetails.Find(type);

            // Stat types without a StatDetails entry are ignored.
            if (detail == null)
            {
                return;
            }

            // Value types other than the two increment kinds fall through the switch and send
            // nothing.
            switch (detail.ValueType)
            {
                case StatValueType.AbsoluteIncrementOnly:
                    SteamApiHelper.IncrementStatAbsolute(detail.ApiId, value);
                    break;

                case StatValueType.RelativeIncrementOnly:
                    SteamApiHelper.IncrementStatRelative(detail.ApiId, value);
                    break;
            }
        }

        public static void SetAchievement(AchievementType type, DifficultyType? difficulty = null)
        {
            Logger.Instance.Debug($"StatHelper.SetAchievement({type}, {difficulty?.ToString() ?? "null"})");

            // With a difficulty, every difficulty from 0 up to and including it is unlocked, so
            // difficulty value 2 sets the -D0, -D1 and -D2 achievements.
            if (difficulty != null)
            {
                for (int diffNo = 0; diffNo <= (int)difficulty; diffNo++)
                {
                    SteamApiHelper.SetAchievement(GetAchievementId(type, diffNo));
                }
            }

            else
            {
                SteamApiHelper.SetAchievement(GetAchievementId(type));
            }
        }

        private static string GetAchievementId(AchievementType type, int? difficultyId = null)
        {
            // The enum value is zero-padded to three digits: type 7 gives "ACH_007", and with
            // difficulty 1 it gives "ACH_007-D1".
            string achievementId = "ACH_" + ((int)type).ToString("000");

            if (difficultyId != null)
            {
                achievementId += $"-D{difficultyId}";
            }

            return achievementId;
        }
    }
}
