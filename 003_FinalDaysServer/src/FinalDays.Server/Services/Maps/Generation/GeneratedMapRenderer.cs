/*
 * Renders a MapGenerator's cell-level layout into a tile-level MapDetail in which each cell spans
 * 3 by 3 tiles. CreateMap runs fixed stages in order. Prefab tiles are stamped first. Walls,
 * separators and cell floors then fill only tiles that are still blank. Hall regions are
 * flood-filled, pipes are added, and placeholders are scattered last. The _availablePositions list
 * is shared state: prefab Generic placeholders and non-collidable floor tiles are collected into
 * it, room population moves each room's share out of it, and corridor population draws from what
 * remains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FinalDays.Common.Extensions;
using FinalDays.Common.Models;
using FinalDays.Common.Services.Logging;
using FinalDays.Common.Services.Map;
using Microsoft.Xna.Framework;

namespace FinalDays.Server.Services.Maps.Generation
{
    class GeneratedMapRenderer
    {
        private readonly MapGenerator _mapGenerator;
        private readonly PipeGenerator _pipeGenerator;

        /// <summary>
        /// Tile positions that have no collision data and no mapped placeholder data yet.
        /// </summary>
        private readonly List<Vector2> _availablePositions;

        /// <summary>
        /// Set on each CreateMap call; only the corridor densities are read from it.
        /// </summary>
        private MapGenerationOptions _options;

        public GeneratedMapRenderer(MapGenerator mapGenerator)
        {
            _mapGenerator = mapGenerator;
            _pipeGenerator = new PipeGenerator(_mapGenerator);
            _availablePositions = new List<Vector2>();
        }

        public MapDetail CreateMap(MapGenerationOptions options)
        {
            _options = options;
            // The list is filled by the stages below, so positions left over from a previous map
            // would otherwise leak into this one.
            _availablePositions.Clear();

            MapDetail map = CreateEmptyMap(options.MapName);
            // Prefabs go first because the wall and floor pass skips any tile that is no longer
            // blank, so stamped prefab tiles survive it.
            PopulatePrefabs(map);
            PopulateWallsAndBlankFloor(map);
            // Only tiles whose id is still 0 after the cell floors are written get a hall floor
            // here.
            FillFloors(map);
            _pipeGenerator.GeneratePipes(map, _mapGenerator.FloorTheme.PipePercentage);
            // Placeholders come last because the free-position list is complete only once floors
            // have been decided.
            PopulatePlaceholders(map);

            map.AmbientLightLevel = 0.3f;
            // Generator lights are appended after any prefab lights added while stamping prefabs.
            foreach (LightSource light in _mapGenerator.Lights)
                map.Lights.Add(light);

            return map;
        }

        /// <summary>
        /// Blank floor with trailing walls.
        /// </summary>
        private MapDetail CreateEmptyMap(string mapName)
        {
            // One extra tile per axis holds the trailing wall row and column; for example,
            // CellWidth 10 gives 31 tiles, with x = 30 as the closing wall column.
            int width = _mapGenerator.CellWidth * 3 + 1;
            int height = _mapGenerator.CellHeight * 3 + 1;
            return new MapDetail(mapName, width, height);
        }

        private void PopulatePrefabs(MapDetail map)
        {
            foreach (PrefabPlacement prefabPlacement in _mapGenerator.PrefabPlacements)
            {
                PopulatePrefab(map, prefabPlacement);
            }
        }

        private void PopulatePrefab(MapDetail map, PrefabPlacement prefabPlacement)
        {
            for (int y = 0; y < prefabPlacement.Height; y++)
            {
                for (int x = 0; x < prefabPlacement.Width; x++)
                {
                    TileData tile = prefabPlacement.GetTile(x, y);
                    // Ids of zero or below leave the map tile untouched, so it stays blank and is
                    // filled by the wall and floor pass.
                    if (tile.Id <= 0)
                        continue;
                    int mapX = prefabPlacement.Position.X + x;
                    int mapY = prefabPlacement.Position.Y + y;
                    map.SetTile(mapX, mapY, tile);
                }
            }

            // Prefab placeholder positions are relative to the prefab, so the placement position
            // is added. Generic ones become free positions for later random crates and enemies
            // instead of fixed placeholders.
            Vector2 offset = prefabPlacement.Position.ToVector2();
            IEnumerable<MapPlaceholderType> placeholderTypes =
                prefabPlacement.Prefab.Placeholders.Select(kvp => kvp.Key);
            foreach (MapPlaceholderType placeholderType in placeholderTypes)
            {
                foreach (Vector2 placeholderPosition in prefabPlacement.GetPlaceholders(placeholderType))
                {
                    if (placeholderType == MapPlaceholderType.Generic)
                        _availablePositions.Add(offset + placeholderPosition);
                    else
                        map.Placeholders[placeholderType].Add(offset + placeholderPosition);
                }
            }

            foreach (LightSource light in prefabPlacement.GetPlacedLights())
                map.Lights.Add(light);

            foreach (SensorDetail sensor in prefabPlacement.GetPlacedSensors())
                map.Sensors.Add(sensor);
        }

        private void PopulateWallsAndBlankFloor(MapDetail map)
        {
            // i tracks the row-major tile index; starting at -1 and incrementing first makes the
            // first tile index 0, matching Tiles stored row by row, Width tiles per row.
            int i = -1;
            for (int y = 0; y < map.Height; y++)
            {
                for (int x = 0; x < map.Width; x++)
                {
                    i++;
                    TileData tile = map.Tiles[i];
                    // Non-blank tiles came from prefabs and are kept.
                    if (!tile.IsBlank)
                        continue;

                    if (IsMapTileWall(x, y))
                    {
                        // Walls take precedence over separators and floors; wall tiles get the
                        // fixed id 69 and never become free positions.
                        map.Tiles[i] = new TileData(69, 0, false);
                        continue;
                    }

                    WallFlags separator = GetMapTileWallSeparator(x, y);
                    if (separator != WallFlags.None)
                    {
                        // Vertical separators get id 131, horizontal ones 132.
                        byte tileId = (byte) (separator.HasFlag(WallFlags.VerticalSeparator) ? 131 : 132);
                        map.Tiles[i] = new TileData(tileId, 0, false);
                        continue;
                    }

                    map.Tiles[i] = new TileData(GetFloorTile(x, y), 0, false);
                    // Only non-collidable floor tiles become candidates for crates and enemies.
                    if (!map.Tiles[i].IsCollidable)
                        _availablePositions.Add(new Vector2(x, y));
                }
            }
        }

        private bool IsMapTileWall(int x, int y)
        {
            // A tile whose x or y is a multiple of 3 lies on its cell's left column or top row. On
            // the trailing column or row, cellX or cellY equals the cell count, so the wall grid
            // is read one past the last cell.
            var isY = (y % 3 == 0);
            var isX = (x % 3 == 0);
            var cellX = (x / 3);
            var cellY = (y / 3);
            WallFlags wall = _mapGenerator.Walls[_mapGenerator.GetWallIndex(cellX, cellY)];
            if (isY && wall.HasFlag(WallFlags.Horizontal))
                return true;
            if (isX && wall.HasFlag(WallFlags.Vertical))
                return true;
            // A corner tile can still become wall when a neighbour's wall ends on it: the left
            // cell's top wall or the upper cell's left wall. For x = 6, y = 3, the left cell (1,
            // 1) covers tiles 3 to 5 of row 3, and its Horizontal flag also closes tile 6.
            if (isY && isX)
            {
                if (wall.HasFlag(WallFlags.HorizontalSeparator) || wall.HasFlag(WallFlags.VerticalSeparator))
                    return true;
                if (cellX > 0)
                {
                    WallFlags leftWall = _mapGenerator.Walls[_mapGenerator.GetWallIndex(cellX - 1, cellY)];
                    if (leftWall.HasFlag(WallFlags.Horizontal) || leftWall.HasFlag(WallFlags.HorizontalSeparator))
                        return true;
                }
                if (cellY > 0)
                {
                    WallFlags topWall = _mapGenerator.Walls[_mapGenerator.GetWallIndex(cellX, cellY - 1)];
                    if (topWall.HasFlag(WallFlags.Vertical) || topWall.HasFlag(WallFlags.VerticalSeparator))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Wall separators appear in the middle of an otherwise empty wall tile. These are just for visual / aesthetics
        /// purposes to add more differentiation between the walls.
        /// </summary>
        private WallFlags GetMapTileWallSeparator(int x, int y)
        {
            var isY = (y % 3 == 0);
            var isX = (x % 3 == 0);
            int cellX = (x /3);
            int cellY = (y / 3);
            WallFlags wall = _mapGenerator.Walls[_mapGenerator.GetWallIndex(cellX, cellY)];
            // Only edge tiles away from the corner are marked; corners of a cell with a separator
            // flag are already walls in IsMapTileWall, which runs first.
            if (isY && !isX && wall.HasFlag(WallFlags.HorizontalSeparator))
                return WallFlags.HorizontalSeparator;
            if (isX && !isY && wall.HasFlag(WallFlags.VerticalSeparator))
                return WallFlags.VerticalSeparator;
            return WallFlags.None;
        }

        /// <summary>
        /// Floor tile just refers to the tile of the underlying cell
        /// </summary>
        private byte GetFloorTile(int x, int y)
        {
            // The trailing row and column fall one cell past the grid, so the cell is clamped;
            // with CellWidth 10, x = 30 gives cell 10, which is read as cell 9.
            int cellIndex = _mapGenerator.GetCellIndex(Math.Min(x / 3, _mapGenerator.CellWidth - 1),
                Math.Min(y / 3, _mapGenerator.CellHeight - 1));
            return _mapGenerator.Floors[cellIndex];
        }

        private void FillFloors(MapDetail map)
        {
            byte[] hallFloorTiles = _mapGenerator.FloorTheme.HallFloorTiles;
            // Starting at 1 and stepping by 3 visits one interior tile of each cell and skips the
            // wall row and column.
            for (int y = 1; y < map.Height - 1; y += 3)
            {
                for (int x = 1; x < map.Width - 1; x += 3)
                {
                    // A nonzero id means the tile has a cell floor or a prefab tile, or an earlier
                    // fill in this loop already reached it, so each connected id-0 region gets a
                    // single random hall tile.
                    if (map.GetTile(x, y).Id != 0)
                        continue;
                    FillTiles(map, x, y, hallFloorTiles[_mapGenerator.Random.Next(hallFloorTiles.Length)], FillDirections.All);
                }
            }
        }

        [Flags]
        private enum FillDirections
        {
            Up = 1, Down = 2, Left = 4, Right = 8,
            All = Up | Down | Left | Right
        }

        /// <summary>
        /// Recursive flood fill over id-0 tiles; it stops at any nonzero tile or at the map edge.
        /// </summary>
        private void FillTiles(MapDetail map, int x, int y, byte tileId, FillDirections directions = FillDirections.All)
        {
            TileData tile = map.GetTile(x, y);
            if (tile.Id != 0)
                return;

            // UpperId is kept; only the base id is replaced.
            map.SetTile(x, y, new TileData(tileId, tile.UpperId, false));

            // Each step drops the direction it came from, since that tile was just set and would
            // return at once; the other three directions still reach every connected id-0 tile.
            if (directions.HasFlag(FillDirections.Up) && y > 0)
                FillTiles(map, x, y - 1, tileId, FillDirections.Up | FillDirections.Left | FillDirections.Right);
            if (directions.HasFlag(FillDirections.Down) && y < map.Height - 1)
                FillTiles(map, x, y + 1, tileId, FillDirections.Down | FillDirections.Left | FillDirections.Right);
            if (directions.HasFlag(FillDirections.Left) && x > 0)
                FillTiles(map, x - 1, y, tileId, FillDirections.Up | FillDirections.Down | FillDirections.Left);
            if (directions.HasFlag(FillDirections.Right) && x < map.Width - 1)
                FillTiles(map, x + 1, y, tileId, FillDirections.Up | FillDirections.Down | FillDirections.Right);
        }

        /// <summary>
        /// Fixed placeholders come first, then rooms take their free positions out of the shared
        /// list, leaving corridors only the positions outside non-prefab rooms.
        /// </summary>
        private void PopulatePlaceholders(MapDetail map)
        {
            PopulateExistingPlaceholders(map);
            PopulateRoomPlaceholders(map);
            PopulateCorridorPlaceholders(map);
        }

        private void PopulateExistingPlaceholders(MapDetail map)
        {
            foreach (KeyValuePair<MapPlaceholderType, IList<Vector2>> placeholder in _mapGenerator.Placeholders)
            {
                foreach (Vector2 position in placeholder.Value)
                    map.Placeholders[placeholder.Key].Add(position);
            }
        }

        private void PopulateRoomPlaceholders(MapDetail map)
        {
            var availablePositions = new List<Vector2>();
            List<Vector2> availableEnemyPositions = null;

            // Prefab rooms are skipped, so free positions inside them stay in the shared list for
            // corridor population.
            foreach (Room room in _mapGenerator.Rooms.Where(r => !r.IsPrefab))
            {
                availablePositions.Clear();
                // Moves every free position inside the room from the shared list into the room's
                // own list, so corridor population cannot reuse them.
                _availablePositions.RemoveAndAct(
                    p => room.Area.Contains(p),
                    p => availablePositions.Add(p));

                // The count is taken before crates consume positions, so each density is a
                // fraction of the room's full free count. For 40 positions, CrateDensity 0.1
                // truncates to 4 crates, and EnemyDensity 0.25 gives 10 enemies drawn from the 36
                // positions left.
                int roomAvailablePositionCount = availablePositions.Count;
                RandomlyPopulatePlaceholders(map, MapPlaceholderType.Crate,
                    (int) (room.CrateDensity*roomAvailablePositionCount), availablePositions);

                if (room.SpecialEnemyDensity > 0)
                {
                    // RandomlyPopulatePlaceholders indexes the dictionary directly, so enemy
                    // placeholder lists are created here on demand.
                    if (!map.Placeholders.ContainsKey(room.SpecialEnemyPlaceholder))
                        map.Placeholders[room.SpecialEnemyPlaceholder] = new List<Vector2>();
                    if (availableEnemyPositions == null)
                        availableEnemyPositions = new List<Vector2>();
                    // Special enemies draw from a separate list, so their picks remove entries
                    // from that list and not from availablePositions, which regular enemies use
                    // next.
                    availableEnemyPositions.RepopulateWith(availablePositions);
                    RandomlyPopulatePlaceholders(map, room.SpecialEnemyPlaceholder,
                        (int) (room.SpecialEnemyDensity * roomAvailablePositionCount), availableEnemyPositions);
                }

                if (room.EnemyDensity > 0)
                {
                    if (!map.Placeholders.ContainsKey(room.EnemyPlaceholder))
                        map.Placeholders[room.EnemyPlaceholder] = new List<Vector2>();
                    RandomlyPopulatePlaceholders(map, room.EnemyPlaceholder,
                        (int) (room.EnemyDensity*roomAvailablePositionCount), availablePositions);
                }
            }
        }

        private void PopulateCorridorPlaceholders(MapDetail map)
        {
            // The count is taken once before crates are placed, so both densities apply to the
            // same total of positions outside non-prefab rooms.
            int availableCount = _availablePositions.Count;
            RandomlyPopulatePlaceholders(map, MapPlaceholderType.Crate,
                (int) (_options.CorridorItemDensity*availableCount));
            RandomlyPopulatePlaceholders(map, MapPlaceholderType.Enemy,
                (int) (_options.CorridorEnemyDensity*availableCount));
        }

        private void RandomlyPopulatePlaceholders(MapDetail map, MapPlaceholderType type, int targetCount)
        {
            RandomlyPopulatePlaceholders(map, type, targetCount, _availablePositions);
        }

        /// <summary>
        /// Draws targetCount positions at random and removes each from the given list, so no later
        /// call on that list can pick it again; a count of zero or less adds nothing.
        /// </summary>
        private void RandomlyPopulatePlaceholders(MapDetail map, MapPlaceholderType type, int targetCount,
            List<Vector2> availablePositions)
        {
            List<Vector2> positions = map.Placeholders[type];

            for (; targetCount > 0; targetCount--)
            {
                // When the list runs dry, the remaining count is logged and placement stops early
                // instead of failing.
                if (availablePositions.Count <= 0)
                {
                    Logger.Instance.Warn(String.Format("Ran out of positions for {0} placeholder! ({1} remaining)",
                        type, targetCount));
                    return;
                }
                int index = _mapGenerator.Random.Next(availablePositions.Count);
                positions.Add(availablePositions[index]);
                availablePositions.RemoveAt(index);
            }
        }
    }
}
