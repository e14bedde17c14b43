using System;
using System.Collections.Generic;
using System.ComponentModel;
using FinalDays.Common.Extensions;
using FinalDays.Common.Services.Map;

namespace FinalDays.Server.Services.Maps.Generation
{
    class WallGenerator
    {
        private enum Direction
        {
            North = 1,
            East,
            South,
            West,
        }

        private readonly MapGenerator _mapGenerator;

        public WallGenerator(MapGenerator mapGenerator)
        {
            _mapGenerator = mapGenerator;
        }

        public void PlotRandomWall()
        {
            PlotRandomWall(_mapGenerator.AvailableWallPoints, true);
        }

        public void PlotRandomWallInsideRoom(IList<int> availableWallPoints)
        {
            PlotRandomWall(availableWallPoints, false);
        }

        private void PlotRandomWall(IList<int> availableWallPoints, bool hasSeparators)
        {
            // Walls are made from the corners of cells up to the corners of other cells.
            // Therefore there are wallWidth * wallHeight possible points for a wall the end.
            // Each point can only have one wall going through it. If a point already has a wall, 
            // then the number of possible next points is reduced to three depending on that wall.
            // If we reach a point with a wall, that's the end of the wall.

            _mapGenerator.CurrentWallPointId++; // Indicates that we are making a new wall.
            int wallPointIndex = GetRandomUnusedWallPoint(availableWallPoints);

            if (hasSeparators)
                AddWallSeparators(wallPointIndex);

            Direction? direction = null;
            do
            {
                _mapGenerator.UseWallPoint(wallPointIndex);
                direction = GetRandomDirection(direction);
                int nextWallPointIndex = GetNextWallPointIndex(wallPointIndex, direction.Value);
                if (_mapGenerator.UsedWallPoints[nextWallPointIndex] == _mapGenerator.CurrentWallPointId)
                {
                    // We are making a loop which has hit another wall - we don't want that!
                    if (hasSeparators)
                    {
                        // If there's space we can add a connecting point perpendicular to this wall.
                        AddWallSeparators(wallPointIndex);
                        return;
                    }
                    break;
                }
                // Each point saves just one direction (to the previous point). Add the wall in this direction.
                AddWallForWallPoint(wallPointIndex, direction);
                wallPointIndex = nextWallPointIndex;
            } while (!_mapGenerator.IsWallPointUsed(wallPointIndex));
        }

        /// <summary>
        /// Gets an unused wall point which is the first in a wall.
        /// </summary>
        private int GetRandomUnusedWallPoint(IList<int> availableWallPoints)
        {
            return availableWallPoints[_mapGenerator.Random.Next(availableWallPoints.Count)];
        }

        /// <summary>
        /// This method adds little L-shapes which partially coincide with areas where another wall goes just round the corner.
        /// </summary>
        private void AddWallSeparators(int wallPointIndex)
        {
            if (_mapGenerator.IsWallPointUsed(wallPointIndex + 1))
            {
                _mapGenerator.AddWall(wallPointIndex, WallFlags.HorizontalSeparator);
            }
            if (_mapGenerator.IsWallPointUsed(wallPointIndex + _mapGenerator.CellWidth + 1))
            {
                _mapGenerator.AddWall(wallPointIndex, WallFlags.VerticalSeparator);
            }
            if (_mapGenerator.IsWallPointUsed(wallPointIndex - 1))
            {
                _mapGenerator.AddWall(wallPointIndex - 1, WallFlags.HorizontalSeparator);
            }
            if (_mapGenerator.IsWallPointUsed(wallPointIndex - (_mapGenerator.CellWidth + 1)))
            {
                _mapGenerator.AddWall(wallPointIndex - (_mapGenerator.CellWidth + 1), WallFlags.VerticalSeparator);
            }
        }

        /// <summary>
        /// Gets a random valid direction for the wall to continue in.
        /// </summary>
        private Direction GetRandomDirection(Direction? lastDirection)
        {
            // First in pole position is a random direction.
            if (lastDirection == null)
                return (Direction)(_mapGenerator.Random.Next(4) + 1);

            // Otherwise we refer to weighted probabilities of continuing in the last direction, or
            // going left or right 90 degrees - but heavily weighted to continuing in the same direction.
            var luck = _mapGenerator.Random.NextDouble();
            if (luck < 0.5)
                return lastDirection.Value;
            if (luck < 0.7)
                return EnumExtensions.SelectRelative(lastDirection.Value, 1);
            if (luck < 0.9)
                return EnumExtensions.SelectRelative(lastDirection.Value, -1);
            return GetOppositeDirection(lastDirection.Value);
        }

        private Direction GetOppositeDirection(Direction direction)
        {
            switch (direction)
            {
                case Direction.North:
                    return Direction.South;
                case Direction.East:
                    return Direction.West;
                case Direction.South:
                    return Direction.North;
                case Direction.West:
                    return Direction.East;
                default:
                    throw new InvalidEnumArgumentException("direction", (int) direction, typeof (Direction));
            }
        }

        private void AddWallForWallPoint(int wallPointIndex, Direction? direction)
        {
            if (!direction.HasValue)
                return;

            /*
             * Each point in the wall has a direction associated with it - that direction tells us where the previous
             * point came from. Each point can only have one wall going through it, and each point has a reference to
             * to the direction of the previous point. Here we map the direction to the point and tell it which type of
             * wall to add, depending on the angle between the points.
             */
            switch (direction.Value)
            {
                case Direction.North:
                    _mapGenerator.AddWall(wallPointIndex - (_mapGenerator.CellWidth + 1), WallFlags.Vertical);
                    break;
                case Direction.East:
                    _mapGenerator.AddWall(wallPointIndex, WallFlags.Horizontal);
                    break;
                case Direction.South:
                    _mapGenerator.AddWall(wallPointIndex, WallFlags.Vertical);
                    break;
                case Direction.West:
                    _mapGenerator.AddWall(wallPointIndex - 1, WallFlags.Horizontal);
                    break;
            }
        }

        private int GetNextWallPointIndex(int wallPointIndex, Direction direction)
        {
            switch (direction)
            {
                case Direction.North:
                    return wallPointIndex - (_mapGenerator.CellWidth + 1);
                case Direction.East:
                    return wallPointIndex + 1;
                case Direction.South:
                    return wallPointIndex + (_mapGenerator.CellWidth + 1);
                case Direction.West:
                    return wallPointIndex - 1;
                default:
                    throw new InvalidEnumArgumentException("direction", (int)direction, typeof(Direction));
            }
        }
    }
}
