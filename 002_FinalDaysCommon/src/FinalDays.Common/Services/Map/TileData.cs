/*
 * Tile cell value with a terrain id and an upper-layer id, both bytes. A tile is blank only when
 * both ids are zero, and whether it collides depends only on the terrain id.
 */
using FinalDays.Common.Helpers;

namespace FinalDays.Common.Services.Map
{
    public struct TileData
    {
        public readonly byte Id;
        public readonly byte UpperId;
        public readonly bool IsIndestructible;
        public bool IsBlank => Id == 0 && UpperId == 0;
        public bool IsCollidable => TileFactory.IsCollidableTile(Id);

        public TileData(byte id, byte upperId = 0, bool isIndestructible = false)
        {
            Id = id;
            UpperId = upperId;
            IsIndestructible = isIndestructible;
        }
    }
}
