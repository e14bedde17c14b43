using System;
using System.Linq;
using FarseerPhysics.Collision;
using FarseerPhysics.Dynamics;
using FinalDays.Client.Models.GameObjects;
using FinalDays.Client.Services.World;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.MapTiles;
using Microsoft.Xna.Framework;
using GameObject = FinalDays.Common.Models.GameObjects.GameObject;

namespace FinalDays.Client.Services
{
    /// <summary>
    /// Result of one shot. StopPosition is where the shot ends: the hit point if something was hit,
    /// otherwise the full-range EndPosition.
    /// </summary>
    class BulletFireDetail
    {
        public Vector2 StartPosition { get; }
        public Vector2 EndPosition { get; }
        public float Angle { get; }
        public CollisionDetail CollisionDetail { get; }
        public Vector2 StopPosition => CollisionDetail?.CollisionPoint ?? EndPosition;

        public BulletFireDetail(Vector2 startPosition, Vector2 endPosition, float angle, CollisionDetail collisionDetail)
        {
            StartPosition = startPosition;
            EndPosition = endPosition;
            Angle = angle;
            CollisionDetail = collisionDetail;
        }
    }

    /// <summary>
    /// The query callbacks report through the shared fields below. Each public query resets them
    /// first, and one query must finish before another starts.
    /// </summary>
    class BulletHitCalculator
    {
        private readonly GameWorld _gameWorld;
        private Vector2 _targetPosition;
        private GameObject _closestObject;
        private float _closestDistance;
        private bool _isTargetWithinRange;

        public const float MaxAutoAimDistance = 0.5f;

        private readonly Func<Fixture,bool> _doesBlockVisibleLineOfFireFunc;
        private readonly Func<Fixture, bool> _findPartialAutoAimQueryCallbackFunc;
        private readonly Func<Fixture, bool> _isTargetWithinRangeQueryCallbackFunc;
        private readonly Func<Fixture, bool> _doesFixtureObstructViewFunc;
        private readonly Func<Fixture, bool> _canCollideWithFunc;

        public BulletHitCalculator(GameWorld gameWorld)
        {
            _gameWorld = gameWorld;
            // Method groups are converted to delegates once here, so the frequent ray casts and
            // AABB queries don't allocate a new delegate each call.
            _canCollideWithFunc = CanCollideWith;
            _doesBlockVisibleLineOfFireFunc = DoesBlockVisibleLineOfFire;
            _findPartialAutoAimQueryCallbackFunc = FindPartialAutoAimTargetQueryCallback;
            _isTargetWithinRangeQueryCallbackFunc = IsTargetWithinRangeQueryCallback;
            _doesFixtureObstructViewFunc = DoesFixtureObstructView;
        }

