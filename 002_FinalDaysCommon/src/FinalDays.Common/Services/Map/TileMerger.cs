/*
 * Groups neighbouring physics tiles that have no body and share the same concrete type into
 * rectangles, and gives each rectangle one static body shared by all its tiles. Each row is
 * scanned left to right. A run grows until a tile breaks it, then extends downward while every
 * cell under the run still matches. Cells in lower rows claimed this way are expected to report
 * HasBody, so later row scans skip them. The elapsed time and the body count are logged at debug
 * level.
 */
using System;
using System.Diagnostics;
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Common;
using FarseerPhysics.Dynamics;
using FinalDays.Common.Definitions;
using FinalDays.Common.Models;
using FinalDays.Common.Models.MapTiles;
using Microsoft.Xna.Framework;
using FinalDays.Common.Helpers;
using FinalDays.Common.Services.Logging;

namespace FinalDays.Common.Services.Map
{
    /// <summary>
    /// Handles merging map tiles into larger bodies for more efficient physics processing.
    /// </summary>
    public class TileMerger
    {
        private readonly World _physicsWorld;

        public TileMerger(World physicsWorld)
        {
            _physicsWorld = physicsWorld;
        }

        /// <summary>
        /// Creates merged physics bodies for large groups of map tiles.
        /// This is done for performance reasons (the total body count is limited).
        /// </summary>
        public void CreateMergedTileBodies(IBasicMap map)
        {
            long timestampStart = Stopwatch.GetTimestamp();
            int mergedBodyCount = 0;

            for (int cellY = 0; cellY < map.Height; cellY++)
            {
                // -1 in xStart means no run is open. tileType is the concrete type every cell in
                // the current run must match.
                int xStart = -1; // horizontal start
                int xEnd = -1; // horizontal end
                Type tileType = null;

                for (int cellX = 0; cellX < map.Width; cellX++)
                {
                    if (xStart < 0)
                    {
                        // Start a new merge
                        if (map.GetTile(cellX, cellY) is PhysicsTile tile)
                        {
                            // Tiles that already have a body, including those claimed by a
                            // rectangle from an earlier row, can't start a run.
                            if (!tile.HasBody)
                            {
                                tileType = tile.GetType();
                                xStart = cellX;
                                xEnd = cellX;
                            }
                        }
                    }
                    else if (IsMergeableTile(map, cellX, cellY, tileType))
                    {
                        xEnd = cellX;
                    }
                    else
                    {
                        // The run ends at the cell before this one and is extended downward inside
                        // FinishMergingRow.
                        FinishMergingRow(map, cellY, xStart, xEnd, tileType);
                        // Counts every rectangle, single-tile ones included.
                        mergedBodyCount++;
                        xStart = -1;
                        // Steps back so the cell that broke the run is examined again as a
                        // possible new start; without this it would be skipped.
                        cellX--;
                    }
                }
                
                // A run that reaches the right edge of the map never hits the else branch, so it
                // is closed here.
                if (xStart >= 0)
                {
                    FinishMergingRow(map, cellY, xStart, xEnd, tileType);
                    mergedBodyCount++;
                }
            }

            double elapsed = TimerHelper.GetSecondsElapsedSince(timestampStart);
            Logger.Instance.Debug($"{nameof(CreateMergedTileBodies)} ({mergedBodyCount}): {elapsed * 1000:0.0}ms");
        }

        /// <summary>
        /// Checks whether the tile at the given position can be merged with other tiles (is "mergeable").
        /// </summary>
        private bool IsMergeableTile(IBasicMap map, int x, int y, Type type)
        {
            if (!(map.GetTile(x, y) is PhysicsTile physicsTile))
            {
                return false;
            }
            if (physicsTile.HasBody)
            {
                return false;
            }
            // Requires an exact type match, so a subclass instance doesn't merge with its base
            // type.
            return physicsTile.GetType() == type;
        }

        private void FinishMergingRow(IBasicMap map, int yStart, int xStart, int xEnd, Type tileType)
        {
            int extendedY = yStart;
            // Example: a run over x 2..4 on row 0, with rows 1 and 2 matching across x 2..4 but
            // row 3 not, yields a 3×3 rectangle from (2,0) to (4,2).
            while (IsRowMergeable(map, extendedY + 1, xStart, xEnd, tileType))
            {
                extendedY++;
            }
            MergeTiles(map, xStart, yStart, xEnd, extendedY);
        }

        /// <summary>
        /// Checks whether the given row is mergeable, meaning all tiles with the specified type.
        /// </summary>
        private bool IsRowMergeable(IBasicMap map, int y, int xStart, int xEnd, Type type)
        {
            // Stops the downward extension at the bottom edge.
            if (y >= map.Height)
            {
                return false;
            }

            for (int x = xStart; x <= xEnd; x++)
            {
                if (!IsMergeableTile(map, x, y, type))
                {
                    return false;
                }
            }

            return true;
        }

        private void MergeTiles(IBasicMap map, int xStart, int yStart, int xEnd, int yEnd)
        {
            int width = xEnd - xStart + 1;
            int height = yEnd - yStart + 1;

            // A lone tile builds its own body instead of getting a shared rectangle.
            if (width == 1 && height == 1)
            {
                // No merging necessary
                var oneTile = (PhysicsTile)map.GetTile(xStart, yStart);
                oneTile.CreatePhysicsBody();
                return;
            }

            var firstTile = map.GetTile(xStart, yStart);
            // The centre is the midpoint of the first and last cell coordinates, so cells 2..4
            // give an x of 3. The first tile becomes the UserData of both the body and the
            // fixture.
            var body = new Body(_physicsWorld, new Vector2(xStart + (width - 1) / 2f, yStart + (height - 1) / 2f),
                0f, BodyType.Static, firstTile);
            // CreateRectangle takes half extents, so width / 2 = 1.5 produces a box 3 units wide.
            var shapeVertices = PolygonTools.CreateRectangle(width / 2f, height / 2f);
            body.CreateFixture(new PolygonShape(shapeVertices, 1f), firstTile);
            // Every tile in the rectangle has the same concrete type, so checking the first tile
            // decides the collision category for all of them.
            body.CollisionCategories = firstTile is MaskTile ? CollisionCategory.MaskWalls : CollisionCategory.Walls;

            for (int y = yStart; y <= yEnd; y++)
            {
                for (int x = xStart; x <= xEnd; x++)
                {
                    // Every cell in the rectangle was checked by IsMergeableTile, so the cast
                    // holds.
                    var tile = (PhysicsTile)map.GetTile(x, y);
                    tile.SetPhysicsBody(body);
                }
            }
        }
    }
}
