/*
 * Builds a frame of four static rectangles in the Farseer physics world, each one unit thick,
 * lying just outside a map's tile area. CreateBoundaries first calls DestroyBoundaries, so calling
 * it again replaces the old frame instead of adding a second one. Both methods share the four-slot
 * body array, and DestroyBoundaries also removes those bodies from the world.
 */
using FarseerPhysics.Dynamics;
using FarseerPhysics.Factories;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Models;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Services.Map
{
    public class MapBoundaryManager
    {
        private const float BoundaryWidth = 1f;
        private static readonly Vector2 BoundarySize = new Vector2(BoundaryWidth);

        private readonly World _physicsWorld;
        private readonly Body[] _boundaries = new Body[4];

        public MapBoundaryManager(World physicsWorld)
        {
            _physicsWorld = physicsWorld;
        }

        public void CreateBoundaries(IBasicMap map)
        {
            DestroyBoundaries();

            // Tiles are centred on whole-number coordinates, so the map's outer edge is half a
            // tile out. For a map 10 wide, the inner right edge is 9.5 and the outer wall edge is
            // 10.5.
            var upperLeft = new Vector2(-0.5f);
            var lowerRight = new Vector2(map.Width - 0.5f, map.Height - 0.5f);
            var boundaryUpperLeft = upperLeft - BoundarySize;
            var boundaryLowerRight = lowerRight + BoundarySize;
            // The top and bottom strips cover the full outer width, corners included. The side
            // strips below cover only the inner height, so no two bodies overlap.
            _boundaries[0] = CreateBoundaryBody(boundaryUpperLeft, new Vector2(boundaryLowerRight.X, upperLeft.Y));
            _boundaries[1] = CreateBoundaryBody(new Vector2(boundaryUpperLeft.X, lowerRight.Y), boundaryLowerRight);
            _boundaries[2] = CreateBoundaryBody(new Vector2(boundaryUpperLeft.X, upperLeft.Y), new Vector2(upperLeft.X, lowerRight.Y));
            _boundaries[3] = CreateBoundaryBody(new Vector2(lowerRight.X, upperLeft.Y), new Vector2(boundaryLowerRight.X, lowerRight.Y));
        }

        private Body CreateBoundaryBody(Vector2 upperLeft, Vector2 lowerRight)
        {
            var dimensions = lowerRight - upperLeft;
            // CreateRectangle places a body by its centre, so half the size is added to the
            // corner. BoundaryWidth is also passed here as the density argument.
            var body = BodyFactory.CreateRectangle(_physicsWorld, dimensions.X, dimensions.Y, BoundaryWidth, upperLeft + dimensions / 2f, 0f, BodyType.Static, null);
            body.CollisionCategories = CollisionCategory.Walls;
            return body;
        }

        public void DestroyBoundaries()
        {
            for (var i = 0; i < _boundaries.Length; i++)
            {
                var boundary = _boundaries[i];
                if (boundary == null)
                    continue;

                boundary.Enabled = false;
                _physicsWorld.RemoveBody(boundary);
                // Clearing the slot makes a second call skip this entry, so destroying twice, or
                // before any create, does nothing.
                _boundaries[i] = null;
            }
        }
    }
}
