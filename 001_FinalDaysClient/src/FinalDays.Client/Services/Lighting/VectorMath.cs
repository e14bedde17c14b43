/*
 * Helpers for intersecting 2D lines and blending 2D points.
 */
using Microsoft.Xna.Framework;

namespace FinalDays.Client.Services.Lighting
{
    internal static class VectorMath
    {
        /// <summary>
        /// Returns p1 + s(p2 − p1) where the infinite lines meet; parallel lines give a zero
        /// denominator and non-finite components.
        /// </summary>
        public static Vector2 LineLineIntersection(Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4)
        {
            var numerator = (p4.X - p3.X) * (p1.Y - p3.Y) - (p4.Y - p3.Y) * (p1.X - p3.X);
            var denominator = (p4.Y - p3.Y) * (p2.X - p1.X) - (p4.X - p3.X) * (p2.Y - p1.Y);
            var s = numerator / denominator;
            return new Vector2(p1.X + s * (p2.X - p1.X), p1.Y + s * (p2.Y - p1.Y));
        }

        /// <summary>
        /// f = 0 gives p and f = 1 gives q; f = 0.25 gives 0.75p + 0.25q.
        /// </summary>
        public static Vector2 Interpolate(Vector2 p, Vector2 q, float f)
        {
            var inverse = 1f - f;
            return new Vector2(p.X * inverse + q.X * f, p.Y * inverse + q.Y * f);
        }
    }
}
