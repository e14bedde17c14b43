namespace FinalDays.Server.Services.Maps.Generation.Delaunay
{
    /// <summary>
    /// A triangle with its corners in counter-clockwise order.
    /// </summary>
    internal class DelaunayTriangle
    {
        public Vertex A { get; }
        public Vertex B { get; }
        public Vertex C { get; }

        public DelaunayTriangle(Vertex a, Vertex b, Vertex c)
        {
            A = a;
            if (GetOrientation(a, b, c) < 0)
            {
                B = c;
                C = b;
            }
            else
            {
                B = b;
                C = c;
            }
        }

        public bool HasVertex(Vertex vertex)
        {
            return A == vertex || B == vertex || C == vertex;
        }

        /// <summary>
        /// Gets whether the vertex lies strictly inside the circle through the three corners.
        /// </summary>
        public bool IsInCircumcircle(Vertex vertex)
        {
            double adx = (double)A.X - vertex.X;
            double ady = (double)A.Y - vertex.Y;
            double bdx = (double)B.X - vertex.X;
            double bdy = (double)B.Y - vertex.Y;
            double cdx = (double)C.X - vertex.X;
            double cdy = (double)C.Y - vertex.Y;

            double aLift = adx * adx + ady * ady;
            double bLift = bdx * bdx + bdy * bdy;
            double cLift = cdx * cdx + cdy * cdy;

            double determinant = adx * (bdy * cLift - cdy * bLift)
                                 - ady * (bdx * cLift - cdx * bLift)
                                 + aLift * (bdx * cdy - bdy * cdx);
            return determinant > 0;
        }

        /// <summary>
        /// Positive when a, b, c turn counter-clockwise, negative when clockwise, zero when in a line.
        /// </summary>
        public static double GetOrientation(Vertex a, Vertex b, Vertex c)
        {
            return ((double)b.X - a.X) * ((double)c.Y - a.Y) - ((double)b.Y - a.Y) * ((double)c.X - a.X);
        }
    }
}
