/*
 * Contract for a Width by Height tile grid that exposes its tiles as a flat array, looks tiles up
 * by coordinates and changes tile ids in place.
 */
using FinalDays.Common.Models.MapTiles;

namespace FinalDays.Common.Models
{
    public interface IBasicMap
    {
        int Width { get; }
        int Height { get; }
        MapTile[] Tiles { get; }

        MapTile GetTile(int x, int y);
        /// <summary>
        /// Gives the flat index into Tiles for a cell; ChangeTileId takes that index rather than
        /// coordinates.
        /// </summary>
        int GetTileIndex(int x, int y);
        void ChangeTileId(int index, byte tileId);
    }
}
