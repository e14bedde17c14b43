namespace FinalDays.Server.Services.Maps.Generation.Delaunay
{
    /// <summary>
    /// A point of a triangulation. Vertices are told apart by reference, so edges hand back the very vertices given in.
    /// </summary>
    internal class Vertex
    {
        public float X { get; }
        public float Y { get; }

        public Vertex(float x, float y)
        {
            X = x;
            Y = y;
        }

        public override string ToString()
        {
            return $"({X}, {Y})";
        }
    }
}
