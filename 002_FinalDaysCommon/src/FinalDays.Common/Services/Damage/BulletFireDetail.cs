/*
 * Immutable result of one bullet trace: its start, its full-length end, its angle and the
 * collision, which is null when nothing was hit.
 */
using FinalDays.Common.Models;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Services.Damage
{
    public class BulletFireDetail
    {
        public Vector2 StartPosition { get; }
        public Vector2 EndPosition { get; }
        public float Angle { get; }
        public CollisionDetail CollisionDetail { get; }
        /// <summary>
        /// Where the bullet actually stopped: the hit point if it collided, otherwise the end of
        /// its full path.
        /// </summary>
        public Vector2 StopPosition => CollisionDetail?.CollisionPoint ?? EndPosition;

        public BulletFireDetail(Vector2 startPosition, Vector2 endPosition, float angle,
            CollisionDetail collisionDetail)
        {
            StartPosition = startPosition;
            EndPosition = endPosition;
            Angle = angle;
            CollisionDetail = collisionDetail;
        }
    }
}
