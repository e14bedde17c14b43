/*
 * Runs the campaign mission, a run of days of seven waves each, on top of the last-stand logic.
 * WaveMajor picks the day's map file and first-wave quote. WaveMinor picks the special-enemy
 * counts, the enemy modifier and whether rankings start. The stage number drives the drop table,
 * the drop scale and the finish check, and the final stage awards every player the Rescued
 * achievement. Stats are not reset between stages, and a continue after the last day restarts from
 * stage 1.
 */
using System;
using System.Collections.Generic;
using FinalDays.Common.Definitions;
using FinalDays.Common.Models.GameObjects.PowerUps;
using FinalDays.Common.Models.Missions;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Models.Stats;
using FinalDays.Server.Models.GameObjects;

namespace FinalDays.Server.Services.Missions
{
    internal sealed class CampaignMissionLogic : LastStandBaseMissionLogic
    {
        public override bool WillResetStats => false;
        /// <summary>
        /// Built once in the constructor and shared for the whole mission.
        /// </summary>
        public override DropRateHandler CustomEnemyDropHandler { get; }
        /// <summary>
        /// Grows linearly from 0 at stage 1, reaching 1 at stage 43.
        /// </summary>
        public override float EnemyDropScale => (StageManager.StageNumber - 1) / 42f;

        private readonly CampaignMissionDetail _missionDetail;
        private string[] MapFiles => _missionDetail.MapFiles;
        private int TotalDays => _missionDetail.TotalDays;

        protected override int WaveCount => 7;

        /// <summary>
        /// With TotalDays = 3 and seven waves, this is true only at stage 21.
        /// </summary>
        private bool IsLastStage => StageManager.StageNumber == TotalDays * WaveCount;

        #region Ctor

        public CampaignMissionLogic(StageManager stageManager, CampaignMissionDetail missionDetail)
            : base(stageManager, missionDetail.MapFiles[0])
        {
            _missionDetail = missionDetail;

            // Each entry is a weight, then the first stage it can drop. With WaveCount = 7,
            // RapidFire unlocks at stage 4, HighEx at 8, SpreadShot at 11, HotShot at 14,
            // PowerShot at 15, SpreadAuto at 18 and HeavyAuto at 22. Adding the same type twice
            // throws, since the handler keys a Dictionary by type.
            CustomEnemyDropHandler = new DropRateHandler(StageManager)
                .Add(PowerUpType.Health, 100f, 1)
                .Add(PowerUpType.SpreadShot, 35f, WaveCount + 4)
                .Add(PowerUpType.RapidFire, 45f, 4)
                .Add(PowerUpType.HighEx, 75f, WaveCount + 1)
                .Add(PowerUpType.PowerShot, 40f, 2 * WaveCount + 1)
                .Add(PowerUpType.SpreadAuto, 25f, 2 * WaveCount + 4)
                .Add(PowerUpType.HeavyAuto, 30f, 3 * WaveCount + 1)
                .Add(PowerUpType.HotShot, 12f, 2 * WaveCount);
        }

        #endregion

        #region Overrides

        public override string GetMapName()
        {
            // Days past the end of MapFiles reuse the last map. Day 1 uses index 0, and with two
            // maps, day 5 uses index 1.
            int mapIndex = Math.Min(WaveMajor - 1, MapFiles.Length - 1);
            // MapFile is assigned before the base call runs.
            MapFile = MapFiles[mapIndex];
            return base.GetMapName();
        }

        public override string GetStageMessage()
        {
            if (StageManager.StageNumber == 1)
            {
                return GetFirstWaveQuote();
            }

            return base.GetStageMessage();
        }

        protected override string GetFirstWaveQuote()
        {
            // Days with no quote of their own fall back to the base quote.
            if (WaveMajor <= _missionDetail.FirstWaveQuotes.Length)
            {
                return _missionDetail.FirstWaveQuotes[WaveMajor - 1];
            }

            return base.GetFirstWaveQuote();
        }

        protected override void GetSpecialEnemiesBaseCount(int tankDifficulty, int bossDifficulty,
            out int baseTankCount, out int baseBossCount)
        {
            baseTankCount = 0;
            baseBossCount = 0;

            // A WaveMinor outside 1 to 7 leaves both counts at 0. Example: with tankDifficulty 3
            // and bossDifficulty 2, wave 1 gives 1 tank and 0 bosses, wave 4 gives 4 tanks and 1
            // boss, and wave 7 gives 3 tanks and 3 bosses.
            switch (WaveMinor)
            {
                // Very easy
                case 1:
                case 5:
                    baseTankCount = Math.Max(tankDifficulty - 2, 0);
                    baseBossCount = Math.Max(bossDifficulty - 4, 0);
                    break;

                // Easy
                case 2:
                case 6:
                    baseTankCount = Math.Max(tankDifficulty - 1, 0);
                    baseBossCount = Math.Max(bossDifficulty - 3, 0);
                    break;

                // Normal
                case 3:
                    baseTankCount = tankDifficulty;
                    baseBossCount = Math.Max(bossDifficulty - 2, 0);
                    break;

                // Hard
                case 4:
                    baseTankCount = tankDifficulty + 1;
                    baseBossCount = Math.Max(bossDifficulty - 1, 0);
                    break;

                // ULTRAHARD! (Final wave)
                case 7:
                    baseTankCount = tankDifficulty;
                    baseBossCount = bossDifficulty + 1;
                    break;
            }
        }

        public override int GetContinueStage()
        {
            if (WaveMajor > TotalDays)
            {
                // Continue from beginning if finished
                return 1;
            }
            return base.GetContinueStage();
        }

        public override void OnStageCompleted(List<ServerPlayer> players)
        {
            // The base completion logic runs before the achievement check.
            base.OnStageCompleted(players);

            // For finishing all days on this mission
            if (IsLastStage)
            {
                foreach (var player in players)
                {
                    player.SetAchievement(AchievementType.Rescued, StageManager.Difficulty);
                }
            }
        }

        public override bool HasFinished() => IsLastStage;

        public override string GetFinishMessage() => _missionDetail.FinishMessage;

        protected override float GetBaseEnemyModifier()
        {
            // Waves 5 to 7 return higher values than the matching waves 2 to 4. Wave 1 and any
            // unexpected wave get 0.
            switch (WaveMinor)
            {
                // Weakest
                case 2:
                    return 0.13333f;

                // A bit weak
                case 3:
                    return 0.33333f;

                // Normal
                case 4:
                    return 0.66667f;

                // Weakest
                case 5:
                    return 0.28333f;

                // A bit weak
                case 6:
                    return 0.56667f;

                // Normal
                case 7:
                    return 1.00000f;

                // Very weak or could not detect
                default:
                    return 0.00000f;
            }
        }

        public override void InitiateRankingsIfApplicable()
        {
            // We're currently in rankings mission if it's the last wave
            if (WaveMinor == WaveCount)
            {
                StageManager.InitiateRankings(RankingsType.Normal, 5f, null);
            }
        }

        #endregion
    }
}
