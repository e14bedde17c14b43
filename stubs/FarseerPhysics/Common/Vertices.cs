// Replacement for Farseer's Vertices, written for Final Days from the game's calls: a list of polygon points.
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace FarseerPhysics.Common
{
    public class Vertices : List<Vector2>
    {
        public Vertices()
        {
        }

        public Vertices(int capacity)
            : base(capacity)
        {
        }

        public Vertices(IEnumerable<Vector2> vertices)
            : base(vertices)
        {
        }

        /// <summary>The signed area (positive when the points run counter-clockwise).</summary>
        public float GetSignedArea()
        {
            float sum = 0;
            for (int i = 0; i < Count; i++)
                sum += MathUtils.Cross(this[i], this[(i + 1) % Count]);
            return sum / 2;
        }
    }
}
