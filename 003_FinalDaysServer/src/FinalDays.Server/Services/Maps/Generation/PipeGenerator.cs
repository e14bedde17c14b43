/*
 * Draws pipe tiles on the upper layer of a map's walkable tiles. GeneratePipes runs three passes
 * in a fixed order. The first scan counts walkable tiles, counts those already holding a pipe id,
 * and collects wall-adjacent start points. The plotting loop then draws random pipes from those
 * starts until the piped share reaches the threshold. A final tidy pass rewrites straight pipe
 * tiles according to their neighbours. The scan state is instance fields reset on each call, so
 * one instance must not run two generations at once, and all randomness comes from the
 * MapGenerator's Random.
 */
using System;
using System.Collections.Generic;
using FinalDays.Common.Services.Map;
using Microsoft.Xna.Framework;

namespace FinalDays.Server.Services.Maps.Generation {
    internal class PipeGenerator {
        /// <summary>
        /// Keys are the sets of sides a pipe tile connects to. All six two-side sets, all four
        /// three-side sets and the four-side set are present, so adding one side to any listed set
        /// always finds a key. Single-side sets have no entry.
        /// </summary>
        private static readonly Dictionary<JoinDirection, byte> PipeTileIds = new Dictionary<JoinDirection, byte> {
            [JoinDirection.East | JoinDirection.West] = 50,
            [JoinDirection.North | JoinDirection.South] = 80,
            [JoinDirection.East | JoinDirection.South] = 65,
            [JoinDirection.South | JoinDirection.West] = 66,
            [JoinDirection.North | JoinDirection.East] = 81,
            [JoinDirection.North | JoinDirection.West] = 82,
            [JoinDirection.North | JoinDirection.East | JoinDirection.South | JoinDirection.West] = 48,
            [JoinDirection.East | JoinDirection.South | JoinDirection.West] = 97,
            [JoinDirection.North | JoinDirection.South | JoinDirection.West] = 98,
            [JoinDirection.North | JoinDirection.East | JoinDirection.South] = 113,
            [JoinDirection.North | JoinDirection.East | JoinDirection.West] = 114
        };

        /// <summary>
        /// Base-tile ids that block pipes. IsObstacle also treats any upper tile that is not a pipe
        /// as blocking.
        /// </summary>
        private static readonly HashSet<byte> ObstacleTileIds = new HashSet<byte> {
            131, 132,
            110, 111,
            126, 127,
            142, 143,
            158, 159,
            128, 129
        };

        /// <summary>
        /// Each bit equals 1 &lt;&lt; (int)Direction, which GetJoinDirection relies on, so
        /// reordering either enum breaks the mapping.
        /// </summary>
        [Flags]
        private enum JoinDirection {
            North = 1,
            East = 2,
            South = 4,
            West = 8
        }

        /// <summary>
        /// The order is clockwise, so WrapDirection(d + 1) turns clockwise, d - 1 turns
        /// counterclockwise, and d + 2 reverses.
        /// </summary>
        private enum Direction {
            North,
            East,
            South,
            West
        }

        private readonly MapGenerator _mapGenerator;
        private Random Random => _mapGenerator.Random;

        /// <summary>
        /// Candidate start tiles; each tile a pipe passes through is removed so no later pipe
        /// starts on it.
        /// </summary>
        private readonly List<Point> _availableStarts = new List<Point>();
        /// <summary>
        /// _totalSpaces counts walkable tiles and _usedSpaces counts tiles holding pipes; their
        /// ratio is compared to the threshold.
        /// </summary>
        private int _totalSpaces;
        private int _usedSpaces;

        private readonly List<Direction> _availableDirections = new List<Direction>(4);

        public PipeGenerator(MapGenerator mapGenerator) {
            _mapGenerator = mapGenerator;
        }

