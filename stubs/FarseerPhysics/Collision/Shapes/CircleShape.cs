// Replacement for Farseer's CircleShape, written for Final Days from the game's calls.
using System;
using FarseerPhysics.Common;
using Microsoft.Xna.Framework;

namespace FarseerPhysics.Collision.Shapes
{
    public class CircleShape : Shape
    {
        public CircleShape(float radius, float density)
            : base(ShapeType.Circle, density)
        {
            Radius = radius;
        }

        /// <summary>Centre of the circle in body coordinates.</summary>
        public Vector2 Position { get; set; }

        internal override float Area => MathHelper.Pi * Radius * Radius;

        internal override Vector2 Centroid => Position;

        internal override float AreaInertia => Area * (0.5f * Radius * Radius + Position.LengthSquared());

        public override Shape Clone() => new CircleShape(Radius, Density) { Position = Position };

        public override void ComputeAABB(out AABB aabb, ref Transform transform)
        {
            Vector2 center = transform.Apply(Position);
            var r = new Vector2(Radius);
            aabb = new AABB { LowerBound = center - r, UpperBound = center + r };
        }

        public override bool TestPoint(ref Transform transform, ref Vector2 point)
        {
            return Vector2.DistanceSquared(transform.Apply(Position), point) <= Radius * Radius;
        }

        public override bool RayCast(out RayCastOutput output, ref RayCastInput input, ref Transform transform)
        {
            output = default;

            // Solve |p1 + t*d - c|^2 = r^2 for the smaller root t; a ray starting inside does not hit.
            Vector2 center = transform.Apply(Position);
            Vector2 s = input.Point1 - center;
            Vector2 d = input.Point2 - input.Point1;
            float a = d.LengthSquared();
            if (a < Settings.Epsilon)
                return false;

            float b = Vector2.Dot(s, d);
            float c = s.LengthSquared() - Radius * Radius;
            if (c < 0)
                return false;

            float discriminant = b * b - a * c;
            if (discriminant < 0)
                return false;

            float t = (-b - MathF.Sqrt(discriminant)) / a;
            if (t < 0 || t > input.MaxFraction)
                return false;

            output.Fraction = t;
            output.Normal = MathUtils.SafeNormalize(s + t * d, Vector2.UnitX);
            return true;
        }
    }
}
