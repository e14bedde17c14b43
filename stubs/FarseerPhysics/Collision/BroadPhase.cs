// Replacement for Farseer's broad phase, written for Final Days from the game's calls: a uniform grid
// of cells holding each fixture's enlarged bounding box, used to find candidate pairs, to answer
// box queries and to walk rays cell by cell.
using System;
using System.Collections.Generic;
using FarseerPhysics.Common;
using FarseerPhysics.Dynamics;
using Microsoft.Xna.Framework;

namespace FarseerPhysics.Collision
{
    /// <summary>A fixture's entry in the grid.</summary>
    internal sealed class FixtureProxy
    {
        public Fixture Fixture;
        public AABB FatAABB;
        public int MinX, MinY, MaxX, MaxY;
        public int Stamp;
        public bool IsMoved;
    }

    internal sealed class BroadPhase
    {
        private const float CellSize = 2f;

        private readonly Dictionary<long, List<FixtureProxy>> _cells = new Dictionary<long, List<FixtureProxy>>();
        private readonly List<FixtureProxy> _moved = new List<FixtureProxy>();
        private readonly Stack<List<FixtureProxy>> _buffers = new Stack<List<FixtureProxy>>();
        private int _stamp;

        // Candidates are gathered into a buffer before calling back, as callbacks may add or remove bodies
        // (or query again).
        private List<FixtureProxy> RentBuffer() => _buffers.Count > 0 ? _buffers.Pop() : new List<FixtureProxy>();

        private void ReturnBuffer(List<FixtureProxy> buffer)
        {
            buffer.Clear();
            _buffers.Push(buffer);
        }

        private static long Key(int x, int y) => ((long)x << 32) | (uint)y;

        private static int Cell(float coordinate) => (int)MathF.Floor(coordinate / CellSize);

        public void Add(FixtureProxy proxy, ref AABB aabb)
        {
            proxy.FatAABB = aabb.Expanded(Settings.AabbMargin);
            proxy.MinX = Cell(proxy.FatAABB.LowerBound.X);
            proxy.MinY = Cell(proxy.FatAABB.LowerBound.Y);
            proxy.MaxX = Cell(proxy.FatAABB.UpperBound.X);
            proxy.MaxY = Cell(proxy.FatAABB.UpperBound.Y);
            for (int x = proxy.MinX; x <= proxy.MaxX; x++)
            {
                for (int y = proxy.MinY; y <= proxy.MaxY; y++)
                {
                    long key = Key(x, y);
                    if (!_cells.TryGetValue(key, out var list))
                        _cells[key] = list = new List<FixtureProxy>(4);
                    list.Add(proxy);
                }
            }
            MarkMoved(proxy);
        }

        public void Remove(FixtureProxy proxy)
        {
            for (int x = proxy.MinX; x <= proxy.MaxX; x++)
            {
                for (int y = proxy.MinY; y <= proxy.MaxY; y++)
                {
                    long key = Key(x, y);
                    if (_cells.TryGetValue(key, out var list))
                    {
                        list.Remove(proxy);
                        if (list.Count == 0)
                            _cells.Remove(key);
                    }
                }
            }
            if (proxy.IsMoved)
            {
                _moved.Remove(proxy);
                proxy.IsMoved = false;
            }
        }

        /// <summary>Re-files the proxy when its tight box has left its enlarged box.</summary>
        public void Update(FixtureProxy proxy, ref AABB aabb)
        {
            if (proxy.FatAABB.Contains(ref aabb))
                return;
            Remove(proxy);
            Add(proxy, ref aabb);
        }

        public void MarkMoved(FixtureProxy proxy)
        {
            if (proxy.IsMoved)
                return;
            proxy.IsMoved = true;
            _moved.Add(proxy);
        }

        public void Clear()
        {
            _cells.Clear();
            _moved.Clear();
        }

        /// <summary>Calls back with each proxy pair (moved proxy, other proxy) whose enlarged boxes overlap.</summary>
        public void UpdatePairs(Action<Fixture, Fixture> addPair)
        {
            var moved = _moved.ToArray();
            _moved.Clear();
            foreach (var proxy in moved)
            {
                proxy.IsMoved = false;
                int stamp = ++_stamp;
                proxy.Stamp = stamp;
                for (int x = proxy.MinX; x <= proxy.MaxX; x++)
                {
                    for (int y = proxy.MinY; y <= proxy.MaxY; y++)
                    {
                        if (!_cells.TryGetValue(Key(x, y), out var list))
                            continue;
                        for (int i = 0; i < list.Count; i++)
                        {
                            var other = list[i];
                            if (other.Stamp == stamp)
                                continue;
                            other.Stamp = stamp;
                            if (AABB.TestOverlap(ref proxy.FatAABB, ref other.FatAABB))
                                addPair(proxy.Fixture, other.Fixture);
                        }
                    }
                }
            }
        }

