// Replacement for Farseer's PolygonTools, written for Final Days from the game's calls:
// builds the point lists of simple convex shapes (counter-clockwise).
using System;
using Microsoft.Xna.Framework;

namespace FarseerPhysics.Common
{
    public static class PolygonTools
    {
        /// <summary>A rectangle centred on the origin, given its half width and half height.</summary>
        public static Vertices CreateRectangle(float hx, float hy)
        {
            return new Vertices(4)
            {
                new Vector2(-hx, -hy),
                new Vector2(hx, -hy),
                new Vector2(hx, hy),
                new Vector2(-hx, hy),
            };
        }

        /// <summary>An ellipse centred on the origin, approximated by the given number of edges.</summary>
        public static Vertices CreateEllipse(float xRadius, float yRadius, int numberOfEdges)
        {
            var vertices = new Vertices(numberOfEdges);
            float step = MathHelper.TwoPi / numberOfEdges;
            for (int i = 0; i < numberOfEdges; i++)
            {
                float angle = i * step;
                vertices.Add(new Vector2(xRadius * MathF.Cos(angle), yRadius * MathF.Sin(angle)));
            }
            return vertices;
        }
    }
}
