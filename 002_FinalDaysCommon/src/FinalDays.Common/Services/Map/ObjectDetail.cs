/*
 * Turns a Tiled map object into a typed object placement. TryCreate accepts only tile objects
 * whose gid is a defined MapObjectType value, converting the position to simulation units and the
 * rotation to radians. Because the constructor is private, TryCreate is the only way to build one.
 */
using System;
using FinalDays.Common.Helpers;
using Microsoft.Xna.Framework;
using TiledSharp;

namespace FinalDays.Common.Services.Map
{
    public class ObjectDetail
    {
        public MapObjectType Type { get; }
        public Vector2 Position { get; }
        public float Rotation { get; }

        private ObjectDetail(MapObjectType type, Vector2 position, float rotation)
        {
            Type = type;
            Position = position;
            Rotation = rotation;
        }

        public static bool TryCreate(TmxObject tmxObject, TmxMap tmxMap, out ObjectDetail objectDetail)
        {
            objectDetail = null;

            if (tmxObject.Tile == null)
                return false;

            if (!Enum.IsDefined(typeof(MapObjectType), tmxObject.Tile.Gid))
                return false;

            // Tiled gives the rotation in degrees, so it is converted here: 90 becomes about
            // 1.5708 radians.
            objectDetail = new ObjectDetail((MapObjectType)tmxObject.Tile.Gid, tmxObject.ConvertMapPositionToSimUnits(tmxMap), (float)(tmxObject.Rotation * (Math.PI / 180)));
            return true;
        }
    }
}
