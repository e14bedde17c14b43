/*
 * Traces a hitscan bullet for a player. It ray casts through the physics world from an origin out
 * to 20 units along an angle, and returns the closest qualifying hit wrapped in a
 * BulletFireDetail. One overload fires from the owner's body with a random spread. The other fires
 * from any origin at an exact angle.
 */
using System;
using FarseerPhysics.Dynamics;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models;
using FinalDays.Common.Models.GameObjects;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Services.Damage
{
    public class BulletHitCalculator
    {
        private readonly World _physicsWorld;
        private readonly Player _owner;
        private readonly Func<Fixture, bool> _canCollideWithFunc;

        public BulletHitCalculator(World physicsWorld, Player owner)
        {
            _physicsWorld = physicsWorld;
            _owner = owner;
            // The method group is converted to a delegate once and reused for every ray cast.
            _canCollideWithFunc = CanCollideWith;
        }

        public BulletFireDetail FireBullet(float maxVariation)
        {
            // The random offset lies between -maxVariation and maxVariation, so passing 0 fires
            // straight along the body's rotation.
            float angle = _owner.Body.Rotation + MyRandom.Instance.NextSingleInclusive(-maxVariation, maxVariation);
            return FireBullet(_owner.Body.Position, angle);
        }

        public BulletFireDetail FireBullet(Vector2 origin, float angle)
        {
            const float bulletDistance = 20f;

            var startPosition = origin;
            var endPosition = origin + MyMath.AngleToVector(angle, bulletDistance);

            var collisionDetail = FindCollision(startPosition, endPosition, angle);

            return new BulletFireDetail(startPosition, endPosition, angle, collisionDetail);
        }

        private CollisionDetail FindCollision(Vector2 startPosition, Vector2 endPosition, float angle)
        {
            var hit = _physicsWorld.RayCastToClosest(startPosition, endPosition, _canCollideWithFunc);
            // A null result makes BulletFireDetail.StopPosition fall back to the full-length end
            // point.
            return hit.HasValue ? new CollisionDetail(hit.Value, angle) : null;
        }

        public bool CanCollideWith(Fixture fixture)
        {
            if (fixture.IsSensor)
            {
                return false;
            }

            // Sensors, bodies whose UserData isn't an IPhysicsObject, objects that aren't
            // IShootable, disabled objects and the shooter itself are all passed through by the
            // ray.
            var physicsObject = fixture.Body.UserData as IPhysicsObject;
            return physicsObject is IShootable && physicsObject.IsEnabled && physicsObject != _owner;
        }
    }
}