        public void GeneratePipes(MapDetail map, float threshold) {
            // A threshold of zero or less leaves the map untouched and skips even the scan.
            if (threshold <= 0) {
                return;
            }

            // The order matters: plotting needs the counts and starts from the scan, and tidying
            // must see the finished pipes.
            PopulateAvailableStarts(map);
            PlotPipes(map, threshold);
            TidyUp(map);
        }

        #region Pipe Generation

        private void PopulateAvailableStarts(MapDetail map) {
            _availableStarts.Clear();
            _totalSpaces = 0;
            _usedSpaces = 0;

            for (int y = 0; y < map.Height; y++) {
                for (int x = 0; x < map.Width; x++) {
                    AddStartIfAvailable(map, x, y);
                }
            }
        }

        private void AddStartIfAvailable(MapDetail map, int x, int y) {
            TileData tile = map.GetTile(x, y);
            if (tile.IsCollidable) {
                return;
            }
            // Collidable tiles count toward neither total, so the threshold is a share of walkable
            // tiles only.
            _totalSpaces++;

            // Tiles that already hold a pipe count as used and are never starts, so existing pipes
            // reduce how much new pipe is drawn.
            if (PipeTileIds.ContainsValue(tile.UpperId)) {
                _usedSpaces++;
                return;
            }

            // A start must touch a wall or the map edge on one of its four sides and must not be
            // an obstacle itself.
            if ((IsWall(map, x - 1, y) || IsWall(map, x + 1, y) || IsWall(map, x, y - 1) || IsWall(map, x, y + 1)) && !IsObstacle(map, x, y)) {
                _availableStarts.Add(new Point(x, y));
            }
        }

        private void PlotPipes(MapDetail map, float threshold) {
            // The ratio is checked only between pipes, so a long pipe can overshoot. For example,
            // with 1000 walkable tiles and a threshold of 0.21, plotting stops once 210 or more
            // tiles are piped, or when no starts remain.
            while (_availableStarts.Count > 0 && (float)_usedSpaces / _totalSpaces < threshold) {
                Point start = _availableStarts[Random.Next(_availableStarts.Count)];
                _availableDirections.Clear();

                // A wall on one side makes the pipe run the opposite way, away from the wall. Each
                // start was added for having at least one such neighbour.
                if (IsWall(map, start.X - 1, start.Y)) {
                    _availableDirections.Add(Direction.East);
                }
                if (IsWall(map, start.X + 1, start.Y)) {
                    _availableDirections.Add(Direction.West);
                }
                if (IsWall(map, start.X, start.Y - 1)) {
                    _availableDirections.Add(Direction.South);
                }
                if (IsWall(map, start.X, start.Y + 1)) {
                    _availableDirections.Add(Direction.North);
                }

                Direction direction = _availableDirections[Random.Next(_availableDirections.Count)];
                PlotPipe(map, start, direction);
            }
        }

        private void PlotPipe(MapDetail map, Point position, Direction direction) {
            // sourceDirection points back at the starting wall. GetNextDirection never turns into
            // it, and AvoidObstacles uses it only as a last resort.
            Direction sourceDirection = GetOppositeDirection(direction);

            do {
                _availableStarts.Remove(position);
                // Reaching an existing pipe joins onto it and ends this pipe; the merged tile is
                // not counted again.
                if (MergeWithExistingPipe(map, position, direction)) {
                    break;
                }

                _usedSpaces++;
                Direction lastDirection = direction;
                direction = GetNextDirection(sourceDirection, lastDirection);
                direction = AvoidObstacles(map, position, direction, lastDirection, sourceDirection);
                // The tile connects the side it was entered from to the side it leaves by. For
                // example, travelling East then turning South joins West (8) and South (4), giving
                // id 66.
                map.ChangeUpperTile(position, PipeTileIds[GetJoinDirection(lastDirection, direction)]);
                position = GetNextPosition(position, direction);
            } while (!IsWall(map, position));
        }

