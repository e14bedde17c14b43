/*
 * Removes pipe tiles from layer 1 of a map and spreads the collapse along connected pipes that are
 * left without support. Each pipe tile id maps to the sides it joins. A pipe stays up if any side
 * other than the one the collapse came from touches a collidable tile or the outermost ring of
 * cells. A piece with three or four sides also stays up if more than one of its other branches
 * leads through pipes to such support. Each destroyed tile raises PipeCollapsed with its index and
 * its step count from the start, and plays a sound at its cell.
 */
using System;
using System.Collections.Generic;
using FinalDays.Common.Definitions;
using FinalDays.Common.Models;
using FinalDays.Common.Models.MapTiles;
using FinalDays.Server.Services.Server;
using Microsoft.Xna.Framework;

namespace FinalDays.Server.Services.Maps
{
    internal class PipeCollapser
    {
        /// <summary>
        /// One bit per side, so a tile's connections combine with | and are tested with &amp;.
        /// </summary>
        [Flags]
        private enum JoinDirections
        {
            None = 0,
            North = 1 << 0,
            East = 1 << 1,
            South = 1 << 2,
            West = 1 << 3
        }

        /// <summary>
        /// Maps each pipe tile id on layer 1 to the sides that piece connects; any id missing from
        /// this table is treated as not a pipe.
        /// </summary>
        private static readonly Dictionary<byte, JoinDirections> PipeJoinDirections =
            new Dictionary<byte, JoinDirections>
            {
                { 48, JoinDirections.North | JoinDirections.East | JoinDirections.South | JoinDirections.West },
                { 49, JoinDirections.East | JoinDirections.West },
                { 50, JoinDirections.East | JoinDirections.West },
                { 51, JoinDirections.East | JoinDirections.West },
                { 67, JoinDirections.East | JoinDirections.West },
                { 64, JoinDirections.North | JoinDirections.South },
                { 80, JoinDirections.North | JoinDirections.South },
                { 96, JoinDirections.North | JoinDirections.South },
                { 83, JoinDirections.North | JoinDirections.South },
                { 65, JoinDirections.East | JoinDirections.South },
                { 66, JoinDirections.South | JoinDirections.West },
                { 81, JoinDirections.North | JoinDirections.East },
                { 82, JoinDirections.North | JoinDirections.West },
                { 97, JoinDirections.East | JoinDirections.South | JoinDirections.West },
                { 98, JoinDirections.North | JoinDirections.South | JoinDirections.West },
                { 113, JoinDirections.North | JoinDirections.East | JoinDirections.South },
                { 114, JoinDirections.North | JoinDirections.East | JoinDirections.West }
            };

        private readonly GameServer _server;

        public event EventHandler<CollapsedPipeDetail> PipeCollapsed;

        public PipeCollapser(GameServer server)
        {
            _server = server;
        }

        /// <summary>
        /// Ignores cells in the outer ring and tiles that are not pipes. Otherwise the tile is
        /// destroyed unconditionally as order 0, and each neighbour is then tested starting at
        /// order 1.
        /// </summary>
        public void CollapsePipe(Map map, int x, int y)
        {
            if (IsOutsideMapBounds(map, x, y))
                return;

            var joinDirections = GetPipeJoinDirections(map, x, y);
            if (joinDirections == JoinDirections.None)
                return;

            DestroyPipe(map, x, y, 0);
            TryCollapseAttachedPipes(map, x, y, 1);
        }

        /// <summary>
        /// Tests only the four neighbours of a cell and leaves the cell itself alone, so the first
        /// pipes that fall here are order 0.
        /// </summary>
        public void TryCollapseAttachedPipes(Map map, int x, int y)
        {
            TryCollapseAttachedPipes(map, x, y, 0);
        }

