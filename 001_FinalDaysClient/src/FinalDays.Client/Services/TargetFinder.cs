/*
 * Finds aim-assist targets for the local player by querying the physics world.
 * FindFullAutoAimTarget casts three parallel rays along the crosshair direction and projects the
 * nearest targetable hit onto the aim line. FindPartialAutoAimTarget and IsTargetWithinRange
 * search a square around a point for the closest enabled targetable fixture. Those two queries
 * write their search point and best distance into shared fields that the callbacks read and
 * update, so one query must finish before another starts.
 */
using System;
using FarseerPhysics.Collision;
using FarseerPhysics.Dynamics;
using FinalDays.Client.Models.GameObjects;
using FinalDays.Client.Services.World;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.MapTiles;
using FinalDays.Common.Services.Damage;
using Microsoft.Xna.Framework;

namespace FinalDays.Client.Services
{
    internal class TargetFinder
    {
        private readonly GameWorld _gameWorld;
        private readonly BulletHitCalculator _bulletHitCalculator;

        private Vector2 _targetPosition;
        private GameObject _closestObject;
        private float _closestDistance;
        private bool _isTargetWithinRange;

        public const float MaxAutoAimDistance = 0.5f;

        /// <summary>
        /// The callbacks are turned into delegates once here, so each query does not create a new
        /// delegate from the method group.
        /// </summary>
        private readonly Func<Fixture, bool> _doesBlockVisibleLineOfFireFunc;
        private readonly Func<Fixture, bool> _findPartialAutoAimQueryCallbackFunc;
        private readonly Func<Fixture, bool> _isTargetWithinRangeQueryCallbackFunc;
        private readonly Func<Fixture, bool> _doesFixtureObstructViewFunc;

        public TargetFinder(GameWorld gameWorld)
        {
            _gameWorld = gameWorld;
            _bulletHitCalculator = new BulletHitCalculator(_gameWorld.PhysicsWorld, (Player) _gameWorld.LocalPlayer);
            _doesBlockVisibleLineOfFireFunc = DoesBlockVisibleLineOfFire;
            _findPartialAutoAimQueryCallbackFunc = FindPartialAutoAimTargetQueryCallback;
            _isTargetWithinRangeQueryCallbackFunc = IsTargetWithinRangeQueryCallback;
            _doesFixtureObstructViewFunc = DoesFixtureObstructView;
        }

        public Vector2? FindFullAutoAimTarget(float crosshairDirection)
        {
            LocalPlayer localPlayer = _gameWorld.LocalPlayer;
            Vector2 startPosition = localPlayer.Body.Position;
            Vector2 globalCrosshairOffset = MyMath.AngleToVector(crosshairDirection);
            Vector2 globalEndPosition = startPosition + globalCrosshairOffset * 19f;
            Vector2 aimPerpendicularVector = MyMath.AngleToVector(crosshairDirection + MathHelper.PiOver2);
            // The side rays run half a unit either side of the centre ray, so the three together
            // sweep a band one unit wide.
            Vector2 halfPlayerWidthVector = aimPerpendicularVector * 0.5f;

            GameObject closestObject = null;
            float closestFraction = 99f;

            RayCastCollision? rayCastCollision = _gameWorld.PhysicsWorld.RayCastToClosest(startPosition, globalEndPosition, _doesBlockVisibleLineOfFireFunc);
            if (rayCastCollision.HasValue) 
            {
                var gameObject = rayCastCollision.Value.Fixture.Body.UserData as GameObject;
                if (gameObject is ITargetable) 
                {
                    closestObject = gameObject;
                    closestFraction = rayCastCollision.Value.Fraction;
                }
            }

            rayCastCollision = _gameWorld.PhysicsWorld.RayCastToClosest(startPosition - halfPlayerWidthVector, globalEndPosition - halfPlayerWidthVector, _doesBlockVisibleLineOfFireFunc);
            // A side ray replaces the current choice only when its targetable hit lies strictly
            // nearer along the ray than the best fraction so far.
            if (rayCastCollision.HasValue && rayCastCollision.Value.Fraction < closestFraction) 
            {
                var gameObject = rayCastCollision.Value.Fixture.Body.UserData as GameObject;
                if (gameObject is ITargetable) 
                {
                    closestObject = gameObject;
                    closestFraction = rayCastCollision.Value.Fraction;
                }
            }

            rayCastCollision = _gameWorld.PhysicsWorld.RayCastToClosest(startPosition + halfPlayerWidthVector, globalEndPosition + halfPlayerWidthVector, _doesBlockVisibleLineOfFireFunc);
            if (rayCastCollision.HasValue && rayCastCollision.Value.Fraction < closestFraction) 
            {
                var gameObject = rayCastCollision.Value.Fixture.Body.UserData as GameObject;
                if (gameObject is ITargetable) 
                {
                    closestObject = gameObject;
                    closestFraction = rayCastCollision.Value.Fraction;
                }
            }

            if (closestObject == null)
                return null;

            // The target offset is split against the aim: targetSide, using the cosine, is the
            // distance along the aim, and targetForward, using the sine, is the distance across
            // it. The result lies on the aim line at that along-distance, shifted sideways by at
            // most 0.5. At 4 units and 0.1 radians off the aim, across is 0.40 and is kept as is;
            // at 0.3 radians it is 1.18 and is clamped to 0.5.
            Vector2 globalTargetOffset = closestObject.Body.Position - localPlayer.Body.Position;
            float targetAngle = MathHelper.WrapAngle(MyMath.VectorToAngle(globalTargetOffset) - crosshairDirection);
            float globalTargetDistance = globalTargetOffset.Length();
            float targetSide = globalTargetDistance * MathF.Cos(targetAngle);
            float targetForward = globalTargetDistance * MathF.Sin(targetAngle);

            Vector2 globalPosition = startPosition + globalCrosshairOffset * targetSide;
            globalPosition += aimPerpendicularVector * MathHelper.Clamp(targetForward, -MaxAutoAimDistance, MaxAutoAimDistance);

            return globalPosition;
        }