        private bool MergeWithExistingPipe(MapDetail map, Point position, Direction direction) {
            byte tileId = map.GetTile(position).UpperId;
            JoinDirection? joinDirections = GetExistingPipeDirections(tileId);
            if (!joinDirections.HasValue) {
                return false;
            }

            // This adds the side the pipe enters from. For example, an existing East-West tile
            // (50) reached while moving North gains South and becomes 97. If that side is already
            // present, the id stays the same.
            JoinDirection mergedDirections = joinDirections.Value | GetJoinDirection(GetOppositeDirection(direction));
            map.ChangeUpperTile(position, PipeTileIds[mergedDirections]);
            return true;
        }

        private Direction AvoidObstacles(MapDetail map, Point position, Direction direction, Direction lastDirection, Direction sourceDirection) {
            Direction originalDirection = direction;
            Direction reverseDirection = GetOppositeDirection(lastDirection);

            // The loop steps clockwise past blocked tiles, skipping both the way back and the
            // source direction. At most two of the four directions are skipped, so the inner loop
            // always ends.
            while (IsObstacle(map, GetNextPosition(position, direction))) {
                direction = WrapDirection(direction + 1);
                while (direction == reverseDirection || direction == sourceDirection) {
                    direction = WrapDirection(direction + 1);
                }

                // Once a full circle returns to the starting choice, the source direction is tried
                // if it differs from the way back; otherwise the exception propagates out of
                // GeneratePipes.
                if (direction == originalDirection) {
                    if (sourceDirection != reverseDirection && !IsObstacle(map, GetNextPosition(position, sourceDirection))) {
                        return sourceDirection;
                    }
                    throw new Exception("PipeGenerator failed to avoid obstacles!");
                }
            }

            return direction;
        }

        private JoinDirection? GetExistingPipeDirections(byte tileId) {
            // Upper id 0 counts as no upper tile here and in IsObstacle.
            if (tileId == 0) {
                return null;
            }
            foreach (KeyValuePair<JoinDirection, byte> pair in PipeTileIds) {
                if (pair.Value == tileId) {
                    return pair.Key;
                }
            }
            return null;
        }

        private JoinDirection GetJoinDirection(Direction lastDirection, Direction nextDirection) {
            return GetJoinDirection(GetOppositeDirection(lastDirection)) | GetJoinDirection(nextDirection);
        }

        private JoinDirection GetJoinDirection(Direction direction) {
            // North maps to 1, East to 2, South to 4 and West to 8.
            return (JoinDirection)(1 << (int)direction);
        }

        private Direction GetNextDirection(Direction sourceDirection, Direction lastDirection) {
            double val = Random.NextDouble();
            Direction direction = lastDirection;
            // There is a 10% chance of turning counterclockwise, 10% of turning clockwise and 80%
            // of going straight. A turn that would face the source is cancelled and the pipe goes
            // straight.
            if (val < 0.1) {
                direction = WrapDirection(lastDirection - 1);
            }
            else if (val < 0.2) {
                direction = WrapDirection(lastDirection + 1);
            }
            if (direction == sourceDirection) {
                direction = lastDirection;
            }
            return direction;
        }

        private Direction GetOppositeDirection(Direction direction) {
            return WrapDirection(direction + 2);
        }

        private Direction WrapDirection(Direction direction) {
            // Only one step past either end is corrected, which covers the -1, +1 and +2 offsets
            // used here.
            if (direction < 0) {
                return direction + 4;
            }
            if (direction > (Direction.West)) {
                return direction - 4;
            }
            return direction;
        }

        /// <summary>
        /// Point is a struct, so only the copy is changed. North decreases Y and South increases
        /// it.
        /// </summary>
        private Point GetNextPosition(Point position, Direction direction) {
            if (direction == Direction.North) {
                position.Y--;
            }
            else if (direction == Direction.South) {
                position.Y++;
            }
            else if (direction == Direction.West) {
                position.X--;
            }
            else if (direction == Direction.East) {
                position.X++;
            }
            return position;
        }

        private bool IsWall(MapDetail map, Point position) {
            return IsWall(map, position.X, position.Y);
        }

