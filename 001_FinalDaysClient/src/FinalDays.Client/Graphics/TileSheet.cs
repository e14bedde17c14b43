using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Graphics
{
    /// <summary>
    ///     A texture cut into square tiles, numbered row by row from the top left.
    /// </summary>
    public class TileSheet
    {
        private readonly TileTexture[] _tiles;

        public Texture2D Texture { get; }

        public TileTexture this[int tileId]
        {
            get { return _tiles[tileId]; }
        }

        public TileSheet(Texture2D texture, int tileSize)
        {
            Texture = texture;
            int columns = texture.Width / tileSize;
            int rows = texture.Height / tileSize;
            _tiles = new TileTexture[columns * rows];
            for (int i = 0; i < _tiles.Length; i++)
            {
                int x = (i % columns) * tileSize;
                int y = (i / columns) * tileSize;
                _tiles[i] = new TileTexture(
                    new Vector2((float)x / texture.Width, (float)y / texture.Height),
                    new Vector2((float)(x + tileSize) / texture.Width, (float)(y + tileSize) / texture.Height));
            }
        }

        /// <summary>
        ///     Draws tile <paramref name="tileId" /> with the picture of tile <paramref name="replacementId" />.
        /// </summary>
        public void Replace(int tileId, int replacementId)
        {
            _tiles[tileId] = _tiles[replacementId];
        }
    }
}
