/*
 * Keeps a byte cost grid for the A* path finder. Physics tiles are 0 (impassable), open tiles are
 * 1, and values of 2 to 255 mark crowding from enemies and physics objects. Initialise must run
 * after each map load and before any query. Path and cell queries rebuild the crowding weights
 * lazily, only once the grid is more than a given number of server updates old. The array handed
 * to SetGrid is later changed in place without calling SetGrid again.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.MapTiles;
using FinalDays.Server.Models.GameObjects;
using FinalDays.Server.Services.Maps.Generation.AStar;
using FinalDays.Server.Services.Server;

namespace FinalDays.Server.Services.Maps
{
    internal class MapPathFinder
    {
        private Map Map => _mapManager.Map;
        /// <summary>
        /// Counts server updates since the last rebuild.
        /// </summary>
        private int GridAge => _server.UpdateCounter - _lastUpdatedAt;

        private readonly GameServer _server;
        private readonly MapManager _mapManager;
        private readonly PathFinder _pathFinder;
        private readonly List<Point> _tempPoints = new List<Point>();

        /// <summary>
        /// Row-major: cell (x, y) is at y * Map.Width + x. It is reused across maps while it is
        /// large enough, so it may be longer than the tile count.
        /// </summary>
        private byte[] _pathFinderGrid;
        private int _lastUpdatedAt;

        private const int DefaultMaxGridAge = 11; // Approx 0.20s

        public MapPathFinder(GameServer server, MapManager mapManager)
        {
            _server = server;
            _mapManager = mapManager;

            _pathFinder = new PathFinder
            {
                AllowDiagonals = true,
                PunishDirectionChanges = false
            };
        }

        public void Initialise()
        {
            var pathFinderGridLength = Map.Tiles.Length;
            if (_pathFinderGrid == null || _pathFinderGrid.Length < pathFinderGridLength)
                _pathFinderGrid = new byte[pathFinderGridLength];
            
            // Clean grid of non-enemy obstacles (walls, gates, etc)
            // Use values 0-1 initially for that
            for (var i = 0; i < pathFinderGridLength; i++)
                _pathFinderGrid[i] = (byte)(Map.Tiles[i] is PhysicsTile ? 0 : 1);

            _pathFinder.SetGrid(_pathFinderGrid, Map.Width, Map.Height);
            // Backdating by 11 makes GridAge equal 11 right away. With the default limit, the
            // first rebuild happens one update later. A caller passing 10 or less triggers it
            // immediately.
            _lastUpdatedAt = _server.UpdateCounter - DefaultMaxGridAge;
        }

        private void UpdateGrid(int maxGridAge = -1)
        {
            // A negative value means the default. Passing 0 still rebuilds at most once per server
            // update, because an age of 0 returns early.
            if (maxGridAge < 0)
                maxGridAge = DefaultMaxGridAge;

            if (GridAge <= maxGridAge) // Grid isn't old enough to update
                return;

            // Reset all values >1 to 1 (Preserve 0-1 as they are walls etc)
            var pathFinderGridLength = Map.Tiles.Length;
            // Only values above 1 are reset, so walls stay 0 and cells opened by ClearCell stay 1
            // across rebuilds.
            for (var i = 0; i < pathFinderGridLength; i++)
            {
                if (_pathFinderGrid[i] > 1)
                    _pathFinderGrid[i] = 1;
            }

            foreach (var gameObject in _server.GameObjects)
            {
                if (!gameObject.IsEnabled)
                    continue;

                // Only objects whose first fixture is in category 3 or 6 add weight.
                if ((gameObject.Body.FixtureList[0].CollisionCategories & (FarseerPhysics.Dynamics.Category.Cat3 | FarseerPhysics.Dynamics.Category.Cat6)) == 0)
                    continue;

                if (gameObject is ServerEnemy enemy)
                    AddEnemyToGrid(enemy);
                else // Other physics-enabled objects i.e. boxes, etc. Just mind the center
                    AddObjectToGrid(gameObject);
            }

            _lastUpdatedAt = _server.UpdateCounter;
        }

        private void AddEnemyToGrid(ServerEnemy enemy)
        {
            // Roughly adjust for forthcoming movement (Big bloaters like to be aggressive)
            var radius = enemy.NpcDetail.Radius + 1;
            // Give penalty if the object is a bloater
            var maxUnitValue = 0.5f + 0.5f * Math.Min(enemy.Body.Mass / 4, 1);

            AddObjectToGrid(enemy, radius, maxUnitValue);
        }

        private void AddObjectToGrid(GameObject gameObject)
        {
            // Assume a radius of 0.5 (e.g. boxes)
            var radius = 0.5f;
            // Mass 4 gives 0.5; mass 8 or more saturates at 1.
            var maxUnitValue = Math.Min(gameObject.Body.Mass / 8, 1);
            AddObjectToGrid(gameObject, radius, maxUnitValue);
        }

        /// <summary>
        /// Spreads weight over a square of side 2 * radius around the shifted body position. Each
        /// tile gets its overlapped area times maxUnitValue. For example, a body at (3, 3) with
        /// radius 0.5 covers tile (3, 3) fully. Tile (4, 4) is also visited, but with zero overlap,
        /// so its value is unchanged.
        /// </summary>
        private void AddObjectToGrid(GameObject gameObject, float radius, float maxUnitValue)
        {
            var objectPosition = gameObject.Body.Position + new Vector2(0.5f, 0.5f); // Account for player centering
            var minBoundPos = new Vector2(objectPosition.X - radius, objectPosition.Y - radius);
            var maxBoundPos = new Vector2(objectPosition.X + radius, objectPosition.Y + radius);

            var left = Math.Max((int)minBoundPos.X, 0);
            var top = Math.Max((int)minBoundPos.Y, 0);
            var right = Math.Min((int)maxBoundPos.X, Map.Width - 1);
            var bottom = Math.Min((int)maxBoundPos.Y, Map.Height - 1);
            for (var y = top; y <= bottom; y++)
            {
                for (var x = left; x <= right; x++)
                {
                    var gridValue = InternalGetCell(x, y);
                    // Skipping 0 also keeps CombineCellValues from seeing a value below 1.
                    if (gridValue == 0) // Can't path through (impassable) - Must have been closed off deliberately like that
                        continue;

                    var tileInsideWidth = Math.Min(x + 1, maxBoundPos.X) - Math.Max(x, minBoundPos.X);
                    var tileInsideHeight = Math.Min(y + 1, maxBoundPos.Y) - Math.Max(y, minBoundPos.Y);
                    var tileInsideArea = (tileInsideWidth * tileInsideHeight) * maxUnitValue;

                    SetCell(x, y, CombineCellValues(gridValue, tileInsideArea));
                }
            }
        }

        /// <summary>
        /// Maps the byte back to 0..1, then adds the new weight scaled by the remaining headroom,
        /// so the result never passes 255 while unitValue stays within 0..1. For example, 128
        /// becomes 0.5; adding 0.5 gives 0.75, which is 191.5 and rounds to 192.
        /// </summary>
        private byte CombineCellValues(byte existingValue, float unitValue)
        {
            // Combine values while preserving previous value (if applicable)

            // Regenerate the 0-1 value
            var existingUnitValue = (existingValue - 1) / 254f;

            // Add together as much of new value as possible while preserving previously added weight (existing value)
            var combinedUnitValue = ((1 - existingUnitValue) * unitValue) + existingUnitValue;

            // Revert back to byte range (1-255)
            return Convert.ToByte(1 + (combinedUnitValue * 254));
        }

        /// <summary>
        /// Forces the passable value even on a wall cell, and a rebuild will not undo it.
        /// </summary>
        public void ClearCell(int x, int y)
        {
            // Assume default 'passable' value (1)
            SetCell(x, y, 1);
        }

        private void SetCell(int x, int y, byte value)
        {
            _pathFinderGrid[(y * Map.Width) + x] = value;
        }

        public byte GetCell(Point position)
        {
            return GetCell(position.X, position.Y);
        }

        /// <summary>
        /// Triggers a rebuild at the default age. The rebuild itself uses InternalGetCell, so it
        /// does not call back into UpdateGrid.
        /// </summary>
        public byte GetCell(int x, int y)
        {
            UpdateGrid();
            return InternalGetCell(x, y);
        }

        private byte InternalGetCell(int x, int y)
        {
            return _pathFinderGrid[(y * Map.Width) + x];
        }

        /// <summary>
        /// maxGridAge lets a caller demand a fresher grid than the default allows.
        /// </summary>
        public bool TryFindPath(Vector2 start, Vector2 end, List<Point> path, int maxGridAge = -1)
        {
            UpdateGrid(maxGridAge);
            return _pathFinder.TryFindPath(GetTilePosition(start), GetTilePosition(end), path);
        }

        public bool TryFindPath(Vector2 start, List<Vector2> ends, List<Point> path, int maxGridAge = -1)
        {
            UpdateGrid(maxGridAge);

            // A shared buffer, refilled on every call to avoid allocating.
            _tempPoints.Clear();
            foreach (var end in ends)
                _tempPoints.Add(GetTilePosition(end));

            return _pathFinder.TryFindPath(GetTilePosition(start), _tempPoints, path);
        }

        /// <summary>
        /// Rounds to the nearest tile for non-negative positions, so (2.6, 1.4) becomes (3, 1).
        /// </summary>
        public static Point GetTilePosition(Vector2 position)
        {
            return new Point((int)(position.X + 0.5f), (int)(position.Y + 0.5f));
        }
    }
}
