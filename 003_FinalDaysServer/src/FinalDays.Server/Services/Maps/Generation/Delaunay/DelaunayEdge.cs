using System;

namespace FinalDays.Server.Services.Maps.Generation.Delaunay
{
    internal class DelaunayEdge
    {
        public Vertex Start { get; }
        public Vertex End { get; }

        public float Length => (float)Math.Sqrt(LengthSquared);

        internal double LengthSquared
        {
            get
            {
                double dx = (double)End.X - Start.X;
                double dy = (double)End.Y - Start.Y;
                return dx * dx + dy * dy;
            }
        }

        public DelaunayEdge(Vertex start, Vertex end)
        {
            Start = start;
            End = end;
        }

        public override string ToString()
        {
            return $"{Start}-{End}";
        }
    }
}
