// Replacement for Farseer's shape distance query, written for Final Days from the game's calls:
// the distance between two convex shapes (circles are points with a radius), found by testing
// vertices against edges rather than by an iterative simplex search.
using System;
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Common;
using Microsoft.Xna.Framework;

namespace FarseerPhysics.Collision
{
    /// <summary>A shape reduced to its corner points (one point for a circle) and a radius.</summary>
    public class DistanceProxy
    {
        public Vertices Vertices = new Vertices(8);
        public float Radius;

        public void Set(Shape shape, int index)
        {
            Vertices.Clear();
            switch (shape)
            {
                case CircleShape circle:
                    Vertices.Add(circle.Position);
                    Radius = circle.Radius;
                    break;
                case PolygonShape polygon:
                    Vertices.AddRange(polygon.Vertices);
                    Radius = 0;
                    break;
                default:
                    throw new NotSupportedException("Unsupported shape " + shape?.GetType().Name);
            }
        }
    }

    public class DistanceInput
    {
        public DistanceProxy ProxyA = new DistanceProxy();
        public DistanceProxy ProxyB = new DistanceProxy();
        public Transform TransformA;
        public Transform TransformB;
        public bool UseRadii;
    }

    public struct DistanceOutput
    {
        /// <summary>Distance between the shapes (zero when they overlap).</summary>
        public float Distance;

        /// <summary>Closest point on shape A.</summary>
        public Vector2 PointA;

        /// <summary>Closest point on shape B.</summary>
        public Vector2 PointB;
    }

    /// <summary>Kept for the call signature; this implementation needs no warm-start data.</summary>
    public struct SimplexCache
    {
        public int Count;
    }

    public static class Distance
    {
        public static void ComputeDistance(out DistanceOutput output, out SimplexCache cache, DistanceInput input)
        {
            cache = default;
            output = default;

            Span<Vector2> a = stackalloc Vector2[input.ProxyA.Vertices.Count];
            Span<Vector2> b = stackalloc Vector2[input.ProxyB.Vertices.Count];
            for (int i = 0; i < a.Length; i++)
                a[i] = input.TransformA.Apply(input.ProxyA.Vertices[i]);
            for (int i = 0; i < b.Length; i++)
                b[i] = input.TransformB.Apply(input.ProxyB.Vertices[i]);

            ClosestPoints(a, b, out Vector2 pointA, out Vector2 pointB);
            float distance = Vector2.Distance(pointA, pointB);

            if (input.UseRadii)
            {
                float radii = input.ProxyA.Radius + input.ProxyB.Radius;
                if (distance > radii && distance > Settings.Epsilon)
                {
                    Vector2 normal = (pointB - pointA) / distance;
                    pointA += input.ProxyA.Radius * normal;
                    pointB -= input.ProxyB.Radius * normal;
                    distance -= radii;
                }
                else
                {
                    Vector2 middle = (pointA + pointB) / 2;
                    pointA = middle;
                    pointB = middle;
                    distance = 0;
                }
            }

            output.Distance = distance;
            output.PointA = pointA;
            output.PointB = pointB;
        }

        /// <summary>Closest points between two convex point sets (points, segments or polygons).</summary>
        private static void ClosestPoints(ReadOnlySpan<Vector2> a, ReadOnlySpan<Vector2> b, out Vector2 pointA, out Vector2 pointB)
        {
            if (Overlap(a, b, out Vector2 inside))
            {
                pointA = inside;
                pointB = inside;
                return;
            }

            float best = float.MaxValue;
            pointA = a[0];
            pointB = b[0];

            // For disjoint convex sets, one closest point is always a vertex of one of them.
            for (int i = 0; i < a.Length; i++)
            {
                Vector2 onB = ClosestOnOutline(b, a[i]);
                float d = Vector2.DistanceSquared(a[i], onB);
                if (d < best)
                {
                    best = d;
                    pointA = a[i];
                    pointB = onB;
                }
            }

            for (int i = 0; i < b.Length; i++)
            {
                Vector2 onA = ClosestOnOutline(a, b[i]);
                float d = Vector2.DistanceSquared(b[i], onA);
                if (d < best)
                {
                    best = d;
                    pointA = onA;
                    pointB = b[i];
                }
            }
        }

