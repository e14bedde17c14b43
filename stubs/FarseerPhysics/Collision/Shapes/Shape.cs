// Replacement for Farseer's Shape, written for Final Days from the game's calls: the base of the
// collision shapes (circle and convex polygon) with their mass, bounds, point and ray tests.
using FarseerPhysics.Common;
using Microsoft.Xna.Framework;

namespace FarseerPhysics.Collision.Shapes
{
    public enum ShapeType
    {
        Circle,
        Polygon,
    }

    public abstract class Shape
    {
        protected Shape(ShapeType shapeType, float density)
        {
            ShapeType = shapeType;
            Density = density;
        }

        public ShapeType ShapeType { get; }

        /// <summary>Mass per unit area.</summary>
        public float Density { get; set; }

        /// <summary>The circle radius (zero for polygons).</summary>
        public float Radius { get; set; }

        /// <summary>Area of the shape.</summary>
        internal abstract float Area { get; }

        /// <summary>Centroid of the shape in body coordinates.</summary>
        internal abstract Vector2 Centroid { get; }

        /// <summary>Second moment of area about the body origin.</summary>
        internal abstract float AreaInertia { get; }

        public abstract Shape Clone();

        public abstract void ComputeAABB(out AABB aabb, ref Transform transform);

        public abstract bool TestPoint(ref Transform transform, ref Vector2 point);

        public abstract bool RayCast(out RayCastOutput output, ref RayCastInput input, ref Transform transform);
    }
}
