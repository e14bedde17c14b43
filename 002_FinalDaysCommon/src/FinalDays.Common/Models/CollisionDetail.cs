using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models
{
    /// <summary>
    /// Describes where a ray cast hit something and, for game objects, where along the laser the
    /// hit is taken to be.
    /// </summary>
    public class CollisionDetail
    {
        /// <summary>
        /// The game object that has been collided with. Will be NULL if a tile has been collided with.
        /// </summary>
        public GameObject CollidedWith { get; }

        /// <summary>
        /// The point where the collision between this laser and the detected object occurs.
        /// </summary>
        public Vector2 CollisionPoint { get; }

        /// <summary>
        /// The angle of collision.
        /// </summary>
        public float Angle { get; }

        /// <summary>
        /// The point the laser has hit.
        /// </summary>
        public Vector2 HitPoint { get; }

        /// <summary>
        /// The hit point, relative to the collided game object.
        /// </summary>
        public Vector2 RelativeHitPoint => HitPoint - CollidedWith.Body.Position;

        /// <summary>
        /// The distance between the hit point and the collided game object's position.
        /// </summary>
        public float HitDistance => RelativeHitPoint.Length();

        /// <summary>
        /// Bodies whose user data is not a GameObject, such as map tiles, give a null CollidedWith
        /// here.
        /// </summary>
        public CollisionDetail(RayCastCollision rayCastCollision, float angle)
            : this(
                rayCastCollision.Fixture.Body.UserData as GameObject,
                rayCastCollision.Point,
                angle
                )
        { }

        public CollisionDetail(GameObject collidedWith, Vector2 collisionPoint, float angle)
        {
            CollidedWith = collidedWith;
            CollisionPoint = collisionPoint;
            Angle = angle;

            // With no game object there is no body centre to correct against, so the raw collision
            // point is used. RelativeHitPoint and HitDistance read CollidedWith.Body, so use them
            // only when CollidedWith is set.
            HitPoint = CollidedWith != null ? CalculateHitPoint(CollidedWith, CollisionPoint, Angle) : CollisionPoint;
        }

        /// <summary>
        /// The two lines are perpendicular, so the result is the point on the laser's path closest
        /// to the body's centre. With the body at (0, 0) and the laser running along y = 0.2, the
        /// hit point is (0, 0.2).
        /// </summary>
        public static Vector2 CalculateHitPoint(GameObject collidedWith, Vector2 collisionPoint, float angle)
        {
            // Our HitPoint is the point the laser has hit, but the problem is that the body shape is only a circle, so it incorrectly calculates
            // the point between the intersection point of the ray and the circumference and the actual collision point.

            return MyMath.GetLineIntersectionPoint(
                // Make a line using the body's position in the direction of the collision point
                collidedWith.Body.Position, 
                collidedWith.Body.Position + MyMath.AngleToVector(angle + MathHelper.Pi / 2, 1),

                // Make a line using the collision point in the direction of the laser
                collisionPoint,
                collisionPoint + MyMath.AngleToVector(angle, 1)
                );
        }
    }
}
