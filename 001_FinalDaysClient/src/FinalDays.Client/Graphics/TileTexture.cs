using Microsoft.Xna.Framework;

namespace FinalDays.Client.Graphics
{
    /// <summary>
    ///     Where one tile lies in its tile sheet, in texture coordinates.
    /// </summary>
    public class TileTexture
    {
        public Vector2 TextureCoordTL { get; }

        public Vector2 TextureCoordBR { get; }

        public TileTexture(Vector2 textureCoordTL, Vector2 textureCoordBR)
        {
            TextureCoordTL = textureCoordTL;
            TextureCoordBR = textureCoordBR;
        }
    }
}
