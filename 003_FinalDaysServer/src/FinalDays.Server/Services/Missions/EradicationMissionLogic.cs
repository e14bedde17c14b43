/*
 * Drives the endless eradication mode. One random seed per mission, combined with stage and
 * section numbers, generates each floor's map. Map size, darkness, enemy mix and enemy count scale
 * with the section number, tank and boss counts with the floor within the section, and the spawn
 * tables read the live stage number through closures. Progress, achievements and rankings are
 * recorded only on a section's last floor.
 */
using FinalDays.Common.Definitions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.GameObjects.Npcs;
using FinalDays.Common.Models.Stats;
using FinalDays.Common.Services.Logging;
using FinalDays.Common.Services.Map;
using FinalDays.Server.Models.GameObjects;
using FinalDays.Server.Services.Maps;
using FinalDays.Server.Services.Maps.Generation;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;

namespace FinalDays.Server.Services.Missions
{
    internal class EradicationMissionLogic : MissionLogic
    {
        /// <summary>
        /// Drawn once per mission and logged. Every map, floor theme and layout seed is derived
        /// from it, so one seed reproduces the whole run.
        /// </summary>
        private readonly int _seed;

        /// <summary>
        /// Health is restored and stats reset only on the first floor of each section.
        /// </summary>
        public override bool WillRestoreHealthOnSpawn => WaveMinor == 1;
        public override bool WillResetStats => WaveMinor == 1;

        public override List<EnemySpawnChance> CustomEnemySpawnChances { get; }
        /// <summary>
        /// 0 on stage 1 and 1 on stage 46, with no upper clamp.
        /// </summary>
        public override float EnemyDropScale => (StageManager.StageNumber - 1) / 45f;

        private int FloorNumber => StageManager.StageNumber;

        public EradicationMissionLogic(StageManager stageManager)
            : base(stageManager)
        {
            _seed = MyRandom.Instance.Next();
            Logger.Instance.Debug("Eradication mode seed: " + _seed);

            // Zombies keep a fixed weight of 40, while the other types start at 0 and ramp up in
            // stages set by WaveCount. The lambdas are evaluated at spawn time, so they track the
            // current stage.
            CustomEnemySpawnChances = new List<EnemySpawnChance>
            {
                new EnemySpawnChance(NpcType.Zombie, () => 40),
                new EnemySpawnChance(NpcType.Bloat, () => 24 * GetEnemyTypeChance(WaveCount + 1, WaveCount * 2)),
                new EnemySpawnChance(NpcType.Stalker, () => 20 * GetEnemyTypeChance(WaveCount * 2 + 1, WaveCount * 3)),
                new EnemySpawnChance(NpcType.Darter, () => 16 * GetEnemyTypeChance(WaveCount * 3 + 1, WaveCount * 4))
            };
        }

        /// <summary>
        /// Linear ramp, clamped to 0..1, from stage startStage - 1 up to peakStage. With WaveCount
        /// 5, Bloat uses (6, 10): stage 8 gives (8 - 5) / 5 = 0.6, a weight of 14.4.
        /// </summary>
        private float GetEnemyTypeChance(int startStage, int peakStage)
        {
            return MathHelper.Clamp((StageManager.StageNumber - (startStage - 1)) / (float)(peakStage - (startStage - 1)), 0, 1);
        }

        public override string GetMapName() => $"ProcGen_{StageManager.StageNumber - 1}";

