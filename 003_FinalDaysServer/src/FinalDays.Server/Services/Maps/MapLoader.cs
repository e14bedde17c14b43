/*
 * Builds a map only when LoadMap is called. Each factory captures a delegate that either reads a
 * map file, runs the generator or calls ShallowClone on an existing detail. LoadMap invokes that
 * delegate, applies the name, ambient light and fog-of-war settings to the result, and logs how
 * long the load took. The settings can be changed at any time before LoadMap, and every call to
 * LoadMap invokes the delegate again.
 */
using FinalDays.Common.Helpers;
using FinalDays.Common.Services.Logging;
using FinalDays.Common.Services.Map;
using FinalDays.Server.Services.Maps.Generation;
using System;
using System.Diagnostics;

namespace FinalDays.Server.Services.Maps
{
    internal class MapLoader
    {
        public string MapName { get; }

        /// <summary>
        /// Null keeps whatever ambient light level the loaded map already has.
        /// </summary>
        public float? AmbientLightLevel { get; set; }
        /// <summary>
        /// Unlike the light level, this is always written onto the map, so an unset loader turns
        /// fog of war off.
        /// </summary>
        public bool HasFogOfWar { get; set; }

        private readonly Func<MapDetail> _loadFunc;

        private MapLoader(Func<MapDetail> loadFunc, string mapName)
        {
            _loadFunc = loadFunc;
            MapName = mapName;
        }

        public static MapLoader FromFile(string mapFile, string mapName = null, bool isOfficial = true)
        {
            // With no name given, the file path becomes the map name.
            return new MapLoader(() => MapDetail.FromFile(mapFile, isOfficial), mapName ?? mapFile);
        }

        public static MapLoader FromGenerator(MapGenerationOptions mapGenerationOptions)
        {
            return new MapLoader(() => MapGenerator.Generate(mapGenerationOptions), mapGenerationOptions.MapName);
        }

        public static MapLoader FromDetail(MapDetail mapDetail, string mapName = null)
        {
            return new MapLoader(mapDetail.ShallowClone, mapName ?? mapDetail.Name);
        }

        public MapDetail LoadMap()
        {
            var loadStartTime = Stopwatch.GetTimestamp();
            var mapDetail = _loadFunc.Invoke();

            // A null or empty name keeps the name that the file, generator or source detail
            // produced.
            if (!string.IsNullOrEmpty(MapName))
                mapDetail.Name = MapName;

            if (AmbientLightLevel.HasValue)
                mapDetail.AmbientLightLevel = AmbientLightLevel.Value;

            mapDetail.HasFogOfWar = HasFogOfWar;

            var loadTime = TimerHelper.GetSecondsElapsedSince(loadStartTime);
            Logger.Instance.Debug($"Loaded map {mapDetail.Name} ({mapDetail.Width}x{mapDetail.Height}) in {(loadTime * 1000).ToString("0.0")}ms");
            return mapDetail;
        }
    }
}
