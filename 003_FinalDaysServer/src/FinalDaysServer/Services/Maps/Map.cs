/*
 * Holds a sensor's position and size, converted once at construction from a Tiled map object into
 * simulation units using the map's dimensions.
 */
using Microsoft.Xna.Framework;
using TiledSharp;

namespace FinalDays.Server.Services.Maps
{
    public class SensorDetail
    {
        public Vector2 Position { get; }
        public Vector2 Size { get; }

        public SensorDetail(TmxObject mapObject, TmxMap tmxMap)
        {
            Position = Map.ConvertMapPositionToSimUnits(mapObject, tmxMap);
            Size = Map.ConvertMapSizeToSimUnits(mapObject, tmxMap);
        }
    }
}
