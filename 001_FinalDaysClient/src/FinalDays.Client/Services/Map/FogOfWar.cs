/*
 * Tracks which map tiles the player has uncovered, as one float per tile where 1 is hidden and 0
 * is revealed. Initialise sizes and fills the grid for a map and must run before any update,
 * because ray tracing reads both the map and the grid. An update for an enabled player collects
 * the map positions of doors whose DoorPosition is above 0.5. It then casts two fans of rays from
 * the player's body. RayTrace walks the tiles along each ray, clearing fog until a light-occluding
 * tile, one of those doors or the map edge stops it. IsDirty is raised whenever a tile becomes
 * revealed, so a reader of FogMap can tell the grid has changed.
 */
using System.Collections.Generic;
using System.Linq;
using FinalDays.Client.Models.GameObjects;
using FinalDays.Client.Services.Input;
using FinalDays.Client.Services.World;
using System;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models;
using FinalDays.Common.Models.GameObjects;
using Microsoft.Xna.Framework;

namespace FinalDays.Client.Services.Map
{
    class FogOfWar
    {
        public static readonly Color FogColor = Color.Transparent;

        private readonly GameWorld _gameWorld;
        private IBasicMap _map;
        /// <summary>
        /// Row-major, indexed y * width + x. Values start at 1 and are only ever lowered, so
        /// revealed tiles stay revealed until Initialise runs again.
        /// </summary>
        private float[] _fogMap;
        private int _mapSize;
        /// <summary>
        /// Rebuilt at the start of every update, so door state is read once and shared by all rays
        /// of both fans.
        /// </summary>
        private IList<Point> _occludedPoints;

        public float[] FogMap => _fogMap;
        public bool IsDirty { get; set; }

        public FogOfWar(GameWorld gameWorld)
        {
            _gameWorld = gameWorld;
        }

        public void Initialise(IBasicMap map)
        {
            _map = map;
            _mapSize = _map.Width * _map.Height;

            // The array is reused when it is already long enough, so FogMap may be longer than
            // width * height; only the first _mapSize entries are reset.
            if (_fogMap == null || _fogMap.Length < _mapSize)
                _fogMap = new float[_mapSize];

            for (var i = 0; i < _mapSize; i++)
            {
                _fogMap[i] = 1f;
            }

            IsDirty = true;
        }

        public void Update(Player player)
        {
            if (!player.IsEnabled)
                return;

            Update(player.Body.Position, player.Body.Rotation);
        }

        private void Update(Vector2 originPosition, float originAngle)
        {
            _occludedPoints = _gameWorld.GameObjects
                .OfType<ClientDoor>()
                .Where(d => d.DoorPosition > 0.5f)
                .Select(d => d.MapPosition)
                .ToList();

            // Core sweep
            TraceRays(originPosition, originAngle - 1.282817f, 2.565634f, 19f, 49);
            // The main fan is centred on the facing angle: it starts 1.282817 before it, spans
            // twice that and casts 49 rays of radius 19. This second fan starts 1.282817 past the
            // facing angle, where the first one ends, and casts 5 short rays of radius 1.125, so
            // beyond the main arc only tiles close to the body are cleared.
            TraceRays(originPosition, originAngle + 1.282817f, 3.7175515f, 1.125f, 5);
        }

        private void TraceRays(Vector2 originPosition, float angle, float viewArc, float radius, int points)
        {
            // Both ends of the arc get a ray, so points rays split it into points - 1 gaps; 49
            // rays over 2.565634 step about 0.0535 radians apart.
            var interval = viewArc / (points - 1);

            for (var i = 0; i < points; i++)
            {
                var ray = originPosition + MyMath.AngleToVector(angle, radius);
                RayTrace(originPosition, ray);
                angle += interval;
            }
        }

        /// <summary>
        /// Visits, in order, every tile the segment from source to destination passes through,
        /// using grid traversal: an error term decides whether the next grid line crossed is
        /// vertical or horizontal.
        /// </summary>
        private void RayTrace(Vector2 source, Vector2 destination)
        {
            const int shadowReduction = 1;

            // The +0.5 shift makes flooring pick the tile whose centre is nearest, with tiles
            // centred on whole coordinates: 3.4 becomes 3.9 and lands in tile 3, while 3.6 becomes
            // 4.1 and lands in tile 4.
            var x0 = source.X + 0.5f;
            var y0 = source.Y + 0.5f;
            var x1 = destination.X + 0.5f;
            var y1 = destination.Y + 0.5f;

            var dx = System.Math.Abs(x1 - x0);
            var dy = System.Math.Abs(y1 - y0);
            var x = (int)System.Math.Floor(x0);
            var y = (int)System.Math.Floor(y0);

            // n counts the tiles to visit: the start tile plus one per column and per row crossed.
            // From tile (2,5) to tile (5,3) it is 1 + 3 + 2 = 6.
            var n = 1;
            int xIncrement;
            float error;

            // A purely vertical ray gets an infinite error, so every step moves in y.
            if (dx == 0)
            {
                xIncrement = 0;
                error = float.PositiveInfinity;
            }
            else if (x1 > x0)
            {
                xIncrement = 1;
                n += (int)System.Math.Floor(x1) - x;
                // The error starts as the distance to the next x boundary times dy, minus the
                // distance to the next y boundary times dx. A positive value means the ray reaches
                // a horizontal grid line first.
                error = (MathF.Floor(x0) + 1 - x0) * dy;
            }
            else
            {
                xIncrement = -1;
                n += x - (int)System.Math.Floor(x1);
                error = (x0 - MathF.Floor(x0)) * dy;
            }

            int yIncrement;

            // A purely horizontal ray drives the error to negative infinity, so every step moves
            // in x.
            if (dy == 0)
            {
                yIncrement = 0;
                error -= float.PositiveInfinity;
            }
            else if (y1 > y0)
            {
                yIncrement = 1;
                n += (int)System.Math.Floor(y1) - y;
                error -= (MathF.Floor(y0) + 1 - y0) * dx;
            }
            else
            {
                yIncrement = -1;
                n += y - (int)System.Math.Floor(y1);
                error -= (y0 - MathF.Floor(y0)) * dx;
            }

            for (; n > 0; --n)
            {
                var i = y * _map.Width + x;

                // Subtracting 1 and then clamping to 0..1 takes any visited tile straight to 0.
                // Tiles that are already clear skip this block, so IsDirty is raised only by a
                // real change, and |= keeps an earlier true.
                if (_fogMap[i] > 0)
                {
                    _fogMap[i] = MathHelper.Clamp(_fogMap[i] - shadowReduction, 0, 1);
                    IsDirty |= _fogMap[i] <= 0;
                }

                // The blocking tile is cleared before the break, so walls and doors themselves
                // become visible but nothing behind them does.
                if (_map.Tiles[i] is ILightOccluder || _occludedPoints.Contains(new Point(x, y)))
                {
                    break;
                }

                // Bounds are checked only after a step; the start tile is indexed without a check,
                // so the origin must lie inside the map.
                if (error > 0)
                {
                    y += yIncrement;
                    error -= dx;

                    if (y < 0 || y >= _map.Height)
                        break;
                }
                else
                {
                    x += xIncrement;
                    error += dy;

                    if (x < 0 || x >= _map.Width)
                        break;
                }
            }
        }
    }
}
