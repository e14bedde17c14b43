/*
 * Makes an object steer sideways away from obstacles lying just ahead of where it wants to move.
 * GetAvoidanceVector casts two parallel feeler rays along the seek direction, one on each side of
 * the object's main shape. When exactly one ray is blocked, it steers at a right angle toward the
 * free side. The result is cached, so Update must be called each tick to age the cached vector and
 * to count down the cooldown that forces fresh casts after a hit. The three nullable ray
 * properties keep the last cast segments for debug drawing, and ClearDebug resets them.
 */
using FarseerPhysics.Collision;
using FarseerPhysics.Dynamics;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Server.Services.Server;
using Microsoft.Xna.Framework;
using System;

namespace FinalDays.Server.Services.GameObjects.Behaviours
{
    /// <summary>
    /// Two ray casts hit left and right of an object when we want to move it somewhere.
    /// If it hits something (like a wall), then right/left is checked for which is free.
    /// </summary>
    class AvoidanceSteerer
    {
        /// <summary>
        /// Number of Update calls a computed vector is reused for before the rays are cast again.
        /// </summary>
        private const int MaxAvoidVelocityAge = 3;
        /// <summary>
        /// Number of Update calls after a side hit during which the cache is bypassed, so the rays
        /// are recast on every call.
        /// </summary>
        private const int ActiveAvoidCooldown = 4;

        private readonly GameServer _server;
        private readonly GameObject _parent;
        private readonly float _radius;
        /// <summary>
        /// Filter that decides which fixtures count as obstacles; both the broadphase query and the
        /// diagonal ray use it.
        /// </summary>
        private readonly Func<Fixture, bool> _willAvoidFixtureFunc;
        /// <summary>
        /// Extra ray length beyond the radius; with radius 0.5 and the default 0.25, each side ray
        /// is 0.75 long.
        /// </summary>
        private readonly float _lookAhead;

        private Vector2 _lastAvoidVelocity;

        private int _avoidVelocityAge;
        private int _activeAvoidCooldown;

        public LineSegment? LeftObstacleRay { get; private set; }
        public LineSegment? RightObstacleRay { get; private set; }
        public LineSegment? AvoidRay { get; private set; }
        
        public AvoidanceSteerer(GameServer server, GameObject parent, float radius, Func<Fixture, bool> willAvoidFixtureFunc, float lookAhead = 0.25f)
        {
            _server = server;
            _parent = parent;
            _radius = radius;
            _willAvoidFixtureFunc = willAvoidFixtureFunc;
            _lookAhead = lookAhead;
        }

        public void ClearDebug()
        {
            LeftObstacleRay = null;
            RightObstacleRay = null;
            AvoidRay = null;
        }

        /// <summary>
        /// Both counters stop at a limit: the cooldown stops at 0, and the age stops at
        /// MaxAvoidVelocityAge, which is the value that expires the cache.
        /// </summary>
        public void Update()
        {
            if (_activeAvoidCooldown > 0)
            {
                _activeAvoidCooldown--;
            }

            if (_avoidVelocityAge < MaxAvoidVelocityAge)
            {
                _avoidVelocityAge++;
            }
        }

        public Vector2 GetAvoidanceVector(float speed, Vector2 seekVelocity)
        {
            // The cached vector is used only when no cooldown is running and fewer than
            // MaxAvoidVelocityAge updates have passed since the last computation.
            if (_activeAvoidCooldown <= 0 && _avoidVelocityAge < MaxAvoidVelocityAge)
            {
                return _lastAvoidVelocity;
            }

            _avoidVelocityAge = 0;

            var baseRayVelocity = seekVelocity.Resized(_radius + _lookAhead);
            var rayAngle = MyMath.VectorToAngle(seekVelocity);
            // Offset of length radius at 90 degrees to the seek direction; subtracting and adding
            // it puts the two rays on opposite sides, so with radius 0.5 they run parallel and 1.0
            // apart.
            var directionFixOffset = MyMath.AngleToVector(rayAngle + MathHelper.PiOver2, _radius);

            var mainPosition = _parent.GetMainShapePosition();
            var leftPosition = mainPosition - directionFixOffset;
            var rightPosition = mainPosition + directionFixOffset;

            var obstacleRayLeft = new LineSegment(leftPosition, leftPosition + baseRayVelocity);
            var obstacleRayRight = new LineSegment(rightPosition, rightPosition + baseRayVelocity);

            // A box around both rays is queried first, so the ray casts below only test fixtures
            // the broadphase returned; if it returns none, both rays are clear.
            var obstacleRayBounds = new AABB(LineSegment.Min(ref obstacleRayLeft, ref obstacleRayRight), LineSegment.Max(ref obstacleRayLeft, ref obstacleRayRight));
            var possibleBlockingFixtures = _server.PhysicsWorld.FindAll(ref obstacleRayBounds, _willAvoidFixtureFunc);

            if (possibleBlockingFixtures.IsEmpty())
            {
                LeftObstacleRay = null;
                RightObstacleRay = null;
                
                _lastAvoidVelocity = Vector2.Zero;
                return _lastAvoidVelocity;
            }

            var obstructingLeft = _server.PhysicsWorld.DoesRayCastCollide(possibleBlockingFixtures, obstacleRayLeft);
            var obstructingRight = _server.PhysicsWorld.DoesRayCastCollide(possibleBlockingFixtures, obstacleRayRight);

            // If an obstacle appears on the sides, then ignore other ray casts for a little while.
            // This way the actor avoids making flinching right up to a wall.
            if (obstructingLeft || obstructingRight)
            {
                _activeAvoidCooldown = ActiveAvoidCooldown;
            }

            // A blocked left ray adds 1 and a blocked right ray subtracts 1, so both blocked or
            // neither blocked gives 0 and no sideways push.
            var direction = 0;

            if (obstructingLeft)
            {
                direction++;
                LeftObstacleRay = obstacleRayLeft;
            }
            else
            {
                LeftObstacleRay = null;
            }

            if (obstructingRight)
            {
                direction--;
                RightObstacleRay = obstacleRayRight;
            }
            else
            {
                RightObstacleRay = null;
            }

            if (direction == 0)
            {
                _lastAvoidVelocity = Vector2.Zero;
                return _lastAvoidVelocity;
            }

            // Diagonal ray always applies:
            var diagonalAngle = rayAngle + direction * MathHelper.PiOver4;
            // The diagonal ray is turned 45 degrees toward the chosen side and starts one radius
            // out on that side. If it hits, the escape side is blocked too and the result is zero,
            // with AvoidRay left set for debug drawing.
            var diagonalDirectionFixOffset = MyMath.AngleToVector(diagonalAngle + direction * MathHelper.PiOver2, _radius);
            var diagonalVelocity = MyMath.AngleToVector(diagonalAngle, _radius);

            var diagonalPosition = mainPosition + diagonalDirectionFixOffset;

            AvoidRay = new LineSegment(
                diagonalPosition,
                diagonalPosition + diagonalVelocity);

            if (_server.PhysicsWorld.DoesRayCastCollide(AvoidRay.Value, _willAvoidFixtureFunc))
            {
                _lastAvoidVelocity = Vector2.Zero;
                return _lastAvoidVelocity;
            }

            AvoidRay = null;

            // Steers at 90 degrees from the seek direction with length speed, toward the side
            // opposite the blocked ray; for example, a blocked left ray gives direction +1, which
            // is the side the right ray starts on.
            _lastAvoidVelocity = MyMath.AngleToVector(rayAngle + direction * MathHelper.PiOver2, speed);
            return _lastAvoidVelocity;
        }
    }
}
