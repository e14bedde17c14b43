// Replacement for Farseer's PolygonShape, written for Final Days from the game's calls: a convex polygon
// kept counter-clockwise with outward edge normals.
using System;
using FarseerPhysics.Common;
using Microsoft.Xna.Framework;

namespace FarseerPhysics.Collision.Shapes
{
    public class PolygonShape : Shape
    {
        private float _area;
        private Vector2 _centroid;
        private float _areaInertia;

        public PolygonShape(Vertices vertices, float density)
            : base(ShapeType.Polygon, density)
        {
            Vertices = new Vertices(vertices);
            if (Vertices.GetSignedArea() < 0)
                Vertices.Reverse();

            Normals = new Vertices(Vertices.Count);
            for (int i = 0; i < Vertices.Count; i++)
            {
                Vector2 edge = Vertices[(i + 1) % Vertices.Count] - Vertices[i];
                Normals.Add(MathUtils.SafeNormalize(new Vector2(edge.Y, -edge.X), Vector2.UnitX));
            }

            ComputeAreaProperties();
        }

        /// <summary>The corners in body coordinates, counter-clockwise.</summary>
        public Vertices Vertices { get; }

        /// <summary>Outward unit normal of the edge from vertex i to vertex i + 1.</summary>
        public Vertices Normals { get; }

        internal override float Area => _area;

        internal override Vector2 Centroid => _centroid;

        internal override float AreaInertia => _areaInertia;

        public override Shape Clone() => new PolygonShape(Vertices, Density);

        private void ComputeAreaProperties()
        {
            // Sum the triangles (origin, v[i], v[i+1]).
            float area = 0, inertia = 0;
            Vector2 weighted = Vector2.Zero;
            for (int i = 0; i < Vertices.Count; i++)
            {
                Vector2 a = Vertices[i];
                Vector2 b = Vertices[(i + 1) % Vertices.Count];
                float cross = MathUtils.Cross(a, b);
                float triangleArea = cross / 2;
                area += triangleArea;
                weighted += triangleArea * (a + b) / 3;
                inertia += cross / 12 * (Vector2.Dot(a, a) + Vector2.Dot(a, b) + Vector2.Dot(b, b));
            }

            _area = area;
            _centroid = area > Settings.Epsilon ? weighted / area : Vector2.Zero;
            _areaInertia = inertia;
        }

        public override void ComputeAABB(out AABB aabb, ref Transform transform)
        {
            Vector2 min = transform.Apply(Vertices[0]);
            Vector2 max = min;
            for (int i = 1; i < Vertices.Count; i++)
            {
                Vector2 v = transform.Apply(Vertices[i]);
                min = Vector2.Min(min, v);
                max = Vector2.Max(max, v);
            }
            aabb = new AABB { LowerBound = min, UpperBound = max };
        }

        public override bool TestPoint(ref Transform transform, ref Vector2 point)
        {
            Vector2 local = transform.InverseApply(point);
            for (int i = 0; i < Vertices.Count; i++)
                if (Vector2.Dot(Normals[i], local - Vertices[i]) > 0)
                    return false;
            return true;
        }

        public override bool RayCast(out RayCastOutput output, ref RayCastInput input, ref Transform transform)
        {
            output = default;

            // Clip the ray against every edge's half plane, in local coordinates.
            Vector2 p1 = transform.InverseApply(input.Point1);
            Vector2 d = transform.InverseApply(input.Point2) - p1;

            float lower = 0, upper = input.MaxFraction;
            int enteringEdge = -1;
            for (int i = 0; i < Vertices.Count; i++)
            {
                float numerator = Vector2.Dot(Normals[i], Vertices[i] - p1);
                float denominator = Vector2.Dot(Normals[i], d);
                if (denominator == 0)
                {
                    if (numerator < 0)
                        return false;
                }
                else if (denominator < 0 && numerator < lower * denominator)
                {
                    lower = numerator / denominator;
                    enteringEdge = i;
                }
                else if (denominator > 0 && numerator < upper * denominator)
                {
                    upper = numerator / denominator;
                }

                if (upper < lower)
                    return false;
            }

            // No entering edge means the ray starts inside the polygon: that is not a hit.
            if (enteringEdge < 0)
                return false;

            output.Fraction = lower;
            output.Normal = transform.Rotate(Normals[enteringEdge]);
            return true;
        }
    }
}
