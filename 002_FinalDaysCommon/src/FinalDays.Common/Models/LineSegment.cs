using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models
{
    public struct LineSegment
    {
        public Vector2 Point1 { get; }
        public Vector2 Point2 { get; }

        public LineSegment(Vector2 p1, Vector2 p2)
        {
            Point1 = p1;
            Point2 = p2;
        }

        /// <summary>
        /// The component-wise minimum of both segments' end points.
        /// </summary>
        public static Vector2 Min(ref LineSegment a, ref LineSegment b)
        {
            return Vector2.Min(Vector2.Min(a.Point1, a.Point2), Vector2.Min(b.Point1, b.Point2));
        }

        /// <summary>
        /// The component-wise maximum of both segments' end points.
        /// </summary>
        public static Vector2 Max(ref LineSegment a, ref LineSegment b)
        {
            return Vector2.Max(Vector2.Max(a.Point1, a.Point2), Vector2.Max(b.Point1, b.Point2));
        }
    }
}
