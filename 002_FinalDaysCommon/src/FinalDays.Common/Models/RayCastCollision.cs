using FarseerPhysics.Dynamics;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models
{
    /// <summary>
    /// One fixture hit by a ray cast.
    /// </summary>
    public struct RayCastCollision
    {
        public Fixture Fixture { get; }
        public Vector2 Point { get; }
        public Vector2 Normal { get; }
        public float Fraction { get; }

        public RayCastCollision(Fixture fixture, Vector2 point, Vector2 normal, float fraction)
        {
            Fixture = fixture;
            Point = point;
            Normal = normal;
            Fraction = fraction;
        }
    }
}