        private void TryCollapseAttachedPipes(Map map, int x, int y, int order)
        {
            // Each neighbour receives the side that faces back toward (x, y); for example, the
            // tile to the west is affected only if it joins East.
            TryCollapsePipe(map, x - 1, y, JoinDirections.East, order);
            TryCollapsePipe(map, x + 1, y, JoinDirections.West, order);
            TryCollapsePipe(map, x, y - 1, JoinDirections.South, order);
            TryCollapsePipe(map, x, y + 1, JoinDirections.North, order);
        }

        /// <summary>
        /// Acts only if this tile joins back toward the source; a pipe that is still supported
        /// stops the spread there. Otherwise it is destroyed, and the collapse continues through
        /// each of its other sides with order + 1. DestroyPipe clears the tile first, so a loop of
        /// pipes that leads back here finds no pipe and stops.
        /// </summary>
        private void TryCollapsePipe(Map map, int x, int y,
            JoinDirections fromDirection, int order)
        {
            if (IsOutsideMapBounds(map, x, y))
                return;

            var joinDirections = GetPipeJoinDirections(map, x, y);
            if ((joinDirections & fromDirection) == JoinDirections.None)
                return;

            if (IsAttached(map, x, y, joinDirections, fromDirection))
                return;

            DestroyPipe(map, x, y, order);

            if (HasJoinDirection(JoinDirections.West, joinDirections, fromDirection))
                TryCollapsePipe(map, x - 1, y, JoinDirections.East, order + 1);

            if (HasJoinDirection(JoinDirections.East, joinDirections, fromDirection))
                TryCollapsePipe(map, x + 1, y, JoinDirections.West, order + 1);

            if (HasJoinDirection(JoinDirections.North, joinDirections, fromDirection))
                TryCollapsePipe(map, x, y - 1, JoinDirections.South, order + 1);

            if (HasJoinDirection(JoinDirections.South, joinDirections, fromDirection))
                TryCollapsePipe(map, x, y + 1, JoinDirections.North, order + 1);
        }

        private void DestroyPipe(Map map, int x, int y, int order)
        {
            // Setting the layer-1 id to 0 removes the tile from the PipeJoinDirections lookup,
            // which ends any recursion that reaches an already destroyed cell.
            map.GetTile(x, y).LayerTileIds[1] = 0;

            PipeCollapsed?.Invoke(this, new CollapsedPipeDetail(map.GetTileIndex(x, y), order));

            _server.NotifyOfSound(SoundEffectType.PipeSmash, new Vector2(x, y));
        }

        /// <summary>
        /// A neighbour that can serve as an anchor is enough to keep the pipe up. Failing that,
        /// pieces with two or fewer sides fall. For a junction, more than one remaining branch must
        /// reach an anchor. For example, a T piece entered from the West, whose East branch leads
        /// to a wall and whose South branch leads nowhere, counts 1 and collapses.
        /// </summary>
        private bool IsAttached(
            Map map,
            int x, int y,
            JoinDirections joinDirections,
            JoinDirections fromDirection)
        {
            if (HasJoinDirection(JoinDirections.West, joinDirections, fromDirection) &&
                CanBeAnchoredOn(map, x - 1, y))
                return true;
            if (HasJoinDirection(JoinDirections.East, joinDirections, fromDirection) &&
                CanBeAnchoredOn(map, x + 1, y))
                return true;
            if (HasJoinDirection(JoinDirections.North, joinDirections, fromDirection) &&
                CanBeAnchoredOn(map, x, y - 1))
                return true;
            if (HasJoinDirection(JoinDirections.South, joinDirections, fromDirection) &&
                CanBeAnchoredOn(map, x, y + 1))
                return true;

            if (GetDirectionsCount(joinDirections) <= 2)
                return false;

            var count = 0;

            // The set is shared across all branches of this check, so a tile already walked
            // through one branch is not counted again through another.
            _visitedIndices.Clear();

            if (HasJoinDirection(JoinDirections.West, joinDirections, fromDirection) &&
                IsBranchAnchored(map, x - 1, y, JoinDirections.East))
                count++;
            if (HasJoinDirection(JoinDirections.East, joinDirections, fromDirection) &&
                IsBranchAnchored(map, x + 1, y, JoinDirections.West))
                count++;
            if (HasJoinDirection(JoinDirections.North, joinDirections, fromDirection) &&
                IsBranchAnchored(map, x, y - 1, JoinDirections.South))
                count++;
            if (HasJoinDirection(JoinDirections.South, joinDirections, fromDirection) &&
                IsBranchAnchored(map, x, y + 1, JoinDirections.North))
                count++;

            return count > 1;
        }

