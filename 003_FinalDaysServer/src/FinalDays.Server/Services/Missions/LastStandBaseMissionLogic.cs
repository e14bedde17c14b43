/*
 * Holds the rules shared by the Last Stand modes. Each day (WaveMajor) is a run of WaveCount waves
 * on a fixed map file, and the stage number runs on across days. Enemy type weights, darkness,
 * enemy totals and special enemy counts all grow with the day and wave, and several of these
 * curves stop rising at day 7. Map properties read through GetProperty and GetFloatProperty let a
 * map tune enemy, crate and barrel amounts within clamped ranges. Progress, achievements and
 * rankings are handled only on a day's last wave, and subclasses override the virtual members to
 * change these pieces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Xna.Framework;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.GameObjects.Npcs;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Models.Stats;
using FinalDays.Common.Services.Logging;
using FinalDays.Common.Services.Map;
using FinalDays.Server.Models.GameObjects;
using FinalDays.Server.Services.Maps;
using FinalDays.Server.Services.Server;

namespace FinalDays.Server.Services.Missions
{
    /// <summary>
    /// This is the base class for Last Stand, containing core shared logic for this and Custom Last Stand.
    /// </summary>
    class LastStandBaseMissionLogic : MissionLogic
    {
        private static readonly string[] FirstWaveQuotes = new[]
        {
            "THE MUTANTS ARE COMING...",
            "HERE THEY COME...",
            "GET READY...",
            "THEY'RE COMING...",
            "THEY'RE HERE."
        };

        /// <summary>
        /// Stats reset on the first wave of each day.
        /// </summary>
        public override bool WillResetStats => (WaveMinor == 1);

        protected string MapFile;

        public override List<EnemySpawnChance> CustomEnemySpawnChances { get; }
        /// <summary>
        /// Grows by 1/30 per stage from 0 at stage 1, reaching 1 at stage 31 and continuing past
        /// it.
        /// </summary>
        public override float EnemyDropScale => (StageManager.StageNumber - 1) / 30f;

        protected LastStandBaseMissionLogic(StageManager stageManager, string mapFile)
            : base(stageManager)
        {
            MapFile = mapFile;

            // Ramp windows are measured in days of WaveCount stages: with WaveCount 5, Bloat ramps
            // over stages 6 to 10, Stalker over 11 to 15 and Darter over 16 to 20.
            CustomEnemySpawnChances = new List<EnemySpawnChance>
            {
                new EnemySpawnChance(NpcType.Zombie, () => 40f),
                new EnemySpawnChance(NpcType.Bloat, () => 24f * GetEnemyTypeChance(WaveCount + 1, WaveCount * 2)),
                new EnemySpawnChance(NpcType.Stalker, () => 20f * GetEnemyTypeChance(WaveCount * 2 + 1, WaveCount * 3)),
                new EnemySpawnChance(NpcType.Darter, () => 16f * GetEnemyTypeChance(WaveCount * 3 + 1, WaveCount * 4))
            };
        }

        private float GetEnemyTypeChance(int startStage, int peakStage)
        {
            // Gives 0 up to startStage - 1, 1 from peakStage on, and a linear value in between.
            return MathHelper.Clamp((float)(StageManager.StageNumber - (startStage - 1)) / (peakStage - (startStage - 1)), 0, 1);
        }

        public override string GetMapName()
        {
            // Gives each day a distinct map name, such as the map file plus "_3" on day 3.
            return $"{MapFile}_{WaveMajor}";
        }

        public override MapLoader GetMapLoader()
        {
            var mapLoader = MapLoader.FromFile(MapFile, GetMapName(), true);

            mapLoader.AmbientLightLevel = GetAmbientLightLevel();

            return mapLoader;
        }

        public override string GetStageName()
        {
            return $"DAY {WaveMajor}/W{WaveMinor}";
        }

        public override string GetStageMessage()
        {
            var message = $"DAY {WaveMajor} - ";

            // This check comes first, so with one wave per day the FINAL WAVE text is never shown.
            if (WaveMinor == 1)
            {
                // Shows an evening time with the minute padded to two digits, followed by a random
                // quote.
                message += $"{MyRandom.Instance.NextInclusive(6, 8)}:{MyRandom.Instance.Next(60):00} PM\n\n" + GetFirstWaveQuote();
            }
            else if (WaveMinor == WaveCount)
            {
                message += "FINAL WAVE";
            }
            else
            {
                message += $"WAVE {WaveMinor} OF {WaveCount}";
            }

            return message;
        }

        protected virtual string GetFirstWaveQuote()
        {
            return FirstWaveQuotes[MyRandom.Instance.Next(FirstWaveQuotes.Length)];
        }

        public override string GetStageCompleteMessage()
        {
            if (WaveMinor == WaveCount)
            {
                return $"YOU SURVIVED DAY {WaveMajor}!";
            }
            return $"WAVE {WaveMinor} COMPLETE!";
        }

        public override void SpawnSpecialEnemies(int totalPlayers)
        {
            int wave = WaveMajor - 1;

            int baseTankDifficulty;
            // Tank level is 0 through day 4, 1 on days 5 and 6, 2 on day 7, then wave - 4, which
            // rises by one per day from 3 on day 8.
            if (wave >= 7) baseTankDifficulty = wave - 4;
            else if (wave >= 6) baseTankDifficulty = 2;
            else if (wave >= 4) baseTankDifficulty = 1;
            else baseTankDifficulty = 0;

            int specialTankDifficulty = baseTankDifficulty;
            int extraBossDifficulty = baseTankDifficulty;

            // Elite adds one tank level; Suicidal adds two tank levels and one boss level.
            if (StageManager.Difficulty == DifficultyType.Elite)
            {
                specialTankDifficulty++;
            }
            else if (StageManager.Difficulty == DifficultyType.Suicidal)
            {
                specialTankDifficulty += 2;
                extraBossDifficulty++;
            }

            int specialTanks, specialBosses;
            GetSpecialEnemiesBaseCount(specialTankDifficulty, extraBossDifficulty, out specialTanks, out specialBosses);

            // Only days 1 to 4 set a type; later days pass null for both.
            NpcType? tankType = null;
            NpcType? bossType = null;
            switch (wave)
            {
                case 0:
                    tankType = NpcType.TankZombie;
                    bossType = NpcType.MiniBossZombie;
                    break;
                case 1:
                    tankType = NpcType.TankStalker;
                    bossType = NpcType.MiniBossStalker;
                    break;
                case 2:
                    tankType = NpcType.TankDarter;
                    bossType = NpcType.MiniBossDarter;
                    break;
                case 3:
                    tankType = NpcType.TankBloat;
                    bossType = NpcType.MiniBossBloat;
                    break;
            }

            // Both kinds spawn only at SpecialEnemy placeholders.
            StageManager.SpawnBosses(bossType, specialBosses, totalPlayers, MapPlaceholderType.SpecialEnemy);

            StageManager.SpawnTanks(tankType, specialTanks, totalPlayers, MapPlaceholderType.SpecialEnemy);
        }

        /// <summary>
        /// Gives per-wave counts; a WaveMinor outside 1 to 5 gives none. Example: tank level 2 and
        /// boss level 1 on wave 5 give 2 tanks and 2 bosses.
        /// </summary>
        protected virtual void GetSpecialEnemiesBaseCount(int tankDifficulty, int bossDifficulty, out int baseTankCount, out int baseBossCount)
        {
            baseTankCount = 0;
            baseBossCount = 0;

            switch (WaveMinor)
            {
                case 1:
                case 4:
                    baseTankCount = Math.Max(tankDifficulty - 1, 0);
                    baseBossCount = Math.Max(bossDifficulty - 3, 0);
                    break;
                case 2:
                    baseTankCount = tankDifficulty;
                    baseBossCount = Math.Max(bossDifficulty - 2, 0);
                    break;
                case 3:
                    baseTankCount = tankDifficulty + 1;
                    baseBossCount = Math.Max(bossDifficulty - 1, 0);
                    break;
                case 5:
                    baseTankCount = tankDifficulty;
                    baseBossCount = bossDifficulty + 1;
                    break;
            }
        }

        public override int GetContinueStage()
        {
            // Resumes at the first wave of the current day; WaveCount 5 on day 3 gives stage 11.
            return (WaveMajor - 1) * WaveCount + 1;
        }

        public override float GetAmbientLightLevel()
        {
            // Light dims across a day's waves, and more steeply on later days. With WaveCount 5,
            // day 1 goes from 0.25 to 0.15, and day 7 onward goes from 0.25 to 0.01; Max stops it
            // going below 0.
            var progressPerWave = (WaveMinor - 1) / (float)(WaveCount - 1);
            var progressPerDay = Math.Min(WaveMajor - 1, 6) / 6f * 0.14f;

            return Math.Max(0.25f - (progressPerWave * (0.1f + progressPerDay)), 0);
        }

        public override void OnStageCompleted(List<ServerPlayer> players)
        {
            // Everything below runs only when the day's last wave is done.
            if (WaveMinor != WaveCount)
            {
                return;
            }

            StageManager.SetLevelProgress(WaveMajor);

            foreach (var player in players)
            {
                // Null entries in the list are skipped.
                player?.SetAchievement(AchievementType.FirstDay);
            }
        }

        public override int GetTotalEnemies(int totalPlayers)
        {
            var difficultyMultiplier = StageManager.DifficultyMultiplier;

            // Rises from 0 on day 1 to 1 on day 7 and stays flat after; day 4 gives 0.5^1.5, about
            // 0.354.
            var baseProgress = MathF.Pow(Math.Min(WaveMajor - 1, 6) / 6f, 1.5f);

            // Unlike Escape, this ignores map area. Day 1 starts at 3.45 and day 7 at 22.5, plus
            // an EnemyScalingLevelModifier map property clamped to 0 to 10000.
            var scalingModifier = 3.45f + 19.05f * baseProgress + GetProperty("EnemyScalingLevelModifier", 0, 0, 10000);
            if (WaveMajor > 7)
            {
                // NOTE: This equation is a straight continuation of day 7
                scalingModifier += (WaveMajor - 7) * 5f;
            }

            var baseEnemyMultiplier = GetBaseEnemyMultiplier(2.25f + 1.75f * baseProgress);
            var playerMultiplier = GetPlayersMultiplier(totalPlayers);

            return Convert.ToInt32(scalingModifier * difficultyMultiplier * baseEnemyMultiplier * playerMultiplier);
        }

        public override void SpawnObjects()
        {
            var baseArea = StageManager.CurrentMap.OpenArea;

            // Map property with a default of 8, capped by open area: an area of 80 allows at most
            // 6.
            var healthCrateCount = GetProperty("HealthCrates", 8, 0, (int)(baseArea * 0.075));
            StageManager.Server.SpawnBoxes(BoxType.Health, healthCrateCount);

            // ---

            var randomBoxCount = GetProperty("Crates", 30, 0, (int)(baseArea * 0.25));
            // Missing or unparsable values fall back to 0.75, which is passed to SpawnBoxes with
            // the crate count.
            var randomBoxChance = GetFloatProperty("CratesRandomPercentage", 0.75f, 0f, 1f);
            StageManager.Server.SpawnBoxes(BoxType.Standard, randomBoxCount, randomBoxChance);

            // ---

            var barrelCount = GetProperty("FuelBarrels", 8, 0, (int)(baseArea * 0.125));
            StageManager.Server.SpawnBarrels(barrelCount);
        }

        /// <summary>
        /// Missing or non-integer values fall back to defaultValue. The result is clamped either
        /// way, so a small map can lower even the default, and every read is logged.
        /// </summary>
        private int GetProperty(string key, int defaultValue = 0, int minValue = 0, int maxValue = int.MaxValue)
        {
            var rawProperty = StageManager.CurrentMap.GetStringProperty(key);
            if (!int.TryParse(rawProperty, out var property))
            {
                property = defaultValue;
            }

            property = MathHelper.Clamp(property, minValue, maxValue);

            Logger.Instance.Debug($"Map property '{key}' = {property} (raw = '{rawProperty}', max = {maxValue})");

            return property;
        }

        private float GetFloatProperty(string key, float defaultValue = 0, float minValue = 0, float maxValue = float.MaxValue)
        {
            var rawProperty = StageManager.CurrentMap.GetStringProperty(key);
            // Invariant culture makes "0.5" parse the same way whatever the server's locale.
            if (!float.TryParse(rawProperty, NumberStyles.Float, CultureInfo.InvariantCulture, out var property))
            {
                property = defaultValue;
            }

            property = MathHelper.Clamp(property, minValue, maxValue);

            Logger.Instance.Debug($"Map property '{key}' = {property} (raw = '{rawProperty}', max = {maxValue})");

            return property;
        }

        public override void SetStartLevel(int startLevel)
        {
            // startLevel 2 with WaveCount 5 gives stage 11.
            StartStage = (startLevel * WaveCount) + 1;
        }

        public override void InitiateRankingsIfApplicable()
        {
            // Rankings start only after a day's last wave and are labelled with the day.
            if (WaveMinor == WaveCount)
            {
                StageManager.InitiateRankings(RankingsType.Normal, 5f, $"Day {WaveMajor}");
            }
        }

        public override float GetDelayUntilNextStage()
        {
            // Returns a longer delay after the last wave of a day.
            return WaveMinor == WaveCount ? 15 : 10;
        }
    }
}
