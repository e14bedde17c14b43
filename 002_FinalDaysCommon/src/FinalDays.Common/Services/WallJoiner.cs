using System.Collections.Generic;
using FinalDays.Common.Models;
using FinalDays.Common.Models.MapTiles;

namespace FinalDays.Common.Services
{
    /// <summary>
    /// Chooses each wall tile's id from which of its four neighbours are also walls.
    /// </summary>
    public class WallJoiner
    {
        /// <summary>
        /// Covers all 16 direction combinations, so the lookup in GetWallTileId always finds a key.
        /// The values also define which tile ids count as walls.
        /// </summary>
        private static readonly Dictionary<WallJoinDirections, byte> WallTileIds = new Dictionary<WallJoinDirections, byte>
        {
            { WallJoinDirections.East | WallJoinDirections.South, 64 },
            { WallJoinDirections.South | WallJoinDirections.West, 65 },
            { WallJoinDirections.East, 66 },
            { WallJoinDirections.East | WallJoinDirections.West, 67 },
            { WallJoinDirections.West, 68 },
            { WallJoinDirections.None, 69 },
            { WallJoinDirections.East | WallJoinDirections.South | WallJoinDirections.West, 70 },
            { WallJoinDirections.North | WallJoinDirections.East | WallJoinDirections.West, 71 },
            { WallJoinDirections.North | WallJoinDirections.East, 80 },
            { WallJoinDirections.North | WallJoinDirections.West, 81 },
            { WallJoinDirections.South, 82 },
            { WallJoinDirections.North | WallJoinDirections.South, 83 },
            { WallJoinDirections.North, 84 },
            { WallJoinDirections.North | WallJoinDirections.East | WallJoinDirections.South | WallJoinDirections.West, 85 },
            { WallJoinDirections.North | WallJoinDirections.East | WallJoinDirections.South, 86 },
            { WallJoinDirections.North | WallJoinDirections.South | WallJoinDirections.West, 87 }
        };

        public void JoinWalls(IBasicMap map)
        {
            for (var y = 0; y < map.Height; y++)
            {
                for (var x = 0; x < map.Width; x++) JoinToAdjacentWalls(map, x, y);
            }
        }

        /// <summary>
        /// Neighbours are re-joined too, since their shapes depend on this tile.
        /// </summary>
        public void JoinAdjacentWalls(IBasicMap map, int x, int y)
        {
            JoinToAdjacentWalls(map, x, y);
            if (x > 0) JoinToAdjacentWalls(map, x - 1, y);
            if (y > 0) JoinToAdjacentWalls(map, x, y - 1);
            if (x < map.Width - 1) JoinToAdjacentWalls(map, x + 1, y);
            if (y < map.Height - 1) JoinToAdjacentWalls(map, x, y + 1);
        }

        private void JoinToAdjacentWalls(IBasicMap map, int x, int y)
        {
            var tileIndex = map.GetTileIndex(x, y);
            var tile = map.Tiles[tileIndex];

            // Only update walls, don't change anything else.
            if (!IsWall(tile)) return;

            map.ChangeTileId(tileIndex, GetWallTileId(map, x, y));
        }

        /// <summary>
        /// Tiles beyond the map edge count as non-walls. For example, walls above and to the right
        /// give North|East, which maps to 80.
        /// </summary>
        private byte GetWallTileId(IBasicMap map, int x, int y)
        {
            var wallJoinValue = WallJoinDirections.None;
            if (y > 0 && IsWall(map.GetTile(x, y - 1))) wallJoinValue |= WallJoinDirections.North;
            if (y < map.Height - 1 && IsWall(map.GetTile(x, y + 1))) wallJoinValue |= WallJoinDirections.South;
            if (x > 0 && IsWall(map.GetTile(x - 1, y))) wallJoinValue |= WallJoinDirections.West;
            if (x < map.Width - 1 && IsWall(map.GetTile(x + 1, y))) wallJoinValue |= WallJoinDirections.East;

            return WallTileIds[wallJoinValue];
        }

        private bool IsWall(MapTile tile)
        {
            // Linear search over the 16 values on every check.
            return WallTileIds.ContainsValue(tile.TileId);
        }

        [System.Flags]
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
