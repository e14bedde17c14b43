namespace FinalDays.Client.Services.Map
{
    /// <summary>
    /// Index of a tile's overlay layer in MapTile.LayerTileIds and TileVertices.LayerVertices.
    /// </summary>
    public enum TileLayer
    {
        Secondary,
        Upper
    }
}
