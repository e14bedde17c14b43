/*
 * Stores a tile id and a two-slot array of layer tile ids; MapLayer is 0 unless a subclass
 * overrides it.
 */
namespace FinalDays.Common.Models.MapTiles
{
    public class MapTile
    {
        public byte TileId { get; set; }
        public virtual byte MapLayer => 0;
        public byte[] LayerTileIds { get; }

        public MapTile(byte tileId)
        {
            TileId = tileId;
            LayerTileIds = new byte[2];
        }

        public MapTile(byte tileId, byte[] layerTileIds)
            : this(tileId)
        {
            // Copies exactly two entries, so a shorter source array throws.
            for (int i = 0; i < LayerTileIds.Length; i++)
            {
                LayerTileIds[i] = layerTileIds[i];
            }
        }
    }
}
