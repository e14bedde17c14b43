namespace FinalDays.Common.Models
{
    /// <summary>
    /// A pipe tile that collapses, and its place in the order of collapse.
    /// </summary>
    public class CollapsedPipeDetail
    {
        public int TileIndex { get; }
        public int Order { get; set; }

        public CollapsedPipeDetail(int tileIndex, int order)
        {
            TileIndex = tileIndex;
            Order = order;
        }
    }
}