        /// <summary>
        /// Find a target to fully auto aim at using raytracing.
        /// Raytracing 3 lines for a better accuracy and the result
        /// is a point along the crosshair direction, moved towards the target by at most half a tile.
        /// </summary>
        public Vector2? FindFullAutoAimTarget(float crosshairDirection)
        {
            LocalPlayer localPlayer = _gameWorld.LocalPlayer;
            Vector2 startPosition = localPlayer.Body.Position;
            Vector2 direction = MyMath.AngleToVector(crosshairDirection);
            Vector2 endPosition = startPosition + (direction * 19f);
            Vector2 directionSide = MyMath.AngleToVector(crosshairDirection + MathHelper.PiOver2);
            // The side rays sit 0.5 either side of the middle ray, so the three parallel rays
            // cover a band 1 unit wide along the crosshair.
            Vector2 offsetSide = directionSide * 0.5f;
            
            GameObject closestTargetObject = null;
            // Ray fractions run from 0 to 1, so 99 lets the first targetable hit be accepted.
            float closestTargetFraction = 99f; // just use any object no matter how far for now

            // middle
            // It returns a Fixture rather than a physics object so check does Body.UserData contain a ITargetable implementation
            RayCastCollision? collision = _gameWorld.PhysicsWorld.RayCastToClosest(startPosition, endPosition, _doesBlockVisibleLineOfFireFunc);
            if (collision != null)
            {
                GameObject physicsObject = collision.Value.Fixture.Body.UserData as GameObject;
                // The closest blocker may be a mask tile or another non-targetable body. Then this
                // ray yields no target, and nothing behind the blocker is aimed at.
                if (physicsObject is ITargetable)
                {
                    closestTargetObject = physicsObject;
                    closestTargetFraction = collision.Value.Fraction;
                }
            }

            // left
            collision = _gameWorld.PhysicsWorld.RayCastToClosest(startPosition - offsetSide, endPosition - offsetSide, _doesBlockVisibleLineOfFireFunc);
            // It returns a Fixture rather than a physics object so check does Body.UserData contain a ITargetable implement
            if (collision.HasValue && collision.Value.Fraction < closestTargetFraction)
            {
                GameObject physicsObject = collision.Value.Fixture.Body.UserData as GameObject;
                if (physicsObject is ITargetable)
                {
                    closestTargetObject = physicsObject;
                    closestTargetFraction = collision.Value.Fraction;
                }
            }

            // right
            collision = _gameWorld.PhysicsWorld.RayCastToClosest(startPosition + offsetSide, endPosition + offsetSide, _doesBlockVisibleLineOfFireFunc);
            // It returns a Fixture rather than a physics object so check does Body.UserData contain a ITargetable implement
            if (collision.HasValue && collision.Value.Fraction < closestTargetFraction)
            {
                GameObject physicsObject = collision.Value.Fixture.Body.UserData as GameObject;
                if (physicsObject is ITargetable)
                {
                    closestTargetObject = physicsObject;
                    closestTargetFraction = collision.Value.Fraction;
                }
            }

            // A target was found
            if (closestTargetObject != null)
            {
                // Work out the angle between the direction the crosshair is facing and the found target
                Vector2 distanceBetween = closestTargetObject.Body.Position - localPlayer.Body.Position; // Vector from player to target
                // Angle of the target relative to the crosshair, wrapped into [-π, π].
                float angleDistance = MathHelper.WrapAngle(MyMath.VectorToAngle(distanceBetween) - crosshairDirection);

                // Work out the vectors from the crosshair direction to target
                float distanceFromCrosshair = distanceBetween.Length();
                // Projects the target onto the crosshair axis and its normal. For example, a
                // target 4 away at 0.1 rad gives about 3.98 along the crosshair and 0.40 sideways.
                // At 0.3 rad the sideways part is about 1.18, clamped to 0.5.
                float distanceFromCrosshairX = distanceFromCrosshair * MathF.Cos(angleDistance);
                float distanceFromCrosshairY = distanceFromCrosshair * MathF.Sin(angleDistance);
                Vector2 angle = MyMath.AngleToVector(crosshairDirection);
                Vector2 normalToAngle = MyMath.AngleToVector(crosshairDirection + MathHelper.PiOver2);

                // The aim point lies at the target's depth along the crosshair and is pulled
                // sideways toward it by no more than MaxAutoAimDistance.
                return startPosition 
                    + (angle * distanceFromCrosshairX) 
                    + (normalToAngle * MathHelper.Clamp(distanceFromCrosshairY, -MaxAutoAimDistance, MaxAutoAimDistance));
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Auto-aim ray filter. Mask tiles stop the ray even though they aren't shootable. They are
        /// checked before CanCollideWith, so a mask tile blocks even if it is a sensor.
        /// </summary>
        private bool DoesBlockVisibleLineOfFire(Fixture fixture)
        {
            if (fixture.Body.UserData is MaskTile)
            {
                return true;
            }
            return CanCollideWith(fixture);
        }

        /// <summary>
        /// Find a target to partially auto aim at by seeking the closest object within a 1x1 square then
        /// adjusting by moving 0.5 tile from aim towards target if enabled and there is a target.
        /// </summary>
        public GameObject FindPartialAutoAimTarget(Vector2 position)
        {
            _targetPosition = position;
            _closestObject = null;
            // Limit how far a target can be
            _closestDistance = MaxAutoAimDistance;

            Vector2 offsetDiff = new Vector2(MaxAutoAimDistance, MaxAutoAimDistance);
            AABB mask = new AABB(position - offsetDiff, position + offsetDiff);
            _gameWorld.PhysicsWorld.QueryAABB(_findPartialAutoAimQueryCallbackFunc, ref mask);

            return _closestObject;
        }

        /// <summary>
        /// AABB query callback to find the closest target-able object and movement distance away from target.
        /// </summary>
        private bool FindPartialAutoAimTargetQueryCallback(Fixture fixture)
        {
            GameObject gameObject = fixture.Body.UserData as GameObject;
            // Only count target-able objects
            if (!(gameObject is ITargetable) || !gameObject.IsEnabled)
            {
                // Every callback returns true, so the query visits all fixtures in the box rather
                // than stopping early.
                return true;
            }
            float distanceToTarget = fixture.DistanceBetween(_targetPosition);
            // Only care about objects that are closer
            if (distanceToTarget > _closestDistance)
            {
                return true;
            }
            // Visibility is tested at the point the aim would move to, not at the object. An
            // object is skipped when that adjusted point is hidden from the player.
            Vector2 adjustment = MyMath.TruncateVector(gameObject.Body.Position - _targetPosition, MaxAutoAimDistance);
            Vector2 adjustedTargetPosition = _targetPosition + adjustment;
            if (IsViewObstructed(adjustedTargetPosition))
            {
                return true;
            }
            // Set parameters for closer object
            _closestObject = gameObject;
            _closestDistance = distanceToTarget;
            return true;
        }

        /// <summary>
        /// Check is there a target within range inclusive of the edge.
        /// If it returns true then closestDistance will be the distance of the closest object.
        /// </summary>
        public bool IsTargetWithinRange(Vector2 position, float radius, out float closestDistance)
        {
            // A range query does not take into account wall position, so check the line of sight first.
            if (IsViewObstructed(position))
            {
                // closestDistance only carries meaning when the method returns true.
                closestDistance = 0;
                return false;
            }

            _isTargetWithinRange = false;
            _targetPosition = position;
            // The radius is both the half-size of the query box and the starting limit. Fixtures
            // in the box corners but farther than the radius never set the flag.
            _closestDistance = radius;
            Vector2 xyRadius = new Vector2(radius, radius);
            AABB mask = new AABB(position - xyRadius, position + xyRadius);
            _gameWorld.PhysicsWorld.QueryAABB(_isTargetWithinRangeQueryCallbackFunc, ref mask);

            closestDistance = _closestDistance;
            return _isTargetWithinRange;
        }

        /// <summary>
        /// AABB query callback to determine does a target object exist and how close it is in melee range.
        /// </summary>
        private bool IsTargetWithinRangeQueryCallback(Fixture fixture)
        {
            GameObject gameObject = fixture.Body.UserData as GameObject;
            // Only count target-able objects
            if (!(gameObject is ITargetable) || !gameObject.IsEnabled)
            {
                return true;
            }
            float distanceBetween = fixture.DistanceBetween(_targetPosition);
            // Only care about objects that are closer
            if (distanceBetween >= _closestDistance)
            {
                return true;
            }
            _isTargetWithinRange = true;
            _closestDistance = distanceBetween;
            return true;
        }

        private bool IsViewObstructed(Vector2 destination)
        {
            // Nothing obstructs the view of the local player's own position
            if (destination == _gameWorld.LocalPlayer.Body.Position)
            {
                return false;
            }
            // Convert target to a virtual ray and determine the line of sight
            return _gameWorld.PhysicsWorld.DoesRayCastCollide(_gameWorld.LocalPlayer.Body.Position, destination, _doesFixtureObstructViewFunc);
        }

        private bool DoesFixtureObstructView(Fixture fixture)
        {
            // Only light occluders block sight, so shootable or targetable bodies never hide each
            // other here.
            return fixture.Body.UserData is ILightOccluder;
        }

        public BulletFireDetail FireBullet()
        {
            float aimingAngleVariation = _gameWorld.LocalPlayer.AimingAngleVariation;
            // Spread is applied around the body's rotation, not the crosshair. With a variation of
            // 0.1 the shot angle falls anywhere in rotation ± 0.1 rad.
            float angle = _gameWorld.LocalPlayer.Body.Rotation
                + MyRandom.Instance.NextSingleInclusive(-aimingAngleVariation, aimingAngleVariation);
            Vector2 start = _gameWorld.LocalPlayer.Body.Position;
            // Bullet range is 20 units. EndPosition is always the full-range point, even when
            // something is hit.
            Vector2 end = _gameWorld.LocalPlayer.Body.Position + (MyMath.AngleToVector(angle) * 20);
            CollisionDetail collisionDetail = FindCollision(start, end, angle);
            return new BulletFireDetail(start, end, angle, collisionDetail);
        }

        /// <summary>
        /// Find the closest collisions between the position and the other closest collision with a shootable object.
        /// Store the CollisionDetail if it finds something and return it.
        /// </summary>
        private CollisionDetail FindCollision(Vector2 startPosition, Vector2 endPosition, float angle)
        {
            // Aim and shoot closest shootable object.
            RayCastCollision? collision = _gameWorld.PhysicsWorld.RayCastToClosest(startPosition, endPosition, _canCollideWithFunc);
            if (collision != null)
            {
                return new CollisionDetail(collision.Value, angle);
            }
            return null;
        }

        private bool CanCollideWith(Fixture fixture)
        {
            // Sensors never stop a bullet, even on shootable bodies.
            if (fixture.IsSensor)
            {
                return false;
            }
            IPhysicsObject physicsObject = fixture.Body.UserData as IPhysicsObject;
            // Only shootable objects can be collided and do not hit local player
            return physicsObject is IShootable && physicsObject.IsEnabled && !(physicsObject is LocalPlayer);
        }
    }
}
