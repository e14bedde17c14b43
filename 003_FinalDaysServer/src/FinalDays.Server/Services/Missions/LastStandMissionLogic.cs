/*
 * Adds a per-mission survivor achievement on top of the shared Last Stand rules, granted after the
 * base day-end handling once a late day is fully survived.
 */
using System.Collections.Generic;
using FinalDays.Common.Models;
using FinalDays.Common.Models.Missions;
using FinalDays.Common.Models.Stats;
using FinalDays.Server.Models.GameObjects;

namespace FinalDays.Server.Services.Missions
{
    /// <summary>
    /// This class is the logic for Last Stand.
    /// </summary>
    class LastStandMissionLogic : LastStandBaseMissionLogic
    {
        private readonly LastStandMissionDetail _missionDetail;

        public LastStandMissionLogic(StageManager stageManager, LastStandMissionDetail missionDetail)
            : base(stageManager, missionDetail.Map)
        {
            _missionDetail = missionDetail;
        }

        public override void OnStageCompleted(List<ServerPlayer> players)
        {
            // Runs first, so level progress and the first-day achievement are set before the
            // survivor check.
            base.OnStageCompleted(players);

            // Achievements
            if (WaveMajor >= 7 && WaveMinor == WaveCount)
            {
                // Granted to each player at the current difficulty when the last wave of day 7 or
                // later ends and the mission defines one.
                if (_missionDetail.SurvivorAchievement != null)
                {
                    foreach (var player in players)
                    {
                        player.SetAchievement(_missionDetail.SurvivorAchievement.Value, StageManager.Difficulty);
                    }
                }
            }
        }
    }
}
