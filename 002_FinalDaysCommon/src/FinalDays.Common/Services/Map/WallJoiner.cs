/*
 * Replaces each wall tile's id with the variant that connects to the walls beside it. Walls are
 * recognised by membership in one of two id tables, plain and stone. Each table is keyed by which
 * of the four orthogonal neighbours are walls from the same table. JoinWalls processes the whole
 * map. JoinAdjacentWalls re-evaluates one changed cell and its four neighbours.
 */
using System;
using System.Collections.Generic;
using FinalDays.Common.Models;
using FinalDays.Common.Models.MapTiles;

namespace FinalDays.Common.Services.Map
{
    public class WallJoiner
    {
        private static readonly Dictionary<WallJoinDirections, byte> WallTileIds;
        private static readonly Dictionary<WallJoinDirections, byte> StoneWallTileIds;

        static WallJoiner()
        {
            // Covers all 16 combinations of the four direction flags, so the lookup in
            // GetWallTileId always finds a key.
            WallTileIds = new Dictionary<WallJoinDirections, byte>
            {
                {WallJoinDirections.East | WallJoinDirections.South, 64},
                {WallJoinDirections.South | WallJoinDirections.West, 65},
                {WallJoinDirections.East, 66},
                {WallJoinDirections.East | WallJoinDirections.West, 67},
                {WallJoinDirections.West, 68},
                {WallJoinDirections.None, 69},
                {WallJoinDirections.East | WallJoinDirections.South | WallJoinDirections.West, 70},
                {WallJoinDirections.North | WallJoinDirections.East | WallJoinDirections.West, 71},
                {WallJoinDirections.North | WallJoinDirections.East, 80},
                {WallJoinDirections.North | WallJoinDirections.West, 81},
                {WallJoinDirections.South, 82},
                {WallJoinDirections.North | WallJoinDirections.South, 83},
                {WallJoinDirections.North, 84},
                {WallJoinDirections.North | WallJoinDirections.East | WallJoinDirections.South | WallJoinDirections.West, 85},
                {WallJoinDirections.North | WallJoinDirections.East | WallJoinDirections.South, 86},
                {WallJoinDirections.North | WallJoinDirections.South | WallJoinDirections.West, 87}
            };
            StoneWallTileIds = new Dictionary<WallJoinDirections, byte>();
            foreach (var kvp in WallTileIds)
            {
                // The stone table uses the same keys with each id raised by 96, giving 160-167 and
                // 176-183. Neither table shares any id with the other.
                StoneWallTileIds.Add(kvp.Key, (byte)(kvp.Value + 96));
            }
        }

        public void JoinWalls(IBasicMap map)
        {
            // Cells are rewritten in place while later cells read their neighbours. The order
            // doesn't matter, because a replacement always stays inside the same table and so
            // never changes whether a neighbour counts as a wall.
            for (int row = 0; row < map.Height; row++)
            {
                for (int col = 0; col < map.Width; col++)
                {
                    JoinToAdjacentWalls(map, col, row);
                }
            }
        }

        /// <summary>
        /// Call after the cell at (x, y) changes. Only its four orthogonal neighbours can have
        /// their join directions affected, and the bounds checks keep every call inside the map.
        /// </summary>
        public void JoinAdjacentWalls(IBasicMap map, int x, int y)
        {
            JoinToAdjacentWalls(map, x, y);
            if (x > 0)
            {
                JoinToAdjacentWalls(map, x - 1, y);
            }
            if (y > 0)
            {
                JoinToAdjacentWalls(map, x, y - 1);
            }
            if (x < map.Width - 1)
            {
                JoinToAdjacentWalls(map, x + 1, y);
            }
            if (y < map.Height - 1)
            {
                JoinToAdjacentWalls(map, x, y + 1);
            }
        }

        private void JoinToAdjacentWalls(IBasicMap map, int x, int y)
        {
            int tileIndex = map.GetTileIndex(x, y);
            var tile = map.Tiles[tileIndex];

            // Tiles that are in neither table are left unchanged.
            if (IsWall(tile, StoneWallTileIds))
            {
                map.ChangeTileId(tileIndex, GetWallTileId(map, x, y, StoneWallTileIds));
            }
            else if (IsWall(tile, WallTileIds))
            {
                map.ChangeTileId(tileIndex, GetWallTileId(map, x, y, WallTileIds));
            }
        }

        private byte GetWallTileId(IBasicMap map, int x, int y, Dictionary<WallJoinDirections, byte> joinMap)
        {
            var joinDirections = WallJoinDirections.None;

            // Neighbours outside the map count as not walls. Only walls from the same table join,
            // so plain and stone walls never connect.
            if (y > 0 && IsWall(map.GetTile(x, y - 1), joinMap))
            {
                joinDirections |= WallJoinDirections.North;
            }
            if (y < map.Height - 1 && IsWall(map.GetTile(x, y + 1), joinMap))
            {
                joinDirections |= WallJoinDirections.South;
            }
            if (x > 0 && IsWall(map.GetTile(x - 1, y), joinMap))
            {
                joinDirections |= WallJoinDirections.West;
            }
            if (x < map.Width - 1 && IsWall(map.GetTile(x + 1, y), joinMap))
            {
                joinDirections |= WallJoinDirections.East;
            }

            // Example: walls only to the north and east give North | East, which maps to 80 in the
            // plain table or 176 in the stone table.
            return joinMap[joinDirections];
        }

        private bool IsWall(MapTile tile, Dictionary<WallJoinDirections, byte> joinMap)
        {
            // A linear search over the table's 16 values.
            return joinMap.ContainsValue(tile.TileId);
        }

        /// <summary>
        /// Flags values are combined with | to form the keys of both tables.
        /// </summary>
        [Flags]
        private enum WallJoinDirections
        {
            None = 0,
            North = 1,
            East = 2,
            South = 4,
            West = 8
        }
    }
}
