/*
 * Runs an endless bunker descent. Stage 1 loads a fixed entrance map, and each later stage is a
 * procedurally generated floor that grows and darkens with depth. The seed and the start-area
 * prefabs are static, so every instance in the process shares them. Generated maps call back into
 * PlacePrefabs, which puts a random start area in the middle of the grid. A stage ends when no
 * enemies remain, and mini bosses appear only on every fourth floor.
 */
using System;
using System.Collections.Generic;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects.Npcs;
using FinalDays.Common.Models.Weapons;
using FinalDays.Server.Models;
using FinalDays.Server.Models.GameObjects;
using FinalDays.Server.Services.Maps;
using FinalDays.Server.Services.Maps.Generation;
using Microsoft.Xna.Framework;

namespace FinalDays.Server.Services.Missions
{
    internal class BunkerMissionLogic : IMissionLogic
    {
        private readonly StageManager _stageManager;
        /// <summary>
        /// Static, so all instances share one seed. Each stage XORs it with the stage number.
        /// </summary>
        private static readonly int _seed;
        /// <summary>
        /// Loaded once, from the static constructor, when the type is first used.
        /// </summary>
        private static readonly IList<Prefab> StartAreaPrefabs;
        /// <summary>
        /// Stage 2 is floor 1. The entrance stage counts as floor 0.
        /// </summary>
        private int FloorNumber { get { return _stageManager.StageNumber - 1; } }

        public int EnemyScalingLevel { get { return _stageManager.StageNumber; } }
        public bool HasEnragement { get { return true; } }
        public bool HasEnemyCounts { get { return true; } }

        static BunkerMissionLogic()
        {
            var prefabNames = new[]
            {
                "start_area",
                "start_area_1b",
                "start_area_1c",
                "start_area_1d",
                "start_area_1e"
            };

            StartAreaPrefabs = new List<Prefab>(prefabNames.Length);
            foreach(var prefabName in prefabNames)
                StartAreaPrefabs.Add(Prefab.FromFile(prefabName));

            _seed = MyRandom.Instance.Next();
            Logger.Instance.Debug("Bunker seed: " + _seed);
        }

        /// <summary>
        /// Indexed by StageNumber - 1: stage 1 shows the entrance line and stage 13 the floor 12
        /// line. Later stages show no quote.
        /// </summary>
        private readonly String[] _stageQuotes = new String[] {
            // Entrance.
            "Infiltrate and secure the bunker.\nEliminate any and all threats.",

            // Floor 1.
            "What the fuck was wrong with those people!?\nWell... they *were* a threat...",

            // Floor 2.
            "Great... comms are dead.\nMust be all the concrete...",

            // Floor 3.
            "I somehow think this is only going to get worse...",

            // Floor 4.
            "What the fuck was that!? Did you hear that??",

            // Floor 5.
            "What the hell are these things??",

            // Floor 6.
            "I think these things used to be human!!",

            // Floor 7.
            "Something really fucked up happened here...",

            // Floor 8.
            "Shit... I heard one of those big fuckers again!",

            // Floor 9.
            "Ever get the feeling that\nwe haven't been told the full story?",

            // Floor 10.
            "I was right; it is only going to get worse...",

            // Floor 11.
            "We're on an express elevator to hell; going down!",

            // Floor 12.
            "NOPE! NOPE! NOPE!"
        };
        public BunkerMissionLogic(StageManager stageManager)
        {
            _stageManager = stageManager;
        }

        public string GetMapName()
        {
            // Stage 2 is named ProcGen_0, stage 3 ProcGen_1, and so on.
            return _stageManager.StageNumber <= 1 ? "bunker_entrance" : "ProcGen_" + Math.Max(_stageManager.StageNumber - 2, 0);
        }

