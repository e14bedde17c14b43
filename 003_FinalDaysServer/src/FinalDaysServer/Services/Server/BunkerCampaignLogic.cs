/*
 * Drives a fifteen-stage campaign where each stage is a generated map and the stage ends as soon
 * as any enabled player touches a sensor. One random seed is drawn per instance, and each stage's
 * layout is built from it. Map size and floor theme step up every five stages. IsStageComplete
 * records the winning player, and the completion message and score bonus read that record, so they
 * must only be called after IsStageComplete has returned true.
 */
using System.Collections.Generic;
using System.Linq;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects.Npcs;
using FinalDays.Common.Models.Packets.Server.SplatSubpackets;
using FinalDays.Common.Models.Weapons;
using FinalDays.Server.Models;
using FinalDays.Server.Models.GameObjects;
using FinalDays.Server.Services.Maps;
using FinalDays.Server.Services.Maps.Generation;

namespace FinalDays.Server.Services.Missions
{
    internal class BunkerCampaignLogic : IMissionLogic
    {
        private readonly StageManager _stageManager;
        private readonly int _seed;
        private ServerPlayer _firstPlayer;

        /// <summary>
        /// Offset by ten, so stage 1 already scales enemies as level 11.
        /// </summary>
        public int EnemyScalingLevel { get { return _stageManager.StageNumber + 10; } }
        public bool HasEnragement { get { return false; } }
        public bool HasEnemyCounts { get { return false; } }
        public BunkerCampaignLogic(StageManager stageManager)
        {
            _stageManager = stageManager;
            // Drawn once per instance; XORed with the stage number later so each stage gets a
            // different layout that stays the same for this instance.
            _seed = MyRandom.Instance.Next();
            Logger.Instance.Debug("BunkerCampaign seed: " + _seed);
        }
        public string GetMapName()
        {
            return "bunker_campaign_" + _stageManager.StageNumber;
        }
        public MapLoadDetails GetMapLoadDetails()
        {
            // Stages 1–5 give depth 0, 6–10 depth 1, 11–15 depth 2, and 16 or more depth 3. That
            // maps to grid sizes 18, 20, 22 and 24 and to the Construction, Lab, Metal and Living
            // themes.
            var depth = (_stageManager.StageNumber - 1) / 5;
            var size = 18 + depth * 2;
            var theme = (0 == depth) ? FloorTheme.Construction : ((1 == depth) ? FloorTheme.Lab : ((2 == depth) ? FloorTheme.Metal : FloorTheme.Living));
            var mapGenerationOptions = new MapGenerationOptions(GetMapName(), _seed ^ _stageManager.StageNumber)
            {
                CellWidth = size,
                CellHeight = size,
                FloorTheme = theme,
                PrefabPlacer = PlacePrefabs,
                UseNewGen = true,
                CorridorEnemyDensity = 0.1f,
            };

            var mapLoadDetails = new MapLoadDetails(mapGenerationOptions);
            mapLoadDetails.AmbientLightLevel = 0.15f;
            mapLoadDetails.HasFogOfWar = true;

            return mapLoadDetails;
        }

        private void PlacePrefabs(MapGenerator mapGenerator)
        {
        }

        public string GetStageName()
        {
            // Floors count down as stages rise: stage 1 is B15 and stage 15 is B1.
            return "FLOOR B" + (16 - _stageManager.StageNumber);
        }

        public string GetStageMessage()
        {
            var mission = "FIND THE EXIT";
            return GetStageName() + ":\n" + mission;
        }

        public string GetStageCompleteMessage()
        {
            // Uses the player stored by IsStageComplete; it is null until that call has found a
            // player.
            return _firstPlayer.Name + " found the exit!\n" + GetStageName() + " COMPLETE";
        }

        public int GetMiniBossCount()
        {
            // Grows by one per stage: stage 1 has none and stage 5 has four.
            return _stageManager.StageNumber - 1;
        }
        public NpcType? GetBossType()
        {
            return null;
        }
        public int GetContinueStage()
        {
            // Returns the first stage of the current five-stage block, for example stage 7 gives
            // 6/5*5+1 = 6. Past stage 15 it goes back to 1.
            return _stageManager.StageNumber > 15 ? 1 : ((_stageManager.StageNumber - 1) / 5 * 5) + 1;
        }
        public float GetAmbientLightLevel()
        {
            return 0.15f;
        }

        public bool IsStageComplete(IReadOnlyCollection<ServerPlayer> players, int remainingEnemies)
        {
            // Picks the first enabled player, in collection order, who is touching any sensor, and
            // keeps it for the completion message and score bonus.
            _firstPlayer = players.Where(p => p.IsEnabled).FirstOrDefault(p => p.GetTouchingSensors().Any());
            return null != _firstPlayer;
        }

        public void OnStageCompleted()
        {
            _firstPlayer.IncrementScore(1000, BonusSplatTypes.WIN);
        }

        public bool HasFinished()
        {
            // Stage 15 is the final floor.
            return _stageManager.StageNumber == 15;
        }

        public string GetFinishMessage()
        {
            return "YOU'VE ESCAPED THE BUNKER!\nTHE END... :P";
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
            // Caps spawns at 45% of placeholders, truncated: 10 placeholders allow 4.
            return (int)(placeholderCount * 0.45);
        }
    }
}
