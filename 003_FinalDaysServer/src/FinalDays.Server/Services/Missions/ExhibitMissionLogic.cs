/*
 * Runs a last-stand mission over a fixed list of maps, with its own enemy power-up drop table. It
 * starts on the list's first map. It moves to the next map, wrapping after the last, either when a
 * stage's final wave completes or when players continue.
 */
using FinalDays.Common.Models.GameObjects.PowerUps;
using FinalDays.Common.Models.Missions;
using FinalDays.Server.Models.GameObjects;
using System.Collections.Generic;

namespace FinalDays.Server.Services.Missions
{
    internal sealed class ExhibitMissionLogic : LastStandBaseMissionLogic
    {
        private readonly ExhibitMissionDetail _missionDetail;
        public override DropRateHandler CustomEnemyDropHandler { get; }

        private int _mapIndex = 0;

        public ExhibitMissionLogic(StageManager stageManager, ExhibitMissionDetail missionDetail)
            : base(stageManager, missionDetail.Maps[0])
        {
            _missionDetail = missionDetail;

            CustomEnemyDropHandler = new DropRateHandler(StageManager);
            CustomEnemyDropHandler.Add(PowerUpType.RapidFire, 100, 1);
            CustomEnemyDropHandler.Add(PowerUpType.Armour, 35, 1);
            CustomEnemyDropHandler.Add(PowerUpType.PipeBomb, 45, 1);
            CustomEnemyDropHandler.Add(PowerUpType.Health, 75, 1);
            CustomEnemyDropHandler.Add(PowerUpType.HighEx, 40, 1);
            CustomEnemyDropHandler.Add(PowerUpType.SpreadShot, 25, 1);
            CustomEnemyDropHandler.Add(PowerUpType.HeavyAuto, 30, 1);
            CustomEnemyDropHandler.Add(PowerUpType.HotShot, 12, 1);
        }

        public override int GetContinueStage()
        {
            // Continuing also moves on to the next map and restarts at stage 1 instead of retrying
            // the current map.
            CycleToNextMap();

            return 1;
        }

        public override void OnStageCompleted(List<ServerPlayer> players)
        {
            base.OnStageCompleted(players);

            // The base handling runs first, so it still sees the map that was just played.
            if (WaveMinor == WaveCount)
                CycleToNextMap();
        }

        private void CycleToNextMap()
        {
            // The index wraps, so with three maps it cycles 0, 1, 2, 0.
            _mapIndex = (_mapIndex + 1) % _missionDetail.Maps.Count;
            MapFile = _missionDetail.Maps[_mapIndex];
        }
    }
}
