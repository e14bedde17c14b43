/*
 * Position and size of a sensor area, either given directly or converted to simulation units from
 * a Tiled object by the first constructor before it chains to the second.
 */
using Microsoft.Xna.Framework;
using TiledSharp;

namespace FinalDays.Common.Services.Map
{
    public class SensorDetail
    {
        public Vector2 Position { get; }
        public Vector2 Size { get; }

        public SensorDetail(TmxObject mapObject, TmxMap tmxMap) : this(mapObject.ConvertMapPositionToSimUnits(tmxMap), mapObject.ConvertMapSizeToSimUnits(tmxMap)) {}

        public SensorDetail(Vector2 position, Vector2 size)
        {
            Position = position;
            Size = size;
        }
    }
}
