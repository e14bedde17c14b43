using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace FinalDays.Server.Services.Maps.Generation.AStar
{
    /// <summary>
    /// A* search over a grid of bytes: 0 is blocked, 1-255 is passable and is the cost of stepping onto that square.
    /// Paths run from the start to the end, both included.
    /// </summary>
    internal class PathFinder
    {
        private const float DiagonalCost = 1.41421356f;
        private const float DirectionChangePenalty = 1f;

        private static readonly Point[] StraightSteps =
        {
            new Point(0, -1), new Point(1, 0), new Point(0, 1), new Point(-1, 0)
        };

        private static readonly Point[] AllSteps =
        {
            new Point(0, -1), new Point(1, 0), new Point(0, 1), new Point(-1, 0),
            new Point(1, -1), new Point(1, 1), new Point(-1, 1), new Point(-1, -1)
        };

        public bool AllowDiagonals { get; set; }

        /// <summary>
        /// Gets or sets whether turning costs extra, which favours straight paths.
        /// </summary>
        public bool PunishDirectionChanges { get; set; }

        private readonly PriorityQueue<int, float> _openNodes = new PriorityQueue<int, float>();
        private readonly List<Point> _ends = new List<Point>();
        private readonly List<Point> _validEnds = new List<Point>();
        private readonly List<Point> _foundPath = new List<Point>();

        private byte[] _grid;
        private int _width;
        private int _height;

        private float[] _costs;
        private int[] _parents;
        private int[] _openedIn;
        private int[] _closedIn;
        private int[] _endIn;
        private int _searchId;

        public void SetGrid(byte[] grid, int width, int height)
        {
            _grid = grid;
            _width = width;
            _height = height;

            int size = width * height;
            if (_costs == null || _costs.Length < size)
            {
                _costs = new float[size];
                _parents = new int[size];
                _openedIn = new int[size];
                _closedIn = new int[size];
                _endIn = new int[size];
                _searchId = 0;
            }
        }

        /// <summary>
        /// Finds the cheapest path from start to end, or returns null when there is none.
        /// </summary>
        public List<PathFinderNode> FindPath(Point start, Point end)
        {
            _ends.Clear();
            _ends.Add(end);
            if (!Search(start, _ends, _foundPath))
            {
                return null;
            }

            var nodes = new List<PathFinderNode>(_foundPath.Count);
            foreach (Point point in _foundPath)
            {
                nodes.Add(new PathFinderNode(point.X, point.Y));
            }
            return nodes;
        }

        public bool TryFindPath(Point start, Point end, List<Point> path)
        {
            _ends.Clear();
            _ends.Add(end);
            return Search(start, _ends, path);
        }

        /// <summary>
        /// Finds the cheapest path from start to whichever of the ends is cheapest to reach.
        /// </summary>
        public bool TryFindPath(Point start, List<Point> ends, List<Point> path)
        {
            return Search(start, ends, path);
        }

        private bool Search(Point start, List<Point> ends, List<Point> path)
        {
            path.Clear();
            _openNodes.Clear();

            if (_grid == null || !IsInside(start.X, start.Y))
            {
                return false;
            }

            _searchId++;

            _validEnds.Clear();
            foreach (Point end in ends)
            {
                if (!IsInside(end.X, end.Y) || _grid[GetIndex(end.X, end.Y)] == 0)
                {
                    continue;
                }
                _endIn[GetIndex(end.X, end.Y)] = _searchId;
                _validEnds.Add(end);
            }

            if (_validEnds.Count == 0)
            {
                return false;
            }

            int startIndex = GetIndex(start.X, start.Y);
            _costs[startIndex] = 0;
            _parents[startIndex] = -1;
            _openedIn[startIndex] = _searchId;
            _openNodes.Enqueue(startIndex, GetHeuristic(start.X, start.Y));

            Point[] steps = AllowDiagonals ? AllSteps : StraightSteps;

            int index;
            float priority;
            while (_openNodes.TryDequeue(out index, out priority))
            {
                if (_closedIn[index] == _searchId)
                {
                    continue;
                }
                _closedIn[index] = _searchId;

                if (_endIn[index] == _searchId)
                {
                    BuildPath(index, path);
                    _openNodes.Clear();
                    return true;
                }

                int x = index % _width;
                int y = index / _width;
                int parent = _parents[index];

                foreach (Point step in steps)
                {
                    int nextX = x + step.X;
                    int nextY = y + step.Y;
                    if (!IsInside(nextX, nextY))
                    {
                        continue;
                    }

                    int nextIndex = GetIndex(nextX, nextY);
                    byte cellCost = _grid[nextIndex];
                    if (cellCost == 0 || _closedIn[nextIndex] == _searchId)
                    {
                        continue;
                    }

                    bool isDiagonal = step.X != 0 && step.Y != 0;
                    if (isDiagonal && (_grid[GetIndex(nextX, y)] == 0 || _grid[GetIndex(x, nextY)] == 0))
                    {
                        // Don't cut corners
                        continue;
                    }

                    float cost = _costs[index] + (isDiagonal ? cellCost * DiagonalCost : cellCost);
                    if (PunishDirectionChanges && parent >= 0
                        && (x - parent % _width != step.X || y - parent / _width != step.Y))
                    {
                        cost += DirectionChangePenalty;
                    }

                    if (_openedIn[nextIndex] == _searchId && cost >= _costs[nextIndex])
                    {
                        continue;
                    }

                    _openedIn[nextIndex] = _searchId;
                    _costs[nextIndex] = cost;
                    _parents[nextIndex] = index;
                    _openNodes.Enqueue(nextIndex, cost + GetHeuristic(nextX, nextY));
                }
            }

            return false;
        }

        /// <summary>
        /// Least possible cost to the nearest end (every square costs at least 1).
        /// </summary>
        private float GetHeuristic(int x, int y)
        {
            float best = float.MaxValue;
            foreach (Point end in _validEnds)
            {
                int dx = Math.Abs(end.X - x);
                int dy = Math.Abs(end.Y - y);
                float distance = AllowDiagonals
                    ? Math.Max(dx, dy) + (DiagonalCost - 1) * Math.Min(dx, dy)
                    : dx + dy;
                if (distance < best)
                {
                    best = distance;
                }
            }
            return best;
        }

        private void BuildPath(int endIndex, List<Point> path)
        {
            for (int index = endIndex; index >= 0; index = _parents[index])
            {
                path.Add(new Point(index % _width, index / _width));
            }
            path.Reverse();
        }

        private bool IsInside(int x, int y)
        {
            return x >= 0 && y >= 0 && x < _width && y < _height;
        }

        private int GetIndex(int x, int y)
        {
            return y * _width + x;
        }
    }
}
