/*
 * Runs a wave survival mission on one fixed map, grouped into blocks of ten waves. A wave ends
 * when no enemies remain, and the run finishes on every tenth wave. Enemy scaling, crate and
 * barrel counts can be tuned through properties on the current map, with built-in defaults. Mini
 * bosses come in at fixed positions in each block, and the light dims across the block. Subclasses
 * can change MapName to switch maps between runs.
 */
using System.Collections.Generic;
using FinalDays.Common.Models.GameObjects.Npcs;
using FinalDays.Common.Models.Missions;
using FinalDays.Common.Models.Weapons;
using FinalDays.Server.Models;
using FinalDays.Server.Models.GameObjects;
using FinalDays.Server.Services.Maps;

namespace FinalDays.Server.Services.Missions
{
    internal class WaveMissionLogic : IMissionLogic
    {
        private readonly StageManager _stageManager;
        /// <summary>
        /// Protected so a derived class can swap the map between runs.
        /// </summary>
        protected string MapName;

        /// <summary>
        /// Adds the current map's EnemyScalingLevelModifier property, which defaults to 0.
        /// </summary>
        public int EnemyScalingLevel { get { return _stageManager.StageNumber + GetEnemyScalingLevelModifier(); } }
        public bool HasEnragement { get { return true; } }
        public bool HasEnemyCounts { get { return true; } }

        public WaveMissionLogic(StageManager stageManager, WaveMissionDetail missonDetail) : this(stageManager, missonDetail.Map)
        {
        }

        protected WaveMissionLogic(StageManager stageManager, string mapName)
        {
            _stageManager = stageManager;
            MapName = mapName;
        }

        public string GetMapName()
        {
            return MapName;
        }

        public MapLoadDetails GetMapLoadDetails()
        {
            return new MapLoadDetails(MapName) { AmbientLightLevel = GetAmbientLightLevel() };
        }

        public string GetStageName()
        {
            return "WAVE " + _stageManager.StageNumber;
        }

        public string GetStageMessage()
        {
            // Wave 10, 20 and so on is the final wave. Waves 11, 21 and so on start a new block
            // with a warning.
            if (_stageManager.StageNumber % 10 == 0)
                return "FINAL WAVE";

            var mission = GetStageName();

            if (_stageManager.StageNumber > 10 && _stageManager.StageNumber % 10 == 1)
                mission = "YOU MAY HAVE MADE THEM ANGRY...\n\n" + mission;

            return mission;
        }

        public string GetStageCompleteMessage()
        {
            return GetStageName() + " COMPLETE!";
        }

        public int GetMiniBossCount()
        {
            // Base bonus is a quarter of the map modifier plus one per completed block. Example
            // with modifier 0: stage 14 gives 1 + 1 = 2, and stage 10 gives 0 + 4 = 4.
            var miniMiniBosses = GetEnemyScalingLevelModifier() / 4;
            miniMiniBosses += (_stageManager.StageNumber - 1) / 10;
            switch ((_stageManager.StageNumber - 1) % 10)
            {
                case 3:
                    return miniMiniBosses + 1;
                case 6:
                    return miniMiniBosses + 2;
                case 8:
                    return miniMiniBosses + 3;
                case 9:
                    return miniMiniBosses + 4;
            }
                
            // Waves at other positions in the block get no mini bosses, even if the base bonus is
            // above zero.
            return 0;
        }

        public NpcType? GetBossType()
        {
            return null;
        }

        public virtual int GetContinueStage()
        {
            // Returns the first wave of the current block: stage 14 gives 11.
            return ((_stageManager.StageNumber - 1) / 10 * 10) + 1;
        }

        public float GetAmbientLightLevel()
        {
            // Goes from 0.15 on the first wave of a block down to 0.05 on the tenth.
            var depth = ((_stageManager.StageNumber - 1) % 10) / 9.0f;
            return .15f - (depth * .1f);
        }

        public bool IsStageComplete(IReadOnlyCollection<ServerPlayer> players, int remainingEnemies)
        {
            return remainingEnemies == 0;
        }

        public void OnStageCompleted() { }

        private int GetEnemyScalingLevelModifier()
        {
            return _stageManager.CurrentMap.GetInt32Property("EnemyScalingLevelModifier", 0);
        }

        public bool HasFinished()
        {
            // The run finishes on any multiple of ten.
            return _stageManager.StageNumber % 10 == 0;
        }

        public string GetFinishMessage()
        {
            return "YOU SURVIVED THE HORDES!";
        }

        public int GetTotalEnemies(int totalPlayers)
        {
            return _stageManager.GetTotalEnemies(totalPlayers);
        }

        public int GetTotalBoxes(int totalPlayers)
        {
            var baseCrates = _stageManager.CurrentMap.GetInt32Property("BaseCrates", 5);
            // Adds 37.5% of the base per extra player, truncated: base 5 with 3 players gives 5 +
            // 3 = 8.
            return baseCrates + (int)(baseCrates * (totalPlayers - 1) * 0.375);
        }

        public int GetTotalBarrels()
        {
            return _stageManager.CurrentMap.GetInt32Property("BaseBarrels", 7);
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
            // A fixed cap that ignores the placeholder count.
            return 200;
        }
    }
}
