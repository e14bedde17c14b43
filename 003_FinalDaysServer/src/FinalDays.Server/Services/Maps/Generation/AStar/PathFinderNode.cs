namespace FinalDays.Server.Services.Maps.Generation.AStar
{
    /// <summary>
    /// A grid position on a path found by the <see cref="PathFinder"/>.
    /// </summary>
    internal struct PathFinderNode
    {
        public int X { get; }
        public int Y { get; }

        public PathFinderNode(int x, int y)
        {
            X = x;
            Y = y;
        }
    }
}