        private bool DoesBlockVisibleLineOfFire(Fixture fixture)
        {
            // Mask tiles always stop these rays; any other fixture stops them only if the bullet
            // hit calculator says a bullet can collide with it.
            if (fixture.Body.UserData is MaskTile)
                return true;
            return _bulletHitCalculator.CanCollideWith(fixture);
        }

        public GameObject FindPartialAutoAimTarget(Vector2 position)
        {
            _targetPosition = position;
            _closestObject = null;
            // Because the best distance starts at MaxAutoAimDistance, only fixtures within 0.5 of
            // the point can win, even though the square query reaches farther at its corners.
            _closestDistance = MaxAutoAimDistance;

            var size = new Vector2(MaxAutoAimDistance, MaxAutoAimDistance);
            var area = new AABB(position - size, position + size);
            _gameWorld.PhysicsWorld.QueryAABB(_findPartialAutoAimQueryCallbackFunc, ref area);

            return _closestObject;
        }

        private bool FindPartialAutoAimTargetQueryCallback(Fixture fixture)
        {
            var gameObject = fixture.Body.UserData as GameObject;
            if (!(gameObject is ITargetable) || !gameObject.IsEnabled)
                return true;

            float distance = fixture.DistanceBetween(_targetPosition);

            // A fixture exactly as far as the current best still replaces it, because the test is
            // strict. IsTargetWithinRange uses >= instead, so there the first one found keeps the
            // tie.
            if (distance > _closestDistance)
                return true;

            // The sight check is aimed at the search point plus the offset to the object's body
            // centre, passed through TruncateVector with MaxAutoAimDistance, rather than at the
            // search point itself.
            Vector2 playerPosition = _targetPosition + MyMath.TruncateVector(gameObject.Body.Position - _targetPosition, MaxAutoAimDistance);
            if (IsViewObstructed(playerPosition))
                return true;

            _closestObject = gameObject;
            _closestDistance = distance;

            return true;
        }

        public bool IsTargetWithinRange(Vector2 position, float radius, out float closestDistance)
        {
            // If the local player cannot see the point, no search is made and the out distance is
            // 0.
            if (IsViewObstructed(position))
            {
                closestDistance = 0f;
                return false;
            }

            _isTargetWithinRange = false;
            _targetPosition = position;
            // The radius is the starting best distance. With no target inside it, the method
            // returns false and closestDistance equals the radius.
            _closestDistance = radius;

            var size = new Vector2(radius, radius);
            var area = new AABB(position - size, position + size);
            _gameWorld.PhysicsWorld.QueryAABB(_isTargetWithinRangeQueryCallbackFunc, ref area);

            closestDistance = _closestDistance;
            return _isTargetWithinRange;
        }

        private bool IsTargetWithinRangeQueryCallback(Fixture fixture)
        {
            var gameObject = fixture.Body.UserData as GameObject;
            if (!(gameObject is ITargetable) || !gameObject.IsEnabled)
                return true;

            float distance = fixture.DistanceBetween(_targetPosition);
            if (distance >= _closestDistance)
                return true;

            _isTargetWithinRange = true;
            _closestDistance = distance;

            return true;
        }

        private bool IsViewObstructed(Vector2 destination)
        {
            // When the destination is the player's own position, no ray is cast and the view
            // counts as clear.
            if (destination == _gameWorld.LocalPlayer.Body.Position)
                return false;

            return _gameWorld.PhysicsWorld.DoesRayCastCollide(_gameWorld.LocalPlayer.Body.Position, destination, _doesFixtureObstructViewFunc);
        }

        private bool DoesFixtureObstructView(Fixture fixture)
        {
            // Only bodies carrying an ILightOccluder block sight here, which is a different rule
            // from the one used for the full auto-aim rays.
            return fixture.Body.UserData is ILightOccluder;
        }
    }
}
