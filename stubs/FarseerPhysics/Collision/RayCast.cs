// Replacement for Farseer's ray-cast input/output records, written for Final Days from the game's calls.
using Microsoft.Xna.Framework;

namespace FarseerPhysics.Collision
{
    /// <summary>A ray from Point1 towards Point2, cut at MaxFraction of that length.</summary>
    public struct RayCastInput
    {
        public Vector2 Point1;
        public Vector2 Point2;
        public float MaxFraction;
    }

    /// <summary>Where a ray hit: the fraction of the ray's length and the surface normal there.</summary>
    public struct RayCastOutput
    {
        public float Fraction;
        public Vector2 Normal;
    }
}
