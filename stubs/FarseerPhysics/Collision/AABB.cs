// Replacement for Farseer's AABB, written for Final Days from the game's calls: an axis-aligned box.
using System;
using Microsoft.Xna.Framework;

namespace FarseerPhysics.Collision
{
    public struct AABB
    {
        public Vector2 LowerBound;
        public Vector2 UpperBound;

        public AABB(Vector2 min, Vector2 max)
        {
            LowerBound = Vector2.Min(min, max);
            UpperBound = Vector2.Max(min, max);
        }

        public AABB(Vector2 center, float width, float height)
        {
            var half = new Vector2(width / 2, height / 2);
            LowerBound = center - half;
            UpperBound = center + half;
        }

        public Vector2 Center => (LowerBound + UpperBound) / 2;

        /// <summary>Half the size of the box.</summary>
        public Vector2 Extents => (UpperBound - LowerBound) / 2;

        public float Width => UpperBound.X - LowerBound.X;

        public float Height => UpperBound.Y - LowerBound.Y;

        public bool Contains(ref AABB other)
        {
            return LowerBound.X <= other.LowerBound.X && LowerBound.Y <= other.LowerBound.Y
                && other.UpperBound.X <= UpperBound.X && other.UpperBound.Y <= UpperBound.Y;
        }

        public bool Contains(ref Vector2 point)
        {
            return point.X >= LowerBound.X && point.X <= UpperBound.X && point.Y >= LowerBound.Y && point.Y <= UpperBound.Y;
        }

        public static bool TestOverlap(ref AABB a, ref AABB b)
        {
            return a.LowerBound.X <= b.UpperBound.X && b.LowerBound.X <= a.UpperBound.X
                && a.LowerBound.Y <= b.UpperBound.Y && b.LowerBound.Y <= a.UpperBound.Y;
        }

        internal AABB Expanded(float margin)
        {
            var m = new Vector2(margin);
            return new AABB { LowerBound = LowerBound - m, UpperBound = UpperBound + m };
        }
    }
}