        /// <summary>
        /// The outer ring of cells counts as support, as does any collidable tile.
        /// </summary>
        private bool CanBeAnchoredOn(Map map, int x, int y)
        {
            if (IsOutsideMapBounds(map, x, y))
                return true;
            return map.GetTile(x, y) is CollidableTile;
        }

        private readonly HashSet<int> _visitedIndices = new HashSet<int>();

        /// <summary>
        /// Depth-first walk along pipes that returns true as soon as any path reaches support.
        /// Non-pipe tiles and tiles already visited end a path with false.
        /// </summary>
        private bool IsBranchAnchored(Map map, int x, int y, JoinDirections fromDirection)
        {
            if (CanBeAnchoredOn(map, x, y))
                return true;

            var joinDirections = GetPipeJoinDirections(map, x, y);
            if (joinDirections == JoinDirections.None)
                return false;

            var index = map.GetTileIndex(x, y);
            if (_visitedIndices.Contains(index))
                return false;

            _visitedIndices.Add(index);

            if (HasJoinDirection(JoinDirections.West, joinDirections, fromDirection) &&
                IsBranchAnchored(map, x - 1, y, JoinDirections.East))
                return true;
            if (HasJoinDirection(JoinDirections.East, joinDirections, fromDirection) &&
                IsBranchAnchored(map, x + 1, y, JoinDirections.West))
                return true;
            if (HasJoinDirection(JoinDirections.North, joinDirections, fromDirection) &&
                IsBranchAnchored(map, x, y - 1, JoinDirections.South))
                return true;
            if (HasJoinDirection(JoinDirections.South, joinDirections, fromDirection) &&
                IsBranchAnchored(map, x, y + 1, JoinDirections.North))
                return true;

            return false;
        }

        private static bool IsOutsideMapBounds(Map map, int x, int y)
        {
            // Cells in the outermost row or column on every side count as outside; to be inside, x
            // must lie in 1..Width-2 and y in 1..Height-2.
            return x <= 0 || y <= 0 || x >= map.Width - 1 || y >= map.Height - 1;
        }

        private static JoinDirections GetPipeJoinDirections(Map map, int x, int y)
        {
            return PipeJoinDirections.TryGetValue(map.GetTile(x, y).LayerTileIds[1], out var directions)
                ? directions
                : JoinDirections.None;
        }

        private static int GetDirectionsCount(JoinDirections directions)
        {
            var count = 4; // assume bit field value of 4 bits set, then clear for each found, assumes bitfield valid range
            // v &= v - 1 clears the lowest set bit, so the loop runs once per side missing from
            // directions. For example, East|West gives v = North|South, which makes two passes and
            // a count of 2.
            for (var v = directions ^ (JoinDirections.North | JoinDirections.East |
                                       JoinDirections.South | JoinDirections.West); v != 0;
                v &= v - 1)
                count--;
            return count;
        }

        /// <summary>
        /// True when the piece connects on desiredDirection and that side is not the one the
        /// collapse or search arrived from, so callers never walk back the way they came.
        /// </summary>
        private static bool HasJoinDirection(
            JoinDirections desiredDirection,
            JoinDirections joinDirections,
            JoinDirections fromDirection)
        {
            return (fromDirection != desiredDirection) && ((joinDirections & desiredDirection) != 0);
        }
    }
}