        private bool IsWall(MapDetail map, int x, int y) {
            // Treating off-map positions as walls lets edge tiles become starts and ends pipes at
            // the border.
            if (x < 0 || y < 0 || x >= map.Width || y >= map.Height) {
                return true;
            }
            return map.GetTile(x, y).IsCollidable;
        }

        private bool IsObstacle(MapDetail map, Point position) {
            return IsObstacle(map, position.X, position.Y);
        }

        private bool IsObstacle(MapDetail map, int x, int y) {
            // Off-map positions are not obstacles, so AvoidObstacles lets a pipe head off the map,
            // where PlotPipe's wall check ends it.
            if (x < 0 || y < 0 || x >= map.Width || y >= map.Height) {
                return false;
            }

            TileData tile = map.GetTile(x, y);
            return ObstacleTileIds.Contains(tile.Id) || (tile.UpperId != 0 && !PipeTileIds.ContainsValue(tile.UpperId));
        }

        #endregion Pipe Generation

        #region Pipe Tidying

        /// <summary>
        /// Only straight tiles 50 (East-West) and 80 (North-South) are rewritten. Each flag is true
        /// when that neighbour is off the map or is not one of the ids the check accepts. Rows are
        /// scanned left to right, so a left or top neighbour may already have been rewritten. The
        /// checks accept 49 and 64 but not 67, 51, 83 or 96 on those sides.
        /// </summary>
        private void TidyUp(MapDetail map) {
            for (int y = 0; y < map.Height; y++) {
                for (int x = 0; x < map.Width; x++) {
                    byte upperTileId = map.GetTile(x, y).UpperId;
                    if (upperTileId == 50) {
                        bool hasPipeToLeft = !CanJoinPipeToLeft(map, x, y);
                        bool hasPipeToRight = !CanJoinPipeToRight(map, x, y);

                        // A tile whose neighbours both pass the checks keeps its straight id.
                        if (hasPipeToLeft && hasPipeToRight) {
                            map.ChangeUpperTile(x, y, 67);
                        }
                        else if (hasPipeToLeft) {
                            map.ChangeUpperTile(x, y, 49);
                        }
                        else if (hasPipeToRight) {
                            map.ChangeUpperTile(x, y, 51);
                        }
                    }
                    else if (upperTileId == 80) {
                        bool hasPipeToTop = !CanJoinPipeToTop(map, x, y);
                        bool hasPipeToBottom = !CanJoinPipeToBottom(map, x, y);

                        if (hasPipeToTop && hasPipeToBottom) {
                            map.ChangeUpperTile(x, y, 83);
                        }
                        else if (hasPipeToTop) {
                            map.ChangeUpperTile(x, y, 64);
                        }
                        else if (hasPipeToBottom) {
                            map.ChangeUpperTile(x, y, 96);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// At x = 0 this returns false, which makes the caller's flag true.
        /// </summary>
        private bool CanJoinPipeToLeft(MapDetail map, int x, int y) {
            if (x <= 0) {
                return false;
            }
            byte upperTileId = map.GetTile(x - 1, y).UpperId;
            return upperTileId == 50 || upperTileId == 49;
        }

        private bool CanJoinPipeToRight(MapDetail map, int x, int y) {
            if (x >= map.Width - 1) {
                return false;
            }
            byte upperTileId = map.GetTile(x + 1, y).UpperId;
            return upperTileId == 50 || upperTileId == 51;
        }

        private bool CanJoinPipeToTop(MapDetail map, int x, int y) {
            if (y <= 0) {
                return false;
            }
            byte upperTileId = map.GetTile(x, y - 1).UpperId;
            return upperTileId == 80 || upperTileId == 64;
        }

        private bool CanJoinPipeToBottom(MapDetail map, int x, int y) {
            if (y >= map.Height - 1) {
                return false;
            }
            byte upperTileId = map.GetTile(x, y + 1).UpperId;
            return upperTileId == 80 || upperTileId == 96;
        }

        #endregion Pipe Tidying
    }
}