        private static Vector2 ClosestOnOutline(ReadOnlySpan<Vector2> polygon, Vector2 point)
        {
            if (polygon.Length == 1)
                return polygon[0];

            float best = float.MaxValue;
            Vector2 result = polygon[0];
            int edges = polygon.Length == 2 ? 1 : polygon.Length;
            for (int i = 0; i < edges; i++)
            {
                Vector2 candidate = ClosestOnSegment(polygon[i], polygon[(i + 1) % polygon.Length], point);
                float d = Vector2.DistanceSquared(candidate, point);
                if (d < best)
                {
                    best = d;
                    result = candidate;
                }
            }
            return result;
        }

        internal static Vector2 ClosestOnSegment(Vector2 start, Vector2 end, Vector2 point)
        {
            Vector2 edge = end - start;
            float lengthSquared = edge.LengthSquared();
            if (lengthSquared < Settings.Epsilon)
                return start;
            float t = MathUtils.Clamp(Vector2.Dot(point - start, edge) / lengthSquared, 0, 1);
            return start + t * edge;
        }

        /// <summary>True when the two convex sets overlap; gives a point inside both if so.</summary>
        private static bool Overlap(ReadOnlySpan<Vector2> a, ReadOnlySpan<Vector2> b, out Vector2 inside)
        {
            inside = default;
            if (a.Length >= 3 && b.Length == 1)
            {
                inside = b[0];
                return ContainsPoint(a, b[0]);
            }
            if (b.Length >= 3 && a.Length == 1)
            {
                inside = a[0];
                return ContainsPoint(b, a[0]);
            }
            if (a.Length < 3 || b.Length < 3)
                return false;

            if (Separated(a, b) || Separated(b, a))
                return false;

            // Overlapping: report a vertex contained in the other polygon, or the middle of the centres.
            foreach (Vector2 v in a)
                if (ContainsPoint(b, v)) { inside = v; return true; }
            foreach (Vector2 v in b)
                if (ContainsPoint(a, v)) { inside = v; return true; }
            inside = (Average(a) + Average(b)) / 2;
            return true;
        }

        private static Vector2 Average(ReadOnlySpan<Vector2> points)
        {
            Vector2 sum = Vector2.Zero;
            foreach (Vector2 p in points)
                sum += p;
            return sum / points.Length;
        }

        private static bool ContainsPoint(ReadOnlySpan<Vector2> polygon, Vector2 point)
        {
            float orientation = Orientation(polygon);
            for (int i = 0; i < polygon.Length; i++)
            {
                Vector2 edge = polygon[(i + 1) % polygon.Length] - polygon[i];
                if (orientation * MathUtils.Cross(edge, point - polygon[i]) < 0)
                    return false;
            }
            return true;
        }

        /// <summary>True if an edge of <paramref name="a"/> separates the two polygons.</summary>
        private static bool Separated(ReadOnlySpan<Vector2> a, ReadOnlySpan<Vector2> b)
        {
            float orientation = Orientation(a);
            for (int i = 0; i < a.Length; i++)
            {
                Vector2 edge = a[(i + 1) % a.Length] - a[i];
                Vector2 outward = orientation * new Vector2(edge.Y, -edge.X);
                bool allOutside = true;
                foreach (Vector2 v in b)
                {
                    if (Vector2.Dot(outward, v - a[i]) <= 0)
                    {
                        allOutside = false;
                        break;
                    }
                }
                if (allOutside)
                    return true;
            }
            return false;
        }

        private static float Orientation(ReadOnlySpan<Vector2> polygon)
        {
            float sum = 0;
            for (int i = 0; i < polygon.Length; i++)
                sum += MathUtils.Cross(polygon[i], polygon[(i + 1) % polygon.Length]);
            return sum >= 0 ? 1 : -1;
        }
    }
}
