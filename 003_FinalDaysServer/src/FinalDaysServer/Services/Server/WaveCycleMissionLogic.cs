/*
 * Cycles wave missions through a list of maps, starting with the first. Each continue moves to the
 * next map, wrapping around, and restarts at wave 1 instead of resuming the current ten-wave
 * block.
 */
using FinalDays.Common.Models.Missions;

namespace FinalDays.Server.Services.Missions
{
    internal class WaveCycleMissionLogic : WaveMissionLogic
    {
        private readonly WaveCycleMissionDetail _missonDetail;
        private int _mapIndex;

        public WaveCycleMissionLogic(StageManager stageManager, WaveCycleMissionDetail missonDetail) : base(stageManager, missonDetail.Maps[0])
        {
            _missonDetail = missonDetail;
        }

        public override int GetContinueStage()
        {
            _mapIndex = (_mapIndex + 1) % _missonDetail.Maps.Count;
            MapName = _missonDetail.Maps[_mapIndex];
            return 1;
        }
    }
}