        public override MapLoader GetMapLoader()
        {
            var mapName = GetMapName();

            var cellWidth = 19;
            var cellHeight = 19;
            // Area grows from 121 cells in section 1 to 361 in section 10. In section 5, for
            // example, the scale is 0.296 and the area 192.1, giving a 14 x 14 map. From section
            // 10 on, the map is fixed at 19 x 19.
            if (WaveMajor < 10)
            {
                // Map area gradually increases across Section 1-9
                var desiredArea = 121 + GetStageScaleFactor() * 240;
                cellWidth = Convert.ToInt32(Math.Sqrt(desiredArea));
                cellHeight = Convert.ToInt32(desiredArea / cellWidth);
            }

            // Depends only on the section, so every floor in a section shares a theme, while each
            // stage gets its own layout seed.
            var floorSeed = _seed ^ (WaveMajor * 397);
            // 1 on stage 1, falling to 0 by stage 50. Ambient light falls with it from 0.25 to
            // 0.01.
            var lightingChance = Math.Max(50 - StageManager.StageNumber, 0) / 49f;
            var ambientLightLevel = 0.01f + (0.24f * lightingChance);

            var mapLoader = MapLoader.FromGenerator(new EradicationMapGenerationOptions(mapName, _seed ^ StageManager.StageNumber)
            {
                CellWidth = cellWidth,
                CellHeight = cellHeight,

                FloorTheme = MapGenerator.GetFloorTheme(floorSeed),
                LightingChance = lightingChance
            });
            mapLoader.AmbientLightLevel = ambientLightLevel;
            return mapLoader;
        }

        public override string GetStageName() => $"FLOOR B{FloorNumber}";

        public override string GetStageMessage()
        {
            if (WaveMinor == 1)
                return $"SECTION {WaveMajor} - {GetStageName()}\n\nSECURE THE BUNKER.\nELIMINATE ALL THREATS.";

            var message = $"SECTION {WaveMajor} - ";
            if (WaveMinor == WaveCount)
                message += "FINAL FLOOR";
            else
                message += $"FLOOR {WaveMinor} OF {WaveCount}";

            return message;
        }

        public override string GetStageCompleteMessage()
        {
            if (WaveMinor == WaveCount)
                return $"YOU CLEARED SECTION {WaveMajor}!";

            return $"{GetStageName()} COMPLETE!";
        }

        public override void SpawnSpecialEnemies(int totalPlayers)
        {
            // Base difficulty is 0 for levels 0-3, 1 for levels 4-7, 2 for levels 8-9 and level -
            // 7 from level 10. Elite adds 1 for tanks; Suicidal adds 2 for tanks and 1 for bosses.
            var level = WaveMajor - 1;

            int baseTankDifficulty;
            if (level >= 10)
                baseTankDifficulty = level - 7;
            else if (level >= 8)
                baseTankDifficulty = 2;
            else if (level >= 4)
                baseTankDifficulty = 1;
            else
                baseTankDifficulty = 0;

            var tankDifficulty = baseTankDifficulty;
            if (StageManager.Difficulty == DifficultyType.Elite)
                tankDifficulty++;
            else if (StageManager.Difficulty == DifficultyType.Suicidal)
                tankDifficulty += 2;

            var bossDifficulty = baseTankDifficulty;
            if (StageManager.Difficulty == DifficultyType.Suicidal)
                bossDifficulty++;

            GetSpecialEnemiesBaseCount(tankDifficulty, bossDifficulty, out var baseTankCount, out var baseBossCount);

            NpcType? tankType = null;
            NpcType? bossType = null;
            // Only levels 0-3 set a type. Later levels pass null types with counts computed as
            // above.
            switch (level)
            {
                case 0:
                    tankType = NpcType.TankBloat;
                    bossType = NpcType.MiniBossBloat;
                    break;
                case 1:
                    tankType = NpcType.TankBloat;
                    bossType = NpcType.MiniBossBloat;
                    break;
                case 2:
                    tankType = NpcType.TankBloat;
                    bossType = NpcType.MiniBossBloat;
                    break;
                case 3:
                    tankType = NpcType.TankBloat;
                    bossType = NpcType.MiniBossBloat;
                    break;
            }

            StageManager.SpawnBosses(bossType, baseBossCount, totalPlayers);
            StageManager.SpawnTanks(tankType, baseTankCount, totalPlayers);
        }

