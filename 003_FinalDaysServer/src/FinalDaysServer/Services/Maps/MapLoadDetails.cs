/*
 * Tells the map loader how to get a stage map, either from a named file or by generating one from
 * options, plus optional lighting and fog settings. Each constructor sets only one source and
 * leaves the other null.
 */
using FinalDays.Server.Services.Maps.Generation;

namespace FinalDays.Server.Services.Maps
{
    internal class MapLoadDetails
    {
        public string MapFile { get; }
        public MapGenerationOptions MapGenerationOptions { get; }
        public float? AmbientLightLevel { get; set; }
        public bool HasFogOfWar { get; set; }

        public MapLoadDetails(string mapFile)
        {
            MapFile = mapFile;
        }

        public MapLoadDetails(MapGenerationOptions mapGenerationOptions)
        {
            MapGenerationOptions = mapGenerationOptions;
        }
    }
}
