/*
 * Runs Custom Last Stand, which keeps every Last Stand rule but builds its map from a map detail
 * already loaded into the mission detail rather than from a map file. It throws if that detail was
 * not loaded first.
 */
using System;
using FinalDays.Common.Models.Missions;
using FinalDays.Server.Services.Maps;

namespace FinalDays.Server.Services.Missions
{
    /// <summary>
    /// This class is the logic for Custom Last Stand.
    /// </summary>
    class LastStandCustomMissionLogic : LastStandMissionLogic
    {
        private readonly LastStandCustomMissionDetail _missionDetail;

        public LastStandCustomMissionLogic(StageManager stageManager, LastStandCustomMissionDetail missionDetail)
            : base(stageManager, missionDetail)
        {
            _missionDetail = missionDetail;
        }

        public override MapLoader GetMapLoader()
        {
            if (_missionDetail.MapDetail == null)
            {
                throw new ArgumentNullException($"Custom map '{_missionDetail.Map}' has not been pre-loaded!");
            }

            // The map name still comes from the map file name plus the day.
            var mapLoader = MapLoader.FromDetail(_missionDetail.MapDetail, GetMapName());

            mapLoader.AmbientLightLevel = GetAmbientLightLevel();

            return mapLoader;
        }
    }
}
