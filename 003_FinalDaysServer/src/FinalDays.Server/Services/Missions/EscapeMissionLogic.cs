/*
 * Runs Escape mode, where players climb from a deep bunker floor to the surface and each floor is
 * a generated map seeded from one seed per run. Floors come in sections of five, and
 * TotalSections, taken from the difficulty, gives 20, 25, 30 or 35 floors. Map size, enemy and
 * item counts grow with the section through GetStageScaleFactor, while light fades with floor
 * progress. SpawnSpecialEnemies places tanks and bosses and then splits the stage's remaining
 * enemy budget across enemy placeholder types, and TrySpawnEnemy draws that budget down one enemy
 * at a time. IsStageComplete records the first player to touch a map sensor, and
 * GetStageCompleteMessage and OnStageCompleted read that player, so they must follow a true result
 * from it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.GameObjects.Npcs;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Models.Stats;
using FinalDays.Common.Services.Logging;
using FinalDays.Common.Services.Map;
using FinalDays.Server.Models;
using FinalDays.Server.Models.GameObjects;
using FinalDays.Server.Services.Maps;
using FinalDays.Server.Services.Maps.Generation;
using FinalDays.Server.Services.Server;

namespace FinalDays.Server.Services.Missions
{
    /// <summary>
    /// This is the logic for Escape mode, where players must escape from a generated bunker that takes
    /// 25 floors to escape with normal difficulty, 30 for hard difficulty, 35 for brutal difficulty.
    /// </summary>
    class EscapeMissionLogic : MissionLogic
    {
        public override bool HasEnragement => false;

        public override bool HasEnemyCounts => false;

        /// <summary>
        /// Health is restored only when WaveMinor is 1, which the rest of this class treats as the
        /// first of the five floors in a section.
        /// </summary>
        public override bool WillRestoreHealthOnSpawn => (WaveMinor == 1);

        public override List<EnemySpawnChance> CustomEnemySpawnChances { get; }
        /// <summary>
        /// Rises linearly from 0 on stage 1 and reaches 1 at stage TotalFloors - 4. For Veteran (25
        /// floors), stage 21 gives 20 / 20 = 1 and stage 25 gives 1.2, so it keeps growing past 1
        /// on the last floors.
        /// </summary>
        public override float EnemyDropScale => (StageManager.StageNumber - 1) / (TotalFloors - 5f);

        /// <summary>
        /// This represents the amount of sections of five floors there are, which grows with the difficulty.
        /// </summary>
        private int TotalSections
        {
            get
            {
                // Any unlisted difficulty throws, and so does everything built on this:
                // TotalFloors, GetStageScaleFactor and GetMapLoader.
                switch (StageManager.Difficulty)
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
                        throw new Exception("Invalid difficulty!");
                }
            }
        }

        /// <summary>
        /// This represents the total amount of floors that must be played to complete the mode.
        /// </summary>
        private int TotalFloors => TotalSections * 5;

        /// <summary>
        /// Seed for the whole run. Each floor's map uses it XORed with the stage number, and it is
        /// replaced when the run finishes.
        /// </summary>
        private int _seed;

        /// <summary>
        /// Set by IsStageComplete to the player who reached the exit, and null until then.
        /// </summary>
        private ServerPlayer _firstPlayer;

        /// <summary>
        /// For each placeholder type, how many ordinary enemies may still spawn at that type's
        /// positions this stage. InitialiseEnemySpawns fills it and TrySpawnEnemy decrements it.
        /// </summary>
        private readonly Dictionary<MapPlaceholderType, int> _enemiesRemainingToSpawn = new Dictionary<MapPlaceholderType, int>();

        public EscapeMissionLogic(StageManager stageManager)
            : base(stageManager)
        {
            GenerateSeed();

            // The weights are lambdas, so they are re-evaluated against the current stage at spawn
            // time. Zombies always weigh 40, while each other type ramps in over its own
            // five-stage window.
            CustomEnemySpawnChances = new List<EnemySpawnChance>
            {
                new EnemySpawnChance(NpcType.Zombie, () => 40f),
                new EnemySpawnChance(NpcType.Bloat, () => 24f * GetEnemyTypeChance(6, 10)),
                new EnemySpawnChance(NpcType.Stalker, () => 20f * GetEnemyTypeChance(11, 15)),
                new EnemySpawnChance(NpcType.Darter, () => 16f * GetEnemyTypeChance(16, 20))
            };
        }

        private void GenerateSeed()
        {
            _seed = MyRandom.Instance.Next();

            Logger.Instance.Debug("Escape mode seed: " + _seed);
        }

        private float GetEnemyTypeChance(int startStage, int peakStage)
        {
            // Linear ramp from 0 before startStage to 1 at peakStage. With (6, 10), stage 5 gives
            // 0 / 5 = 0, stage 6 gives 1 / 5 = 0.2, and stage 10 or later clamps to 1.
            return MathHelper.Clamp((float)(StageManager.StageNumber - (startStage - 1)) / (peakStage - (startStage - 1)), 0, 1);
        }

        public override string GetMapName()
        {
            return $"bunker_campaign_{StageManager.StageNumber}";
        }

        public override MapLoader GetMapLoader()
        {
            // Cell size grows from 14 x 14 (area 196) at scale factor 0 to initialSize x
            // initialSize at factor 1. For Veteran initialSize is 22; WaveMajor 3 gives factor
            // 0.354, area 297.8, width round(17.26) = 17 and height round(297.8 / 17) = 18.
            var initialSize = 12 + (TotalSections * 2);
            var maxArea = initialSize * initialSize;

            var maxAreaMultiplier = 196 + (GetStageScaleFactor() * (maxArea - 196));
            var cellWidth = Convert.ToInt32(Math.Sqrt(maxAreaMultiplier));
            var cellHeight = Convert.ToInt32(maxAreaMultiplier / cellWidth);

            // A floor of 25 means Recruit's 20 floors follow the same darkening curve but never
            // reach 0 progress; its floor 20 gives 5 / 24, about 0.21.
            var totalStages = Math.Max(TotalFloors, 25);

            // Falls from 1 on stage 1 to 0 on stage totalStages, and drives both the ambient light
            // and the chance of generated lighting.
            var floorProgress = Math.Max(totalStages - StageManager.StageNumber, 0) / (totalStages - 1f);

            const float minLightLevel = 0.01f;
            const float maxLightLevel = 0.25f - minLightLevel;

            // Ranges from 0.25 on the first floor down to 0.01 at zero progress.
            var ambientLightLevel = minLightLevel + (maxLightLevel * floorProgress);

            // XORing the stage number into the run seed gives each floor its own layout while
            // keeping it reproducible within the run.
            var mapLoader = MapLoader.FromGenerator(new EscapeMapGenerationOptions(GetMapName(), _seed ^ StageManager.StageNumber)
            {
                CellWidth = cellWidth,
                CellHeight = cellHeight,
                FloorTheme = null,
                CorridorEnemyDensity = 0.1f,
                CorridorItemDensity = 0.025f,
                LightingChance = floorProgress,
                IsFinalStage = StageManager.StageNumber == TotalFloors,
            });

            mapLoader.AmbientLightLevel = ambientLightLevel;
            mapLoader.HasFogOfWar = true;

            return mapLoader;
        }

        public override string GetStageName()
        {
            // Counts floors down to the surface: with 25 floors, stage 1 is B25 and stage 25 is
            // B1.
            return $"FLOOR B{TotalFloors + 1 - StageManager.StageNumber}";
        }

        public override string GetStageMessage()
        {
            if (StageManager.StageNumber == 1)
            {
                return "SUPPLIES HAVE RUN OUT!\n\nEscape to the surface\nas quickly as possible.";
            }

            const string objective = "FIND THE EXIT";

            return $"{GetStageName()}:\n{objective}";
        }

        public override string GetStageCompleteMessage()
        {
            // Relies on _firstPlayer having been set by IsStageComplete.
            return $"{_firstPlayer.Name} found the exit!\n{GetStageName()} COMPLETE";
        }

        public override void SpawnSpecialEnemies(int totalPlayers)
        {
            // Zero-based section index. It picks the tank and boss types, and past 3 it raises the
            // difficulty by one per section.
            int wave = WaveMajor - 1;

            int totalTankDifficulty = 0;
            if (wave > 3) totalTankDifficulty += wave - 3;

            int normalTankDifficulty = totalTankDifficulty;
            int extraBossDifficulty = totalTankDifficulty;

            // Elite adds one tank level; Suicidal adds two tank levels and one boss level.
            if (StageManager.Difficulty == DifficultyType.Elite)
            {
                normalTankDifficulty++;
            }
            else if (StageManager.Difficulty == DifficultyType.Suicidal)
            {
                normalTankDifficulty += 2;
                extraBossDifficulty++;
            }

            int baseTankCount = 0;
            int extraBossCount = 0;
            int normalTankCount = 0;
            int normalBossCount = 0;

            // Counts depend on the floor within the section: floor 4 repeats floor 1 and floor 5
            // is heaviest. Example: Suicidal with WaveMajor 6 gives wave 5, normal tank level 4
            // and extra boss level 3, so floor 5 puts 5 tanks and 4 bosses at SpecialEnemy and 6
            // tanks and 2 bosses at SpecialEnemy2.
            switch (WaveMinor)
            {
                case 1:
                    baseTankCount = Math.Max(normalTankDifficulty - 1, 0);
                    extraBossCount = Math.Max(extraBossDifficulty - 4, 0);
                    normalTankCount = Math.Max(normalTankDifficulty, 0);
                    normalBossCount = Math.Max(extraBossDifficulty - 2, 0);
                    break;
                case 2:
                    baseTankCount = Math.Max(normalTankDifficulty, 0);
                    extraBossCount = Math.Max(extraBossDifficulty - 3, 0);
                    normalTankCount = Math.Max(normalTankDifficulty + 1, 0);
                    normalBossCount = Math.Max(extraBossDifficulty - 1, 0);
                    break;
                case 3:
                    baseTankCount = Math.Max(normalTankDifficulty + 1, 0);
                    extraBossCount = Math.Max(extraBossDifficulty - 2, 0);
                    normalTankCount = Math.Max(normalTankDifficulty + 2, 0);
                    normalBossCount = Math.Max(extraBossDifficulty, 0);
                    break;
                case 4:
                    baseTankCount = Math.Max(normalTankDifficulty - 1, 0);
                    extraBossCount = Math.Max(extraBossDifficulty - 4, 0);
                    normalTankCount = Math.Max(normalTankDifficulty, 0);
                    normalBossCount = Math.Max(extraBossDifficulty - 2, 0);
                    break;
                case 5:
                    baseTankCount = Math.Max(normalTankDifficulty + 2, 0);
                    extraBossCount = Math.Max(extraBossDifficulty - 1, 0);
                    normalTankCount = Math.Max(normalTankDifficulty + 1, 0);
                    normalBossCount = Math.Max(extraBossDifficulty + 1, 0);
                    break;
            }

            // Only sections 0 to 3 set a type; later sections pass null for both.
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

            StageManager.SpawnBosses(bossType, normalBossCount, totalPlayers, MapPlaceholderType.SpecialEnemy);
            StageManager.SpawnBosses(bossType, extraBossCount, totalPlayers, MapPlaceholderType.SpecialEnemy2);

            StageManager.SpawnTanks(tankType, normalTankCount, totalPlayers, MapPlaceholderType.SpecialEnemy);
            StageManager.SpawnTanks(tankType, baseTankCount, totalPlayers, MapPlaceholderType.SpecialEnemy2);

            // Runs last, so the split uses the current map's placeholders and
            // EnemiesRemainingToSpawn as they stand after the special spawns.
            InitialiseEnemySpawns();
        }

        /// <summary>
        /// Splits the remaining enemy budget across enemy placeholder types in proportion to how
        /// many placeholders each type has.
        /// </summary>
        private void InitialiseEnemySpawns()
        {
            var placeholders = StageManager.CurrentMap.Placeholders;
            var totalPlaceholders = 0;
            foreach (var pair in placeholders)
            {
                if (IsEnemyPlaceholder(pair.Key))
                {
                    totalPlaceholders += pair.Value.Count;
                }
            }

            // Cleared so that counts from the previous floor's placeholder types cannot carry
            // over.
            _enemiesRemainingToSpawn.Clear();

            var remainingEnemies = StageManager.EnemiesRemainingToSpawn;
            // With no enemy placeholder types the loop body never runs and the dictionary stays
            // empty, so TrySpawnEnemy spawns nothing.
            foreach (var pair in placeholders)
            {
                if (!IsEnemyPlaceholder(pair.Key))
                {
                    continue;
                }

                // Each share is taken from what is left, so rounding error moves to later types
                // and the last type gets exactly the rest. Example: counts 6, 3, 1 with 7 enemies
                // give 4 (from 4.2), then 2 (3/4 of 3 is 2.25), then 1.
                var enemies = Convert.ToInt32(pair.Value.Count / (double)totalPlaceholders * remainingEnemies);

                _enemiesRemainingToSpawn[pair.Key] = enemies;

                totalPlaceholders -= pair.Value.Count;
                remainingEnemies -= enemies;
            }
        }

        private bool IsEnemyPlaceholder(MapPlaceholderType type)
        {
            if (type == MapPlaceholderType.Enemy)
            {
                return true;
            }

            // Relies on the enum's numeric order: every value from StagedEnemy up to, but not
            // including, SpecialEnemy2 counts as an enemy placeholder.
            return (type >= MapPlaceholderType.StagedEnemy && type < MapPlaceholderType.SpecialEnemy2);
        }

        public override int GetContinueStage()
        {
            // Past the last floor the run restarts at stage 1. Otherwise play resumes at the first
            // floor of the current section; WaveMajor 3 gives 11.
            return StageManager.StageNumber > TotalFloors
                ? 1
                : (WaveMajor - 1) * 5 + 1;
        }

        public override bool IsStageComplete(List<ServerPlayer> players, int remainingEnemies)
        {
            // The first enabled player in list order whose body is touching a MapSensor is taken
            // as the one who found the exit.
            foreach (var player in players)
            {
                if (!player.IsEnabled)
                {
                    continue;
                }

                foreach (var edge in player.Body.ContactList.GetEnumerator())
                {
                    if (!edge.Contact.IsTouching || edge.Other.UserData is not MapSensor)
                    {
                        continue;
                    }

                    _firstPlayer = player;
                    return true;
                }
            }

            return false;
        }

        public override void OnStageCompleted(List<ServerPlayer> players)
        {
            // Only the exit finder gets the 1000-point bonus, which is also sent to their client
            // in the packet's last field.
            _firstPlayer.IncrementScore(1000);
            _firstPlayer.SendPacket(new SpecialBonusesPacket(0, 0, 0, 0, 1000));

            if (WaveMinor % 5 == 0) // Section has been completed
            {
                // Records WaveMajor as progress only on the fifth floor of a section.
                StageManager.SetLevelProgress(WaveMajor);
            }

            if (HasFinished())
            {
                foreach (var player in players)
                {
                    player.SetAchievement(AchievementType.Escaped, StageManager.Difficulty);
                }

                // A fresh seed makes the next run generate different floors.
                GenerateSeed();
            }
        }

        public override bool HasFinished()
        {
            // True only on the exact last floor.
            return StageManager.StageNumber == TotalFloors;
        }

        public override string GetFinishMessage()
        {
            return "CONGRATULATIONS\nYou escaped the bunker!";
        }

        public override int GetTotalEnemies(int totalPlayers)
        {
            var difficultyMultiplier = StageManager.DifficultyMultiplier;

            var scalingModifier = GetStageScaleFactor();

            // Enemies scale with the map's open area, at about 0.0118 per unit at scale 0 and
            // 0.0177 at scale 1. An area of 1000 at scale 0 starts at 11.76 before the difficulty,
            // base and player multipliers are applied.
            var enemyAmount = StageManager.CurrentMap.OpenArea * (0.01176f + (0.00589f * scalingModifier));

            float baseEnemyMultiplier = GetBaseEnemyMultiplier(2.25f + (1.75f * scalingModifier));
            var playerMultiplier = GetPlayersMultiplier(totalPlayers);

            // Finally do calculations and send the result.
            return Convert.ToInt32(enemyAmount * difficultyMultiplier * baseEnemyMultiplier * playerMultiplier);
        }


        private float GetStageScaleFactor()
        {
            // Curves upward from 0 in the first section to 1 in the last; Veteran with WaveMajor 3
            // gives 0.5^1.5, about 0.354.
            return MathF.Pow((WaveMajor - 1) / (TotalSections - 1f), 1.5f);
        }

        public override bool TrySpawnEnemy(NpcType type, bool hasTeleported, out ServerEnemy enemy)
        {
            var gameServer = StageManager.Server;
            var mapPositionFinder = gameServer.MapManager.PositionFinder;

            var mapPlaceholderType = MapPlaceholderType.Enemy;
            // Tries Enemy first, then StagedEnemy and each value after it in order, and stops at
            // the first type with no entry. The first type that has budget left and yields a
            // position is used.
            while (_enemiesRemainingToSpawn.TryGetValue(mapPlaceholderType, out var enemiesRemaining))
            {
                if (enemiesRemaining > 0)
                {
                    // If no position is found, the budget is kept and the next type is tried.
                    if (mapPositionFinder.TryGetRandomPosition(mapPlaceholderType, out var position))
                    {
                        enemy = gameServer.SpawnEnemy(type, position, hasTeleported);

                        _enemiesRemainingToSpawn[mapPlaceholderType] = enemiesRemaining - 1;
                        return true;
                    }
                }

                if (mapPlaceholderType == MapPlaceholderType.Enemy)
                {
                    mapPlaceholderType = MapPlaceholderType.StagedEnemy;
                }
                else
                {
                    mapPlaceholderType++;
                }
            }

            enemy = null;
            return false;
        }

        public override void SpawnObjects()
        {
            var gameServer = StageManager.Server;

            var baseArea = StageManager.CurrentMap.OpenArea;

            // Counts scale with open area: an area of 1000 gives 2 health boxes, 28 standard boxes
            // with 0.6 passed along, and 5 barrels.
            gameServer.SpawnBoxes(BoxType.Health, Convert.ToInt32(baseArea * 0.00235));
            gameServer.SpawnBoxes(BoxType.Standard, Convert.ToInt32(baseArea * 0.0276), 0.6f);

            gameServer.SpawnBarrels(Convert.ToInt32(baseArea * 0.005));
        }

        public override void SetStartLevel(int startLevel)
        {
            // startLevel 2 gives stage 11, the first floor of the third section.
            StartStage = startLevel * 5 + 1;
        }

        public override void InitiateRankingsIfApplicable()
        {
            // Rankings start only after the fifth floor of a section.
            if (WaveMinor == 5)
            {
                StageManager.InitiateRankings(RankingsType.Normal, 5f, null);
            }
        }

        public override float GetDelayUntilNextStage()
        {
            // Returns a longer delay after the last floor of a section.
            return WaveMinor == 5 ? 15 : 6;
        }
    }
}