        public MapLoadDetails GetMapLoadDetails()
        {
            var mapName = GetMapName();
            if (_stageManager.StageNumber <= 1)
                return new MapLoadDetails(mapName);

            // Depth 0 gives 10x10, depth 1 gives height 10 and width 11, depth 2 gives 11x11, and
            // depth 3 gives height 11 and width 12. Odd depths are one cell wider.
            var depth = Math.Max(_stageManager.StageNumber - 2, 0);
            var height = 10 + depth / 2;
            var width = height + depth % 2;

            // Both sides stop growing at 20 cells.
            height = Math.Min(height, 20);
            width = Math.Min(width, 20);

            var mapGenerationOptions = new MapGenerationOptions(mapName, _seed ^ _stageManager.StageNumber)
            {
                CellWidth = width,
                CellHeight = height,
                PrefabPlacer = PlacePrefabs
            };

            // Dims linearly from 0.3 at depth 0 to 0 at depth 12 and beyond; depth 6 gives 0.15.
            var ambientLightLevel = .3f - (Math.Min(depth, 12) / 12.0f) * .3f;
            var mapLoadDetails = new MapLoadDetails(mapGenerationOptions) { AmbientLightLevel = ambientLightLevel };

            return mapLoadDetails;
        }

        private void PlacePrefabs(MapGenerator mapGenerator)
        {
            // Draws the prefab and then the orientation from the generator's own Random, so the
            // choice follows the generator's seed.
            var prefab = StartAreaPrefabs[mapGenerator.Random.Next(StartAreaPrefabs.Count)];
            var orientation = (OrientationType) mapGenerator.Random.Next(4);
            // Centres the prefab: a 20-cell grid and a 6-cell prefab put it at offset 7.
            var position = new Point((mapGenerator.CellWidth - prefab.CellWidth) / 2, (mapGenerator.CellHeight - prefab.CellHeight) / 2);
            mapGenerator.PrefabPlacer.PlacePrefab(prefab, position, orientation);
        }

        public string GetStageName()
        {
            return _stageManager.StageNumber <= 1 ? "BUNKER ENTRANCE" : "FLOOR " + FloorNumber;
        }

        public string GetStageMessage()
        {
            // Shows the quote only while one exists for this stage, with a colon and a line break
            // after the stage name.
            var quote = (_stageManager.StageNumber <= _stageQuotes.Length) ? ":\n\"" + _stageQuotes[_stageManager.StageNumber-1] + "\"" :  "";
            return GetStageName() + quote;
        }

        public string GetStageCompleteMessage()
        {
            return GetStageName() + " COMPLETE!";
        }

        public int GetMiniBossCount()
        {
            // Floor 4 gets one mini boss, floor 8 two and floor 12 three. Every other floor gets
            // none.
            return !IsBossStage() ? 0 : FloorNumber / 4;
        }

        private bool IsBossStage()
        {
            return FloorNumber > 0 && FloorNumber % 4 == 0;
        }

        public NpcType? GetBossType()
        {
            return null;
        }

        public int GetContinueStage()
        {
            // Stage 1 continues at itself. Later stages go back to the start of their four-stage
            // block from stage 2: stages 2–5 go to 2 and stages 6–9 go to 6.
            return _stageManager.StageNumber <= 1 ? _stageManager.StageNumber : ((_stageManager.StageNumber - 2) / 4 * 4) + 2;
        }

        public float GetAmbientLightLevel()
        {
            // Reads the lighting from the loaded map rather than recomputing the depth formula.
            return _stageManager.CurrentMap.AmbientLightLevel;
        }

        public bool IsStageComplete(IReadOnlyCollection<ServerPlayer> players, int remainingEnemies)
        {
            return remainingEnemies == 0;
        }

        public void OnStageCompleted()
        {
            // Intentionally left blank
        }
        public bool HasFinished()
        {
            // The descent never reports a finish.
            return false;
        }

        public string GetFinishMessage()
        {
            return "THE END";
        }

        public int GetTotalEnemies(int totalPlayers)
        {
            return _stageManager.GetTotalEnemies(totalPlayers);
        }

        public int GetTotalBoxes(int totalPlayers)
        {
            return _stageManager.GetTotalBoxes(totalPlayers);
        }

        public int GetTotalBarrels()
        {
            return _stageManager.GetTotalBarrels();
        }

        public WeaponType[] StartWeapons
        {
            get { return null; }
        }

        public void Interact(ServerPlayer player)
        {
            // Intentionally left blank
        }

        public int GetMaxSpawnedEnemies(int placeholderCount)
        {
            // 45% of placeholders, truncated.
            return (int) (placeholderCount * .45);
        }
    }
}