        /// <summary>Calls back with each proxy whose enlarged box overlaps the area, until the callback returns false.</summary>
        public void Query(ref AABB area, Func<FixtureProxy, bool> callback)
        {
            int minX = Cell(area.LowerBound.X), minY = Cell(area.LowerBound.Y);
            int maxX = Cell(area.UpperBound.X), maxY = Cell(area.UpperBound.Y);
            int stamp = ++_stamp;
            var candidates = RentBuffer();

            // A huge area with few occupied cells: scanning the occupied cells is cheaper.
            if ((long)(maxX - minX + 1) * (maxY - minY + 1) > _cells.Count)
            {
                foreach (var pair in _cells)
                {
                    int x = (int)(pair.Key >> 32), y = (int)(uint)pair.Key;
                    if (x >= minX && x <= maxX && y >= minY && y <= maxY)
                        Gather(pair.Value, ref area, stamp, candidates);
                }
            }
            else
            {
                for (int x = minX; x <= maxX; x++)
                    for (int y = minY; y <= maxY; y++)
                        if (_cells.TryGetValue(Key(x, y), out var list))
                            Gather(list, ref area, stamp, candidates);
            }

            foreach (var proxy in candidates)
                if (!callback(proxy))
                    break;
            ReturnBuffer(candidates);
        }

        private static void Gather(List<FixtureProxy> list, ref AABB area, int stamp, List<FixtureProxy> candidates)
        {
            foreach (var proxy in list)
            {
                if (proxy.Stamp == stamp)
                    continue;
                proxy.Stamp = stamp;
                if (AABB.TestOverlap(ref area, ref proxy.FatAABB))
                    candidates.Add(proxy);
            }
        }

        /// <summary>
        /// Walks the cells along the segment in order, calling back with each proxy met. The callback gets the
        /// current maximum fraction and returns the new one (0 stops the walk).
        /// </summary>
        public void RayCast(Vector2 point1, Vector2 point2, Func<FixtureProxy, float, float> callback)
        {
            int stamp = ++_stamp;
            float maxFraction = 1;
            Vector2 d = point2 - point1;

            int x = Cell(point1.X), y = Cell(point1.Y);
            int endX = Cell(point2.X), endY = Cell(point2.Y);
            int stepX = Math.Sign(d.X), stepY = Math.Sign(d.Y);

            // Fractions along the ray at which the next vertical / horizontal cell border is crossed.
            float deltaX = stepX != 0 ? CellSize / Math.Abs(d.X) : float.MaxValue;
            float deltaY = stepY != 0 ? CellSize / Math.Abs(d.Y) : float.MaxValue;
            float nextX = stepX > 0 ? ((x + 1) * CellSize - point1.X) / d.X
                : stepX < 0 ? (x * CellSize - point1.X) / d.X : float.MaxValue;
            float nextY = stepY > 0 ? ((y + 1) * CellSize - point1.Y) / d.Y
                : stepY < 0 ? (y * CellSize - point1.Y) / d.Y : float.MaxValue;
            float cellEntry = 0;

            int guard = Math.Abs(endX - x) + Math.Abs(endY - y) + 2;
            while (guard-- > 0)
            {
                if (cellEntry > maxFraction)
                    return;

                if (_cells.TryGetValue(Key(x, y), out var list))
                {
                    var candidates = RentBuffer();
                    foreach (var proxy in list)
                    {
                        if (proxy.Stamp == stamp)
                            continue;
                        proxy.Stamp = stamp;
                        candidates.Add(proxy);
                    }
                    foreach (var proxy in candidates)
                    {
                        maxFraction = callback(proxy, maxFraction);
                        if (maxFraction <= 0)
                            break;
                    }
                    ReturnBuffer(candidates);
                    if (maxFraction <= 0)
                        return;
                }

                if (x == endX && y == endY)
                    return;

                bool stepAlongX = y == endY || (x != endX && nextX < nextY);
                if (stepAlongX)
                {
                    cellEntry = nextX;
                    nextX += deltaX;
                    x += stepX;
                }
                else
                {
                    cellEntry = nextY;
                    nextY += deltaY;
                    y += stepY;
                }
            }
        }
    }
}
