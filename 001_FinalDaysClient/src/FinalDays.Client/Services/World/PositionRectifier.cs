using System;
using FinalDays.Common.Models;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.MapTiles;
using FinalDays.Common.Services.Logging;
using Microsoft.Xna.Framework;

namespace FinalDays.Client.Services.World
{
    /// <summary>
    /// Keeps moving objects inside the walkable space of the map: an object whose centre has ended up outside the map
    /// or inside a wall is moved to the centre of the nearest open tile. Doors, which hang in their wall, are left alone.
    /// </summary>
    class PositionRectifier
    {
        private const int MaxSearchDistance = 4;

        private readonly Func<IBasicMap> _getMap;
        private readonly string _name;

        public PositionRectifier(Func<IBasicMap> getMap, string name)
        {
            _getMap = getMap;
            _name = name;
        }

        public void CheckAndRectifyPosition(GameObject gameObject)
        {
            IBasicMap map = _getMap();
            if (map?.Tiles == null || gameObject.Body == null || gameObject.Body.IsStatic || !gameObject.IsEnabled ||
                gameObject is Door)
            {
                return;
            }

            Vector2 position = gameObject.Body.Position;
            int x = (int)Math.Floor(position.X);
            int y = (int)Math.Floor(position.Y);
            if (IsOpen(map, x, y))
            {
                return;
            }

            for (int distance = 1; distance <= MaxSearchDistance; distance++)
            {
                Point? best = null;
                float bestDistanceSquared = float.MaxValue;
                for (int ty = y - distance; ty <= y + distance; ty++)
                {
                    for (int tx = x - distance; tx <= x + distance; tx++)
                    {
                        if (Math.Max(Math.Abs(tx - x), Math.Abs(ty - y)) != distance || !IsOpen(map, tx, ty))
                        {
                            continue;
                        }
                        float distanceSquared = Vector2.DistanceSquared(position, new Vector2(tx + 0.5f, ty + 0.5f));
                        if (distanceSquared < bestDistanceSquared)
                        {
                            bestDistanceSquared = distanceSquared;
                            best = new Point(tx, ty);
                        }
                    }
                }
                if (best.HasValue)
                {
                    Vector2 newPosition = new Vector2(best.Value.X + 0.5f, best.Value.Y + 0.5f);
                    Logger.Instance.Debug($"{_name}: moved {gameObject.GetType().Name} #{gameObject.Id} out of a wall, from {position} to {newPosition}");
                    gameObject.Body.SetTransformIgnoreContacts(ref newPosition, gameObject.Body.Rotation);
                    return;
                }
            }
        }

        private static bool IsOpen(IBasicMap map, int x, int y)
        {
            if (x < 0 || y < 0 || x >= map.Width || y >= map.Height)
            {
                return false;
            }
            MapTile tile = map.GetTile(x, y);
            return !(tile is CollidableTile);
        }
    }
}