        /// <summary>
        /// Sets per-floor counts by WaveMinor; any other value leaves both at 0. With tank
        /// difficulty 2 and boss difficulty 1, floor 3 gives 3 tanks and no bosses, and floor 5
        /// gives 2 tanks and 2 bosses.
        /// </summary>
        private void GetSpecialEnemiesBaseCount(int tankDifficulty, int bossDifficulty, out int baseTankCount, out int baseBossCount)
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

        /// <summary>
        /// Returns the stage where WaveMinor is 1 in the current section.
        /// </summary>
        public override int GetContinueStage() => ((WaveMajor - 1) * WaveCount) + 1;

        public override void OnStageCompleted(List<ServerPlayer> players)
        {
            // Progress and the Eradicator achievement are recorded only on a section's final
            // floor; the achievement needs section 10 or later.
            if (WaveMinor != WaveCount)
                return;

            StageManager.SetLevelProgress(WaveMajor);

            if (WaveMajor >= 10)
            {
                foreach (var player in players)
                    player.SetAchievement(AchievementType.Eradicator, StageManager.Difficulty);
            }
        }

        public override int GetTotalEnemies(int totalPlayers)
        {
            var playerDifficultyMultiplier = StageManager.DifficultyMultiplier;
            var map = StageManager.CurrentMap;

            // Interior cells, excluding the border ring, minus a fixed 256. Density per cell rises
            // from 0.00629 in section 1 to 0.00868 in section 10, plus 0.00174 for each section
            // past 10.
            var mapCellCount = ((map.Width - 2) * (map.Height - 2)) - 256;
            var stageScaleFactor = GetStageScaleFactor();
            var baseCount = mapCellCount * (0.00629f + (0.00239f * stageScaleFactor));

            if (WaveMajor > 10)
            {
                // Add on a few extra for Section 11+
                baseCount += mapCellCount * (WaveMajor - 10) * 0.00174f;
            }

            var baseEnemyMultiplier = GetBaseEnemyMultiplier(2.25f + (1.75f * stageScaleFactor));

            var playersMultiplier = GetPlayersMultiplier(totalPlayers);
            var enemyTotal = baseCount * playerDifficultyMultiplier * baseEnemyMultiplier * playersMultiplier;

            return Convert.ToInt32(enemyTotal);
        }

        private float GetStageScaleFactor()
        {
            // For example, section 1 gives 0, section 4 gives (1/3)^1.5 = 0.19, and section 10 or
            // later gives 1.
            return MathF.Pow(Math.Min((WaveMajor - 1) / 9f, 1), 1.5f); // Ranges from 0 to 1 across Section 1-10
        }

        public override void SpawnObjects()
        {
            var server = StageManager.Server;
            // Counts scale with map size; 10,000 tiles give 21 health boxes, 300 standard boxes
            // and 36 barrels.
            var tilesCount = StageManager.CurrentMap.Tiles.Length;

            server.SpawnBoxes(BoxType.Health, Convert.ToInt32(tilesCount * 0.00206), 0);
            server.SpawnBoxes(BoxType.Standard, Convert.ToInt32(tilesCount * 0.03), 0.6f);
            server.SpawnBarrels(Convert.ToInt32(tilesCount * 0.00357));
        }

        /// <summary>
        /// startLevel counts completed sections, so 2 with WaveCount 5 starts at stage 11.
        /// </summary>
        public override void SetStartLevel(int startLevel) => StartStage = (startLevel * WaveCount) + 1; // startLevel = major wave

        public override void InitiateRankingsIfApplicable()
        {
            if (WaveMinor != WaveCount)
                return;

            StageManager.InitiateRankings(Common.Models.Packets.Server.RankingsType.Normal, 5, $"Section {WaveMajor}");
        }

        /// <summary>
        /// The final floor of a section gets the longer pause.
        /// </summary>
        public override float GetDelayUntilNextStage() => WaveMinor == WaveCount ? 15 : 10;
    }
}
